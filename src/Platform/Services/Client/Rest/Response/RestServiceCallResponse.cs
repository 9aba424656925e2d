using System;

namespace ZENMETRA.Platform.Services.Client.Rest.Response
{
    /// <summary>
    /// Outcome of one REST call: the result on success, the error otherwise.
    /// </summary>
    public class RestServiceCallResponse
    {
        /// <summary>
        /// True when the server answered with a success status.
        /// </summary>
        public bool HasSucceeded { get; set; }

        /// <summary>
        /// Why the call failed; null on success.
        /// </summary>
        public Exception Error { get; set; }

        /// <summary>
        /// The response body read as the requested type; null on failure.
        /// </summary>
        public object ResultObject { get; set; }
    }
}
