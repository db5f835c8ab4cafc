// Replacement for Emgu.CV written for ImageView (work done through OpenCvSharp): colours, structures,
// enums (OpenCV's numeric values) and vectors, only the members the program uses.
using System.Drawing;
using Emgu.CV.Structure;
using Cv = OpenCvSharp;

namespace Emgu.CV
{
    /// <summary>A pixel colour: its values as a scalar, and its number of channels.</summary>
    public interface IColor
    {
        MCvScalar MCvScalar { get; set; }
        int Dimension { get; }
    }
}

namespace Emgu.CV.Structure
{
    public struct MCvScalar
    {
        public double V0, V1, V2, V3;
        public MCvScalar(double v0) : this(v0, 0, 0, 0) { }
        public MCvScalar(double v0, double v1, double v2, double v3) { V0 = v0; V1 = v1; V2 = v2; V3 = v3; }
    }

    public struct Gray : IColor
    {
        public Gray(double intensity) { Intensity = intensity; }
        public double Intensity { get; set; }
        public MCvScalar MCvScalar { get => new MCvScalar(Intensity); set => Intensity = value.V0; }
        public int Dimension => 1;
    }

    public struct Bgr : IColor
    {
        public MCvScalar MCvScalar { get; set; }
        public int Dimension => 3;
    }

    public struct RotatedRect
    {
        public PointF Center;
    }
}

namespace Emgu.CV.CvEnum
{
    public enum BorderType { Replicate = 1, Reflect101 = 4, Default = 4 }
    public enum MorphOp { Dilate = 1, Open = 2, Close = 3, Tophat = 5 }
    public enum ElementShape { Rectangle = 0 }
    public enum CmpType { GreaterThan = 1, LessThan = 3 }
    public enum RetrType { Ccomp = 2 }
    public enum ChainApproxMethod { ChainApproxNone = 1 }
    public enum LineType { EightConnected = 8 }
    public enum Connectivity { FourConnected = 4 }
    public enum FloodFillType { Default = 0 }
}

namespace Emgu.CV.Util
{
    public class VectorOfPoint
    {
        internal readonly Cv.Point[] P;
        internal VectorOfPoint(Cv.Point[] points) { P = points; }
        public int Size => P.Length;
        public Point this[int index] => new Point(P[index].X, P[index].Y);
    }

    public class VectorOfVectorOfPoint
    {
        internal VectorOfPoint[] V = new VectorOfPoint[0];
        public int Size => V.Length;
        public VectorOfPoint this[int index] => V[index];
        public void Clear() { V = new VectorOfPoint[0]; }
    }

    /// <summary>As FindContours' hierarchy: X = next, Y = previous, Width = first child, Height = parent.</summary>
    public class VectorOfRect
    {
        internal Rectangle[] R = new Rectangle[0];
        public Rectangle this[int index] => R[index];
        public void Clear() { R = new Rectangle[0]; }
    }
}
