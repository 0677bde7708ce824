/*
 * Calls the VisionBuilder HTTP endpoints used during an import. It creates projects (each with one
 * toolchain named default), tools, categories, blobs, images, samples and labels, and it reads
 * tools, views, categories, sample ids, execution status and subscription limits. Every method
 * builds its URL from a base-class builder, sends JSON through the base-class send helpers and
 * passes the response to HandleResponseAsync, which returns the body on success and throws
 * VisionBuilderApiHttpException otherwise. Ids returned by one call feed the next: project and
 * toolchain ids go to CreateToolAsync, a BlobResource goes to the image upload, image ids go to
 * AddImageSamplesAsync, and category ids go to the label methods.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using OnevisionConverter.Services.ExportModels;
using OnevisionConverter.VisionBuilder;
using OnevisionConverter.VisionBuilder.Exceptions;
using OneVisionConverter.VisionBuilder;
using OneVisionConverter.VisionBuilder.Exceptions;
using OneVisionConverter.VisionBuilder.Types;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using ViDi2;

namespace OneVisionConverter.Services
{
    /// <summary>
    /// Adds import calls on top of VisionBuilderApi, whose URL builders and GET, POST, PUT and
    /// DELETE helpers every method here uses. The class keeps no state of its own, so calls depend
    /// on each other only through the ids passed between them.
    /// </summary>
    public class ImportApi : VisionBuilderApi
    {
        /// <summary>
        /// Creates a project and then its toolchain, returning projectId as Item1 and toolChainId
        /// as Item2. The two POSTs run in sequence because the toolchain URL needs the new project
        /// id.
        /// </summary>
        public async Task<Tuple<string, string>> CreateProjectAsync
            (string name, CancellationToken cancellationToken)
        {
            // The payload carries the name plus a properties.targets list with exactly one device
            // and version entry. The name is sent as given; NameSanitizer.Sanitize with
            // NameType.ProjectName is where the 2 to 64 character rule lives.
            Dictionary<string, object> payload = new Dictionary<string,
                                                 object> { { "name", name },
                {
                    "properties",
                    new Dictionary<string, object>
                    {
                        {
                        "targets",
                        new List<Dictionary<string, object>>
                            {
                                new Dictionary<string, object>
                                {
                                    { "device", "IS6900" },
                                    { "version", "26.1" }
                                }
                            }
                        }
                    }
                }
            };

            string url = MakeProductionApiUrlBuilder()
                                .Projects("")
                                .Build();

            HttpResponseMessage response =
                await PostAsync(url, GetJsonContent(payload),
                                cancellationToken);

            // HandleResponseAsync throws on any non-success status, so the parsing below only ever
            // sees a success body.
            string responseString =
                await HandleResponseAsync(response, "CreateProject");

            Dictionary<string, object> projectInfo =
                JsonConvert.DeserializeObject<Dictionary<string, object>>(responseString);

            // A missing project_id key throws KeyNotFoundException, and a value that was not
            // deserialized as a string turns into null through the as cast.
            string projectId = projectInfo["project_id"] as string;

            // Create a toolchain for this project
            string toolChainId =
                await CreateToolchainAsync(projectId, cancellationToken);

            // If toolchain creation throws, the exception propagates and the project created above
            // stays on the server; this method does not delete it.
            return new Tuple<string, string>(projectId, toolChainId);
        }

        /// <summary>
        /// Sends DELETE for the project and returns true only after a success status; any failure
        /// surfaces as VisionBuilderApiHttpException, never as false.
        /// </summary>
        public async Task<bool> DeleteProjectAsync(string projectId,
                                                  CancellationToken cancellationToken)
        {
            string url = MakeProductionApiUrlBuilder()
                                .Projects(projectId)
                                .Build();

            HttpResponseMessage response =
                await DeleteAsync(url, cancellationToken);

            await HandleResponseAsync(response, "DeleteProject");

            return true;
        }

        /// <summary>
        /// Creates one tool of toolType inside the given toolchain and returns its tool_id. The
        /// toolchain id is the second value from CreateProjectAsync.
        /// </summary>
        public async Task<string> CreateToolAsync(string projectId,
                                                  string toolChainId,
                                                  string toolName,
                                                  string toolType,
                                                  CancellationToken cancellationToken)
        {
            string url = MakeProductionApiUrlBuilder()
                                .Projects(projectId)
                                .Tools("")
                                .Build();

            // All fields sit under a parameters object. src_tools is sent as a list holding one
            // empty object, not as an empty list.
            Dictionary<string, object> payload = new Dictionary<string, object> {

                { "parameters",
                new Dictionary<string,object> {
                    {"tool_type", toolType},
                    {"name", toolName},
                    {"tool_chain_id", toolChainId},
                    {"src_tools",
                    new List<object> {
                        new Dictionary<string, object> {}
                    }
                },}}
            };

            HttpResponseMessage response =
                await PostAsync(url, GetJsonContent(payload), cancellationToken);
            string responseString =
                await HandleResponseAsync(response, "CreateTool");
            Dictionary<string, object> responseObj =
                JsonConvert.DeserializeObject<Dictionary<string, object>>(responseString);

            // As with project_id, a missing tool_id key throws KeyNotFoundException and a
            // non-string value yields null.
            return responseObj["tool_id"] as string;
        }

        /// <summary>
        /// Posts a toolchain named default and returns its tool_chain_id. CreateProjectAsync is its
        /// only caller, so each project created by this class gets one toolchain from it.
        /// </summary>
        private async Task<string> CreateToolchainAsync
            (string projectId, CancellationToken cancellationToken)
        {
            string url = MakeProductionApiUrlBuilder()
                                .Projects(projectId)
                                .Toolchains("")
                                .Build();

            Dictionary<string, string> payload = new Dictionary<string, string> {

                { "name", "default" }
            };

            HttpResponseMessage response =
                await PostAsync(url, GetJsonContent(payload), cancellationToken);
            string responseString =
                await HandleResponseAsync(response, "CreateToolchain");
            Dictionary<string, object> responseObject =
                JsonConvert.DeserializeObject<Dictionary<string, object>>(responseString);

            return responseObject["tool_chain_id"] as string;
        }

        /// <summary>
        /// Returns the raw JSON text of the tool listing without parsing it, leaving its shape to
        /// the caller.
        /// </summary>
        public async Task<string> GetToolsAsync(string projectId, CancellationToken cancellationToken)
        {
            string url = MakeProductionApiUrlBuilder()
                                .Projects(projectId)
                                .Tools("")
                                .Build();

            HttpResponseMessage response = await GetAsync(url, cancellationToken);
            return await HandleResponseAsync(response, "GetTools");
        }

        /// <summary>
        /// Posts an execution to the tool with task_info family rois and tool pose_to_roi and
        /// returns its execution_id. That id, together with the same project and tool ids,
        /// addresses the status stream that GetStatusStreamAsync reads.
        /// </summary>
        public async Task<string> CreateROIsAsync(string projectId,
                                                 string toolId,
                                                 ROIsData rois,
                                                 CancellationToken cancellationToken)

        {
            string url = MakeProductionApiUrlBuilder()
                                .Projects(projectId)
                                .Tools(toolId)
                                .Executions("")
                                .Build();

            // Each ROI contributes its own width, height and offsets, while angle, scale and
            // aspect_ratio come from the shared ROIsData and repeat unchanged in every entry;
            // relative is always false. For two ROIs and rois.Angle 0.5, both entries carry angle
            // 0.5. An empty ROIs collection sends an empty rois list.
            Dictionary<string, object> payload = new Dictionary<string, object> {

                { "parameters",
                new Dictionary<string,object>{
                    { "roi",
                 new Dictionary<string,object>{
                        { "task_info",
                    new Dictionary<string, string>
                            {
                                { "family", "rois" },
                                { "tool", "pose_to_roi" }
                            }
                    },
                        { "rois", rois.ROIs.Select( r => new Dictionary<string, object>
                            {
                                {"width", r.Size.Width},
                                {"height", r.Size.Height},
                                {"offset_x", r.Offset.X},
                                {"offset_y", r.Offset.Y},
                                {"angle", rois.Angle},
                                {"scale", rois.Scale},
                                {"aspect_ratio", rois.AspectRatio},
                                {"relative", false},
                            }
                            ).ToList()
                        }
                }
                        }
              } }
            };

            HttpResponseMessage response =
                await PostAsync(url, GetJsonContent(payload), cancellationToken);
            string responseString =
                await HandleResponseAsync(response, "CreateROIs");
            Dictionary<string, object> responseObj =
                JsonConvert.DeserializeObject<Dictionary<string, object>>(responseString);

            // Reads execution_id under the same key rules as tool_id.
            return responseObj["execution_id"] as string;
        }

        /// <summary>
        /// Reads a server-sent event stream to its end and returns the parsed data payloads in
        /// arrival order. The await does not finish until the server closes the stream, and nothing
        /// is handed back before then.
        /// </summary>
        public async Task<IEnumerable<JObject>> GetStatusStreamAsync
            (string projectId, string toolId, string executionId,
            CancellationToken cancellationToken)
        {
            string url = MakeProductionApiUrlBuilder()
                .Projects(projectId)
                .Tools(toolId)
                .Executions(executionId)
                .StatusStream()
                .Build();

            HttpResponseMessage response =
                await GetAsync(url, cancellationToken);
            // A failed status goes to HandleResponseAsync only so that it throws the error. On
            // success the body is read below as a stream rather than as a string.
            if (!response.IsSuccessStatusCode)
                await HandleResponseAsync(response, "GetStatusStream");

            var stream = await response.Content.ReadAsStreamAsync();
            List<JObject> result = new List<JObject>();
            using (var reader = new StreamReader(stream))
            {
                string eventData = null;
                string line;

                while ((line = await reader.ReadLineAsync()) != null)
                {
                    // Cancellation is checked between lines; a ReadLineAsync that is waiting for
                    // the next line is not interrupted by the token.
                    cancellationToken.ThrowIfCancellationRequested();

                    // Only data: lines carry payloads. Event, id, comment and blank separator
                    // lines are skipped.
                    if (line.StartsWith("data:"))
                    {
                        // Substring(5) drops the data: prefix and Trim removes the optional space,
                        // so data: {"state":"done"} becomes {"state":"done"}. Text that is not a
                        // JSON object makes JObject.Parse throw JsonReaderException, and the whole
                        // call fails.
                        eventData = line.Substring(5).Trim();
                        if (!string.IsNullOrEmpty(eventData))
                        {
                            // Convert JSON string to JObject
                            result.Add(JObject.Parse(eventData));

                        }
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Fetches one page of a node's views: limit and offset pick the page, and datasetId is
        /// sent under the key ds.
        /// </summary>
        public async Task<JObject> GetViewsAsync(string projectId, string nodeId, string datasetId, int limit, int offset,
            CancellationToken cancellationToken)
        {
            var urlBuilder = MakeProductionApiUrlBuilder()
                .Projects(projectId)
                .Nodes(nodeId)
                .Views();
            var parameters = new
            {
                limit = limit,
                offset = offset,
                ds = datasetId
            };

            // parameters (limit, offset, dataset_id) are not applicable to the build method
            // thus we need to append parameters to let the api know what we want.
            // the parameters have been added after building the target url.
            string parametersJson = Newtonsoft.Json.JsonConvert.SerializeObject(parameters);
            // The JSON is URL-escaped into a single parameters query value. For limit 50, offset 0
            // and ds d1, the query becomes
            // parameters=%7B%22limit%22%3A50%2C%22offset%22%3A0%2C%22ds%22%3A%22d1%22%7D.
            string url = urlBuilder.Build() + "?parameters=" + Uri.EscapeDataString(parametersJson);
            HttpResponseMessage response = await GetAsync(url, cancellationToken);
            string responseString = await HandleResponseAsync(response, "GetViews");
            return JObject.Parse(responseString);
        }

        /// <summary>
        /// Creates a named category on a node and returns its category_id.
        /// </summary>
        public async Task<string> CreateCategoryAsync(string projectId, string nodeId, string className, ToolType tooltype, CancellationToken cancellationToken)
        {
            string url = MakeProductionApiUrlBuilder()
                .Projects(projectId)
                .Nodes(nodeId)
                .Categories()
                .Build();
            // LocatePosition and CustomPosition tools get an empty style object. Every other tool
            // type gets a color key from ColorPicker.GetRandomColorKey.
            Dictionary<string, object> payload = new Dictionary<string, object>
            {
                { "name", className },
                {
                    "style",
                    tooltype == ToolType.LocatePosition || tooltype == ToolType.CustomPosition
                        ? new Dictionary<string, string>()
                        : new Dictionary<string, string>
                        {
                            { "color", ColorPicker.GetRandomColorKey() }
                        }
                }
            };
            HttpResponseMessage response = await PostAsync(url, GetJsonContent(payload), cancellationToken);
            string responseString = await HandleResponseAsync(response, "CreateCategory");

            Dictionary<string, object> responseObj = JsonConvert.DeserializeObject<Dictionary<string, object>>(responseString);
            return responseObj["category_id"] as string;
        }

        /// <summary>
        /// Returns the node's categories and expects the body to be a top-level JSON array;
        /// JArray.Parse throws if the body is an object. CreateLabelsBoxByCategoryIdAsync takes
        /// this array to map names to ids.
        /// </summary>
        public async Task<JArray> GetCategoriesAsync(string projectId, string nodeId, CancellationToken cancellationToken)
        {
            string url = MakeProductionApiUrlBuilder()
                .Projects(projectId)
                .Nodes(nodeId)
                .Categories()
                .Build();
            HttpResponseMessage response = await GetAsync(url, cancellationToken);
            string responseString = await HandleResponseAsync(response, "GetCategories");
            return JArray.Parse(responseString);
        }

        /// <summary>
        /// Asks the server for numOfDataBlobs upload slots and returns one BlobResource per
        /// response entry. Each one pairs the upload_url used for the PUT with the blob_url that is
        /// later registered as the image.
        /// </summary>
        public async Task<List<BlobResource>> CreateBlobAsync(string projectId,
            int numOfDataBlobs, CancellationToken cancellationToken)
        {
            string url = MakeProductionApiUrlBuilder()
                            .Projects(projectId)
                            .Blobs()
                            .Build();

            Dictionary<string, object> payload = new Dictionary<string, object> {
                { "count_blobs", numOfDataBlobs }
            };

            HttpResponseMessage response =
                await PostAsync(url, GetJsonContent(payload), cancellationToken);

            string responseString =
                await HandleResponseAsync(response, "CreateBlob");

            var blobResp =
                JsonConvert.DeserializeObject<List<Dictionary<string,string>>>(responseString);

            // Each entry must contain both upload_url and blob_url, or the indexer throws
            // KeyNotFoundException.
            return blobResp.Select(resp => new OnevisionConverter.VisionBuilder.BlobResource(
                                                resp["upload_url"], resp["blob_url"]))
                           .ToList();
        }

        /// <summary>
        /// PUTs the raw stream to the upload URL. The stream is read from its current position, so
        /// a stream already left at its end uploads no bytes.
        /// </summary>
        private async Task UploadImageAsync
            (Stream bitmapStream, string blobUrl, CancellationToken cancellationToken)
        {
            StreamContent streamContent = new StreamContent(bitmapStream);
            // The content type is always image/png, whatever the stream holds. x-ms-blob-type
            // BlockBlob is the header Azure Blob Storage needs to create a block blob with a
            // single PUT.
            streamContent.Headers.ContentType =
                new System.Net.Http.Headers.MediaTypeHeaderValue("image/png");
            streamContent.Headers.Add("x-ms-blob-type", "BlockBlob");

            // The target is the full upload URL from CreateBlobAsync, not one built by the
            // production URL builder.
            HttpResponseMessage response =
                await PutAsync(blobUrl, streamContent, cancellationToken, false);

            await HandleResponseAsync(response, "UploadImage");
        }

        /// <summary>
        /// Registers an uploaded blob as a project image under imageName and returns its image_id.
        /// In both public callers it runs only after the upload has succeeded.
        /// </summary>
        private async Task<string> RegisterImageAsync(string projectId, string imageName,
                                                     string blobUrl, System.Windows.Media.ImageMetadata imageMetadata,
                                                     CancellationToken cancellationToken)
        {
            Dictionary<string, object> payload = new Dictionary<string, object> {

                { "filename", imageName },
                { "image_url", blobUrl }
            };

            string url = MakeProductionApiUrlBuilder()
                            .Projects(projectId)
                            .Images("")
                            .Build();

            HttpResponseMessage response =
                await PostAsync(url, GetJsonContent(payload), cancellationToken);

            string responseString =
                await HandleResponseAsync(response, "RegisterImage");

            Dictionary<string, object> imageResp =
                JsonConvert.DeserializeObject<Dictionary<string, object>>(responseString);

            return imageResp["image_id"] as string;
        }

        /// <summary>
        /// Uploads the stream to blobResource.UploadUrl, then registers blobResource.BlobUrl under
        /// imageName and returns the image id. An upload failure throws before any registration is
        /// attempted.
        /// </summary>
        public async Task<string> UploadImageAsync(string projectId,
                                                   BlobResource blobResource,
                                                   Stream bitmapStream,
                                                   string imageName,
                                                   System.Windows.Media.ImageMetadata imageMetadata,
                                                   CancellationToken cancellationToken)
        {
            await UploadImageAsync(bitmapStream, blobResource.UploadUrl, cancellationToken);

            return await RegisterImageAsync(projectId, imageName, blobResource.BlobUrl, imageMetadata, cancellationToken);
        }

        /// <summary>
        /// Runs the same two steps in the same order as the public UploadImageAsync and returns the
        /// image id.
        /// </summary>
        public async Task<string> UploadAndRegisterImagesAsync(string projectId,
                                                   BlobResource blobResource,
                                                   Stream bitmapStream,
                                                   string imageName,
                                                   System.Windows.Media.ImageMetadata imageMetadata,
                                                   CancellationToken cancellationToken)
        {
            await UploadImageAsync(bitmapStream, blobResource.UploadUrl, cancellationToken);
            return await RegisterImageAsync(projectId, imageName, blobResource.BlobUrl, imageMetadata, cancellationToken);
        }

        /// <summary>
        /// Shared PUT for the label endpoints. It serializes the payload as JSON and lets
        /// HandleResponseAsync throw on a failed status; each caller passes its own payload shape,
        /// which is sent unchanged.
        /// </summary>
        private async Task PutLabelsAsync
             (string url, object payload, string actionDescription, CancellationToken cancellationToken)
        {
            HttpResponseMessage response =
                            await PutAsync(url, GetJsonContent(payload), cancellationToken, true);

            await HandleResponseAsync(response, actionDescription);

        }

        /// <summary>
        /// Puts labels for a dataset's views wrapped as {"labels":[...]}. ToList materializes the
        /// sequence once before serialization, and a null labels argument throws
        /// ArgumentNullException.
        /// </summary>
        public async Task CreateLabelsAsync(string projectId,
                                           string nodeId,
                                           string datasetId,
                                           IEnumerable<object> labels,
                                           CancellationToken cancellationToken)
        {
            string url = MakeProductionApiUrlBuilder()
                            .Projects(projectId)
                            .Nodes(nodeId)
                            .Datasets(datasetId)
                            .Views("")
                            .Labels()
                            .Build();

            await PutLabelsAsync(url, new { labels = labels.ToList() }, "CreateLabels", cancellationToken);
        }

        /// <summary>
        /// Tool-level variant that sends the same {"labels":[...]} wrapper to the tool's labels
        /// endpoint.
        /// </summary>
        public async Task CreateLabelsAsync(string projectId,
                                           string toolId,
                                           IEnumerable<object> labels,
                                           CancellationToken cancellationToken)
        {
            string url = MakeProductionApiUrlBuilder()
                            .Projects(projectId)
                            .Tools(toolId)
                            .Labels()
                            .Build();

            await PutLabelsAsync(url, new { labels = labels.ToList() }, "CreateLabelsTool", cancellationToken);
        }

        /// <summary>
        /// Unlike the two CreateLabelsAsync overloads, this sends the labels as a bare JSON array
        /// with no labels wrapper.
        /// </summary>
        public async Task CreateLabelsForViewAsync(string projectId,
                                                  string nodeId,
                                                  string datasetId,
                                                  string viewId,
                                                  IEnumerable<object> labels,
                                                  CancellationToken cancellationToken)
        {
            string url = MakeProductionApiUrlBuilder()
                            .Projects(projectId)
                            .Nodes(nodeId)
                            .Datasets(datasetId)
                            .Views(viewId)
                            .Labels()
                            .Build();

            await PutLabelsAsync(url, labels.ToList(), "CreateLabelsForView", cancellationToken);
        }

        public async Task CreateLabelsByRegionImagesAsync(string projectId,
                                                  string nodeId,
                                                  string datasetId,
                                                  string viewId,
                                                  KeyValuePair<string, int> labelMapping,
                                                  string imageId,
                                                  CancellationToken cancellationToken)
        {
            string url = MakeProductionApiUrlBuilder()
                            .Projects(projectId)
                            .Nodes(nodeId)
                            .Datasets(datasetId)
                            .Views(viewId)
                            .Labels()
                            .Build();

            // Sends one label whose category_id is the integer labelMapping.Value and whose name
            // is labelMapping.Key, together with image_id. For the pair ("scratch", 3) and image
            // img1, the body is {"labels":[{"category_id":3,"name":"scratch"}],"image_id":"img1"}.
            var payload = new
            {
                labels = new[] { new { category_id = labelMapping.Value, name = labelMapping.Key } },
                image_id = imageId,
            };

            await PutLabelsAsync(url, payload, "CreateLabelsByRegionImages", cancellationToken);
        }

        public async Task CreateLabelsByCategoryIdAsync(string projectId,
                                                  string nodeId,
                                                  string datasetId,
                                                  string viewId,
                                                  string categoryId,
                                                  CancellationToken cancellationToken)
        {
            string url = MakeProductionApiUrlBuilder()
                            .Projects(projectId)
                            .Nodes(nodeId)
                            .Datasets(datasetId)
                            .Views(viewId)
                            .Labels()
                            .Build();

            // The body is a one-element JSON array, [{"category_id":"..."}], with the id as a
            // string and no labels wrapper.
            var payload = new[]
            {
                new { category_id = categoryId },
            };

            await PutLabelsAsync(url, payload, "CreateLabelsByCategoryId", cancellationToken);
        }

        /// <summary>
        /// Sets the tool's scaled and oriented flags with a PUT of
        /// {"tool_properties":{"scaled":...,"oriented":...}}.
        /// </summary>
        public async Task UpdateBlueTrainingModeByPropertiesIdAsync(string projectId,
                                                        string toolId,
                                                        bool oriented,
                                                        bool scaled,
                                                        CancellationToken cancellationToken)
        {
            string url = MakeProductionApiUrlBuilder()
                            .Projects(projectId)
                            .Tools(toolId)
                            .Properties()
                            .Build();

            var payload = new
            {
                tool_properties = new
                {
                    scaled = scaled,
                    oriented = oriented
                }
            };
            HttpResponseMessage response =
                await PutAsync(url, GetJsonContent(payload), cancellationToken, true);

            await HandleResponseAsync(response, "Creating Blue tool_properties for Mode");

        }
        public async Task CreateLabelsBoxByCategoryIdAsync(string projectId,
                                                  string nodeId,
                                                  string datasetId,
                                                  string viewId,
                                                  JArray categories,
                                                  IReadOnlyCollection<BlueFeature> features,
                                                  CancellationToken cancellationToken)
        {

            string url = MakeProductionApiUrlBuilder()
                                .Projects(projectId)
                                .Nodes(nodeId)
                                .Datasets(datasetId)
                                .Views(viewId)
                                .Labels()
                                .Build();
            // An empty feature collection returns here, before any request is sent, so no labels
            // are written.
            if (features.Count <= 0) return;
            // Maps each category name to its category_id from the GetCategoriesAsync array,
            // skipping entries that lack either key. Two categories with the same name make
            // ToDictionary throw ArgumentException.
            var categoryIdByName = categories
                                .Where(x => x["name"] != null && x["category_id"] != null)
                                .ToDictionary(
                                x => (string)x["name"],
                                x => (string)x["category_id"]
                                );
            // Features with a blank name, or a name not found among the categories, are dropped
            // without notice; if every feature is dropped, an empty array is still PUT. Each kept
            // feature becomes a box centred at its Position, sized by its Size, with its angle
            // normalized to (-π, π].
            var payload = features
                                .Where
                                (f =>
                                !string.IsNullOrWhiteSpace(f.Name)
                                && categoryIdByName.ContainsKey(f.Name))
                            .Select(f => new

                            {
                                category_id = categoryIdByName[f.Name],
                                shape = new
                                {
                                    type = "box",
                                    center = new
                                    {
                                        x = f.Position.X,
                                        y = f.Position.Y,
                                    },
                                    width = f.Size.Width,
                                    height = f.Size.Height,
                                    angle = NormalizeAngle(f.Angle),
                                }
                            }
                            ).ToArray();

            HttpResponseMessage response =
                await PutAsync(url, GetJsonContent(payload), cancellationToken, true);

            await HandleResponseAsync(response, "Creating Labels for View");

        }

        /// <summary>
        /// Pages through all project samples 1000 at a time and returns a map from sample name to
        /// sample_id.
        /// </summary>
        public async Task<Dictionary<string, string>> GetSampleIdMappingAsync(string projectId, CancellationToken cancellationToken)
        {
            var urlBuilder = MakeProductionApiUrlBuilder()
                .Projects(projectId)
                .Samples();

            int limit = 1000;

            var mapping = new Dictionary<string, string>();
            int offset = 0;

            // The loop ends only when a page comes back empty or without a samples key. A project
            // with 2500 samples therefore takes requests at offsets 0, 1000, 2000 and 3000, and
            // the last one returns nothing.
            while (true)
            {
                var parameters = new
                {
                    limit = limit,
                    offset = offset
                };

                string parametersJson = Newtonsoft.Json.JsonConvert.SerializeObject(parameters);
                string url = urlBuilder.Build() + "?parameters=" + Uri.EscapeDataString(parametersJson);

                HttpResponseMessage response = await GetAsync(url, cancellationToken);

                string responseString = await HandleResponseAsync(response, "GetSampleIdMapping");
                JObject responseObject = JObject.Parse(responseString);

                List<JObject> samples = responseObject["samples"]?.ToObject<List<JObject>>() ?? new List<JObject>();
                if (samples.Count == 0)
                {
                    break;
                }

                foreach (var sample in samples)
                {
                    string sampleId = sample["sample_id"]?.ToString();
                    string name = sample["name"]?.ToString();
                    // Samples lacking an id or a name are skipped. When two samples share a name,
                    // the one read later overwrites the earlier, so one id per name survives.
                    if (!string.IsNullOrEmpty(sampleId) && !string.IsNullOrEmpty(name))
                    {
                        mapping[name] = sampleId;
                    }
                }

                offset += limit;
            }

            return mapping;
        }

        /// <summary>
        /// uploadedImages is keyed by image id, with the sample name as the value; each entry
        /// becomes one sample whose default frame points at that image. All samples go in a single
        /// POST, and the sample_ids come back in the order of the response.
        /// </summary>
        public async Task<List<string>> AddImageSamplesAsync(string projectId, Dictionary<string, string> uploadedImages, CancellationToken cancellationToken)
        {
            var samplesBody = uploadedImages.Select(item => new Dictionary<string, object>
                {
                    { "name", item.Value },
                    {
                        "frames", new Dictionary<string, object>
                        {
                            { "default", new Dictionary<string, string> { { "image_id", item.Key } } }
                        }
                    }
                }).ToList();

            string url = MakeProductionApiUrlBuilder()
                .Projects(projectId)
                .Samples()
                .Build();
            HttpResponseMessage response =
                await PostAsync(url, GetJsonContent(samplesBody), cancellationToken);

            string responseString =
                await HandleResponseAsync(response, "AddImageSamples");

            // Every returned element must contain sample_id or the indexer throws
            // KeyNotFoundException. An empty input posts an empty array.
            var idList = JsonConvert.DeserializeObject<Dictionary<string, string>[]>(responseString);

            return idList.Select(x => x["sample_id"]).ToList();
        }
        /// <summary>
        /// Reads subscription limits through the global URL builder, not the production builder
        /// that every other method uses.
        /// </summary>
        public async Task<List<LimitInfo>> GetSubscriptionSummaryAsync(
            CancellationToken cancellationToken)
        {
            string url = MakeGlobalApiUrlBuilder()
                .SubscriptionSummary()
                .Build();
            HttpResponseMessage response = await GetAsync(url, cancellationToken);
            string responseString = await HandleResponseAsync(response, "GetSubscriptionSummary");
            JObject json = JObject.Parse(responseString);
            JToken limitsToken = json["limits"];
            JArray limitsArray = limitsToken as JArray;
            // A missing or non-array limits value yields an empty list instead of an exception.
            if (limitsArray == null)
                return new List<LimitInfo>();
            return limitsArray.ToObject<List<LimitInfo>>();
        }

        /// <summary>
        /// Reads the body before checking the status, so the same text serves as the success result
        /// or as the error source. On failure it tries to parse a ResponseError: a parse exception
        /// is swallowed, and a null result falls through to a generic message. Both paths throw
        /// VisionBuilderApiHttpException carrying the HTTP status code, so a failed response is
        /// never returned to callers.
        /// </summary>
        private async Task<string> HandleResponseAsync(HttpResponseMessage response,
                                                      string actionDescription)
        {
            string responseString = await response.Content.ReadAsStringAsync();

            if (!response.IsSuccessStatusCode)
            {
                ResponseError responseError = null;

                try
                {
                    responseError =
                        JsonConvert.DeserializeObject<ResponseError>(responseString);
                }
                catch (Exception)
                {
                }

                if (responseError != null)
                {
                    throw new VisionBuilderApiHttpException(responseError.Message,
                                                            response.StatusCode);
                }

                throw new VisionBuilderApiHttpException("Unknown error occurred",
                                                        response.StatusCode);
            }

            return responseString;
        }

        /// <summary>
        /// Wraps an angle in radians into (-π, π] by adding or subtracting 2π. For example, 3π/2
        /// (about 4.712) becomes -π/2 (about -1.571), -π becomes π, and π stays π.
        /// </summary>
        private double NormalizeAngle(double angle)
        {
            while (angle <= -Math.PI)
                angle += 2 * Math.PI;

            while (angle > Math.PI)
                angle -= 2 * Math.PI;

            return angle;
        }
    }
}
