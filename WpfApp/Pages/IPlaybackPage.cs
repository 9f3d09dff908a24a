/*
 * Declares what a playback page offers its collaborators: the API, the course resource list, the
 * hosting MainPage, a loading-indicator toggle, and next or previous video playback.
 */
using System.Collections.ObjectModel;
using System.Windows;
namespace ElmeNix.Pages
{
    public interface IPlaybackPage
    {
        TorraRel.IApi Api { get; }
        ObservableCollection<TorraRel.ApiResponses.IUserResource> CourseResources { get; set; }
        WpfApp.MainPage MainPage { get; }
        void SetLoadingControlVisbility(Visibility visibility);
        void PlayNextVideo();
        void PlayPreviousVideo();
    }
}
