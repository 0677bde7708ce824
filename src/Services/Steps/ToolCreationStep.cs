/*
 * Creates a remote tool for each exported tool that lacks an id, then applies that tool's ROIs and
 * waits for the resulting execution to complete. The tool id and execution id are written back
 * onto each tool. A rerun with the same context therefore skips tools that were already created or
 * already applied. The step index is set only after every tool has both ids. Cancellation and
 * other failures become UploadResult values instead of exceptions.
 */
using Newtonsoft.Json.Linq;
using OnevisionConverter.VisionBuilder.Types;
using OnevisionConverter.Services.ExportModels;
using OnevisionConverter.Services.Models;
using System;
using System.Threading;
using System.Threading.Tasks;
using ViDi2;

namespace OnevisionConverter.Services.Steps
{
    public sealed class ToolCreationStep : IConversionStep
    {
        public string Name => "Create Tools";

        public async Task<UploadResult> ExecuteAsync(ConversionContext context, CancellationToken token)
        {
            try
            {
                context.Progress?.Report(new ProgressInfo
                {
                    Progress = context.Percent(4),
                    Message = "Creating tools..."
                });

                foreach (var tool in context.WorkspaceData.StreamData.Tools)
                {
                    var toolName = tool.Name;
                    // The tool type is converted for every tool, but it is only used when a tool
                    // still needs to be created.
                    var toolType = ConvertToolType(tool.ToolType);

                    if (string.IsNullOrEmpty(tool.ToolId))
                    {
                        var toolId = await context.Api.CreateToolAsync(
                            context.ProjectId, context.ToolChainId, toolName, toolType, token);

                        // Operation stores the converted type string alongside the new id.
                        tool.ToolId = toolId;
                        tool.Operation = toolType;
                    }
                    // This is checked apart from tool creation, so a tool created in an earlier
                    // run whose ROI step failed is retried here without being created again.
                    if (string.IsNullOrEmpty(tool.ExecutionId))
                    {
                        context.Progress?.Report(new ProgressInfo
                        {
                            Progress = context.Percent(4),
                            Message = "Apply ROI..."
                        });
                        var executionId = await WaitForExecutionCompletedWithRetryAsync(
                                context, tool.ToolId, tool.RoisData, token);
                        tool.ExecutionId = executionId;
                    }
                }
                // This runs only after every tool in the loop has both a tool id and an execution
                // id.
                context.CurrentStepIndex = 5;
                return UploadResult.Success();
            }
            catch (OperationCanceledException)
            {
                // This also catches cancellation raised inside the retry delays and by the
                // per-event token checks.
                return UploadResult.Cancel();
            }
            catch (Exception ex)
            {
                // This includes the exception thrown after all ROI attempts are used up; its
                // message becomes the failure text.
                return UploadResult.Failed(ex.Message);
            }
        }

        /// <summary>
        /// Each attempt creates a new execution, reads its status events, and returns the execution
        /// id once a "completed" state appears. A failed create, an "error" state or a stream with
        /// no final state each uses up one of 100 attempts. A 15-second wait follows each failed
        /// attempt, so a run that never succeeds waits at least 25 minutes before throwing.
        /// </summary>
        private async Task<string> WaitForExecutionCompletedWithRetryAsync(
            ConversionContext context,
            string toolId,
            ROIsData roisData,
            CancellationToken token)
        {
            var retryCount = 0;

            // A stream that ends without "completed" or "error" counts as a failed attempt too.
            while (retryCount < 100)
            {
                string executionId;
                try
                {
                    // Step 1: 建立 execution
                    executionId = await context.Api.CreateROIsAsync(
                        context.ProjectId, toolId, roisData, token);
                }
                catch (Exception ex)
                {
                    // A failed create counts against the same 100-attempt budget as an execution
                    // that reports an error.
                    retryCount++;
                    context.Progress?.Report(new ProgressInfo
                    {
                        Progress = context.Percent(4),
                        Message = $"Retry applying ROI, {retryCount}/100: {ex.Message}"
                    });
                    await Task.Delay(15000, token);
                    continue;
                }

                // Step 2: 訂閱 status stream 直到 completed 或 error
                var statusEvents = await context.Api.GetStatusStreamAsync(
                    context.ProjectId, toolId, executionId, token);
                var hasError = false;
                string errorMsg = null;

                // Cancellation is checked once per status event, so a long stream can be stopped
                // between events.
                foreach (var status in statusEvents)
                {
                    token.ThrowIfCancellationRequested();

                    var statusObj = status["status"] as JObject;
                    var state = statusObj?["state"]?.ToString();

                    context.Progress?.Report(new ProgressInfo
                    {
                        Progress = context.Percent(4),
                        Message = $"ROI: {state ?? "unknown"}"
                    });

                    // The method returns at the first "completed", and no further events are read.
                    if (state == "completed")
                        return executionId;

                    if (state == "error")
                    {
                        // The message is taken from error_message, then from description, then
                        // from a fixed text.
                        errorMsg = statusObj?["error_message"]?.ToString()
                                   ?? statusObj?["description"]?.ToString()
                                   ?? "Tool execution failed.";
                        hasError = true;
                        break;
                    }
                }

                // When there is no error flag, the loop ended because the stream ran out of events
                // without a final state.
                if (!hasError)
                    errorMsg = "The status stream ended before the execution finished.";

                // 走到這邊代表是 error，進入 retry
                retryCount++;
                context.Progress?.Report(new ProgressInfo
                {
                    Progress = context.Percent(4),
                    Message = $"Retry applying ROI, {retryCount}/100: {errorMsg}"
                });
                await Task.Delay(15000, token);
            }
            // This is reached only after 100 failed attempts; ExecuteAsync turns it into a Failed
            // result.
            throw new Exception("Failed to apply ROI.");
        }
        /// <summary>
        /// Maps the source tool type to the remote tool type string. Any type not listed falls back
        /// to the classifier type instead of throwing.
        /// </summary>
        private string ConvertToolType(ToolType toolType)
        {
            switch (toolType)
            {
                // Classification
                case ToolType.ClassificationUnit1:
                case ToolType.ClassificationUnit4:
                    return VisionBuilderToolType.Classifier.Value;
                // Segmentation
                case ToolType.SegmentationUnit1:
                case ToolType.SegmentationUnit4:
                    return VisionBuilderToolType.Segmenter.Value;
                case ToolType.AnomalyDetectionUnit_Experimental:
                    return VisionBuilderToolType.AnomalyDetector.Value;
                // Blue
                case ToolType.Locate:
                    return VisionBuilderToolType.Locator.Value;
                // Blue read
                case ToolType.Measure:
                    return VisionBuilderToolType.OCR.Value;
                default:
                    return VisionBuilderToolType.Classifier.Value;
            }
        }
    }
}
