using System;
using System.Net.Http;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using ZENMETRA.Common.Utils.Extensions;
using ZENMETRA.Common.Utils.Serialization;
using ZENMETRA.Platform.Services.Client.Rest.Request;
using ZENMETRA.Platform.Services.Client.Rest.Response;

namespace ZENMETRA.Platform.Services.Client.Rest
{
    /// <summary>
    /// Sends REST calls over one shared HttpClient and reports each outcome as a response object
    /// instead of throwing.
    /// </summary>
    public class RestServiceClient
    {
        private static readonly HttpClient _httpClient = new HttpClient();

        /// <summary>
        /// Sends the call. A success status gives the body, as a string for T string and read
        /// from JSON otherwise. Any other status gives an error whose message is the body's JSON
        /// property named by ErrorMessageProperty, else the status; a failed connection gives its
        /// exception.
        /// </summary>
        /// <typeparam name="T">type of the result</typeparam>
        /// <param name="parameter">what to send</param>
        public async Task<RestServiceCallResponse> CallRestServiceAsync<T>(RestRequestParameter parameter)
        {
            try
            {
                using (var request = new HttpRequestMessage(parameter.Method, parameter.Url) { Content = parameter.Content })
                {
                    if (parameter.Headers.Assigned())
                        foreach (var header in parameter.Headers)
                            request.Headers.TryAddWithoutValidation(header.Key, header.Value);

                    using (var response = await _httpClient.SendAsync(request))
                    {
                        var body = await response.Content.ReadAsStringAsync();

                        if (response.IsSuccessStatusCode)
                        {
                            return new RestServiceCallResponse
                            {
                                HasSucceeded = true,
                                ResultObject = typeof(T) == typeof(string) ? body : (object)NSerializer.JSONSimple.Deserialize<T>(body)
                            };
                        }

                        return new RestServiceCallResponse { Error = new HttpRequestException(GetErrorMessage(body, parameter.ErrorMessageProperty) ?? response.StatusCode.ToString(), null, response.StatusCode) };
                    }
                }
            }
            catch (Exception ex)
            {
                return new RestServiceCallResponse { Error = ex };
            }
        }

        /// <summary>
        /// The text of the named property when the body is a JSON object that has it, else null.
        /// </summary>
        private static string GetErrorMessage(string body, string propertyName)
        {
            try
            {
                var json = JObject.Parse(body);
                var token = propertyName.Assigned() ? json[propertyName] : null;
                return token.Assigned() ? token.ToString() : null;
            }
            catch (JsonReaderException)
            {
                return null;
            }
        }
    }
}
