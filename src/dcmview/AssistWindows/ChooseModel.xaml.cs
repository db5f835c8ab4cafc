/*
 * Lets the user choose one of two modes and exposes the choice through model once the window has
 * closed. Each button stores its value and closes the window. Closing any other way leaves model
 * at its default value, none.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;

namespace dcmview.AssistWindows
{
    /// <summary>
    /// ChooseModel.xaml 的交互逻辑
    /// </summary>
    public partial class ChooseModel : Window
    {
        public enum Model
        {
            none,
            test,
            pingpian,
        }

        private Model _model;

        public Model model { get => _model; set => _model = value; }
        public ChooseModel()
        {
            InitializeComponent();
            this.Closing += new System.ComponentModel.CancelEventHandler(choosewindow_close);
        }

        private void btn_Test_Click(object sender, RoutedEventArgs e)
        {
            model = Model.test;
            this.Close();
        }

        private void btn_Pingpian_Click(object sender, RoutedEventArgs e)
        {
            model = Model.pingpian;
            this.Close();
        }

        private void choosewindow_close(object sender, System.ComponentModel.CancelEventArgs e)
        {
        }
    }
}
