/*
 * Holds the state shared by the conversion steps: server identifiers, the workspace and its
 * exported data, collected upload results, and the indices from which an interrupted step resumes.
 * Red labeling reads and advances LastViewIndex, so a retried run must receive the same context.
 */
using OnevisionConverter.Services.ExportModels;
using OnevisionConverter.VisionBuilder;
using OneVisionConverter.Services;
using System;
using System.Collections.Generic;
using ViDi2.Training;

namespace OnevisionConverter.Services.Models
{
    public sealed class ConversionContext
    {
        // Inputs / refs
        public string Token;
        public string ProjectId;
        public string ToolChainId;

        public IWorkspace Workspace;
        public ITool SelectedTool;
        public WorkspaceData WorkspaceData;
        public IProgress<ProgressInfo> Progress;

        public readonly Dictionary<string, string> UploadedImages = new Dictionary<string, string>();
        public readonly List<string> SampleIds = new List<string>();
        public readonly List<BlobResource> BlobResources = new List<BlobResource>();

        public ImportApi Api;

        public int CurrentStepIndex = 0;
        public int LastUploadIndex = 0;
        public int LastToolIndex = 0;
        public int LastViewIndex = 0;

        /// <summary>
        /// Relative weight of each step in overall progress; the weights sum to 91.
        /// </summary>
        public int[] StepWeights = new int[] { 10, 1, 50, 10, 5, 15 };
        /// <summary>
        /// Returns the share of weight for all steps before step, so step must be 0 to 6. Example:
        /// Percent(2) is 11/91, about 12.09, truncated to 12, and Percent(6) is 100.
        /// </summary>
        public int Percent(int step)
        {
            int total = 0; foreach (int w in StepWeights) total += w;
            int done = 0; for (int i = 0; i < step; i++) done += StepWeights[i];
            return (int)((done / (double)total) * 100);
        }

        /// <summary>
        /// Resets the collected data and the resume indices but keeps the API, so a later run
        /// starts again from the export.
        /// </summary>
        public void ClearData()
        {
            WorkspaceData = null;
            UploadedImages.Clear();
            SampleIds.Clear();
            BlobResources.Clear();
            CurrentStepIndex = 0;
            LastUploadIndex = 0;
            LastToolIndex = 0;
            LastViewIndex = 0;
        }
    }
}
