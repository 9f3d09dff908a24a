/*
 * An IUserCourse that carries no data beyond the fixed type name in myType.
 */
namespace TorraRel.ApiResponses
{
    public class VoidUserCourse : IUserCourse
    {
        public string myType { get; } = "VoidUserCourse";

        public VoidUserCourse() { }
    }
}
