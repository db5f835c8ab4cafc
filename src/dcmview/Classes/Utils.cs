/*
 * Converts between fo-dicom images and raw 16-bit pixel buffers. One helper copies the first frame
 * of a DicomImage into an Emgu grayscale image of unsigned 16-bit pixels. The other writes a pixel
 * array out as a single-frame monochrome DICOM file on a worker thread.
 */
using Emgu.CV;
using Emgu.CV.Structure;
using Emgu.CV.Util;
using System;
using System.Runtime.Serialization.Formatters;
using System.Threading.Tasks;
using System.Windows;

namespace dcmview.Classes
{
    class Utils
    {
        public static unsafe Image<Gray,ushort> DicomImage2UShortEmguImage(Dicom.Imaging.DicomImage dicomImage)
        {
            // Decodes frame 0 as unsigned 16-bit grayscale at the image's stored bit depth.
            var pixelData = new Dicom.Imaging.Render.GrayscalePixelDataU16(dicomImage.Width, dicomImage.Height, dicomImage.PixelData.BitDepth, dicomImage.PixelData.GetFrame(0));
            Image<Gray, ushort> destImage = new Image<Gray, ushort>(pixelData.Width, pixelData.Height);
            // Writes straight into the Mat buffer through a pointer, one value per pixel in row
            // order, copying Data.Length values from its start.
            ushort* dest = (ushort*)destImage.Mat.DataPointer;
            for (var i = 0; i < pixelData.Data.Length; i++)
            {
                dest[i] = pixelData.Data[i];
            }
            return destImage;
        }

        /// <summary>
        /// img must hold height rows of width values in row order. The work runs via Task.Run, so
        /// the caller awaits completion rather than blocking.
        /// </summary>
        public static async Task SaveDicomFile(ushort[] img, string path, int width, int height)
        {
            await Task.Run(() =>
            {
                byte[] pixelBytes = new byte[img.Length * 2];
                //将图像转为字节数组
                for (int i = 0; i < img.Length; i++)
                {
                    // Little-endian split: 0x1234 becomes byte 0x34 followed by 0x12.
                    pixelBytes[i * 2] = (byte)(img[i] & 0xff);
                    pixelBytes[i * 2 + 1] = (byte)(img[i] >> 8);
                }

                var buffer = new Dicom.IO.Buffer.MemoryByteBuffer(pixelBytes);
                //生成关键信息（必须添加，不能丢失）
                var dataset = new Dicom.DicomDataset();
                dataset.Add(Dicom.DicomTag.PhotometricInterpretation, Dicom.Imaging.PhotometricInterpretation.Monochrome2.Value);
                dataset.Add(Dicom.DicomTag.Rows, (UInt16)height);
                dataset.Add(Dicom.DicomTag.Columns, (UInt16)width);

                dataset.Add(Dicom.DicomTag.BitsAllocated, (UInt16)16);
                dataset.Add(Dicom.DicomTag.SOPClassUID, "1.2.840.10008.5.1.4.1.1.1.1");//数字X射线图像（用于显示）
                string date = DateTime.Now.ToString("yyyyMMdd");
                string time = DateTime.Now.ToString("HHmmss");
                dataset.Add(Dicom.DicomTag.SOPInstanceUID, Dicom.DicomUID.Generate().UID);
                dataset.Add(Dicom.DicomTag.Modality, "DR");
                // Center 32768 with width 65536 spans the full unsigned 16-bit range, 0 to 65535.
                dataset.Add(Dicom.DicomTag.WindowCenter, "32768");
                dataset.Add(Dicom.DicomTag.WindowWidth, "65536");
                dataset.Add(Dicom.DicomTag.AcquisitionDate, DateTime.Today);
                // Joins the two strings into the yyyyMMddHHmmss form.
                dataset.Add(Dicom.DicomTag.AcquisitionDateTime, date + time);
                dataset.Add(Dicom.DicomTag.AcquisitionTime, time);

                // Creates new pixel data attached to the dataset. The attributes set below
                // describe a 16-bit unsigned single-sample layout before the one frame is added.
                var pixeldata = Dicom.Imaging.DicomPixelData.Create(dataset, true);
                //生成图像具体参数信息
                pixeldata.BitsStored = 16;
                pixeldata.SamplesPerPixel = 1;
                pixeldata.HighBit = 15;
                pixeldata.PixelRepresentation = Dicom.Imaging.PixelRepresentation.Unsigned;
                pixeldata.PlanarConfiguration = Dicom.Imaging.PlanarConfiguration.Interleaved;
                pixeldata.AddFrame(buffer);

                var file = new Dicom.DicomFile(dataset);
                // A failing save is caught and shown as a prompt to choose again, so the returned
                // task still completes without an error.
                try
                {
                    file.Save(path);
                }
                catch (Exception)
                {
                    MessageBox.Show("请重新选择文件");
                }


            });
        }
    }
}
