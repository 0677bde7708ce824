/*
 * Immutable result of a login: user name, access token and its expiry, plus optional extra data.
 */
using System;

namespace OneVisionConverter.VisionBuilder
{
    public class AuthenticationResult
    {
        /// <summary>
        /// Data is untyped; UserSession reads a refresh token from it only when it is a
        /// TokenResponse.
        /// </summary>
        public AuthenticationResult(string userName, string token, DateTimeOffset expiration, object data = null)
        {
            UserName = userName;
            AccessToken = token;
            AccessTokenExpiration = expiration;
            Data = data;
        }

        public string UserName { get; }
        public string AccessToken { get; }
        public DateTimeOffset AccessTokenExpiration { get; }
        public object Data { get; }
    }
}
