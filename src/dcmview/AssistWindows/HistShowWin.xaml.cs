/*
 * Builds a 256-bin histogram of a bitmap's red channel and paints it as red bars over the window's
 * image box. drawhist gets the counts from gethist, shows the bitmap, then clears the box's
 * surface and draws the scaled bars with a temporary Graphics that it disposes at the end.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

using Emgu.CV;
using Emgu.CV.Structure;
using System.Drawing;
namespace dcmview.AssistWindows
{
    /// <summary>
    /// HistShowWin.xaml 的交互逻辑
    /// </summary>
    public partial class HistShowWin : Window
    {
        public HistShowWin()
        {
            InitializeComponent();
        }

        public void drawhist(Bitmap bm)
        {
            int[] hist = gethist(bm, bm.Width, bm.Height);
            histshowbox.Image = new Image<Gray, ushort>(bm);
            histshowbox.Refresh();//先画完图像，免得随后的重绘擦去直方图
            System.Drawing.Graphics graph;
            System.Drawing.Pen mypen = new System.Drawing.Pen(System.Drawing.Color.Blue);
            graph = histshowbox.CreateGraphics();
            graph.Clear(System.Drawing.Color.White);
            //直方图的形状和大小
            const int hhigh = 256;
            const int hwidth = 256;

            // Bars are scaled so the tallest reaches hhigh-6 = 250 pixels. For example, with max
            // 1000, a bin of 400 becomes 400*250/1000 = 100 pixels, which leaves a 6-pixel gap at
            // the top.
            int max = hist[0];
            for (int i = 1; i < 256; i++)
                if (max < hist[i])
                    max = hist[i];
            for (int i = 0; i < 256; i++)
                hist[i] = hist[i] * (hhigh-6) / max;

            graph.FillRectangle(System.Drawing.Brushes.White, 0, 0, hwidth-1, hhigh-1);
            mypen.Color = System.Drawing.Color.Red;
            // Each bin j is a one-pixel column rising from the bottom row y=255.
            for (int j = 0; j < 256; j++)
                graph.DrawLine(mypen, j, hhigh-1, j, hhigh-1 - hist[j]);
            mypen.Dispose();
            graph.Dispose();
        }
        public int[] gethist(Bitmap bm, int iw, int ih)
        {
            int[] hist = new int[256];
            for (int r = 0; r < ih; r++)
            {
                for (int c = 0; c < iw; c++)
                {
                    // Only the red component is counted, so every bin index stays within 0–255.
                    int temp = bm.GetPixel(c, r).R;
                    hist[temp]++;
                }
            }
            return hist;
        }
    }
}
