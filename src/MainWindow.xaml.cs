/*
 * Loads one DICOM or TIF image, or stitches several DICOM images side by side, into the 16-bit
 * img16 and shows it after the adjustments held by ImgProcess. Each control handler changes a
 * setting and calls Redraw, which builds the 8-bit colour view from img16; ShowView then draws the
 * dragged mark and any found pores on a copy of view, so marks can move without reprocessing. On
 * mouse release the mark is measured through ImgQualityEvaluation, using its pj methods for
 * stitched images. Static fields are read after SetCutSizeOnPintu closes and after shuangsi
 * returns.
 */
using dcmview.AssistWindows;
using dcmview.Classes;
using Dicom;
using Dicom.Imaging;
using Dicom.Imaging.Render;
using Emgu.CV;
using Emgu.CV.Structure;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace ImageView
{
    /// <summary>
    /// MainWindow.xaml 的交互逻辑
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Read for the status line right after evaluation.shuangsi in Measure; nothing in this
        /// class assigns them.
        /// </summary>
        public static string Ddengji;
        public static string Wdengji;
        public static double fenbianlv;
        /// <summary>
        /// Number of columns trimmed on each side of every seam when stitching; read after the
        /// SetCutSizeOnPintu dialog closes and not assigned in this class.
        /// </summary>
        public static int cutSize;
        /// <summary>
        /// Cleared before the cut-size dialog opens; stitching goes on only if it is true once that
        /// dialog closes.
        /// </summary>
        public static bool pintuContinue;
        /// <summary>
        /// Pixel data of frame 0 of the last single DICOM opened; set to null for TIF and passed to
        /// the histogram window.
        /// </summary>
        public static IPixelData iPixelData;
        /// <summary>
        /// Pixel size in µm from ReadPixelSize, for a single DICOM or for the first file of a
        /// stitch.
        /// </summary>
        public static double pixelsize;
        /// <summary>
        /// The stitched image; after stitching img16 refers to this same object.
        /// </summary>
        public static Image<Gray, ushort> imgPinJieResult16XY;

        private const int BandWidth = 21;//沿测量线截取的条带宽度（奇数）
        /// <summary>
        /// Supplies the candidate fields copied into the answer card.
        /// </summary>
        private readonly logwindow login;
        private readonly ImgProcess imgProcess = new ImgProcess();
        private readonly FomatTransform transform = new FomatTransform();
        private readonly Draw draw = new Draw();
        private readonly ImgQualityEvaluation evaluation = new ImgQualityEvaluation();
        private readonly System.Drawing.Font font = new System.Drawing.Font("Arial", 16);

        /// <summary>
        /// Source of window centre and width; null for TIF, and for a stitch it is built from the
        /// first selected file.
        /// </summary>
        private DicomObj dcmObj;
        private DicomImage dicomImage;//单幅DICOM图像，TIF与拼图时为null
        private Image<Gray, ushort> img16;//当前显示的16位图像
        private Image<Bgr, byte> view;//处理后的显示图像（不含标记）
        private bool isTif;
        /// <summary>
        /// Selects the pj variants of the measurements and lets measuring run without a single
        /// DICOM image.
        /// </summary>
        private bool isPintu;
        /// <summary>
        /// Set while ResetControls changes several controls, so their change events do not each
        /// redraw.
        /// </summary>
        private bool resetting;
        private bool hasMark;
        /// <summary>
        /// Mark end points in image pixels, always clamped inside img16 by ImagePoint.
        /// </summary>
        private System.Drawing.Point p1, p2;
        /// <summary>
        /// Parallel to radii: entry i of each list describes pore i, labelled i+1 on screen.
        /// </summary>
        private List<System.Drawing.Point> centres = new List<System.Drawing.Point>();
        private List<double> radii = new List<double>();

        public MainWindow(ChooseModel.Model model, logwindow login)
        {
            InitializeComponent();
            this.login = login;
            // Only the test model shows the answer-card button.
            Title = model == ChooseModel.Model.test ? "ImageView - 考试" : "ImageView - 评片";
            btnAnswerCard.Visibility = model == ChooseModel.Model.test ? Visibility.Visible : Visibility.Collapsed;
            // These assignments can raise SelectionChanged, but Redraw returns at once because no
            // image is loaded yet.
            cbEnhance.SelectedIndex = 0;
            cbTool.SelectedIndex = 0;
        }

        private void btnOpen_Click(object sender, RoutedEventArgs e)
        {
            OpenFileDialog dlg = new OpenFileDialog { Filter = "DICOM (*.dcm)|*.dcm|TIF (*.tif;*.tiff)|*.tif;*.tiff|所有文件|*.*" };
            if (dlg.ShowDialog() != true)
                return;
            // Lower-casing lets .TIF and .Tiff take the TIF branch.
            string ext = Path.GetExtension(dlg.FileName).ToLower();
            try
            {
                isTif = ext == ".tif" || ext == ".tiff";
                isPintu = false;
                if (isTif)
                {
                    dcmObj = null;
                    dicomImage = null;
                    iPixelData = null;
                    // The decoded Bitmap is disposed once the 16-bit Emgu image has been built
                    // from it.
                    using (System.Drawing.Bitmap decoded = (System.Drawing.Bitmap)ImgProcess.BytesToImage(File.ReadAllBytes(dlg.FileName)))
                        img16 = new Image<Gray, ushort>(decoded);
                }
                else
                {
                    dcmObj = new DicomObj(dlg.FileName);
                    DicomFile file = DicomFile.Open(dlg.FileName);
                    dicomImage = new DicomImage(file.Dataset, 0);
                    // Built from frame 0 with the image's own bit depth, for the histogram window.
                    iPixelData = new GrayscalePixelDataU16(dicomImage.Width, dicomImage.Height, dicomImage.PixelData.BitDepth, dicomImage.PixelData.GetFrame(0));
                    img16 = Utils.DicomImage2UShortEmguImage(dicomImage);
                    // The file is opened both by DicomObj and by DicomFile; this dataset supplies
                    // the pixel size.
                    pixelsize = ReadPixelSize(file.Dataset);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("无法打开文件：" + ex.Message);
                return;
            }
            // Reached only when loading succeeded, so previous marks are cleared only for a new
            // image.
            ShowNewImage(dlg.FileName);
        }

        //像素尺寸（µm）：Imager Pixel Spacing，其次 Pixel Spacing，都没有时取100µm
        private static double ReadPixelSize(DicomDataset dataset)
        {
            // Imager Pixel Spacing is tried first; the first value is in mm, so "0.05\0.05" gives
            // 50 µm.
            foreach (DicomTag tag in new[] { DicomTag.ImagerPixelSpacing, DicomTag.PixelSpacing })
            {
                if (dataset.Contains(tag))
                    return dataset.GetValue<double>(tag, 0) * 1000;
            }
            return 100;
        }

        private void ShowNewImage(string name)
        {
            // Pore results and the mark belong to the old image, so they are dropped before
            // drawing.
            hasMark = false;
            centres.Clear();
            radii.Clear();
            // TIF has no DICOM window, so the boxes are left empty.
            txtWC.Text = dcmObj == null ? "" : dcmObj.WindowCenter.ToString();
            txtWW.Text = dcmObj == null ? "" : dcmObj.WindowWidth.ToString();
            txtStatus.Text = name + "  " + img16.Width + "×" + img16.Height;
            Redraw();
        }

        private void btnPintu_Click(object sender, RoutedEventArgs e)
        {
            // Cleared first so that closing the dialog any other way cancels stitching.
            pintuContinue = false;
            new SetCutSizeOnPintu().ShowDialog();
            if (!pintuContinue)
                return;
            OpenFileDialog dlg = new OpenFileDialog { Filter = "DICOM (*.dcm)|*.dcm|所有文件|*.*", Multiselect = true };
            if (dlg.ShowDialog() != true)
                return;
            List<Image<Gray, ushort>> pieces = new List<Image<Gray, ushort>>();
            DicomDataset first = null;
            try
            {
                foreach (string name in dlg.FileNames)
                {
                    DicomDataset dataset = DicomFile.Open(name).Dataset;
                    // Only the first file's dataset is kept, for the pixel size.
                    first = first ?? dataset;
                    pieces.Add(Utils.DicomImage2UShortEmguImage(new DicomImage(dataset, 0)));
                }
                // Window centre and width for the whole stitch come from the first file.
                dcmObj = new DicomObj(dlg.FileNames[0]);
                pixelsize = ReadPixelSize(first);
            }
            catch (Exception ex)
            {
                MessageBox.Show("无法打开文件：" + ex.Message);
                return;
            }
            //相接处各裁去cutSize列：除最后一幅外裁右边，除第一幅外裁左边
            int last = pieces.Count - 1;
            // Rows below the shortest piece are dropped so every piece fills the same height.
            int height = pieces.Min(p => p.Height);
            // Example: three pieces 1000 wide with cutSize 20 give 3000 − 2·20·2 = 2920; the loop
            // keeps columns 0–979, 20–979 and 20–999, that is 980 + 960 + 980.
            int width = pieces.Sum(p => p.Width) - 2 * cutSize * last;
            imgPinJieResult16XY = new Image<Gray, ushort>(width, height);
            int x0 = 0;
            for (int i = 0; i <= last; i++)
            {
                int left = i > 0 ? cutSize : 0;
                // The width kept from piece i; x0 advances by it so the pieces abut without gaps.
                int w = pieces[i].Width - left - (i < last ? cutSize : 0);
                for (int y = 0; y < height; y++)
                    for (int x = 0; x < w; x++)
                        imgPinJieResult16XY.Data[y, x0 + x, 0] = pieces[i].Data[y, left + x, 0];
                x0 += w;
            }
            img16 = imgPinJieResult16XY;
            // With no single DicomImage, porosity and histogram tools refuse the stitched image
            // while measuring still runs.
            dicomImage = null;
            isTif = false;
            isPintu = true;
            ShowNewImage("拼图 " + dlg.FileNames.Length + " 幅");
        }

        private async void btnSave_Click(object sender, RoutedEventArgs e)
        {
            if (img16 == null)
                return;
            SaveFileDialog dlg = new SaveFileDialog { Filter = "DICOM (*.dcm)|*.dcm" };
            if (dlg.ShowDialog() != true)
                return;
            // Only the 16-bit adjustments are saved, not the window, enhancement, inverse or
            // relief steps, and they work on a copy so img16 keeps its loaded values.
            Image<Gray, ushort> img = imgProcess.ProcessImgGrayUshort16(img16.Copy());
            // Row-major flattening: pixel (x, y) goes to index y·Width + x.
            ushort[] pixels = new ushort[img.Width * img.Height];
            for (int y = 0; y < img.Height; y++)
                for (int x = 0; x < img.Width; x++)
                    pixels[y * img.Width + x] = img.Data[y, x, 0];
            await Utils.SaveDicomFile(pixels, dlg.FileName, img.Width, img.Height);
            // Runs after the asynchronous save completes.
            txtStatus.Text = "已保存：" + dlg.FileName;
        }

        private void btnWindow_Click(object sender, RoutedEventArgs e)
        {
            if (dcmObj == null)
                return;
            // A positive width keeps the scale 255/WindowWidth in Redraw finite and non-negative.
            if (double.TryParse(txtWC.Text, out double center) && double.TryParse(txtWW.Text, out double width) && width > 0)
            {
                dcmObj.WindowCenter = center;
                dcmObj.WindowWidth = width;
                Redraw();
            }
            else
                MessageBox.Show("请输入有效的窗位和窗宽");
        }

        private void sldBright_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            // The slider value is truncated to an integer, and every change triggers a full
            // redraw.
            imgProcess.AdjustBrightRatio((int)sldBright.Value);
            Redraw();
        }

        private void sldContrast_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            imgProcess.AdjustContrastRatio((int)sldContrast.Value);
            Redraw();
        }

        private void btnSharpUp_Click(object sender, RoutedEventArgs e)
        {
            // One step up in sharpness per click; btnSharpDown steps down.
            imgProcess.AdjustSharpnessRatio(1);
            Redraw();
        }

        private void btnSharpDown_Click(object sender, RoutedEventArgs e)
        {
            imgProcess.AdjustSharpnessRatio(-1);
            Redraw();
        }

        private void chkInverse_Click(object sender, RoutedEventArgs e)
        {
            imgProcess.SwitchOnInverse(chkInverse.IsChecked == true);
            Redraw();
        }

        private void chkFudiao_Click(object sender, RoutedEventArgs e)
        {
            imgProcess.SwitchOnFudiao(chkFudiao.IsChecked == true);
            Redraw();
        }

        private void chkHistEqualize_Click(object sender, RoutedEventArgs e)
        {
            imgProcess.SwitchOnHistEqualize(chkHistEqualize.IsChecked == true);
            Redraw();
        }

        private void cbEnhance_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            imgProcess.SetImageEnhance(cbEnhance.SelectedIndex > 0);
            Redraw();
        }

        private void btnReset_Click(object sender, RoutedEventArgs e)
        {
            imgProcess.ResetImgProcessArgsPartly();
            ResetControls(false);
        }

        private void btnResetAll_Click(object sender, RoutedEventArgs e)
        {
            imgProcess.ResetImgProcessArgsTotally();
            ResetControls(true);
        }

        //界面与ImgProcess的重置保持一致：部分重置保留反相与增强，全部重置保留反相与浮雕
        private void ResetControls(bool totally)
        {
            // Slider and combo changes raise events that call Redraw; the flag makes those calls
            // return so the image is drawn once at the end.
            resetting = true;
            sldBright.Value = 0;
            sldContrast.Value = 0;
            chkHistEqualize.IsChecked = false;
            // Full reset clears the enhancement combo, partial reset clears the relief box; each
            // leaves the other control untouched.
            if (totally)
                cbEnhance.SelectedIndex = 0;
            else
                chkFudiao.IsChecked = false;
            resetting = false;
            Redraw();
        }

        private void Redraw()
        {
            // Skipped with no image and while ResetControls is setting controls.
            if (img16 == null || resetting)
                return;
            if (isTif)
            {
                // TIF goes through its own pipeline straight from img16, without the window or
                // enhancement choice.
                view = imgProcess.ProcessImgGraytif(img16);
            }
            else
            {
                // Processed on a copy, so repeated redraws always start from the loaded pixels.
                Image<Gray, ushort> img = imgProcess.ProcessImgGrayUshort16(img16.Copy());
                Image<Gray, byte> img8;
                switch (cbEnhance.SelectedIndex)
                {
                    case 1: img8 = imgProcess.ImageEnhance1(ref img); break;
                    case 2: img8 = imgProcess.ImageEnhance2(ref img); break;
                    case 3: img8 = imgProcess.ImageEnhance3(ref img); break;
                    case 4: img8 = imgProcess.ImageEnhance4(ref img); break;
                    case 5: img8 = imgProcess.ImageEnhance5(ref img); break;
                    case 6: img8 = imgProcess.ImageEnhance6(ref img); break;
                    default:
                        // Default window mapping: values below WC − WW/2 are raised to it, then v
                        // becomes (v − (WC − WW/2))·255/WW; with WC 2000 and WW 1000, 1500 gives
                        // 0, 2000 about 128 and 2500 or more saturates at 255.
                        double scale = 255 / dcmObj.WindowWidth;
                        img8 = img.Max(dcmObj.WindowCenter - dcmObj.WindowWidth / 2).ConvertScale<byte>(scale, (dcmObj.WindowWidth / 2 - dcmObj.WindowCenter) * scale);
                        break;
                }
                // Inverse and relief are applied on the 8-bit colour image, read from their
                // checkboxes.
                view = imgProcess.ProcessImgGrayUshort8(img8.Convert<Bgr, byte>(), chkInverse.IsChecked == true, chkFudiao.IsChecked == true);
            }
            ShowView();
        }

        //在处理后的图像上画出测量线或矩形、气孔及其编号
        private void ShowView()
        {
            // Marks go on a copy so view stays free of them and can be reused on every mouse move.
            Image<Bgr, byte> shown = view.Copy();
            if (hasMark)
            {
                // Tool 2 is the rectangle; any other tool draws a line.
                if (cbTool.SelectedIndex == 2)
                    draw.DrawRectangle(ref shown, System.Drawing.Color.Lime, Math.Min(p1.X, p2.X), Math.Min(p1.Y, p2.Y), Math.Abs(p2.X - p1.X), Math.Abs(p2.Y - p1.Y), 1);
                else
                    draw.DrawLine(ref shown, System.Drawing.Color.Lime, p1.X, p1.Y, p2.X, p2.Y, 1);
            }
            for (int i = 0; i < centres.Count; i++)
            {
                draw.DrawCircle(ref shown, System.Drawing.Color.Red, centres[i].X, centres[i].Y, (int)radii[i], 2);
                // The number sits at the right edge of the circle, counting from 1.
                draw.DrawText(ref shown, System.Drawing.Color.Yellow, font, (i + 1).ToString(), centres[i].X + (int)radii[i], centres[i].Y);
            }
            imgView.Source = transform.ImageToBitmapSource(shown);
        }

        private System.Drawing.Point ImagePoint(MouseEventArgs e)
        {
            Point p = e.GetPosition(imgView);
            // The position in imgView's coordinates is taken as the pixel position and clamped to
            // 0…Width−1 and 0…Height−1; x = −5 becomes 0.
            return new System.Drawing.Point((int)Math.Max(0, Math.Min(img16.Width - 1, p.X)), (int)Math.Max(0, Math.Min(img16.Height - 1, p.Y)));
        }

        private void imgView_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // A new drag starts as a zero-length mark at the press point.
            p1 = p2 = ImagePoint(e);
            hasMark = true;
            // Capture keeps move and release events arriving while the cursor is outside the
            // image.
            imgView.CaptureMouse();
        }

        private void imgView_MouseMove(object sender, MouseEventArgs e)
        {
            if (!imgView.IsMouseCaptured)
                return;
            p2 = ImagePoint(e);
            ShowView();
        }

        private void imgView_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            if (!imgView.IsMouseCaptured)
                return;
            imgView.ReleaseMouseCapture();
            p2 = ImagePoint(e);
            ShowView();
            // Stitched images skip NeedDicom; a TIF gets its message and is not measured.
            if (!isPintu && !NeedDicom())
                return;
            try
            {
                Measure(p1.X, p1.Y, p2.X, p2.Y);
            }
            catch (IndexOutOfRangeException)
            {
                MessageBox.Show("测量区域超出图像，请在图像内部重新选择");
            }
        }

        private void Measure(int x1, int y1, int x2, int y2)
        {
            if (cbTool.SelectedIndex == 2)
            {
                int left = Math.Min(x1, x2), top = Math.Min(y1, y2), right = Math.Max(x1, x2), bottom = Math.Max(y1, y2);
                double mean = 0, std = 0, snrn = 0;
                // Start values that any real pixel will replace, for 16-bit data.
                int max = 0, min = 65535;
                if (isPintu)
                    evaluation.SNRCalculatorpj(left, top, right, bottom, right - left, bottom - top, ref mean, ref std, ref snrn, ref max, ref min);
                else
                    evaluation.SNRCalculator(left, top, right, bottom, right - left, bottom - top, ref mean, ref std, ref snrn, ref max, ref min);
                txtStatus.Text = string.Format("均值：{0:F1}  标准差：{1:F1}  归一化信噪比：{2:F1}  最大值：{3}  最小值：{4}", mean, std, snrn, max, min);
                return;
            }
            // The longer axis sets the profile direction; (10,10) to (110,40) gives XforTrue and n
            // = 100.
            bool XforTrue = Math.Abs(x2 - x1) >= Math.Abs(y2 - y1);
            int n = XforTrue ? Math.Abs(x2 - x1) : Math.Abs(y2 - y1);
            // Drags shorter than 3 pixels along that axis are ignored.
            if (n < 3)
                return;
            double[] imgd = isPintu ? evaluation.GetImgCutpj(XforTrue, n, BandWidth, x1, y1, x2, y2) : evaluation.GetImgCut(XforTrue, n, BandWidth, x1, y1, x2, y2);
            // The strip is shown as a bitmap scaled between its own minimum and maximum.
            var cut = transform.arrytobitmapsource(imgd, n, BandWidth, (int)imgd.Max(), (int)imgd.Min());
            if (cbTool.SelectedIndex == 0)
            {
                evaluation.shuangsi(cut, imgd, n, BandWidth);
                txtStatus.Text = string.Format("双丝：{0}  单丝：{1}  分辨率：{2} µm", Ddengji, Wdengji, fenbianlv);
            }
            else if (double.TryParse(txtThickness.Text, out double thickness))
                evaluation.thicknessCalculate(cut, imgd, n, BandWidth, thickness);
            else
                MessageBox.Show("请输入厚度");
        }

        private bool NeedDicom()
        {
            // False, after a message, whenever no single DICOM image is loaded (TIF or stitched).
            if (dicomImage == null)
                MessageBox.Show("请先打开一幅DICOM图像");
            return dicomImage != null;
        }

        private void btnPorosity_Click(object sender, RoutedEventArgs e)
        {
            if (!NeedDicom())
                return;
            // Cleared here because FindPorosityDefect receives the lists by ref to fill.
            centres.Clear();
            radii.Clear();
            evaluation.FindPorosityDefect(ref dicomImage, ref centres, ref radii);
            txtStatus.Text = "气孔数：" + centres.Count;
            // Only the overlay changed, so ShowView is enough without a full Redraw.
            ShowView();
        }

        private void btnHist_Click(object sender, RoutedEventArgs e)
        {
            if (!NeedDicom())
                return;
            histgram win = new histgram();
            win.Inithistogram(iPixelData);
            win.Show();
        }

        private void btnGrayHist_Click(object sender, RoutedEventArgs e)
        {
            if (!NeedDicom())
                return;
            HistShowWin win = new HistShowWin();
            // The window is shown before drawing; the rendered Bitmap is disposed after drawhist.
            win.Show();
            using (System.Drawing.Bitmap rendered = (System.Drawing.Bitmap)dcmObj.Image())
                win.drawhist(rendered);
        }

        private void btnAnswerCard_Click(object sender, RoutedEventArgs e)
        {
            // Owned by this window, so it stays on top of it.
            AnswerCard card = new AnswerCard { Owner = this };
            card.txtKHH.Text = login.KHH;
            card.txtXM.Text = login.XM;
            card.txtSFZ.Text = login.SFZ;
            card.txtPAPER.Text = login.PAPER.ToString();
            card.Show();
        }
    }
}
