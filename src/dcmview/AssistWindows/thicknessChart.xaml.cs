/*
 * Window that plots part of a pixel profile as a red line chart and shows a strip image with two
 * values to two decimals.
 */
using System.Linq;
using System.Windows;
using System.Windows.Forms.DataVisualization.Charting;

namespace dcmview.AssistWindows
{
    /// <summary>
    /// thicknessChart.xaml 的交互逻辑
    /// </summary>
    public partial class thicknessChart : Window
    {
        public thicknessChart()
        {
            InitializeComponent();
        }

        public void InitChart(double[] data, int left, int right)
        {
            // Area and series are rebuilt on each call, so repeated calls do not stack plots.
            chartAttMed.ChartAreas.Clear();
            ChartArea ca = new ChartArea("C1");
            chartAttMed.ChartAreas.Add(ca);
            chartAttMed.Series.Clear();

            Series series1 = new Series("pixelvalue");
            series1.ChartArea = "C1";
            series1.ChartType = SeriesChartType.Line;
            // Inclusive slice: left 10 and right 20 give 11 points; right below left gives an
            // empty slice and Min throws InvalidOperationException.
            double[] p = data.Skip(left).Take(right - left + 1).ToArray();
            chartAttMed.ChartAreas[0].AxisX.Minimum = left;
            chartAttMed.ChartAreas[0].AxisX.Maximum = right;
            chartAttMed.ChartAreas[0].AxisX.Title = "像素数";
            // The Y axis fits the slice's own minimum and maximum.
            chartAttMed.ChartAreas[0].AxisY.Minimum = p.Min();
            chartAttMed.ChartAreas[0].AxisY.Maximum = p.Max();
            chartAttMed.ChartAreas[0].AxisY.Title = "像素值";
            chartAttMed.ChartAreas[0].AxisX.MajorGrid.LineColor = System.Drawing.Color.Silver;
            chartAttMed.ChartAreas[0].AxisY.MajorGrid.LineColor = System.Drawing.Color.Silver;
            series1.Color = System.Drawing.Color.Red;
            for (int x = 0; x < p.Length; x++)
            {
                // X keeps the original index, matching the axis range left…right.
                series1.Points.AddXY(x + left, p[x]);
            }
            chartAttMed.Series.Add(series1);
        }

        public void showThickness(System.Windows.Media.Imaging.BitmapSource cut, double ut, double dtx)
        {
            thicknesscut.Source = cut;
            uttext.Text = ut.ToString("F2");
            dtxtext.Text = dtx.ToString("F2");
        }
    }
}
