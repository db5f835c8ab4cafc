// Replacement for fo-dicom, written for this project: reads a DICOM Part 10 file in implicit or
// explicit VR little endian and writes one in explicit VR little endian.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace Dicom
{
    public class DicomFile
    {
        private const string ExplicitLE = "1.2.840.10008.1.2.1", ImplicitLE = "1.2.840.10008.1.2";
        private const uint Undefined = 0xFFFFFFFF;
        private static readonly string[] LongVRs = { "OB", "OW", "OF", "SQ", "UT", "UN", "OD", "OL", "UC", "UR", "OV", "SV", "UV" };

        public DicomFile(DicomDataset dataset)
        {
            Dataset = dataset;
        }

        public DicomDataset Dataset { get; }

        public static DicomFile Open(string fileName)
        {
            using (var r = new BinaryReader(File.OpenRead(fileName)))
            {
                Stream s = r.BaseStream;
                if (s.Length < 132 || Encoding.ASCII.GetString(r.ReadBytes(132), 128, 4) != "DICM")
                    throw new InvalidDataException("not a DICOM file (no DICM after the 128-byte preamble): " + fileName);
                try
                {
                    var meta = new DicomDataset();
                    while (s.Length - s.Position >= 8 && PeekGroup(r) == 0x0002)
                        ReadElement(r, true, meta);
                    byte[] ts = meta.GetBytes(DicomTag.TransferSyntaxUID);
                    if (ts == null)
                        throw new InvalidDataException("not a DICOM file (no transfer syntax in the meta header): " + fileName);
                    string syntax = Encoding.ASCII.GetString(ts).Trim(' ', '\0');
                    // Only uncompressed little endian syntaxes get past this check; fo-dicom also
                    // opens explicit VR big endian and compressed (encapsulated) files.
                    if (syntax != ExplicitLE && syntax != ImplicitLE)
                        throw new NotSupportedException("unsupported transfer syntax " + syntax + " (compressed or big endian; only "
                            + "uncompressed little endian can be read): " + fileName);
                    var dataset = new DicomDataset();
                    while (s.Position < s.Length)
                        ReadElement(r, syntax == ExplicitLE, dataset);
                    return new DicomFile(dataset);
                }
                catch (EndOfStreamException e)
                {
                    throw new InvalidDataException("truncated DICOM file: " + fileName, e);
                }
            }
        }

        private static ushort PeekGroup(BinaryReader r)
        {
            ushort group = r.ReadUInt16();
            r.BaseStream.Position -= 2;
            return group;
        }

        private static bool IsLong(string vr) => Array.IndexOf(LongVRs, vr) >= 0;

        // Reads one element into target (if not null); steps over sequences.
        // Returns false at an item delimitation item (FFFE,E00D).
        private static bool ReadElement(BinaryReader r, bool explicitVR, DicomDataset target)
        {
            DicomTag tag = DicomTag.Get(r.ReadUInt16(), r.ReadUInt16());
            string vr = tag.VR;
            uint length;
            if (tag.Group == 0xFFFE)
            {
                r.ReadUInt32();
                if (tag.Element == 0xE00D)
                    return false;
                throw new InvalidDataException("unexpected item " + tag + " at offset " + (r.BaseStream.Position - 8));
            }
            if (!explicitVR)
                length = r.ReadUInt32();
            else if (IsLong(vr = Encoding.ASCII.GetString(r.ReadBytes(2))))
            {
                r.ReadUInt16();
                length = r.ReadUInt32();
            }
            else
                length = r.ReadUInt16();

            // Sequences are stepped over and dropped, whether their length is undefined or given,
            // so their items are never kept; fo-dicom parses them into DicomSequence items.
            if (length == Undefined)
                SkipItems(r, explicitVR && vr != "UN");   // sequence; UN holds implicit VR
            else if (length > r.BaseStream.Length - r.BaseStream.Position)
                throw new EndOfStreamException();
            else if (vr == "SQ" || target == null)
                r.BaseStream.Position += length;
            else
                target.Set(tag, vr, r.ReadBytes((int)length));
            return true;
        }

        // Steps over the items of a sequence up to its delimitation item (FFFE,E0DD).
        private static void SkipItems(BinaryReader r, bool explicitVR)
        {
            while (true)
            {
                ushort group = r.ReadUInt16(), element = r.ReadUInt16();
                uint length = r.ReadUInt32();
                if (group != 0xFFFE || (element != 0xE000 && element != 0xE0DD))
                    throw new InvalidDataException(string.Format("expected an item, found ({0:X4},{1:X4})", group, element));
                if (element == 0xE0DD)
                    return;
                if (length == Undefined)
                    while (ReadElement(r, explicitVR, null)) { }
                else if (length > r.BaseStream.Length - r.BaseStream.Position)
                    throw new EndOfStreamException();
                else
                    r.BaseStream.Position += length;
            }
        }

        public void Save(string fileName)
        {
            // Save always writes explicit VR little endian with a meta header rebuilt from the SOP
            // class and instance UIDs; fo-dicom writes in the transfer syntax named in the file's
            // meta information.
            var meta = new MemoryStream();
            var m = new BinaryWriter(meta);
            WriteElement(m, 0x0002, 0x0001, "OB", new byte[] { 0, 1 });
            WriteElement(m, 0x0002, 0x0002, "UI", Dataset.GetBytes(DicomTag.SOPClassUID) ?? new byte[0]);
            WriteElement(m, 0x0002, 0x0003, "UI", Dataset.GetBytes(DicomTag.SOPInstanceUID) ?? new byte[0]);
            WriteElement(m, 0x0002, 0x0010, "UI", Encoding.ASCII.GetBytes(ExplicitLE));
            WriteElement(m, 0x0002, 0x0012, "UI", Encoding.ASCII.GetBytes("2.25.226934817395519408263021847761305520481"));

            var tags = new List<DicomTag>(Dataset.Elements.Keys);
            tags.Sort((a, b) => a.Key.CompareTo(b.Key));
            using (var w = new BinaryWriter(File.Create(fileName)))
            {
                w.Write(new byte[128]);
                w.Write(Encoding.ASCII.GetBytes("DICM"));
                WriteElement(w, 0x0002, 0x0000, "UL", BitConverter.GetBytes((uint)meta.Length));
                w.Write(meta.ToArray());
                foreach (DicomTag tag in tags)
                {
                    if (tag.Group != 0x0002)
                        WriteElement(w, tag.Group, tag.Element, tag.Equals(DicomTag.PixelData) ? "OW" : Dataset.Elements[tag].VR, Dataset.Elements[tag].Data);
                }
            }
        }

        // Value padded to even length: UI and binary VRs with a NUL, text with a space.
        private static void WriteElement(BinaryWriter w, ushort group, ushort element, string vr, byte[] data)
        {
            int length = data.Length + (data.Length & 1);
            w.Write(group);
            w.Write(element);
            w.Write(Encoding.ASCII.GetBytes(vr));
            if (IsLong(vr))
            {
                w.Write((ushort)0);
                w.Write((uint)length);
            }
            else if (length <= 0xFFFF)
                w.Write((ushort)length);
            else
                throw new InvalidDataException("value too long for VR " + vr);
            w.Write(data);
            if (length != data.Length)
                w.Write(vr == "UI" || IsLong(vr) && vr != "UT" && vr != "UC" && vr != "UR" ? (byte)0 : (byte)' ');
        }
    }
}
