/*
 * Holds the fixed Server entries the converter can target: three production regions, one staging
 * server and two development servers.
 */
using OneVisionConverter.VisionBuilder.Types;

namespace OneVisionConverter
{
    static class VisionBuilderConfig
    {
        /// <summary>
        /// Static readonly, so each entry is one shared instance for the life of the process.
        /// </summary>
        public static readonly Server ProductionUSServer = new Server("https://us.portal.example/production/eus-0", "us.portal.example", "login.us.portal.example", "<US_CLIENT_ID>", "https://us.portal.example", "https://us.portal.example");
        public static readonly Server ProductionEUServer = new Server("https://eu.portal.example/production/gwc-0", "eu.portal.example", "login.eu.portal.example", "<EU_CLIENT_ID>", "https://eu.portal.example", "https://eu.portal.example");
        public static readonly Server ProductionAsiaServer = new Server("https://ap.portal.example/production/kc-0", "ap.portal.example", "login.ap.portal.example", "<AP_CLIENT_ID>", "https://ap.portal.example", "https://ap.portal.example");
        public static readonly Server StagingServer = new Server("https://staging.nonprod.example/staging/eus-0", "Staging", "staging-auth.example", "<STAGING_CLIENT_ID>", "https://staging.nonprod.example", "https://staging.nonprod.example");
        /// <summary>
        /// StableServer and MasterServer share their second, third, fourth and sixth arguments and
        /// differ only in their first and fifth.
        /// </summary>
        public static readonly Server StableServer = new Server("https://development.nonprod.example/development/eus-0/stable", "Development", "dev-auth.example", "<DEV_CLIENT_ID>", "https://stable.nonprod.example", "https://development.nonprod.example");
        public static readonly Server MasterServer = new Server("https://development.nonprod.example/development/eus-0/master", "Development", "dev-auth.example", "<DEV_CLIENT_ID>", "https://master.nonprod.example", "https://development.nonprod.example");
    }
}
