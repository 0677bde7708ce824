using System;
using System.Collections.Generic;
using System.Linq;
using ViDi2;
using ViDi2.Training;
using OnevisionConverter.Services.ExportModels;

namespace OnevisionConverter.Services.Export.ViewExporters
{
    /// <summary>
    /// Turns one red-tool view into upload data with a good or bad label and the region images for
    /// its known classes.
    /// </summary>
    internal sealed class RedViewExporter
    {
        public RedViewData Export(ITool tool, ViewKey key, bool hasSeparatedView)
        {
            // The tool must be a red tool; any other database type makes this null and the next
            // call throws.
            var redDatabase = tool.Database as IRedDatabase;
            ViDi2.IRedMarking viewKeyMarking = redDatabase.GetMarking(key);
            // if sampleName is exist in data list & key is not null but index of key is -1, then treat it like viewKeyMarking is null.
            if (viewKeyMarking?.Views is null || ((key.Index >= viewKeyMarking.Views.Count) || key.Index == -1))
            {
                return null;
            }
            ViDi2.IRedView view = viewKeyMarking.Views[key.Index];
            if (view is null)
            {
                return null;
            }
            // Regions are only read from labelled views, so a null here marks the view as
            // unlabelled.
            IReadOnlyCollection<ViDi2.IRegion> labeledRegions = view.IsLabeled ? (view as ViDi2.IRedLabeledView)?.LabeledRegions : null;
            // Unlabelled gives an empty tag; labelled with no regions gives "good"; any region
            // gives "bad".
            string labelTag = labeledRegions == null ? "" : labeledRegions.Count > 0 ? "bad" : "good";
            int viewCount = viewKeyMarking.Views.Count;
            ViDi2.Training.IRedTool redTool = tool as ViDi2.Training.IRedTool;
            string knownClass = redTool.KnownClasses?.FirstOrDefault();
            List<RegionImageData> regionImages = new List<RegionImageData>();

            // Only regions with positive width and height count. For example, a single 0x5 region
            // adds no images.
            if (view.IsLabeled && !String.IsNullOrEmpty(knownClass) && labeledRegions.Any(r => r.Width > 0 && r.Height > 0))
            {
                // Adds one entry per known class, each carrying its own class name.
                regionImages.AddRange(redTool.KnownClasses.Select(cls => new RegionImageData
                {
                    ClassName = cls,
                    CategoryId = null,
                    Key = key
                }));
            }
            return new RedViewData(key, labelTag, regionImages, knownClass, hasSeparatedView, viewCount);
        }
    }
}
