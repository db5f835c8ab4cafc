/*
 * Runs start-up in a fixed order: the dongle check first, then the mode chooser as a modal dialog,
 * and shutdown if no mode was picked. In test mode only, a modal login dialog follows, and then
 * the main window opens with the chosen mode.
 */
using dcmview.AssistWindows;
using dcmview.Classes;
using System.Windows;

namespace ImageView
{
    /// <summary>
    /// App.xaml 的交互逻辑：加密狗检查 -> 选择模式 -> （考试模式）登录 -> 主窗口
    /// </summary>
    public partial class App : Application
    {
        private void Application_Startup(object sender, StartupEventArgs e)
        {
            new Encryption().jiami();
            ChooseModel choose = new ChooseModel();
            choose.ShowDialog();
            if (choose.model == ChooseModel.Model.none)
            {
                Shutdown();
                return;
            }
            logwindow login = null;
            if (choose.model == ChooseModel.Model.test)
            {
                login = new logwindow();
                login.ShowDialog();
            }
            // login stays null outside test mode, and MainWindow receives it either way.
            MainWindow = new MainWindow(choose.model, login);
            ShutdownMode = ShutdownMode.OnMainWindowClose;
            MainWindow.Show();
        }
    }
}
