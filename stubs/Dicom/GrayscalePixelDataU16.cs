// Replacement for fo-dicom, written for this project: 16-bit grey pixel values of one frame.
using System;
using Dicom.IO.Buffer;

namespace Dicom.Imaging.Render
{
    public interface IPixelData
    {
        int Width { get; }
        int Height { get; }
        double GetPixel(int x, int y);
    }

    public class GrayscalePixelDataU16 : IPixelData
    {
        // Stored values (8- or 16-bit allocated) masked to BitsStored, row by row.
        public GrayscalePixelDataU16(int width, int height, BitDepth bitDepth, IByteBuffer data)
        {
            bitDepth.Check();
            if (data.Data.Length < width * height * bitDepth.BitsAllocated / 8)
                throw new ArgumentException("the buffer holds fewer than " + width + "x" + height + " pixels");
            Width = width;
            Height = height;
            Data = new ushort[width * height];
            for (int i = 0; i < Data.Length; i++)
                Data[i] = (ushort)bitDepth.Raw(data.Data, i);
        }

        public int Width { get; }
        public int Height { get; }
        public ushort[] Data { get; }

        // Value at column x, row y.
        public double GetPixel(int x, int y) => Data[y * Width + x];
    }
}
