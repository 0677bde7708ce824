/*
 * Top-level export record pairing a workspace's UUID and name with a single StreamData.
 */
namespace OnevisionConverter.Services.ExportModels
{
    public sealed class WorkspaceData
    {
        public string UUID { get; set; }
        public string Name { get; set; }
        public StreamData StreamData { get; set; }
    }
}
