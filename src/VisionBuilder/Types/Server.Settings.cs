namespace OneVisionConverter.VisionBuilder.Types
{
    using Newtonsoft.Json;
    using System;

    /// <summary>
    /// Represents a server used by the application, including its URL, name and login settings.
    /// </summary>
    public partial class Server
    {
        /// <summary>
        /// Json.NET uses this constructor when reading a saved server, so a stored entry with a
        /// blank field fails to load with ArgumentException.
        /// </summary>
        [JsonConstructor]
        public Server(string url, string name, string domain, string clientId, string redirectUri, string audience)
        {
            Url = CheckString(url, "URL");
            Name = CheckString(name, "Name");
            Domain = CheckString(domain, "Domain");
            ClientId = CheckString(clientId, "Client ID");
            RedirectUri = CheckString(redirectUri, "Redirect URI");
            Audience = CheckString(audience, "Audience");
        }

        private static string CheckString(string s, string name)
        {
            // Whitespace-only values are rejected too, so every property of a constructed Server
            // is non-blank.
            if (string.IsNullOrWhiteSpace(s))
            {
                throw new ArgumentException($"{name} cannot be null or empty", name);
            }

            return s;
        }

        /// <summary>
        /// The URL of the server.
        /// </summary>
        [JsonProperty(PropertyName = "Url")]
        public string Url { get; }

        /// <summary>
        /// The display name of the server
        /// </summary>
        [JsonProperty(PropertyName = "Name")]
        public string Name { get; }

        /// <summary>
        /// The login domain for the server
        /// </summary>
        [JsonProperty(PropertyName = "Domain")]
        public string Domain { get; }

        /// <summary>
        /// The client ID for authentication.
        /// </summary>
        [JsonProperty(PropertyName = "ClientId")]
        public string ClientId { get; }

        /// <summary>
        /// Redirect URI for OAuth2 authentication and sign in
        /// </summary>
        [JsonProperty(PropertyName = "RedirectUri")]
        public string RedirectUri { get; }

        /// <summary>
        /// Audience for OAuth2 authentication and sign in
        /// </summary>
        [JsonProperty(PropertyName = "Audience")]
        public string Audience { get; }

        /// <summary>
        /// Returns a string representation of the server.
        /// </summary>
        public override string ToString() => Name;

        /// <summary>
        /// Determines whether the specified object is equal to the current object.
        /// </summary>
        /// <param name="obj">The object to compare with the current object.</param>
        /// <returns>
        /// <c>true</c> if the specified object is equal to the current object; otherwise, <c>false</c>.
        /// </returns>
        public override bool Equals(object obj)
        {
            if (obj is Server server)
            {
                // Equality compares all six fields with ordinal string comparison, so the same URL
                // under a different name or case counts as another server.
                return Url == server.Url && Name == server.Name && Domain == server.Domain &&
                        ClientId == server.ClientId && RedirectUri == server.RedirectUri && Audience == server.Audience;
            }
            return false;
        }

        /// <summary>
        /// Returns a hash code for this instance.
        /// </summary>
        public override int GetHashCode()
        {
            // Hashes the same six fields Equals compares, keeping equal servers on equal hash
            // codes.
            return (Url, Name, Domain, ClientId, RedirectUri, Audience).GetHashCode();
        }

        /// <summary>
        /// Determines whether two <see cref="Server"/> objects have the same value.
        /// </summary>
        /// <param name="left">The left-hand side of the comparison.</param>
        /// <param name="right">The right-hand side of the comparison.</param>
        /// <returns>
        /// <c>true</c> if the values of <paramref name="left"/> and <paramref name="right"/> are equal; otherwise, <c>false</c>.
        /// </returns>
        public static bool operator ==(Server left, Server right)
        {
            // Handles null on the left so comparing a possibly null Server with == never throws.
            if (left is null)
                return right is null;
            return left.Equals(right);
        }

        /// <summary>
        /// Determines whether two <see cref="Server"/> objects have different values.
        /// </summary>
        /// <param name="left">The left-hand side of the comparison.</param>
        /// <param name="right">The right-hand side of the comparison.</param>
        /// <returns>
        /// <c>true</c> if the values of <paramref name="left"/> and <paramref name="right"/> are not equal; otherwise, <c>false</c>.
        /// </returns>
        public static bool operator !=(Server left, Server right)
        {
            return !(left == right);
        }
    }
}
