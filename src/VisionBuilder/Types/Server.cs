namespace OneVisionConverter.VisionBuilder.Types
{
    /// <summary>
    /// Connection settings for one deployment: API base URL, auth domain, client id, redirect and
    /// login URLs.
    /// </summary>
    public class Server
    {
        public Server(string url, string displayName, string domain, string clientId, string redirectUri, string loginUrl)
        {
            Url = url;
            DisplayName = displayName;
            Domain = domain;
            ClientId = clientId;
            RedirectUri = redirectUri;
            LoginUrl = loginUrl;
        }

        public string Url { get; }
        public string DisplayName { get; }
        public string Domain { get; }
        public string ClientId { get; }
        public string RedirectUri { get; }
        public string LoginUrl { get; }
    }
}
