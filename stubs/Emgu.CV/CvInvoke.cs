// Replacement for Emgu.CV written for ImageView: the CvInvoke functions the program calls, doing
// their work through OpenCvSharp. Output images are written in place (into their own Data).
using System;
using System.Drawing;
using Emgu.CV.CvEnum;
using Emgu.CV.Structure;
using Emgu.CV.Util;
using Cv = OpenCvSharp;

namespace Emgu.CV
{
    internal static class Arr
    {
        internal static Cv.Mat M(object a) => ((ICvArr)a).CvMat;
        internal static Cv.Scalar S(MCvScalar s) => new Cv.Scalar(s.V0, s.V1, s.V2, s.V3);
        internal static Cv.Point P(Point p) => new Cv.Point(p.X, p.Y);
        internal static Cv.Size Sz(Size s) => new Cv.Size(s.Width, s.Height);

        /// <summary>Runs op(src, dst) on the headers; works from a copy when src and dst share memory,
        /// and lets dst take the result if OpenCV had to allocate it anew (an output of another size).</summary>
        internal static void Run(IInputArray src, IOutputArray dst, Action<Cv.Mat, Cv.Mat> op)
        {
            Cv.Mat s = M(src), d = M(dst);
            bool inPlace = s.Data == d.Data;
            if (inPlace) s = s.Clone();
            try
            {
                IntPtr before = d.Data;
                op(s, d);
                if (d.Data != before) ((ICvArr)dst).Adopt(d);
            }
            finally { if (inPlace) s.Dispose(); }
        }

        /// <summary>Emgu's Convert: colour by cvtColor (Gray/Bgr); depth by ConvertTo (scale 1), except
        /// that, as in Emgu, a non-byte source going to byte whose values leave 0..255 is stretched
        /// from its min..max to 0..255 (ConvertScaleAbs). From byte the colour changes first, else the depth.</summary>
        internal static void Convert(Cv.Mat src, Cv.Mat dst)
        {
            int sc = src.Channels(), dc = dst.Channels();
            if (sc == dc) { ConvertDepth(src, dst); return; }
            var code = sc == 1 ? Cv.ColorConversionCodes.GRAY2BGR : Cv.ColorConversionCodes.BGR2GRAY;
            bool colourFirst = src.Depth() == Cv.MatType.CV_8U;
            using (var t = colourFirst ? new Cv.Mat() : new Cv.Mat(src.Rows, src.Cols, new Cv.MatType(dst.Depth() + ((sc - 1) << 3))))
            {
                if (colourFirst) { Cv.Cv2.CvtColor(src, t, code); ConvertDepth(t, dst); }
                else { ConvertDepth(src, t); Cv.Cv2.CvtColor(t, dst, code); }
            }
        }

        private static void ConvertDepth(Cv.Mat src, Cv.Mat dst)
        {
            if (dst.Depth() != Cv.MatType.CV_8U || src.Depth() == Cv.MatType.CV_8U) { src.ConvertTo(dst, dst.Type()); return; }
            double min, max;
            using (var flat = src.Reshape(1, 0)) Cv.Cv2.MinMaxLoc(flat, out min, out max);
            double scale = 1, shift = 0;
            if (max > 255 || min < 0)
            {
                scale = max == min ? 0 : 255 / (max - min);
                shift = scale == 0 ? min : -min * scale;
            }
            Cv.Cv2.ConvertScaleAbs(src, dst, scale, shift);
        }
    }

    public static class CvInvoke
    {
        public static void Blur(IInputArray src, IOutputArray dst, Size ksize, Point anchor, BorderType borderType = BorderType.Reflect101)
            => Arr.Run(src, dst, (s, d) => Cv.Cv2.Blur(s, d, Arr.Sz(ksize), Arr.P(anchor), (Cv.BorderTypes)borderType));

        public static void GaussianBlur(IInputArray src, IOutputArray dst, Size ksize, double sigmaX, double sigmaY = 0, BorderType borderType = BorderType.Reflect101)
            => Arr.Run(src, dst, (s, d) => Cv.Cv2.GaussianBlur(s, d, Arr.Sz(ksize), sigmaX, sigmaY, (Cv.BorderTypes)borderType));

        public static void MorphologyEx(IInputArray src, IOutputArray dst, MorphOp operation, IInputArray kernel, Point anchor, int iterations, BorderType borderType, MCvScalar borderValue)
            => Arr.Run(src, dst, (s, d) => Cv.Cv2.MorphologyEx(s, d, (Cv.MorphTypes)operation, Arr.M(kernel), Arr.P(anchor), iterations, (Cv.BorderTypes)borderType, Arr.S(borderValue)));

        public static Mat GetStructuringElement(ElementShape shape, Size ksize, Point anchor)
            => new Mat(Cv.Cv2.GetStructuringElement((Cv.MorphShapes)shape, Arr.Sz(ksize), Arr.P(anchor)));

        /// <summary>Contrast-limited adaptive histogram equalisation (8-bit or 16-bit, one channel).</summary>
        public static void CLAHE(IInputArray src, double clipLimit, Size tileGridSize, IOutputArray dst)
            => Arr.Run(src, dst, (s, d) => { using (var clahe = Cv.Cv2.CreateCLAHE(clipLimit, Arr.Sz(tileGridSize))) clahe.Apply(s, d); });

        /// <summary>dst = 255 where src1 cmpOp src2, else 0.</summary>
        public static void Compare(IInputArray src1, IInputArray src2, IOutputArray dst, CmpType cmpOp)
            => Arr.Run(src1, dst, (s, d) => Cv.Cv2.Compare(s, Arr.M(src2), d, (Cv.CmpTypes)cmpOp));

        /// <summary>dst = scale * src1 / src2</summary>
        public static void Divide(IInputArray src1, IInputArray src2, IOutputArray dst, double scale = 1.0)
            => Arr.Run(src1, dst, (s, d) => Cv.Cv2.Divide(s, Arr.M(src2), d, scale));

        public static void MeanStdDev(IInputArray arr, ref MCvScalar mean, ref MCvScalar stdDev)
        {
            Cv.Cv2.MeanStdDev(Arr.M(arr), out Cv.Scalar m, out Cv.Scalar s);
            mean = new MCvScalar(m.Val0, m.Val1, m.Val2, m.Val3);
            stdDev = new MCvScalar(s.Val0, s.Val1, s.Val2, s.Val3);
        }

        public static void MinMaxLoc(IInputArray arr, ref double minVal, ref double maxVal, ref Point minLoc, ref Point maxLoc)
        {
            Cv.Cv2.MinMaxLoc(Arr.M(arr), out minVal, out maxVal, out Cv.Point min, out Cv.Point max);
            minLoc = new Point(min.X, min.Y);
            maxLoc = new Point(max.X, max.Y);
        }

        /// <summary>Fills contours (a copy of them) and OpenCV's hierarchy into hierarchy:
        /// X = next, Y = previous, Width = first child, Height = parent.</summary>
        public static void FindContours(IInputOutputArray image, VectorOfVectorOfPoint contours, VectorOfRect hierarchy, RetrType mode, ChainApproxMethod method, Point offset = default(Point))
        {
            Cv.Cv2.FindContours(Arr.M(image), out Cv.Point[][] found, out Cv.HierarchyIndex[] h, (Cv.RetrievalModes)mode, (Cv.ContourApproximationModes)method, Arr.P(offset));
            contours.V = Array.ConvertAll(found, c => new VectorOfPoint(c));
            if (hierarchy != null) hierarchy.R = Array.ConvertAll(h, i => new Rectangle(i.Next, i.Previous, i.Child, i.Parent));
        }

        public static void DrawContours(IInputOutputArray image, VectorOfVectorOfPoint contours, int contourIdx, MCvScalar color, int thickness = 1,
            LineType lineType = LineType.EightConnected, VectorOfRect hierarchy = null, int maxLevel = int.MaxValue, Point offset = default(Point))
        {
            Cv.Point[][] pts = Array.ConvertAll(contours.V, c => c.P);
            Cv.HierarchyIndex[] h = hierarchy == null ? null : Array.ConvertAll(hierarchy.R, r => new Cv.HierarchyIndex(r.X, r.Y, r.Width, r.Height));
            Cv.Cv2.DrawContours(Arr.M(image), pts, contourIdx, Arr.S(color), thickness, (Cv.LineTypes)lineType, h, maxLevel, Arr.P(offset));
        }

        public static double ContourArea(VectorOfPoint contour, bool oriented = false) => Cv.Cv2.ContourArea(contour.P, oriented);

        public static Rectangle BoundingRectangle(VectorOfPoint points)
        {
            Cv.Rect r = Cv.Cv2.BoundingRect(points.P);
            return new Rectangle(r.X, r.Y, r.Width, r.Height);
        }

        public static RotatedRect MinAreaRect(VectorOfPoint points)
        {
            Cv.RotatedRect r = Cv.Cv2.MinAreaRect(points.P);
            return new RotatedRect { Center = new PointF(r.Center.X, r.Center.Y) };
        }

        /// <summary>Flood fill from seedPoint; mask (2 pixels wider and higher than image) stops the
        /// fill where it is not 0 and gets 1 where the fill went. Returns the number of pixels filled.</summary>
        public static int FloodFill(IInputOutputArray src, IInputOutputArray mask, Point seedPoint, MCvScalar newVal, out Rectangle rect,
            MCvScalar loDiff, MCvScalar upDiff, Connectivity connectivity = Connectivity.FourConnected, FloodFillType flags = FloodFillType.Default)
        {
            var f = (Cv.FloodFillFlags)((int)connectivity | (int)flags);
            Cv.Rect r;
            int area = mask == null
                ? Cv.Cv2.FloodFill(Arr.M(src), Arr.P(seedPoint), Arr.S(newVal), out r, Arr.S(loDiff), Arr.S(upDiff), f)
                : Cv.Cv2.FloodFill(Arr.M(src), Arr.M(mask), Arr.P(seedPoint), Arr.S(newVal), out r, Arr.S(loDiff), Arr.S(upDiff), f);
            rect = new Rectangle(r.X, r.Y, r.Width, r.Height);
            return area;
        }
    }
}
