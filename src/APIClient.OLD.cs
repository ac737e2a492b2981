/*
 * Posts a request object as JSON to a path under the configured baseAddress and turns every
 * outcome into an ApiResult. Transport exceptions, non-success status codes and unreadable bodies
 * all become Success false, with a message or the raw body in Result.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.Extensions.Configuration;
using Newtonsoft.Json;

namespace GalriVik
{
    public class APIClientOLD
    {
        HttpClient c;
        IConfigurationRoot config;

        public APIClientOLD(IConfigurationRoot cfg)
        {
            this.config = cfg;
            var httpClientHandler = new HttpClientHandler();
            // ServicePointManager is process-wide, so this protocol list applies to every
            // connection the process opens, not only to this client.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12 | SecurityProtocolType.Tls13;

            c = new HttpClient(httpClientHandler);
            c.DefaultRequestHeaders.Accept.Clear();
            c.BaseAddress = new Uri(this.config.GetSection("baseAddress").Value);
        }

        public async Task<ApiResult> Call(string address, object request)
        {
            HttpResponseMessage res;

            try
            {
                res = await this.c.PostAsJsonAsync(address, request);
            }
            catch (Exception ex)
            {
                return new ApiResult { Success = false, Result = $"Error: {ex.Message}" };
            }

            if (!res.IsSuccessStatusCode)
            {
                // A 401 gets a fixed message; any other code becomes text such as "Error
                // NotFound", built from the enum name.
                return new ApiResult { Success = false, Result = (res.StatusCode == HttpStatusCode.Unauthorized ? "Unauthorized request" : $"Error {res.StatusCode.ToString()}") };
            }

            string json = await res.Content.ReadAsStringAsync();
            ApiResult r;

            try
            {
                r = JsonConvert.DeserializeObject<ApiResult>(json);
            }
            catch
            {
                // A body that is not ApiResult JSON is kept verbatim in Result for the caller to
                // inspect.
                r = new ApiResult { Success = false, Result = json };
            }

            return r;
        }
    }
}
