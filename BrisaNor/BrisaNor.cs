/*
 * Wraps a learning portal's REST web service: GetToken logs in and stores a token, and each later
 * call names a remote function and sends that token in the query string. Calls depend on order.
 * GetToken must succeed before anything else has a token. GetUserId caches the site info and user
 * id that the user properties and GetUserCourses read. Course images come either from a png
 * already in the shared app-data folder or from a URL cut out of a second service response, with
 * the token added.
 */
using TorraRel;
using TorraRel.ApiRequests;
using TorraRel.ApiResponses;
using RestSharp;
using System;
using System.Collections.Generic;
using System.IO;

namespace BrisaNor
{
    public class BrisaNor : IApi
    {
        /// <summary>
        /// Built once from BaseUrl in the constructor and shared by every request.
        /// </summary>
        RestClient client;        
        private string UuId { get; set; }
        /// <summary>
        /// Null until GetToken succeeds, since only its success path assigns it.
        /// </summary>
        private string token;
        /// <summary>
        /// Copied from site info by GetUserId; it stays 0 before that, and GetUserCourses sends
        /// whatever value it holds.
        /// </summary>
        private int userId;
        ApiResponseSiteInfo info;

        public BrisaNor()
        {
            client = new RestClient(BaseUrl);
        }

        /// <summary>
        /// Every service call goes to the same endpoint; the query string names the function,
        /// carries the token and asks for JSON, and callers then add their own parameters.
        /// </summary>
        private RestRequest GetRestRequestForServerPhp(string functionName)
        {
            var request = new RestRequest(PathServerPhp);                       
            request.AddQueryParameter("wstoken", token);
            request.AddQueryParameter("wsfunction", functionName);
            request.AddQueryParameter("moodlewsrestformat", "json");
            return request;
        }

        /// <summary>
        /// Only rethrows failures that RestSharp records on the response; errors the server reports
        /// inside a JSON body pass through unchanged.
        /// </summary>
        private void ThrowExceptionIfError(IRestResponse response)
        {
            if (response == null || response.ErrorException != null)
            {
                throw response.ErrorException;
            }
        }
        /// <summary>
        /// Property initializers run before the constructor body, so BaseUrl is already read from
        /// the environment variable, or falls back to the default, when the client is built.
        /// </summary>
        private string BaseUrl { get; } = Environment.GetEnvironmentVariable("LEARNING_PORTAL_URL") ?? "https://www.learning-portal.example";
        private string PathTokenPhp { get; } = "/wathiq/local/ws/token.php";
        private string PathServerPhp { get; } = "/wathiq/webservice/rest/server.php";
        private string AppId { get; } = "3";
        private string Name { get; } = Environment.MachineName;
        private string Model { get; } = "desktop_app";
        private string Platform { get; } = Environment.OSVersion.Platform.ToString();
        private string Version { get; } = Environment.OSVersion.VersionString;

        private string commonAppData = Helpers.CommonAppData;

        /// <summary>
        /// These three properties read the cached site info and return "" or 0 until GetUserId has
        /// run.
        /// </summary>
        public string UserFullName
        {
            get
            {
                if (info != null)
                {
                    return info.fullname;
                }
                return "";
            }
        }

        public string UserAvatarUrl
        {
            get
            {
                if (info != null)
                {
                    return info.userpictureurl;
                }
                return "";
            }
        }

        public int UserId
        {
            get
            {
                if (info != null)
                {
                    return info.userid;
                }
                return 0;
            }
        }

        public string Token
        {
            get { return token; }
        }



        /// <summary>
        /// Appends the token as a query string, so "v.mp4" becomes "v.mp4?token=abc" when the token
        /// is "abc".
        /// </summary>
        public string GetVideoDirectUrl(string videoUrl)
        {
            return videoUrl + "?token=" + token;
        }

        public LoginState GetToken(string username, string password)
        {
            var request = new RestRequest(PathTokenPhp, Method.POST);
            request.AddQueryParameter("username", username);
            // For this POST request, RestSharp places this parameter in the body, while the other
            // values go in the query string.
            request.AddParameter("password", password);
            request.AddQueryParameter("service", "moodle_mobile_app");            
            request.AddQueryParameter("uuid", SystemInfoProvider.GenerateUniqueHardwareID());            
            request.AddQueryParameter("appid", AppId);
            request.AddQueryParameter("name", Name);
            request.AddQueryParameter("model", Model);
            request.AddQueryParameter("platform", Platform);
            request.AddQueryParameter("version", Version);

            var response = client.Execute<ApiResponseToken>(request);

            if (response.ErrorException != null)
            {
                throw response.ErrorException;
            }

            // Login failures come back in the body. Codes are matched case-insensitively by
            // substring, and any other code throws.
            if (response.Data.errorcode != null)
            {
                if (response.Data.errorcode.ToLowerInvariant().Contains("invaliddevice"))
                {
                    return LoginState.InvalidDevice;
                }
                else if (response.Data.errorcode.ToLowerInvariant().Contains("invalidlogin"))
                {
                    return LoginState.InvalidLoginPassword;
                }
                else
                {
                    throw new Exception($"Login failed: ErrorCode = {response.Data.errorcode}");
                }
            }

            token = response.Data.token;
            return LoginState.OK;
        }



        public ApiResponseSiteInfo GetUserId()
        {
            var request = GetRestRequestForServerPhp("core_webservice_get_site_info");
            var response = client.Execute<ApiResponseSiteInfo>(request);

            ThrowExceptionIfError(response);

            // Kept so GetUserCourses can send it without being passed an id.
            userId = response.Data.userid;
            info = response.Data;
            return response.Data;
        }

        public List<UserCourse> GetUserCourses()
        {
            var request = GetRestRequestForServerPhp("core_enrol_get_users_courses");
            request.AddQueryParameter("userid", userId.ToString());

            var response = client.Execute<List<UserCourse>>(request);

            ThrowExceptionIfError(response);

            // Each course first looks for a cached image named by its id, such as 42.png in
            // commonAppData.
            for (int i = 0; i < response.Data.Count; i++)
            {
                string localPath = $"{commonAppData}\\{response.Data[i].id}.png";

                if (File.Exists(localPath))
                {
                    response.Data[i].courseImage = localPath;
                }
                else
                {
                    var imageRequest = GetRestRequestForServerPhp("local_ws_course_overview_file");
                    imageRequest.AddQueryParameter($"courseids[{i}]", response.Data[i].id.ToString());
                    var imageResponse = client.Execute<List<object>>(imageRequest);
                    int startIndex = imageResponse.Content.IndexOf("\"fileurl\":\"");
                    // With no fileurl in the reply, courseImage keeps whatever value it already
                    // had.
                    if (startIndex < 0)
                        continue;
                    string imageUrl = imageResponse.Content.Substring(startIndex + 11).Split('"')[0].Replace("\\", "");              
                    // The token is added so that the image URL can be fetched like the other
                    // service resources.
                    response.Data[i].courseImage = $"{imageUrl}?token={token}";
                }
            }

            return response.Data;
        }

        public ApiResponseUserResources GetUserResources(int courseId)
        {
            // Returns the resources of one course; this needs only the token, not the cached user
            // id.
            var request = GetRestRequestForServerPhp("mod_resource_get_resources");
            request.AddQueryParameter("courseid", courseId.ToString());

            var response = client.Execute<ApiResponseUserResources>(request);
            ThrowExceptionIfError(response);

            return response.Data;
        }

        public void SendError(APIRequestError apiRequestError)
        {
        }
    }
}
