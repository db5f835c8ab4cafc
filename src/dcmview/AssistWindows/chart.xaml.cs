/*
 * Shows a line chart of a slice of sample values together with per-level percentage rates, lets
 * the user confirm a D level and a second level, and writes the chosen levels and a matching
 * resolution value into static fields of ImageView.MainWindow. InitChart runs first and fills the
 * chart, the title and the suggested level in shuangsilevel. showshuangsi shows a cropped image
 * and its width. confirm_Click reads the two text boxes, looks up the resolution and closes the
 * window, while cancel_Click closes without writing anything.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using System.Windows.Forms.DataVisualization.Charting;

namespace dcmview.AssistWindows
{
    /// <summary>
    /// chart.xaml 的交互逻辑
    /// </summary>
    public partial class chart : Window
    {
        /// <summary>
        /// Last level index reached by InitChart's scan of the rates.
        /// </summary>
        private int shuangsi;
        public chart()
        {
            InitializeComponent();
            
        }
        public void InitChart(double[] datac, double[] ratec,int left,int right)
        { 
            chartAttMed.ChartAreas.Clear();
           
            ChartArea ca = new ChartArea("C1");
            
            chartAttMed.ChartAreas.Add(ca);
            string str=null;
            // Walks levels D1, D2, … appending each rate to the title, and stops at the first rate
            // under 20%, which becomes the suggested level. For example, rates {45, 30, 12, 5}
            // give the title "D1: 45%    D2: 30%    D3: 12%" and level D3. The last element of
            // ratec is never read, and with fewer than two rates the title stays null and the
            // level text is unchanged.
            for (int i = 1; i < ratec.Length; i++)
            {
                shuangsi = i;
                shuangsilevel.Text = "D" + i;
                str += "D"+i+": "+ratec[i-1]+"%    ";
                if (ratec[i-1] < 20d)
                {
                    break;
                }
            }

            chartAttMed.Titles.Clear();
            chartAttMed.Titles.Add(str);
            chartAttMed.Series.Clear();

            Series series1 = new Series("pixelvalue");

            series1.ChartArea = "C1";
            series1.YValueType = ChartValueType.Int32;
            series1.XValueType = ChartValueType.Int32;

        // Copies datac[left..right] inclusive, so 0 <= left <= right < datac.Length is required.
        // Points are plotted at their original indices, and the Y axis spans only this slice.
        double[] p = new double[right-left+1];
            for(int i=left;i<=right;i++){
                p[i-left]=datac[i];
            }
            series1.ChartType = SeriesChartType.Line;
            chartAttMed.ChartAreas[0].AxisX.Minimum = left;
            chartAttMed.ChartAreas[0].AxisX.Maximum = right;
            chartAttMed.ChartAreas[0].AxisX.Title = "像素数";
            chartAttMed.ChartAreas[0].AxisY.Minimum = p.Min();
            chartAttMed.ChartAreas[0].AxisY.Maximum = p.Max();
            chartAttMed.ChartAreas[0].AxisY.Title = "像素值";
            chartAttMed.ChartAreas[0].AxisX.MajorGrid.LineColor = System.Drawing.Color.Silver;
            chartAttMed.ChartAreas[0].AxisY.MajorGrid.LineColor = System.Drawing.Color.Silver;
            series1.Color = System.Drawing.Color.Red;
            for (int x = 0; x < p.Length; x++)
            {
                series1.Points.AddXY(x + left, p[x]);           //将处理过的数据传入chart容器进行绘制
            }
            chartAttMed.Series.Add(series1);
        }
        public void showshuangsi(System.Windows.Media.Imaging.BitmapSource a)
        {
            shuangsicut.Source = a;
            // The length shown is the crop's width in pixels.
            length.Text = a.PixelWidth.ToString();
        }
        private void confirm_Click(object sender, RoutedEventArgs e)
        {
            // Saving needs the second level to be filled in; otherwise nothing is written and the
            // window stays open.
            if (string.IsNullOrEmpty(dansilevel.Text))
            {
                System.Windows.MessageBox.Show("请补充单丝信息");
                return;
            }
            // Resolution per level: D1 maps to frate[0] = 800, down to D13 = 50. Any other level
            // text leaves fenbianlv as it was, while Ddengji and Wdengji are still written.
            double[] frate = { 800, 630, 500, 400, 320, 250, 200, 160, 130, 100, 80, 63, 50 };
            ImageView.MainWindow.Ddengji = shuangsilevel.Text;
            ImageView.MainWindow.Wdengji = dansilevel.Text;
            switch (ImageView.MainWindow.Ddengji)
            {
                case "D1":
                    ImageView.MainWindow.fenbianlv =frate[0];
                    break;
                case "D2":
                    ImageView.MainWindow.fenbianlv =frate[1];
                    break;
                case "D3":
                    ImageView.MainWindow.fenbianlv = frate[2];
                    break;
                case "D4":
                    ImageView.MainWindow.fenbianlv = frate[3];
                    break;
                case "D5":
                    ImageView.MainWindow.fenbianlv = frate[4];
                    break;
                case "D6":
                    ImageView.MainWindow.fenbianlv = frate[5];
                    break;
                case "D7":
                    ImageView.MainWindow.fenbianlv = frate[6];
                    break;
                case "D8":
                    ImageView.MainWindow.fenbianlv = frate[7];
                    break;
                case "D9":
                    ImageView.MainWindow.fenbianlv = frate[8];
                    break;
                case "D10":
                    ImageView.MainWindow.fenbianlv =frate[9];
                    break;
                case "D11":
                    ImageView.MainWindow.fenbianlv = frate[10];
                    break;
                case "D12":
                    ImageView.MainWindow.fenbianlv =frate[11];
                    break;
                case "D13":
                    ImageView.MainWindow.fenbianlv =frate[12];
                    break;

            }
            System.Windows.MessageBox.Show("保存成功！");
            this.Close();
        }

        private void cancel_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }
    }
}
