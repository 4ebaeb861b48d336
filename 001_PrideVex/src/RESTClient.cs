using System;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;

namespace PrideVex
{
    /// <summary>
    /// Base of the JSON clients: a derived class sets httpClient.BaseAddress and posts request
    /// objects to paths relative to it.
    /// </summary>
    public class RESTClient : IDisposable
    {
        protected HttpClient httpClient;

        public RESTClient()
        {
            httpClient = new HttpClient();
        }

        /// <summary>
        /// Posts body as JSON and reads the answer as T. A failed request or a non-success status
        /// throws; jsonSettings, when given, is used for both the request and the answer.
        /// </summary>
        public async Task<T> PostAsync<T>(string relativeUrl, object body, JsonSerializerSettings jsonSettings = null,
            CancellationToken? cancelToken = null)
        {
            string json = JsonConvert.SerializeObject(body, jsonSettings);
            using (var content = new StringContent(json, Encoding.UTF8, "application/json"))
            using (var response = await httpClient.PostAsync(relativeUrl, content, cancelToken ?? CancellationToken.None).ConfigureAwait(false))
            {
                response.EnsureSuccessStatusCode();
                string answer = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                return JsonConvert.DeserializeObject<T>(answer, jsonSettings);
            }
        }

        public void Dispose()
        {
            httpClient.Dispose();
        }
    }
}
