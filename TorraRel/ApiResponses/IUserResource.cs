/*
 * Empty marker interface implemented by UserResource.
 */
namespace TorraRel.ApiResponses
{
    public interface IUserResource
    {
    }
}
