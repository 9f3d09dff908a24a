/*
 * Drives `LocalVideoProvider` against the running portal: downloading a lesson, opening a
 * downloaded one, reloading the list in a new provider, deleting, and several failure paths. The
 * provider reports results only through events, so each test attaches handlers that complete a
 * `TaskCompletionSource` and waits on it with the shared `Timeout`. Each test gets a fresh
 * logged-in api, a fresh temporary folder, and the lessons of course 10 fetched from the portal.
 * `Dispose` removes the folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using TorraRel;
using TorraRel.ApiResponses;
using TorraRel.VideoDownloader;
using Xunit;
using static eWathiq.Tests.PortalFixture;

namespace eWathiq.Tests
{
    /// <summary>
    /// xUnit builds a new instance for each test, so the fields below are created per test and
    /// `Dispose` cleans up that test's folder.
    /// </summary>
    public class LocalVideoProviderTests : IDisposable
    {
        private readonly BrisaNor.BrisaNor api = LoggedInApi();
        private readonly string folder = NewFolder();
        private readonly LocalVideoProvider provider;
        private readonly List<UserResource> lessons;

        public LocalVideoProviderTests()
        {
            provider = new LocalVideoProvider(api.Token, api.UserId, folder);
            // The provider decrypts videos into `PlainVideoPath`, so the directory has to exist
            // before `GetVideoAsync` is used.
            Directory.CreateDirectory(provider.PlainVideoPath); // as LoginPage prepares it
            lessons = api.GetUserResources(10).resources;
        }

        public void Dispose()
        {
            // Deletes recursively, because the folder holds the encrypted lesson files as well as
            // the plain-video directory.
            Directory.Delete(folder, true);
        }

        private static async Task DownloadAsync(LocalVideoProvider videoProvider, UserResource lesson, int position)
        {
            // `RunContinuationsAsynchronously` keeps the awaiting test code from running inline on
            // the thread that raises the provider's event.
            var done = new TaskCompletionSource<UserResource>(TaskCreationOptions.RunContinuationsAsynchronously);
            videoProvider.DownloadCompleted += r => done.TrySetResult(r);
            // Failures are filtered to this lesson, so a refusal raised for another lesson, as in
            // the concurrent-download test, does not fail this wait. Completions are not filtered,
            // and `Assert.Same` below checks which lesson finished.
            videoProvider.DownloadFailed += (ex, r) => { if (r == lesson) done.TrySetException(ex); };
            videoProvider.DownloadVideoAsync(lesson, position);
            Assert.Same(lesson, await done.Task.WaitAsync(Timeout));
        }

        [Fact]
        public async Task DownloadVideo_ReportsProgressAndStoresTheLessonEncrypted()
        {
            // `lessons[1]` is the lesson with cmid 102, and it is stored as `<course>-<cmid>`,
            // here `10-102`.
            var lesson = lessons[1];
            var fullProgress = new TaskCompletionSource<double>(TaskCreationOptions.RunContinuationsAsynchronously);
            provider.DownloadProgressChanged += (percent, resource, timeLeft) =>
            {
                if (percent == 100) fullProgress.TrySetResult(timeLeft);
            };

            await DownloadAsync(provider, lesson, 1);

            // Once progress reaches 100, the reported time left must be exactly 0.
            Assert.Equal(0, await fullProgress.Task.WaitAsync(Timeout));
            Assert.False(provider.IsVideoDownloadingNow);
            Assert.True(provider.IsVideoDownloaded(lesson.cmid));
            var stored = File.ReadAllBytes(Path.Combine(folder, "10-102.v"));
            var plain = PortalFile("lessons/102.mp4");
            // The stored bytes must differ from the portal's file yet decrypt to it with the token
            // as the key, so lessons sit on disk encrypted.
            Assert.NotEqual(plain, stored);
            Assert.Equal(plain, new DataEncryptor(api.Token).Decrypt(stored));
            Assert.True(File.Exists(Path.Combine(folder, "10-102.info")));
        }

        [Fact]
        public async Task GetVideo_OfDownloadedLesson_DecryptsIntoPlainVideoPath()
        {
            await DownloadAsync(provider, lessons[0], 0);
            var opened = new TaskCompletionSource<(Uri, bool)>(TaskCreationOptions.RunContinuationsAsynchronously);
            provider.GetVideoUriCompleted += (uri, playNow) => opened.TrySetResult((uri, playNow));
            provider.GetVideoUriFailed += (r, ex) => opened.TrySetException(ex);

            provider.GetVideoAsync(lessons[0], true);

            var (videoUri, play) = await opened.Task.WaitAsync(Timeout);
            Assert.True(play);
            // The decrypted copy is written into `PlainVideoPath`, and the returned URI points at
            // that copy.
            Assert.Equal(provider.PlainVideoPath, Path.GetDirectoryName(videoUri.LocalPath));
            Assert.Equal(PortalFile("lessons/101.mp4"), File.ReadAllBytes(videoUri.LocalPath));
        }

        [Fact]
        public async Task LoadLocalVideosList_OfNewProvider_FindsDownloadedLesson()
        {
            await DownloadAsync(provider, lessons[1], 1);
            var reloaded = new LocalVideoProvider(api.Token, api.UserId, folder);
            List<LessonInfo> loaded = null;
            // `Assert.Single` runs right after the call without awaiting, so `LoadLocalVideosList`
            // has to raise this event before it returns.
            reloaded.LocalVideosListLoaded += list => loaded = list;

            reloaded.LoadLocalVideosList();

            var info = Assert.Single(loaded);
            Assert.Equal((102, 10, 1, "الدرس الثاني", 2), (info.Id, info.IdCourse, info.Order, info.Title, info.UserId));
            Assert.True(reloaded.IsVideoDownloaded(102));
            // The same folder opened for user 99 does not see lesson 102, so downloads are tied to
            // the user id as well as the lesson.
            Assert.False(new LocalVideoProvider(api.Token, 99, folder).IsVideoDownloaded(102));
        }

        [Fact]
        public async Task DeleteVideo_RemovesFilesAndListEntry()
        {
            await DownloadAsync(provider, lessons[0], 0);
            var deleted = new TaskCompletionSource<UserResource>(TaskCreationOptions.RunContinuationsAsynchronously);
            provider.DeleteCompleted += r => deleted.TrySetResult(r);
            provider.DeleteFailed += (ex, r) => deleted.TrySetException(ex);

            provider.DeleteVideoAsync(lessons[0]);

            Assert.Same(lessons[0], await deleted.Task.WaitAsync(Timeout));
            Assert.Empty(provider.LessonInfoList);
            Assert.False(provider.IsVideoDownloaded(101));
            // `GetFiles` lists only files, so the `PlainVideoPath` directory created in the
            // constructor does not stop the folder from counting as empty.
            Assert.Empty(Directory.GetFiles(folder));
        }

        [Fact]
        public async Task DownloadVideo_RefusedByPortal_RaisesDownloadFailed()
        {
            // An invalid token makes the portal refuse the download, and the error message is
            // expected to carry the 403 status.
            var refused = new LocalVideoProvider("not-a-token", api.UserId, folder);
            var failed = new TaskCompletionSource<Exception>(TaskCreationOptions.RunContinuationsAsynchronously);
            refused.DownloadFailed += (ex, r) => failed.TrySetResult(ex);
            // A completion sets null and ends the wait at once, rather than letting the test run
            // into the timeout.
            refused.DownloadCompleted += r => failed.TrySetResult(null);

            refused.DownloadVideoAsync(lessons[0], 0);

            Assert.Contains("403", (await failed.Task.WaitAsync(Timeout)).Message);
            Assert.False(refused.IsVideoDownloadingNow);
            // A refused download must leave neither a partial nor an encrypted file behind.
            Assert.Empty(Directory.GetFiles(folder));
        }

        [Fact]
        public async Task DownloadVideo_OfLessonWithoutVideo_RaisesDownloadFailed()
        {
            // This lesson's only content file is a PDF, so the provider finds no video to
            // download.
            var pdfLesson = new UserResource { cmid = 5, course = 10, contentfiles = new List<UserResourceContentFile> { new UserResourceContentFile { mimetype = "application/pdf" } } };
            var failed = new TaskCompletionSource<Exception>(TaskCreationOptions.RunContinuationsAsynchronously);
            provider.DownloadFailed += (ex, r) => failed.TrySetResult(ex);
            provider.DownloadCompleted += r => failed.TrySetResult(null);

            provider.DownloadVideoAsync(pdfLesson, 0);

            Assert.Equal("هذا الدرس لا يحتوي على أي ملفات الفيديو", (await failed.Task.WaitAsync(Timeout)).Message);
        }

        [Fact]
        public async Task DownloadVideo_WhileAnotherRuns_RaisesDownloadFailed()
        {
            Exception refusal = null;
            provider.DownloadFailed += (ex, r) => { if (r == lessons[1]) refusal = ex; };
            var first = DownloadAsync(provider, lessons[0], 0);

            // Called while the first download is still running and without awaiting, so the
            // refusal has to be raised synchronously within this call for the next assert to see
            // it.
            provider.DownloadVideoAsync(lessons[1], 1);

            Assert.NotNull(refusal);
            Assert.Same(lessons[0], provider.UserResourceVideoDownloadingNow);
            await first;
            // The refused second lesson must still be absent after the first download finishes.
            Assert.False(provider.IsVideoDownloaded(102));
        }

        [Fact]
        public async Task GetVideo_OfLessonNotDownloaded_RaisesGetVideoUriFailed()
        {
            var failed = new TaskCompletionSource<UserResource>(TaskCreationOptions.RunContinuationsAsynchronously);
            provider.GetVideoUriFailed += (r, ex) => failed.TrySetResult(r);
            provider.GetVideoUriCompleted += (uri, playNow) => failed.TrySetResult(null);

            provider.GetVideoAsync(lessons[0], true);

            // The failure event carries the lesson that was asked for, since it was never
            // downloaded in this test's fresh folder.
            Assert.Same(lessons[0], await failed.Task.WaitAsync(Timeout));
        }
    }
}
