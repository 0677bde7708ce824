/*
 * Process-wide single-slot store for the current UserSession, reached through Instance. Storing a
 * session replaces any earlier one. The lookups return a user name or token only when the stored
 * session is valid for the server asked about, and an empty string otherwise.
 */
using OneVisionConverter.VisionBuilder.Types;

namespace OneVisionConverter.VisionBuilder
{
    public class UserSessionCache : IUserSessionCache
    {
        private UserSession _userSession;

        public static UserSessionCache Instance { get; } = new UserSessionCache();

        public bool IsLoggedInFor(Server server)
        {
            return _userSession?.IsValidFor(server) ?? false;
        }

        public string GetAccessTokenFor(Server server)
        {
            // The field is read once into a local, so the check and the read use the same session
            // even if another session is stored meanwhile.
            UserSession session = _userSession;
            return session?.IsValidFor(server) ?? false ? session.AccessToken : "";
        }

        /// <summary>
        /// Returns the server even when its session has expired.
        /// </summary>
        public Server LastLoggedInServer => _userSession?.Server;

        public string GetUserNameFor(Server server)
        {
            UserSession session = _userSession;
            return session?.IsValidFor(server) ?? false ? session.UserName : "";
        }

        public void StoreSession(UserSession userSession)
        {
            _userSession = userSession;
        }

        public UserSession GetSession() => _userSession;

        public void ClearSession()
        {
            _userSession = null;
        }
    }
}
