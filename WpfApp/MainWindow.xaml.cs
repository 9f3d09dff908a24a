/*
 * Hosts page navigation in the Main frame through MainAnimation, starting on a WelcomePage, and
 * exposes shared services as settable properties for pages to read. Going to login pushes a new
 * LoginPage, going to videos pushes a MainPage, and logging out returns to stack position 1.
 * Custom buttons handle maximize, minimize and close. Before closing, the window asks for
 * confirmation if a download is running.
 */
using System.Windows;
using System.Windows.Input;
using WpfApp;

namespace WpfApp
{

    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        MainAnimation animation;
        public LoginPage LoginPage { get; private set; }
        public BrisaNor.BrisaNor BrisaNor { get; set; }
        public TorraRel.ErrorHandler ErrorHandler { get; set; }
        public TorraRel.IApi Api { get; set; }
        public TorraRel.VideoDownloader.LocalVideoProvider LocalVideoProvider { get; set; }
        public bool IsOfflineMode { get; set; }
        public TorraRel.DataEncryptor GeneralDataEncryptor { get; set; }

        public MainWindow()
        {
            InitializeComponent();
            // Left clicks on the window and on its title are marked handled, so handlers further
            // along the route that do not ask for handled events never see them.
            MouseLeftButtonDown += MainWindow_MouseDown;
            WindowTitle.MouseLeftButtonDown += MainWindow_MouseDown;
            animation = new MainAnimation(this, this, Main, new WelcomePage(this));
        }

        public void GoToLoginForm(bool isAvailable)
        {
            LoginPage = new LoginPage(this, isAvailable);
            animation.ShowNextPage(LoginPage);
        }

        public void GoToVideosForm()
        {
            animation.ShowNextPage(new MainPage(this));
        }

        public void LogOut()
        {
            // Position 1 is the second page from the bottom of the stack, directly above the
            // WelcomePage the window starts with.
            animation.ShowPage(1);
        }

        private void MainWindow_MouseDown(object sender, MouseButtonEventArgs e)
        {
            e.Handled = true;
        }

        private void ButtonMaximize_Click(object sender, RoutedEventArgs e)
        {
            WindowState = WindowState == WindowState.Maximized ? WindowState.Normal : WindowState.Maximized;
        }

        private void ButtonClose_Click(object sender, RoutedEventArgs e)
        {
            if (LocalVideoProvider != null && LocalVideoProvider.IsVideoDownloadingNow)
            {
                // No is the default button, so the close is cancelled unless the user explicitly
                // chooses Yes.
                if (MessageBox.Show("هناك ملف قيد التحميل , هل تريد حقا غلق التطبيق ؟", "", MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No) == MessageBoxResult.No) { return; }


            }
            Application.Current.Shutdown();
        }

        private void ButtonMinimize_Click(object sender, RoutedEventArgs e)
        {
            WindowState = WindowState.Minimized;
        }
    }
}
