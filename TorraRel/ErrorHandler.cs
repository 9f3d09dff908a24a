/*
 * Packs an exception's message, type name, source and stack trace, the local time and the api's
 * current user id into an APIRequestError for IApi.SendError, which LocalApi leaves empty.
 */
using System;
using TorraRel.ApiRequests;

namespace TorraRel
{
    public class ErrorHandler
    {
        private readonly IApi api;

        public ErrorHandler(IApi api)
        {
            this.api = api;
        }

        public void HandleException(Exception exception)
        {
            api.SendError(new APIRequestError
            {
                Date = DateTime.Now,
                ErrorMessage = exception.Message,
                ExtraInfo = exception.GetType().FullName,
                ErrorSource = exception.Source,
                ErrorStackTrace = exception.StackTrace,
                ModelApp = "desktop_app",
                UserId = api.UserId
            });
        }
    }
}
