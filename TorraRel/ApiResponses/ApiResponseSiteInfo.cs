/*
 * Site-info answer: the user's id, full name and picture URL.
 */
namespace TorraRel.ApiResponses
{
    public class ApiResponseSiteInfo
    {
        public int userid { get; set; }

        public string fullname { get; set; }

        public string userpictureurl { get; set; }
    }
}
