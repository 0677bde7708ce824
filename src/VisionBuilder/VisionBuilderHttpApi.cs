/*
 * Talks to the vision service over HTTP for the signed-in user. It keeps access tokens in the
 * user-session cache and gets them either by refresh or by an interactive browser sign-in, and
 * GetAuthorizationTokenAsync decides which path is taken for the current Server. Server must be
 * set before any sign-in call, since every URL and client setting is read from it. The verb
 * helpers all funnel into SendWithRetryAsync, which calls a request factory afresh for each
 * attempt, and bodies are cloned by CloneHttpContent so each attempt gets its own content. The
 * token endpoint is called directly with a new HttpClient, outside the retry loop.
 */
using Microsoft.Web.WebView2.Core;
using Newtonsoft.Json;
using OneVisionConverter.VisionBuilder.Exceptions;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web;

namespace OneVisionConverter.VisionBuilder
{
    public class VisionBuilderHttpApi : IVisionBuilderHttpApi
    {
        private readonly IUserSessionCache _userSessionCache;
        /// <summary>
        /// Counts throttled responses, not attempts in total: after the fifth 429 or 403 the loop
        /// stops and that last response is returned.
        /// </summary>
        private const int MaxRetryCount = 5;
        private const HttpStatusCode TooManyRequests = (HttpStatusCode)429;

        public VisionBuilderHttpApi()
        {
            // Every instance takes its cache from UserSessionCache.Instance, and Server starts as
            // the last server signed in to according to that cache.
            _userSessionCache = UserSessionCache.Instance;
            Server = _userSessionCache.LastLoggedInServer;
        }

        public OneVisionConverter.VisionBuilder.Types.Server Server { get; set; }

        public async Task<string> GetAuthorizationTokenAsync()
        {
            // A cached session that fails IsValidFor for the current Server is first refreshed
            // with its refresh token; on success the new session replaces the old one and its
            // access token is returned at once.
            UserSession session = _userSessionCache.GetSession();
            if (session != null && !session.IsValidFor(Server))
            {
                string refreshToken = session.RefreshToken;
                if (!string.IsNullOrEmpty(refreshToken))
                {
                    try
                    {
                        AuthenticationResult newAuth = await RefreshAccessTokenAsync(refreshToken);
                        _userSessionCache.StoreSession(new UserSession(Server, newAuth));
                        return newAuth.AccessToken;
                    }
                    catch (Exception)
                    {
                        // A failed refresh clears the cached session, and the method carries on to
                        // the cached-token check and, failing that, the browser sign-in.
                        _userSessionCache.ClearSession();
                    }
                }
            }

            if (_userSessionCache.IsLoggedInFor(Server))
                return _userSessionCache.GetAccessTokenFor(Server);

            // Interactive path: the token is read back through GetAccessTokenFor after storing,
            // rather than taken from authResult directly.
            AuthenticationResult authResult = await AuthenticateUserAsync();
            _userSessionCache.StoreSession(new UserSession(Server, authResult));
            return _userSessionCache.GetAccessTokenFor(Server);
        }

        public bool IsLoggedIn() => _userSessionCache.IsLoggedInFor(Server);

        /// <summary>
        /// Clears the one cached session whatever Server is set to; nothing is sent to the server.
        /// </summary>
        public Task Logout()
        {
            _userSessionCache.ClearSession();
            return Task.CompletedTask;
        }

        public string GetUserName() => _userSessionCache.GetUserNameFor(Server);

        public async Task OpenUrl(string url)
        {
            await Task.Run(() => Process.Start(url));
        }

        /// <summary>
        /// GET and DELETE carry no body, so their factory only needs a new message; a fresh
        /// HttpRequestMessage is needed per attempt because HttpClient will not send the same
        /// message twice.
        /// </summary>
        public Task<HttpResponseMessage> GetAsync(HttpClient client, string url, CancellationToken token = default)
            => SendWithRetryAsync(() => new HttpRequestMessage(HttpMethod.Get, url), client, token);

        public Task<HttpResponseMessage> DeleteAsync(HttpClient client, string url, CancellationToken token = default)
            => SendWithRetryAsync(() => new HttpRequestMessage(HttpMethod.Delete, url), client, token);

        /// <summary>
        /// Body-carrying verbs clone the payload for every attempt, because disposing the request
        /// inside SendWithRetryAsync also disposes its content; the caller's payload object itself
        /// is only read.
        /// </summary>
        public Task<HttpResponseMessage> PostAsync(HttpClient client, string url, HttpContent payload, CancellationToken token = default)
            => SendWithRetryAsync(() => CreateRequestWithContent(HttpMethod.Post, url, payload), client, token);

        public Task<HttpResponseMessage> PutAsync(HttpClient client, string url, HttpContent payload, CancellationToken token = default)
            => SendWithRetryAsync(() => CreateRequestWithContent(HttpMethod.Put, url, payload), client, token);

        public Task<HttpResponseMessage> PatchAsync(HttpClient client, string url, HttpContent payload, CancellationToken token = default)
            => SendWithRetryAsync(() => CreateRequestWithContent(new HttpMethod("PATCH"), url, payload), client, token);

        protected virtual async Task<AuthenticationResult> AuthenticateUserAsync()
        {
            // Each sign-in gets a new, randomly named browser data folder in the temp directory,
            // so the embedded browser starts with no cookies from an earlier sign-in.
            CoreWebView2Environment env = await CoreWebView2Environment.CreateAsync(null, CreateTempUserDataFolder());
            var browser = new OAuth2Browser(env);
            // The authorize URL asks for an authorization code, and the offline_access scope is
            // the OpenID Connect way to request the refresh token that RefreshAccessTokenAsync
            // later uses.
            string authUrl = $"https://{Server.Domain}/authorize?response_type=code&client_id={Server.ClientId}&redirect_uri={Uri.EscapeDataString(Server.RedirectUri)}&scope=openid profile email offline_access&audience={Server.Audience}";
            // A null result from the browser becomes this exact message, which the login page
            // compares by text to stay silent.
            string redirectUrl = await browser.ShowAsync(authUrl, Server.RedirectUri) ?? throw new Exception("User cancelled login");
            var uri = new Uri(redirectUrl);
            string code = HttpUtility.ParseQueryString(uri.Query)["code"];
            if (string.IsNullOrEmpty(code))
                throw new Exception("Authorization code not found");

            using (var http = new HttpClient())
            {
                var request = new FormUrlEncodedContent(new Dictionary<string, string>
                {
                    { "grant_type", "authorization_code" },
                    { "client_id", Server.ClientId },
                    { "code", code },
                    { "redirect_uri", Server.RedirectUri }
                });
                var response = await http.PostAsync($"https://{Server.Domain}/oauth/token", request);
                response.EnsureSuccessStatusCode();
                string json = await response.Content.ReadAsStringAsync();
                TokenResponse tokenData = JsonConvert.DeserializeObject<TokenResponse>(json);
                string userName = ParseUserName(tokenData.IdToken);
                // ExpiresIn counts seconds from now; for example 86400 gives an expiry one day
                // after the response was read.
                DateTimeOffset expiration = DateTimeOffset.UtcNow.AddSeconds(tokenData.ExpiresIn);
                return new AuthenticationResult(userName, tokenData.AccessToken, expiration, tokenData);
            }
        }

        /// <summary>
        /// Uses the same token endpoint with the refresh_token grant, sending no redirect URI. The
        /// user name again comes from the response's ID token and is empty when none is returned.
        /// </summary>
        private async Task<AuthenticationResult> RefreshAccessTokenAsync(string refreshToken)
        {
            using (var http = new HttpClient())
            {
                var request = new FormUrlEncodedContent(new Dictionary<string, string>
                {
                    { "grant_type", "refresh_token" },
                    { "client_id", Server.ClientId },
                    { "refresh_token", refreshToken }
                });
                var response = await http.PostAsync($"https://{Server.Domain}/oauth/token", request);
                response.EnsureSuccessStatusCode();
                string json = await response.Content.ReadAsStringAsync();
                TokenResponse tokenData = JsonConvert.DeserializeObject<TokenResponse>(json);
                string userName = ParseUserName(tokenData.IdToken);
                DateTimeOffset expiration = DateTimeOffset.UtcNow.AddSeconds(tokenData.ExpiresIn);
                return new AuthenticationResult(userName, tokenData.AccessToken, expiration, tokenData);
            }
        }

        private HttpRequestMessage CreateRequestWithContent(HttpMethod method, string url, HttpContent payload)
        {
            HttpContent clonedContent = CloneHttpContent(payload);
            var request = new HttpRequestMessage(method, url)
            {
                Content = clonedContent
            };
            return request;
        }

        private HttpContent CloneHttpContent(HttpContent original)
        {
            if (original == null) return null;
            // The case order matters: StringContent and FormUrlEncodedContent both derive from
            // ByteArrayContent, so they must be matched before the ByteArrayContent case or they
            // would be cloned as plain bytes.
            switch (original)
            {
                case StringContent strContent:
                    // The content is read synchronously with .Result. The copy is re-encoded as
                    // UTF-8 and keeps only the media type, so a different charset parameter is not
                    // preserved.
                    var strText = strContent.ReadAsStringAsync().Result;
                    var newStrContent = new StringContent(strText, System.Text.Encoding.UTF8, strContent.Headers.ContentType?.MediaType);
                    return newStrContent;
                case FormUrlEncodedContent formContent:
                    var formText = formContent.ReadAsStringAsync().Result;
                    // The encoded form text is split back into pairs: for example "a=1&b=x+y"
                    // becomes (a, 1) and (b, x y), which FormUrlEncodedContent encodes back to the
                    // same text. A key without '=' gets an empty value.
                    var formPairs = formText.Split('&')
                              .Select(p => p.Split(new[] { '=' }))
                              .Select(p => new KeyValuePair<string, string>(WebUtility.UrlDecode(p[0]), p.Length > 1 ? WebUtility.UrlDecode(p[1]) : ""));
                    var newFormContent = new FormUrlEncodedContent(formPairs);
                    return newFormContent;
                case ByteArrayContent byteContent:
                    var bytes = byteContent.ReadAsByteArrayAsync().Result;
                    var newByteContent = new ByteArrayContent(bytes);
                    CopyHeaders(original, newByteContent);
                    return newByteContent;
                case StreamContent streamContent:
                    // Buffering the content first lets every retry read the same bytes again.
                    streamContent.LoadIntoBufferAsync().Wait();
                    // Read the original stream
                    var originalStream = streamContent.ReadAsStreamAsync().Result;
                    if (!originalStream.CanSeek)
                    {
                        // Copy non-seekable stream to a MemoryStream
                        var tempStream = new MemoryStream();
                        originalStream.CopyTo(tempStream);
                        tempStream.Position = 0;
                        originalStream = tempStream;
                    }
                    else
                    {
                        // Reset position to start
                        originalStream.Position = 0;
                    }

                    var clonedStream = new MemoryStream();
                    originalStream.CopyTo(clonedStream);
                    clonedStream.Position = 0;

                    var newStreamContent = new StreamContent(clonedStream);
                    // Headers are copied only for stream and byte array content; the string and
                    // form branches rebuild content from scratch and drop any custom headers.
                    CopyHeaders(original, newStreamContent);
                    return newStreamContent;
                default:
                    throw new NotSupportedException("Unsupported HttpContent type for retry: " + original.GetType().Name);
            }
        }

        private void CopyHeaders(HttpContent source, HttpContent target)
        {
            foreach (var header in source.Headers)
                target.Headers.TryAddWithoutValidation(header.Key, header.Value);
        }

        private async Task<HttpResponseMessage> SendWithRetryAsync(Func<HttpRequestMessage> requestFactory, HttpClient client, CancellationToken cancellationToken = default)
        {
            int retryCount = 0;
            HttpResponseMessage response = null;
            // This is the wait before the next attempt, in seconds. A parsable Retry-After value
            // overrides it, and after each wait it doubles, capped at 16. With no header the waits
            // are 10, 16, 16, 16, 16; a header of 3 followed by none gives 3, 6, 12, 16, 16.
            double retryAfterSeconds = 10;
            try
            {
                while (retryCount < MaxRetryCount)
                {
                    // A throttled response is released before it is replaced by the next one.
                    response?.Dispose();
                    using (var request = requestFactory())
                    {
                        response = await client.SendAsync(request, cancellationToken);
                    }
                    // Both 429 and 403 are treated as throttling; any other status, success or
                    // error, is returned to the caller unchanged.
                    if (response.StatusCode == TooManyRequests || response.StatusCode == HttpStatusCode.Forbidden)
                    {
                        retryCount++;
                        if (response.Headers.TryGetValues("Retry-After", out IEnumerable<string> values))
                        {
                            string retryAfterString = values.FirstOrDefault();
                            // Only the seconds form of Retry-After parses; an HTTP-date leaves the
                            // current wait in place.
                            if (double.TryParse(retryAfterString, out double parsedSeconds))
                                retryAfterSeconds = parsedSeconds;
                        }
                        // The delay honours the cancellation token, so cancelling during a wait
                        // ends the call with TaskCanceledException.
                        await Task.Delay(TimeSpan.FromSeconds(retryAfterSeconds), cancellationToken);
                        retryAfterSeconds = Math.Min(retryAfterSeconds * 2, 16);
                    }
                    else
                    {
                        return response;
                    }
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
            // Reached only after MaxRetryCount throttled responses; the last of them is returned
            // without being disposed, and the caller must check its status.
            return response;
        }

        /// <summary>
        /// Reads the JWT payload segment of the ID token and prefers its name claim, then email; a
        /// missing token or one without a second segment gives an empty string.
        /// </summary>
        private string ParseUserName(string idToken)
        {
            if (string.IsNullOrEmpty(idToken)) return string.Empty;
            string[] parts = idToken.Split('.');
            if (parts.Length < 2) return string.Empty;
            string payload = parts[1];
            string padded = PadBase64(payload);
            string json = Encoding.UTF8.GetString(Convert.FromBase64String(padded));
            Dictionary<string, object> payloadDict = JsonConvert.DeserializeObject<Dictionary<string, object>>(json);
            if (payloadDict.ContainsKey("name"))
                return payloadDict["name"].ToString();
            if (payloadDict.ContainsKey("email"))
                return payloadDict["email"].ToString();
            return string.Empty;
        }

        /// <summary>
        /// Converts Base64url to Base64: it pads to a multiple of four and maps '-' and '_' back. A
        /// 10-character segment gets two '=' since (4 - 10 % 4) % 4 is 2, and a 12-character one
        /// gets none.
        /// </summary>
        private static string PadBase64(string base64)
            => base64.PadRight(base64.Length + (4 - base64.Length % 4) % 4, '=')
                     .Replace('-', '+')
                     .Replace('_', '/');

        private static string CreateTempUserDataFolder()
        {
            // The random name makes a clash unlikely; an existing folder at that path is deleted
            // first so the browser profile starts empty.
            string folderPath = Path.Combine(Path.GetTempPath(), "Cognex", "auth", Path.GetRandomFileName());
            if (Directory.Exists(folderPath))
                DeleteTempUserDataFolder(folderPath);
            Directory.CreateDirectory(folderPath);
            return folderPath;
        }

        private static void DeleteTempUserDataFolder(string folderPath)
        {
            if (string.IsNullOrEmpty(folderPath)) return;
            try
            {
                Directory.Delete(folderPath, true);
            }
            catch
            {
                // Ignore exceptions
            }
        }
    }
}
