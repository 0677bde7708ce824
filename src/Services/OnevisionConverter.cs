/*
 * Converts a ViDi workspace into a project on a remote server by running a fixed chain of six
 * steps over one shared ConversionContext. Convert resets the per-run fields of the context, then
 * runs the steps in order and returns the first unsuccessful result. Each step records in the
 * context how far it got: the next step index plus upload, tool and view counters. Retry reads
 * these to resume without repeating finished work. Login and IsLoggedIn obtain a token through the
 * context's HTTP client. Every call on an instance works on the same context.
 */
using OnevisionConverter.Services.ExportModels;
using OnevisionConverter.Services.Models;
using OnevisionConverter.Services.Steps;
using OnevisionConverter.Services.Steps.Labeling;
using OnevisionConverter.VisionBuilder;
using OneVisionConverter;
using OneVisionConverter.Services;
using OneVisionConverter.VisionBuilder.Types;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using ViDi2.Training;
using ViDi2.UI;

namespace OnevisionConverter.Services
{
    public sealed class OnevisionConverterService
    {
        /// <summary>
        /// The context lives as long as the service, so state left by a failed Convert is still
        /// there for Retry.
        /// </summary>
        private readonly ConversionContext _context = new ConversionContext();
        private readonly List<IConversionStep> _steps;

        public string Token
        {
            get { return _context.Token; }
        }
        public Server Server 
        { 
            get { return _context?.Api.HttpApi.Server; } 
            // This replaces the server on the existing HTTP client, which the constructor points
            // at ProductionEUServer.
            set { _context.Api.HttpApi.Server = value;} 
        }
        public OnevisionConverterService(string token = null)
        {
            if (!string.IsNullOrEmpty(token))
                _context.Token = token;

            Server server = VisionBuilderConfig.ProductionEUServer;
            _context.Api = new ImportApi
            {
                HttpApi = new ConverterHttpApi(server)
            };

            // Order is load-bearing: the shown steps set CurrentStepIndex to their own index plus
            // one (ProjectCreation 2, ImageUpload 3, ImageRegister 4, Labeling 6). Reordering or
            // inserting steps would make Retry resume at the wrong one.
            _steps = new List<IConversionStep>
            {
                new WorkspaceExportStep(),
                new ProjectCreationStep(),
                new ImageUploadStep(),
                new ImageRegisterStep(),
                new ToolCreationStep(),
                new LabelingStep(),
            };
        }

        public async Task<bool> Login()
        {
            // The stored token is replaced with whatever the API returns, and login counts as
            // successful only when that token is non-empty.
            _context.Token = await _context.Api.HttpApi.GetAuthorizationTokenAsync();
            return !string.IsNullOrEmpty(_context.Token);
        }

        public async Task<bool> IsLoggedIn()
        {
            // The token is refreshed only when one already exists. The result comes from the HTTP
            // client's own check, not from the token.
            if (!string.IsNullOrEmpty(_context.Token))
            {
                _context.Token = await _context.Api.HttpApi.GetAuthorizationTokenAsync();
            }
            return _context.Api.HttpApi.IsLoggedIn();
        }

        public async Task<UploadResult> Convert(
        IWorkspace workspace,
        IProgress<ProgressInfo> progress = null,
        CancellationTokenSource cancellationTokenSource = null,
        ViDi2.Training.ITool selectedTool = null)
        {
            // Initialize context for new upload
            _context.Workspace = workspace;
            // All run state is cleared so a new conversion starts at step 0 and does not reuse
            // project IDs, uploaded images, sample IDs or counters from an earlier run.
            _context.SelectedTool = selectedTool;
            _context.Progress = progress;
            _context.WorkspaceData = null;
            _context.ProjectId = null;
            _context.ToolChainId = null;
            _context.UploadedImages.Clear();
            _context.SampleIds.Clear();
            _context.LastUploadIndex = 0;
            _context.LastToolIndex = 0;
            _context.LastViewIndex = 0;
            _context.BlobResources.Clear();
            _context.CurrentStepIndex = 0;

            CancellationToken token = cancellationTokenSource != null
                ? cancellationTokenSource.Token
                : CancellationToken.None;

            // Execute steps sequentially
            for (int i = 0; i < _steps.Count; i++)
            {
                if (i < _context.CurrentStepIndex)
                    continue;

                // An unsuccessful step returns at once and its partial progress is left in the
                // context for Retry.
                var result = await _steps[i].ExecuteAsync(_context, token).ConfigureAwait(false);
                if (!result.IsSuccess)
                    return result;
            }

            _context.Progress?.Report(new ProgressInfo { Progress = 100, Message = "Uploading Completed" });

            return UploadResult.Success();
        }

        public async Task<UploadResult> Retry(CancellationTokenSource cancellationTokenSource = null)
        {
            // A null Workspace means Convert was never called, so there is nothing to resume.
            if (_context.Workspace == null)
            {
                _context.Progress?.Report(new ProgressInfo
                {
                    Progress = 0,
                    Message = "No active conversion to retry."
                });
                return UploadResult.Failed("No active conversion to retry.");
            }

            CancellationToken token = cancellationTokenSource != null 
                ? cancellationTokenSource.Token 
                : CancellationToken.None;

            // Resume from current step
            for (int i = _context.CurrentStepIndex; i < _steps.Count; i++)
            {
                var result = await _steps[i].ExecuteAsync(_context, token).ConfigureAwait(false);
                if (!result.IsSuccess)
                    return result;
            }

            _context.Progress?.Report(new ProgressInfo { Progress = 100, Message = "Uploading Completed" });
            return UploadResult.Success();
        }

        public void ClearWorkspaceData()
        {
            _context.ClearData();
        }
    }

    public class ProgressInfo
    {
        /// <summary>
        /// This is a percentage, reaching 100 when the run completes.
        /// </summary>
        public int Progress { get; set; }
        public string Message { get; set; }
    }
}
