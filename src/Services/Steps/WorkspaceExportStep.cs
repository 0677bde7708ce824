/*
 * Exports the selected tool's workspace data into the context, then checks it against the
 * account's subscription limits. The export runs on a thread-pool thread. A null export returns a
 * failure. A failed limit check is returned unchanged. The step index is set only when both checks
 * pass. Cancellation becomes a Cancel result, and any other exception becomes a Failed result
 * carrying its message.
 */
using OneVisionConverter.Services.Steps;
using OneVisionConverter.VisionBuilder.Types;
using OnevisionConverter.Services.ExportModels;
using OnevisionConverter.Services.Export;
using OnevisionConverter.Services.Models;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using ViDi2;

namespace OnevisionConverter.Services.Steps
{
    public sealed class WorkspaceExportStep : IConversionStep
    {
        public string Name => "Export Workspace";

        public async Task<UploadResult> ExecuteAsync(ConversionContext context, CancellationToken token)
        {
            try
            {
                context.Progress?.Report(new ProgressInfo
                {
                    Progress = context.Percent(0),
                    Message = "Exporting workspace..."
                });

                var exporter = new WorkspaceExportService(context.Workspace);
                // The token passed to Task.Run can only stop the export before it starts. The
                // export call itself does not receive the token.
                context.WorkspaceData = await Task.Run(() => exporter.Export(context.SelectedTool), token);

                if (context.WorkspaceData == null)
                    return UploadResult.Failed("Workspace export returned null.");

                // Limits are fetched after the export, because the validation compares them with
                // the exported stream data.
                List<LimitInfo> subscriptionSummaryResponse = await context.Api.GetSubscriptionSummaryAsync(token);

                var validationResult = LimitValidator.ValidateAll(subscriptionSummaryResponse, context.WorkspaceData.StreamData);
                // The validator's own result is returned as is, so its failure message reaches the
                // caller.
                if (!validationResult.IsSuccess)
                    return validationResult;

                context.CurrentStepIndex = 1;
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
