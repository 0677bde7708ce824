/*
 * Outcome values for an operation: success, failure, or cancellation.
 */
namespace OnevisionConverter.Services.Models
{
    public enum Status { Success, Failed, Canceled }
}
