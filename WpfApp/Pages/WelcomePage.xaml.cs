/*
 * Waits half a second, checks internet connectivity on a thread-pool thread, and hands the result
 * to the parent window's login navigation. The awaits resume on the UI context captured from the
 * constructor.
 */
using TorraRel;
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace WpfApp
{
    /// <summary>
    /// Interaction logic for WelcomePage.xaml
    /// </summary>
    public partial class WelcomePage : Page
    {
        public MainWindow MainWindow;

        public WelcomePage(MainWindow parent)
        {
            InitializeComponent();
            MainWindow = parent;
            ShowLoginForm();

        }
        private async void ShowLoginForm()
        {
            await Task.Delay(500);
            var isAvailable = await Task.Run(() => Helpers.IsConnectedToInternet());
            MainWindow.GoToLoginForm(isAvailable);

        }

    }
}
