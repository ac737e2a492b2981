/*
 * Sends every API action as a JSON POST to one fixed URL and maps the reply into an ApiResult; the
 * action name travels inside the request object. ApiResult.Result is itself a string, which
 * GetResult parses again as JSON into the type the caller expects.
 */
using Flurl.Http;
using Flurl.Http.Configuration;
using Newtonsoft.Json;
using System;
using System.Threading.Tasks;

namespace GalriVik
{
    public class APIClientFlurl : IAPIClient
    {
        private string url;

        public string URL => url;

        public APIClientFlurl(string address)
        {
            url = address;

            // FlurlHttp.Configure changes global settings, so every Flurl call in the process uses
            // this serializer, and null fields in requests are sent rather than dropped.
            FlurlHttp.Configure(settings =>
            {
                var jsonSettings = new JsonSerializerSettings
                {
                    NullValueHandling = NullValueHandling.Include,
                    ObjectCreationHandling = ObjectCreationHandling.Replace,
                    Formatting = Formatting.None
                };
                settings.JsonSerializer = new NewtonsoftJsonSerializer(jsonSettings);
            });
        }

        public async Task<ApiResult> Call(object request)
        {
            ApiResult r = new ApiResult { Result = null, Success = false };
            try
            {
                var rs = await this.url.PostJsonAsync(request).ReceiveString();
                r = JsonConvert.DeserializeObject<ApiResult>(rs);
            }
            catch (Exception)
            {
                r = new ApiResult { Result = null, Success = false };
            }

            return r;
        }
    }

    public class ApiResult
    {
        [JsonProperty("success")]
        public bool Success { get; set; }
        [JsonProperty("result")]
        public string Result { get; set; }
    }

    public static class ApiResultExt
    {
        /// <summary>
        /// Returns default(T) when parsing fails, including for a null Result after a failed Call,
        /// because DeserializeObject throws on null input.
        /// </summary>
        public static T GetResult<T>(this ApiResult r)
        {
            var result = default(T);
            try
            {
                result = JsonConvert.DeserializeObject<T>(r.Result);
            }
            catch (Exception)
            {}

            return result;
        }
    }
}
