namespace OneVisionConverter.VisionBuilder.Types
{
    using Newtonsoft.Json;

    /// <summary>
    /// Describes a limit reported by the server.
    /// </summary>
    public class LimitInfo
    {
        [JsonProperty("name")]
        public string Name { get; set; }

        [JsonProperty("description")]
        public string Description { get; set; }

        /// <summary>
        /// Kept as object because the JSON value may be a number or another type.
        /// </summary>
        [JsonProperty("limit")]
        public object Limit { get; set; }

        /// <summary>
        /// Has no JSON mapping, so it is not read from the server response and must be set in code.
        /// </summary>
        public string LimitMessage { get; set; }
    }
}
