/*
 * Downloads lesson videos, stores them encrypted and hands out decrypted copies for playback. Its
 * Async methods run on BackgroundWorker threads and report results only through events. A download
 * writes <course>-<cmid>.v, AES-encrypted with a key derived from the token, and then a JSON
 * <course>-<cmid>.info, both into commonAppData. IsVideoDownloaded looks in LessonInfoList before
 * checking for the .v file, so a lesson on disk counts only after LoadLocalVideosList or a
 * download in this session has put it in the list. Only one download may run at a time;
 * UserResourceVideoDownloadingNow tracks it.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using TorraRel.ApiResponses;

namespace TorraRel.VideoDownloader
{
    public class LocalVideoProvider
    {
        private static readonly HttpClient httpClient = new HttpClient();
        /// <summary>
        /// Contains compares exactly, so a mimetype that differs only in letter case does not count
        /// as a video.
        /// </summary>
        private static readonly string[] MimeTypesVideo = new string[] { "video/mp4", "video/x-flv", "application/x-mpegURL", "video/MP2T", "video/3gpp", "video/x-msvideo", "video/x-ms-wmv" };

        private readonly string token;
        private readonly int userId;
        private readonly string commonAppData;
        /// <summary>
        /// A .v file can be decrypted only by a provider built with the same token.
        /// </summary>
        private readonly DataEncryptor encryptor;

        public event Action<List<LessonInfo>> LocalVideosListLoaded;
        public event Action<double, UserResource, double> DownloadProgressChanged;
        public event Action<UserResource> DownloadCompleted;
        public event Action<Exception, UserResource> DownloadFailed;
        public event Action<Uri, bool> GetVideoUriCompleted;
        public event Action<UserResource, Exception> GetVideoUriFailed;
        public event Action<UserResource> DeleteCompleted;
        public event Action<Exception, UserResource> DeleteFailed;

        public LocalVideoProvider(string token, int userId, string commonAppData)
        {
            this.token = token;
            this.userId = userId;
            this.commonAppData = commonAppData;
            encryptor = new DataEncryptor(token);
            // Decrypted copies go here; this class never creates the folder, so it must exist
            // before GetVideoAsync.
            PlainVideoPath = Path.Combine(commonAppData, "temp");
        }

        public string PlainVideoPath { get; }

        public List<LessonInfo> LessonInfoList { get; } = new List<LessonInfo>();

        public UserResource UserResourceVideoDownloadingNow { get; set; }

        public bool IsVideoDownloadingNow
        {
            get { return UserResourceVideoDownloadingNow != null; }
        }

        private string GetFilePath(int courseId, int cmid, string extension)
        {
            // Course 10, cmid 101 and ".v" give commonAppData\10-101.v.
            return Path.Combine(commonAppData, courseId + "-" + cmid + extension);
        }

        public void LoadLocalVideosList()
        {
            // Clearing first keeps repeated calls from duplicating entries; the list holds lessons
            // of every user on this machine.
            LessonInfoList.Clear();
            foreach (var infoPath in Directory.GetFiles(commonAppData, "*.info"))
            {
                LessonInfoList.Add(Helpers.ByteArrayToObject<LessonInfo>(File.ReadAllBytes(infoPath)));
            }
            LocalVideosListLoaded?.Invoke(LessonInfoList);
        }

        public bool IsVideoDownloaded(int cmid)
        {
            // Only entries of the current user count, and the .v path is built from that entry's
            // course.
            var lesson = LessonInfoList.Find(l => l.Id == cmid && l.UserId == userId);
            return lesson != null && File.Exists(GetFilePath(lesson.IdCourse, lesson.Id, ".v"));
        }

        public void DownloadVideoAsync(UserResource userResource, int position)
        {
            // While a download runs, another request fails at once through DownloadFailed and the
            // running download carries on.
            if (IsVideoDownloadingNow)
            {
                DownloadFailed?.Invoke(new InvalidOperationException("يتم الآن تحميل درس آخر، يرجى الانتظار حتى يكتمل تحميله"), userResource);
                return;
            }
            UserResourceVideoDownloadingNow = userResource;

            var worker = new BackgroundWorker { WorkerReportsProgress = true };
            worker.DoWork += (sender, e) => e.Result = Download(userResource, position, worker);
            worker.ProgressChanged += (sender, e) =>
            {
                // UserState holds {percent, seconds left}; the int passed to ReportProgress is not
                // read here.
                var progress = (double[])e.UserState;
                DownloadProgressChanged?.Invoke(progress[0], UserResourceVideoDownloadingNow, progress[1]);
            };
            worker.RunWorkerCompleted += (sender, e) =>
            {
                var resource = UserResourceVideoDownloadingNow;
                // Cleared before the events fire, so their handlers may start the next download.
                UserResourceVideoDownloadingNow = null;
                if (e.Error != null)
                {
                    DownloadFailed?.Invoke(e.Error, resource);
                    return;
                }
                // The .info file was already written by Download; this adds the same record to the
                // in-memory list.
                LessonInfoList.Add((LessonInfo)e.Result);
                DownloadCompleted?.Invoke(resource);
            };
            worker.RunWorkerAsync();
        }

        private LessonInfo Download(UserResource userResource, int position, BackgroundWorker worker)
        {
            // A null contentfiles list is treated like one with no video.
            var file = userResource.contentfiles?.FirstOrDefault(f => MimeTypesVideo.Contains(f.mimetype));
            if (file == null)
            {
                throw new InvalidOperationException("هذا الدرس لا يحتوي على أي ملفات الفيديو");
            }

            byte[] data;
            // This blocks the worker thread; ResponseHeadersRead lets the body be read in chunks,
            // so progress is reported while it arrives.
            using (var response = httpClient.GetAsync(file.fileurl + "?token=" + token, HttpCompletionOption.ResponseHeadersRead).GetAwaiter().GetResult())
            {
                response.EnsureSuccessStatusCode();
                // With no Content-Length header, length is 0, so the percent stays 0 and the time
                // left is -1 throughout.
                var length = response.Content.Headers.ContentLength ?? 0;
                using (var input = response.Content.ReadAsStreamAsync().GetAwaiter().GetResult())
                using (var output = new MemoryStream())
                {
                    var buffer = new byte[8192];
                    var watch = Stopwatch.StartNew();
                    int read;
                    while ((read = input.Read(buffer, 0, buffer.Length)) > 0)
                    {
                        output.Write(buffer, 0, read);
                        var percent = length > 0 ? Math.Floor(output.Length * 100.0 / length) : 0;
                        // Extrapolates the average rate so far: after 10 s with 2 MB of 8 MB read,
                        // 10 / 2 × 6 = 30 s are left.
                        var timeLeft = length > 0 ? watch.Elapsed.TotalSeconds / output.Length * (length - output.Length) : -1;
                        worker.ReportProgress((int)percent, new double[] { percent, timeLeft });
                    }
                    data = output.ToArray();
                }
            }

            // The .v file is written before the .info file, so a failure between them leaves a
            // video that LoadLocalVideosList does not list.
            File.WriteAllBytes(GetFilePath(userResource.course, userResource.cmid, ".v"), encryptor.Encrypt(data));
            var lessonInfo = new LessonInfo
            {
                Id = userResource.cmid,
                IdCourse = userResource.course,
                Order = position,
                Title = userResource.name,
                UserId = userId
            };
            File.WriteAllBytes(GetFilePath(userResource.course, userResource.cmid, ".info"), Helpers.ObjectToByteArray(lessonInfo));
            return lessonInfo;
        }

        public void GetVideoAsync(UserResource userResource, bool playNow)
        {
            var worker = new BackgroundWorker();
            worker.DoWork += (sender, e) =>
            {
                var data = encryptor.Decrypt(File.ReadAllBytes(GetFilePath(userResource.course, userResource.cmid, ".v")));
                // The plain copy always gets .mp4, whatever the source mimetype was, and an
                // existing copy is reused as it is.
                var plainPath = Path.Combine(PlainVideoPath, userResource.course + "-" + userResource.cmid + ".mp4");
                if (!File.Exists(plainPath))
                {
                    File.WriteAllBytes(plainPath, data);
                }
                e.Result = new Uri(plainPath);
            };
            worker.RunWorkerCompleted += (sender, e) =>
            {
                if (e.Error != null)
                {
                    GetVideoUriFailed?.Invoke(userResource, e.Error);
                    return;
                }
                // The Uri points to the plain file; playNow is only passed through to the handler.
                GetVideoUriCompleted?.Invoke((Uri)e.Result, playNow);
            };
            worker.RunWorkerAsync();
        }

        public void DeleteVideoAsync(UserResource userResource)
        {
            var worker = new BackgroundWorker();
            worker.DoWork += (sender, e) =>
            {
                // File.Delete raises no error when the file is already missing, so a lesson that
                // has only one of its two files is still deleted.
                File.Delete(GetFilePath(userResource.course, userResource.cmid, ".v"));
                File.Delete(GetFilePath(userResource.course, userResource.cmid, ".info"));
            };
            worker.RunWorkerCompleted += (sender, e) =>
            {
                if (e.Error != null)
                {
                    DeleteFailed?.Invoke(e.Error, userResource);
                    return;
                }
                // Removes entries by cmid and course for every user, while IsVideoDownloaded
                // matches by user.
                LessonInfoList.RemoveAll(l => l.Id == userResource.cmid && l.IdCourse == userResource.course);
                DeleteCompleted?.Invoke(userResource);
            };
            worker.RunWorkerAsync();
        }
    }
}
