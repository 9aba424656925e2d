using System.Collections.Generic;
using System.Net.Http;

namespace ZENMETRA.Platform.Services.Client.Rest.Request
{
    /// <summary>
    /// What one REST call sends: the address, method, body and headers, and the JSON property
    /// of an error body that holds its message.
    /// </summary>
    public class RestRequestParameter
    {
        /// <summary>
        /// Address of the call.
        /// </summary>
        public string Url { get; private set; }

        /// <summary>
        /// HTTP method of the call.
        /// </summary>
        public HttpMethod Method { get; private set; }

        /// <summary>
        /// Body of the call, or null for none.
        /// </summary>
        public HttpContent Content { get; private set; }

        /// <summary>
        /// Name of the JSON property that holds the message in an error response.
        /// </summary>
        public string ErrorMessageProperty { get; private set; }

        /// <summary>
        /// Header names with their values.
        /// </summary>
        public Dictionary<string, List<string>> Headers { get; private set; }

        /// <summary>
        /// constructor of instance with the request values
        /// </summary>
        /// <param name="url">address of the call</param>
        /// <param name="method">HTTP method</param>
        /// <param name="queryParameters">not used by this client</param>
        /// <param name="content">body, or null for none</param>
        /// <param name="errorMessageProperty">JSON property of an error body that holds its message</param>
        /// <param name="headers">header names with their values</param>
        /// <param name="isAnonymous">not used by this client</param>
        /// <param name="userState">not used by this client</param>
        public RestRequestParameter(string url, HttpMethod method, object queryParameters, HttpContent content, string errorMessageProperty,
            Dictionary<string, List<string>> headers, bool isAnonymous, object userState)
        {
            Url = url;
            Method = method;
            Content = content;
            ErrorMessageProperty = errorMessageProperty;
            Headers = headers;
        }
    }
}
