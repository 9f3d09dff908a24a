/*
 * Per-lesson record saved as JSON beside each downloaded video.
 */
namespace TorraRel
{
    public class LessonInfo
    {
        public int Id { get; set; }

        public int IdCourse { get; set; }

        public int Order { get; set; }

        public string Title { get; set; }

        public int UserId { get; set; }
    }
}
