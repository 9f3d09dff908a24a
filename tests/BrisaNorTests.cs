/*
 * xUnit tests that drive the BrisaNor client against the portal at Url. They cover login results,
 * the shape of the login request, site info, courses, lessons and file download. Url, Username,
 * Password, FreePort, PortalFile and LoggedInApi come from PortalFixture through the static using.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using TorraRel;
using Xunit;
using static eWathiq.Tests.PortalFixture;

namespace eWathiq.Tests
{
    // Not in parallel with other tests: two tests point LEARNING_PORTAL_URL elsewhere for a moment.
    [CollectionDefinition(nameof(BrisaNorTests), DisableParallelization = true)]
    public class BrisaNorCollection
    {
    }

    [Collection(nameof(BrisaNorTests))]
    public class BrisaNorTests
    {
        public BrisaNorTests()
        {
            // Reads Url only for its side effect, so its getter and any static setup of
            // PortalFixture run before each test body.
            _ = Url;
        }

        [Fact]
        public void GetToken_RightPassword_LogsInWithToken()
        {
            var api = new BrisaNor.BrisaNor();

            Assert.Equal(LoginState.OK, api.GetToken(Username, Password));
            Assert.False(string.IsNullOrEmpty(api.Token));
        }

        [Fact]
        public void GetToken_WrongPassword_IsInvalidLoginPassword()
        {
            var api = new BrisaNor.BrisaNor();

            Assert.Equal(LoginState.InvalidLoginPassword, api.GetToken(Username, "wrong"));
            // A failed login must leave Token null, not empty.
            Assert.Null(api.Token);
        }

        [Fact]
        public void GetToken_ThirdDevice_IsInvalidDevice()
        {
            // The portal refuses a device that is new to an account already holding two, so this
            // expects this account's two device slots to be taken.
            Assert.Equal(LoginState.InvalidDevice, new BrisaNor.BrisaNor().GetToken("teacher", "Teacher#2026"));
        }

        [Fact]
        public void GetToken_PortalUnreachable_Throws()
        {
            // Nothing is expected to listen on this port, so GetToken must throw rather than
            // return a LoginState; the finally block restores Url for later tests.
            Environment.SetEnvironmentVariable("LEARNING_PORTAL_URL", $"http://127.0.0.1:{FreePort()}");
            try
            {
                Assert.ThrowsAny<Exception>(() => new BrisaNor.BrisaNor().GetToken(Username, Password));
            }
            finally
            {
                Environment.SetEnvironmentVariable("LEARNING_PORTAL_URL", Url);
            }
        }

        [Fact]
        public async Task GetToken_SendsThePasswordInThePostBodyNotInTheUrl()
        {
            var portalUrl = $"http://127.0.0.1:{FreePort()}";
            using (var listener = new HttpListener())
            {
                listener.Prefixes.Add(portalUrl + "/");
                listener.Start();
                // Answers only the first request, with a minimal token reply, and records its
                // method, raw URL and body, so GetToken is expected to send a single request.
                var seen = listener.GetContextAsync().ContinueWith(call =>
                {
                    var context = call.Result;
                    var request = (context.Request.HttpMethod, context.Request.RawUrl, new StreamReader(context.Request.InputStream).ReadToEnd());
                    var answer = Encoding.UTF8.GetBytes("{\"token\":\"t\"}");
                    context.Response.ContentType = "application/json";
                    context.Response.OutputStream.Write(answer, 0, answer.Length);
                    context.Response.Close();
                    return request;
                });
                Environment.SetEnvironmentVariable("LEARNING_PORTAL_URL", portalUrl);
                try
                {
                    Assert.Equal(LoginState.OK, new BrisaNor.BrisaNor().GetToken(Username, Password));
                }
                finally
                {
                    Environment.SetEnvironmentVariable("LEARNING_PORTAL_URL", Url);
                }

                // Awaited only after GetToken has returned, so the tuple holds the request the
                // client actually sent.
                var (method, url, body) = await seen;
                Assert.Equal("POST", method);
                Assert.DoesNotContain("password", url);
                Assert.Contains("password=" + Uri.EscapeDataString(Password), body);
            }
        }

        [Fact]
        public void GetUserId_ReturnsSiteInfoOfTheUser()
        {
            var api = new BrisaNor.BrisaNor();
            api.GetToken(Username, Password);

            var info = api.GetUserId();

            Assert.Equal(2, info.userid);
            Assert.Equal("طالب المنصة", info.fullname);
            Assert.Equal(2, api.UserId);
            Assert.Equal(info.fullname, api.UserFullName);
            Assert.EndsWith("users/student.png", api.UserAvatarUrl);
        }

        [Fact]
        public void GetUserCourses_ReturnsCoursesWithImageUrlCarryingToken()
        {
            var api = LoggedInApi();

            var courses = api.GetUserCourses();

            // Course 12 has no image, so the portal leaves it out of the overview-file answer and
            // its courseImage stays null; the other two carry the portal file URL with the token
            // appended by the client.
            Assert.Equal(new[] { 10, 11, 12 }, courses.Select(c => c.id));
            Assert.Equal("مقدمة في البرمجة", courses[0].fullname);
            Assert.Null(courses[2].courseImage);
            Assert.All(courses.Take(2), c =>
            {
                Assert.StartsWith(Url + "/", c.courseImage);
                Assert.EndsWith($"/{c.id}.png?token={api.Token}", c.courseImage);
            });
        }

        [Fact]
        public void GetUserResources_ReturnsLessonsWithFiles()
        {
            var api = LoggedInApi();

            var resources = api.GetUserResources(10).resources;

            Assert.Equal(new[] { 101, 102 }, resources.Select(r => r.cmid));
            Assert.All(resources, r => Assert.Equal(10, r.course));
            Assert.Equal("الدرس الأول", resources[0].name);
            var file = Assert.Single(resources[0].contentfiles);
            Assert.Equal("video/mp4", file.mimetype);
            // The portal reports FileInfo.Length, so filesize must equal the file's byte count.
            Assert.Equal(PortalFile("lessons/101.mp4").Length, file.filesize);
        }

        [Fact]
        public async Task GetVideoDirectUrl_StreamsTheLessonFile()
        {
            var api = LoggedInApi();
            var file = api.GetUserResources(10).resources[0].contentfiles[0];

            using (var http = new HttpClient())
            {
                // The portal returns the bytes only if the URL carries a token it accepts, and
                // answers 403 otherwise.
                Assert.Equal(PortalFile("lessons/101.mp4"), await http.GetByteArrayAsync(api.GetVideoDirectUrl(file.fileurl)));
            }
        }
    }
}
