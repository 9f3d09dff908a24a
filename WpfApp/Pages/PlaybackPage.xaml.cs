/*
 * Shows one course's resources in a list next to an embedded player page, and connects list
 * actions to the parent page's local video provider. The constructor subscribes to the provider's
 * events and starts a background fetch of the course's resources. When the fetch finishes, the
 * list is padded with placeholders, each real resource is flagged from local download state, and a
 * player is created for the first entry. Clicks call the provider's async download, delete and
 * lookup methods, and its completion, failure and progress events update the resource flags. Hover
 * handlers mirror one resource's state into the parent's info panel, next and previous stepping
 * share one wrapping index, and Unloaded removes every subscription.
 */
using TorraRel;
using TorraRel.ApiResponses;
using ElmeNix.Pages;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;

namespace WpfApp
{
    /// <summary>
    /// Interaction logic for PlaybackPage.xaml
    /// </summary>
    public partial class PlaybackPage : Page, IPlaybackPage
    {
        #region Fields & Properties
        /// <summary>
        /// Starts as an empty collection so the first DoWork can call Clear on it before any fetch
        /// has completed.
        /// </summary>
        private ObservableCollection<IUserResource> courseResources = new ObservableCollection<IUserResource>();
        /// <summary>
        /// The setter rebinds VideosList to the new collection, then pads it with VoidUserResource
        /// entries until it holds at least 8 items. For example, 3 fetched resources gain 5
        /// placeholders and 10 gain none.
        /// </summary>
        public ObservableCollection<IUserResource> CourseResources { get { return courseResources; } set 
            { 
                courseResources = value;
                VideosList.ItemsSource = courseResources;
                // A null collection is still bound to the list, but it is not padded.
                if (courseResources == null) return;
                while(courseResources.Count < 8)
                    courseResources.Add(new VoidUserResource());
            } }
        /// <summary>
        /// Stays null until the first fetch completes with a real resource at index 0.
        /// </summary>
        private PlayerPage playerPage;
        public IApi Api { get; }
        private int courseId;
        public MainPage MainPage { get; private set; }
        #endregion
        #region BackgroundWorker

        /// <summary>
        /// Runs the API fetch off the UI thread; DoWork and RunWorkerCompleted are wired in the
        /// constructor and unwired in Unloaded.
        /// </summary>
        BackgroundWorker videosLoadingWorker = new BackgroundWorker();
        #endregion
        #region Constructor
        public PlaybackPage(MainPage parent, int courseId)
        {
            InitializeComponent();
            MainPage = parent;
            this.courseId = courseId;
            this.Api = parent.Api;

            // Each provider subscription below is mirrored by a removal in PlaybackPage_Unloaded.
            Loaded += PlaybackPage_Loaded;
     
            MainPage.LocalVideoProvider.LocalVideosListLoaded += VideoProvider_DownloadedVideosListWasGot;
            MainPage.LocalVideoProvider.DownloadCompleted += VideoProvider_DownloadCompleted;
            MainPage.LocalVideoProvider.DownloadFailed += VideoProvider_DownloadFailed;
            MainPage.LocalVideoProvider.DownloadProgressChanged += VideoProvider_DownloadProgressChanged;
            MainPage.LocalVideoProvider.GetVideoUriCompleted += VideoProvider_GetVideoUriCompleted;
            MainPage.LocalVideoProvider.GetVideoUriFailed += VideoProvider_GetVideoUriFailed;
            MainPage.LocalVideoProvider.DeleteCompleted += VideoProvider_DeleteCompleted;
            MainPage.LocalVideoProvider.DeleteFailed += VideoProvider_DeleteFailed;

            videosLoadingWorker.DoWork += VideosLoadingWorker_DoWork;
            videosLoadingWorker.RunWorkerCompleted += VideosLoadingWorker_RunWorkerCompleted;
            Unloaded += PlaybackPage_Unloaded;
            // The fetch starts from the constructor, so it can be running before the page raises
            // Loaded.
            videosLoadingWorker.RunWorkerAsync();
        }



        #endregion

        public void SetLoadingControlVisbility(Visibility visibility)
        {
            LoadingControl.Visibility = visibility;
        }

        /// <summary>
        /// Runs on the worker thread. Dispatcher.Invoke blocks until the UI has cleared the list
        /// and the description, so stale entries are gone before the fetch starts. Any exception
        /// from GetUserResources reaches the completed handler as e.Error.
        /// </summary>
        private void VideosLoadingWorker_DoWork(object sender, DoWorkEventArgs e)
        {
            Dispatcher.Invoke(() =>
            {
                CourseResources.Clear();
                VideoDescription.Text = string.Empty;
            });
            e.Result = MainPage.Api.GetUserResources(courseId);
        }
        private void VideosLoadingWorker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            // On failure the message box appends the exception text, and the current list is left
            // as DoWork cleared it.
            if (e.Error != null)
            {
                MessageBox.Show("لا يمكن تحميل الدروس : " + e.Error.Message);
                return;
            }
            var traineeCourse = (ApiResponseUserResources)e.Result;
            // A null resource list becomes an empty list, which the CourseResources setter then
            // fills with 8 placeholders.
            var resources = traineeCourse.resources ?? new List<UserResource>();
            CourseResources = new ObservableCollection<IUserResource>(resources);

            if (CourseResources.Count < 1)
            {
                return;
            }

            // OfType skips the VoidUserResource placeholders, so only real resources get flags.
            var allUserResource = CourseResources.OfType<UserResource>();
            foreach (var item in allUserResource)
            {
                // The entry matching the provider's in-progress download replaces the provider's
                // reference. Later progress and completion events then update the instance bound
                // to this list instead of a copy from an earlier load.
                if (MainPage.LocalVideoProvider.UserResourceVideoDownloadingNow != null && item.cmid == MainPage.LocalVideoProvider.UserResourceVideoDownloadingNow.cmid)
                {
                    item.CanPlay = true;
                    item.IsDownloading = true;
                    MainPage.LocalVideoProvider.UserResourceVideoDownloadingNow = item;
                }
                else
                {
                    // Every other real entry gets its downloaded flag from the provider; all real
                    // entries become playable.
                    item.IsDownloaded= MainPage.LocalVideoProvider.IsVideoDownloaded(item.cmid);
                    item.CanPlay = true;
                }
            }
            // Next/previous stepping restarts from the top of the new list.
            currentVideoIndex = 0;
            var firstResource = CourseResources[0] as UserResource;
            // With an empty response, index 0 holds a placeholder, so no player page is created.
            if (firstResource == null) return;
            playerPage = new PlayerPage(MainPage, this, firstResource);
            PlayerFrame.Content = playerPage;
        }


        #region Events

        /// <summary>
        /// Shows the parent's back button and hides all connection indicators while this page is
        /// displayed.
        /// </summary>
        private void PlaybackPage_Loaded(object sender, RoutedEventArgs e)
        {
            MainPage.ButtonGoBack.Visibility = Visibility.Visible;
            MainPage.ConnectedImage.Visibility = Visibility.Collapsed;
            MainPage.DisconnectedImage.Visibility = Visibility.Collapsed;
            MainPage.ConnectedText.Visibility = Visibility.Collapsed;
            MainPage.DisconnectedText.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Removes every handler added in the constructor. Otherwise the provider and worker keep
        /// references to this page, and its handlers keep running after it has been navigated away
        /// from.
        /// </summary>
        private void PlaybackPage_Unloaded(object sender, RoutedEventArgs e)
        {
            MainPage.LocalVideoProvider.LocalVideosListLoaded -= VideoProvider_DownloadedVideosListWasGot;
            MainPage.LocalVideoProvider.DownloadCompleted -= VideoProvider_DownloadCompleted;
            MainPage.LocalVideoProvider.DownloadFailed -= VideoProvider_DownloadFailed;
            MainPage.LocalVideoProvider.DownloadProgressChanged -= VideoProvider_DownloadProgressChanged;
            MainPage.LocalVideoProvider.GetVideoUriCompleted -= VideoProvider_GetVideoUriCompleted;
            MainPage.LocalVideoProvider.GetVideoUriFailed -= VideoProvider_GetVideoUriFailed;
            MainPage.LocalVideoProvider.DeleteCompleted -= VideoProvider_DeleteCompleted;
            MainPage.LocalVideoProvider.DeleteFailed -= VideoProvider_DeleteFailed;
            videosLoadingWorker.DoWork -= VideosLoadingWorker_DoWork;
            videosLoadingWorker.RunWorkerCompleted -= VideosLoadingWorker_RunWorkerCompleted;

        }

        /// <summary>
        /// Queues the message box on the UI dispatcher with InvokeAsync, so the thread raising the
        /// event does not wait for the dialog.
        /// </summary>
        private void VideoProvider_DeleteFailed(Exception ex, UserResource userResource)
        {
            Application.Current.Dispatcher.InvokeAsync(() => MessageBox.Show("لا يمكن حذف الملف : " + ex.Message));
        }

        /// <summary>
        /// Clearing the flag also refreshes the hover panel through UserResource_PropertyChanged
        /// when this resource is hovered.
        /// </summary>
        private void VideoProvider_DeleteCompleted(UserResource userResource)
        {
            if (userResource != null)
                userResource.IsDownloaded = false;
        }
        private void VideoProvider_GetVideoUriFailed(UserResource resource, Exception ex)
        {
            Application.Current.Dispatcher.InvokeAsync(() => MessageBox.Show("لا يمكن الحصول على عنوان الفيديو : " + ex.Message));
        }

        /// <summary>
        /// Receives the local file URI requested by IconPlay_Click and passes it to the player
        /// together with the play-now flag.
        /// </summary>
        private void VideoProvider_GetVideoUriCompleted(Uri uri, bool playNow)
        {
            playerPage.ChangeSource(uri, playNow);
        }

        /// <summary>
        /// Stores both values on the resource. The hover panel picks them up through the
        /// DownloadingProgress change notification.
        /// </summary>
        private void VideoProvider_DownloadProgressChanged(double currentProgressPercents, UserResource userResource, double timeLeft)
        {
            if (userResource != null)
            {
                userResource.DownloadingProgress = currentProgressPercents;
                userResource.TimeLeft = timeLeft;
            }
        }

        /// <summary>
        /// Resets progress, downloaded and downloading flags, so the resource returns to the
        /// not-downloaded state and can be downloaded again.
        /// </summary>
        private void VideoProvider_DownloadFailed(Exception ex, UserResource userResource)
        {
            Application.Current.Dispatcher.InvokeAsync(() => MessageBox.Show("لا يمكن تحميل الملف : " + ex.Message));
            if (userResource != null)
            {
                userResource.DownloadingProgress = 0;
                userResource.IsDownloaded = false;
                userResource.IsDownloading = false;
            }
        }

        private void VideoProvider_DownloadCompleted(UserResource userResource)
        {
            // Progress goes back to 0 on completion; the hover panel shows 100% from IsDownloaded
            // instead of from this value.
            if (userResource !=null)
            {
                userResource.DownloadingProgress = 0;
                userResource.IsDownloaded = true;
                userResource.IsDownloading = false;
            }
        }

        /// <summary>
        /// Marks a real list entry as downloaded when its cmid matches a lesson Id in the
        /// provider's list. Entries with no match keep their current flag and are never reset to
        /// false here.
        /// </summary>
        private void VideoProvider_DownloadedVideosListWasGot(List<LessonInfo> lessonInfoList)
        {
            foreach (var item in VideosList.Items.OfType<UserResource>())
            {
                if (lessonInfoList.Find(l => l.Id == item.cmid) != null)
                    item.IsDownloaded = true;
            }
        }
        #endregion

        #region Auto play
        /// <summary>
        /// Position in CourseResources shared by next and previous stepping. It is reset to 0 on
        /// each load and is not changed by IconPlay_Click.
        /// </summary>
        int currentVideoIndex;
        /// <summary>
        /// Advances to the next real resource, wrapping past the end. It shows that resource's name
        /// and starts playback; nothing happens if no real resource exists.
        /// </summary>
        public void PlayNextVideo()
        {
            if (CourseResources.Count == 0)
                return;
            
            if(!TrySelectNextVideo())
                return;

            var video = CourseResources[currentVideoIndex] as UserResource;
            VideoDescription.Text = video?.name;
            playerPage.ChangeSource(video,true);
        }

        public void PlayPreviousVideo()
        {
            if (CourseResources.Count == 0)
                return;
            if (!TrySelectPreviousVideo())
                return;

            var video = CourseResources[currentVideoIndex] as UserResource;
            VideoDescription.Text = video?.name;
            playerPage.ChangeSource(video,true);
        }

        /// <summary>
        /// Steps backwards at most Count times, wrapping from -1 to the last index, and stops at
        /// the first real resource. Example: with 8 entries where 0–2 are real and the index is 0,
        /// it visits 7, 6, 5, 4, 3, then 2, and returns true. If every entry is a placeholder, it
        /// returns false after a full circle, leaving the index where it started.
        /// </summary>
        private bool TrySelectPreviousVideo()
        {
            for (int i = CourseResources.Count; i > 0; i--)
            {
                if (--currentVideoIndex==-1)
                    currentVideoIndex = CourseResources.Count - 1;
                if (CourseResources[currentVideoIndex] is UserResource)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Forward version of the same walk, wrapping from Count to 0. Example: with 8 entries
        /// where 0–2 are real and the index is 2, it visits 3 through 7, then 0, and returns true.
        /// </summary>
        private bool TrySelectNextVideo()
        {
            for (int i = CourseResources.Count; i > 0; i--)
            {
                if (++currentVideoIndex == CourseResources.Count)
                    currentVideoIndex = 0;
                if (CourseResources[currentVideoIndex] is UserResource)
                    return true;
            }
            return false;
        }
        #endregion

        /// <summary>
        /// The resource comes from the clicked button's DataContext, so placeholders are ignored.
        /// </summary>
        private void IconPlay_Click(object sender, RoutedEventArgs e)
        {
            var userResource = (sender as Button).DataContext as UserResource;
            if (userResource == null) return;
            VideoDescription.Text = userResource.name;
            // For a downloaded video, current playback is stopped and the player's worker is asked
            // to cancel before the provider looks up the local file. The URI then arrives through
            // VideoProvider_GetVideoUriCompleted. Otherwise the resource itself goes straight to
            // the player.
            if (MainPage.LocalVideoProvider.IsVideoDownloaded(userResource.cmid))
            {
                if (playerPage != null && playerPage.PlayerElement != null && playerPage.playerWorker != null)
                {
                    if (playerPage.PlayerElement.IsPlaying)
                        playerPage.PlayerElement.Stop();
                    if (playerPage.playerWorker.WorkerSupportsCancellation)
                        playerPage.playerWorker.CancelAsync();
                }
                MainPage.LocalVideoProvider.GetVideoAsync(userResource,true);
            }
            else
            {
                playerPage.ChangeSource(userResource, true);
            }
        }

        /// <summary>
        /// One button handles three cases by state. During a download it only shows a notice. For a
        /// downloaded file it confirms, with No as the default, and then deletes. Otherwise it
        /// starts a download with the entry's list position.
        /// </summary>
        private void IconDownload_Click(object sender, RoutedEventArgs e)
        {
            var userResource = (sender as Button).DataContext as UserResource;
            var position = courseResources.IndexOf(userResource);
            if (userResource == null )
                return;
            if (userResource.IsDownloading)
            {
                MessageBox.Show("جاري تنزيل هذا الفيديو الآن");
                return;
            }

            if (userResource.IsDownloaded)
            {
                var result= MessageBox.Show("هل تريد حقا حذف ملف الفيديو؟","",MessageBoxButton.YesNo,MessageBoxImage.Question,MessageBoxResult.No);
                if (result == MessageBoxResult.No)
                    return;

                MainPage.LocalVideoProvider.DeleteVideoAsync(userResource);
                return;
            }

            // The flag is set before the async call, so a second click during the download takes
            // the notice branch.
            userResource.IsDownloading = true;
            MainPage.LocalVideoProvider.DownloadVideoAsync(userResource, position);
        }

        /// <summary>
        /// Fills the parent's info panel from the hovered resource and subscribes to its changes,
        /// so the panel updates live until MouseLeave. The size shown is that of the first content
        /// file only.
        /// </summary>
        private void ContentBorder_MouseEnter(object sender, MouseEventArgs e)
        {
            var border =e.Source as Border;
            var userResource = (UserResource)border.DataContext;
            userResource.PropertyChanged += UserResource_PropertyChanged;
            
            MainPage.ContentInfoView.Visibility = Visibility.Visible;
            MainPage.TitleContent.Text = userResource.name;
            MainPage.SizeContent.Text = Helpers.ToFileSize(userResource.contentfiles[0].filesize);
            // The three branches match the three panel states in UserResource_PropertyChanged: not
            // downloaded, downloaded, and downloading with live progress and time left.
            if (userResource.IsDownloaded == false && userResource.IsDownloading == false)
            {
                MainPage.FeedbackContent.Text = " .... إضغط على زر السهم لبدء تحميل الدرس";
                MainPage.IsDownloadingContent.Text = "لا";
                MainPage.ProgressPercentContent.Text = "0%";
                MainPage.TimeLeftContent.Text = "-";
            }
            else if (userResource.IsDownloaded == true)
            {
                MainPage.FeedbackContent.Text = " .... هذا الدرس سبق تحميله على جهازك ويمكنك مشاهدته";
                MainPage.IsDownloadingContent.Text = "لا";
                MainPage.ProgressPercentContent.Text = "100%";
                MainPage.TimeLeftContent.Text = "-";
            }
            else
            {
                MainPage.IsDownloadingContent.Text = "نعم";
                MainPage.FeedbackContent.Text = " .... الرجاء إنتظار إكمال التحميل";
                MainPage.ProgressPercentContent.Text = userResource.DownloadingProgress + "%";
                MainPage.TimeLeftContent.Text = Helpers.ToTime(userResource.TimeLeft);
            }
        }


        /// <summary>
        /// Hides the panel and removes the subscription added in MouseEnter, so a resource is
        /// tracked only while hovered.
        /// </summary>
        private void ContentBorder_MouseLeave(object sender, MouseEventArgs e)
        {
            var border = e.Source as Border;
            var userResource = (UserResource)border.DataContext;
            MainPage.ContentInfoView.Visibility = Visibility.Hidden;

            userResource.PropertyChanged -= UserResource_PropertyChanged;
        }

        /// <summary>
        /// Each branch runs through the page dispatcher, so the panel is updated on the UI thread
        /// whichever thread raised the change.
        /// </summary>
        private void UserResource_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            var userResource = (UserResource)sender;
            switch (e.PropertyName)
            {
                case "DownloadingProgress":
                    Dispatcher.Invoke(() =>
                    {
                        MainPage.ProgressPercentContent.Text = userResource.DownloadingProgress + "%";
                        // A TimeLeft of -1 shows a still-calculating message instead of a
                        // formatted time.
                        if (userResource.TimeLeft != -1)
                            MainPage.TimeLeftContent.Text = Helpers.ToTime(userResource.TimeLeft);
                        else MainPage.TimeLeftContent.Text = "جاري حساب الوقت المتبقي";
                    });
                    break;
                case "IsDownloaded":
                    Dispatcher.Invoke(() =>
                    {
                        if (userResource.IsDownloaded)
                        {
                            MainPage.FeedbackContent.Text = " .... هذا الدرس سبق تحميله على جهازك ويمكنك مشاهدته";
                            MainPage.IsDownloadingContent.Text = "لا";
                            MainPage.ProgressPercentContent.Text = "100%";
                            MainPage.TimeLeftContent.Text = "-";
                        }
                        else
                        {
                            MainPage.FeedbackContent.Text = " .... إضغط على زر السهم لبدء تحميل الدرس";
                            MainPage.IsDownloadingContent.Text = "لا";
                            MainPage.ProgressPercentContent.Text = "0%";
                            MainPage.TimeLeftContent.Text = "-";
                        }
                    });
                    break;
                case "IsDownloading":
                    // A download that just stopped is shown as downloaded or not downloaded
                    // depending on the IsDownloaded flag at that moment.
                    Dispatcher.Invoke(() =>
                    {
                        if (userResource.IsDownloading)
                        {
                            MainPage.IsDownloadingContent.Text = "نعم";
                            MainPage.FeedbackContent.Text = " .... الرجاء إنتظار إكمال التحميل";
                        }
                        else if (userResource.IsDownloaded)
                        {
                            MainPage.FeedbackContent.Text = " .... هذا الدرس سبق تحميله على جهازك ويمكنك مشاهدته";
                            MainPage.IsDownloadingContent.Text = "لا";
                            MainPage.ProgressPercentContent.Text = "100%";
                            MainPage.TimeLeftContent.Text = "-";

                        }
                        else
                        {
                            MainPage.FeedbackContent.Text = " .... إضغط على زر السهم لبدء تحميل الدرس";
                            MainPage.IsDownloadingContent.Text = "لا";
                            MainPage.ProgressPercentContent.Text = "0%";
                            MainPage.TimeLeftContent.Text = "-";
                        }
                    });
                    break;
                default:
                    break;
            }
        }
    }
}
