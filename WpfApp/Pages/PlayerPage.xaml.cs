/*
 * Hosts the media element that plays one lesson and handles playing, seeking and a progress value
 * from 0 to 1000. A new source, either a Uri or a UserResource, goes through ChangeSource, which
 * runs a BackgroundWorker to stop playback and disable the play button. On completion a Uri is
 * used directly, while a resource is resolved to its first content file with a listed video MIME
 * type and turned into a direct URL by the playback page's Api. A request made while another is
 * running only stores the newest source and cancels the worker, and the cancelled completion
 * restarts ChangeSource with that stored source. MediaOpened hides the loading control and starts
 * playback when requested.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using TorraRel.ApiResponses;
using System.ComponentModel;
using System.Threading.Tasks;
using TorraRel.VideoDownloader;
using ElmeNix.Pages;
using Unosquare.FFME;
using MediaElement = Unosquare.FFME.MediaElement;

namespace WpfApp
{
    /// <summary>
    /// Логика взаимодействия для PlayerPage.xaml
    /// </summary>
    public partial class PlayerPage : Page
    {
        /// <summary>
        /// Position in thousandths of the duration, the same scale PositionSlider_ValueChanged
        /// reads back.
        /// </summary>
        public static readonly DependencyProperty ProgressProperty = DependencyProperty.Register("Progress", typeof(int), typeof(PlayerPage));
        private bool NeedPlayNow { get; set; }

        /// <summary>
        /// The most recently requested source; after a cancelled run it is replayed instead of the
        /// worker's argument.
        /// </summary>
        private object newSource;
        /// <summary>
        /// Set when a change starts and cleared in the completion handler; it keeps IsLoading true
        /// between those points.
        /// </summary>
        private volatile bool changingSource = false;

        private MainPage _mainPage;

        private UserResource userResource;

        /// <summary>
        /// Content files count as video only if their mimetype equals one of these strings exactly,
        /// including case.
        /// </summary>
        private string[] MimeTypesVideo = new string[] { "video/mp4", "video/x-flv", "application/x-mpegURL", "video/MP2T", "video/3gpp", "video/x-msvideo", "video/x-ms-wmv" };

        public BackgroundWorker playerWorker;

        private IPlaybackPage PlaybackPage { get; set; }

        public PlayerPage(MainPage mainPage, IPlaybackPage playbackPage, UserResource userResource)
        {
            InitializeComponent();

            PlaybackPage = playbackPage;
            _mainPage = mainPage;
            this.userResource = userResource;
            playerWorker = new BackgroundWorker();
            playerWorker.WorkerSupportsCancellation = true;
        
            // Recomputes Progress on every position change, e.g. 90 s into a 600 s video gives
            // 150; with no known duration it is 0.
            System.ComponentModel.DependencyPropertyDescriptor
                .FromProperty(MediaElement.PositionProperty, typeof(MediaElement))
                .AddValueChanged(PlayerElement, (s, e) =>
                {             
                    if (PlayerElement.NaturalDuration.HasTimeSpan)
                    {
                        Progress = (int)(PlayerElement.Position.TotalSeconds /
                                        PlayerElement.NaturalDuration.TimeSpan.TotalSeconds * 1000);
                    }
                    else
                    {
                        Progress = 0;
                    }
                });
            PlayerElement.PropertyChanged += OnPlayerElementPropertyChanged;
            Unloaded += OnPageUnloaded;
            PlayerElement.MediaFailed += PlayerElement_MediaFailed;
            PlayerElement.MediaOpened += PlayerElement_MediaOpened;
            Loaded += PlayerPage_Loaded;
        }

        /// <summary>
        /// A downloaded lesson is requested from the provider without autoplay, and its URI comes
        /// back through the playback page; otherwise the resource itself is resolved to an online
        /// URL.
        /// </summary>
        private void PlayerPage_Loaded(object sender, RoutedEventArgs e)
        {
            if (_mainPage.LocalVideoProvider.IsVideoDownloaded(userResource.cmid))
                _mainPage.LocalVideoProvider.GetVideoAsync(userResource, false);
            else
                ChangeSource(userResource, false);
        }

        /// <summary>
        /// Cancels any pending source change, stops and disposes the media element, so this page
        /// cannot play again after unloading.
        /// </summary>
        private void OnPageUnloaded(object sender, RoutedEventArgs e)
        {
            if (playerWorker.IsBusy)
                playerWorker.CancelAsync();

            PlayerElement.Stop();
            PlayerElement.MediaFailed -= PlayerElement_MediaFailed;
            PlayerElement.MediaOpened -= PlayerElement_MediaOpened;
            PlayerElement.Dispose();
        }

        public event EventHandler IsLoadingChanged;
        /// <summary>
        /// Only IsOpening changes affect the loading state.
        /// </summary>
        private void OnPlayerElementPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(MediaElement.IsOpening))
                OnIsLoadingChanged();
        }

        /// <summary>
        /// Raises IsLoadingChanged, then enables the seek buttons only while not loading;
        /// Dispatcher.Invoke lets this run from any thread.
        /// </summary>
        private void OnIsLoadingChanged()
        {
            if (IsLoadingChanged != null)
                IsLoadingChanged(this, EventArgs.Empty);
            Dispatcher.Invoke(() => ButtonMoveForward.IsEnabled = ButtonMoveBack.IsEnabled = !IsLoading);
        }
       

        public bool IsLoading
        {
            get
            {
                return PlayerElement != null && (PlayerElement.IsOpening || changingSource);
            }
        }

        #region Source

        /// <summary>
        /// A resource defaults to no autoplay, while the Uri overload defaults to autoplay.
        /// </summary>
        public void ChangeSource(UserResource newSource, bool needPlayNow = false)
        {
            ChangeSource((object)newSource, needPlayNow);
        }
        public void ChangeSource(Uri newSource, bool needPlayNow = true)
        {
            ChangeSource((object)newSource, needPlayNow);
        }

        /// <summary>
        /// The worker handlers are attached for each run and detached inside the handlers, so each
        /// run has one subscription. If a change is running, the new source and flag are only
        /// stored and the worker is cancelled; the cancelled completion then calls this method
        /// again with them.
        /// </summary>
        public void ChangeSource(object newSource, bool needPlayNow = false)
        {
            this.newSource = newSource;
            NeedPlayNow = needPlayNow;
            if (playerWorker.IsBusy || changingSource)
            {
                playerWorker.CancelAsync();
                return;
            }
            changingSource = true;
            OnIsLoadingChanged();
            playerWorker.DoWork += ChangeSource_DoWork;
            playerWorker.RunWorkerCompleted += ChangeSource_Completed;
            playerWorker.RunWorkerAsync(newSource);
        }

        /// <summary>
        /// Runs on the worker thread and detaches itself first. It stops playback, disables the
        /// play button through the dispatcher, passes the source on as the result and reports
        /// cancellation if CancelAsync arrived meanwhile.
        /// </summary>
        private void ChangeSource_DoWork(object sender, DoWorkEventArgs e)
        {
            playerWorker.DoWork -= ChangeSource_DoWork;
            if (PlayerElement.IsPlaying)
                PlayerElement.Stop();
            DisableButtons();
            e.Result = e.Argument;
            e.Cancel = playerWorker.CancellationPending;
        }

        /// <summary>
        /// Runs on the UI thread. A cancelled run clears changingSource before restarting so the
        /// restart is not treated as still busy.
        /// </summary>
        private void ChangeSource_Completed(object sender, RunWorkerCompletedEventArgs e)
        {
            try
            {
                if (e.Cancelled)
                {
                    playerWorker.RunWorkerCompleted -= ChangeSource_Completed;
                    changingSource = false;
                    ChangeSource(newSource, NeedPlayNow);
                }
                else
                {
                    playerWorker.RunWorkerCompleted -= ChangeSource_Completed;
                    if (e.Result is Uri uri)
                        SetSource(uri);
                    else if (e.Result is UserResource ur)
                    {
                        // The first video file found is played; if none match, a message is shown
                        // and no source is set.
                        for (int i = 0; i < ur.contentfiles.Count; i++)
                        {
                            if (MimeTypesVideo.Contains(ur.contentfiles[i].mimetype))
                            {
                                SetSource(new Uri(PlaybackPage.Api.GetVideoDirectUrl(ur.contentfiles[i].fileurl)));
                                return;
                            }
                        }

                        MessageBox.Show("هذا الدرس لا يحتوي على أي ملفات الفيديو");
                    }
                }
            }
            finally
            {
                changingSource = false;
                OnIsLoadingChanged();
            }
        }

        /// <summary>
        /// Polls IsBuffering once per second on a background task, then on the UI thread shows the
        /// playback page's loading control and sets the source; MediaOpened hides that control
        /// again.
        /// </summary>
        private void SetSource(Uri newUri)
        {
            Task.Run(() =>
            {
                while (PlayerElement.IsBuffering)
                { 
                    Console.WriteLine(PlayerElement.IsOpening);

                    Task.Delay(1000).Wait();
                }

                Dispatcher.InvokeAsync(() =>
                {
                    PlaybackPage.SetLoadingControlVisbility(Visibility.Visible);
                    PlayerElement.Source = newUri;
                });
            });
        }

        private void DisableButtons()
        {
            Dispatcher.Invoke(() =>
            {
                ButtonPlay.IsEnabled = false;
            });
        }

        /// <summary>
        /// Re-enables the play button and hides the loading control. Playback is stopped, then
        /// started only if NeedPlayNow, so a source opened without autoplay stays stopped.
        /// </summary>
        private void PlayerElement_MediaOpened(object sender, RoutedEventArgs e)
        {
            Dispatcher.Invoke(() =>
            {
                ButtonPlay.IsEnabled = true;
                PlaybackPage.SetLoadingControlVisbility(Visibility.Hidden);
                if (PlayerElement.IsPlaying)
                    PlayerElement.Stop();
                if (NeedPlayNow)
                    PlayerElement.Play();
            });
        }

        private void PlayerElement_MediaFailed(object sender, ExceptionRoutedEventArgs e)
        {
            MessageBox.Show("مشكلة في تحميل الفيديو : " + e.ErrorException.Message);
        }

        private Uri GetUriOfFirstSource(UserResource resource)
        {
            return new Uri(PlaybackPage.Api.GetVideoDirectUrl(resource.contentfiles[0].fileurl));
        }

        private void PositionSlider_MouseUp(object sender, MouseButtonEventArgs e)
        {
            if (!PlayerElement.IsPlaying)
                PlayerElement.Play();
        }
        #endregion

        /// <summary>
        /// Steps back 300 s, clamped at zero: 200 s becomes 0 and playback is not resumed, while
        /// 500 s becomes 200 s and plays.
        /// </summary>
        private void MoveBack()
        {
            TimeSpan MoveBackValue = PlayerElement.Position - TimeSpan.FromSeconds(300);
            PlayerElement.Position = MoveBackValue > TimeSpan.Zero ? MoveBackValue : TimeSpan.Zero;
            if (PlayerElement.Position > TimeSpan.Zero)
                PlayerElement.Play();
        }

        /// <summary>
        /// Steps forward 300 s only when the duration is known, clamped to the end; playback
        /// resumes unless the end is reached.
        /// </summary>
        private void MoveForward()
        {
            if (PlayerElement.NaturalDuration.HasTimeSpan)
            {
                TimeSpan MoveForwardValue = PlayerElement.Position + TimeSpan.FromSeconds(300);
                PlayerElement.Position = MoveForwardValue < PlayerElement.NaturalDuration ? MoveForwardValue : PlayerElement.NaturalDuration.TimeSpan;
                if (PlayerElement.Position < PlayerElement.NaturalDuration)
                    PlayerElement.Play();
            }
        }

        /// <summary>
        /// Toggles pause and play; at or past the end, playback restarts from zero.
        /// </summary>
        private void ButtonPlay_Click(object sender, MouseButtonEventArgs e)
        {
            if (PlayerElement.IsPlaying)
            {
                PlayerElement.Pause();
            }
            else
            {
                if (PlayerElement.Position >= PlayerElement.NaturalDuration)
                    PlayerElement.Position = TimeSpan.Zero;
                PlayerElement.Play();
            }
        }

        public int Progress
        {
            get { return (int)GetValue(ProgressProperty); }
            set { SetValue(ProgressProperty, value); }
        }

        /// <summary>
        /// Maps slider values 0–1000 to time: value 250 on a 600 s video seeks to 150 s.
        /// </summary>
        private void PositionSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (PlayerElement.NaturalDuration.HasTimeSpan)
                PlayerElement.Position = TimeSpan.FromSeconds(PlayerElement.NaturalDuration.TimeSpan.TotalSeconds / 1000 * e.NewValue);
        }

        /// <summary>
        /// Previous and next are delegated to the hosting playback page.
        /// </summary>
        private void ButtonPreviousVideo_Click(object sender, MouseButtonEventArgs e)
        {
            PlaybackPage.PlayPreviousVideo();
        }

        private void ButtonNextVideo_Click(object sender, MouseButtonEventArgs e)
        {
            PlaybackPage.PlayNextVideo();
        }
    }
}
