/*
 * Copies server view ids onto local view records by matching sample ids. It pages through the
 * dataset's views on the server. Each server view whose sample id matches a local view gives its
 * view_id to the next unfilled local view with that sample id.
 */
using Newtonsoft.Json.Linq;
using OnevisionConverter.Services.ExportModels;
using OnevisionConverter.Services.Models;
using System.Linq;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace OnevisionConverter.Services.Steps.Labeling
{
    internal static class LabelingShared
    {
        public static async Task FillViewIdsAsync(
               ConversionContext context,
               string nodeId,
               string datasetId,
               List<BaseViewData> toolViews,
               CancellationToken token,
               int maxRetries = 300,
               int pageSize = 100)
        {
            if (toolViews == null || toolViews.Count == 0) return;

            int offset = 0;
            // Local views are queued per sample id in list order. Two local views with the same
            // sample get the first and second matching server views in turn. Views with an empty
            // SampleId are left out and never receive a ViewId.
            var sampleMap = toolViews
                .Where(s => !string.IsNullOrEmpty(s.SampleId))
                .GroupBy(s => s.SampleId)
                .ToDictionary(g => g.Key, g => new Queue<BaseViewData>(g));

            int retryCount = 0;

            while (true)
            {
                var response = await context.Api.GetViewsAsync(
                    context.ProjectId, nodeId, datasetId, pageSize, offset, token);

                var views = response["views"]?.ToObject<List<Newtonsoft.Json.Linq.JObject>>()
                            ?? new List<Newtonsoft.Json.Linq.JObject>();

                // An empty first page is taken to mean the dataset is not yet filled. It is polled
                // every 10 seconds; with the default 300 retries that is up to about 50 minutes of
                // waiting.
                if (views.Count == 0 && offset == 0)
                {
                    retryCount++;
                    // After the retries run out, the method returns quietly, and every ViewId
                    // stays as it was.
                    if (retryCount > maxRetries)
                    {
                        break;
                    }
                    await Task.Delay(10000, token);
                    continue;
                }

                // An empty page after the first ends the paging normally.
                if (views.Count == 0 && offset > 0)
                {
                    break;
                }

                foreach (var view in views)
                {
                    var viewId = view["view_id"]?.ToString();
                    var sampleId = view["sample"]?["sample_id"]?.ToString();

                    if (string.IsNullOrEmpty(viewId) || string.IsNullOrEmpty(sampleId))
                        continue;

                    // Server views whose sample is unknown, or whose queue is already empty, are
                    // ignored.
                    if (sampleMap.TryGetValue(sampleId, out Queue<BaseViewData> queue) && queue.Count > 0)
                    {
                        var vd = queue.Dequeue();
                        vd.ViewId = viewId;
                    }
                }

                offset += pageSize;
                retryCount = 0;
            }
        }
    }
}
