// Stand-in for the cloud vision-model service that the plug-in uploads to: a small working
// replacement, in memory, on HttpListener bound to 127.0.0.1. Written from the plug-in's calls,
// not from the service's code. Sign-in is not rebuilt: any bearer token is taken.
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json.Nodes;

namespace VisionBuilderServer;

public class Project
{
    public string Id { get; init; }
    public string Name { get; init; }
    public List<string> ToolChains { get; } = new();
    public List<Tool> Tools { get; } = new();
    /// <summary>Registered images: image id to the blob URL they were registered from.</summary>
    public Dictionary<string, string> Images { get; } = new();
    public List<Sample> Samples { get; } = new();
}

public class Tool
{
    public string Id { get; init; }
    public string Name { get; init; }
    public string ToolType { get; init; }
    public string ToolChainId { get; init; }
    public Node Node { get; init; }
    /// <summary>The ROIs of the last execution; each gives every sample one view.</summary>
    public List<JsonNode> Rois { get; set; } = new();
    public JsonNode Properties { get; set; }
    public JsonNode Labels { get; set; }
    /// <summary>Execution id to its error message, null when it completed.</summary>
    public Dictionary<string, string> Executions { get; } = new();
}

public class Node
{
    public string Id { get; init; }
    public string Name { get; init; }
    public string DatasetId { get; init; }
    public List<Category> Categories { get; } = new();
    /// <summary>"sampleId/roiIndex" to the view's id, made when the view is first listed.</summary>
    public Dictionary<string, string> ViewIds { get; } = new();
    public Dictionary<string, JsonNode> ViewLabels { get; } = new();
    public JsonNode DatasetLabels { get; set; }
}

public class Category
{
    public string Id { get; init; }
    public string Name { get; init; }
    public JsonNode Style { get; init; }
}

public class Sample
{
    public string Id { get; init; }
    public string Name { get; init; }
    public string ImageId { get; init; }
}

public class Server
{
    private class HttpError : Exception
    {
        public HttpError(HttpStatusCode status, string message, string type) : base(message)
        {
            Status = status;
            Type = type;
        }
        public HttpStatusCode Status { get; }
        public string Type { get; }
    }

    private readonly HttpListener _listener = new();
    private readonly object _lock = new();
    private readonly JsonArray _limits;
    private readonly Dictionary<string, Project> _projects = new();
    private readonly Dictionary<string, byte[]> _blobs = new();

    /// <summary>
    /// Starts listening on 127.0.0.1; port 0 takes a free one. The limits are what the subscription
    /// summary reports.
    /// </summary>
    public Server(int port = 0, JsonArray limits = null)
    {
        if (port == 0)
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
        }
        _limits = limits ?? new JsonArray();
        Url = $"http://127.0.0.1:{port}";
        _listener.Prefixes.Add(Url + "/");
        _listener.Start();
        Task.Run(Listen);
    }

    public string Url { get; }
    public IReadOnlyDictionary<string, Project> Projects => _projects;
    public IReadOnlyDictionary<string, byte[]> Blobs => _blobs;

    public void Stop() => _listener.Close();

    private async Task Listen()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            try { context = await _listener.GetContextAsync(); }
            catch (Exception) { return; }
            _ = Task.Run(() => Handle(context));
        }
    }

    private void Handle(HttpListenerContext context)
    {
        var request = context.Request;
        var response = context.Response;
        try
        {
            string[] path = request.Url.AbsolutePath.Trim('/').Split('/');
            byte[] body;
            using (var buffer = new MemoryStream())
            {
                request.InputStream.CopyTo(buffer);
                body = buffer.ToArray();
            }
            if (path[0] == "blobs" && path.Length == 2 && request.HttpMethod == "PUT")
            {
                lock (_lock) _blobs[path[1]] = body;
                Send(response, HttpStatusCode.Created, "{}", "application/json");
                return;
            }
            string auth = request.Headers["Authorization"];
            if (path[0] != "production" && path[0] != "global")
                throw new HttpError(HttpStatusCode.NotFound, "No such route.", "not_found");
            if (auth == null || !auth.StartsWith("Bearer ") || auth.Length == "Bearer ".Length)
                throw new HttpError(HttpStatusCode.Unauthorized, "Missing or empty bearer token.", "unauthorized");

            JsonNode result;
            lock (_lock)
                result = Route(request, path, body.Length == 0 ? null : JsonNode.Parse(Encoding.UTF8.GetString(body)));
            if (result is JsonValue stream && stream.TryGetValue(out string text))
                Send(response, HttpStatusCode.OK, text, "text/event-stream");
            else
                Send(response, HttpStatusCode.OK, result?.ToJsonString() ?? "{}", "application/json");
        }
        catch (Exception ex)
        {
            var error = ex as HttpError ?? new HttpError(HttpStatusCode.BadRequest, ex.Message, "bad_request");
            var errorBody = new JsonObject { ["message"] = error.Message, ["service"] = "vision-builder-stand-in", ["error-type"] = error.Type };
            Send(response, error.Status, errorBody.ToJsonString(), "application/json");
        }
    }

    private static void Send(HttpListenerResponse response, HttpStatusCode status, string text, string contentType)
    {
        byte[] bytes = Encoding.UTF8.GetBytes(text);
        response.StatusCode = (int)status;
        response.ContentType = contentType;
        response.ContentLength64 = bytes.Length;
        response.OutputStream.Write(bytes, 0, bytes.Length);
        response.Close();
    }

    private static HttpError NotFound(string what, string id) => new(HttpStatusCode.NotFound, $"{what} '{id}' not found.", "not_found");

    private static string NewId() => Guid.NewGuid().ToString("N");

    /// <summary>
    /// Answers one authorised request. A string value is sent as an event stream.
    /// </summary>
    private JsonNode Route(HttpListenerRequest request, string[] path, JsonNode body)
    {
        string method = request.HttpMethod;
        if (string.Join("/", path) == "global/api/subscription/summary" && method == "GET")
            return new JsonObject { ["limits"] = _limits.DeepClone() };
        if (path.Length < 3 || path[0] != "production" || path[1] != "api" || path[2] != "projects")
            throw new HttpError(HttpStatusCode.NotFound, "No such route.", "not_found");

        string[] rest = path.Skip(3).ToArray();
        if (rest.Length == 0 && method == "POST")
        {
            var created = new Project { Id = NewId(), Name = (string)body?["name"] ?? throw new HttpError(HttpStatusCode.BadRequest, "A project needs a name.", "validation") };
            _projects[created.Id] = created;
            return new JsonObject { ["project_id"] = created.Id };
        }
        if (rest.Length == 0 || !_projects.TryGetValue(rest[0], out var project))
            throw NotFound("Project", rest.FirstOrDefault());
        string route = method + " " + string.Join("/", rest.Skip(1).Select((s, i) => i % 2 == 1 ? "{}" : s));

        switch (route)
        {
            case "DELETE ":
                _projects.Remove(project.Id);
                return null;
            case "POST tool_chains":
                project.ToolChains.Add(NewId());
                return new JsonObject { ["tool_chain_id"] = project.ToolChains.Last() };
            case "POST tools":
                return CreateTool(project, body?["parameters"]);
            case "GET tools":
                return new JsonObject
                {
                    ["tools"] = new JsonArray(project.Tools.Select(t => (JsonNode)new JsonObject
                    {
                        ["tool_id"] = t.Id,
                        ["name"] = t.Name,
                        ["tool_type"] = t.ToolType,
                        ["nodes"] = new JsonArray(new JsonObject { ["node_id"] = t.Node.Id, ["name"] = t.Node.Name, ["dataset_id"] = t.Node.DatasetId }),
                    }).ToArray())
                };
            case "POST tools/{}/executions":
            {
                var tool = FindTool(project, rest[2]);
                var rois = body?["parameters"]?["roi"]?["rois"] as JsonArray;
                string executionId = NewId();
                tool.Executions[executionId] = rois == null || rois.Count == 0 ? "No ROI was given." : null;
                if (rois != null && rois.Count > 0)
                    tool.Rois = rois.Select(r => r.DeepClone()).ToList();
                return new JsonObject { ["execution_id"] = executionId };
            }
            case "GET tools/{}/executions/{}/status_stream":
            {
                var tool = FindTool(project, rest[2]);
                if (!tool.Executions.TryGetValue(rest[4], out string error))
                    throw NotFound("Execution", rest[4]);
                var last = error == null
                    ? new JsonObject { ["state"] = "completed" }
                    : new JsonObject { ["state"] = "error", ["error_message"] = error };
                return JsonValue.Create("data: {\"status\":{\"state\":\"running\"}}\n\n" + $"data: {new JsonObject { ["status"] = last }.ToJsonString()}\n\n");
            }
            case "PUT tools/{}/properties":
                FindTool(project, rest[2]).Properties = body?["tool_properties"]?.DeepClone();
                return null;
            case "PUT tools/{}/labels":
                FindTool(project, rest[2]).Labels = body;
                return null;
            case "POST nodes/{}/categories":
            {
                var node = FindNode(project, rest[2]);
                string name = (string)body?["name"];
                if (string.IsNullOrEmpty(name) || node.Categories.Any(c => c.Name == name))
                    throw new HttpError(HttpStatusCode.Conflict, $"Category name '{name}' is empty or taken.", "validation");
                node.Categories.Add(new Category { Id = NewId(), Name = name, Style = body["style"]?.DeepClone() });
                return new JsonObject { ["category_id"] = node.Categories.Last().Id };
            }
            case "GET nodes/{}/categories":
                return new JsonArray(FindNode(project, rest[2]).Categories
                    .Select(c => (JsonNode)new JsonObject { ["category_id"] = c.Id, ["name"] = c.Name, ["style"] = c.Style?.DeepClone() }).ToArray());
            case "GET nodes/{}/views":
                return ListViews(project, FindNode(project, rest[2]), Parameters(request));
            case "PUT nodes/{}/datasets/{}/views/{}/labels":
            {
                var node = FindDataset(project, rest[2], rest[4]);
                if (!node.ViewIds.ContainsValue(rest[6]))
                    throw NotFound("View", rest[6]);
                node.ViewLabels[rest[6]] = body;
                return null;
            }
            case "PUT nodes/{}/datasets/{}/views/labels":
                FindDataset(project, rest[2], rest[4]).DatasetLabels = body;
                return null;
            case "POST storage/{}/blobs" when rest[2] == "default":
            {
                int count = (int?)body?["count_blobs"] ?? 0;
                return new JsonArray(Enumerable.Range(0, count).Select(_ => NewId())
                    .Select(id => (JsonNode)new JsonObject { ["upload_url"] = $"{Url}/blobs/{id}", ["blob_url"] = $"{Url}/blobs/{id}" }).ToArray());
            }
            case "POST images":
            {
                string blobUrl = (string)body?["image_url"] ?? "";
                string blobId = blobUrl.StartsWith(Url + "/blobs/") ? blobUrl.Substring(Url.Length + 7) : "";
                if (!_blobs.ContainsKey(blobId) || string.IsNullOrEmpty((string)body["filename"]))
                    throw new HttpError(HttpStatusCode.BadRequest, $"No uploaded blob at '{blobUrl}', or no file name.", "validation");
                string imageId = NewId();
                project.Images[imageId] = blobUrl;
                return new JsonObject { ["image_id"] = imageId };
            }
            case "POST samples":
            {
                var added = new JsonArray();
                foreach (var entry in body as JsonArray ?? throw new HttpError(HttpStatusCode.BadRequest, "Samples are sent as an array.", "validation"))
                {
                    string imageId = (string)entry?["frames"]?["default"]?["image_id"];
                    if (imageId == null || !project.Images.ContainsKey(imageId))
                        throw NotFound("Image", imageId);
                    project.Samples.Add(new Sample { Id = NewId(), Name = (string)entry["name"], ImageId = imageId });
                    added.Add(new JsonObject { ["sample_id"] = project.Samples.Last().Id });
                }
                return added;
            }
            case "GET samples":
            {
                var page = Parameters(request);
                return new JsonObject
                {
                    ["samples"] = new JsonArray(project.Samples.Skip((int?)page["offset"] ?? 0).Take((int?)page["limit"] ?? 100)
                        .Select(s => (JsonNode)new JsonObject { ["sample_id"] = s.Id, ["name"] = s.Name }).ToArray())
                };
            }
            default:
                throw new HttpError(HttpStatusCode.NotFound, $"No route for {method} {string.Join("/", path)}.", "not_found");
        }
    }

    private static JsonNode Parameters(HttpListenerRequest request) =>
        JsonNode.Parse(request.QueryString["parameters"] ?? "{}");

    private static Tool FindTool(Project project, string id) =>
        project.Tools.FirstOrDefault(t => t.Id == id) ?? throw NotFound("Tool", id);

    private static Node FindNode(Project project, string id) =>
        project.Tools.Select(t => t.Node).FirstOrDefault(n => n.Id == id) ?? throw NotFound("Node", id);

    private static Node FindDataset(Project project, string nodeId, string datasetId)
    {
        var node = FindNode(project, nodeId);
        return node.DatasetId == datasetId ? node : throw NotFound("Dataset", datasetId);
    }

    /// <summary>
    /// A tool gets one node named after its tool type; anomaly and segmentation nodes start with
    /// their fixed categories.
    /// </summary>
    private static JsonNode CreateTool(Project project, JsonNode parameters)
    {
        string toolType = (string)parameters?["tool_type"];
        string toolChainId = (string)parameters?["tool_chain_id"];
        if (string.IsNullOrEmpty(toolType) || !project.ToolChains.Contains(toolChainId))
            throw new HttpError(HttpStatusCode.BadRequest, "A tool needs a tool_type and a tool_chain_id of this project.", "validation");
        var node = new Node { Id = NewId(), Name = toolType, DatasetId = NewId() };
        string[] fixedCategories = toolType == "anomaly_detector" ? new[] { "OK", "NG" }
            : toolType == "segmenter" ? new[] { "Background" } : new string[0];
        node.Categories.AddRange(fixedCategories.Select(name => new Category { Id = NewId(), Name = name, Style = new JsonObject() }));
        var tool = new Tool { Id = NewId(), Name = (string)parameters["name"], ToolType = toolType, ToolChainId = toolChainId, Node = node };
        project.Tools.Add(tool);
        return new JsonObject { ["tool_id"] = tool.Id };
    }

    /// <summary>
    /// One view per registered sample per ROI of the node's tool, in registration order, paged.
    /// </summary>
    private static JsonNode ListViews(Project project, Node node, JsonNode page)
    {
        if ((string)page["ds"] != node.DatasetId)
            throw NotFound("Dataset", (string)page["ds"]);
        var tool = project.Tools.First(t => t.Node == node);
        var views = project.Samples
            .SelectMany(s => tool.Rois.Select((_, roi) => (Sample: s, Key: $"{s.Id}/{roi}")))
            .Skip((int?)page["offset"] ?? 0)
            .Take((int?)page["limit"] ?? 100)
            .Select(v =>
            {
                if (!node.ViewIds.TryGetValue(v.Key, out string viewId))
                    node.ViewIds[v.Key] = viewId = NewId();
                return (JsonNode)new JsonObject { ["view_id"] = viewId, ["sample"] = new JsonObject { ["sample_id"] = v.Sample.Id } };
            });
        return new JsonObject { ["views"] = new JsonArray(views.ToArray()) };
    }
}
