/*
 * Creates the server project named after the exported workspace and stores the returned project ID
 * and tool-chain ID in the context for the later steps. It then sets the next step index to 2, so
 * a retry does not create a second project. Cancellation and errors come back as results instead
 * of exceptions.
 */
using OnevisionConverter.Services.Models;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace OnevisionConverter.Services.Steps
{
    public sealed class ProjectCreationStep : IConversionStep
    {
        public string Name => "Create Project";

        public async Task<UploadResult> ExecuteAsync(ConversionContext context, CancellationToken token)
        {
            try
            {
                context.Progress?.Report(new ProgressInfo
                {
                    Progress = context.Percent(1),
                    Message = "Creating project on server..."
                });
                var result = await context.Api
                        .CreateProjectAsync(context.WorkspaceData.Name, token);
                context.ProjectId = result.Item1;
                context.ToolChainId = result.Item2;

                context.CurrentStepIndex = 2;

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
