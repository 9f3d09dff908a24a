/*
 * One lesson as the portal describes it, plus download state for the UI. IsDownloaded,
 * IsDownloading and DownloadingProgress raise PropertyChanged on every set so bound views refresh,
 * while CanPlay and TimeLeft are plain properties that notify nobody.
 */
using System.Collections.Generic;
using System.ComponentModel;

namespace TorraRel.ApiResponses
{
    public class UserResource : IUserResource, INotifyPropertyChanged
    {
        private bool isDownloaded;
        private bool isDownloading;
        private double downloadingProgress;

        public event PropertyChangedEventHandler PropertyChanged;

        public int cmid { get; set; }

        public int course { get; set; }

        public string name { get; set; }

        /// <summary>
        /// May hold several files; LocalVideoProvider uses the first one whose mimetype is in its
        /// video list.
        /// </summary>
        public List<UserResourceContentFile> contentfiles { get; set; }

        public bool CanPlay { get; set; }

        public double TimeLeft { get; set; }

        public bool IsDownloaded
        {
            get { return isDownloaded; }
            set { isDownloaded = value; OnPropertyChanged(nameof(IsDownloaded)); }
        }

        public bool IsDownloading
        {
            get { return isDownloading; }
            set { isDownloading = value; OnPropertyChanged(nameof(IsDownloading)); }
        }

        public double DownloadingProgress
        {
            get { return downloadingProgress; }
            set { downloadingProgress = value; OnPropertyChanged(nameof(DownloadingProgress)); }
        }

        /// <summary>
        /// Fires only when a handler is attached, and a set that leaves the value unchanged still
        /// notifies.
        /// </summary>
        private void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
