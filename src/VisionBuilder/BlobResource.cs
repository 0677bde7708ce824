/*
 * Holds an upload URL and a blob URL, both fixed when the object is built.
 */
namespace OnevisionConverter.VisionBuilder
{
    public class BlobResource
    {
        public string UploadUrl { get; }
        public string BlobUrl { get; }
        public BlobResource(string uploadUrl,
                            string blobUrl)

        {
            UploadUrl = uploadUrl;
            BlobUrl = blobUrl;
        }
    }
}
