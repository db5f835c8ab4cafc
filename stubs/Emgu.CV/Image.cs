// Replacement for Emgu.CV written for ImageView: Image<TColor, TDepth> and Mat, doing their work
// through OpenCvSharp. Only the members the program uses, with Emgu's semantics.
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Emgu.CV.CvEnum;
using Emgu.CV.Structure;
using Cv = OpenCvSharp;

namespace Emgu.CV
{
    public interface IInputArray { }
    public interface IOutputArray { }
    public interface IInputOutputArray : IInputArray, IOutputArray { }

    public interface IImage : IInputOutputArray
    {
        Bitmap Bitmap { get; }
    }

    /// <summary>What CvInvoke needs from an array: its OpenCvSharp header, and taking a result
    /// that OpenCV had to put in new memory (an output of another size).</summary>
    internal interface ICvArr
    {
        Cv.Mat CvMat { get; }
        void Adopt(Cv.Mat reallocated);
    }

    /// <summary>A thin wrapper around an OpenCvSharp Mat (an image's header, or a kernel).</summary>
    public class Mat : IInputOutputArray, ICvArr
    {
        internal readonly Cv.Mat M;

        internal Mat(Cv.Mat m) { M = m; }

        public IntPtr DataPointer => M.Data;

        Cv.Mat ICvArr.CvMat => M;
        void ICvArr.Adopt(Cv.Mat reallocated) { } // M itself already holds the new memory
    }

    /// <summary>An image whose pixels are a managed array Data[row, col, channel] (as Emgu, a byte image's
    /// rows padded to a multiple of 4 columns unless it is one column wide or has 4 channels), pinned by
    /// and shared with an OpenCvSharp Mat header (which frees the pin when it is collected) and, for byte
    /// Gray/Bgr images, with the Bitmap.</summary>
    public class Image<TColor, TDepth> : IImage, ICvArr
        where TColor : struct, IColor
        where TDepth : new()
    {
        private static readonly int Ch = default(TColor).Dimension;
        private static readonly int ElemSize = Marshal.SizeOf(typeof(TDepth));
        private static readonly int Depth =
            typeof(TDepth) == typeof(byte) ? Cv.MatType.CV_8U :
            typeof(TDepth) == typeof(ushort) ? Cv.MatType.CV_16U :
            typeof(TDepth) == typeof(float) ? Cv.MatType.CV_32F :
            typeof(TDepth) == typeof(double) ? Cv.MatType.CV_64F :
            throw new NotSupportedException("Image depth " + typeof(TDepth));
        internal static readonly Cv.MatType Type = new Cv.MatType(Depth + ((Ch - 1) << 3));
        // A Bitmap made over an image's memory keeps that image (and so its header and array) alive.
        private static readonly ConditionalWeakTable<Bitmap, object> BitmapOwners = new ConditionalWeakTable<Bitmap, object>();

        private TDepth[,,] data;
        private Cv.Mat hdr;
        private Cv.Mat pending; // Mono: a Bitmap's 32 bpp pixels to write back
        private Mat mat;
        private Rectangle roi;


        // Mono's libgdiplus cannot draw on a 24 bpp Bitmap over outside memory: there a Bgr byte image's
        // Bitmap is a 32 bpp copy, written back into the image when the image is next used.
        private static readonly bool OnMono = System.Type.GetType("Mono.Runtime") != null;

        /// <summary>The OpenCvSharp header over the pixels (after any pending write-back).</summary>
        internal Cv.Mat m
        {
            get
            {
                Cv.Mat bgra = pending;
                pending = null;
                if (bgra != null) Cv.Cv2.CvtColor(bgra, hdr, Cv.ColorConversionCodes.BGRA2BGR);
                return hdr;
            }
        }

        public Image(int width, int height) { Allocate(height, width); }
        public Image(Size size) : this(size.Width, size.Height) { }
        public Image(int width, int height, TColor value) : this(width, height) { SetValue(value); }

        /// <summary>Wraps outside memory (Data is null then).</summary>
        public Image(int width, int height, int stride, IntPtr scan0)
        {
            hdr = Cv.Mat.FromPixelData(height, width, Type, scan0, stride);
        }

        /// <summary>Reads any Bitmap (8bpp indexed through its palette, 24/32 bpp); colour as OpenCV's
        /// cvtColor, depth by a plain cast (values 0-255).</summary>
        public Image(Bitmap bitmap)
        {
            Allocate(bitmap.Height, bitmap.Width);
            using (Cv.Mat bgr = BitmapToBgr(bitmap)) Arr.Convert(bgr, m);
        }

        private void Allocate(int rows, int cols)
        {
            int padded = Depth == Cv.MatType.CV_8U && Ch % 4 != 0 && cols != 1 ? (cols + 3) / 4 * 4 : cols;
            data = new TDepth[rows, padded, Ch];
            hdr = Cv.Mat.FromPixelData(rows, cols, Type, data, (long)padded * Ch * ElemSize); // pins data
            mat = null;
        }

        Cv.Mat ICvArr.CvMat => m;

        void ICvArr.Adopt(Cv.Mat reallocated)
        {
            if (reallocated.Type() != Type)
                throw new InvalidOperationException("Result of type " + reallocated.Type() + " cannot go into an image of type " + Type);
            Allocate(reallocated.Rows, reallocated.Cols);
            reallocated.CopyTo(hdr);
            reallocated.Dispose(); // the old header, now over memory OpenCV allocated
        }

        public TDepth[,,] Data { get { if (pending != null) _ = m; return data; } }
        public Mat Mat => mat ?? (mat = new Mat(m));
        public int Width => m.Cols;
        public int Height => m.Rows;
        public int Cols => m.Cols;
        public int Rows => m.Rows;
        public Size Size => new Size(m.Cols, m.Rows);

        /// <summary>Region used by SetValue; Rectangle.Empty means the whole image.</summary>
        public Rectangle ROI
        {
            get => roi.IsEmpty ? new Rectangle(Point.Empty, Size) : roi;
            set => roi = value;
        }

        public unsafe TColor this[int row, int col]
        {
            get
            {
                if ((uint)row >= (uint)Rows || (uint)col >= (uint)Cols)
                    throw new ArgumentOutOfRangeException(nameof(row), "Pixel [" + row + ", " + col + "] is outside the image");
                byte* p = (byte*)m.Data + row * m.Step() + col * Ch * ElemSize;
                double[] v = new double[4];
                for (int c = 0; c < Ch; c++)
                    v[c] = Depth == Cv.MatType.CV_8U ? p[c] : Depth == Cv.MatType.CV_16U ? ((ushort*)p)[c]
                         : Depth == Cv.MatType.CV_32F ? ((float*)p)[c] : ((double*)p)[c];
                GC.KeepAlive(this);
                return ToColor(new Cv.Scalar(v[0], v[1], v[2], v[3]));
            }
        }

        /// <summary>For byte Gray/Bgr images a Bitmap over the image's own memory (drawing on it
        /// draws on the image; on Mono a 32 bpp copy written back at the image's next use); otherwise
        /// an 8-bit copy made as Convert makes it (so stretched from min..max if values leave 0..255).</summary>
        public Bitmap Bitmap
        {
            get
            {
                if (Depth != Cv.MatType.CV_8U)
                {
                    var bytes = new Image<TColor, byte>(Width, Height);
                    Arr.Convert(m, bytes.m);
                    return bytes.Bitmap;
                }
                if (Ch != 1 && Ch != 3) throw new NotSupportedException("Bitmap of a " + Ch + "-channel image");
                Cv.Mat src = m;
                object owner = this;
                if (src.Step() % 4 != 0) // rows not 4-byte aligned (one column wide, or outside memory): show a copy
                {
                    int stride = (Width * Ch + 3) / 4 * 4;
                    src = Cv.Mat.FromPixelData(Height, Width, Type, new byte[Height * stride], stride);
                    m.CopyTo(src);
                    owner = src;
                }
                if (OnMono && Ch == 3)
                {
                    var bgra = Cv.Mat.FromPixelData(Height, Width, Cv.MatType.CV_8UC4, new byte[Height * Width * 4], Width * 4);
                    Cv.Cv2.CvtColor(src, bgra, Cv.ColorConversionCodes.BGR2BGRA);
                    var copy32 = new Bitmap(Width, Height, Width * 4, PixelFormat.Format32bppRgb, bgra.Data);
                    BitmapOwners.Add(copy32, bgra);
                    pending = bgra;
                    return copy32;
                }
                var bmp = new Bitmap(Width, Height, (int)src.Step(), Ch == 1 ? PixelFormat.Format8bppIndexed : PixelFormat.Format24bppRgb, src.Data);
                if (Ch == 1)
                {
                    ColorPalette palette = bmp.Palette;
                    for (int i = 0; i < palette.Entries.Length; i++) palette.Entries[i] = Color.FromArgb(i, i, i);
                    bmp.Palette = palette;
                }
                BitmapOwners.Add(bmp, owner);
                return bmp;
            }
        }

        private static unsafe Cv.Mat BitmapToBgr(Bitmap bmp)
        {
            int w = bmp.Width, h = bmp.Height;
            PixelFormat f = bmp.PixelFormat;
            int bpp = f == PixelFormat.Format8bppIndexed ? 1 : f == PixelFormat.Format24bppRgb ? 3
                    : f == PixelFormat.Format32bppArgb || f == PixelFormat.Format32bppRgb ? 4 : 0;
            if (bpp == 0)
            {
                using (var argb = new Bitmap(w, h, PixelFormat.Format32bppArgb))
                {
                    using (Graphics g = Graphics.FromImage(argb)) g.DrawImage(bmp, new Rectangle(0, 0, w, h));
                    return BitmapToBgr(argb);
                }
            }
            Color[] palette = bpp == 1 ? bmp.Palette.Entries : null;
            var res = new Cv.Mat(h, w, Cv.MatType.CV_8UC3);
            BitmapData bd = bmp.LockBits(new Rectangle(0, 0, w, h), ImageLockMode.ReadOnly, f);
            try
            {
                for (int y = 0; y < h; y++)
                {
                    byte* s = (byte*)bd.Scan0 + (long)y * bd.Stride;
                    byte* o = (byte*)res.Data + y * res.Step();
                    for (int x = 0; x < w; x++, o += 3)
                    {
                        if (bpp == 1)
                        {
                            int i = s[x];
                            Color c = i < palette.Length ? palette[i] : Color.FromArgb(i, i, i);
                            o[0] = c.B; o[1] = c.G; o[2] = c.R;
                        }
                        else
                        {
                            o[0] = s[x * bpp]; o[1] = s[x * bpp + 1]; o[2] = s[x * bpp + 2];
                        }
                    }
                }
            }
            finally { bmp.UnlockBits(bd); }
            return res;
        }

        private static TColor ToColor(Cv.Scalar s)
        {
            var c = new TColor();
            c.MCvScalar = new MCvScalar(s.Val0, s.Val1, s.Val2, s.Val3);
            return c;
        }

        private Image<TColor, TDepth> Blank() => new Image<TColor, TDepth>(Width, Height);

        private Image<TColor, TDepth> Op(Action<Cv.Mat, Cv.Mat> op)
        {
            var res = Blank();
            op(m, res.m);
            return res;
        }

        /// <summary>Colour by cvtColor, depth by a plain cast; but to byte from another depth, values
        /// outside 0..255 make Emgu stretch min..max to 0..255.</summary>
        public Image<TOtherColor, TOtherDepth> Convert<TOtherColor, TOtherDepth>()
            where TOtherColor : struct, IColor
            where TOtherDepth : new()
        {
            var res = new Image<TOtherColor, TOtherDepth>(Width, Height);
            Arr.Convert(m, res.m);
            return res;
        }

        /// <summary>saturate(x * scale + shift); to byte, as Emgu, saturate(|x * scale + shift|)</summary>
        public Image<TColor, TOtherDepth> ConvertScale<TOtherDepth>(double scale, double shift) where TOtherDepth : new()
        {
            var res = new Image<TColor, TOtherDepth>(Width, Height);
            if (typeof(TOtherDepth) == typeof(byte))
                Cv.Cv2.ConvertScaleAbs(m, res.m, scale, shift);
            else
                m.ConvertTo(res.m, Image<TColor, TOtherDepth>.Type, scale, shift);
            return res;
        }

        public Image<TColor, TDepth> Copy() => Op((s, d) => s.CopyTo(d));

        /// <summary>Copies the part of rect inside the image (Emgu's ROI is clipped so too).</summary>
        public Image<TColor, TDepth> Copy(Rectangle rect)
        {
            Rectangle r = Rectangle.Intersect(rect, new Rectangle(Point.Empty, Size));
            var res = new Image<TColor, TDepth>(r.Width, r.Height);
            using (var part = new Cv.Mat(m, new Cv.Rect(r.X, r.Y, r.Width, r.Height))) part.CopyTo(res.m);
            GC.KeepAlive(this);
            return res;
        }

        /// <summary>Copies this image into dest where mask is not 0.</summary>
        public void Copy(Image<TColor, TDepth> dest, Image<Gray, byte> mask) => m.CopyTo(dest.m, mask.m);

        public void SetValue(TColor color)
        {
            Cv.Scalar s = Arr.S(color.MCvScalar);
            if (roi.IsEmpty) { m.SetTo(s); return; }
            Rectangle r = Rectangle.Intersect(roi, new Rectangle(Point.Empty, Size));
            using (var part = new Cv.Mat(m, new Cv.Rect(r.X, r.Y, r.Width, r.Height))) part.SetTo(s);
            GC.KeepAlive(this);
        }

        public TColor GetAverage() => ToColor(Cv.Cv2.Mean(m));

        public Image<TColor, TDepth> Add(TColor color) => Op((s, d) => Cv.Cv2.Add(s, Cv.InputArray.Create(Arr.S(color.MCvScalar)), d));
        public Image<TColor, TDepth> Add(Image<TColor, TDepth> img) => Op((s, d) => Cv.Cv2.Add(s, img.m, d));
        public Image<TColor, TDepth> Sub(TColor color) => Op((s, d) => Cv.Cv2.Subtract(s, Arr.S(color.MCvScalar), d));
        public Image<TColor, TDepth> Mul(double scale) => Op((s, d) => s.ConvertTo(d, Type, scale, 0));
        public Image<TColor, TDepth> Max(double value) => Op((s, d) => Cv.Cv2.Max(s, value, d));
        public Image<TColor, TDepth> Min(double value) => Op((s, d) => Cv.Cv2.Min(s, value, d));
        public Image<TColor, TDepth> Log() => Op((s, d) => Cv.Cv2.Log(s, d));
        public Image<TColor, TDepth> And(Image<TColor, TDepth> img) => Op((s, d) => Cv.Cv2.BitwiseAnd(s, img.m, d));

        /// <summary>this * alpha + img2 * beta + gamma</summary>
        public Image<TColor, TDepth> AddWeighted(Image<TColor, TDepth> img2, double alpha, double beta, double gamma)
            => Op((s, d) => Cv.Cv2.AddWeighted(s, alpha, img2.m, beta, gamma, d));

        public Image<TColor, float> Laplace(int apertureSize)
        {
            var res = new Image<TColor, float>(Width, Height);
            Cv.Cv2.Laplacian(m, res.m, Cv.MatType.CV_32F, apertureSize, 1, 0, Cv.BorderTypes.Reflect101);
            return res;
        }

        public Image<TColor, TDepth> SmoothMedian(int size) => Op((s, d) => Cv.Cv2.MedianBlur(s, d, size));

        public Image<TColor, TDepth> MorphologyEx(MorphOp operation, IInputArray kernel, Point anchor, int iterations, BorderType borderType, MCvScalar borderValue)
            => Op((s, d) => Cv.Cv2.MorphologyEx(s, d, (Cv.MorphTypes)operation, Arr.M(kernel), Arr.P(anchor), iterations, (Cv.BorderTypes)borderType, Arr.S(borderValue)));

        public Image<Gray, byte> Canny(double thresh, double threshLinking)
        {
            var res = new Image<Gray, byte>(Width, Height);
            Cv.Cv2.Canny(m, res.m, thresh, threshLinking, 3, false);
            return res;
        }

        /// <summary>Turns the image by angle degrees, clockwise for a positive angle, about its centre.
        /// Without crop the result holds the whole turned image (a quarter turn swaps the size).</summary>
        public Image<TColor, TDepth> Rotate(double angle, TColor background, bool crop)
        {
            double a = (angle % 360 + 360) % 360;
            if (!crop && a % 90 == 0)
            {
                if (a == 0) return Copy();
                var turned = a == 180 ? Blank() : new Image<TColor, TDepth>(Height, Width);
                Cv.Cv2.Rotate(m, turned.m, a == 90 ? Cv.RotateFlags.Rotate90Clockwise : a == 180 ? Cv.RotateFlags.Rotate180 : Cv.RotateFlags.Rotate90Counterclockwise);
                return turned;
            }
            using (Cv.Mat rm = Cv.Cv2.GetRotationMatrix2D(new Cv.Point2f(Width * 0.5f, Height * 0.5f), -angle, 1))
            {
                int w = Width, h = Height;
                if (!crop) // as Emgu: the bounding box of the turned corners
                {
                    double minX = double.MaxValue, minY = double.MaxValue, maxX = double.MinValue, maxY = double.MinValue;
                    foreach (var p in new[] { new PointF(0, 0), new PointF(w - 1, 0), new PointF(w - 1, h - 1), new PointF(0, h - 1) })
                    {
                        double x = rm.Get<double>(0, 0) * p.X + rm.Get<double>(0, 1) * p.Y + rm.Get<double>(0, 2);
                        double y = rm.Get<double>(1, 0) * p.X + rm.Get<double>(1, 1) * p.Y + rm.Get<double>(1, 2);
                        minX = Math.Min(minX, x); maxX = Math.Max(maxX, x); minY = Math.Min(minY, y); maxY = Math.Max(maxY, y);
                    }
                    rm.Set(0, 2, rm.Get<double>(0, 2) - Math.Floor(minX));
                    rm.Set(1, 2, rm.Get<double>(1, 2) - Math.Floor(minY));
                    w = (int)(Math.Floor(maxX) - Math.Floor(minX)) + 1;
                    h = (int)(Math.Floor(maxY) - Math.Floor(minY)) + 1;
                }
                var res = new Image<TColor, TDepth>(w, h);
                Cv.Cv2.WarpAffine(m, res.m, rm, new Cv.Size(w, h), Cv.InterpolationFlags.Cubic, Cv.BorderTypes.Constant, Arr.S(background.MCvScalar));
                return res;
            }
        }

        public static Image<TColor, TDepth> operator +(Image<TColor, TDepth> a, Image<TColor, TDepth> b) => a.Add(b);
        public static Image<TColor, TDepth> operator -(Image<TColor, TDepth> a, Image<TColor, TDepth> b) => a.Op((s, d) => Cv.Cv2.Subtract(s, b.m, d));
        public static Image<TColor, TDepth> operator +(Image<TColor, TDepth> a, TColor color) => a.Add(color);
        public static Image<TColor, TDepth> operator *(double scale, Image<TColor, TDepth> a) => a.Mul(scale);
    }
}
