/*
 * Registers the uploaded images as samples in the project in batches of 100. It sends the image-id
 * to name pairs that the upload step gathered in UploadedImages and appends the returned sample
 * IDs to context.SampleIds. It resumes from the number of sample IDs already held, so a retry
 * skips batches that finished before a failure. Progress moves linearly from Percent(3) to
 * Percent(4), and on success the next step index becomes 4.
 */
using OnevisionConverter.Services.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace OnevisionConverter.Services.Steps
{
    public sealed class ImageRegisterStep : IConversionStep
    {
        public string Name => "Register Images";

        public async Task<UploadResult> ExecuteAsync(ConversionContext context, CancellationToken token)
        {
            try
            {
                context.Progress?.Report(new ProgressInfo
                {
                    Progress = context.Percent(3),
                    Message = "Registering images in sample DB..."
                });

                var uploadedList = context.UploadedImages;
                int totalUploaded = uploadedList.Count;
                int registeredCount = context.SampleIds.Count;

                double baseRegister = context.Percent(3);
                double nextRegister = context.Percent(4);

                // Batches are picked by position with Skip/Take, so resuming relies on
                // UploadedImages yielding its entries in the same order as before.
                for (int offset = registeredCount; offset < totalUploaded; offset += 100)
                {
                    token.ThrowIfCancellationRequested();

                    // For example, 250 uploaded images give batches of 100, 100 and 50.
                    int batchCount = Math.Min(100, totalUploaded - offset);
                    var batchDict = uploadedList
                        .Skip(offset)
                        .Take(batchCount)
                        .ToDictionary(kv => kv.Key, kv => kv.Value);

                    List<string> batchResult = await context.Api
                        .AddImageSamplesAsync(context.ProjectId, batchDict, token);

                    // A missing or short reply throws before anything is appended, so a retry
                    // resends the whole batch.
                    if (batchResult == null || batchResult.Count() != batchCount)
                        throw new Exception("Sample registration batch result mismatch.");

                    context.SampleIds.AddRange(batchResult);
                    registeredCount += batchCount;

                    // For example, with a range of 30 to 40, 150 of 250 registered reports 36.
                    double regProgress = baseRegister +
                        ((nextRegister - baseRegister) * ((double)registeredCount / totalUploaded));

                    context.Progress?.Report(new ProgressInfo
                    {
                        Progress = (int)regProgress,
                        Message = $"Registering images {registeredCount}/{totalUploaded}..."
                    });
                }

                // 4 is the position of ToolCreationStep in the service's step list.
                context.CurrentStepIndex = 4;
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
