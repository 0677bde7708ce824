/*
 * Base client for the VisionBuilder web API that routes each request through an
 * IVisionBuilderHttpApi. Every authenticated helper first fetches the current token and sets it as
 * the bearer header on a shared HttpClient, then passes that client to the matching HttpApi
 * method. Unauthenticated PUTs go through a second client that never carries the header. URL
 * builders for the tools pages and for the production and global API areas are derived from the
 * current Server.
 */
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using System;
using VC = OneVisionConverter.VisionBuilder.Types;

namespace OneVisionConverter.VisionBuilder
{
    public class VisionBuilderApi
    {
        /// <summary>
        /// The long timeout is there for large uploads; one client is reused for all authenticated
        /// calls.
        /// </summary>
        private readonly HttpClient _httpClient = new HttpClient() { Timeout = TimeSpan.FromMinutes(30) };
        /// <summary>
        /// Carries the unauthenticated PUTs, so the shared client's bearer header is never cleared
        /// while another call is in flight.
        /// </summary>
        private readonly HttpClient _anonymousHttpClient = new HttpClient() { Timeout = TimeSpan.FromMinutes(30) };
        /// <summary>
        /// Never null once constructed; the HttpApi setter rejects null.
        /// </summary>
        private IVisionBuilderHttpApi _httpApi;

        /// <summary>
        /// Tools URLs start from the server's RedirectUri; the two API builders below add
        /// "/production" or "/global" to Server.Url and then call Api().
        /// </summary>
        protected VisionBuilderUrlBuilder MakeToolsUrlBuilder() => new VisionBuilderUrlBuilder().BaseUrl(HttpApi.Server.RedirectUri);
        protected VisionBuilderUrlBuilder MakeProductionApiUrlBuilder() => new VisionBuilderUrlBuilder().BaseUrl(Server.Url + "/production").Api();
        protected VisionBuilderUrlBuilder MakeGlobalApiUrlBuilder() => new VisionBuilderUrlBuilder().BaseUrl(Server.Url + "/global").Api();

        public VisionBuilderApi()
        {
            // Defaults to VisionBuilderHttpApi; the internal setter lets another implementation
            // take its place.
            HttpApi = new VisionBuilderHttpApi();
        }

        internal IVisionBuilderHttpApi HttpApi
        {
            get => _httpApi;
            // Assigning null throws ArgumentNullException, so HttpApi stays usable by every
            // member.
            set => _httpApi = value ?? throw new System.ArgumentNullException(nameof(value));
        }
        public VC.Server Server
        {
            // Server is stored on HttpApi, not here, so replacing HttpApi also changes the server
            // in use.
            get => HttpApi.Server;
            set => HttpApi.Server = value;
        }
        public string CurrentUser => HttpApi.GetUserName();


        public async Task<string> UpdateHttpClientAuthorizationAsync()
        {
            string token = await HttpApi.GetAuthorizationTokenAsync();
            // Overwrites the default header on the shared client, so every later request on it
            // carries this token until the next refresh.
            _httpClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);
            return token;
        }

        public async Task LogoutAsync()
        {
            // HttpApi cannot be null after construction, so this always calls Logout.
            if (HttpApi != null)
            {
                await HttpApi.Logout();
            }
        }

        public bool IsLoggedIn()
        {
            return HttpApi?.IsLoggedIn() ?? false;
        }

        protected HttpContent GetJsonContent(object payload)
        {
            // Serializes with Newtonsoft.Json's default settings and sends UTF-8 JSON.
            string json = JsonConvert.SerializeObject(payload);
            return new StringContent(json, Encoding.UTF8, "application/json");
        }

        protected async Task<HttpResponseMessage> PostAsync(string url, HttpContent content, CancellationToken cancellationToken)
        {
            // Each authenticated helper refreshes the header before its own request, so a token
            // that changed between calls is picked up.
            await UpdateHttpClientAuthorizationAsync();
            return await HttpApi.PostAsync(_httpClient, url, content, cancellationToken);
        }

        protected async Task<HttpResponseMessage> PutAsync(string url, HttpContent content, CancellationToken cancellationToken, bool useAuthorization = true)
        {
            // With authorization the token is refreshed first; otherwise the call returns early
            // without fetching a token or touching the shared header.
            if (useAuthorization)
            {
                await UpdateHttpClientAuthorizationAsync();
            }
            else
            {
                // The client without a bearer header keeps the token from the target of an
                // unauthenticated PUT.
                return await HttpApi.PutAsync(_anonymousHttpClient, url, content, cancellationToken);
            }

            return await HttpApi.PutAsync(_httpClient, url, content, cancellationToken);
        }

        protected async Task<HttpResponseMessage> GetAsync(string url, CancellationToken cancellationToken)
        {
            await UpdateHttpClientAuthorizationAsync();
            return await HttpApi.GetAsync(_httpClient, url, cancellationToken);
        }

        protected async Task<HttpResponseMessage> DeleteAsync(string url, CancellationToken cancellationToken)
        {
            await UpdateHttpClientAuthorizationAsync();
            return await HttpApi.DeleteAsync(_httpClient, url, cancellationToken);
        }

        protected async Task<HttpResponseMessage> PatchAsync(string url, HttpContent content, CancellationToken cancellationToken)
        {
            await UpdateHttpClientAuthorizationAsync();
            return await HttpApi.PatchAsync(_httpClient, url, content, cancellationToken);
        }
    }
}
