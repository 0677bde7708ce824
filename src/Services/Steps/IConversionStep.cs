/*
 * Contract for one named conversion step that runs asynchronously against a shared
 * ConversionContext and reports an UploadResult.
 */
using OnevisionConverter.Services.Models;
using System.Threading.Tasks;
using System.Threading;

namespace OnevisionConverter.Services.Steps
{
    public interface IConversionStep
    {
        string Name { get; }
        Task<UploadResult> ExecuteAsync(ConversionContext context, CancellationToken token);
    }

}
