/*
 * Shows the locally stored lessons of one course and plays or deletes them through the main page's
 * local video provider. The constructor subscribes to the provider's events and starts a
 * background worker. The worker clears the list on the UI thread, then builds resources from the
 * provider's lessons for this course id, sorted by Order. On completion the list goes through
 * CourseResources, which pads it to eight rows, and the first lesson is given to a new PlayerPage
 * shown in PlayerFrame. Play and delete clicks call the provider, whose completion events feed the
 * player page or remove the row.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using TorraRel;
using TorraRel.ApiResponses;
using TorraRel.VideoDownloader;
using ElmeNix.Pages;

namespace WpfApp
{
    /// <summary>
    /// Логика взаимодействия для PlaybackPageOffline.xaml
    /// </summary>
    public partial class PlaybackPageOffline : Page, IPlaybackPage
    {
        /// <summary>
        /// Taken from the parent MainPage; PlayerPage reads it through IPlaybackPage to turn a
        /// content file URL into a direct video URL.
        /// </summary>
        public IApi Api { get; }
        /// <summary>
        /// Stays null until the loading worker completes with a real UserResource first in the
        /// list; the provider's URI callback calls ChangeSource on it.
        /// </summary>
        private PlayerPage playerPage;

        private ObservableCollection<IUserResource> courseResources = new ObservableCollection<IUserResource>();
        public ObservableCollection<IUserResource> CourseResources
        {
            get => courseResources;
            // Padding runs at once, while rebinding VideosList is only queued on the dispatcher.
            // Three lessons get five VoidUserResource placeholders added; a list of ten is left as
            // is. A null value skips padding.
            set
            {
                courseResources = value;
                Dispatcher.InvokeAsync(() =>
                {
                    VideosList.ItemsSource = courseResources;
                });
                if (courseResources == null)
                {
                    return;
                }
                while (courseResources.Count < 8)
                {
                    courseResources.Add(new VoidUserResource());
                }
            }
        }
        private BackgroundWorker videosLoadingWorker = new BackgroundWorker();
        private int courseId;

        public MainPage MainPage { get; private set; }
        public PlaybackPageOffline(MainPage parent, int courseId)
        {
            InitializeComponent();
            MainPage = parent;
            this.courseId = courseId;
            Api = parent.Api;
            Loaded += PlaybackPage_Loaded;
            MainPage.LocalVideoProvider.GetVideoUriCompleted += VideoProvider_GetVideoUriCompleted;
            MainPage.LocalVideoProvider.GetVideoUriFailed += VideoProvider_GetVideoUriFailed;
            MainPage.LocalVideoProvider.DeleteFailed += VideoProvider_DeleteFailed;
            MainPage.LocalVideoProvider.DeleteCompleted += VideoProvider_DeleteCompleted;
            videosLoadingWorker.DoWork += VideosLoadingWorker_DoWork;
            videosLoadingWorker.RunWorkerCompleted += VideosLoadingWorker_RunWorkerCompleted;
            Unloaded += PlaybackPage_Unloaded;

            // Started from the constructor, so loading can begin before the page's Loaded event.
            videosLoadingWorker.RunWorkerAsync();
        }

        public void SetLoadingControlVisbility(Visibility visibility)
        {
            LoadingControl.Visibility = visibility;
        }

        /// <summary>
        /// Runs on a thread-pool thread; Dispatcher.Invoke blocks until the UI thread has cleared
        /// the old list and description, so clearing always happens before the new list is built.
        /// </summary>
        private void VideosLoadingWorker_DoWork(object sender, DoWorkEventArgs e)
        {
            Dispatcher.Invoke(() =>
            {
                courseResources.Clear();
                VideoDescription.Text = string.Empty;
            });
            e.Result = LoadUserResources();
        }

        /// <summary>
        /// Each lesson becomes a playable resource whose cmid is the lesson Id and whose name is
        /// its Title; no lessons for the course gives an empty list.
        /// </summary>
        private List<UserResource> LoadUserResources()
        {
            return MainPage.LocalVideoProvider.LessonInfoList.Where(lesson => lesson.IdCourse == courseId)
                .OrderBy(lesson => lesson.Order).Select(lesson => new UserResource() { CanPlay = true, cmid = lesson.Id, course = lesson.IdCourse, name = lesson.Title })
                .ToList();
        }
        /// <summary>
        /// Runs on the UI thread that started the worker. After padding, an empty course has a
        /// placeholder at index 0, so the type check fails and no player page is created.
        /// </summary>
        private void VideosLoadingWorker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            List<UserResource> list = (List<UserResource>)e.Result;
            CourseResources = new ObservableCollection<IUserResource>(list);
            if (CourseResources.Count < 1)
                return;
            if (CourseResources[0] is UserResource selectedResource)
            {
                playerPage = new PlayerPage(MainPage, this, selectedResource);

                PlayerFrame.Content = playerPage;
            }
        }

        /// <summary>
        /// Shows the main page's back button and hides its connected and disconnected indicators.
        /// </summary>
        private void PlaybackPage_Loaded(object sender, RoutedEventArgs e)
        {
            MainPage.ButtonGoBack.Visibility = Visibility.Visible;
            MainPage.ConnectedImage.Visibility = Visibility.Hidden;
            MainPage.DisconnectedImage.Visibility = Visibility.Hidden;
            MainPage.ConnectedText.Visibility = Visibility.Hidden;
            MainPage.DisconnectedText.Visibility = Visibility.Hidden;
        }

        /// <summary>
        /// The provider belongs to MainPage, so its handlers are detached here to stop callbacks
        /// into an unloaded page.
        /// </summary>
        private void PlaybackPage_Unloaded(object sender, RoutedEventArgs e)
        {
            MainPage.LocalVideoProvider.GetVideoUriCompleted -= VideoProvider_GetVideoUriCompleted;
            MainPage.LocalVideoProvider.GetVideoUriFailed -= VideoProvider_GetVideoUriFailed;
            MainPage.LocalVideoProvider.DeleteFailed -= VideoProvider_DeleteFailed;
            MainPage.LocalVideoProvider.DeleteCompleted -= VideoProvider_DeleteCompleted;
            
            videosLoadingWorker.DoWork -= VideosLoadingWorker_DoWork;
            videosLoadingWorker.RunWorkerCompleted -= VideosLoadingWorker_RunWorkerCompleted;
        }

        private void VideoProvider_GetVideoUriFailed(UserResource resource, Exception ex)
        {
            Application.Current.Dispatcher.InvokeAsync(() => MessageBox.Show("لا يمكن الحصول على عنوان الفيديو : " + ex.Message));
        }

        /// <summary>
        /// Result of GetVideoAsync; playNow is passed through unchanged to the player.
        /// </summary>
        private void VideoProvider_GetVideoUriCompleted(Uri uri, bool playNow)
        {
            playerPage.ChangeSource(uri, playNow);
        }

        private void VideoProvider_DeleteFailed(Exception ex, UserResource userResource)
        {
            Application.Current.Dispatcher.InvokeAsync(() => MessageBox.Show("لا يمكن حذف الملف : " + ex.Message));
        }

        /// <summary>
        /// The position is found by counting UserResource entries until the cmid matches.
        /// Placeholders follow all lessons, so the count equals the collection index; deleting the
        /// third lesson gives index 2. Removal and clearing the player's source are queued on the
        /// UI thread.
        /// </summary>
        private void VideoProvider_DeleteCompleted(UserResource userResource)
        {
            if (userResource != null)
            {
                int index = -1;
                foreach (var courseResource in CourseResources.OfType<UserResource>())
                {
                    index++;
                    if (courseResource.cmid == userResource.cmid)
                        break;
                }

                Dispatcher.InvokeAsync(() =>
                {
                    CourseResources.RemoveAt(index);
                    playerPage.PlayerElement.Source = null;
                });
            }
        }


        public void PlayNextVideo()
        {
        }

        public void PlayPreviousVideo()
        {
        }

        private bool TrySelectPreviousVideo()
        {
            return false;
        }

        private bool TrySelectNextVideo()
        {
            return false;
        }

        /// <summary>
        /// Shows the lesson name and asks the provider for its local URI with autoplay; playback
        /// starts through VideoProvider_GetVideoUriCompleted.
        /// </summary>
        private void IconPlay_Click(object sender, RoutedEventArgs e)
        {
            if (!(((Button)sender).DataContext is UserResource userResource))
                return;
            VideoDescription.Text = userResource.name;
            MainPage.LocalVideoProvider.GetVideoAsync(userResource, true);
        }

        /// <summary>
        /// Deletes the local video file after a Yes/No prompt whose default is No; the outcome
        /// arrives through DeleteCompleted or DeleteFailed.
        /// </summary>
        private void IconDownload_Click(object sender, RoutedEventArgs e)
        {
            if (!(((Button)sender).DataContext is UserResource userResource))
                return;

            if (MessageBox.Show("هل تريد حقا حذف ملف الفيديو؟", "", MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No) == MessageBoxResult.No)
                return;

            MainPage.LocalVideoProvider.DeleteVideoAsync(userResource);
        }
    }
}
