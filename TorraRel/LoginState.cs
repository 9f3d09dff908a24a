/*
 * Lists the possible outcomes of a login attempt, as returned by IApi.GetToken.
 */
namespace TorraRel
{
    public enum LoginState
    {
        OK,
        InvalidLoginPassword,
        InvalidDevice,
        NoLocalAuthenticationFiles
    }
}
