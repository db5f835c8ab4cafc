// Replacement for fo-dicom, written for this project: renders a grey DICOM frame to a bitmap
// through rescale slope/intercept and the linear window of PS3.3 C.11.2.1.2.
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;

namespace Dicom.Imaging
{
    public class DicomImage
    {
        private readonly DicomDataset dataset;
        private readonly int frame;
        private readonly double slope, intercept;
        private double? center, width;

        public DicomImage(DicomDataset dataset, int frame = 0)
        {
            this.dataset = dataset;
            this.frame = frame;
            PixelData = DicomPixelData.Create(dataset);
            slope = dataset.GetDouble(DicomTag.RescaleSlope, 1);
            intercept = dataset.GetDouble(DicomTag.RescaleIntercept, 0);
            double c = dataset.GetDouble(DicomTag.WindowCenter, double.NaN), w = dataset.GetDouble(DicomTag.WindowWidth, double.NaN);
            if (!double.IsNaN(c) && !double.IsNaN(w))
            {
                center = c;
                width = w;
            }
        }

        public DicomPixelData PixelData { get; }
        public int Width => PixelData.Width;
        public int Height => PixelData.Height;

        public double WindowCenter
        {
            get { DefaultWindow(); return center.Value; }
            set { DefaultWindow(); center = value; }
        }

        public double WindowWidth
        {
            get { DefaultWindow(); return width.Value; }
            set { DefaultWindow(); width = value; }
        }

        // Without a window in the dataset: the range of the frame's (rescaled) values.
        private void DefaultWindow()
        {
            if (center.HasValue && width.HasValue)
                return;
            BitDepth bd = CheckedBitDepth();
            byte[] data = PixelData.GetFrame(frame).Data;
            double min = double.MaxValue, max = double.MinValue;
            for (int i = 0, n = Width * Height; i < n; i++)
            {
                double x = bd.Value(bd.Raw(data, i)) * slope + intercept;
                min = Math.Min(min, x);
                max = Math.Max(max, x);
            }
            center = (max + min) / 2;
            width = max - min;
        }

        private BitDepth CheckedBitDepth()
        {
            // Colour images throw here; fo-dicom also renders RGB and other colour photometric
            // interpretations.
            if (PixelData.SamplesPerPixel != 1)
                throw new NotSupportedException("only grey images are supported");
            return PixelData.BitDepth.Check();
        }

        public Image RenderImage(int frame = 0)
        {
            DefaultWindow();
            BitDepth bd = CheckedBitDepth();
            byte[] data = PixelData.GetFrame(frame).Data;
            bool invert = dataset.Contains(DicomTag.PhotometricInterpretation)
                && dataset.GetValue<string>(DicomTag.PhotometricInterpretation, 0) == PhotometricInterpretation.Monochrome1.Value;
            // Only rescale slope/intercept and the linear window are applied; fo-dicom also
            // applies a VOI LUT sequence or a SIGMOID VOI LUT function when the dataset has one.
            double c = center.Value, w = Math.Max(width.Value, 1);

            // One grey level per possible stored value.
            var lut = new byte[1 << bd.BitsStored];
            for (int raw = 0; raw < lut.Length; raw++)
            {
                double x = bd.Value(raw) * slope + intercept, y;
                if (x <= c - 0.5 - (w - 1) / 2)
                    y = 0;
                else if (x > c - 0.5 + (w - 1) / 2)
                    y = 255;
                else
                    y = ((x - (c - 0.5)) / (w - 1) + 0.5) * 255;
                int g = (int)Math.Round(y);   // rounded as fo-dicom does
                lut[raw] = (byte)(invert ? 255 - g : g);
            }

            int cols = Width, rows = Height;
            var bitmap = new Bitmap(cols, rows, PixelFormat.Format24bppRgb);
            BitmapData bits = bitmap.LockBits(new Rectangle(0, 0, cols, rows), ImageLockMode.WriteOnly, PixelFormat.Format24bppRgb);
            var line = new byte[bits.Stride];
            for (int r = 0; r < rows; r++)
            {
                for (int x = 0; x < cols; x++)
                    line[3 * x] = line[3 * x + 1] = line[3 * x + 2] = lut[bd.Raw(data, r * cols + x)];
                Marshal.Copy(line, 0, IntPtr.Add(bits.Scan0, r * bits.Stride), line.Length);
            }
            bitmap.UnlockBits(bits);
            return bitmap;
        }
    }
}
