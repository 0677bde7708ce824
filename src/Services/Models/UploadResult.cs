/*
 * Carries an upload outcome built by three factories that keep IsSuccess, Status and ErrorMessage
 * consistent. Only Success sets IsSuccess to true, and a cancel is a failure with its own status.
 */
namespace OnevisionConverter.Services.Models
{
    public sealed class UploadResult
    {
        public Status Status { get; set; }

        public bool IsSuccess { get; private set; }
        public string ErrorMessage { get; private set; }

        public static UploadResult Success() =>
            new UploadResult { IsSuccess = true, Status = Status.Success };

        public static UploadResult Failed(string message) =>
            new UploadResult { IsSuccess = false, ErrorMessage = message, Status = Status.Failed };

        public static UploadResult Cancel() =>
            new UploadResult { IsSuccess = false, ErrorMessage = "Canceled", Status = Status.Canceled };
    }
}
