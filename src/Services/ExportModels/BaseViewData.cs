/*
 * Common base for the per-view export records, built from a ViewKey. It derives a file name and a
 * sample name from the key, and copies the frame index, view index and view count. SampleId,
 * ViewId and CategoryId are writable so they can be filled in after construction.
 */
using System.IO;
using ViDi2;
using ViDi2.Training;

namespace OnevisionConverter.Services.ExportModels
{
    public abstract class BaseViewData
    {
        public string FileName { get; }
        public string SampleName { get; }
        public IImage SampleImage { get; }
        public IImage MaskImage { get; }
        public uint FrameIndex { get; }
        public int ViewIndex { get; }
        public int ViewCount { get; }
        public string SampleId { get; set; }
        public string ViewId { get; set; }
        public string CategoryId { get; set; }
        public int Width { get; }
        public int Height { get; }
        public double[] PoseMatrix { get; }
        public double[] RefPoseMatrix { get; }

        protected BaseViewData(ViewKey viewKey, bool hasSeparatedView, int viewCount)
        {
            // Joins the key's sample name without folder or extension, frame index and view index:
            // "img.png", frame 0, view 2 gives "img_0_2".
            FileName = string.Format("{0}_{1}_{2}", Path.GetFileNameWithoutExtension(viewKey.SampleName), viewKey.FrameIndex, viewKey.Index);
            SampleName = GetSampleName(viewKey, hasSeparatedView);
            FrameIndex = viewKey.FrameIndex;
            ViewIndex = viewKey.Index;
            ViewCount = viewCount;
        }

        public static string GetSampleName(ViewKey viewKey, bool hasSeparatedView)
        {
            // With separated views the view index goes before the extension and the folder is
            // dropped: "img.png", view 2 gives "img_2.png"; otherwise the key's name is returned
            // unchanged.
            return hasSeparatedView ? string.Format("{0}_{1}{2}", Path.GetFileNameWithoutExtension(viewKey.SampleName), viewKey.Index, Path.GetExtension(viewKey.SampleName)) : viewKey.SampleName;
        }
    }
}
