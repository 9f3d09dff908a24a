/*
 * An offline IApi that answers from files in CommonAppData instead of the network. Site info is
 * decrypted from data3. and the course list is read from courses., while login and lesson lists
 * throw NotSupportedException and error reports are dropped. The user name, avatar and id stay
 * empty or zero until GetUserId has loaded the info.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using TorraRel.ApiRequests;
using TorraRel.ApiResponses;

namespace TorraRel
{
    public class LocalApi : IApi
    {
        private readonly DataEncryptor encryptor;
        private readonly string token;
        private ApiResponseSiteInfo info;

        public LocalApi(DataEncryptor encryptor, string token)
        {
            this.encryptor = encryptor;
            this.token = token;
        }

        public string UserFullName
        {
            get { return info != null ? info.fullname : ""; }
        }

        public string UserAvatarUrl
        {
            get { return info != null ? info.userpictureurl : ""; }
        }

        public int UserId
        {
            get { return info != null ? info.userid : 0; }
        }

        public string Token
        {
            get { return token; }
        }

        public string GetVideoDirectUrl(string videoUrl)
        {
            // Adds the token as a query parameter, the form Portal.WriteFile checks before serving
            // a file.
            return videoUrl + "?token=" + token;
        }

        public LoginState GetToken(string username, string password)
        {
            throw new NotSupportedException();
        }

        public ApiResponseSiteInfo GetUserId()
        {
            // The encryptor must be built from the same key that wrote data3., or AES decryption
            // fails.
            info = Helpers.ByteArrayToObject<ApiResponseSiteInfo>(encryptor.Decrypt(File.ReadAllBytes(Helpers.CommonAppData + @"\data3.")));
            return info;
        }

        public List<UserCourse> GetUserCourses()
        {
            // Unlike data3., this file is plain JSON with no decryption step.
            var courseInfos = Helpers.ByteArrayToObject<List<CourseInfo>>(File.ReadAllBytes(Helpers.CommonAppData + "\\courses."));
            return courseInfos.Select(c => new UserCourse { id = c.Id, fullname = c.Title, courseImage = c.Image }).ToList();
        }

        public ApiResponseUserResources GetUserResources(int courseId)
        {
            throw new NotSupportedException();
        }

        public void SendError(APIRequestError apiRequestError)
        {
        }
    }
}
