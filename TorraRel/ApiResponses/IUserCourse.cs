/*
 * Empty marker interface implemented by UserCourse.
 */
namespace TorraRel.ApiResponses
{
    public interface IUserCourse
    {
    }
}
