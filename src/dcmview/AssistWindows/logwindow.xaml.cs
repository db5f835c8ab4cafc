/*
 * Collects a candidate's name, candidate number, ID card number and paper choice, exposing them as
 * properties once the window closes. Login closes the window only when all four are filled in.
 * Cancel ends the whole process.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace dcmview.AssistWindows
{
    /// <summary>
    /// logwindow.xaml 的交互逻辑
    /// </summary>
    public partial class logwindow : Window
    {
        public enum Paper { A, B, C};
        private string _XM;
        private string _KHH;
        private string _SFZ;
        private Paper _PAPER;
        public string XM { get => _XM; set => _XM = value; }
        public string KHH { get => _KHH; set => _KHH = value; }
        public string SFZ { get => _SFZ; set => _SFZ = value; }
        public Paper PAPER { get => _PAPER; set => _PAPER = value; }

        public logwindow()
        {
            InitializeComponent();
        }

        private void loginButton_Click(object sender, RoutedEventArgs e)
        {
            this.XM = this.txtXM.Text;
            this.KHH = this.txtKHH.Text;
            this.SFZ = this.txtSFZ.Text;
            // The combo index maps directly onto Paper, so 0, 1 and 2 give A, B and C. With
            // nothing selected the index is -1, but the check below then keeps the window open.
            this.PAPER = (Paper)cbpaper.SelectedIndex;
            // The comparison is against the empty string only, so whitespace-only text counts as
            // filled in.
            if (this.XM != "" && this.KHH!= "" && this.SFZ != "" && this.cbpaper.SelectedIndex != -1)
                this.Close();
            else
                MessageBox.Show("请先完善登录信息！");
        }

        private void cancelButton_Click(object sender, RoutedEventArgs e)
        {
            // Exits the process with code 0 rather than just closing this window.
            System.Environment.Exit(0);
        }

        private void cbpaper_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {

        }
    }
}
