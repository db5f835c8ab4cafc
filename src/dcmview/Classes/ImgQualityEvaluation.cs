/*
 * Measures image quality on images held by ImageView.MainWindow. GetImgCut and GetImgCutpj sample
 * a straight band of pixels with bilinear interpolation: GetImgCut reads iPixelData and tilts the
 * band by an edge slope from clctxy, while GetImgCutpj reads imgPinJieResult16XY and tilts it by
 * the end points. shuangsi and thicknessCalculate take such a band, average it into a profile and
 * report through fenbianlv or a modal chart. The two SNR methods put a mean, deviation and scaled
 * ratio over a rectangle into ref parameters. FindPorosityDefect uses findhangfeng to find dark
 * full-width bands, derives a search rectangle from them and appends fitted circles for round
 * bright spots to the caller's lists.
 */
using Dicom;
using Dicom.Imaging;
using Dicom.Imaging.Render;
using dcmview.AssistWindows;
using Emgu.CV;
using Emgu.CV.CvEnum;
using Emgu.CV.Structure;
using Emgu.CV.Util;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Media.Imaging;

namespace dcmview.Classes
{
    /// <summary>
    /// Holds no fields; every method works on image data and fields reached through
    /// ImageView.MainWindow, so results depend on what is loaded there when it is called.
    /// </summary>
    class ImgQualityEvaluation
    {
        /// <summary>
        /// Estimates a slope from a strip three pixels wide and n pixels long that starts at (x,
        /// y). With fang true it reads rows y-1, y and y+1 over columns x..x+n-1; otherwise it
        /// reads columns x-1, x and x+1 over rows y..y+n-1. n must be at least 3, because yf has
        /// n-2 entries and Max throws on an empty array. Every read position must lie inside
        /// iPixelData.
        /// </summary>
        private double clctxy(int x, int n, int y, bool fang)
        {
            double k = 0;
            // gr holds the three lines one after another: entries 0..n-1 are the line at offset
            // -1, n..2n-1 the centre line, and 2n..3n-1 the line at offset +1.
            double[] gr = new double[n * 3];
            int a = 0;
            if (fang)
            {
                for(int i = -1; i <= 1; i++)
                {
                    for(int j = 0; j < n; j++)
                    {
                        gr[a] = ImageView.MainWindow.iPixelData.GetPixel(x+j, y + i);
                        a++;
                    }
                }
            }
            else
            {
                for (int i = -1; i <= 1; i++)
                {
                    for (int j = 0; j < n; j++)
                    {
                        gr[a] = ImageView.MainWindow.iPixelData.GetPixel(x+i, y+j);
                        a++;
                    }
                }
            }

            double[] yf = new double[n - 2];
            double[] jd = new double[n - 2];
            // For each interior position i, jd is a 1-2-1 weighted Sobel difference between the
            // last and first line (across the strip), and yf is a 1-2-1 weighted difference
            // between positions i+1 and i-1 (along the strip). Both end positions are skipped
            // because they lack a neighbour.
            for (int i = 1; i < n-1; i++)
            {
                 jd[i-1] = gr[2 * n + i-1] - gr[i-1] + 2 * (gr[2 * n + i] - gr[i]) + gr[2 * n + i+1] - gr[i+1];//纵向
                 yf[i-1] = gr[i+1] - gr[i-1] + 2 * (gr[i+1+n] - gr[i-1+n]) + gr[i+1 + 2 * n] - gr[i-1 + 2 * n];//横向Im+1-Im-1+2(Im+N+1-Im+N-1)+Im+2N+1-Im+2N-1
            }

            // Only positions whose along-strip gradient exceeds half the largest one count as edge
            // samples, so when the largest is positive, negative gradients never count. Example:
            // yf = {10, 2, 8} gives z = 5, so positions 0 and 2 are used and k = (jd[0]/10 +
            // jd[2]/8)/2.
            double z = 0.5 * yf.Max();
            a = 0;
            for (int i = 0; i < n - 2; i++)
            {
                if(yf[i]>z)
                {
                    // a counts the samples used, so after the division k is the mean of jd/yf over
                    // the strong edge positions.
                    a++;
                    k += jd[i] / yf[i];

                }

            }
            if (a > 0)//没有明显的边缘时按水平（k=0）取样
                k /= a;
            return k;
        }
        /// <summary>
        /// Samples a band of hi1 rows by n samples from imgPinJieResult16XY, starting at (x1, y1)
        /// and leaning by the slope of the line to (x2, y2). With XforTrue it steps one pixel per
        /// sample along x and k = dy/dx; otherwise it steps along y and k = dx/dy. Output is
        /// row-major: entry (j + hi) * n + i holds sample i of the row at perpendicular offset j.
        /// No bounds check is made, so every interpolated position and its right and lower
        /// neighbours must lie inside the image.
        /// </summary>
        public double[] GetImgCutpj(bool XforTrue, int n, int hi1, int x1, int y1, int x2, int y2)
        {
            double[] Output;
            double k = 0;
            // hi is the half-width: hi1 = 5 gives hi = 2 and offsets -2..2. An even hi1 = 4 gives
            // hi = 1, so only three rows are filled and the last n entries of Output stay zero.
            int hi = (hi1 - 1) / 2;
            if (XforTrue)
            {
                Output = new double[n * hi1];
                if (x2 > x1)
                {
                    // The row moves by k per step while the column moves by 1. The offset j moves
                    // the row by j and the column by -j*k, which is perpendicular to (1, k) though
                    // not of unit length. Example: x1 = 10, y1 = 20, x2 = 20, y2 = 25 give k =
                    // 0.5, so sample i = 4 at j = 1 lands at row 23, column 13.5.
                    k = (y2 - y1) / (double)(x2 - x1);
                    int a = 0;
                    for (int j = -hi; j <= hi; j++)
                    {
                        for (int i = 0; i < n; i++)
                        {
                            var i1 = y1 + i * k + j;
                            var j1 = x1 + i - j * k;
                            // The int cast truncates toward zero; n1 and n2 are the fractional row
                            // and column parts, used as bilinear weights.
                            int fix1 = (int)i1, fix2 = (int)j1;
                            double n1 = i1 - fix1, n2 = j1 - fix2;
                            // Data is indexed [row, column, channel], so fix1 is the row and fix2
                            // the column, and the four weights sum to 1. Example: n1 = 0 and n2 =
                            // 0.5 give the mean of the pixels at columns 13 and 14 in row 23.
                            Output[a] = (1 - n2) * (1 - n1) * System.Convert.ToDouble(ImageView.MainWindow.imgPinJieResult16XY.Data.GetValue(fix1, fix2, 0)) +
                                (1 - n2) * n1 * System.Convert.ToDouble(ImageView.MainWindow.imgPinJieResult16XY.Data.GetValue(fix1 + 1, fix2, 0)) +
                                (1 - n1) * n2 * System.Convert.ToDouble(ImageView.MainWindow.imgPinJieResult16XY.Data.GetValue(fix1, fix2 + 1, 0)) +
                                n2 * n1 * System.Convert.ToDouble(ImageView.MainWindow.imgPinJieResult16XY.Data.GetValue(fix1 + 1, fix2 + 1, 0));
                            a++;
                        }
                    }
                }
                else
                {
                    // When x2 is not greater than x1, the band runs from (x1, y1) toward
                    // decreasing x. k comes from the same formula and is subtracted per step, so
                    // the row still moves toward y2. Example: x1 = 20, y1 = 25, x2 = 10, y2 = 20
                    // give k = 0.5, and the row falls from 25 by 0.5 per sample.
                    k = (y2 - y1) / (double)(x2 - x1);
                    int a = 0;
                    for (int j = -hi; j <= hi; j++)
                    {
                        for (int i = 0; i < n; i++)
                        {
                            var i1 = y1 - i * k + j;
                            var j1 = x1 - i - j * k;
                            int fix1 = (int)i1, fix2 = (int)j1;
                            double n1 = i1 - fix1, n2 = j1 - fix2;
                            Output[a] = (1 - n2) * (1 - n1) * System.Convert.ToDouble(ImageView.MainWindow.imgPinJieResult16XY.Data.GetValue(fix1, fix2, 0)) +
                                (1 - n2) * n1 * System.Convert.ToDouble(ImageView.MainWindow.imgPinJieResult16XY.Data.GetValue(fix1 + 1, fix2, 0)) +
                                (1 - n1) * n2 * System.Convert.ToDouble(ImageView.MainWindow.imgPinJieResult16XY.Data.GetValue(fix1, fix2 + 1, 0)) +
                                n2 * n1 * System.Convert.ToDouble(ImageView.MainWindow.imgPinJieResult16XY.Data.GetValue(fix1 + 1, fix2 + 1, 0));
                            a++;
                        }
                    }
                }
            }
            else
            {
                Output = new double[n * hi1];
                // The y-stepping case mirrors the x case with the roles swapped. The row advances
                // by 1 per sample and the column by k = dx/dy, and offset j shifts the column by j
                // and the row by -j*k.
                if (y2 > y1)
                {
                    k = (x2 - x1) / (double)(y2 - y1);
                    int a = 0;
                    for (int j = -hi; j <= hi; j++)
                    {
                        for (int i = 0; i < n; i++)
                        {
                            var i1 = y1 + i - j * k;
                            var j1 = x1 + i * k + j;
                            int fix1 = (int)i1, fix2 = (int)j1;
                            double n1 = i1 - fix1, n2 = j1 - fix2;
                            Output[a] = (1 - n2) * (1 - n1) * System.Convert.ToDouble(ImageView.MainWindow.imgPinJieResult16XY.Data.GetValue(fix1, fix2, 0)) +
                                (1 - n2) * n1 * System.Convert.ToDouble(ImageView.MainWindow.imgPinJieResult16XY.Data.GetValue(fix1 + 1, fix2, 0)) +
                                (1 - n1) * n2 * System.Convert.ToDouble(ImageView.MainWindow.imgPinJieResult16XY.Data.GetValue(fix1, fix2 + 1, 0)) +
                                n2 * n1 * System.Convert.ToDouble(ImageView.MainWindow.imgPinJieResult16XY.Data.GetValue(fix1 + 1, fix2 + 1, 0));
                            a++;
                        }
                    }
                }
                else
                {
                    // When y2 is not greater than y1, the band runs upward from (x1, y1),
                    // subtracting 1 from the row and k from the column per step.
                    k = (x2 - x1) / (double)(y2 - y1);
                    int a = 0;
                    for (int j = -hi; j <= hi; j++)
                    {
                        for (int i = 0; i < n; i++)
                        {
                            var i1 = y1 - i - j * k;
                            var j1 = x1 - i * k + j;
                            int fix1 = (int)i1, fix2 = (int)j1;
                            double n1 = i1 - fix1, n2 = j1 - fix2;
                            Output[a] = (1 - n2) * (1 - n1) * System.Convert.ToDouble(ImageView.MainWindow.imgPinJieResult16XY.Data.GetValue(fix1, fix2, 0)) +
                                (1 - n2) * n1 * System.Convert.ToDouble(ImageView.MainWindow.imgPinJieResult16XY.Data.GetValue(fix1 + 1, fix2, 0)) +
                                (1 - n1) * n2 * System.Convert.ToDouble(ImageView.MainWindow.imgPinJieResult16XY.Data.GetValue(fix1, fix2 + 1, 0)) +
                                n2 * n1 * System.Convert.ToDouble(ImageView.MainWindow.imgPinJieResult16XY.Data.GetValue(fix1 + 1, fix2 + 1, 0));
                            a++;
                        }
                    }
                }
            }
            return Output;
        }
        /// <summary>
        /// Uses the same band layout as GetImgCutpj, but reads iPixelData through GetPixel(column,
        /// row) and takes the slope from clctxy, which measures the tilt of an edge near the band
        /// instead of using the end points. x2 and y2 only choose the stepping direction and the
        /// strip that clctxy reads; the band itself always starts at (x1, y1).
        /// </summary>
        public double[] GetImgCut(bool XforTrue, int n, int hi1, int x1, int y1, int x2, int y2)
        {
            double[] Output;
            double k = 0;
            int hi = (hi1 - 1) / 2;
            if (XforTrue)
            {
                Output = new double[n * hi1];
                if (x2 > x1)
                {
                    // The strip for clctxy starts at x1, runs n pixels to the right and spans the
                    // three rows around the mean of y1 and y2 (integer division). Those columns
                    // and rows must therefore exist in the image.
                    k = clctxy(x1, n, (y1 + y2) / 2, true);
                    int a = 0;
                    for (int j = -hi; j <= hi; j++)
                    {
                        for (int i = 0; i < n; i++)
                        {
                            var i1 = y1 + i * k + j;
                            var j1 = x1 + i - j * k;
                            int fix1 = (int)i1, fix2 = (int)j1;
                            double n1 = i1 - fix1, n2 = j1 - fix2;
                            // GetPixel takes (x, y), so the column fix2 comes first here, unlike
                            // the [row, column] order in GetImgCutpj; the weights are the same.
                            Output[a] = (1 - n2) * (1 - n1) * ImageView.MainWindow.iPixelData.GetPixel(fix2, fix1)  +
                                (1 - n2) * n1 * ImageView.MainWindow.iPixelData.GetPixel(fix2, fix1 + 1)  +
                                (1 - n1) * n2 * ImageView.MainWindow.iPixelData.GetPixel(fix2 + 1, fix1)  +
                                n2 * n1 * ImageView.MainWindow.iPixelData.GetPixel(fix2 + 1, fix1 + 1) ;
                            a++;
                        }
                    }
                }
                else
                {
                    // When the band runs leftward, the strip for clctxy starts at x2, so it begins
                    // at the smaller x and extends to the right.
                    k = clctxy(x2, n, (y1 + y2) / 2, true);
                    int a = 0;
                    for (int j = -hi; j <= hi; j++)
                    {
                        for (int i = 0; i < n; i++)
                        {
                            var i1 = y1 - i * k + j;
                            var j1 = x1 - i - j * k;
                            int fix1 = (int)i1, fix2 = (int)j1;
                            double n1 = i1 - fix1, n2 = j1 - fix2;
                            Output[a] = (1 - n2) * (1 - n1) * ImageView.MainWindow.iPixelData.GetPixel(fix2, fix1)  +
                                (1 - n2) * n1 * ImageView.MainWindow.iPixelData.GetPixel(fix2, fix1 + 1)  +
                                (1 - n1) * n2 * ImageView.MainWindow.iPixelData.GetPixel(fix2 + 1, fix1)  +
                                n2 * n1 * ImageView.MainWindow.iPixelData.GetPixel(fix2 + 1, fix1 + 1) ;
                            a++;
                        }
                    }
                }
            }
            else
            {
                Output = new double[n * hi1];
                if (y2 > y1)
                {
                    // For y-stepping the strip is vertical: the three columns around the mean of
                    // x1 and x2, starting at y1 and running n rows down.
                    k = clctxy((x1 + x2) / 2, n, y1, false);
                    int a = 0;
                    for (int j = -hi; j <= hi; j++)
                    {
                        for (int i = 0; i < n; i++)
                        {
                            var i1 = y1 + i - j * k;
                            var j1 = x1 + i * k + j;
                            int fix1 = (int)i1, fix2 = (int)j1;
                            double n1 = i1 - fix1, n2 = j1 - fix2;
                            Output[a] = (1 - n2) * (1 - n1) * ImageView.MainWindow.iPixelData.GetPixel(fix2, fix1)  +
                                (1 - n2) * n1 * ImageView.MainWindow.iPixelData.GetPixel(fix2, fix1 + 1)  +
                                (1 - n1) * n2 * ImageView.MainWindow.iPixelData.GetPixel(fix2 + 1, fix1)  +
                                n2 * n1 * ImageView.MainWindow.iPixelData.GetPixel(fix2 + 1, fix1 + 1) ;
                            a++;
                        }
                    }
                }
                else
                {
                    // When the band runs upward, the vertical strip starts at y2, the smaller y.
                    k = clctxy((x1 + x2) / 2, n, y2, false);
                    int a = 0;
                    for (int j = -hi; j <= hi; j++)
                    {
                        for (int i = 0; i < n; i++)
                        {
                            var i1 = y1 - i - j * k;
                            var j1 = x1 - i * k + j;
                            int fix1 = (int)i1, fix2 = (int)j1;
                            double n1 = i1 - fix1, n2 = j1 - fix2;
                            Output[a] = (1 - n2) * (1 - n1) * ImageView.MainWindow.iPixelData.GetPixel(fix2, fix1)  +
                                (1 - n2) * n1 * ImageView.MainWindow.iPixelData.GetPixel(fix2, fix1 + 1)  +
                                (1 - n1) * n2 * ImageView.MainWindow.iPixelData.GetPixel(fix2 + 1, fix1)  +
                                n2 * n1 * ImageView.MainWindow.iPixelData.GetPixel(fix2 + 1, fix1 + 1) ;
                            a++;
                        }
                    }
                }
            }
            return Output;
        }
        /// <summary>
        /// Averages the band into a profile, finds a first pair of dips with a peak between them,
        /// then walks from pair to pair using the spacings in rs. It stops when the profile ends,
        /// when fewer than two dips appear in a window, or when the value between two dips rises
        /// less than 20% of the window range. The ls entry chosen at the stop goes to
        /// ImageView.MainWindow.fenbianlv, and the profile and per-pair values go to a modal chart.
        /// Expects imgd of length n*hi in the layout GetImgCut produces.
        /// </summary>
        public void shuangsi(BitmapSource ShuangsiCut,double[] imgd,int n,int hi)
        {
            // up and ut sum the first and second halves of the band's first row only. The profile
            // keeps the column order when the first half has the smaller sum and is mirrored
            // otherwise, including on a tie.
            int v = n / 2;
            double up = 0;
            double ut = 0;
            for (var i = 0; i < v; i++)
            {
                up += imgd[i];
                ut += imgd[i + v];

            }
            double[] vt = new double[n];
            if (up < ut) {
                // Each vt entry is the mean of one column over all hi rows, which smooths the
                // profile across the band.
                for (var i = 0; i < n; i++)
                {
                    double a = 0;
                    for (var j = 0; j < hi; j++)
                    {
                        a += imgd[i + j * n];
                    }
                    vt[i] = a / hi;
                }
            }
            else
            {
                for (var i = 0; i < n; i++)
                {
                    double a = 0;
                    for (var j = 0; j < hi; j++)
                    {
                        a += imgd[i + j * n];
                    }
                    vt[n - i - 1] = a / hi;
                }
            }
            
            // vsx[i] is the forward difference vt[i+1] - vt[i], so a dip at i+1 shows as vsx[i] <=
            // 0 followed by vsx[i+1] > 0.
            double[] vsx = new double[n - 1];
            for (var i = 0; i < n - 1; i++)
            {
                vsx[i] = vt[i + 1] - vt[i];
            }
            // loc holds one value per pair index k, 13 in all to match ls; entries for pairs that
            // are never reached stay 0.
            double[] loc = new double[13];
            double max = vt.Max();
            double min = vt.Min();
            // A profile whose range is under 327.68 is rejected with a message, and no chart is
            // opened.
            if ((max - min) < 327.68)
            {
                MessageBox.Show("请选定正确的双丝区域");
                return;
            }
            // atin, 10% of the range above the minimum, is the level a dip must fall below; the
            // peak between the dips must rise above 20%.
            double atin = min + 0.1 * (max - min);
            var left = 0;
            var mid = 0;
            var right = 0;
            // left is the first dip, right the first peak after it, and mid the first dip after
            // that peak. Each search stops at its first hit, and a value left at 0 means nothing
            // was found.
            for (var i = 0; i < vsx.Length - 1; i++)
            {
                if (vsx[i] <= 0 && vsx[i + 1] > 0 && vt[i + 1] < atin)
                { left = i + 1; break; }
            }
            for (var i = left; i < vsx.Length - 1; i++)
            {
                if (vsx[i] >= 0 && vsx[i + 1] < 0 && vt[i + 1] > (min + 0.2 * (max - min)))
                { right = i + 1; break; }
            }
            for (var i = right; i < vsx.Length - 1; i++)
            {
                if (vsx[i] <= 0 && vsx[i + 1] > 0 && vt[i + 1] < atin)
                { mid = i + 1; break; }
            }
            // vwp is the tolerance for the peak being centred between the two dips: 10% of their
            // distance, but never under 5 samples. Example: left = 20, mid = 36 and right = 28
            // give vwp = 5 and an offset of |28 - 28| = 0, so the pair is accepted.
            double vwp = 0.1 * (mid - left);
            if (vwp < 5)
            {
                vwp = 5;
            }
            // (left + mid) / 2 uses integer division. The first pair is rejected when the peak is
            // off centre, when the dips are under 5 samples apart, or when any of the three
            // searches failed.
            if ((Math.Abs((left + mid) / 2 - right)) > vwp || (mid - left) < 5||left==0||mid==0||right==0)
            {
                MessageBox.Show("请选定正确的双丝区域");
                return;
            }
            // rs gives, for each pair index, the spacing to the next pair in units of red, and ls
            // gives the value recorded when the walk stops at that index. The loop reads rs up to
            // index 13 and ls only up to index 12.
            double[] rs = { 5, 5, 5, 5, 4, 4, 4, 4, 3.5, 3.5, 3.5, 3.5, 3.5, 2 };
            double[] ls = {800, 630, 500, 400, 320, 250, 200, 160, 130, 100, 80, 63, 50 };
            // red converts rs to samples using the measured distance of the first two dips.
            // Example: left = 20 and mid = 36 give red = 10, so pair 1 is centred 5 * 10 = 50
            // samples after the previous peak.
            double red = (mid - left)/1.6;
            // uj is the expected centre of the current pair. For k = 0 it is the measured peak
            // right; later it is the peak rj found in the previous pair plus rs[k] * red.
            int uj = right;
            for (var k = 0; k < rs.Length - 1; k++)
            {
                double o1 = rs[k] / 2 * red;
                double o2 = rs[k + 1] / 2 * red;
                if (k != 0) {
                    uj = (int)Math.Round(uj + rs[k] * red);
                }
                
                // Reaching the end of the profile records the previous entry, ls[k - 1]. k is at
                // least 1 here, because a first pair that passed the checks has its peak right at
                // or before vsx.Length - 2.
                if (uj >= vsx.Length - 1)
                {
                    MessageBox.Show("截至D" + k.ToString() + "满足条件\n已保存结果" + ls[k - 1].ToString());
                    ImageView.MainWindow.fenbianlv = ls[k - 1];
                    break;
                }
                else {
                    // The window runs from half the current spacing before uj to half the next
                    // spacing after it, clamped to indices 1..vsx.Length-1. Example: with red = 10
                    // and k = 1, o1 = o2 = 25, so uj = 100 gives the window 75..125.
                    int start = uj - (int)Math.Round(o1);
                    if (start < 1) { start = 1; }
                    int end = uj + (int)Math.Round(o2);
                    if (end > vsx.Length - 1) { end = vsx.Length - 1; }
                    double[] deepcp = new double[end - start + 1];
                    for (var ij = start; ij <= end; ij++)
                    {
                        deepcp[ij - start] = vt[ij];
                    }
                    double ta = deepcp.Max();
                    double tc = deepcp.Min();
                    // ta and tc are the window maximum and minimum, and tb, 30% of the range above
                    // tc, is the level both dips of this pair must fall below.
                    double tb = tc + 0.3 * (ta - tc);
                    var lj = 0;
                    var mj = 0;
                    var rj = 0;
                    // lj is the first dip found scanning forward from start, and mj the last dip
                    // found scanning back from end - 2, so they are the outermost dips in the
                    // window. Both stay 0 if no dip is found.
                    for (var i = start; i < end - 1; i++)
                    {
                        if (vsx[i] <= 0 && vsx[i + 1] > 0 && vt[i + 1] < tb)
                        {
                            lj = i + 1; break;
                        }
                    }
                    for (var i = end - 2; i > start; i--)
                    {
                        if (vsx[i] <= 0 && vsx[i + 1] > 0 && vt[i + 1] < tb)
                        {
                            mj = i + 1; break;
                        }
                    }
                    // When the dips are under 2 samples apart, at most one dip was found. The walk
                    // then stops, stores ls[k] and leaves loc[k] at 0.
                    double teed = mj - lj;
                    if (teed < 2)
                    {
                        ImageView.MainWindow.fenbianlv = ls[k];
                        loc[k] = 0;
                        break;
                    }
                    else {
                        teed = 0.1 * teed;
                        if (teed < 5)
                        {
                            teed = 5;
                        }
                        // ted is the highest vt between lj and mj, and rj is its index, which
                        // becomes the centre for the next pair.
                        double ted = 0;
                        for (var i = lj; i < mj; i++)
                        {
                            if (vt[i] > ted)
                            {
                                ted = vt[i];
                                rj = i;
                            }

                        }
                        // loc[k] is that height above the window minimum, as a percentage of the
                        // window range rounded to 0.1. Example: with ta = 1000 and tc = 200, ted =
                        // 400 gives 25.0 and the walk continues, while ted = 320 gives 15.0 and
                        // stores ls[k].
                        loc[k] = 100 * Math.Round((ted - tc) / (ta - tc), 3);
                        if (loc[k] < 20d)
                        {
                            ImageView.MainWindow.fenbianlv = ls[k];
                            break;
                        }
                        else
                        {
                            uj = rj;
                        }
                    }
                    
                }
            }

            // The chart opens however the loop ends, unless one of the early rejections returned
            // first. If all 13 pairs pass, fenbianlv keeps whatever value it held before.
            chart win2 = new chart();
            win2.Title = "双丝像质计信息";
            win2.InitChart(vt, loc,0,n-1);
            win2.showshuangsi(ShuangsiCut);
            win2.ShowDialog();
        }

        /// <summary>
        /// Takes a profile that falls and later rises and measures the widths of both sloped edges.
        /// The span from the start of the fall to the end of the rise is taken to equal the given
        /// thickness, which converts sample counts to thickness units. The two widths go with the
        /// profile and the cut image to a modal thicknessChart; nothing is returned.
        /// </summary>
        public void thicknessCalculate(BitmapSource thickCut, double[] imgd, int n, int hi,double thickness)
        {
            int v = n / 2;
            double up = 0;
            double ut = 0;
            double dtx = 0;
            // x1 and x2 are thresholds on the normalised slope: a step steeper than 0.004 marks
            // where an edge starts or ends, and a step within 0.01 of flat marks where its steep
            // part ends.
            double x1 = 0.004;
            double x2 = 0.01;
            for (var i = 0; i < v; i++)
            {
                up += imgd[i];
                ut += imgd[i + v];

            }
            double[] vt = new double[n];
            // Unlike shuangsi, the half with the larger first-row sum comes first here, so the
            // profile starts on its higher side.
            if (up > ut)
            {
                for (var i = 0; i < n; i++)
                {
                    double a = 0;
                    for (var j = 0; j < hi; j++)
                    {
                        a += imgd[i + j * n];
                    }
                    vt[i] = a / hi;
                }
            }
            else
            {
                for (var i = 0; i < n; i++)
                {
                    double a = 0;
                    for (var j = 0; j < hi; j++)
                    {
                        a += imgd[i + j * n];
                    }
                    vt[n - i - 1] = a / hi;
                }
            }
            double max = vt.Max();
            double min = vt.Min();
            // vn rescales the profile to 0..1, so x1 and x2 act as fractions of its range; a flat
            // profile (max equal to min) divides by zero.
            double[] vn = new double[n];
            for (var i = 0; i < n; i++)
            {
                vn[i] = (vt[i] - min) / (max - min);
            }
            // vsx[i] is a central difference over two samples, vn[i+1] - vn[i-1], for i from 1 to
            // n-2; vsx[0] stays 0.
            double[] vsx = new double[n - 1];
            for (var i = 1; i < n-1; i++)
            {
                vsx[i] = vn[i + 1] - vn[i - 1];
            }
            int[] loc = new int[4];

            // loc[0] is the first index where the profile falls faster than x1, and loc[1] is the
            // first later index where the fall has flattened to within x2. A search that finds
            // nothing leaves its entry at 0.
            for (var i = 1; i < n-1; i++)
            {
                if (vsx[i] < -x1)
                {
                    loc[0] = i; break;
                }
            }
            for (var i = loc[0]+1; i < n-1; i++)
            {
                if ( vsx[i] >= -x2)
                {
                    loc[1] = i; break;
                }
            }
            // Scanning back from the end, loc[3] is the last index where the profile rises faster
            // than x1, and loc[2] is the nearest earlier index where the rise has flattened to
            // within x2.
            for (var i = n-2; i >0; i--)
            {
                if ( vsx[i] > x1)
                {
                    loc[3] = i; break;
                }
            }
            for (var i = loc[3]-1; i > 0; i--)
            {
                if ( vsx[i] <= x2)
                {
                    loc[2] = i; break;
                }
            }

            
            // Example: thickness = 10, loc[0] = 20 and loc[3] = 70 give 0.2 per sample; loc[1] =
            // 30 then makes the falling edge 2.0 wide and loc[2] = 62 the rising edge 1.6. ut is
            // reused to hold the falling-edge width.
            double thicknessPerPixel = thickness / (loc[3] - loc[0]);
            ut = (loc[1] - loc[0]) * thicknessPerPixel;
            dtx = (loc[3] - loc[2]) * thicknessPerPixel;
            thicknessChart win2 = new thicknessChart();
            win2.Title = "凹槽区域示意图";
            win2.InitChart(vt, 0, n - 1);
            win2.showThickness(thickCut, ut, dtx);
            win2.ShowDialog();
        }
        /// <summary>
        /// Computes the mean, sample standard deviation and a scaled signal-to-noise ratio over
        /// iPixelData columns x1..x2-1 and rows y1..y2-1, and widens the caller's maxdicom and
        /// mindicom to cover that area. The counts come from width and height rather than from the
        /// pixels visited, so these must equal x2 - x1 and y2 - y1. Pixels at negative coordinates
        /// are left out of the sums. maxdicom and mindicom are only raised or lowered, so their
        /// incoming values act as the starting bounds.
        /// </summary>
        public void SNRCalculator(int x1, int y1, int x2, int y2, int width, int height, ref double mp, ref double sp, ref double snrn, ref int maxdicom, ref int mindicom)
        {
            double sg = 0;
            
            for (int i = x1; i < x2; i++)
            {
                for (int j = y1; j < y2; j++)
                {
                    if (j >= 0 && i >= 0)
                    {
                        var pixel = ImageView.MainWindow.iPixelData.GetPixel(i,j);
                        if (pixel > maxdicom)
                        {
                            maxdicom = (int)pixel;
                            
                        }
                        if( pixel < mindicom)
                            mindicom = (int)pixel;
                        sg = sg + pixel;
                    }
                }
            }
            // The second pass needs the mean mp, so it runs after the first pass over the same
            // rectangle.
            mp = sg / width / height;
            sg = 0;
            for (int i = x1; i < x2; i++)
            {
                for (int j = y1; j < y2; j++)
                {
                    if (j >= 0 && i >= 0)
                    {
                        var pixel = ImageView.MainWindow.iPixelData.GetPixel(i,j);
                        sg = sg + Math.Pow((pixel - mp), 2);
                    }
                }
            }
            // Dividing by width*height - 1 gives the sample standard deviation; a 1x1 area divides
            // by zero.
            sp = Math.Sqrt(sg / (width * height - 1));
            double snr = mp / sp;
            // snrn scales the ratio by 88.6 divided by ImageView.MainWindow.pixelsize. Example: mp
            // = 20000 and sp = 200 give snr = 100, and with pixelsize 100 snrn = 88.6.
            snrn = snr * 88.6 / ImageView.MainWindow.pixelsize;
        }
        /// <summary>
        /// Works the same as SNRCalculator but reads imgPinJieResult16XY, whose Data is indexed
        /// [row, column, channel]; that is why GetValue takes (j, i, 0).
        /// </summary>
        public void SNRCalculatorpj(int x1, int y1, int x2, int y2, int width, int height, ref double mp, ref double sp, ref double snrn, ref int maxdicom, ref int mindicom)
        {
            double sg = 0;

            for (int i = x1; i < x2; i++)
            {
                for (int j = y1; j < y2; j++)
                {
                    if (j >= 0 && i >= 0)
                    {
                        var pixel = System.Convert.ToDouble(ImageView.MainWindow.imgPinJieResult16XY.Data.GetValue(j, i, 0));
                        if (pixel > maxdicom)
                        {
                            maxdicom = (int)pixel;

                        }
                        if (pixel < mindicom)
                            mindicom = (int)pixel;
                        sg = sg + pixel;
                    }
                }
            }
            mp = sg / width / height;
            sg = 0;
            for (int i = x1; i < x2; i++)
            {
                for (int j = y1; j < y2; j++)
                {
                    if (j >= 0 && i >= 0)
                    {
                        var pixel = System.Convert.ToDouble(ImageView.MainWindow.imgPinJieResult16XY.Data.GetValue(j, i, 0));
                        sg = sg + Math.Pow((pixel - mp), 2);
                    }
                }
            }
            sp = Math.Sqrt(sg / (width * height - 1));
            double snr = mp / sp;
            snrn = snr * 88.6 / ImageView.MainWindow.pixelsize;
        }
        /// <summary>
        /// Finds round bright spots in the first frame of dcmImage and appends each one's centre
        /// and radius to circenter and cirrad, keeping existing entries. It locates dark full-width
        /// bands with findhangfeng, rotating by 90 degrees once if none are found, and derives a
        /// search rectangle from them. It then marks pixels brighter than their local mean and
        /// keeps near-round blobs whose inside is brighter than the outside along most of their
        /// outline. A circle is fitted to Canny edge points on rays from each blob centre. If no
        /// band is found in either orientation, it shows a message and adds nothing.
        /// </summary>
        public void FindPorosityDefect(ref DicomImage dcmImage, ref List<System.Drawing.Point> circenter, ref List<double> cirrad)
        {
            int width,height;
            width = dcmImage.Width;
            height = dcmImage.Height;
            VectorOfVectorOfPoint contours;
            List<int> listid;
            List<Rectangle> listrect;
            VectorOfRect rects = new VectorOfRect();
            bool rotated = false;
            // The frame is read as unsigned 16-bit pixels and its array is pinned, so the Emgu
            // image on the next line can use that memory directly with a row stride of two bytes
            // per pixel. The handle is freed on both exit paths.
            GrayscalePixelDataU16 pix = new GrayscalePixelDataU16(width, height, dcmImage.PixelData.BitDepth, dcmImage.PixelData.GetFrame(0));
            GCHandle pixguc = GCHandle.Alloc(pix.Data, GCHandleType.Pinned);
            var rImg = new Image<Gray, UInt16>(pix.Width, pix.Height, pix.Width * 2, pixguc.AddrOfPinnedObject());
            findhangfeng(rImg,out contours,out listid,out listrect,width, height);
            // With no band found, the image is rotated by 90 degrees without cropping and searched
            // again. width, height and rotated are updated so that later masks match the new size
            // and found centres are converted back. From here rImg refers to the new image
            // returned by Rotate.
            if (listrect.Count == 0)
            {
                contours.Clear();
                rImg = rImg.Rotate(90, new Gray(0), false);
                width = rImg.Width;
                height = rImg.Height;
                rotated = true;
                findhangfeng(rImg, out contours, out listid, out listrect, width, height);
            }
            if (listrect.Count == 0)
            {
                pixguc.Free();
                MessageBox.Show("找不到焊缝");
                return;
            }
            //工作副本与掩膜取自（必要时已旋转的）rImg
            var kImg = rImg.Copy();
            Image<Gray, byte> rMask = new Image<Gray, byte>(width, height, new Gray(0));
            Image<Gray, byte> rMask1 = new Image<Gray, byte>(width, height);
            Image<Gray, byte> rMask2 = new Image<Gray, byte>(width, height);
            Image<Gray, UInt16> rB = new Image<Gray, UInt16>(width, height);
            Image<Gray, UInt16> rT = new Image<Gray, UInt16>(width, height);
            Rectangle facerect;
            // A single band gives the search rectangle directly, widened by 10 pixels on each
            // side.
            if (listrect.Count == 1)
            {
                facerect = new Rectangle(listrect[0].X - 10, listrect[0].Y - 10, listrect[0].Width + 20, listrect[0].Height + 20);
            }
            else
            {
                int i;
                // Picks the first neighbouring pair of bands (sorted by top) whose gap, between
                // columns 10 and cols-10, has under 10% of pixels above 39321. This is judged by
                // the mean of the 0/255 comparison mask being under 25.5, and pairs that touch or
                // overlap are skipped. If no pair qualifies, i ends at Count - 2, the last pair;
                // with exactly two bands the loop body never runs and i stays 0.
                for(i=0; i < listrect.Count - 2; i++)
                {
                    Rectangle recti, rectii;
                    recti = listrect[i];
                    rectii= listrect[i+1];
                    if (recti.Bottom < rectii.Top)
                    {
                        int xi;
                        int yi;
                        xi = rMask.Cols - 20;
                        yi = rectii.Top - recti.Bottom;
                        Rectangle recttest = new Rectangle(10, recti.Bottom, xi, yi);
                        Image<Gray, UInt16> testimg = rImg.Copy(recttest);
                        Image<Gray, ushort> mask = new Image<Gray, ushort>(xi, yi, new Gray(39321));
                        Image<Gray, Byte> mask2 = new Image<Gray, byte>(xi, yi);   
                        CvInvoke.Compare(testimg,mask,mask2,CmpType.GreaterThan);//去除很亮的部分
                        var brightShare = mask2.GetAverage();
                        if (brightShare.Intensity < 25.5)
                        {
                            break;
                        }
                    }
                }
                // Both chosen bands are drawn filled into rMask, and the gap between them is then
                // flood filled from a seed at the middle column, halfway between the lower edge of
                // the upper band and the upper edge of the lower one.
                CvInvoke.DrawContours(rMask, contours, listid[i], new MCvScalar(255), -1, LineType.EightConnected, null, int.MaxValue, new System.Drawing.Point());
                CvInvoke.DrawContours(rMask, contours, listid[i+1], new MCvScalar(255), -1, LineType.EightConnected, null, int.MaxValue, new System.Drawing.Point());
                // FloodFill needs a mask two pixels larger than the image. Strips near its left
                // and right edges are set to 255 because the fill never enters nonzero mask
                // pixels, which keeps it away from the image sides.
                Image<Gray, Byte> mask1 = new Image<Gray, byte>(width+2, height+2, new Gray(0));
                Rectangle rectone = new Rectangle(0, 0, 12, mask1.Rows);
                mask1.ROI = rectone;
                mask1.SetValue(new Gray(255));
                Rectangle recttwo = new Rectangle(rMask.Cols - 11, 0, 12, mask1.Rows);
                mask1.ROI = recttwo;
                mask1.SetValue(new Gray(255));
                mask1.ROI = Rectangle.Empty;
                Rectangle rect;
                CvInvoke.FloodFill(rMask, mask1, new System.Drawing.Point(rMask.Cols/2, (listrect[i].Bottom+ listrect[i + 1].Top)/2), new MCvScalar(255), out rect, new MCvScalar(0), new MCvScalar(15), Connectivity.FourConnected, FloodFillType.Default);
                Mat element;
                // Dilation with a 20x10 rectangle gives each pixel its local maximum. Pixels under
                // 88% of that maximum inside rMask are marked dark, and dark blobs under 400
                // pixels in area are then erased.
                element = CvInvoke.GetStructuringElement(ElementShape.Rectangle, new System.Drawing.Size(20, 10), new System.Drawing.Point(-1, -1));
                CvInvoke.MorphologyEx(rImg, rB, MorphOp.Dilate, element, new System.Drawing.Point(-1, -1), 1, BorderType.Default, new MCvScalar());
                rT = rB.Mul(0.88);
                CvInvoke.Compare(rImg, rT, rMask1, CmpType.LessThan);
                rMask1 = rMask1.And(rMask);
                contours.Clear();
                // FindContours fills rects with the hierarchy, where each entry's X is the index
                // of the next contour on the same level. The loop therefore walks the chain that
                // starts at contour 0 and stops at -1.
                CvInvoke.FindContours(rMask1, contours, rects, RetrType.Ccomp, ChainApproxMethod.ChainApproxNone);
                for (int i2 = contours.Size > 0 ? 0 : -1; i2 >= 0; i2 = rects[i2].X)
                {
                    if (CvInvoke.ContourArea(contours[i2], false) < 400)
                    {
                        CvInvoke.DrawContours(rMask1, contours, i2, new MCvScalar(0), -1, LineType.EightConnected, null, int.MaxValue, new System.Drawing.Point());
                    }
                }
                // The remaining dark areas in kImg are overwritten with their local maximum, so
                // they do not pull down the long horizontal blur that follows.
                rB.Copy(kImg, rMask1);
                // After a 128x1 horizontal blur, a pixel stays in rMask only if it is both under
                // 99% of the blurred value and more than 262 below it (the subtraction saturates
                // at 0). The 5x5 opening then removes specks, and the 30x40 closing joins nearby
                // pieces.
                CvInvoke.Blur(kImg, rB, new System.Drawing.Size(128, 1), new System.Drawing.Point(-1, -1), BorderType.Replicate);
                rT = rB.Mul(0.99);
                CvInvoke.Compare(kImg, rT, rMask1, CmpType.LessThan);
                rT = rB.Sub(new Gray(262));
                CvInvoke.Compare(kImg, rT, rMask2, CmpType.LessThan);
                rMask1 = rMask1.And(rMask2);
                rMask = rMask.And(rMask1);
                element = CvInvoke.GetStructuringElement(ElementShape.Rectangle, new System.Drawing.Size(5, 5), new System.Drawing.Point(-1, -1));
                CvInvoke.MorphologyEx(rMask, rMask, MorphOp.Open, element, new System.Drawing.Point(-1, -1), 1, BorderType.Default, new MCvScalar());
                element = CvInvoke.GetStructuringElement(ElementShape.Rectangle, new System.Drawing.Size(30, 40), new System.Drawing.Point(-1, -1));
                CvInvoke.MorphologyEx(rMask, rMask, MorphOp.Close, element, new System.Drawing.Point(-1, -1), 1, BorderType.Default, new MCvScalar());
                contours.Clear();
                rects.Clear();
                CvInvoke.FindContours(rMask, contours, rects, RetrType.Ccomp, ChainApproxMethod.ChainApproxNone);
                // The tallest remaining blob, widened by 10 pixels on each side, becomes the
                // search rectangle; if no blob remains, it is the 20x20 square at the origin.
                int area = 0;
                facerect = new Rectangle(0, 0, 20, 20);
                for (int i2 = contours.Size > 0 ? 0 : -1; i2 >= 0; i2 = rects[i2].X)
                {
                    Rectangle rectj;
                    rectj = CvInvoke.BoundingRectangle(contours[i2]);
                    if(rectj.Height > area)
                    {
                        area = rectj.Height;
                        facerect = new Rectangle(rectj.X - 10, rectj.Y - 10, rectj.Width + 20, rectj.Height + 20);
                    }
                }
            }
            // Pixels more than 256 above their 30x30 local mean become candidate spots; the 3x3
            // closing fills pinholes and the 5x5 opening removes specks.
            CvInvoke.Blur(kImg, rB, new System.Drawing.Size(30, 30), new System.Drawing.Point(-1, -1), BorderType.Replicate);
            rT = rB.Add(new Gray(256));
            CvInvoke.Compare(kImg, rT, rMask1, CmpType.GreaterThan);
            Mat element1;
            element1 = CvInvoke.GetStructuringElement(ElementShape.Rectangle, new System.Drawing.Size(3, 3), new System.Drawing.Point(-1, -1));
            CvInvoke.MorphologyEx(rMask1, rMask1, MorphOp.Close, element1, new System.Drawing.Point(-1, -1), 1, BorderType.Default, new MCvScalar());
            element1 = CvInvoke.GetStructuringElement(ElementShape.Rectangle, new System.Drawing.Size(5, 5), new System.Drawing.Point(-1, -1));
            CvInvoke.MorphologyEx(rMask1, rMask1, MorphOp.Open, element1, new System.Drawing.Point(-1, -1), 1, BorderType.Default, new MCvScalar());
            contours.Clear();
            rects.Clear();
            CvInvoke.FindContours(rMask1, contours, rects, RetrType.Ccomp, ChainApproxMethod.ChainApproxNone);
            // min and max are replaced by MinMaxLoc for each accepted blob before k1 and b are
            // used.
            double min = 0;
            double max = 0;
            System.Drawing.Point c = new System.Drawing.Point(0, 0);
            System.Drawing.Point d = new System.Drawing.Point(0, 0);
            double k1 = 255/(max - min);
            double b = -k1 * min;
            for (int i2 = contours.Size > 0 ? 0 : -1; i2 >= 0; i2 = rects[i2].X)
            {
                RotatedRect rectm = CvInvoke.MinAreaRect(contours[i2]);
                Rectangle rectj;
                rectj = CvInvoke.BoundingRectangle(contours[i2]);
                float width1, height1;
                // width1 and height1 are the shorter and longer sides of the bounding box. A
                // candidate must lie strictly inside the search rectangle, have a short side over
                // 6 pixels and over half the long side, and a width over 0.8 times its height.
                width1 = rectj.Width >  rectj.Height ? rectj.Height : rectj.Width;
                height1 = rectj.Width > rectj.Height ? rectj.Width : rectj.Height;
                if (rectj.X > facerect.X && rectj.Y > facerect.Y && rectj.Right < facerect.Right && rectj.Bottom < facerect.Bottom && width1 > 6 && width1 > 0.5 * height1 && rectj.Width > 0.8 * rectj.Height)
                {
                    int count = 0;
                    var rectmx = rectm.Center.X;
                    var rectmy = rectm.Center.Y;
                    // For each outline point, the code steps 1 to 3 pixels along the ray from the
                    // blob centre through that point: s1 sums the outward pixels of rImg and s2
                    // the inward ones. The ray follows whichever of x or y differs more from the
                    // centre, and the other coordinate moves by slope, rounded by adding 0.5 and
                    // truncating.
                    for (int i = 0; i < contours[i2].Size; i++)
                    {
                        var x1 = contours[i2][i].X;
                        var y1 = contours[i2][i].Y;
                        
                        double s1 = 0;
                        double s2 = 0;
                        if (Math.Abs(x1 - rectmx) > Math.Abs(y1 - rectmy))
                        {
                            float slope = (y1 - rectmy) / (x1 - rectmx);
                            int direct = Math.Sign((float)(x1 - rectmx));
                            for (int j = 1; j < 4; j++)
                            {
                                int pos1x = contours[i2][i].X + direct * j;
                                int pos1y = contours[i2][i].Y + (int)(slope * direct * j+0.5);
                                int pos2x = contours[i2][i].X - direct * j;
                                int pos2y = contours[i2][i].Y - (int)(slope * direct * j + 0.5);
                                // A step counts only if both its outward and inward positions are
                                // inside the image; otherwise it adds nothing to either sum.
                                if (pos1x >= 0 && pos1x < rImg.Width && pos1y >= 0 && pos1y < rImg.Height && pos2x >= 0 && pos2x < rImg.Width && pos2y >= 0 && pos2y < rImg.Height)
                                {
                                    s1 += rImg[pos1y, pos1x].Intensity;
                                    s2 += rImg[pos2y, pos2x].Intensity;
                                }

                            }
                        }
                        else
                        {
                            
                                // In this branch pos1x and pos2x hold rows and pos1y and pos2y
                                // hold columns, which is why the bounds checks and the indexer
                                // swap them.
                                float slope = (float)(x1 - rectmx) / (y1 - rectmy);
                                int direct = Math.Sign((float)(y1 - rectmy));
                            for (int j = 1; j < 4; j++)
                                {
                                    int pos1x = contours[i2][i].Y + direct * j;
                                    int pos1y = contours[i2][i].X + (int)(slope * direct * j + 0.5);
                                    int pos2x = contours[i2][i].Y - direct * j;
                                    int pos2y = contours[i2][i].X - (int)(slope * direct * j + 0.5);
                                    if (pos1y >= 0 && pos1y < rImg.Width && pos1x >= 0 && pos1x < rImg.Height && pos2y >= 0 && pos2y < rImg.Width && pos2x >= 0 && pos2x < rImg.Height)
                                    {
                                        s1 += rImg[pos1x, pos1y].Intensity;
                                        s2 += rImg[pos2x, pos2y].Intensity;
                                    }
                                }
                        }
                        // A point counts as weak when the inside is on average less than 15
                        // brighter than the outside over the three steps. Example: s2 = 3300 and
                        // s1 = 3240 give 20, so the point is not weak.
                        if ((s2 - s1)/3 < 15)
                        {
                            count++;
                        }
                    }
                    // A blob is accepted when at most 20% of its outline points are weak, for
                    // example 10 of 50.
                    if (count <= 0.2 * contours[i2].Size)
                    {
                        Rectangle facerect1 = new Rectangle(rectj.X - 10, rectj.Y - 10, rectj.Width + 20, rectj.Height + 20);
                        // A blob is skipped when its widened box starts left of or above the
                        // image, or past its right or bottom edge.
                        if (facerect1.X < 0 || facerect1.Y < 0 || facerect1.X > rImg.Width || facerect1.Y > rImg.Height )
                        {
                            continue;
                        }
                        Image<Gray, UInt16> rimg2 = rImg.Copy(facerect1);
                        // The box is stretched so its minimum maps to 0 and its maximum to 255.
                        // Example: min 1000 and max 2020 give k1 = 0.25 and b = -250, so 2020
                        // becomes 255.
                        CvInvoke.MinMaxLoc(rimg2, ref min, ref max, ref c, ref d);
                        k1 = 255 / (max - min);
                        b = -k1 * min;
                        var rimg3=rimg2.ConvertScale<byte>(k1, b);
                        // After a 7x7 blur, Canny runs with thresholds 40 and 20 and produces a
                        // 0/255 edge map in box coordinates.
                        CvInvoke.Blur(rimg3, rimg3, new System.Drawing.Size(7, 7), new System.Drawing.Point(-1, -1),BorderType.Reflect101);
                        int thre = 40;
                        Image<Gray, byte> im4out = rimg3.Canny(thre, thre / 2);

                        // 在斜率上采样，防止各方向系数量不一致
                        List<System.Drawing.Point> temps = new List<System.Drawing.Point>();
                        // Each outline point adds at most one edge point: the first Canny pixel
                        // met from 2 pixels inward to 5 pixels outward along its ray, converted
                        // back to image coordinates by adding the box origin.
                        for (int i = 0; i < contours[i2].Size; i++)
                        {
                            var x1 = contours[i2][i].X;
                            var y1 = contours[i2][i].Y;
                            if (Math.Abs(x1 - rectmx) > Math.Abs(y1 - rectmy))
                            {
                                float slope = (y1 - rectmy) / (x1 - rectmx);
                                int direct = Math.Sign((float)(x1 - rectmx));
                                for (int j = -2; j < 6; j++)
                                {
                                    int pos1x = contours[i2][i].X - facerect1.X + direct * j;
                                    int pos1y = contours[i2][i].Y - facerect1.Y + (int)(slope * direct * j + 0.5);
                                    if (pos1x >= 0 && pos1x < im4out.Width && pos1y >= 0 && pos1y < im4out.Height)
                                    {
                                        if (im4out[pos1y, pos1x].Intensity > 128)
                                        {
                                            temps.Add(new System.Drawing.Point(pos1x + facerect1.X, pos1y + facerect1.Y));
                                            break;
                                        }
                                    }
                                }
                            }
                            else
                            {
                                float slope = (float)(x1 - rectmx) / (y1 - rectmy);
                                int direct = Math.Sign((float)(y1 - rectmy));
                                for (int j = -2; j < 6; j++)
                                {
                                    int pos1x = contours[i2][i].Y - facerect1.Y + direct * j;
                                    int pos1y = contours[i2][i].X - facerect1.X + (int)(slope * direct * j + 0.5);

                                    if (pos1x >= 0 && pos1x < im4out.Height && pos1y >= 0 && pos1y < im4out.Width)
                                    {
                                        if (im4out[pos1x, pos1y].Intensity > 128)
                                        {
                                            temps.Add(new System.Drawing.Point(pos1y + facerect1.X, pos1x + facerect1.Y));
                                            break;
                                        }
                                    }
                                }
                            }
                        }
                        // 拟合圆
                        int n = temps.Count;
                        // Fits x^2 + y^2 + a*x + b1*y + c1 = 0 by least squares from these sums;
                        // the centre is (-a/2, -b1/2) and the radius is sqrt(a^2 + b1^2 - 4*c1)/2.
                        // Example: points on the circle centred at (10, 20) with radius 5 give a =
                        // -20, b1 = -40 and c1 = 475, so A = 10, B = 20 and R = sqrt(400 + 1600 -
                        // 1900)/2 = 5.
                        double sum_x = 0;
                        double sum_y = 0;
                        double sum_x2 = 0;
                        double sum_y2 = 0;
                        double sum_x3 = 0;
                        double sum_y3 = 0;
                        double sum_xy = 0;
                        double sum_x1y2 = 0;
                        double sum_x2y1 = 0;
                        for (int i = 0; i < n; i++)
                        {
                            double x = temps[i].X;
                            double X2 = x * x;
                            double y = temps[i].Y;
                            double Y2 = y * y;
                            sum_x += x;
                            sum_y += y;
                            sum_x2 += X2;
                            sum_y2 += Y2;
                            sum_x3 += X2 * x;
                            sum_y3 += Y2 * y;
                            sum_xy += x * y;
                            sum_x1y2 += x * Y2;
                            sum_x2y1 += X2 * y;
                        }
                        double C, D, E, G, H, a, b1, c1;
                        C = n * sum_x2 - sum_x * sum_x;
                        D = n * sum_xy - sum_x * sum_y;
                        E = n * sum_x3 + n * sum_x1y2 - (sum_x2 + sum_y2) * sum_x;
                        G = n * sum_y2 - sum_y * sum_y;
                        H = n * sum_x2y1 + n * sum_y3 - (sum_x2 + sum_y2) * sum_y;
                        // C, D, G, E and H form the two normal equations for a and b1. At least
                        // three non-collinear points are needed; otherwise the determinant C*G -
                        // D*D is zero.
                        a = (H * D - E * G) / (C * G - D * D);
                        b1 = (H * C - E * D) / (D * D - G * C);
                        c1 = -(a * sum_x + b1 * sum_y + sum_x2 + sum_y2) / n;
                        // Adding 0.5 before the int cast rounds non-negative centre coordinates to
                        // the nearest pixel.
                        int A = (int)(a / (-2) + 0.5);
                        int B = (int)(b1 / (-2) + 0.5);
                        double  R = Math.Sqrt(a * a + b1 * b1 - 4 * c1) / 2;
                        //圆心掉入区域判断
                        if (A> facerect1.X && A < facerect1.Right && B > facerect1.Y && B < facerect1.Bottom)
                        {
                            // A circle is kept only when its centre lies strictly inside the
                            // widened box and its radius is over 3 and under half the blob's
                            // longer side plus 10.
                            if (R > 3 && R < height1 / 2 + 10)
                            {
                                // In the rotated case the centre is converted before it is stored:
                                // B becomes rImg.Cols - 1 - A, and A takes the old B.
                                if (rotated) 
                                {
                                    int swap=B;
                                    B = rImg.Cols - 1 - A;
                                    A = swap;
                                }
                                circenter.Add(new System.Drawing.Point(A, B));
                                cirrad.Add(R);
                            }
                        }
                    }
                }
            }
            // Releases the pinned frame array once no further pixel reads remain.
            pixguc.Free();
        }
        /// <summary>
        /// Finds dark bands: pixels more than 262 below the mean of a 1x128 vertical window are
        /// marked, then closed with 10x10 and opened with 15x15. A contour in the chain from
        /// contour 0 is kept when its box comes within 10 pixels of both side edges and stays more
        /// than 10 pixels from the top and bottom. listid (indices into contours) and listrect
        /// (their boxes) are parallel lists sorted by box top, which FindPorosityDefect relies on
        /// when pairing neighbours. Width and Height must match rImg.
        /// </summary>
        private void findhangfeng(Image<Gray, UInt16> rImg, out VectorOfVectorOfPoint contours, out List<int> listid, out List<Rectangle> listrect,int Width, int Height)
        {
            contours = new VectorOfVectorOfPoint();
            listid = new List<int>();
            listrect = new List<Rectangle>();
            Image<Gray, UInt16> rB = new Image<Gray, UInt16>(Width, Height);
            // The vertical blur gives each pixel a column-wise local mean. Sub saturates at 0 on
            // 16-bit data, so a pixel whose mean is at or below 262 is never marked.
            CvInvoke.Blur(rImg, rB, new System.Drawing.Size(1, 128), new System.Drawing.Point(-1, -1), BorderType.Replicate);
            Image<Gray, Byte> rMask1 = new Image<Gray, byte>(Width, Height);
            rB = rB.Sub(new Gray(262));
            CvInvoke.Compare(rImg, rB, rMask1, CmpType.LessThan);
            Mat elementf;
            elementf = CvInvoke.GetStructuringElement(ElementShape.Rectangle, new System.Drawing.Size(10, 10), new System.Drawing.Point(-1, -1));
            CvInvoke.MorphologyEx(rMask1, rMask1, MorphOp.Close, elementf, new System.Drawing.Point(-1, -1), 1, BorderType.Default, new MCvScalar());
            elementf = CvInvoke.GetStructuringElement(ElementShape.Rectangle, new System.Drawing.Size(15, 15), new System.Drawing.Point(-1, -1));
            CvInvoke.MorphologyEx(rMask1, rMask1, MorphOp.Open, elementf, new System.Drawing.Point(-1, -1), 1, BorderType.Default, new MCvScalar());

            VectorOfRect rects1 = new VectorOfRect();
            CvInvoke.FindContours(rMask1, contours, rects1, RetrType.Ccomp, ChainApproxMethod.ChainApproxNone);
            for (int i = contours.Size > 0 ? 0 : -1; i >= 0; i = rects1[i].X)
            {
            Rectangle recttemp;
            recttemp = CvInvoke.BoundingRectangle(contours[i]);
            if (recttemp.Left < 10 && recttemp.Top > 10 && recttemp.Right > rImg.Cols - 10  && recttemp.Bottom < rImg.Rows - 10)
                {
                    // Insertion keeps both lists ordered: j is the first position whose top is
                    // greater than the new box's top, so boxes with equal tops keep the order in
                    // which they were found.
                    int j = 0;
                    for (; j < listid.Count; j++)
                    {
                        if (recttemp.Top < listrect[j].Top)
                        {
                            break;
                        }
                    }
                    listid.Insert(j, i);
                    listrect.Insert(j, recttemp);
                } 
            }
        }
    }
}
