/*
 * Counts the pixel values of a DICOM pixel buffer into 65536 bins and shows the counts as a column
 * chart spanning the full 16-bit range.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Forms.DataVisualization.Charting;
using Dicom.Imaging.Render;

namespace dcmview.AssistWindows
{
    /// <summary>
    /// histgram.xaml 的交互逻辑
    /// </summary>
    public partial class histgram : Window
    {
        public histgram()
        {
            InitializeComponent();
            
        }
        public void Inithistogram(IPixelData iPixelData)
        {
            int[] p = new int[65536];
            // A 4-pixel border on each side is skipped. For a width of 100, x runs from 4 to 95,
            // which is 92 columns.
            for (int x = 4; x <= iPixelData.Width - 5; x++)
            {
                for (int y = 4; y <= iPixelData.Height - 5; y++)
                {
                    // The cast to int drops any fractional part, and the result must fall in
                    // 0–65535 to index the array.
                    int temp = (int)iPixelData.GetPixel(x, y);
                    p[temp]+=1;
                }
            }
            chartAttMed.ChartAreas.Clear();
            ChartArea ca = new ChartArea("C1");
            chartAttMed.ChartAreas.Add(ca);
            chartAttMed.Titles.Clear();
            chartAttMed.Titles.Add("图像直方图");
            chartAttMed.Series.Clear();

            Series series1 = new Series("AllValue");
            series1.ChartArea = "C1";
            series1.YValueType = ChartValueType.Int32;
            series1.XValueType = ChartValueType.Int32;

            series1.ChartType = SeriesChartType.Column;
            chartAttMed.ChartAreas[0].AxisX.Minimum = 0;
            chartAttMed.ChartAreas[0].AxisX.Maximum = 65535;
            chartAttMed.ChartAreas[0].AxisX.Title = "像素值";
            // The Y range covers all bins, so any empty bin sets the minimum to 0.
            chartAttMed.ChartAreas[0].AxisY.Minimum = p.Min();
            chartAttMed.ChartAreas[0].AxisY.Maximum = p.Max();
            chartAttMed.ChartAreas[0].AxisY.Title = "像素数";
            chartAttMed.ChartAreas[0].AxisX.MajorGrid.LineColor = System.Drawing.Color.Silver;
            chartAttMed.ChartAreas[0].AxisY.MajorGrid.LineColor = System.Drawing.Color.Silver;
            series1.Color = System.Drawing.Color.Red;
            // One point is added per bin, 65536 in all, including empty ones.
            for (int x = 0; x <= p.Length-1; x++)
            {
                series1.Points.AddXY(x, p[x]);           //将处理过的数据传入chart容器进行绘制
            }
            chartAttMed.Series.Add(series1);
        }
    }
}
