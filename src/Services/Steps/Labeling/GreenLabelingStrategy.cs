/*
 * Assigns one category label to each view of a tool. It looks up the category whose name equals
 * the view's first tag and posts a label with that category id. The strategy resumes from
 * context.LastViewIndex and moves it past each labeled view. Progress is spread linearly between
 * baseProgress and nextProgress, and the total view count is returned.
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
    public sealed class GreenLabelingStrategy : ILabelingStrategy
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

            for (var viewIndex = context.LastViewIndex; viewIndex < totalViews; viewIndex++)
            {
                var v = viewList[viewIndex] as GreenViewData;
                token.ThrowIfCancellationRequested();

                // Only the first tag counts; any further tags on a view are ignored. A view with a
                // null or empty tag list is skipped without moving LastViewIndex.
                var labelTag = v.Tags?.FirstOrDefault();
                if (labelTag == null)
                {
                    continue;
                }

                // The match compares the name to the tag exactly. If no category has that name,
                // CategoryId becomes null and that null is still sent in the label call. The
                // result is also stored on the view.
                v.CategoryId = categories
                    .FirstOrDefault(x => (string)x["name"] == labelTag)?["category_id"]?.ToString();
                await context.Api.CreateLabelsByCategoryIdAsync(
                    context.ProjectId, nodeId, datasetId, v.ViewId, v.CategoryId, token);

                context.LastViewIndex = viewIndex + 1;

                // For example, base 20, next 60, viewIndex 0 of 8 views gives 20 + 40 × 1/8 = 25.
                var current = baseProgress + (nextProgress - baseProgress) * ((viewIndex + 1.0) / totalViews);
                context.Progress?.Report(new ProgressInfo
                {
                    Progress = (int)current,
                    Message = $"Creating green labels {viewIndex + 1}/{totalViews}..."
                });
            }

            return totalViews;
        }
    }
}
