/*
 * Adds two read-only aliases to Server: DisplayName returns Name and LoginUrl returns Audience.
 */
namespace OneVisionConverter.VisionBuilder.Types
{
    public partial class Server
    {
        public string DisplayName => Name;
        public string LoginUrl => Audience;
    }
}
