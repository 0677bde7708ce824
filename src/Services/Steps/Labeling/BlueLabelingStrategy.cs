/*
 * Creates box labels for the views of one tool and reports progress as it goes. It first fetches
 * the node's categories and sets the tool's training mode from its Oriented and Scaled flags. It
 * then walks the views from context.LastViewIndex and posts each view's features as box labels.
 * After each labeled view it moves LastViewIndex forward, so a rerun with the same context resumes
 * after it. It returns the total view count, including views it skipped.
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
    public sealed class BlueLabelingStrategy : ILabelingStrategy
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
            // This runs once before the loop, so it is sent again even when a rerun resumes
            // partway through the views.
            await context.Api.UpdateBlueTrainingModeByPropertiesIdAsync(context.ProjectId, tool.ToolId, tool.Oriented, tool.Scaled, token);

            for (var viewIndex = context.LastViewIndex; viewIndex < totalViews; viewIndex++)
            {
                var v = viewList[viewIndex] as BlueViewData;
                token.ThrowIfCancellationRequested();

                // A view without features gets no label and no progress report, and LastViewIndex
                // is not moved for it.
                if (v.Features == null)
                {
                    continue;
                }

                await context.Api.CreateLabelsBoxByCategoryIdAsync(context.ProjectId, nodeId, datasetId, v.ViewId, categories, v.Features, token);
                context.LastViewIndex = viewIndex + 1;

                // Progress is scaled linearly into [baseProgress, nextProgress]. For example, base
                // 10, next 50, viewIndex 1 of 4 views gives 10 + 40 × 0.5 = 30.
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
