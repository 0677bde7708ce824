/*
 * Builds a compact JSON description of an image from its WPF metadata, keeping the property names
 * exactly as declared, such as Trigger_Count and Image_Format.
 */
using Newtonsoft.Json;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace OnevisionConverter.VisionBuilder
{
    public class ImageInfo
    {
        public int Width { get; set; }
        public int Height { get; set; }
        public int Channels { get; set; }
        public int Trigger_Count { get; set; }
        public string Line { get; set; }
        public string Description { get; set; }
        public string Image_Format { get; set; }
        public string CameraName { get; set; }
        public string SerialNumber { get; set; }
        public string Timestamp { get; set; }
        public string ImageId { get; set; }
        /// <summary>
        /// Width and Height are never set, so they serialize as 0, and ImageId is always empty.
        /// Trigger_Count is always int.MaxValue. Channels comes from the ColorResolution query when
        /// present and is 0 otherwise. When the metadata is not BitmapMetadata, every read field
        /// falls back to 0 or an empty string.
        /// </summary>
        public static string ConvertToJson(ImageMetadata metadata, string format = "png")
        {
            BitmapMetadata bmp = metadata as BitmapMetadata;
            ImageInfo imageInfo = new ImageInfo()
            {
                Channels = bmp != null && bmp.GetQuery("/grctlext/ColorResolution") != null
                           ? System.Convert.ToInt32(bmp.GetQuery("/grctlext/ColorResolution"))
                           : 0,
                Trigger_Count = int.MaxValue,
                Line = bmp?.GetQuery("/xmp/Line") as string ?? "",
                Description = bmp?.Comment ?? "",
                Image_Format = format,
                CameraName = bmp?.CameraModel ?? "",
                SerialNumber = bmp?.GetQuery("/xmp/SerialNumber") as string ?? "",
                Timestamp = bmp?.DateTaken ?? "",
                ImageId = ""
            };
            return JsonConvert.SerializeObject(imageInfo, Formatting.None);
        }
    }
}
