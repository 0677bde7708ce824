namespace OneVisionConverter.VisionBuilder
{
    public class VisionBuilderUrlBuilder
    {
        /// <summary>
        /// Null until BaseUrl is called; C# string concatenation treats null as empty, so Api() on
        /// a fresh builder yields just "/api".
        /// </summary>
        private string _url;

        private const string ApiExtension = "/api";
        private const string ArchiveEndpoint = "/archive";
        private const string BlobsEndpoint = "/storage/default/blobs";
        private const string ImagesEndpoint = "/images";
        private const string LatestEndpoint = "/latest";
        private const string ProjectsEndpoint = "/projects";
        private const string RuntimeEndpoint = "/runtime";
        private const string SamplesEndpoint = "/samples";
        private const string SnapshotVersionsEndpoint = "/snapshots";
        private const string StatusEndpoint = "/status";
        private const string TagsEndpoint = "/tags";
        private const string ToolchainsEndpoint = "/tool_chains";
        private const string ToolsEndpoint = "/tools";
        private const string VersionEndpoint = "/versions";
        private const string ExecutionsEndpoint = "/executions";
        private const string StatusStreamEndpoint = "/status_stream";
        private const string PropertiesEndpoint = "/properties";
        private const string NodesEndpoint = "/nodes";
        private const string ViewsEndpoint = "/views";
        private const string ViewIdsEndpoint = "/view_ids";
        private const string CategoriesEndpoint = "/categories";
        private const string DataSetsEndpoint = "/datasets";
        private const string LabelsEndpoint = "/labels";
        private const string SubscriptionEndpoint = "/subscription/summary";


        public VisionBuilderUrlBuilder BaseUrl(string baseUrl)
        {
            _url = baseUrl;
            return this;
        }

        /// <summary>
        /// Build does not reset the builder; later calls keep appending to the same text.
        /// </summary>
        public string Build()
        {
            return _url;
        }

        public VisionBuilderUrlBuilder Api()
        {
            _url += ApiExtension;
            return this;
        }

        /// <summary>
        /// Unlike the constant-based methods, this one writes two segments at once, runtime then
        /// archive.
        /// </summary>
        public VisionBuilderUrlBuilder Archive()
        {
            _url += "/runtime/archive";
            return this;
        }

        public VisionBuilderUrlBuilder Blobs()
        {
            _url += BlobsEndpoint;
            return this;
        }

        /// <summary>
        /// A null or empty id leaves the collection path: Images() gives "/images" and Images("7")
        /// gives "/images/7". Ids are appended without escaping, and the other id-taking methods
        /// follow the same rule.
        /// </summary>
        public VisionBuilderUrlBuilder Images(string id = "")
        {
            _url += ImagesEndpoint;
            if (!string.IsNullOrEmpty(id))
            {
                _url += "/" + id;
            }
            return this;
        }

        public VisionBuilderUrlBuilder Projects(string id = "")
        {
            _url += ProjectsEndpoint;
            if (!string.IsNullOrEmpty(id))
            {
                _url += "/" + id;
            }
            return this;
        }

        public VisionBuilderUrlBuilder Query(string query)
        {
            // Adds its own '?', so only one Query call belongs in a URL and it must come last. The
            // text is appended as given, so it must already be URL-encoded.
            _url += "?" + query;
            return this;
        }

        public VisionBuilderUrlBuilder Query(string paramName, string value)
        {
            // Name and value are joined with '=' unescaped; for example Query("limit", "10")
            // appends "?limit=10".
            _url += "?" + paramName + "=" + value;
            return this;
        }

        public VisionBuilderUrlBuilder RuntimeStatus()
        {
            // Like Archive, this writes two segments at once.
            _url += "/runtime/status";
            return this;
        }

        public VisionBuilderUrlBuilder Samples(string id = "")
        {
            _url += SamplesEndpoint;
            if (!string.IsNullOrEmpty(id))
            {
                _url += "/" + id;
            }
            return this;
        }

        public VisionBuilderUrlBuilder Tags(string id = "")
        {
            _url += TagsEndpoint;
            if (!string.IsNullOrEmpty(id))
            {
                _url += "/" + id;
            }
            return this;
        }

        /// <summary>
        /// The segment is spelled "/tool_chains" with an underscore, not "/toolchains".
        /// </summary>
        public VisionBuilderUrlBuilder Toolchains(string id = "")
        {
            _url += ToolchainsEndpoint;
            if (!string.IsNullOrEmpty(id))
            {
                _url += "/" + id;
            }
            return this;
        }

        public VisionBuilderUrlBuilder Tools(string id = "")
        {
            _url += ToolsEndpoint;
            if (!string.IsNullOrEmpty(id))
            {
                _url += "/" + id;
            }
            return this;
        }

        public VisionBuilderUrlBuilder Executions(string id = "")
        {
            _url += ExecutionsEndpoint;
            if (!string.IsNullOrEmpty(id))
            {
                _url += "/" + id;
            }
            return this;
        }

        public VisionBuilderUrlBuilder StatusStream()
        {
            _url += StatusStreamEndpoint;
            return this;
        }

        public VisionBuilderUrlBuilder Properties()
        {
            _url += PropertiesEndpoint;
            return this;
        }

        public VisionBuilderUrlBuilder Nodes(string id = "")
        {
            _url += NodesEndpoint;
            if (!string.IsNullOrEmpty(id))
            {
                _url += "/" + id;
            }
            return this;
        }

        /// <summary>
        /// Together with Nodes and Views this forms paths such as /nodes/n1/datasets/d1/views.
        /// </summary>
        public VisionBuilderUrlBuilder Datasets(string id = "")
        {
            _url += DataSetsEndpoint;
            if (!string.IsNullOrEmpty(id))
            {
                _url += "/" + id;
            }
            return this;
        }

        public VisionBuilderUrlBuilder Views(string id = "")
        {
            _url += ViewsEndpoint;
            if (!string.IsNullOrEmpty(id))
            {
                _url += "/" + id;
            }
            return this;
        }

        public VisionBuilderUrlBuilder ViewIds()
        {
            _url += ViewIdsEndpoint;
            return this;
        }

        public VisionBuilderUrlBuilder Categories()
        {
            _url += CategoriesEndpoint;
            return this;
        }

        public VisionBuilderUrlBuilder Labels()
        {
            _url += LabelsEndpoint;
            return this;
        }

        /// <summary>
        /// Adds a two-segment path with no id parameter.
        /// </summary>
        public VisionBuilderUrlBuilder SubscriptionSummary()
        {
            _url += SubscriptionEndpoint;
            return this;
        }
    }
}
