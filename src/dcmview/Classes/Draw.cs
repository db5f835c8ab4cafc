/*
 * Draws lines, rectangles, text, circles and parts of other images onto Emgu CV images or plain
 * bitmaps through GDI+. Every method opens a Graphics on the target's Bitmap and draws once. It
 * then disposes that Graphics, and any pen or brush it made, before returning. No drawing state
 * carries over between calls, so the methods can be called in any order.
 */
using System;
using System.Drawing;

namespace dcmview.Classes
{
    /// <summary>
    /// Holds no fields, so an instance carries nothing from one drawing call to the next.
    /// </summary>
    internal class Draw
    {

        /// <summary>
        /// 在img上画直线
        /// </summary>
        public void DrawLine(ref Emgu.CV.Image<Emgu.CV.Structure.Bgr, Byte> Img, System.Drawing.Color color, int x1, int y1, int x2, int y2, int width = 3)
        {
            // The line runs from (x1,y1) to (x2,y2) in the bitmap's coordinates, with x growing to
            // the right and y growing downward from the top-left corner.
            using (Graphics g = Graphics.FromImage(Img.Bitmap))
            using (Pen pen = new Pen(color, width))
                g.DrawLine(pen, x1, y1, x2, y2);//第一个开始点是x1,y1，第二个开始点是x2,y2

        }

        /// <summary>
        /// 在img上画方形
        /// </summary>
        public void DrawRectangle(ref Emgu.CV.Image<Emgu.CV.Structure.Bgr, Byte> Img, System.Drawing.Color color, int x1, int y1, int recWidth, int recHeight, int width = 3)
        {
            // recWidth and recHeight measure from the top-left corner. The pen is centred on the
            // edges, so a 3-pixel pen reaches about a pixel outside the box.
            using (Graphics g = Graphics.FromImage(Img.Bitmap))
            using (Pen pen = new Pen(color, width))
                g.DrawRectangle(pen, x1, y1, recWidth, recHeight);//左上角是x1,y1
        }

        /// <summary>
        /// 在img上画文字
        /// </summary>
        public void DrawText(ref Emgu.CV.Image<Emgu.CV.Structure.Bgr, Byte> Img, System.Drawing.Color color, Font font, string texts, int x1, int y1, int width = 3)
        {
            // (x1,y1) is the top-left corner of the text's layout box. The glyphs are filled with
            // a solid brush in color rather than outlined with a pen.
            using (Graphics g = Graphics.FromImage(Img.Bitmap))
            using (SolidBrush brush = new SolidBrush(color))
                g.DrawString(texts, font, brush, x1, y1);
        }

        /// <summary>
        /// 在img上画圆
        /// </summary>
        /// <param name="radius">半径</param>
        public void DrawCircle(ref Emgu.CV.Image<Emgu.CV.Structure.Bgr, Byte> Img, System.Drawing.Color color, int x1, int y1, int radius, int width = 3)
        {
            // DrawEllipse takes a bounding box, so the centre is shifted back by the radius. For
            // example, centre (50,40) with radius 10 gives a 20x20 box whose top-left is (40,30).
            using (Graphics g = Graphics.FromImage(Img.Bitmap))
            using (Pen pen = new Pen(color, width))
                g.DrawEllipse(pen, x1 - radius, y1 - radius, 2 * radius, 2 * radius);
        }

        /// <summary>
        /// 在img上画图片
        /// </summary>
        /// <param name="destImg">目标图像</param>
        /// <param name="sourceImg">源图像</param>
        /// <param name="rec">源图像的矩形范围</param>
        /// <param name="unit">度量单位</param>
        /// <param name="x1">目标绘制位置</param>
        /// <param name="y1">目标绘制位置</param>
        public void DrawImage(ref Emgu.CV.Image<Emgu.CV.Structure.Bgr, Byte> destImg, ref Emgu.CV.Image<Emgu.CV.Structure.Gray, Byte> sourceImg, Rectangle rec, GraphicsUnit unit, int x1, int y1)
        {
            // Takes only the part of the grey source inside rec, measured in unit, and draws it
            // with its top-left at (x1,y1) on the colour destination.
            using (Graphics g = Graphics.FromImage(destImg.Bitmap))
                g.DrawImage(sourceImg.Bitmap, x1, y1, rec, unit);
        }

        /// <summary>
        /// 在img上画图片
        /// </summary>
        public void DrawImage(ref Emgu.CV.Image<Emgu.CV.Structure.Bgr, Byte> destImg, ref Emgu.CV.Image<Emgu.CV.Structure.Gray, UInt16> sourceImg, Rectangle rec, GraphicsUnit unit, int x1, int y1)
        {
            // Same steps as the 8-bit overload, but the source has 16-bit grey pixels.
            using (Graphics g = Graphics.FromImage(destImg.Bitmap))
                g.DrawImage(sourceImg.Bitmap, x1, y1, rec, unit);
        }
        /// <summary>
        /// 在img上画图片
        /// </summary>
        public void DrawImage(ref Bitmap destbitmap, ref Bitmap sourcebitmap, Rectangle rec, GraphicsUnit unit, int x1, int y1)
        {
            // Works on plain Bitmaps, so no Emgu image wrapper is needed. destbitmap receives the
            // drawn region.
            using (Graphics g = Graphics.FromImage(destbitmap))
                g.DrawImage(sourcebitmap, x1, y1, rec, unit);
        }
    }
}
