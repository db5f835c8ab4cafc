/*
 * Checks ImgProcess's 8-bit and 16-bit display paths, its six enhancement algorithms and Draw's
 * line and circle, on small synthetic images. Gradient supplies the usual input, and MinMax wraps
 * CvInvoke.MinMaxLoc to measure an output's spread. An ImgProcess keeps the settings given by its
 * Adjust, Switch and Reset calls. Each Process call uses whatever was set before it, so every test
 * sets values first, then processes. Most expectations are derived from the input by the formula
 * the test states, so a changed formula breaks them.
 */
using dcmview.Classes;
using Emgu.CV;
using Emgu.CV.Structure;
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using Xunit;

namespace ImageView.Tests
{
    public class ImgProcessTests
    {
        // 16-bit gradient 10000..30000 from left to right, with a bright disc (60000) in the middle
        private static Image<Gray, ushort> Gradient(int w = 120, int h = 100)
        {
            Image<Gray, ushort> img = new Image<Gray, ushort>(w, h);
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                {
                    // The disc has radius 20 about (w / 2, h / 2). Row 30 of the default image has
                    // dy = -20, and 400 is not below 400, so every pixel of that row is gradient.
                    // That is why the tests sample row 30.
                    int dx = x - w / 2, dy = y - h / 2;
                    // Integer gradient: x = 0 gives 10000, x = 119 gives 30000, and x = 100 gives
                    // 10000 + 2000000 / 119 = 26806.
                    img.Data[y, x, 0] = dx * dx + dy * dy < 400 ? (ushort)60000 : (ushort)(10000 + 20000 * x / (w - 1));
                }
            return img;
        }

        private static void MinMax(Image<Gray, byte> img, out double min, out double max)
        {
            // MinMaxLoc takes its outputs by ref, so each needs a value first.
            min = max = 0;
            Point minLoc = Point.Empty, maxLoc = Point.Empty;
            CvInvoke.MinMaxLoc(img, ref min, ref max, ref minLoc, ref maxLoc);
        }

        [Fact]
        public void View8BitInvertsEmbossesAndAdjustsContrastAndBrightness()
        {
            ImgProcess process = new ImgProcess();
            // The factor 255 / 65535 maps 16 bits onto 8: 26806 becomes 104.3, stored as 104.
            Image<Gray, byte> grey = Gradient().ConvertScale<byte>(255.0 / 65535, 0);
            Image<Bgr, byte> input = grey.Convert<Bgr, byte>();

            Image<Bgr, byte> plain = process.ProcessImgGrayUshort8(input, false, false);
            Image<Bgr, byte> inverse = process.ProcessImgGrayUshort8(input, true, false);
            Image<Bgr, byte> emboss = process.ProcessImgGrayUshort8(input, false, true);
            for (int x = 0; x < 120; x += 7)
            {
                Assert.Equal(grey.Data[30, x, 0], plain.Data[30, x, 0]);
                // Convert gave all three channels the same grey, so the inverse can be checked on
                // channel 1 against grey's channel 0.
                Assert.Equal(255 - grey.Data[30, x, 0], inverse.Data[30, x, 1]);
            }
            // emboss: flat areas go to mid-grey, the disc's edge stands out
            Assert.InRange(emboss.Data[5, 60, 0], 120, 136);
            Assert.NotEqual(emboss.Data[5, 60, 0], emboss.Data[40, 60, 0]);

            process.AdjustContrastRatio(5);
            Image<Bgr, byte> contrast = process.ProcessImgGrayUshort8(input, false, false);
            // Contrast 5 scales about 128 by 1.1^5 = 1.61051: (104 - 128) * 1.61051 + 128 = 89.35,
            // so 89, compared to 0 decimal places.
            Assert.Equal(Math.Round((grey.Data[30, 100, 0] - 128) * Math.Pow(1.1, 5) + 128), contrast.Data[30, 100, 0], 0);

            process.AdjustContrastRatio(0);
            // Brightness is given in 16-bit steps, so 20 * 255 adds 20 to an 8-bit grey.
            process.AdjustBrightRatio(20 * 255);//16-bit units
            Image<Bgr, byte> bright = process.ProcessImgGrayUshort8(input, false, false);
            Assert.Equal(grey.Data[30, 10, 0] + 20, bright.Data[30, 10, 0]);
        }

        [Fact]
        public void View16BitSharpensEdgesAndEqualizes()
        {
            Image<Gray, ushort> step = new Image<Gray, ushort>(40, 20, new Gray(1000));
            for (int y = 0; y < 20; y++)
                for (int x = 20; x < 40; x++)
                    step.Data[y, x, 0] = 3000;
            ImgProcess process = new ImgProcess();
            process.AdjustSharpnessRatio(5);
            Image<Gray, ushort> sharp = process.ProcessImgGrayUshort16(step.Copy());
            // The edge is at column 20 (1000 on the left, 3000 on the right). Sharpening must
            // widen the jump across it beyond the original 2000, while column 5, far from the
            // edge, stays 1000.
            Assert.True(sharp.Data[5, 20, 0] - sharp.Data[5, 19, 0] > 2000);
            Assert.Equal(1000, sharp.Data[5, 5, 0]);
            // The ratio is held at 0 rather than going negative, so column 19, next to the edge,
            // keeps its value.
            process.AdjustSharpnessRatio(-10);//not below 0: no sharpening
            Assert.Equal(1000, process.ProcessImgGrayUshort16(step.Copy()).Data[5, 19, 0]);

            Image<Gray, ushort> narrow = new Image<Gray, ushort>(64, 64);
            for (int y = 0; y < 64; y++)
                for (int x = 0; x < 64; x++)
                    narrow.Data[y, x, 0] = (ushort)(1000 + x + y);
            // The input spans only 1000..1126, so equalizing must spread the two corners more than
            // 1000 apart.
            process.SwitchOnHistEqualize(true);
            Image<Gray, ushort> equalized = process.ProcessImgGrayUshort16(narrow);
            Assert.True(equalized.Data[63, 63, 0] - equalized.Data[0, 0, 0] > 1000);
        }

        [Fact]
        public void ResetClearsBrightnessContrastSharpnessAndEqualization()
        {
            Image<Gray, ushort> img = Gradient();
            Image<Bgr, byte> view = img.ConvertScale<byte>(255.0 / 65535, 0).Convert<Bgr, byte>();
            // Both reset kinds must clear the four settings made below, so each must give output
            // equal to its input.
            foreach (bool totally in new[] { false, true })
            {
                ImgProcess process = new ImgProcess();
                process.AdjustBrightRatio(30 * 255);
                process.AdjustContrastRatio(-8);
                process.AdjustSharpnessRatio(3);
                process.SwitchOnHistEqualize(true);
                if (totally)
                    process.ResetImgProcessArgsTotally();
                else
                    process.ResetImgProcessArgsPartly();
                Assert.Equal(img.Data, process.ProcessImgGrayUshort16(img.Copy()).Data);
                Assert.Equal(view.Data, process.ProcessImgGrayUshort8(view, false, false).Data);
            }
        }

        [Fact]
        public void TifOpensAndTakesBrightnessAndContrast()
        {
            Bitmap bitmap = new Bitmap(30, 10, PixelFormat.Format24bppRgb);
            for (int x = 0; x < 30; x++)
                for (int y = 0; y < 10; y++)
                    bitmap.SetPixel(x, y, Color.FromArgb(x * 8, x * 8, x * 8));
            MemoryStream tif = new MemoryStream();
            bitmap.Save(tif, ImageFormat.Tiff);
            // The 24 bpp grey is x * 8. The Bitmap constructor casts depth without scaling, so
            // column 10 keeps 80 as a ushort.
            Image<Gray, ushort> img = new Image<Gray, ushort>((Bitmap)ImgProcess.BytesToImage(tif.ToArray()));

            ImgProcess process = new ImgProcess();
            Assert.Equal(80, process.ProcessImgGraytif(img).Data[0, 10, 0]);
            process.AdjustContrastRatio(5);
            process.AdjustBrightRatio(10 * 255);
            double alpha = Math.Pow(1.1, 5);
            // 80 * 1.61051 + 10 + 128 * (1 - 1.61051) = 60.69, so 61. Channel 2 is read, so this
            // result has three channels.
            Assert.Equal(Math.Round(80 * alpha + 10 + 128 * (1 - alpha)), process.ProcessImgGraytif(img).Data[0, 10, 2], 0);
        }

        [Theory]
        [InlineData(1)]
        [InlineData(2)]
        [InlineData(3)]
        [InlineData(4)]
        [InlineData(5)]
        [InlineData(6)]
        public void EnhancementGivesAn8BitImageThatFollowsTheInput(int algorithm)
        {
            ImgProcess process = new ImgProcess();
            Image<Gray, ushort> img = Gradient();
            Image<Gray, byte> result;
            switch (algorithm)
            {
                case 1: result = process.ImageEnhance1(ref img); break;
                case 2: result = process.ImageEnhance2(ref img); break;
                case 3: result = process.ImageEnhance3(ref img); break;
                case 4: result = process.ImageEnhance4(ref img); break;
                case 5: result = process.ImageEnhance5(ref img); break;
                default: result = process.ImageEnhance6(ref img); break;
            }
            Assert.Equal(img.Size, result.Size);
            MinMax(result, out double min, out double max);
            // A spread of more than 20 grey levels counts as following the gradient.
            Assert.True(max - min > 20, "ImageEnhance" + algorithm + " gives a flat image");
        }

        [Fact]
        public void Enhancement6NormalizesSoAnOffsetDoesNotChangeTheResult()
        {
            // values 0..13107 (a fifth of 65535): flat, then textures of +-1 and +-3; the same raised by 20000
            Image<Gray, byte>[] results = new Image<Gray, byte>[2];
            for (int k = 0; k < 2; k++)
            {
                int offset = 20000 * k;
                Image<Gray, ushort> img = new Image<Gray, ushort>(60, 40, new Gray(6000 + offset));
                for (int y = 0; y < 40; y++)
                    for (int x = 20; x < 60; x++)
                        img.Data[y, x, 0] = (ushort)(6000 + offset + ((x + y) % 2 == 0 ? 1 : -1) * (x < 40 ? 1 : 3));
                // Both images get the same lowest and highest values relative to their offset.
                // Normalising to that range then leaves nothing of the offset, so both results
                // must match pixel for pixel.
                img.Data[0, 0, 0] = (ushort)offset;
                img.Data[39, 59, 0] = (ushort)(13107 + offset);
                results[k] = new ImgProcess().ImageEnhance6(ref img);
            }
            Assert.Equal(results[0].Data, results[1].Data);
        }

        [Fact]
        public void DrawingChangesThePixelsOfTheImage()
        {
            // A width of 101 lets the line run from column 0 to column 100. Data is indexed [row,
            // column, channel] in BGR order, so channel 2 is red.
            Image<Bgr, byte> img = new Image<Bgr, byte>(101, 80);
            Draw draw = new Draw();
            draw.DrawLine(ref img, Color.Red, 0, 40, 100, 40, 3);
            Assert.Equal(255, img.Data[40, 50, 2]);
            Assert.Equal(0, img.Data[40, 50, 0]);
            // The pixel ten rows above (50, 20) must turn green while the centre stays unfilled.
            draw.DrawCircle(ref img, Color.Lime, 50, 20, 10, 2);
            Assert.Equal(255, img.Data[10, 50, 1]);
            Assert.Equal(0, img.Data[20, 50, 1]);
        }
    }
}
