using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Threading.Tasks;
using TorraRel;
using Xunit;
using static eWathiq.Tests.PortalFixture;

namespace eWathiq.Tests
{
    // Not in parallel with other tests: one test points LEARNING_PORTAL_URL elsewhere for a moment.
    [CollectionDefinition(nameof(BrisaNorTests), DisableParallelization = true)]
    public class BrisaNorCollection
    {
    }

    [Collection(nameof(BrisaNorTests))]
    public class BrisaNorTests
    {
        public BrisaNorTests()
        {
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
            Assert.Null(api.Token);
        }

        [Fact]
        public void GetToken_ThirdDevice_IsInvalidDevice()
        {
            Assert.Equal(LoginState.InvalidDevice, new BrisaNor.BrisaNor().GetToken("teacher", "Teacher#2026"));
        }

        [Fact]
        public void GetToken_PortalUnreachable_Throws()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var closedPort = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            Environment.SetEnvironmentVariable("LEARNING_PORTAL_URL", $"http://127.0.0.1:{closedPort}");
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

            Assert.Equal(new[] { 10, 11 }, courses.Select(c => c.id));
            Assert.Equal("مقدمة في البرمجة", courses[0].fullname);
            Assert.All(courses, c =>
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
            Assert.Equal(PortalFile("lessons/101.mp4").Length, file.filesize);
        }

        [Fact]
        public async Task GetVideoDirectUrl_StreamsTheLessonFile()
        {
            var api = LoggedInApi();
            var file = api.GetUserResources(10).resources[0].contentfiles[0];

            using (var http = new HttpClient())
            {
                Assert.Equal(PortalFile("lessons/101.mp4"), await http.GetByteArrayAsync(api.GetVideoDirectUrl(file.fileurl)));
            }
        }
    }
}
