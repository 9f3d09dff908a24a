/*
 * Declares an API client's login, course, resource, video-link and error-report calls, together
 * with read-only details of the signed-in user.
 */
using TorraRel.ApiResponses;
using TorraRel.ApiRequests;
using System.Collections.Generic;

namespace TorraRel
{
    public interface IApi
    {
        string UserFullName { get; }

        string UserAvatarUrl { get; }

        int UserId { get; }

        string Token { get; }

        string GetVideoDirectUrl(string videoUrl);

        /// <summary>
        /// Reports the result as a LoginState value instead of returning the token.
        /// </summary>
        LoginState GetToken(string username, string password);

        ApiResponseSiteInfo GetUserId();

        /// <summary>
        /// Unlike the other lookups, this returns a plain list rather than a response object.
        /// </summary>
        List<UserCourse> GetUserCourses();

        ApiResponseUserResources GetUserResources(int courseId);

        void SendError(APIRequestError apiRequestError);
    }
}
