/*
 * Shape of an error body in JSON, mapping the "message", "service" and "error-type" fields onto
 * properties through Newtonsoft attributes.
 */
using Newtonsoft.Json;

namespace OnevisionConverter.VisionBuilder.Exceptions
{
    public class ResponseError
    {
        [JsonProperty("message")]
        public string Message { get; set; }

        [JsonProperty("service")]
        public string Service { get; set; }

        [JsonProperty("error-type")]
        public string ErrorType { get; set; }
    }
}
