// Stand-in for FFME's Unosquare.FFME.MediaElement (the FFME.Windows package is not served here):
// the members PlayerPage uses, playing through WPF's own System.Windows.Controls.MediaElement.
// IsPlaying, IsOpening and IsBuffering are plain fields and Play, Pause and Stop pass to the UI thread,
// since PlayerPage reads and calls them from background threads, as FFME allows.
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

namespace Unosquare.FFME
{
    public class MediaElement : UserControl, INotifyPropertyChanged, IDisposable
    {
        public static readonly DependencyProperty PositionProperty = DependencyProperty.Register(nameof(Position), typeof(TimeSpan), typeof(MediaElement),
            new PropertyMetadata(TimeSpan.Zero, OnPositionChanged));

        private readonly System.Windows.Controls.MediaElement player = new System.Windows.Controls.MediaElement
        {
            LoadedBehavior = MediaState.Manual,
            UnloadedBehavior = MediaState.Manual
        };
        private readonly DispatcherTimer timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(250) };
        private volatile bool isPlaying, isOpening, isBuffering;
        private bool updatingPosition;
        private Uri source;
        private Duration naturalDuration = Duration.Automatic;

        public event PropertyChangedEventHandler PropertyChanged;
        public event RoutedEventHandler MediaOpened;
        public event EventHandler<ExceptionRoutedEventArgs> MediaFailed;

        public MediaElement()
        {
            Content = player;
            timer.Tick += (s, e) => SyncPosition();
            player.MediaOpened += (s, e) =>
            {
                NaturalDuration = player.NaturalDuration;
                IsOpening = false;
                MediaOpened?.Invoke(this, e);
            };
            player.MediaFailed += (s, e) =>
            {
                isPlaying = false;
                IsOpening = false;
                MediaFailed?.Invoke(this, e);
            };
            player.MediaEnded += (s, e) => Stop();
            player.BufferingStarted += (s, e) => isBuffering = true;
            player.BufferingEnded += (s, e) => isBuffering = false;
        }

        public Uri Source
        {
            get { return source; }
            set
            {
                source = value;
                isPlaying = false;
                timer.Stop();
                IsOpening = value != null;
                player.Source = value;
                if (value != null)
                {
                    player.Pause();
                }
            }
        }

        public TimeSpan Position
        {
            get { return (TimeSpan)GetValue(PositionProperty); }
            set { SetValue(PositionProperty, value); }
        }

        public Duration NaturalDuration
        {
            get { return naturalDuration; }
            private set { naturalDuration = value; OnPropertyChanged(nameof(NaturalDuration)); }
        }

        public bool IsPlaying
        {
            get { return isPlaying; }
        }

        public bool IsOpening
        {
            get { return isOpening; }
            private set { isOpening = value; OnPropertyChanged(nameof(IsOpening)); }
        }

        public bool IsBuffering
        {
            get { return isBuffering; }
        }

        /// <summary>
        /// Play, Pause and Stop here return nothing and block until the UI thread has run them,
        /// unlike FFME, where they return a Task&lt;bool&gt; that completes asynchronously.
        /// </summary>
        public void Play()
        {
            Dispatcher.Invoke(() =>
            {
                player.Play();
                isPlaying = true;
                timer.Start();
            });
        }

        public void Pause()
        {
            Dispatcher.Invoke(() =>
            {
                player.Pause();
                isPlaying = false;
                timer.Stop();
                SyncPosition();
            });
        }

        public void Stop()
        {
            Dispatcher.Invoke(() =>
            {
                player.Stop();
                isPlaying = false;
                timer.Stop();
                SyncPosition();
            });
        }

        public void Dispose()
        {
            Dispatcher.Invoke(() =>
            {
                timer.Stop();
                player.Close();
            });
        }

        private void SyncPosition()
        {
            updatingPosition = true;
            Position = player.Position;
            updatingPosition = false;
        }

        private static void OnPositionChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var element = (MediaElement)d;
            if (!element.updatingPosition)
            {
                element.player.Position = (TimeSpan)e.NewValue;
            }
        }

        private void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
