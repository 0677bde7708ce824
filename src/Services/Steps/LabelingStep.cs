/*
 * Transfers the labels of each exported tool onto the server project. It fetches the project's
 * tool description JSON once. For each tool it finds the server tool by ID and the node whose name
 * contains the tool's operation, maps view sample names to server sample IDs, creates missing
 * categories and fills missing view IDs. It then runs the labeling strategy chosen by tool type.
 * LastToolIndex lets a retry skip finished tools. Progress spans Percent(5) to 100, split evenly
 * across tools.
 */
using OnevisionConverter.Services.Steps.Labeling;
using OnevisionConverter.Services.Models;
using OnevisionConverter.VisionBuilder;
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using OnevisionConverter.Services.ExportModels;
using Newtonsoft.Json.Linq;

namespace OnevisionConverter.Services.Steps
{
    public sealed class LabelingStep : IConversionStep
    {
        public string Name => "Labeling";

        public async Task<UploadResult> ExecuteAsync(ConversionContext context, CancellationToken token)
        {
            try
            {
                double baseLabeling = context.Percent(5);
                double nextLabeling = 100;

                context.Progress?.Report(new ProgressInfo
                {
                    Progress = (int)baseLabeling,
                    Message = "Preparing to label data..."
                });

                // The JSON is fetched once per execution and parsed again for each tool.
                string toolsJson = await context.Api.GetToolsAsync(context.ProjectId, token);

                var toolsList = context.WorkspaceData.StreamData.Tools.ToList();
                int totalTools = toolsList.Count;
                int toolIndex = context.LastToolIndex;

                for (; toolIndex < totalTools; toolIndex++)
                {
                    ToolData tool = toolsList[toolIndex];
                    var root = JObject.Parse(toolsJson);
                    // A tool with no matching server tool, or no matching node, is skipped without
                    // an error and gets no labels.
                    var toolInfo = root["tools"]?.FirstOrDefault(t => (string)t["tool_id"] == tool.ToolId);
                    if (toolInfo == null)
                        continue;

                    // The match is a case-insensitive substring test and the first hit wins; for
                    // example, operation "Segment" would match a node named "Segment Defects".
                    var node = toolInfo["nodes"]?.FirstOrDefault(n =>
                        ((string)n["name"])?.IndexOf(tool.Operation, StringComparison.OrdinalIgnoreCase) >= 0);
                    if (node == null)
                        continue;

                    string nodeId = (string)node["node_id"];
                    string datasetId = (string)node["dataset_id"];

                    // The mapping is re-fetched for each tool. A view whose sample name is missing
                    // from it keeps its previous SampleId.
                    var sampleIdMapping = await context.Api.GetSampleIdMappingAsync(context.ProjectId, token);
                    foreach (var view in tool.Views)
                    {
                        if (sampleIdMapping.TryGetValue(view.SampleName, out string id))
                            view.SampleId = id;
                    }

                    foreach (var cls in tool.Classes)
                    {
                        // Category IDs are stored on the class objects, so on a retry over the
                        // same WorkspaceData, categories already created are not created again.
                        if (string.IsNullOrEmpty(cls.CategoryId))
                        {
                            string categoryId = await context.Api
                                .CreateCategoryAsync(context.ProjectId, nodeId, cls.Name, tool.ToolType, token);
                            cls.CategoryId = categoryId;
                        }
                    }

                    if (tool.Views.Any(v => string.IsNullOrEmpty(v.ViewId)))
                        await LabelingShared.FillViewIdsAsync(context, nodeId, datasetId, tool.Views, token);

                    // After the fill, any view still lacking an ID fails the whole step.
                    if (tool.Views.Any(v => string.IsNullOrEmpty(v.ViewId)))
                        throw new Exception("Some views do not have ViewId after FillViewIdsAsync.");

                    // For example, with a base of 50 and 4 tools, the tool at index 1 spans 62.5
                    // to 75.
                    double toolBase = baseLabeling + ((nextLabeling - baseLabeling) * ((double)toolIndex / totalTools));
                    double toolNext = baseLabeling + ((nextLabeling - baseLabeling) * ((double)(toolIndex + 1) / totalTools));
                    ILabelingStrategy strategy = LabelingStrategyFactory.Create(tool.ToolType);
                    context.LastViewIndex = await strategy.ExecuteAsync(
                        context,
                        tool,
                        nodeId,
                        datasetId,
                        toolBase,
                        toolNext,
                        token);
                    // Once a tool finishes, the counters move to the next tool, starting again at
                    // view 0.
                    context.LastToolIndex = toolIndex + 1;
                    context.LastViewIndex = 0;
                }
                context.Progress?.Report(new ProgressInfo
                {
                    Progress = (int)nextLabeling,
                    Message = "Labeling completed."
                });

                // 6 equals the number of steps, so a later Retry runs nothing and reports
                // completion.
                context.CurrentStepIndex = 6;

                return UploadResult.Success();
            }
            catch (OperationCanceledException)
            {
                return UploadResult.Cancel();
            }
            catch (Exception ex)
            {
                return UploadResult.Failed($"Labeling failed: {ex.Message}");
            }
        }
    }
}
