/*
 * Binds a login result to the server it was made for and decides whether its access token can
 * still be used. A token counts as valid only when it is non-empty and more than
 * TokenRefreshMarginMinutes before its expiry. AccessToken and IsValidFor both rest on that check.
 */
using System;

using VC = OneVisionConverter.VisionBuilder.Types;

namespace OneVisionConverter.VisionBuilder
{
    public class UserSession
    {
        /// <summary>
        /// A token expiring at 12:00 UTC is treated as expired from 11:40 UTC.
        /// </summary>
        private const int TokenRefreshMarginMinutes = 20;

        public UserSession(VC.Server server, AuthenticationResult result)
        {
            Server = server;
            LoginResult = result;

            if (result.Data is TokenResponse tokenResult)
                RefreshToken = tokenResult.RefreshToken;
        }

        public VC.Server Server { get; }
        public AuthenticationResult LoginResult { get; }
        public string RefreshToken { get; }

        public string UserName => LoginResult?.UserName ?? "";

        /// <summary>
        /// Returns an empty string, not null, once the token is missing or inside the margin.
        /// </summary>
        public string AccessToken => IsValid() ? LoginResult.AccessToken : "";

        public bool IsValidFor(VC.Server server)
        {
            // The server is compared with ==, and the session must also still be valid.
            return server == Server && IsValid();
        }

        private bool IsValid()
        {
            return !string.IsNullOrEmpty(LoginResult?.AccessToken) && !IsExpired;
        }

        private bool IsExpired
        {
            get
            {
                if (LoginResult == null)
                {
                    return true;
                }

                DateTimeOffset now = DateTimeOffset.UtcNow;
                DateTimeOffset marginTime = LoginResult.AccessTokenExpiration.AddMinutes(-TokenRefreshMarginMinutes);
                return now >= marginTime;
            }
        }

    }
}
