/*
 * Holds the details of one reported failure, which are passed to IApi.SendError.
 */
using System;

namespace TorraRel.ApiRequests
{
    public class APIRequestError
    {
        public DateTime Date { get; set; }

        public string ErrorMessage { get; set; }

        public string ExtraInfo { get; set; }

        public string ErrorSource { get; set; }

        public string ErrorStackTrace { get; set; }

        public string ModelApp { get; set; }

        /// <summary>
        /// Because this is an int, it reads zero when never set.
        /// </summary>
        public int UserId { get; set; }
    }
}
