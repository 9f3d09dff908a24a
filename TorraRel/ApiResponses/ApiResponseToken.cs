/*
 * Login answer: a token on success, or an errorcode on failure.
 */
namespace TorraRel.ApiResponses
{
    public class ApiResponseToken
    {
        public string token { get; set; }

        public string errorcode { get; set; }
    }
}
