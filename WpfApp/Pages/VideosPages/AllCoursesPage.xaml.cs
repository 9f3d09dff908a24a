/*
 * Shows the signed-in user's courses as a list, loaded on a BackgroundWorker that starts as soon
 * as the page is built. Online, the full list comes from the API and is also saved to the courses
 * file. Offline, only courses with at least one stored lesson for the current user are kept. The
 * finished list goes through the Courses setter, which either shows an empty-state message or pads
 * the list with placeholder items. Course images are saved as PNG files named by course id once
 * they finish downloading.
 */
using BrisaNor;
using TorraRel;
using TorraRel.ApiResponses;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using System.Collections.ObjectModel;
using System.Windows.Threading;
using System.Threading.Tasks;

namespace WpfApp
{
    /// <summary>
    /// Interaction logic for AllCoursesPage.xaml
    /// </summary>
    public partial class AllCoursesPage : Page
    {
        public AllCoursesPage(MainPage parent)
        {
            InitializeComponent();

            this.MainPage = parent;

            coursesLoadingWorker.DoWork += CoursesLoadingWorker_DoWork;
            coursesLoadingWorker.RunWorkerCompleted += CoursesLoadingWorker_RunWorkerCompleted;

            LoadCourse();
        }

        public MainPage MainPage { get; private set; }

        private List<UserCourse> listUserCourse;
        private ObservableCollection<IUserCourse> _courses = new ObservableCollection<IUserCourse>();
        /// <summary>
        /// Assigning this property also updates the view. An empty list shows a message chosen by
        /// offline mode. A list of 1 to 15 items is padded with VoidUserCourse entries up to 16;
        /// for example, 3 courses get 13 placeholders. A list of 16 or more is left as it is.
        /// </summary>
        public ObservableCollection<IUserCourse> Courses
        {
            get { return _courses; }
            set
            {
                _courses = value;
                if (_courses.Count == 0)
                {
                    if (!MainPage.IsOfflineMode)
                    {
                        EmptyText.Text = "لم تقم بإضافة مقررات إلى حسابك بعد، يمكنك إضافة المقررات من موقع منصة المثال";
                    }
                    else
                    {
                        EmptyText.Text = "لم تقم إلى الآن بتحميل دروس لمشاهدتها دون الشبكة";
                    }
                    EmptyText.Visibility = System.Windows.Visibility.Visible;
                }
                else
                {
                    EmptyText.Visibility = System.Windows.Visibility.Hidden;
                }
                while (_courses.Count < 16 && _courses.Count > 0)
                {
                    _courses.Add(new VoidUserCourse());
                }
                ListViewCourses.ItemsSource = _courses;
            }

        }

        public void LoadCourse()
        {
            coursesLoadingWorker.RunWorkerAsync();
        }

        private string commonAppData = Helpers.CommonAppData;
        private BackgroundWorker coursesLoadingWorker = new BackgroundWorker();

        /// <summary>
        /// Runs on a worker thread, so UI changes go through Dispatcher.Invoke. Clearing _courses
        /// first empties the visible list while loading.
        /// </summary>
        private void CoursesLoadingWorker_DoWork(object sender, DoWorkEventArgs e)
        {
            Dispatcher.Invoke(() =>
            {
                progressBar.Visibility = System.Windows.Visibility.Visible;
                _courses.Clear();
            });
            if (!MainPage.MainWindow.IsOfflineMode)
            {
                listUserCourse = MainPage.Api.GetUserCourses();
                StoreCourses();
            }
            else
            {
                var courses = MainPage.Api.GetUserCourses();
                listUserCourse = new List<UserCourse>();
                foreach (var c in courses)
                {
                    // A course is kept when LessonInfoList has an entry with both its id and the
                    // current user id.
                    if (MainPage.LocalVideoProvider.LessonInfoList.Find(l => l.IdCourse == c.id && l.UserId == MainPage.Api.UserId) != null)
                    {
                        listUserCourse.Add(c);
                    }
                }
            }

            e.Result = listUserCourse;
        }

        /// <summary>
        /// Writes one CourseInfo per course. Its Image path is built from the course id, the same
        /// id BitmapImage_DownloadCompleted uses to name the saved PNG.
        /// </summary>
        private void StoreCourses()
        {
            var courseInfos = new List<CourseInfo>();
            foreach (var uc in listUserCourse)
            {
                courseInfos.Add(new CourseInfo()
                {
                    Id = uc.id,
                    Image = string.Format("{0}\\\\{1}.png", commonAppData, uc.id),
                    Title = uc.fullname,
                    UserId = MainPage.Api.UserId
                });
            }
            File.WriteAllBytes(commonAppData + "\\courses.", Helpers.ObjectToByteArray(courseInfos));
        }

        /// <summary>
        /// Errors thrown in DoWork arrive in e.Error and are shown in a message box; otherwise the
        /// list goes through the Courses setter. All loading indicators are hidden in both cases.
        /// </summary>
        private void CoursesLoadingWorker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            if (e.Error != null)
                System.Windows.MessageBox.Show("لا يمكن تحميل المقررات : " + e.Error.Message);
            else
                Courses = new ObservableCollection<IUserCourse>((List<UserCourse>)e.Result);
            loadingTextBox.Visibility = System.Windows.Visibility.Collapsed;
            progressBar.Visibility = System.Windows.Visibility.Collapsed;
            MigratingTextBox.Visibility = System.Windows.Visibility.Collapsed;
        }

        /// <summary>
        /// Placeholder entries are not UserCourse, so clicks on them do nothing.
        /// </summary>
        private void CourseItem_Click(object sender, MouseButtonEventArgs e)
        {
            var item = sender as ListViewItem;
            if (!(item.Content is UserCourse clickedCourse))
            {
                return;
            }
            MainPage.OpenCourse(clickedCourse.id);
        }

        /// <summary>
        /// The downloaded image is copied into a frozen WriteableBitmap so it can be used from the
        /// Task.Run thread. The matching course is found by the image's file name within its
        /// courseImage, and the image is written as the course id plus .png, replacing any earlier
        /// copy.
        /// </summary>
        private void BitmapImage_DownloadCompleted(object sender, EventArgs e)
        {
            var image = (BitmapImage)sender;
            var fileName = Path.GetFileName(image.UriSource.AbsolutePath);
            var frozenImage = new WriteableBitmap(image);
            frozenImage.Freeze();

            Task.Run(() =>
            {
                var userCourse = listUserCourse.Find(us => us.courseImage != null && Path.GetFileName(us.courseImage).Contains(fileName));
                if (userCourse != null)
                {
                    var encoder = new System.Windows.Media.Imaging.PngBitmapEncoder();
                    encoder.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(frozenImage));
                    using (FileStream fs = new FileStream($"{commonAppData}\\{userCourse.id}.png", FileMode.Create))
                    {
                        encoder.Save(fs);
                    }
                }
            });
        }
    }
}
