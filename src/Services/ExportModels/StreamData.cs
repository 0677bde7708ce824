/*
 * Mutable container for one stream in the export, holding its tools and the sample images;
 * SampleImageData records one sample image with its key and size.
 */
using System.Collections.Generic;
using ViDi2.Training;

namespace OnevisionConverter.Services.ExportModels
{
    public sealed class StreamData
    {
        public string UUID { get; set; }
        public string Name { get; set; }
        public IStream Stream { get; set; }
        /// <summary>
        /// Both lists start empty so items can be appended directly.
        /// </summary>
        public List<ToolData> Tools { get; set; } = new List<ToolData>();
        public bool HasSeparatedView { get; set; }
        public List<SampleImageData> SampleImages { get; set; } = new List<SampleImageData>();
    }

    public sealed class SampleImageData
    {
        public string SampleName { get; set; }
        public ViDi2.Training.ViewKey SampleKey { get; set; }
        public int Width { get; set; }
        public int Height { get; set; }
        public ViDi2.IImage SampleImage { get; set; }
    }
}
