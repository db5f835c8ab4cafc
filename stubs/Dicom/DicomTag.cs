// Replacement for fo-dicom, written for this project: a DICOM tag (group, element) and the
// small dictionary of the tags the program uses, with their VR.
using System.Collections.Generic;

namespace Dicom
{
    public sealed class DicomTag
    {
        private static readonly Dictionary<uint, DicomTag> Known = new Dictionary<uint, DicomTag>();

        internal static readonly DicomTag TransferSyntaxUID = Def(0x0002, 0x0010, "UI");
        public static readonly DicomTag SOPClassUID = Def(0x0008, 0x0016, "UI");
        public static readonly DicomTag SOPInstanceUID = Def(0x0008, 0x0018, "UI");
        public static readonly DicomTag AcquisitionDate = Def(0x0008, 0x0022, "DA");
        public static readonly DicomTag AcquisitionDateTime = Def(0x0008, 0x002A, "DT");
        public static readonly DicomTag AcquisitionTime = Def(0x0008, 0x0032, "TM");
        public static readonly DicomTag Modality = Def(0x0008, 0x0060, "CS");
        public static readonly DicomTag ImagerPixelSpacing = Def(0x0018, 0x1164, "DS");
        internal static readonly DicomTag SamplesPerPixel = Def(0x0028, 0x0002, "US");
        public static readonly DicomTag PhotometricInterpretation = Def(0x0028, 0x0004, "CS");
        internal static readonly DicomTag PlanarConfiguration = Def(0x0028, 0x0006, "US");
        internal static readonly DicomTag NumberOfFrames = Def(0x0028, 0x0008, "IS");
        public static readonly DicomTag Rows = Def(0x0028, 0x0010, "US");
        public static readonly DicomTag Columns = Def(0x0028, 0x0011, "US");
        public static readonly DicomTag PixelSpacing = Def(0x0028, 0x0030, "DS");
        public static readonly DicomTag BitsAllocated = Def(0x0028, 0x0100, "US");
        internal static readonly DicomTag BitsStored = Def(0x0028, 0x0101, "US");
        internal static readonly DicomTag HighBit = Def(0x0028, 0x0102, "US");
        internal static readonly DicomTag PixelRepresentation = Def(0x0028, 0x0103, "US");
        public static readonly DicomTag WindowCenter = Def(0x0028, 0x1050, "DS");
        public static readonly DicomTag WindowWidth = Def(0x0028, 0x1051, "DS");
        internal static readonly DicomTag RescaleIntercept = Def(0x0028, 0x1052, "DS");
        internal static readonly DicomTag RescaleSlope = Def(0x0028, 0x1053, "DS");
        internal static readonly DicomTag PixelData = Def(0x7FE0, 0x0010, "OW");

        public ushort Group { get; }
        public ushort Element { get; }
        internal string VR { get; }   // VR from the dictionary, "UN" if unknown
        internal uint Key => ((uint)Group << 16) | Element;

        /// <summary>
        /// The constructor is private here, so callers only get the fields above or Get; fo-dicom
        /// lets any tag be built with new DicomTag(group, element).
        /// </summary>
        private DicomTag(ushort group, ushort element, string vr)
        {
            Group = group;
            Element = element;
            VR = vr;
        }

        private static DicomTag Def(ushort group, ushort element, string vr)
        {
            var tag = new DicomTag(group, element, vr);
            Known[tag.Key] = tag;
            return tag;
        }

        // The dictionary's tag if known, else a new tag of VR "UN".
        internal static DicomTag Get(ushort group, ushort element)
        {
            DicomTag tag;
            // This dictionary holds only the tags defined above, so any other tag, standard or
            // not, comes back as UN; fo-dicom's full dictionary gives standard tags their real VR,
            // which matters when reading implicit VR files and for the VR that Save writes.
            return Known.TryGetValue(((uint)group << 16) | element, out tag) ? tag : new DicomTag(group, element, "UN");
        }

        public override bool Equals(object obj)
        {
            var other = obj as DicomTag;
            return other != null && other.Key == Key;
        }

        public override int GetHashCode() => (int)Key;

        public override string ToString() => string.Format("({0:X4},{1:X4})", Group, Element);
    }
}
