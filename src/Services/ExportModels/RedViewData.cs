/*
 * Export record for one red-tool view: a label tag, the first known class name and a list of
 * region image entries.
 */
using System.Collections.Generic;
using ViDi2;
using ViDi2.Training;

namespace OnevisionConverter.Services.ExportModels
{
    public sealed class RedViewData : BaseViewData
    {
        public string LabelTag { get; }
        public string KnownClass { get; }

        public List<RegionImageData> RegionImages { get; }
        public RedViewData(ViewKey viewKey, string labelTag, List<RegionImageData> regionImages, string knownClass, bool hasSeparatedView, int viewCount)
            : base(viewKey, hasSeparatedView, viewCount)
        {
            LabelTag = labelTag;
            // The list is stored as given, not copied.
            RegionImages = regionImages;
            KnownClass = knownClass;
        }
    }
}
