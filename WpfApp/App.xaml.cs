/*
 * Shows a new MainWindow at startup. Unhandled UI-thread exceptions are shown in a message box,
 * reported through the main window's ErrorHandler when one exists, and marked handled so the app
 * keeps running.
 */
using System.Windows;
using System.Windows.Threading;

namespace WpfApp
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application
    {
        private void App_Startup(object sender, StartupEventArgs e)
        {
            new MainWindow().Show();
        }

        private void App_DispatcherUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
        {
            MessageBox.Show(e.Exception.Message);
            (Current.MainWindow as WpfApp.MainWindow)?.ErrorHandler?.HandleException(e.Exception);
            e.Handled = true;
        }
    }
}
