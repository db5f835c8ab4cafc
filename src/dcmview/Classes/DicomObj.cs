/*
 * Wraps a DICOM file opened from disk and its first frame as a DicomImage. The window center and
 * width properties forward to that image, so changing them affects the next Image() call, which
 * renders frame 0.
 */
using Dicom;
using Dicom.Imaging;
using System.Drawing;

namespace dcmview.Classes
{
    public class DicomObj
    {
        private DicomFile dcmfile;
        private DicomDataset dcmdataset;
        private DicomImage dcmimg;

        public DicomObj(string fileName)
        {
            dcmfile = DicomFile.Open(fileName);
            dcmdataset = dcmfile.Dataset;
            dcmimg = new DicomImage(dcmdataset, 0);
        }

        ~DicomObj()
        {

        }

        public System.Drawing.Image Image()
        {
            return this.dcmimg.RenderImage(0);
        }
        public double WindowCenter
        {
            set { this.dcmimg.WindowCenter = value; }
            get { return this.dcmimg.WindowCenter; }
        }
        public double WindowWidth
        {
            set { this.dcmimg.WindowWidth = value; }
            get { return this.dcmimg.WindowWidth; }
        }
    }
}
