/*
 * Exercises the cached-login pieces that work without the portal: a `DataEncryptor` round-trip of
 * `UserAuthData`, RSA encryption of a serialized token, and `LocalApi` reading the saved files.
 * `LocalApi` reads `data3.` (encrypted site info) and `courses.` (plain course list) from the
 * shared `CommonAppData` folder, so that test writes both files before building the api and
 * deletes them afterwards. The last test checks the size and time texts shown for a lesson.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using TorraRel;
using TorraRel.ApiResponses;
using Xunit;
using static TorraRel.Helpers;

namespace eWathiq.Tests
{
    public class CachedLoginTests
    {
        [Fact]
        public void UserAuthData_ThroughEncryptor_ComesBackOnlyWithTheSameKey()
        {
            // The token doubles as the encryption key below, so the cached record can only be
            // opened by someone who already has that token.
            var authData = new UserAuthData { Username = "student", Password = "Student#2026", Token = "abc123", UserId = 2 };

            var encrypted = new DataEncryptor(authData.Token).Encrypt(ObjectToByteArray(authData));

            // "abc123" equals `authData.Token`, so this decrypts with the same key that encrypted
            // the data, and every field must survive serialize, encrypt, decrypt and deserialize.
            var back = ByteArrayToObject<UserAuthData>(new DataEncryptor("abc123").Decrypt(encrypted));
            Assert.Equal((authData.Username, authData.Password, authData.Token, authData.UserId), (back.Username, back.Password, back.Token, back.UserId));
            // With a different key, either the decryption or the deserialization may throw, and
            // `ThrowsAny` accepts both.
            Assert.ThrowsAny<System.Exception>(() => ByteArrayToObject<UserAuthData>(new DataEncryptor("other").Decrypt(encrypted)));
        }

        [Fact]
        public void PortalToken_FitsTheRsaKeyOfData1()
        {
            // LoginPage: rsa.Encrypt(ObjectToByteArray(authData.Token), true) on the container's 1024-bit key
            var token = "0123456789abcdef0123456789abcdef";
            using (var rsa = RSA.Create(1024))
            {
                // OAEP with SHA-1 on a 1024-bit key accepts at most 128 - 2*20 - 2 = 86 bytes of
                // plaintext, so the serialized 32-character token must stay within that limit or
                // `Encrypt` throws.
                var encrypted = rsa.Encrypt(ObjectToByteArray(token), RSAEncryptionPadding.OaepSHA1);

                Assert.Equal(token, ByteArrayToObject<string>(rsa.Decrypt(encrypted, RSAEncryptionPadding.OaepSHA1)));
            }
        }

        [Fact]
        public void LocalApi_AnswersFromTheFilesTheOnlineLoginSaved()
        {
            // written as LoginPage (data3.) and AllCoursesPage (courses.) write them
            var encryptor = new DataEncryptor("token-1");
            var siteInfo = new ApiResponseSiteInfo { userid = 2, fullname = "طالب المنصة", userpictureurl = "picture.png" };
            var courses = new List<CourseInfo> { new CourseInfo { Id = 10, Image = CommonAppData + "\\\\10.png", Title = "مقدمة في البرمجة", UserId = 2 } };
            Directory.CreateDirectory(CommonAppData);
            // Only the site info is encrypted, with the same encryptor the `LocalApi` receives;
            // the course list is stored as plain serialized bytes.
            File.WriteAllBytes(CommonAppData + @"\data3.", encryptor.Encrypt(ObjectToByteArray(siteInfo)));
            File.WriteAllBytes(CommonAppData + "\\courses.", ObjectToByteArray(courses));
            // The files sit in the shared `CommonAppData` folder, so they are removed even when an
            // assertion fails, keeping them out of other runs.
            try
            {
                var api = new LocalApi(encryptor, "token-1");

                Assert.Equal(2, api.GetUserId().userid);
                Assert.Equal((2, "طالب المنصة", "picture.png"), (api.UserId, api.UserFullName, api.UserAvatarUrl));
                var course = Assert.Single(api.GetUserCourses());
                // Shows the field mapping from `CourseInfo` to the api's course: `Id` to `id`,
                // `Title` to `fullname`, `Image` to `courseImage`.
                Assert.Equal((10, "مقدمة في البرمجة", courses[0].Image), (course.id, course.fullname, course.courseImage));
                // The local api builds video URLs by appending the token it was given as a query
                // parameter.
                Assert.Equal("x.mp4?token=token-1", api.GetVideoDirectUrl("x.mp4"));
            }
            finally
            {
                File.Delete(CommonAppData + @"\data3.");
                File.Delete(CommonAppData + "\\courses.");
            }
        }

        [Fact]
        public void LessonInfoTexts_FileSizeAndTimeLeft()
        {
            Assert.Equal("512 B", ToFileSize(512));
            // 13107200 / 1024 / 1024 = 12.5, so sizes are divided by 1024 per unit.
            Assert.Equal("12.5 MB", ToFileSize(13107200));
            // 3725 s = 1 h (3600) + 2 min (120) + 5 s.
            Assert.Equal("01:02:05", ToTime(3725));
        }
    }
}
