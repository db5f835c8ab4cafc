/*
 * Adjusts and enhances grayscale images with Emgu CV. Private fields hold the current settings,
 * which the Adjust*, SwitchOn*, Set* and Reset* methods change. The three Process* entry points
 * read those settings and run the matching private steps in a fixed order. The 16-bit path
 * sharpens and then runs CLAHE. The 8-bit path applies contrast, brightness, relief and inversion,
 * then returns a Bgr image. The tif path folds brightness and contrast into one linear scale.
 * ImageEnhance1 to ImageEnhance6 are separate pipelines that turn a 16-bit image into an 8-bit one
 * without reading any settings, and a static helper decodes image bytes.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Linq;
using System.Windows.Interop;
using Emgu.CV;
using Emgu.CV.CvEnum;
using Emgu.CV.Structure;

namespace dcmview.Classes
{
    class ImgProcess
    {

        /// <summary>
        /// AdjustBrightRatio sets this to an absolute value, and 0 makes ProcessImgGrayUshort8 skip
        /// the brightness step.
        /// </summary>
        private int brightRatio;//Scale of variation, p>0 brighter, p<0 darker
        private int contrastRatio;//Scale of variation, p>0 clearer, p<0 foggier
        /// <summary>
        /// AdjustSharpnessRatio accumulates this value and clamps it at 0, so it is never negative;
        /// 0 makes ProcessImgGrayUshort16 skip sharpening.
        /// </summary>
        private int sharpRatio;//Sharpness scale of variation, stronger technique

        /// <summary>
        /// The SwitchOn* methods set these flags. ProcessImgGrayUshort8 takes its own isInverse and
        /// isFudiao parameters, which hide these fields inside that method.
        /// </summary>
        private bool isFudiao;
        private bool isInverse;
        /// <summary>
        /// ProcessImgGrayUshort16 reads this flag to decide whether to run CLAHE.
        /// </summary>
        private bool isHistEqualize;

        private bool isImageEnhance;


        /// <summary>
        /// Adds one constant gray offset, derived from brightRatio, to every pixel; byte addition
        /// saturates at 255, and the caller's reference is replaced with the new image.
        /// </summary>
        private void BrightAdjust(ref Image<Gray, byte> img)
        {
            img = img.Add(new Gray(brightRatio / 255));
        }

        /// <summary>
        /// Stretches or compresses each pixel's distance from mid-gray 128 by 1.1^r for positive r
        /// or 0.9^|r| otherwise. r = 0 gives a factor of 1 and leaves pixels unchanged.
        /// </summary>
        private void ContrastAdjust(ref Image<Gray, byte> img)
        {
            double constRatio;
            if (contrastRatio > 0)
            {
                constRatio = Math.Pow(1.1, contrastRatio);
            }
            else
            {
                constRatio = Math.Pow(0.9, Math.Abs(contrastRatio));
            }

            // The work is done in float so that values below 0 or above 255 are clamped at the end
            // instead of wrapping. Example with r = 2: the factor is 1.21, so 200 becomes
            // (200-128)*1.21+128 = 215.12 and 50 becomes 33.62.
            Image<Gray, float> imgFloat = img.Convert<Gray, float>();
            imgFloat = imgFloat.Sub(new Gray(128)).Mul(constRatio).Add(new Gray(128));
            imgFloat = imgFloat.Max(0);
            imgFloat = imgFloat.Min(255);
            img = imgFloat.Convert<Gray, byte>();
        }

        // 锐化的基本原理是增强图像的边缘信息和与背景的反差，基本原理是通过拉普拉斯算子提取图像的边缘，然后对原图像进行叠加，
        //以此来增强图像的边缘信息。
        public void SharpnessAdjust(ref Image<Gray, ushort> img, int sharpRatio)
        {

            // Converts to float because the Laplacian can be negative, which ushort cannot hold.
            Image<Gray, float> img1 = img.Convert<Gray, float>();
            // AddWeighted below gives original - 0.2*sharpRatio*Laplacian, so sharpRatio 5
            // subtracts the full 3x3-aperture Laplacian, raising the bright side of edges and
            // lowering the dark side.
            Image<Gray, float> img2 = img1.Laplace(3);
            //By OpenCV, Output = (src1 * alpha) + (src2 * beta) + gamma;
            //img3 = (img1*1) + (img2*sharpRatio*0.2);

            //Sharpening Image
            img2 = img1.AddWeighted(img2, 1, -0.2 * sharpRatio, 0);

            //Overflow
            img2 = img2.Max(0);
            // Clamps to 0..65535 so the conversion back to ushort stays in range; the result then
            // replaces the caller's image.
            img2 = img2.Min(ushort.MaxValue);

            img = img2.Convert<Gray, ushort>();
        }
        /// <summary>
        /// Embossing-style relief: each byte becomes itself plus its diagonal neighbour one row
        /// down, minus the diagonal neighbours two and three rows down, plus 128, clamped to
        /// 0..255. The pixels are edited in place through an unsafe pointer into the locked 8bpp
        /// bitmap.
        /// </summary>
        private unsafe void Fudiao(ref Image<Gray, byte> img)
        {
            Bitmap image = new Image<Gray, byte>(img.Bitmap).Bitmap;
            BitmapData bitmapData = image.LockBits(new Rectangle(Point.Empty, image.Size), ImageLockMode.ReadWrite, System.Drawing.Imaging.PixelFormat.Format8bppIndexed);
            byte* scan0 = (byte*)(void*)bitmapData.Scan0;
            // The loop walks upward in i and only reads larger indices, so every output uses
            // original values. The bound keeps i+3*Stride+3 inside the buffer: the largest i is
            // Stride*(Height-4)-5, which reads up to Stride*(Height-1)-2. The last four rows are
            // left unchanged.
            for (int i = 0; i < (bitmapData.Stride * (bitmapData.Height - 4)) - 4; i++)
            {
                // Example: 100 + 100 - 60 - 60 + 128 = 208. A flat area always becomes 128.
                int res = scan0[i] + scan0[i + bitmapData.Stride + 1] - scan0[i + bitmapData.Stride * 2 + 2] - scan0[i + bitmapData.Stride * 3 + 3] + 128;
                if (res < 0)
                {
                    scan0[i] = 0;
                }
                else if (res > 255)
                {
                    scan0[i] = 255;
                }
                else
                {
                    scan0[i] = (byte)res;
                }
            }

            // Unlocks the bits before the bitmap is wrapped back into an Emgu image.
            image.UnlockBits(bitmapData);
            img = new Image<Gray, byte>(image);
        }

        /// <summary>
        /// Maps each value v to 255 - v, so 30 becomes 225 and 255 becomes 0.
        /// </summary>
        public void Inverse(ref Image<Gray, byte> img)
        {
            Image<Gray, byte> temp = new Image<Gray, byte>(img.Width, img.Height, new Gray(255));
            img = temp - img;
        }

        //局部直方图均衡化(LHE)和全局直方图均衡化(HE)相比，优点是可以处理局部的曝光，同时更好的增强图像的局部细节。
        private void HistEqualize(ref Image<Gray, ushort> img)
        {

            Size sizeCLAHE = new Size(4, 4);
            // CLAHE with clip limit 10 over a 4x4 tile grid, written back into the same 16-bit
            // image.
            CvInvoke.CLAHE(img, 10, sizeCLAHE, img);
        }
        /// <summary>
        /// Multi-scale log-ratio enhancement: the log of the image minus the log of a weighted mix
        /// of Gaussian blurs, clipped, stretched around its mean and standard deviation,
        /// contrast-boosted, top-hat added and Laplacian-sharpened. Returns a new byte image.
        /// </summary>
        public Image<Gray, byte> ImageEnhance1(ref Image<Gray, ushort> img)

        {

            Image<Gray, float> img_floatgray1;

            Image<Gray, float> img_floatgray2;
            Image<Gray, float> img_floatgray3;

            Image<Gray, float> img_smoothgraydehaze1 = new Image<Gray, float>(img.Size);

            Image<Gray, float> img_smoothgraydehaze2 = new Image<Gray, float>(img.Size);

            Image<Gray, float> img_smoothgraydehaze3 = new Image<Gray, float>(img.Size);


            // Adding 1 keeps both logarithms below away from log(0).
            Image<Gray, float> img_temp2_f = img.Convert<Gray, float>() + new Gray(1);
            //基于OpenCV：如果SigmaX为非正数，则其值根据ksize.width和ksize.height进行计算；使用sigma = Size.width*0.3*(n-1)+0.8，其中n表示kernel *点的数量；
            //基于MATLAB：Standard deviation, specified as the comma-separated pair consisting of 'Sigma' and a positive numeric value. This value can be a vector of two positive numeric values. The first element is the standard deviation along the rows (vertical), and the second element is the standard deviation along the columns (horizontal), of the filter. If you specify a scalar value, then the standard deviation is the same for both dimensions. Default is 0.5.
            double ksizewidth1 = img.Width / 3;

            double ksizeheight1 = img.Height / 3;

            // The kernel is a third of each side, using integer division, then made odd because
            // GaussianBlur needs odd sizes. Width 512 gives 170, which becomes 171; a width under
            // 3 gives 0, which becomes 1.
            if ((int)ksizewidth1 % 2 == 0)

            {

                ksizewidth1 += 1;

            }

            if ((int)ksizeheight1 % 2 == 0)

            {

                ksizeheight1 += 1;

            }



            Size ksize1 = new Size((int)ksizewidth1, (int)ksizeheight1);



            // All three blurs use the same kernel size with sigmas 5, 20 and 100. The line after
            // them mixes these as 0.6, 0 and 0.4.
            CvInvoke.GaussianBlur(img_temp2_f, img_smoothgraydehaze1, ksize1, 5, 5, BorderType.Replicate);

            CvInvoke.GaussianBlur(img_temp2_f, img_smoothgraydehaze2, ksize1, 20, 20, BorderType.Replicate);

            CvInvoke.GaussianBlur(img_temp2_f, img_smoothgraydehaze3, ksize1, 100, 100, BorderType.Replicate);

            img_floatgray1 = img_smoothgraydehaze1.Mul(0.6) + img_smoothgraydehaze2.Mul(0) + img_smoothgraydehaze3.Mul(0.4);

            // The result is positive where a pixel is brighter than its blurred surroundings and
            // negative where it is darker.
            img_floatgray3 = img_temp2_f.Log() - img_floatgray1.Log();

            Double graydiff_threshold1 = 1.2;

            // The add/max/sub steps floor values at -1.2, and the sub/min/add steps on the next
            // line cap them at +1.2.
            img_floatgray3 = img_floatgray3.Add(new Gray(graydiff_threshold1)).Max(0).Sub(new Gray(graydiff_threshold1));

            img_floatgray3 = img_floatgray3.Sub(new Gray(graydiff_threshold1)).Min(0).Add(new Gray(graydiff_threshold1));

            MCvScalar graymean1;

            graymean1 = new MCvScalar(0d, 0d, 0d, 0d);

            MCvScalar graystddev1;

            graystddev1 = new MCvScalar(0d, 0d, 0d, 0d);
            //CalcMeanStdDev will calculate mean and standard deviation - as shown here - individually for the three channels. If you want to combine the channels you can do it manually.
            CvInvoke.MeanStdDev(img_floatgray3, ref graymean1, ref graystddev1);

            // Only channel 0 is read, because the image has a single gray channel.
            double graymean11 = graymean1.V0;

            double graystddev11 = graystddev1.V0;


            double graymaxstdratio = 1.9;

            double graymin = graymean11 - graymaxstdratio * graystddev11;

            double graymax = graymean11 + graymaxstdratio * graystddev11;

            // graymax becomes the width of the mean ± 1.9σ window. graymin is then scaled by 0.9
            // after that width has been taken. Example: mean 0 and σ 0.5 give graymin -0.95 and
            // width 1.9, then graymin becomes -0.855. A value of 0 shifts to 0.855 and is scaled
            // to 0.855/1.9*255 ≈ 114.8.
            graymax -= graymin;

            graymin *= 0.9;
            img_floatgray3 = img_floatgray3.Sub(new Gray(graymin));
            img_floatgray3 = img_floatgray3.Max(graymin);
            img_floatgray3 = img_floatgray3.Min(graymax);
            // Divide needs an array divisor, so the width is held in a constant image; Divide
            // computes 255*src1/src2.
            img_floatgray2 = new Image<Gray, float>(img.Width, img.Height, new Gray(graymax));

            CvInvoke.Divide(img_floatgray3, img_floatgray2, img_floatgray3, 255.0);



            Double graydiff_threshold2 = 3.5;

            double maxrate2 = Math.Pow(1.1, graydiff_threshold2);

            // Uses the same pivot-on-128 contrast as ContrastAdjust with factor 1.1^3.5 ≈ 1.40.
            // The first byte round-trip saturates the values to 0..255 before scaling.
            Image<Gray, byte> img_contrast = img_floatgray3.Convert<Gray, byte>().Convert<Gray, float>().Sub(new Gray(128)).Mul(maxrate2).Add(new Gray(128)).Max(0).Min(255).Convert<Gray, byte>();

            Mat kernel1 = CvInvoke.GetStructuringElement(Emgu.CV.CvEnum.ElementShape.Rectangle, new Size(5, 5), new Point(2, 2));

            // The top-hat (image minus its opening with a 5x5 rectangle) keeps small bright
            // details. Adding it to the image brightens them, saturating at 255.
            Image<Gray, float> imgHatArea = (img_contrast + img_contrast.MorphologyEx(MorphOp.Tophat, kernel1, new Point(1, 1), 1, BorderType.Reflect101, new MCvScalar(255, 0, 0, 255))).Convert<Gray, float>();

            Image<Gray, float> imgEdge = imgHatArea.Laplace(3);
            // Subtracts 0.4 of the Laplacian to sharpen, then clamps to the byte range.
            img_floatgray3 = imgHatArea.AddWeighted(imgEdge, 1, -0.4, 0);
            img_floatgray3 = img_floatgray3.Max(0);
            img_floatgray3 = img_floatgray3.Min(255);

            return img_floatgray3.Convert<Gray, byte>();
        }
        public Image<Gray, byte> ImageEnhance2(ref Image<Gray, ushort> img)
        {

            Image<Gray, byte> img_smoothWater = new Image<Gray, byte>(img.Size);

            // Goes through float and adds 1 before narrowing to byte; values beyond 255 saturate.
            Image<Gray, byte> img_int = img.Convert<Gray, float>().Add(new Gray(1)).Convert<Gray, byte>();
            Size sizeSmooth = new Size(271, 271);
            CvInvoke.GaussianBlur(img_int, img_smoothWater, sizeSmooth, 6, 6, BorderType.Reflect101);
            int coefOri = 5; //增益因子
            // Unsharp mask with gain 5. Byte subtraction floors at 0, so only pixels brighter than
            // their 271x271, sigma 6 blur gain anything. Example: pixel 100 over blur 90 gives
            // 100+50 = 150, while pixel 80 over blur 90 stays 80.
            img_int += coefOri * (img_int - img_smoothWater);

            Mat kernel1 = CvInvoke.GetStructuringElement(Emgu.CV.CvEnum.ElementShape.Rectangle, new Size(5, 5), new Point(2, 2));
            // Adds the 5x5 top-hat to lift small bright details, saturating at 255.
            img_int += (img_int.MorphologyEx(MorphOp.Tophat, kernel1, new Point(1, 1), 1, BorderType.Reflect101, new MCvScalar(255, 0, 0, 255)));

            return img_int;
        }

        /// <summary>
        /// Same log-ratio scheme as ImageEnhance1, with offset 2, kernels of 1/50 of each side,
        /// sigmas 8, 50 and 200 weighted 0.3, 0.1 and 0.6, and clipping at ±5. It stretches with
        /// mean ± 1.5σ, sharpens with 0.1 of the Laplacian and finishes with CLAHE on bytes.
        /// </summary>
        public Image<Gray, byte> ImageEnhance3(ref Image<Gray, ushort> img)
        {
            Image<Gray, byte> img_int;
            Image<Gray, float> img_smoothWater;
            Image<Gray, float> img_smooth1;
            Image<Gray, float> img_enhancelog;
            Image<Gray, float> img_smooth2;
            Image<Gray, float> img_smooth3;
            img_smooth1 = new Image<Gray, float>(img.Size);
            img_smooth2 = new Image<Gray, float>(img.Size);
            img_smooth3 = new Image<Gray, float>(img.Size);

            Image<Gray, float> img_floatgrayinput = img.Convert<Gray, float>().Add(new Gray(2));

            // Width 512 gives 10, which becomes 11. A width under 50 gives 0, which becomes 1.
            double ksizewidth1 = img.Width / 50;
            double ksizeheight1 = img.Height / 50;
            if ((int)ksizewidth1 % 2 == 0)
            {
                ksizewidth1 += 1;
            }
            if ((int)ksizeheight1 % 2 == 0)
            {
                ksizeheight1 += 1;
            }

            Size ksize1 = new Size((int)ksizewidth1, (int)ksizeheight1);
            CvInvoke.GaussianBlur(img_floatgrayinput, img_smooth1, ksize1, 8, 8, Emgu.CV.CvEnum.BorderType.Replicate);
            CvInvoke.GaussianBlur(img_floatgrayinput, img_smooth2, ksize1, 50, 50, Emgu.CV.CvEnum.BorderType.Replicate);
            CvInvoke.GaussianBlur(img_floatgrayinput, img_smooth3, ksize1, 200, 200, Emgu.CV.CvEnum.BorderType.Replicate);

            img_smoothWater = img_smooth1.Mul(0.3) + img_smooth2.Mul(0.1) + img_smooth3.Mul(0.6);

            img_enhancelog = img_floatgrayinput.Log() - img_smoothWater.Log();
            img_enhancelog = img_enhancelog.Add(new Gray(5)).Max(0).Sub(new Gray(5));

            img_enhancelog = img_enhancelog.Sub(new Gray(5)).Min(0).Add(new Gray(5));

            MCvScalar stddev = new MCvScalar(0d, 0d, 0d, 0d);

            MCvScalar mean = new MCvScalar(0d, 0d, 0d, 0d);
            //CalcMeanStdDev will calculate mean and standard deviation - as shown here - individually for the three channels. If you want to combine the channels you can do it manually.
            CvInvoke.MeanStdDev(img_enhancelog, ref mean, ref stddev);
            double mean1 = mean.V0;
            double stddev1 = stddev.V0;
            double threshold = 1.5;
            double graymin = mean1 - threshold * stddev1;
            double graymax = mean1 + threshold * stddev1;
            img_enhancelog = img_enhancelog.Sub(new Gray(graymin));
            Image<Gray, float> img_diff_f = new Image<Gray, float>(img.Width, img.Height, new Gray(graymax - graymin));
            // Maps graymin to 0 and graymax to 255. Values outside the window fall outside that
            // range until the clamp after sharpening.
            CvInvoke.Divide(img_enhancelog, img_diff_f, img_enhancelog, 255.0);


            Image<Gray, float> imgEdge = img_enhancelog.Laplace(3);
            img_enhancelog = img_enhancelog.AddWeighted(imgEdge, 1, -0.1, 0);
            img_enhancelog = img_enhancelog.Max(0);
            img_enhancelog = img_enhancelog.Min(255);


            Size sizeCLAHE = new Size(4, 4);
            img_int = img_enhancelog.Convert<Gray, byte>();
            // CLAHE with clip limit 10 on a 4x4 tile grid, in place on the byte image.
            CvInvoke.CLAHE(img_int, 10, sizeCLAHE, img_int);
            return img_int;
        }

        public Image<Gray, byte> ImageEnhance4(ref Image<Gray, ushort> img)
        {
            Image<Gray, byte> img_fin = new Image<Gray, byte>(img.Size);

            // Narrows to byte and then multiplies by 1.1, saturating at 255.
            Image<Gray, byte> img2 = img.Convert<Gray, byte>().Mul(1.1);
            Image<Gray, byte> img_smooth = img2.SmoothMedian(21);
            // Each byte operation saturates: img2 - smooth floors at 0, so a pixel of 100 over a
            // 21x21 median of 80 becomes 20 + 100 = 120, and a pixel darker than its median stays
            // unchanged.
            Image<Gray, byte> img_temp = img2 - img_smooth + img2;
            Size sizeCLAHE = new Size(8, 8);
            // CLAHE with clip limit 10 on an 8x8 grid, writing into the separate output image.
            CvInvoke.CLAHE(img_temp, 10, sizeCLAHE, img_fin);
            return img_fin;
        }
        public Image<Gray, byte> ImageEnhance5(ref Image<Gray, ushort> img)
        {
            Image<Gray, byte> img_int;
            Image<Gray, float> img_temp2_f = img.Convert<Gray, float>();

            double min1 = 0;
            double max1 = 0;
            Point point2 = new Point();
            Point point3 = new Point();
            CvInvoke.MinMaxLoc(img_temp2_f, ref min1, ref max1, ref point2, ref point3);
            double range1 = (max1 - min1);

            // The midpoint plus or minus half the range reproduces the actual min and max.
            // Example: min 100 and max 900 give a midpoint of 500 and a range of 800, so clipmax
            // is 900 and clipmin is 100.
            double cliptemp1 = ((max1) + (min1)) / 2;
            double clipmax = (cliptemp1) + range1 / 2;
            double clipmin = (cliptemp1) - range1 / 2;


            Image<Gray, ushort> img_clip1 = img.Min(clipmax).Max(clipmin);

            // With min equal to max, the range is 0 and alpha1 becomes infinity in double
            // arithmetic.
            double alpha1 = 1 / (clipmax - clipmin);
            double beta1 = -alpha1 * clipmin;
            // Maps clipmin..clipmax to 0..1, then to 2..257; the byte conversion saturates the top
            // at 255. Example: 500 becomes 0.5*255+2 = 129.5.
            Image<Gray, float> img_arr1 = img_clip1.ConvertScale<float>(alpha1, beta1).Mul(255).Add(new Gray(2));
            Size sizeCLAHE = new Size(5, 5);
            img_int = img_arr1.Convert<Gray, byte>();
            // CLAHE with clip limit 5 on a 5x5 grid, in place.
            CvInvoke.CLAHE(img_int, 5, sizeCLAHE, img_int);
            Image<Gray, float> img_clip2 = img_int.Convert<Gray, float>();

            Image<Gray, float> imgEdge = img_clip2.Laplace(3);
            img_int = img_clip2.AddWeighted(imgEdge, 1, -0.1, 0).Max(0).Min(255).Convert<Gray, byte>();


            Mat kernel1 = CvInvoke.GetStructuringElement(Emgu.CV.CvEnum.ElementShape.Rectangle, new Size(5, 5), new Point(2, 2));
            // Adds the 5x5 top-hat, saturating at 255.
            img_int = img_int + img_int.MorphologyEx(MorphOp.Tophat, kernel1, new Point(1, 1), 1, BorderType.Reflect101, new MCvScalar(255, 0, 0, 255));

            return img_int;
        }

        /// <summary>
        /// Normalizes the image to 0..65535 and builds a 3x3 local-entropy-like map, divides
        /// img_hue1 + 1 by it, caps the result at 30, stretches it to 0..65535 and returns it as
        /// bytes.
        /// </summary>
        public Image<Gray, byte> ImageEnhance6(ref Image<Gray, ushort> img)
        {
            Image<Gray, float> img_enhancelog1 = new Image<Gray, float>(img.Size);
            Image<Gray, float> img_hue1 = new Image<Gray, float>(img.Size);
            Image<Gray, float> img_temp_f1 = new Image<Gray, float>(img.Size);
            Image<Gray, float> img_temp_f = img.Convert<Gray, float>();
            Image<Gray, float> img_vecnorm = img_temp_f.Add(new Gray(1));
            double min1 = 0;
            double max1 = 0;
            Point point1 = new Point();
            Point point2 = new Point();
            CvInvoke.MinMaxLoc(img_temp_f, ref min1, ref max1, ref point1, ref point2);

            Image<Gray, float> img_contrast_f = new Image<Gray, float>(img.Width, img.Height, new Gray(max1));
            // Computes 65535*(v+1)/(max+1), so the brightest pixel maps to 65535.
            CvInvoke.Divide(img_temp_f.Add(new Gray(1)), img_contrast_f.Add(new Gray(1)), img_vecnorm, 65535.0);

            double min2 = 0;
            double max2 = 0;
            Point point3 = new Point();
            Point point4 = new Point();
            CvInvoke.MinMaxLoc(img_vecnorm, ref min2, ref max2, ref point3, ref point4);

            Image<Gray, float> img_diff_f = new Image<Gray, float>(img.Width, img.Height, new Gray(max2 - min2));
            // Stretches the range to exactly 0..65535 by subtracting min2 and dividing by
            // max2-min2.
            CvInvoke.Divide(img_vecnorm.Sub(new Gray(min2)), img_diff_f, img_vecnorm, 65535.0);
            double[,] kernal1 = new double[3, 3];
            // The loops skip a one-pixel border, so only interior pixels are written to
            // img_enhancelog1.
            for (int y = 1; y < (img.Height) - 1; y++)
            {
                for (int x = 1; x < (img.Width) - 1; x++)
                {
                    //Average value
                    double meanResult = (Convert.ToInt32(img_vecnorm.Data.GetValue(y - 1, x - 1, 0)) + Convert.ToInt32(img_vecnorm.Data.GetValue(y - 1, x, 0)) + Convert.ToInt32(img_vecnorm.Data.GetValue(y - 1, x + 1, 0)) + Convert.ToInt32(img_vecnorm.Data.GetValue(y, x - 1, 0)) + Convert.ToInt32(img_vecnorm.Data.GetValue(y, x, 0)) + Convert.ToInt32(img_vecnorm.Data.GetValue(y, x + 1, 0)) + Convert.ToInt32(img_vecnorm.Data.GetValue(y + 1, x - 1, 0)) + Convert.ToInt32(img_vecnorm.Data.GetValue(y + 1, x, 0)) + Convert.ToInt32(img_vecnorm.Data.GetValue(y + 1, x + 1, 0))) / 9;
                    // Each neighbour's weight is 1/(1+|v-mean|), where v is rounded to int and the
                    // mean is an integer division of the nine-value sum. Weights therefore lie in
                    // (0,1], and equal neighbours all get weight 1.
                    kernal1[0, 0] = 1 / (1 + Math.Abs(Convert.ToInt32(img_vecnorm.Data.GetValue(y - 1, x - 1, 0)) - meanResult));
                    kernal1[0, 1] = 1 / (1 + Math.Abs(Convert.ToInt32(img_vecnorm.Data.GetValue(y - 1, x, 0)) - meanResult));
                    kernal1[0, 2] = 1 / (1 + Math.Abs(Convert.ToInt32(img_vecnorm.Data.GetValue(y - 1, x + 1, 0)) - meanResult));
                    kernal1[1, 0] = 1 / (1 + Math.Abs(Convert.ToInt32(img_vecnorm.Data.GetValue(y, x - 1, 0)) - meanResult));
                    kernal1[1, 1] = 1 / (1 + Math.Abs(Convert.ToInt32(img_vecnorm.Data.GetValue(y, x, 0)) - meanResult));
                    kernal1[1, 2] = 1 / (1 + Math.Abs(Convert.ToInt32(img_vecnorm.Data.GetValue(y, x + 1, 0)) - meanResult));
                    kernal1[2, 0] = 1 / (1 + Math.Abs(Convert.ToInt32(img_vecnorm.Data.GetValue(y + 1, x - 1, 0)) - meanResult));
                    kernal1[2, 1] = 1 / (1 + Math.Abs(Convert.ToInt32(img_vecnorm.Data.GetValue(y + 1, x, 0)) - meanResult));
                    kernal1[2, 2] = 1 / (1 + Math.Abs(Convert.ToInt32(img_vecnorm.Data.GetValue(y + 1, x + 1, 0)) - meanResult));

                    // Each term -w·ln w is non-negative and at most 1/e, so the value lies between
                    // 0 and about 0.368. Nine equal neighbours give weights of 1 and a value of 0.
                    double new_value = -(kernal1[0, 0] * Math.Log(kernal1[0, 0]) + kernal1[0, 1] * Math.Log(kernal1[0, 1]) + kernal1[0, 2] * Math.Log(kernal1[0, 2]) + kernal1[1, 0] * Math.Log(kernal1[1, 0]) + kernal1[1, 1] * Math.Log(kernal1[1, 1]) + kernal1[1, 2] * Math.Log(kernal1[1, 2]) + kernal1[2, 0] * Math.Log(kernal1[2, 0]) + kernal1[2, 1] * Math.Log(kernal1[2, 1]) + kernal1[2, 2] * Math.Log(kernal1[2, 2])) / 9;
                    img_enhancelog1.Data.SetValue((float)new_value, y, x, 0);
                }
            }
            // The entropy map is never negative, so adding 0.0001 keeps every divisor positive.
            CvInvoke.Divide(img_hue1.Add(new Gray(1)), img_enhancelog1.Add(new Gray(0.0001)), img_temp_f1, 1.0);
            // Caps values at 30 from above.
            img_temp_f1 = img_temp_f1.Sub(new Gray(30)).Min(0).Add(new Gray(30));

            double min3 = 0;
            double max3 = 0;
            Point point5 = new Point();
            Point point6 = new Point();
            CvInvoke.MinMaxLoc(img_temp_f1, ref min3, ref max3, ref point5, ref point6);


            Image<Gray, float> img_temp_f2 = new Image<Gray, float>(img.Width, img.Height, new Gray(max3 - min3));
            CvInvoke.Divide(img_temp_f1.Sub(new Gray(min3)), img_temp_f2, img_temp_f1, 65535.0);

            // Narrowing from the 0..65535 float range to byte saturates values above 255.
            return img_temp_f1.Convert<Gray, byte>();
        }

        /// <summary>
        /// Sharpens when sharpRatio is nonzero, then applies CLAHE when the flag is set. resultImg
        /// starts as the same object as imgInput, and CLAHE writes into the image it is given.
        /// </summary>
        public Image<Gray, ushort> ProcessImgGrayUshort16(Image<Gray, ushort> imgInput)
        {
            Image<Gray, ushort> resultImg = imgInput;


            if (sharpRatio != 0)
            {
                SharpnessAdjust(ref resultImg, sharpRatio);
            }

            if (isHistEqualize)
            {
                HistEqualize(ref resultImg);
            }

            return resultImg;
        }

        public Image<Bgr, byte> ProcessImgGraytif(Image<Gray, ushort> imgInput)//just need bright and contrast
        {
            Image<Gray, byte> resultImg = imgInput.Convert<Gray, byte>();

            double alpha;
            if (contrastRatio > 0)
            {
                alpha = Math.Pow(1.1, contrastRatio);
            }
            else
            {
                alpha = Math.Pow(0.9, Math.Abs(contrastRatio));
            }

            // With beta = bright/255 + 128(1-alpha), ConvertScale's alpha·v+beta equals
            // alpha(v-128)+128+bright/255, the same pivot-on-128 contrast as ContrastAdjust.
            // Example: ratio 2 gives alpha 1.21 and beta -26.88, so 200 becomes 215.12; the byte
            // output saturates.
            double beta = (brightRatio / 255.0) + 128 * (1 - alpha);

            return resultImg.ConvertScale<byte>(alpha, beta).Convert<Bgr, byte>();
        }

        /// <summary>
        /// Applies contrast, then brightness, then relief, then inversion, skipping each step at
        /// its neutral setting. The flags come from the parameters, not the fields.
        /// </summary>
        public Image<Bgr, byte> ProcessImgGrayUshort8(Image<Bgr, byte> imgInput, bool isInverse, bool isFudiao)
        {
            Image<Gray, byte> procImg = imgInput.Convert<Gray, byte>();

            if (contrastRatio != 0)
            {
                ContrastAdjust(ref procImg);
            }
            if (brightRatio != 0)
            {
                BrightAdjust(ref procImg);
            }
            if (isFudiao)
            {
                Fudiao(ref procImg);
            }
            if (isInverse)
            {
                Inverse(ref procImg);
            }

            Image<Bgr, byte> resultImg = procImg.Convert<Bgr, byte>();

            return resultImg;
        }

        public void SetImageEnhance(bool arg)
        {
            isImageEnhance = arg;
        }

        /// <summary>
        /// Clears the ratios, the relief flag and the histogram flag, leaving isInverse and
        /// isImageEnhance unchanged.
        /// </summary>
        public void ResetImgProcessArgsPartly()//Keep inverse unchanged
        {
            brightRatio = 0;
            contrastRatio = 0;
            sharpRatio = 0;
            isFudiao = false;
            isHistEqualize = false;
        }
        /// <summary>
        /// Clears the three ratios, the histogram flag and the enhance flag.
        /// </summary>
        public void ResetImgProcessArgsTotally()
        {
            brightRatio = 0;
            contrastRatio = 0;
            sharpRatio = 0;
            isHistEqualize = false;
            isImageEnhance = false;
        }
        /// <summary>
        /// Overwrites the field rather than adding to it, unlike AdjustSharpnessRatio.
        /// </summary>
        public void AdjustBrightRatio(int variation)//Variation Scale of brightness
        {
            brightRatio = variation;
        }
        public void AdjustContrastRatio(int variation)//Variation Scale of contrast
        {
            contrastRatio = variation;
        }
        public void AdjustSharpnessRatio(int variation)
        {
            // Accumulates and floors at 0. Example: 3 plus -5 gives -2, which is stored as 0.
            sharpRatio += variation;
            if (sharpRatio < 0)
            {
                sharpRatio = 0;
            }
        }

        public void SwitchOnFudiao(bool arg)
        {
            isFudiao = arg;
        }
        public void SwitchOnInverse(bool arg)
        {
            isInverse = arg;
        }

        public void SwitchOnHistEqualize(bool arg)
        {
            isHistEqualize = arg;
        }

        public static System.Drawing.Image BytesToImage(byte[] buffer)
        {
            // GDI+ needs the stream to stay open for the image's lifetime, so it is not disposed
            // here.
            System.IO.MemoryStream ms = new System.IO.MemoryStream(buffer);
            System.Drawing.Image image = System.Drawing.Image.FromStream(ms);
            return image;
        }
    }
}
