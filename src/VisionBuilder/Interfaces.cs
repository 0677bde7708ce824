/*
 * Declares two abstractions the VisionBuilder client code uses: a cache of user sessions queried
 * per Server, and an HTTP API wrapper. The wrapper exposes login state, user name and
 * authorization token for its current Server. It also offers one method per HTTP verb, each taking
 * the HttpClient from the caller along with a cancellation token.
 */
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using OneVisionConverter.VisionBuilder.Types;

namespace OneVisionConverter.VisionBuilder
{
    public interface IUserSessionCache
    {
        bool IsLoggedInFor(Server server);
        string GetAccessTokenFor(Server server);
        string GetUserNameFor(Server server);
        void StoreSession(UserSession userSession);
        UserSession GetSession();
        void ClearSession();
        /// <summary>
        /// Server of the most recent login recorded by the cache.
        /// </summary>
        Server LastLoggedInServer { get; }
    }

    public interface IVisionBuilderHttpApi
    {
        Task<string> GetAuthorizationTokenAsync();
        Server Server { get; set; }
        string GetUserName();
        Task Logout();
        bool IsLoggedIn();
        Task OpenUrl(string url);

        Task<HttpResponseMessage> GetAsync(HttpClient client, string url, CancellationToken cancellationToken);
        Task<HttpResponseMessage> PutAsync(HttpClient client, string url, HttpContent payload, CancellationToken cancellationToken);
        Task<HttpResponseMessage> PostAsync(HttpClient client, string url, HttpContent payload, CancellationToken cancellationToken);
        Task<HttpResponseMessage> PatchAsync(HttpClient client, string url, HttpContent payload, CancellationToken cancellationToken);
        Task<HttpResponseMessage> DeleteAsync(HttpClient client, string url, CancellationToken cancellationToken);
    }
}
