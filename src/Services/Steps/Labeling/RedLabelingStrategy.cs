/*
 * Creates server labels for a red tool's views, resuming at context.LastViewIndex. For RedFast and
 * RedFailure tools, each view's region images are merged into one grayscale picture. That picture
 * is sized to the first ROI cell, uploaded into a pre-reserved blob and labeled with its first
 * region's category, while views tagged good get the Background category. Other red tools get an
 * OK or NG category per view, chosen by the view's tag. Progress is reported within the range from
 * baseProgress to nextProgress.
 */
using Newtonsoft.Json.Linq;
using OnevisionConverter.Services.ExportModels;
using OnevisionConverter.Services.Models;
using OnevisionConverter.VisionBuilder;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Media.Imaging;
using ViDi2;
using ViDi2.Training;
using ViDi2.UI;
using Size = ViDi2.Size;

namespace OnevisionConverter.Services.Steps.Labeling
{
    public sealed class RedLabelingStrategy: ILabelingStrategy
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
            // Class names are unique here because ToolExporter keeps only distinct names;
            // ToDictionary throws on a repeated name. Regions whose class has no entry keep their
            // current CategoryId.
            if (tool.ToolType == ToolType.RedFast || tool.ToolType == ToolType.RedFailure)
            {
                var classMap = tool.Classes
                    .ToDictionary(c => c.Name, c => c.CategoryId);

                foreach (var v in tool.Views)
                {
                    // Every view is expected to be RedViewData, since the cast result is
                    // dereferenced without a check.
                    var redView = v as RedViewData;
                    foreach (var r in redView.RegionImages)
                    {
                        if (classMap.TryGetValue(r.ClassName, out var id))
                            r.CategoryId = id;
                    }
                }

                return await CreateRedSupervisedLabelsAsync(context, nodeId, datasetId, tool, token,
                    baseProgress, nextProgress, context.LastViewIndex);
            }
            return await CreateRedUnSupervisedLabelsAsync(context, nodeId, datasetId, tool.Views, token,
                baseProgress, nextProgress, context.LastViewIndex);
        }
        private async Task<int> CreateRedSupervisedLabelsAsync(
            ConversionContext context,
            string nodeId,
            string datasetId,
            ToolData toolData,
            CancellationToken token,
            double baseProgress,
            double nextProgress,
            int startViewIndex)
        {
            var views = toolData.Views.ToList();
            bool hasSeparatedView = toolData.HasSeparatedView;
            var roi = toolData.RoisData.ROIs.FirstOrDefault();

            // Counts one unit per region image plus one for each view tagged good, compared
            // without case. This total sizes both the blob reservation and the progress fraction.
            int totalRegions = views.Sum(v =>
            {
                var c = v as RedViewData;
                int r = c.RegionImages.Count();
                return r + (c.LabelTag.Equals("good", StringComparison.OrdinalIgnoreCase) ? 1 : 0);
            });
            // With nothing to label, all views are reported as done.
            if (totalRegions == 0) return views.Count;

            // Units belonging to views handled in an earlier run, so resumed progress continues
            // from there.
            int processedRegionsBefore = views.Take(startViewIndex).Sum(v =>
            {
                var c = v as RedViewData;
                var r = c.RegionImages.Count();
                return r + (c.LabelTag.Equals("good", StringComparison.OrdinalIgnoreCase) ? 1 : 0);
            });

            var allBlobs = new List<BlobResource>();
            int offset = 0;
            // Blobs are reserved at most 1000 per request, so 2500 units ask for 1000, 1000 and
            // 500. A null or short batch throws before any label is written.
            while (offset < totalRegions)
            {
                int batchCount = Math.Min(1000, totalRegions - offset);
                var batch = await context.Api.CreateBlobAsync(context.ProjectId, batchCount, token);
                if (batch == null || batch.Count != batchCount)
                    throw new Exception("Batch blob count mismatch in CreateRedSupervisedLabelsAsync.");

                allBlobs.AddRange(batch);
                offset += batchCount;
            }

            if (allBlobs.Count != totalRegions)
                throw new Exception("Total region image count is not equal to BlobResources");

            var categories = await context.Api.GetCategoriesAsync(context.ProjectId, nodeId, token);
            // Views tagged good get this category. When the server has no category named
            // Background it is null, and those views get no label.
            string backgroundCategoryId = categories.FirstOrDefault(x => (string)x["name"] == "Background")?["category_id"]?.ToString();

            int blobIndex = 0;
            // blobIndex restarts at 0 on every call, so a resumed run takes blobs from the start
            // of its new reservation.
            for (int viewIndex = context.LastViewIndex; viewIndex < views.Count(); viewIndex++)
            {
                var v = views.ElementAt(viewIndex) as RedViewData;
                token.ThrowIfCancellationRequested();

                if (v.LabelTag.Equals("good", StringComparison.OrdinalIgnoreCase))
                {
                    v.CategoryId = backgroundCategoryId;
                    if (v.CategoryId != null)
                    {
                        await context.Api.CreateLabelsByCategoryIdAsync(context.ProjectId, nodeId, datasetId, v.ViewId, v.CategoryId, token);
                    }
                    // Good views skip the upload and do not advance LastViewIndex.
                    continue;
                }

                // Views without region images are skipped without a label.
                if (v.RegionImages == null || v.RegionImages.Count == 0) continue;
                var firstRegion = v.RegionImages.First();
                string mergedClassName = firstRegion.ClassName;
                // The merged image gets one label, taken from the first region's category even
                // when the regions belong to different classes.
                string mergedCategoryId = firstRegion.CategoryId;
                BitmapSource mergedImage = null;
                BitmapSource bitmapSource = null;
                try
                {
                    mergedImage = MergeRegionImages(toolData.Tool, v.RegionImages);
                    bitmapSource = AdjustBitmapSize(mergedImage, roi, hasSeparatedView);
                    string imageName = $"regionimage_{blobIndex}";
                    var blob = allBlobs[blobIndex];
                    await UploadAndLabelAsync(context, nodeId, datasetId, v.ViewId, blob, bitmapSource, imageName, mergedCategoryId, token);
                    // LastViewIndex moves past this view only after its upload and label succeed,
                    // so a view that throws is tried again on resume.
                    ReportProgress(context, ++blobIndex, processedRegionsBefore, totalRegions, baseProgress, nextProgress);
                    context.LastViewIndex = viewIndex + 1;
                }
                finally
                {
                    // Dropping both references before the periodic collection lets this view's
                    // bitmaps be reclaimed.
                    mergedImage = null;
                    bitmapSource = null;
                    PerformPeriodicGC(blobIndex);
                }
            }
            return views.Count;
        }

        /// <summary>
        /// Reads each region's image from the red database by key and class name, then merges the
        /// grayscale images into one bitmap.
        /// </summary>
        private BitmapSource MergeRegionImages(ITool tool, IEnumerable<RegionImageData> regions)
        {
            return BitmapHelper.MergeGrayScaleImages(
            regions.Select(r => ((IRedDatabase)tool.Database).GetRegionsImage(r.Key, r.ClassName).BitmapSource()).ToList()
            );
        }

        /// <summary>
        /// Sizes the merged image to the ROI cell through BitmapHelper.ExpandBitmap, with the cell
        /// size truncated to whole pixels.
        /// </summary>
        private BitmapSource AdjustBitmapSize(BitmapSource mergedImage, (Size Size, Vector Offset) roi, bool hasSeparatedView)
        {
            return BitmapHelper.ExpandBitmap(mergedImage, (int)roi.Size.Width, (int)roi.Size.Height);
        }

        private async Task UploadAndLabelAsync(
            ConversionContext context,
            string nodeId,
            string datasetId,
            string viewId,
            BlobResource blob,
            BitmapSource bitmapSource,
            string imageName,
            string categoryId,
            CancellationToken token)
        {
            // Encodes the image as PNG and rewinds the stream so the upload reads from the start.
            // The returned image id is then labeled with the category at count 1, and the stream
            // is disposed after both calls.
            using (var imageStream = BitmapHelper.ToStream(bitmapSource, "png", 1))
            {
                imageStream.Position = 0;
                string imageId = await context.Api.UploadImageAsync(
                    context.ProjectId, blob, imageStream, imageName, bitmapSource.Metadata, token);

                await context.Api.CreateLabelsByRegionImagesAsync(
                    context.ProjectId, nodeId, datasetId, viewId, new KeyValuePair<string, int>(categoryId, 1), imageId, token);
            }
        }

        private void ReportProgress(ConversionContext context, int blobIndex, int processedRegionsBefore, int totalRegions, double baseProgress, double nextProgress)
        {
            // Example: base 40, next 80, 200 units done earlier and 50 uploads now, out of 1000:
            // 40 + 40 × 0.25 = 50.
            int current = processedRegionsBefore + blobIndex;
            double progress = baseProgress + (nextProgress - baseProgress) * ((double)current / totalRegions);
            context.Progress?.Report(new ProgressInfo
            {
                Progress = (int)progress,
                Message = $"Creating red labels {current}/{totalRegions}..."
            });
        }

        /// <summary>
        /// Runs a full collection every interval uploads. blobIndex 20, 40 and so on trigger it,
        /// and so does 0 when the first view throws before uploading.
        /// </summary>
        private void PerformPeriodicGC(int blobIndex, int interval = 20)
        {
            if (blobIndex % interval == 0)
            {
                GC.Collect();
                GC.WaitForPendingFinalizers();
            }
        }

        private async Task<int> CreateRedUnSupervisedLabelsAsync(
            ConversionContext context,
            string nodeId,
            string datasetId,
            IEnumerable<BaseViewData> views,
            CancellationToken token,
            double baseProgress,
            double nextProgress,
            int startViewIndex)
        {

            // Categories are matched by exact name, and a missing OK or NG throws before any view
            // is labeled.
            var categories = await context.Api.GetCategoriesAsync(context.ProjectId, nodeId, token);
            string goodCategoryId = categories.FirstOrDefault(x => (string)x["name"] == "OK")?["category_id"]?.ToString();
            string badCategoryId = categories.FirstOrDefault(x => (string)x["name"] == "NG")?["category_id"]?.ToString();

            if (string.IsNullOrEmpty(badCategoryId) || string.IsNullOrEmpty(goodCategoryId))
                throw new Exception("NG/OK categories not found on server for red tool.");

            var viewList = views.ToList();
            int totalViews = viewList.Count;


            for (int viewIndex = startViewIndex; viewIndex < totalViews; viewIndex++)
            {
                var v = viewList[viewIndex] as RedViewData;
                token.ThrowIfCancellationRequested();
                // Tags are compared without case. Any other tag leaves the view's CategoryId as it
                // was, and the view is labeled only when that is not null.
                if (!string.IsNullOrEmpty(v.LabelTag) && v.LabelTag.Equals("good", StringComparison.OrdinalIgnoreCase))
                    v.CategoryId = goodCategoryId;
                else if (!string.IsNullOrEmpty(v.LabelTag) && v.LabelTag.Equals("bad", StringComparison.OrdinalIgnoreCase))
                    v.CategoryId = badCategoryId;


                if (v.CategoryId != null)
                {
                    await context.Api.CreateLabelsByCategoryIdAsync(context.ProjectId, nodeId, datasetId, v.ViewId, v.CategoryId, token);
                }
                // Advanced for every view, labeled or not, so a resume starts after it.
                context.LastViewIndex = viewIndex + 1;

                // Example: base 40, next 80, with view 3 of 10 done: 40 + 40 × 0.3 = 52.
                double current = baseProgress + (nextProgress - baseProgress) * ((viewIndex + 1) / (double)totalViews);
                context.Progress?.Report(new ProgressInfo
                {
                    Progress = (int)current,
                    Message = $"Creating red labels {viewIndex + 1}/{totalViews}..."
                });
            }

            // Returns the full view count, including views handled in an earlier run.
            return totalViews;
        }
    }
}
