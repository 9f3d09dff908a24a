/*
 * Login credentials together with the token and user id they produced.
 */
namespace TorraRel
{
    public class UserAuthData
    {
        public string Username { get; set; }

        public string Password { get; set; }

        public string Token { get; set; }

        public int UserId { get; set; }
    }
}
