/*
 * Keeps a stack of pages and shows its top in a Frame, sliding between pages with storyboards
 * looked up from a resource owner. Going forward pushes the new page, then on the dispatcher plays
 * SlideForwardOut on the frame; when that completes, the stack top becomes the content and
 * SlideForwardIn plays once it loads. Going back pops the top inside the queued action and runs
 * the same sequence with the backward storyboards. Every transition reads the stack top only after
 * the out-animation completes, so the stack must already hold the target page by then.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using System.Windows.Threading;

namespace WpfApp
{
    public class MainAnimation
    {
        /// <summary>
        /// The bottom is the first page; the top is the page shown, or about to be shown, once the
        /// animations finish.
        /// </summary>
        private Stack<Page> pages;
        private FrameworkElement resourcesOwner;
        private DispatcherObject dispatcherOwner;
        private Frame currentPageContainer;

        public MainAnimation(FrameworkElement resourcesOwner, DispatcherObject dispatcherOwner, Frame currentPageContainer, Page firstPage)
        {
            this.resourcesOwner = resourcesOwner;
            this.dispatcherOwner = dispatcherOwner;
            this.currentPageContainer = currentPageContainer;
            pages = new Stack<Page>();
            pages.Push(firstPage);
            currentPageContainer.Content = pages.Peek();
        }

        /// <summary>
        /// Pops until Count is index + 2, then the backward step pops once more, leaving the page
        /// at the given zero-based position on top; with 4 pages and index 1, the loop pops to 3
        /// and the backward pop leaves 2.
        /// </summary>
        public void ShowPage(int index)
        {
            if (pages.Count + 1 < index) { MessageBox.Show($"Can't show page with index {index} because it does not exist"); return; }
            while (pages.Count > index + 2)
            {
                pages.Pop();
            }
            ShowPageBackward();
        }

        public void ShowNextPage(Page nextPage)
        {
            if (nextPage == null) { MessageBox.Show("Can't show next page because it does not exist"); return; }

            // The push must happen before the animation so that LoadPageForward, run after the
            // out-storyboard completes, finds this page on top.
            pages.Push(nextPage);
            ShowPageForward();

        }

        private void ShowPageForward()
        {
            // Queued with BeginInvoke, so the unload runs on the dispatcher thread after the
            // current call returns.
            dispatcherOwner.Dispatcher.BeginInvoke(new System.Action(() =>
            {
                if (currentPageContainer.Content != null)
                {
                    if (currentPageContainer.Content is Page currentPage)
                    {
                        // Detaches the forward in-animation handler so the outgoing page does not
                        // replay SlideForwardIn if it is loaded again later.
                        currentPage.Loaded -= NextPage_Loaded;
                        UnloadPageForward(currentPage);
                    }
                }

            }));

        }

        private void UnloadPageForward(Page page)
        {

            // Cloned so the Completed handler goes on a fresh copy instead of the shared resource,
            // which would otherwise keep the handlers from every earlier transition.
            Storyboard sb = (resourcesOwner.FindResource("SlideForwardOut") as Storyboard).Clone();
            sb.Completed += StoryboardForward_Completed;
            sb.Begin(currentPageContainer);
        }

        private void StoryboardForward_Completed(object sender, System.EventArgs e)
        {
            LoadPageForward();
        }

        private void LoadPageForward()
        {
            // The handler is attached before Content is set so that the Loaded event raised when
            // the frame takes the page starts SlideForwardIn.
            pages.Peek().Loaded += new RoutedEventHandler(NextPage_Loaded);
            currentPageContainer.Content = pages.Peek();
        }

        private void NextPage_Loaded(object sender, RoutedEventArgs e)
        {
            Storyboard sb = (resourcesOwner.FindResource("SlideForwardIn") as Storyboard);
            sb.Begin(currentPageContainer);

        }

        public void ShowPreviousPage()
        {
            // The first page is never popped, so going back from it does nothing.
            if (pages.Count == 1) { return; }
            ShowPageBackward();

        }

        private void ShowPageBackward()
        {
            dispatcherOwner.Dispatcher.BeginInvoke(new System.Action(() =>
            {
                if (currentPageContainer.Content != null)
                {
                    // The pop happens inside the queued action, so when the out-animation
                    // completes, the previous page is on top for LoadPageBackward.
                    var page = pages.Pop();
                    if (page != null)
                    {
                        page.Loaded -= NextPage_Loaded;
                        UnloadPageBackward(page);
                    }
                }

            }));

        }

        private void UnloadPageBackward(Page page)
        {

            Storyboard sb = (resourcesOwner.FindResource("SlideBackwardOut") as Storyboard).Clone();
            sb.Completed += StoryboardBackward_Completed;
            sb.Begin(currentPageContainer);
        }

        private void LoadPageBackward()
        {
            // As in the forward path, the handler is attached before the page enters the frame so
            // that its Loaded event triggers SlideBackwardIn.
            pages.Peek().Loaded += new RoutedEventHandler(PreviousPage_Loaded);
            currentPageContainer.Content = pages.Peek();
        }

        private void PreviousPage_Loaded(object sender, RoutedEventArgs e)
        {
            Storyboard sb = (resourcesOwner.FindResource("SlideBackwardIn") as Storyboard);
            sb.Begin(currentPageContainer);
        }

        private void StoryboardBackward_Completed(object sender, System.EventArgs e)
        {
            LoadPageBackward();
        }
    }

}
