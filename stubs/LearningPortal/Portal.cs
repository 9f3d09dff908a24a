// Stand-in for the learning portal (a Moodle site with the local_ws plug-in), which can't be had here.
// It answers the web-service calls BrisaNor makes: token.php, server.php and the file URLs it hands out.
// Users, courses and files come from portal.json and files/ beside it; every answer is computed from them.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using System.Web;

namespace LearningPortal
{
    public class Portal : IDisposable
    {
        private const string FilesPath = "/wathiq/webservice/pluginfile.php/";
        private readonly HttpListener listener = new HttpListener();
        private readonly PortalData data;
        private readonly string filesDirectory;

        public Portal(string dataDirectory)
        {
            var options = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };
            data = JsonSerializer.Deserialize<PortalData>(File.ReadAllText(Path.Combine(dataDirectory, "portal.json")), options);
            filesDirectory = Path.Combine(dataDirectory, "files");
        }

        public void Start(string prefix)
        {
            listener.Prefixes.Add(prefix);
            listener.Start();
            Task.Run(async () =>
            {
                while (listener.IsListening)
                {
                    var context = await listener.GetContextAsync();
                    _ = Task.Run(() => Handle(context));
                }
            });
        }

        public void Dispose()
        {
            listener.Close();
        }

        public static string TokenOf(User user)
        {
            return Convert.ToHexString(MD5.HashData(Encoding.UTF8.GetBytes(user.Id + ":" + user.Username + ":" + user.Password))).ToLowerInvariant();
        }

        private void Handle(HttpListenerContext context)
        {
            // Like Moodle, a call's parameters come from the query or from a POST form body alike.
            var query = new NameValueCollection(context.Request.QueryString);
            if (context.Request.HasEntityBody)
                query.Add(HttpUtility.ParseQueryString(new StreamReader(context.Request.InputStream).ReadToEnd()));
            var path = context.Request.Url.AbsolutePath;
            var baseUrl = context.Request.Url.GetLeftPart(UriPartial.Authority);
            try
            {
                if (path == "/wathiq/local/ws/token.php")
                    WriteJson(context, Token(query["username"], query["password"], query["uuid"]));
                else if (path == "/wathiq/webservice/rest/server.php")
                    WriteJson(context, Server(query, baseUrl));
                else if (path.StartsWith(FilesPath))
                    WriteFile(context, path.Substring(FilesPath.Length), query["token"]);
                else
                    context.Response.StatusCode = 404;
            }
            catch (Exception exception)
            {
                context.Response.StatusCode = 500;
                Console.Error.WriteLine(exception);
            }
            finally
            {
                context.Response.Close();
            }
        }

        private object Token(string username, string password, string uuid)
        {
            var user = data.Users.FirstOrDefault(u => u.Username == username);
            if (user == null || user.Password != password)
                return new { error = "Invalid login, please try again", errorcode = "invalidlogin" };
            lock (user)
            {
                if (!user.Devices.Contains(uuid))
                {
                    if (user.Devices.Count >= 2)
                        return new { error = "You can not log in from more than two devices", errorcode = "invaliddevice" };
                    user.Devices.Add(uuid);
                }
            }
            return new { token = TokenOf(user) };
        }

        private object Server(NameValueCollection query, string baseUrl)
        {
            var user = data.Users.FirstOrDefault(u => TokenOf(u) == query["wstoken"]);
            if (user == null)
                return new { exception = "moodle_exception", errorcode = "invalidtoken", message = "Invalid token - token not found" };

            switch (query["wsfunction"])
            {
                case "core_webservice_get_site_info":
                    // Site info here has only three fields; Moodle's core_webservice_get_site_info
                    // also returns others such as username and sitename.
                    return new { fullname = user.Fullname, userid = user.Id, userpictureurl = FileUrl(baseUrl, user.Picture) };
                case "core_enrol_get_users_courses":
                    // Each course carries only id and fullname, whereas Moodle's
                    // core_enrol_get_users_courses also returns fields such as shortname.
                    var enrolled = data.Users.FirstOrDefault(u => u.Id.ToString() == query["userid"])?.Courses ?? new List<int>();
                    return data.Courses.Where(c => enrolled.Contains(c.Id)).Select(c => new { id = c.Id, fullname = c.Fullname });
                case "local_ws_course_overview_file":
                    var ids = query.AllKeys.Where(k => k.StartsWith("courseids[")).Select(k => int.Parse(query[k])).ToList();
                    return data.Courses.Where(c => ids.Contains(c.Id) && c.Image != null).Select(c => new
                    {
                        id = c.Id,
                        filename = Path.GetFileName(c.Image),
                        fileurl = FileUrl(baseUrl, c.Image),
                        timemodified = new DateTimeOffset(File.GetLastWriteTimeUtc(Path.Combine(filesDirectory, c.Image))).ToUnixTimeSeconds()
                    });
                case "mod_resource_get_resources":
                    var course = data.Courses.FirstOrDefault(c => c.Id.ToString() == query["courseid"] && user.Courses.Contains(c.Id));
                    var resources = (course?.Resources ?? new List<Resource>()).Select(r => new
                    {
                        cmid = r.Cmid,
                        course = course.Id,
                        name = r.Name,
                        contentfiles = r.Files.Select(f => new
                        {
                            filename = Path.GetFileName(f.Path),
                            mimetype = f.Mimetype,
                            filesize = new FileInfo(Path.Combine(filesDirectory, f.Path)).Length,
                            fileurl = FileUrl(baseUrl, f.Path)
                        })
                    });
                    return new { resources, warnings = new object[0] };
                default:
                    return new { exception = "webservice_access_exception", errorcode = "accessexception", message = "Access control exception" };
            }
        }

        private static string FileUrl(string baseUrl, string file)
        {
            return baseUrl + FilesPath + file;
        }

        private void WriteFile(HttpListenerContext context, string file, string token)
        {
            if (!data.Users.Any(u => TokenOf(u) == token))
            {
                context.Response.StatusCode = 403;
                return;
            }
            var path = Path.Combine(filesDirectory, file);
            if (!File.Exists(path))
            {
                context.Response.StatusCode = 404;
                return;
            }
            var bytes = File.ReadAllBytes(path);
            context.Response.ContentLength64 = bytes.Length;
            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
        }

        private static void WriteJson(HttpListenerContext context, object answer)
        {
            var bytes = JsonSerializer.SerializeToUtf8Bytes(answer);
            context.Response.ContentType = "application/json; charset=utf-8";
            context.Response.ContentLength64 = bytes.Length;
            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
        }
    }

    public class PortalData
    {
        public List<User> Users { get; set; }
        public List<Course> Courses { get; set; }
    }

    public class User
    {
        public int Id { get; set; }
        public string Username { get; set; }
        public string Password { get; set; }
        public string Fullname { get; set; }
        public string Picture { get; set; }
        public List<string> Devices { get; set; }
        public List<int> Courses { get; set; }
    }

    public class Course
    {
        public int Id { get; set; }
        public string Fullname { get; set; }
        public string Image { get; set; }
        public List<Resource> Resources { get; set; }
    }

    public class Resource
    {
        public int Cmid { get; set; }
        public string Name { get; set; }
        public List<ContentFile> Files { get; set; }
    }

    public class ContentFile
    {
        public string Path { get; set; }
        public string Mimetype { get; set; }
    }
}
