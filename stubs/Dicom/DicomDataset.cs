// Replacement for fo-dicom, written for this project: a DICOM dataset, one element (VR and raw
// little-endian value bytes) per tag.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace Dicom
{
    internal sealed class DicomElement
    {
        public string VR;
        public byte[] Data;
    }

    public class DicomDataset
    {
        internal readonly Dictionary<DicomTag, DicomElement> Elements = new Dictionary<DicomTag, DicomElement>();

        // Adds the value, or replaces the tag's earlier value.
        public DicomDataset Add(DicomTag tag, string value)
        {
            // Unlike fo-dicom, whose Add throws when the tag is already in the dataset, this stub
            // replaces the old value.
            Set(tag, tag.VR, Encoding.ASCII.GetBytes(value ?? ""));
            return this;
        }

        public DicomDataset Add(DicomTag tag, ushort value)
        {
            if (tag.VR == "US")
                Set(tag, tag.VR, BitConverter.GetBytes(value));
            else
                Add(tag, value.ToString(CultureInfo.InvariantCulture));
            return this;
        }

        public DicomDataset Add(DicomTag tag, DateTime value)
        {
            string format = tag.VR == "DA" ? "yyyyMMdd" : tag.VR == "TM" ? "HHmmss" : "yyyyMMddHHmmss";
            return Add(tag, value.ToString(format, CultureInfo.InvariantCulture));
        }

        public bool Contains(DicomTag tag) => Elements.ContainsKey(tag);

        // Value number index of the tag (0 = first), converted to T (double, string, ushort, ...).
        public T GetValue<T>(DicomTag tag, int index)
        {
            DicomElement el;
            if (!Elements.TryGetValue(tag, out el))
                throw new KeyNotFoundException("Tag " + tag + " not found in dataset");
            object value;
            if (el.VR == "US")
            {
                if (index < 0 || index * 2 + 2 > el.Data.Length)
                    throw new ArgumentOutOfRangeException("index", "Tag " + tag + " has no value " + index);
                value = BitConverter.ToUInt16(el.Data, index * 2);
            }
            else
            {
                string[] parts = Encoding.ASCII.GetString(el.Data).Split('\\');
                if (index < 0 || index >= parts.Length)
                    throw new ArgumentOutOfRangeException("index", "Tag " + tag + " has no value " + index);
                value = parts[index].Trim(' ', '\0');
            }
            if (value is T)
                return (T)value;
            return (T)Convert.ChangeType(value, typeof(T), CultureInfo.InvariantCulture);
        }

        internal void Set(DicomTag tag, string vr, byte[] data)
        {
            Elements[tag] = new DicomElement { VR = vr, Data = data };
        }

        internal byte[] GetBytes(DicomTag tag)
        {
            DicomElement el;
            return Elements.TryGetValue(tag, out el) ? el.Data : null;
        }

        internal ushort GetUShort(DicomTag tag, ushort defaultValue) => Contains(tag) ? GetValue<ushort>(tag, 0) : defaultValue;

        internal double GetDouble(DicomTag tag, double defaultValue)
        {
            try
            {
                return Contains(tag) ? GetValue<double>(tag, 0) : defaultValue;
            }
            catch (FormatException)
            {
                return defaultValue;
            }
        }
    }
}
