/*
 * An IUserResource that carries no data beyond the fixed type name in myType.
 */
namespace TorraRel.ApiResponses
{
    public class VoidUserResource : IUserResource
    {
        public string myType { get; } = "VoidUserResource";

        public VoidUserResource() { }
    }
}
