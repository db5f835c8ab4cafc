/*
 * Writes 16-bit grey pixels into a DICOM file and checks what the program reads back. DicomObj
 * must report the window centre and width and render windowed grey levels, and
 * Utils.DicomImage2UShortEmguImage must return the stored values unchanged. Save builds the
 * dataset and writes it to a temporary file. Open16 reads frame 0 into an Image<Gray, ushort>.
 * Grey reads the rendered Bitmap. The other tests open files from the data folder beside the
 * tests, including ones the loader must reject with a readable message.
 */
using dcmview.Classes;
using Dicom;
using Dicom.Imaging;
using Emgu.CV;
using Emgu.CV.Structure;
using System;
using System.Drawing;
using System.IO;
using Xunit;

namespace ImageView.Tests
{
    public class DicomTests
    {
        // The calls that Utils.SaveDicomFile makes (it names a WPF MessageBox, so it cannot run under Mono).
        private static string Save(ushort[] img, int width, int height)
        {
            // Two bytes per pixel, low byte first: the value 4007 becomes 0xA7, then 0x0F.
            byte[] pixelBytes = new byte[img.Length * 2];
            for (int i = 0; i < img.Length; i++)
            {
                pixelBytes[i * 2] = (byte)(img[i] & 0xff);
                pixelBytes[i * 2 + 1] = (byte)(img[i] >> 8);
            }
            var dataset = new DicomDataset();
            dataset.Add(DicomTag.PhotometricInterpretation, PhotometricInterpretation.Monochrome2.Value);
            dataset.Add(DicomTag.Rows, (UInt16)height);
            dataset.Add(DicomTag.Columns, (UInt16)width);
            dataset.Add(DicomTag.BitsAllocated, (UInt16)16);
            dataset.Add(DicomTag.SOPClassUID, "1.2.840.10008.5.1.4.1.1.1.1");
            dataset.Add(DicomTag.SOPInstanceUID, DicomUID.Generate().UID);
            dataset.Add(DicomTag.Modality, "DR");
            // A centre of 32768 and a width of 65536 cover the whole ushort range, and the first
            // test expects exactly these two numbers back from DicomObj.
            dataset.Add(DicomTag.WindowCenter, "32768");
            dataset.Add(DicomTag.WindowWidth, "65536");
            dataset.Add(DicomTag.AcquisitionDate, DateTime.Today);
            dataset.Add(DicomTag.AcquisitionDateTime, "20261210120000");
            dataset.Add(DicomTag.AcquisitionTime, "120000");
            var pixeldata = DicomPixelData.Create(dataset, true);
            pixeldata.BitsStored = 16;
            pixeldata.SamplesPerPixel = 1;
            pixeldata.HighBit = 15;
            pixeldata.PixelRepresentation = PixelRepresentation.Unsigned;
            pixeldata.PlanarConfiguration = PlanarConfiguration.Interleaved;
            pixeldata.AddFrame(new Dicom.IO.Buffer.MemoryByteBuffer(pixelBytes));
            // The empty temporary file that GetTempFileName creates is overwritten by Save, and
            // the path is what the tests open.
            string path = Path.GetTempFileName();
            new DicomFile(dataset).Save(path);
            return path;
        }

        private static Image<Gray, ushort> Open16(string path)
        {
            return Utils.DicomImage2UShortEmguImage(new DicomImage(DicomFile.Open(path).Dataset, 0));
        }

        private static int Grey(DicomObj obj, int x, int y)
        {
            // Takes the red component of the rendered pixel as its grey level, indexed by column x
            // and then row y.
            return ((Bitmap)obj.Image()).GetPixel(x, y).R;
        }

        [Fact]
        public void SavedImageOpensWithItsSizeWindowAndPixels()
        {
            // an odd width, so rows read with the wrong length would show
            ushort[] img = new ushort[5 * 3];
            // Values 7, 4007, up to 56007 for i = 14: all fit in a ushort, and every pixel
            // differs, so a shifted row cannot pass.
            for (int i = 0; i < img.Length; i++)
                img[i] = (ushort)(i * 4000 + 7);
            string path = Save(img, 5, 3);

            DicomObj obj = new DicomObj(path);
            Assert.Equal(32768, obj.WindowCenter);
            Assert.Equal(65536, obj.WindowWidth);
            Image<Gray, ushort> opened = Open16(path);
            Assert.Equal(new Size(5, 3), opened.Size);
            // Pixel i sits at row i / 5, column i % 5, so i = 7 is Data[1, 2, 0].
            for (int i = 0; i < img.Length; i++)
                Assert.Equal(img[i], opened.Data[i / 5, i % 5, 0]);
        }

        [Fact]
        public void ImageShowsTheWindow()
        {
            // Row-major 2 x 2: (x 0, y 0) = 1000, (1, 0) = 0, (0, 1) = 5000. Centre 1000 and width
            // 1000 span 500..1500, so 1000 lands mid-scale (127 or 128 by rounding), 0 clips to
            // black and 5000 to white.
            DicomObj obj = new DicomObj(Save(new ushort[] { 1000, 0, 5000, 1000 }, 2, 2));
            obj.WindowCenter = 1000;
            obj.WindowWidth = 1000;
            Assert.InRange(Grey(obj, 0, 0), 127, 128);
            Assert.Equal(0, Grey(obj, 1, 0));
            Assert.Equal(255, Grey(obj, 0, 1));
            // The window moves to 2500..3500, so 1000 now falls below it and shows black.
            obj.WindowCenter = 3000;
            Assert.Equal(0, Grey(obj, 0, 0));
        }

        [Fact]
        public void FileWrittenByDcmtkOpens()
        {
            // implicit VR little endian, sequences of undefined length, 12 of 16 bits stored, 7 x 5
            string path = Path.Combine("data", "dcmtk_implicit.dcm");
            DicomObj obj = new DicomObj(path);
            Assert.Equal(2000, obj.WindowCenter);
            Assert.Equal(4000, obj.WindowWidth);
            Image<Gray, ushort> opened = Open16(path);
            Assert.Equal(new Size(7, 5), opened.Size);
            for (int y = 0; y < 5; y++)
                for (int x = 0; x < 7; x++)
                    Assert.Equal(100 * x + 10 * y + 5, opened.Data[y, x, 0]);
        }

        [Fact]
        public void FileWithoutWindowShowsItsRescaledRangeInvertedForMonochrome1()
        {
            // explicit VR little endian, signed values -500 + 100x + 37y, rescale 2x - 1000, MONOCHROME1
            DicomObj obj = new DicomObj(Path.Combine("data", "dcmtk_signed_monochrome1.dcm"));
            // The raw value at (0, 0) is -500, and 2 * -500 - 1000 = -2000. At (6, 4) it is -500 +
            // 600 + 148 = 248, giving -504. That range has width 1496 and centre -1252.
            Assert.Equal(-1252, obj.WindowCenter);
            Assert.Equal(1496, obj.WindowWidth);
            // MONOCHROME1 shows low values bright, so the lowest value at (0, 0) is white and the
            // highest at (6, 4) black.
            Assert.Equal(255, Grey(obj, 0, 0));
            Assert.Equal(0, Grey(obj, 6, 4));
        }

        [Fact]
        public void FilesThatCannotBeShownFailWithTheReason()
        {
            string text = Path.GetTempFileName();
            File.WriteAllText(text, "not an image");
            // Plain text must fail with a message naming the problem. A compressed file must fail
            // with one mentioning its transfer syntax rather than showing wrong pixels.
            Assert.Contains("not a DICOM file", Assert.ThrowsAny<Exception>(() => new DicomObj(text)).Message);
            Exception compressed = Assert.ThrowsAny<Exception>(() => new DicomObj(Path.Combine("data", "dcmtk_jpeglossless.dcm")));
            Assert.Contains("transfer syntax", compressed.Message);
        }
    }
}
