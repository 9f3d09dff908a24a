/*
 * Cached course record, turned into UserCourse by LocalApi.GetUserCourses.
 */
namespace TorraRel
{
    public class CourseInfo
    {
        public int Id { get; set; }

        public string Image { get; set; }

        public string Title { get; set; }

        public int UserId { get; set; }
    }
}
