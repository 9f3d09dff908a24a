/*
 * Hosts the course frame of the main window. It starts on one AllCoursesPage that is reused for
 * the page's lifetime, builds a fresh online or offline playback page whenever a course opens, and
 * shows the connected or disconnected indicator that matches MainWindow's offline mode. Api,
 * LocalVideoProvider and IsOfflineMode pass straight through to MainWindow.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using TorraRel;
using TorraRel.VideoDownloader;

namespace WpfApp
{
    /// <summary>
    /// Interaction logic for MainPage.xaml
    /// </summary>
    public partial class MainPage : Page
    {
        private AllCoursesPage allCoursesPage;

        public MainPage(MainWindow parent)
        {
            InitializeComponent();
            MainWindow = parent;
            allCoursesPage = new AllCoursesPage(this);
            ShowAllCourses();
        }

        public MainWindow MainWindow { get; private set; }

        public IApi Api
        {
            get { return MainWindow.Api; }
        }

        public LocalVideoProvider LocalVideoProvider
        {
            get { return MainWindow.LocalVideoProvider; }
        }

        public bool IsOfflineMode
        {
            get { return MainWindow.IsOfflineMode; }
        }

        public void OpenCourse(int courseId)
        {
            CoursesFrame.Content = IsOfflineMode ? (Page)new PlaybackPageOffline(this, courseId) : new PlaybackPage(this, courseId);
        }

        private void ShowAllCourses()
        {
            CoursesFrame.Content = allCoursesPage;
            ButtonGoBack.Visibility = Visibility.Hidden;
            // The mode is read each time the list is shown, so the indicator follows MainWindow's
            // current setting.
            ConnectedImage.Visibility = ConnectedText.Visibility = IsOfflineMode ? Visibility.Collapsed : Visibility.Visible;
            DisconnectedImage.Visibility = DisconnectedText.Visibility = IsOfflineMode ? Visibility.Visible : Visibility.Collapsed;
        }

        private void ButtonGoBack_Click(object sender, RoutedEventArgs e)
        {
            ShowAllCourses();
        }

        private void ButtonLogOut_Click(object sender, RoutedEventArgs e)
        {
            // Removes the cached login files, including the data3. that LocalApi reads, before
            // LogOut; File.Delete raises no error if a file is already gone.
            File.Delete(Helpers.CommonAppData + @"\data2.");
            File.Delete(Helpers.CommonAppData + @"\data3.");
            MainWindow.LogOut();
        }
    }
}
