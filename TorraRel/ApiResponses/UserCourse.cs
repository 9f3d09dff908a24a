/*
 * One course entry: id, title and image URL, from the portal or LocalApi.
 */
namespace TorraRel.ApiResponses
{
    public class UserCourse : IUserCourse
    {
        public int id { get; set; }

        public string fullname { get; set; }

        public string courseImage { get; set; }
    }
}
