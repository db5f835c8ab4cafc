// Replacement for fo-dicom, written for this project: a DICOM unique identifier.
using System;
using System.Numerics;

namespace Dicom
{
    public sealed class DicomUID
    {
        private DicomUID(string uid)
        {
            UID = uid;
        }

        public string UID { get; }

        // A new UID under the root 2.25: a random UUID written as one decimal number (ISO/IEC 9834-8).
        public static DicomUID Generate()
        {
            byte[] uuid = Guid.NewGuid().ToByteArray();
            Array.Resize(ref uuid, uuid.Length + 1); // a last 0 byte keeps the number positive
            return new DicomUID("2.25." + new BigInteger(uuid));
        }
    }
}
