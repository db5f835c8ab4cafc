/*
 * Edits the shared cut size held in static fields of ImageView.MainWindow, pre-filled with its
 * current value. It reports through pintuContinue whether a valid number was accepted.
 */
using System.Windows;
using System.Windows.Controls;

namespace dcmview.AssistWindows
{
    /// <summary>
    /// SetCutSizeOnPintu.xaml 的交互逻辑
    /// </summary>
    public partial class SetCutSizeOnPintu : Window
    {
        public SetCutSizeOnPintu()
        {
            InitializeComponent();
            SizeText.Text = ImageView.MainWindow.cutSize.ToString();
        }

        private void okButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // A non-integer entry makes int.Parse throw. The catch clears pintuContinue and
                // keeps the window open for another try.
                ImageView.MainWindow.cutSize = int.Parse(SizeText.Text);
                ImageView.MainWindow.pintuContinue = true;
                this.Close();
            }
            catch
            {
                ImageView.MainWindow.pintuContinue = false;
                MessageBox.Show("请输入有效的数字");
            }
        }

        /// <summary>
        /// Cancel leaves cutSize and pintuContinue unchanged.
        /// </summary>
        private void cancelButton_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }
    }
}
