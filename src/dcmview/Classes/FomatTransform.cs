/*
 * Converts Emgu CV images, GDI+ bitmaps and raw arrays of double pixel values into WPF
 * BitmapSource objects for display. Each conversion goes through a GDI HBITMAP: GetHbitmap creates
 * it, CreateBitmapSourceFromHBitmap builds the WPF image from it, and the imported DeleteObject
 * frees it. The array path first scales the values into an 8-bit Bitmap with a grey palette. It
 * then passes that Bitmap to BitmapToBitmapSource.
 */
using System;
using System.Drawing;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media.Imaging;

namespace dcmview.Classes
{
    internal class FomatTransform
    {

        /// <summary>
        /// The garbage collector does not free handles made by GetHbitmap, so each one must be
        /// released through this native call or GDI objects leak.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("gdi32.dll", EntryPoint = "DeleteObject", SetLastError = true)]
        static extern bool DeleteObject(IntPtr hObject);
        public BitmapSource ImageToBitmapSource(Emgu.CV.Image<Emgu.CV.Structure.Gray, Byte> image)
        {
            IntPtr ptr = image.Bitmap.GetHbitmap(); //获取位图指针
            // Int32Rect.Empty converts the whole bitmap, and IntPtr.Zero means no separate palette
            // handle is passed.
            BitmapSource bs = System.Windows.Interop.Imaging.CreateBitmapSourceFromHBitmap(ptr, IntPtr.Zero,
                System.Windows.Int32Rect.Empty, System.Windows.Media.Imaging.BitmapSizeOptions.FromEmptyOptions());
            // The handle can be deleted here because CreateBitmapSourceFromHBitmap has already
            // copied the pixels into bs.
            DeleteObject(ptr);//删除指针
            return bs;

        }
        /// <summary>
        /// Same steps as the 8-bit grey overload; only the pixel depth of the source differs.
        /// </summary>
        public BitmapSource ImageToBitmapSource(Emgu.CV.Image<Emgu.CV.Structure.Gray, UInt16> image)
        {
            IntPtr ptr = image.Bitmap.GetHbitmap(); //获取位图指针
            BitmapSource bs = System.Windows.Interop.Imaging.CreateBitmapSourceFromHBitmap(ptr, IntPtr.Zero,
                System.Windows.Int32Rect.Empty, System.Windows.Media.Imaging.BitmapSizeOptions.FromEmptyOptions());
            DeleteObject(ptr);//删除指针
            return bs;

        }
        public BitmapSource ImageToBitmapSource(Emgu.CV.Image<Emgu.CV.Structure.Bgr, Byte> image)
        {
            IntPtr ptr = image.Bitmap.GetHbitmap(); //获取位图指针
            BitmapSource bs = System.Windows.Interop.Imaging.CreateBitmapSourceFromHBitmap(ptr, IntPtr.Zero,
                System.Windows.Int32Rect.Empty, System.Windows.Media.Imaging.BitmapSizeOptions.FromEmptyOptions());
            DeleteObject(ptr);//删除指针
            return bs;

        }



        public BitmapSource BitmapToBitmapSource(System.Drawing.Bitmap bitMap)
        {
            IntPtr ptr = bitMap.GetHbitmap(); //获取位图指针
            BitmapSource bs = System.Windows.Interop.Imaging.CreateBitmapSourceFromHBitmap(
                ptr, IntPtr.Zero, System.Windows.Int32Rect.Empty,
                System.Windows.Media.Imaging.BitmapSizeOptions.FromWidthAndHeight(bitMap.Width, bitMap.Height));
            DeleteObject(ptr);//删除指针
            return bs;

        }

        /// <summary>
        /// 将Arrary转换成bitmapsource
        /// </summary>
        public BitmapSource arrytobitmapsource(double[] imgs, int wi, int hi, int maxi, int mini)
        {
            // imgs holds hi rows of wi values in row order, so it needs at least wi*hi elements.
            // Each value is mapped linearly so that mini becomes 0 and maxi becomes 255.
            Bitmap resultBitmap = new Bitmap(wi, hi, System.Drawing.Imaging.PixelFormat.Format8bppIndexed);
            System.Drawing.Imaging.BitmapData resultData = resultBitmap.LockBits(new Rectangle(0, 0, wi, hi), System.Drawing.Imaging.ImageLockMode.WriteOnly, System.Drawing.Imaging.PixelFormat.Format8bppIndexed);//锁定bitmap中所有像素信息


            // GDI+ rounds each row's stride up to a multiple of 4 bytes. With wi = 10 the stride
            // is 12, so 2 padding bytes follow each row.
            int paddingBytes = resultData.Stride - resultData.Width;//每行末尾的填充字节数

            IntPtr imgPtr = resultData.Scan0;//目标图像数据地址
            int imgBytes = resultData.Stride * resultData.Height;//目标图像数据大小
            byte[] grayValues = new byte[imgBytes];//目标灰度数据

            int k = 0;//源数据的索引
            int e = 0;//目标数据的索引
            System.Drawing.Imaging.ColorPalette palette;
            //把每个像素写入字节数组   
            for (int i = 0; i < hi; i++)
            {
                for (int j = 0; j < wi; j++)
                {
                    // The subtraction gives a double, so the division is floating-point even
                    // though maxi and mini are ints. Example: mini = 0, maxi = 1000 and a value of
                    // 500 give 500/1000*255 = 127.5, truncated to 127.
                    byte val = (byte)((imgs[k++] - mini) / (maxi - mini) * 255);
                    grayValues[e++] = val;
                }
                // Skipping the padding puts e at the start of the next row in the strided buffer.
                // Without it, every row after the first would be shifted sideways.
                e += paddingBytes;//当宽度不是整数倍的时候多一个偏移量，*****注意
            }

            //把数组拷贝到图片地址
            System.Runtime.InteropServices.Marshal.Copy(grayValues, 0, imgPtr, imgBytes);
            resultBitmap.UnlockBits(resultData);//解锁定

            //修改生成位图的索引表，从伪彩修改为灰度 
            using (Bitmap tmp = new Bitmap(1, 1, System.Drawing.Imaging.PixelFormat.Format8bppIndexed)) { palette = tmp.Palette; }
            // An 8-bit indexed palette cannot be built directly, so one is taken from a throwaway
            // 1x1 bitmap. It is then overwritten with a linear grey ramp, with entry i set to
            // (i,i,i).
            for (int i = 0; i < 256; i++)
            { palette.Entries[i] = Color.FromArgb(i, i, i); }

            // The Palette getter returns a copy, so the edited entries only take effect once the
            // palette is assigned back.
            resultBitmap.Palette = palette;

            // The GDI+ bitmap is disposed after BitmapToBitmapSource returns; the returned
            // BitmapSource holds its own pixels.
            using (resultBitmap)
                return BitmapToBitmapSource(resultBitmap);
        }

    }
}
