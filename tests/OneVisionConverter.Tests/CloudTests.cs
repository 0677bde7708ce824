/*
 * Runs the conversion steps against a local HTTP service and checks what that service stored.
 * CloudFixture starts the service with two limits and puts a bearer-token session for it into
 * UserSessionCache.Instance. Every test of the "cloud" collection shares that fixture, and each
 * test builds its own ConversionContext whose ImportApi points at the service. Steps run through
 * Run, which stops at the first failure. Each test checks the service's stored projects and the
 * CurrentStepIndex the steps leave behind. Tests that need images skip real encoding: UploadImages
 * posts placeholder bytes and fills the context's upload fields itself.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using OnevisionConverter.Services;
using OnevisionConverter.Services.ExportModels;
using OnevisionConverter.Services.Models;
using OnevisionConverter.Services.Steps;
using OneVisionConverter.Services;
using OneVisionConverter.VisionBuilder;
using OneVisionConverter.VisionBuilder.Exceptions;
using ViDi2.Training;
using Xunit;
using Server = OneVisionConverter.VisionBuilder.Types.Server;

namespace OneVisionConverter.Tests
{
    /// <summary>
    /// One cloud service stand-in for all tests that use the process-wide session cache.
    /// </summary>
    public sealed class CloudFixture : IDisposable
    {
        /// <summary>
        /// Used both in the cached session and as the bearer header of the direct requests in
        /// UploadImages.
        /// </summary>
        public const string Token = "test-token";

        public CloudFixture()
        {
            // Port 0 is passed to the service, and tests read the address back from Service.Url
            // rather than assume a port. The limits array is what the subscription summary
            // reports. The export test relies on max_image_width being 4096.
            Service = new VisionBuilderServer.Server(0, new JsonArray(
                new JsonObject { ["name"] = "max_image_width", ["description"] = "Widest image", ["limit"] = 4096 },
                new JsonObject { ["name"] = "max_nb_of_samples_per_project", ["description"] = "Samples", ["limit"] = 1000 }));
            // Service.Url fills three of the arguments, pointing each of them at the local
            // service.
            Server = new Server(Service.Url, "Stand-in", "localhost", "test-client", Service.Url, Service.Url);
            // The session's expiry is set two hours after the fixture is built, and xUnit builds
            // the fixture before the collection's first test.
            UserSessionCache.Instance.StoreSession(new UserSession(Server, new AuthenticationResult("tester", Token, DateTimeOffset.UtcNow.AddHours(2))));
        }

        public VisionBuilderServer.Server Service { get; }
        public Server Server { get; }

        /// <summary>
        /// xUnit disposes a collection fixture after the collection's last test, so the service is
        /// stopped once.
        /// </summary>
        public void Dispose() => Service.Stop();
    }

    /// <summary>
    /// xUnit creates one CloudFixture for all classes marked Collection("cloud") and does not run
    /// tests of one collection in parallel. As a result, tests never overlap on the shared cache
    /// and service.
    /// </summary>
    [CollectionDefinition("cloud")]
    public class CloudCollection : ICollectionFixture<CloudFixture> { }

    [Collection("cloud")]
    public class StepTests
    {
        private readonly CloudFixture _cloud;

        /// <summary>
        /// xUnit builds a new StepTests for each test but injects the same fixture every time.
        /// </summary>
        public StepTests(CloudFixture cloud) => _cloud = cloud;

        /// <summary>
        /// A context as OnevisionConverterService sets it up, pointed at the stand-in.
        /// </summary>
        private ConversionContext Context(IWorkspace workspace) =>
            new ConversionContext { Api = new ImportApi { Server = _cloud.Server }, Workspace = workspace };

        /// <summary>
        /// Runs the steps in the given order and stops at the first one that fails.
        /// </summary>
        private static async Task Run(ConversionContext context, params IConversionStep[] steps)
        {
            foreach (var step in steps)
            {
                var result = await step.ExecuteAsync(context, CancellationToken.None);
                // The assertion message joins the step's Name and ErrorMessage, so a failure shows
                // which step broke and why.
                Assert.True(result.IsSuccess, step.Name + ": " + result.ErrorMessage);
            }
        }

        /// <summary>
        /// What ImageUploadStep leaves behind, without encoding WPF bitmaps: each name uploaded to a
        /// blob and registered as an image.
        /// </summary>
        private async Task UploadImages(ConversionContext context, IEnumerable<string> names)
        {
            // Creates one blob per name. The Zip below pairs names with blobs in order and would
            // drop any names beyond the blobs returned.
            var blobs = await context.Api.CreateBlobAsync(context.ProjectId, names.Count(), CancellationToken.None);
            using var http = new HttpClient();
            // These requests bypass ImportApi, so they carry the fixture's token themselves.
            http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", CloudFixture.Token);
            foreach (var (name, blob) in names.Zip(blobs))
            {
                (await http.PutAsync(blob.UploadUrl, new ByteArrayContent(new byte[] { 137, 80, 78, 71 }))).EnsureSuccessStatusCode();
                var body = new StringContent(new JObject { ["filename"] = name, ["image_url"] = blob.BlobUrl }.ToString(), Encoding.UTF8, "application/json");
                // Registers the uploaded blob as a project image; the JSON reply carries the new
                // image_id.
                var response = await http.PostAsync($"{_cloud.Service.Url}/production/api/projects/{context.ProjectId}/images", body);
                // Maps the returned image_id to its sample name. The register test compares these
                // keys and values, in order, with the stored samples.
                context.UploadedImages.Add((string)JObject.Parse(await response.Content.ReadAsStringAsync())["image_id"], name);
            }
            // Setting LastUploadIndex to the full count and CurrentStepIndex to 3 marks every
            // image as uploaded. ImageRegisterStep, run next, then moves the index to 4.
            context.LastUploadIndex = context.UploadedImages.Count;
            context.CurrentStepIndex = 3;
        }

        [Fact]
        public async Task WorkspaceExportStep_PassesUnderTheLimitsAndStopsOverOne()
        {
            var context = Context(TestWorkspace.Build(out _));
            await Run(context, new WorkspaceExportStep());
            // A successful export moves CurrentStepIndex from 0 to 1.
            Assert.Equal(1, context.CurrentStepIndex);

            var wide = Context(TestWorkspace.Build(out var stream));
            // A width of 5000 is above the fixture's max_image_width of 4096, so this export must
            // fail.
            stream.AddSample("wide.png", 5000, 10);
            var result = await new WorkspaceExportStep().ExecuteAsync(wide, CancellationToken.None);

            Assert.Equal(Status.Failed, result.Status);
            // The limit appears in the message with a thousands separator: 4096 is shown as 4,096.
            Assert.Equal("The image width exceeds the maximum allowed limit of 4,096 pixels. Please resize the image and try again.", result.ErrorMessage);
            // The failed step leaves CurrentStepIndex at 0.
            Assert.Equal(0, wide.CurrentStepIndex);
        }

        [Fact]
        public async Task ProjectCreationStep_StoresProjectAndToolChainIds()
        {
            var context = Context(TestWorkspace.Build(out _));

            // Project creation runs after the export, which fills WorkspaceData.
            await Run(context, new WorkspaceExportStep(), new ProjectCreationStep());

            var project = _cloud.Service.Projects[context.ProjectId];
            Assert.Equal("Line 1: parts", project.Name);
            // The project has exactly one tool chain, the one whose id the step stored in the
            // context.
            Assert.Equal(new[] { context.ToolChainId }, project.ToolChains);
            Assert.Equal(2, context.CurrentStepIndex);
        }

        [Fact]
        public async Task ImageRegisterStep_RegistersInBatchesAndResumesAfterTheRegistered()
        {
            // With no workspace, this test creates the project directly and supplies the images,
            // so only registration is exercised.
            var context = Context(null);
            // Item1 of CreateProjectAsync's result is used as the project id.
            context.ProjectId = (await context.Api.CreateProjectAsync("register", CancellationToken.None)).Item1;
            await UploadImages(context, Enumerable.Range(0, 130).Select(i => $"s{i}.png"));
            await Run(context, new ImageRegisterStep());

            // The second upload resets CurrentStepIndex to 3 and raises LastUploadIndex to 131, so
            // the rerun should add only late.png.
            await UploadImages(context, new[] { "late.png" });
            await Run(context, new ImageRegisterStep());

            var samples = _cloud.Service.Projects[context.ProjectId].Samples;
            // 131 is 130 plus 1. A higher count would mean the first 130 images were registered
            // again.
            Assert.Equal(131, samples.Count);
            // Samples are stored in upload order, each with its name, its image id and the sample
            // id kept in SampleIds.
            Assert.Equal(context.UploadedImages.Values, samples.Select(s => s.Name));
            Assert.Equal(context.UploadedImages.Keys, samples.Select(s => s.ImageId));
            Assert.Equal(context.SampleIds, samples.Select(s => s.Id));
            Assert.Equal(4, context.CurrentStepIndex);
        }

        [Fact]
        public async Task ToolCreationStep_CreatesEachToolOnceAndAppliesItsRoi()
        {
            var context = Context(TestWorkspace.Build(out _));
            // Export and project creation run first, because tools are created in the project from
            // the exported tool list.
            await Run(context, new WorkspaceExportStep(), new ProjectCreationStep(), new ToolCreationStep());

            var exported = context.WorkspaceData.StreamData.Tools;
            var tools = _cloud.Service.Projects[context.ProjectId].Tools;
            Assert.Equal(new[] { "classifier", "detector", "ocr", "anomaly_detector" }, tools.Select(t => t.ToolType));
            // Service tools are in the same order as the exported tools and carry the ids and
            // names from the export.
            Assert.Equal(exported.Select(t => t.ToolId), tools.Select(t => t.Id));
            Assert.Equal(exported.Select(t => t.Name), tools.Select(t => t.Name));
            // Looks up each tool's execution by the exported ExecutionId and expects a null entry.
            Assert.All(tools, t => Assert.Null(t.Executions[exported.Single(e => e.ToolId == t.Id).ExecutionId]));
            var roi = Assert.Single(tools[0].Rois);
            // Only the first tool has a region of interest, stored as 120 by 90.
            Assert.Equal((120.0, 90.0), ((double)roi["width"], (double)roi["height"]));
            Assert.Equal(5, context.CurrentStepIndex);

            // A second run must not create the tools again, so the count stays at 4.
            await Run(context, new ToolCreationStep());
            Assert.Equal(4, tools.Count);
        }

        [Fact]
        public async Task LabelingStep_StoresLabelsThatMatchTheWorkspace()
        {
            var context = Context(TestWorkspace.Build(out _));
            await Run(context, new WorkspaceExportStep(), new ProjectCreationStep());
            // Uploads one image per exported sample name instead of running ImageUploadStep.
            await UploadImages(context, context.WorkspaceData.StreamData.SampleImages.Select(s => s.SampleName));
            await Run(context, new ImageRegisterStep(), new ToolCreationStep(), new LabelingStep());

            var exported = context.WorkspaceData.StreamData.Tools;
            // The service tools follow the exported order, so nodes[i] belongs to exported[i].
            var nodes = _cloud.Service.Projects[context.ProjectId].Tools.Select(t => t.Node).ToList();
            // Labeling gives every exported view a ViewId, which Label uses to find that view's
            // stored label.
            Assert.All(exported.SelectMany(t => t.Views), v => Assert.NotNull(v.ViewId));
            for (int i = 0; i < exported.Count; i++)
                Assert.All(exported[i].Classes, c => Assert.Equal(c.Name, nodes[i].Categories.Single(n => n.Id == c.CategoryId).Name));

            string Category(int tool, string name) => nodes[tool].Categories.Single(c => c.Name == name).Id;
            // Label returns null when no label was stored for the view, which the asserts on
            // unlabelled views rely on.
            JsonNode Label(int tool, int view) => nodes[tool].ViewLabels.GetValueOrDefault(exported[tool].Views[view].ViewId);

            // Classification: the first tag; an untagged view gets no label.
            Assert.Equal(Category(0, "ok"), (string)Label(0, 0)[0]["category_id"]);
            Assert.Equal(Category(0, "scratch"), (string)Label(0, 1)[0]["category_id"]);
            Assert.Null(Label(0, 2));

            // Locate: the training mode, and boxes with the angle brought into (-pi, pi].
            Assert.Equal("{\"scaled\":false,\"oriented\":true}", _cloud.Service.Projects[context.ProjectId].Tools[1].Properties.ToJsonString());
            var box = Label(1, 0)[0];
            Assert.Equal(Category(1, "bolt"), (string)box["category_id"]);
            Assert.Equal((10.0, 20.0, 8.0, 6.0), ((double)box["shape"]["center"]["x"], (double)box["shape"]["center"]["y"], (double)box["shape"]["width"], (double)box["shape"]["height"]));
            // 4 - 2 pi, about -2.283, lies in (-pi, pi]; the angle is compared to nine decimal
            // places.
            Assert.Equal(4 - 2 * Math.PI, (double)box["shape"]["angle"], 9);
            // The second locate view holds two boxes, compared in stored order: nut, then bolt.
            Assert.Equal(new[] { Category(1, "nut"), Category(1, "bolt") }, Label(1, 1).AsArray().Select(b => (string)b["category_id"]));

            // Read: one box per character.
            Assert.Equal(new[] { Category(2, "A"), Category(2, "7") }, Label(2, 0).AsArray().Select(b => (string)b["category_id"]));
            // No label is stored for the second read view.
            Assert.Null(Label(2, 1));

            // Anomaly: labelled without regions is OK, with regions NG; unlabelled gets nothing.
            Assert.Equal(Category(3, "OK"), (string)Label(3, 0)[0]["category_id"]);
            Assert.Equal(Category(3, "NG"), (string)Label(3, 1)[0]["category_id"]);
            Assert.Null(Label(3, 2));
            // After the six steps, CurrentStepIndex is 6.
            Assert.Equal(6, context.CurrentStepIndex);
        }

        [Fact]
        public async Task ErrorBody_BecomesApiHttpExceptionWithMessageAndStatus()
        {
            var api = new ImportApi { Server = _cloud.Server };

            // The service answers with an error body for the missing project, and ImportApi raises
            // it as this exception type.
            var ex = await Assert.ThrowsAsync<VisionBuilderApiHttpException>(() => api.DeleteProjectAsync("missing", CancellationToken.None));

            Assert.Equal("Project 'missing' not found.", ex.Message);
            // The HTTP status is kept on the exception along with the message.
            Assert.Equal(HttpStatusCode.NotFound, ex.StatusCode);

            // The event stream's error body is not read as an empty list of events.
            ex = await Assert.ThrowsAsync<VisionBuilderApiHttpException>(() => api.GetStatusStreamAsync("missing", "tool", "execution", CancellationToken.None));
            Assert.Equal("Project 'missing' not found.", ex.Message);
        }

        /// <summary>
        /// Reports progress at once on the reporting thread, unlike Progress&lt;T&gt;.
        /// </summary>
        private class InlineProgress : IProgress<ProgressInfo>
        {
            private readonly Action<ProgressInfo> _report;
            public InlineProgress(Action<ProgressInfo> report) => _report = report;
            /// <summary>
            /// Calls the action directly, so the test can cancel inside the step's own progress
            /// report. Progress&lt;T&gt; would post the callback to a captured
            /// SynchronizationContext or the thread pool, and the cancel could arrive late.
            /// </summary>
            public void Report(ProgressInfo value) => _report(value);
        }

        [Fact]
        public async Task Retry_AfterCancelAndClearedData_StartsAgainFromTheExport()
        {
            // Setting Server makes the service send its requests to the local service.
            var service = new OnevisionConverterService(CloudFixture.Token) { Server = _cloud.Server };
            var messages = new List<string>();
            var cts = new CancellationTokenSource();
            // Cancels while the project is created, as the window's Cancel does after clearing.
            var progress = new InlineProgress(p =>
            {
                messages.Add(p.Message);
                // The lambda reads cts each time it runs, so after cts is replaced below it
                // cancels the new source too. That is why the retry also ends Canceled.
                if (p.Message == "Creating project on server...")
                    cts.Cancel();
            });
            Assert.Equal(Status.Canceled, (await service.Convert(TestWorkspace.Build(out _), progress, cts)).Status);
            // The exported data is cleared before Retry; the messages below show the retry
            // starting again with the export.
            service.ClearWorkspaceData();
            messages.Clear();
            cts = new CancellationTokenSource();

            var result = await service.Retry(cts);

            Assert.Equal(Status.Canceled, result.Status);
            // Only two messages appear: the retry exported again and was cancelled at project
            // creation.
            Assert.Equal(new[] { "Exporting workspace...", "Creating project on server..." }, messages);
        }

        [Fact]
        public async Task CancelledToken_MakesAStepReturnCanceled()
        {
            var context = Context(TestWorkspace.Build(out _));
            // WorkspaceData is filled by hand with only a Name, because the export step is not
            // run.
            context.WorkspaceData = new WorkspaceData { Name = "cancelled" };

            // The token is already cancelled when the step starts.
            var result = await new ProjectCreationStep().ExecuteAsync(context, new CancellationToken(true));

            Assert.Equal(Status.Canceled, result.Status);
            // A cancelled step leaves ProjectId null.
            Assert.Null(context.ProjectId);
        }
    }
}
