/*
 * Collects the export data for one stream of the workspace: the stream's identity, one sample per
 * database key with its image size, and the exported tools. With no selected tool, it takes the
 * first stream and exports every supported tool. With a selected tool, it takes that tool's stream
 * and exports only that tool. Sample sizes are filled before any tool is exported, because
 * ToolExporter builds region data from them.
 */
using OnevisionConverter.Services.ExportModels;
using OneVisionConverter.Services;
using System;
using System.Linq;
using ViDi2;
using ViDi2.Training;

namespace OnevisionConverter.Services.Export
{
    public class WorkspaceExportService
    {
        readonly IWorkspace _workspace;
        private readonly ToolExporter _toolExporter = new ToolExporter();
        public WorkspaceExportService(IWorkspace workspace)
        {
            _workspace = workspace;
        }
        public WorkspaceData Export(ITool selectedTool)
        {
            var workspaceData = new WorkspaceData
            {
                UUID = _workspace.Uuid.ToString(),
                Name = NameSanitizer.Sanitize(_workspace.UniqueName, NameType.ProjectName)
            };

            // Throws when there is no stream, e.g. when no tool is selected and the workspace has
            // no streams.
            var stream = GetStream(selectedTool) ?? throw new SystemException("stream is null");

            var streamData = new StreamData
            {
                UUID = stream.Uuid.ToString(),
                Name = stream.Name,
                Stream = stream,
                HasSeparatedView = HasSeparatedView(selectedTool),
            };

            // The tool-database branch is taken only when a tool is selected, because
            // HasSeparatedView is false for null.
            var sampleKeys = streamData.HasSeparatedView
                ? selectedTool.Database.List("", "", true)
                : stream.Database.List("", "", true);

            foreach (var key in sampleKeys)
            {
                streamData.SampleImages.Add(new SampleImageData
                {
                    SampleName = BaseViewData.GetSampleName(key, streamData.HasSeparatedView),
                    SampleKey = key
                });
            }

            if (selectedTool == null)
            {
                foreach (var s in streamData.SampleImages)
                {
                    ViewKey sampleKey = s.SampleKey;
                    var marking = streamData.Stream.Database.GetMarking(sampleKey);
                    // Without a selected tool, the size comes from the stream marking's image
                    // info.
                    s.Width = marking.ImageInfo.Width;
                    s.Height = marking.ImageInfo.Height;
                }
                foreach (var tool in stream.Tools)
                {
                    if (!IsValidToolType(tool))
                        continue;
                    streamData.Tools.Add(_toolExporter.ExportTool(tool, streamData.SampleImages, streamData.HasSeparatedView));
                }
            }
            else
            {
                // An unsupported type stops the whole export with a message naming that type.
                if (!IsValidToolType(selectedTool)) throw new InvalidOperationException($"{selectedTool.Type} type cannot be exported.");

                foreach (var s in streamData.SampleImages)
                {
                    ViewKey sampleKey = s.SampleKey;
                    var marking = selectedTool.Database.GetMarking(sampleKey);
                    // Samples without a matching view are skipped and keep the size they already
                    // had.
                    if (marking?.Views == null ||
                        sampleKey.Index >= marking.Views.Count) continue;

                    // Index -1 selects the first view.
                    var view = marking.Views[sampleKey.Index == -1 ? 0 : sampleKey.Index];
                    if (view == null)
                        continue;

                    s.Width = (int)view.Size.Width;
                    s.Height = (int)view.Size.Height;
                }
                streamData.Tools.Add(_toolExporter.ExportTool(selectedTool, streamData.SampleImages, streamData.HasSeparatedView));
            }
            
            workspaceData.StreamData = streamData;
            return workspaceData;
        }
        private IStream GetStream(ITool tool) => tool == null ? _workspace.Streams.FirstOrDefault() : tool.Stream;

        /// <summary>
        /// A child tool, or a tool whose manual region is in Special mode, has its own separated
        /// views.
        /// </summary>
        private bool HasSeparatedView(ITool tool) =>
            tool?.Parent != null ||
            tool?.RegionOfInterest is IManualRegionOfInterest roi &&
            roi.Parameters.Mode == ViDi2.ManualRegionOfInterestMode.Special;

        private bool IsValidToolType(ITool tool) =>
            tool.Type != ToolType.VicodyTraining &&
            tool.Type != ToolType.VicodyInspection &&
            tool.Type != ToolType.Unsupported;
    }
}
