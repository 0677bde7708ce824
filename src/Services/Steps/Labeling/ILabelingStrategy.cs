/*
 * Contract for a labeling strategy applied to one tool's data in a conversion, given node and
 * dataset ids and a pair of progress values, returning an integer.
 */
using OnevisionConverter.Services.ExportModels;
using OnevisionConverter.Services.Models;
using System.Threading.Tasks;
using System.Threading;

namespace OnevisionConverter.Services.Steps.Labeling
{
    public interface ILabelingStrategy
    {
        Task<int> ExecuteAsync(
            ConversionContext context,
            ToolData tool,
            string nodeId,
            string datasetId,
            double baseProgress,
            double nextProgress,
            CancellationToken token);
    }
}
