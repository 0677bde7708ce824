namespace OneVisionConverter.VisionBuilder.Exceptions
{
    using System;
    using System.Net;

    /// <summary>
    /// Thrown for general API errors in Vision Builder
    /// </summary>
    public class VisionBuilderApiException : Exception
    {
        public VisionBuilderApiException() { }

        public VisionBuilderApiException(string message) : base(message) { }
    }

    /// <summary>
    /// Thrown when an HTTP error occurs in a Vision Builder API request.
    /// </summary>
    public class VisionBuilderApiHttpException : Exception
    {
        public HttpStatusCode StatusCode { get; private set; }
        public VisionBuilderApiHttpException(string message, HttpStatusCode httpStatusCode, Exception innerException = null)
            : base(message, innerException) => StatusCode = httpStatusCode;
    }
}
