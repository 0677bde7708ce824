/*
 * Creates box labels from each view's features, using the node's categories. It starts at
 * context.LastViewIndex and moves that index past every view it labels, so a rerun with the same
 * context resumes. Unlike the other box strategy, it sends no training-mode update first. Progress
 * is spread between baseProgress and nextProgress, and the total view count is returned.
 */
using Newtonsoft.Json.Linq;
using OnevisionConverter.Services.ExportModels;
using OnevisionConverter.Services.Models;
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace OnevisionConverter.Services.Steps.Labeling
{
    public sealed class BlueReadLabelingStrategy : ILabelingStrategy
    {
        public async Task<int> ExecuteAsync(
            ConversionContext context,
            ToolData tool,
            string nodeId,
            string datasetId,
            double baseProgress,
            double nextProgress,
            CancellationToken token)
        {
            var categories = await context.Api.GetCategoriesAsync(context.ProjectId, nodeId, token);

            var viewList = tool.Views.ToList();
            var totalViews = viewList.Count;

            // Resuming from LastViewIndex means views labeled in an earlier run are not posted
            // twice.
            for (var viewIndex = context.LastViewIndex; viewIndex < totalViews; viewIndex++)
            {
                var v = viewList[viewIndex] as BlueViewData;
                token.ThrowIfCancellationRequested();

                // Views with no features are skipped and do not move LastViewIndex or report
                // progress.
                if (v.Features == null)
                {
                    continue;
                }

                await context.Api.CreateLabelsBoxByCategoryIdAsync(context.ProjectId, nodeId, datasetId, v.ViewId, categories, v.Features, token);
                context.LastViewIndex = viewIndex + 1;

                // For example, base 0, next 100, viewIndex 2 of 5 views gives 0 + 100 × 3/5 = 60.
                var current = baseProgress + (nextProgress - baseProgress) * ((viewIndex + 1.0) / totalViews);
                context.Progress?.Report(new ProgressInfo
                {
                    Progress = (int)current,
                    Message = $"Creating blue labels {viewIndex + 1}/{totalViews}..."
                });
            }

            return totalViews;
        }
    }
}
