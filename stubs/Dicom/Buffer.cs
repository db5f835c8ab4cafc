// Replacement for fo-dicom, written for this project: a byte buffer held in memory.
namespace Dicom.IO.Buffer
{
    public interface IByteBuffer
    {
        byte[] Data { get; }
    }

    public class MemoryByteBuffer : IByteBuffer
    {
        public MemoryByteBuffer(byte[] data)
        {
            Data = data;
        }

        public byte[] Data { get; }
    }
}
