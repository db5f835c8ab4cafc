// Replacement for Emgu.CV.UI written for ImageView (the images do their work through OpenCvSharp):
// ImageBox, a WinForms PictureBox that shows an IImage's Bitmap.
using System.Windows.Forms;

namespace Emgu.CV.UI
{
    public class ImageBox : PictureBox
    {
        private IImage image;

        /// <summary>The image shown (its Bitmap becomes the PictureBox's image, painted at the next repaint).</summary>
        public new IImage Image
        {
            get => image;
            set { image = value; base.Image = value?.Bitmap; }
        }
    }
}
