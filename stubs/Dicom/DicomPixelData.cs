// Replacement for fo-dicom, written for this project: the pixel description of a dataset
// (uncompressed, 8 or 16 bits allocated) and its frames.
using System;
using Dicom.IO.Buffer;

namespace Dicom.Imaging
{
    public sealed class PhotometricInterpretation
    {
        public static readonly PhotometricInterpretation Monochrome1 = new PhotometricInterpretation("MONOCHROME1");
        public static readonly PhotometricInterpretation Monochrome2 = new PhotometricInterpretation("MONOCHROME2");

        private PhotometricInterpretation(string value)
        {
            Value = value;
        }

        public string Value { get; }
    }

    public enum PixelRepresentation { Unsigned = 0, Signed = 1 }

    public enum PlanarConfiguration { Interleaved = 0, Planar = 1 }

    public class BitDepth
    {
        public BitDepth(int bitsAllocated, int bitsStored, int highBit, bool isSigned)
        {
            BitsAllocated = bitsAllocated;
            BitsStored = bitsStored;
            HighBit = highBit;
            IsSigned = isSigned;
        }

        public int BitsAllocated { get; }
        public int BitsStored { get; }
        public int HighBit { get; }
        public bool IsSigned { get; }

        internal BitDepth Check()
        {
            // Only 8 and 16 bits allocated pass; fo-dicom also handles 1-bit and 32-bit pixel
            // data.
            if ((BitsAllocated != 8 && BitsAllocated != 16) || BitsStored < 1 || HighBit < BitsStored - 1 || HighBit >= BitsAllocated)
                throw new NotSupportedException("unsupported bits allocated/stored/high bit " + BitsAllocated + "/" + BitsStored + "/" + HighBit);
            return this;
        }

        // Stored value of pixel i (little endian), masked to BitsStored, as an unsigned number.
        internal int Raw(byte[] data, int i)
        {
            int v = BitsAllocated == 8 ? data[i] : data[2 * i] | (data[2 * i + 1] << 8);
            return (v >> (HighBit + 1 - BitsStored)) & ((1 << BitsStored) - 1);
        }

        // A raw value read as two's complement when the pixels are signed.
        internal int Value(int raw) => IsSigned && (raw & (1 << (BitsStored - 1))) != 0 ? raw - (1 << BitsStored) : raw;
    }

    public class DicomPixelData
    {
        private readonly DicomDataset dataset;

        private DicomPixelData(DicomDataset dataset)
        {
            this.dataset = dataset;
        }

        // newPixelData: drop the dataset's pixel data, frames are then added by AddFrame.
        public static DicomPixelData Create(DicomDataset dataset, bool newPixelData = false)
        {
            // With newPixelData the element is only removed, and AddFrame later adds it as OW;
            // fo-dicom creates a fresh element here, OB for 8 bits allocated and OW for more.
            if (newPixelData)
                dataset.Elements.Remove(DicomTag.PixelData);
            return new DicomPixelData(dataset);
        }

        internal int Width => dataset.GetUShort(DicomTag.Columns, 0);
        internal int Height => dataset.GetUShort(DicomTag.Rows, 0);
        internal int BitsAllocated => dataset.GetUShort(DicomTag.BitsAllocated, 16);

        public ushort BitsStored
        {
            get => dataset.GetUShort(DicomTag.BitsStored, (ushort)BitsAllocated);
            set => dataset.Add(DicomTag.BitsStored, value);
        }

        public ushort HighBit
        {
            get => dataset.GetUShort(DicomTag.HighBit, (ushort)(BitsStored - 1));
            set => dataset.Add(DicomTag.HighBit, value);
        }

        public ushort SamplesPerPixel
        {
            get => dataset.GetUShort(DicomTag.SamplesPerPixel, 1);
            set => dataset.Add(DicomTag.SamplesPerPixel, value);
        }

        public PixelRepresentation PixelRepresentation
        {
            get => (PixelRepresentation)dataset.GetUShort(DicomTag.PixelRepresentation, 0);
            set => dataset.Add(DicomTag.PixelRepresentation, (ushort)value);
        }

        public PlanarConfiguration PlanarConfiguration
        {
            get => (PlanarConfiguration)dataset.GetUShort(DicomTag.PlanarConfiguration, 0);
            set => dataset.Add(DicomTag.PlanarConfiguration, (ushort)value);
        }

        public BitDepth BitDepth => new BitDepth(BitsAllocated, BitsStored, HighBit, PixelRepresentation == PixelRepresentation.Signed);

        private int FrameSize => Width * Height * SamplesPerPixel * ((BitsAllocated + 7) / 8);

        // Appends a frame to the dataset's pixel data and updates Number of Frames.
        public void AddFrame(IByteBuffer data)
        {
            byte[] old = dataset.GetBytes(DicomTag.PixelData) ?? new byte[0];
            byte[] all = new byte[old.Length + data.Data.Length];
            Buffer.BlockCopy(old, 0, all, 0, old.Length);
            Buffer.BlockCopy(data.Data, 0, all, old.Length, data.Data.Length);
            dataset.Set(DicomTag.PixelData, "OW", all);
            if (FrameSize > 0)
                dataset.Add(DicomTag.NumberOfFrames, (all.Length / FrameSize).ToString());
        }

        public IByteBuffer GetFrame(int frame)
        {
            // Frames are cut from one contiguous native buffer; fo-dicom also serves frames from
            // encapsulated (compressed) pixel data.
            byte[] all = dataset.GetBytes(DicomTag.PixelData);
            if (all == null)
                throw new InvalidOperationException("the dataset has no pixel data");
            int size = FrameSize;
            if (size <= 0 || frame < 0 || (long)(frame + 1) * size > all.Length)
                throw new ArgumentOutOfRangeException("frame", "no frame " + frame + " in the pixel data");
            byte[] result = new byte[size];
            Buffer.BlockCopy(all, frame * size, result, 0, size);
            return new MemoryByteBuffer(result);
        }
    }
}
