/*
 * Uploads every sample image of the exported workspace to the project. In batches of up to 30, it
 * asks the server for that many blobs, encodes each sample as PNG and uploads it into its blob
 * with the bitmap's metadata. Each returned image ID and sample name goes into
 * context.UploadedImages, which the register step consumes. LastUploadIndex advances after each
 * image, so a retry restarts at the first image not yet uploaded and requests a fresh blob batch.
 * Progress runs from Percent(2) to Percent(3).
 */
using OnevisionConverter.Services.ExportModels;
using OnevisionConverter.Services.Models;
using OnevisionConverter.VisionBuilder;
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Media.Imaging;
using ViDi2.UI;

namespace OnevisionConverter.Services.Steps
{
    public sealed class ImageUploadStep : IConversionStep
    {
        public string Name => "Upload Images";

        public async Task<UploadResult> ExecuteAsync(ConversionContext context, CancellationToken token)
        {
            var sampleImages = context.WorkspaceData.StreamData.SampleImages;
            // An empty or missing sample list fails the step before any server call.
            if (sampleImages == null || sampleImages.Count == 0)
                return UploadResult.Failed("No sample images found in the workspace.");

            try
            {
                context.Progress?.Report(new ProgressInfo
                {
                    Progress = context.Percent(2),
                    Message = "Preparing to upload images..."
                });

                int totalImages = sampleImages.Count;

                double baseUpload = context.Percent(2);
                double nextUpload = context.Percent(3);

                int uploaded = context.LastUploadIndex;

                while (uploaded < totalImages)
                {
                    token.ThrowIfCancellationRequested();
                    // For example, 70 images give batches of 30, 30 and 10.
                    int batchCount = Math.Min(30, totalImages - uploaded);
                    var batchImages = sampleImages.Skip(uploaded).Take(batchCount).ToList();

                    var blobBatch = await context.Api
                        .CreateBlobAsync(context.ProjectId, batchCount, token);

                    // Blobs are paired with images by position, so the counts must match exactly.
                    if (blobBatch == null || blobBatch.Count() != batchCount)
                        throw new Exception("Blob batch creation failed or count mismatch.");

                    var blobList = blobBatch.ToList();
                    for (int i = 0; i < batchCount; i++)
                    {
                        token.ThrowIfCancellationRequested();

                        var sample = batchImages[i];
                        var blob = blobList[i];

                        // For workspaces with separated views, the image comes from the selected
                        // tool's view database; otherwise it comes from the stream database. A
                        // separated-view workspace therefore needs SelectedTool set.
                        bool hasSeparatedView = context.WorkspaceData.StreamData.HasSeparatedView;
                        string imageName = sample.SampleName;
                        BitmapSource sampleBitmapSource = null;
                        try
                        {
                            sampleBitmapSource = hasSeparatedView
                                ? context.SelectedTool.Database.GetViewImage(sample.SampleKey, "").BitmapSource()
                                : context.WorkspaceData.StreamData.Stream.Database.GetImage(sample.SampleKey, "").BitmapSource();
                            // ToStream is called with its defaults (PNG, no pixel rewrite), and
                            // the using block disposes the stream once the upload returns.
                            using (Stream imageStream = BitmapHelper.ToStream(sampleBitmapSource))
                            {
                                string imageId = await context.Api
                                    .UploadAndRegisterImagesAsync(
                                        context.ProjectId,
                                        blob,
                                        imageStream,
                                        imageName,
                                        sampleBitmapSource.Metadata,
                                        token);

                                // If an image ID is returned twice, the first name is kept but the
                                // counter still advances. UploadedImages can therefore hold fewer
                                // entries than the number of images uploaded.
                                if (!context.UploadedImages.ContainsKey(imageId))
                                    context.UploadedImages.Add(imageId, imageName);

                                // The index moves only after a successful upload, so a failure
                                // mid-batch leaves it at the last completed image.
                                context.LastUploadIndex = ++uploaded;
                            }
                        }
                        finally
                        {
                            sampleBitmapSource = null;
                        }
                        // For example, with a range of 20 to 30, 15 of 60 uploaded gives 22.5,
                        // which the int cast reports as 22.
                        double p = baseUpload + ((nextUpload - baseUpload) * ((double)uploaded / totalImages));
                        context.Progress?.Report(new ProgressInfo
                        {
                            Progress = (int)p,
                            Message = $"Uploading image [{sample.SampleName}] {uploaded}/{totalImages}..."
                        });
                    }
                }

                // 3 is the position of ImageRegisterStep in the service's step list.
                context.CurrentStepIndex = 3;
                return UploadResult.Success();
            }
            catch (OperationCanceledException)
            {
                return UploadResult.Cancel();
            }
            catch (Exception ex)
            {
                return UploadResult.Failed(ex.Message);
            }
        }
    }
}
