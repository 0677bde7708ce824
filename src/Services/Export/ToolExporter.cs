/*
 * Turns one tool into a ToolData holding its flags, region data, exported views and classes.
 * ExportTool first builds the region data from the sample images, whose Width and Height the
 * caller must already have filled. It then exports the views through ViewExporter and derives the
 * classes from those views. A manual region in any mode except Special is split into grid cells.
 * Otherwise a single region covering the largest sample at the origin is used.
 */
using OnevisionConverter.Services.ExportModels;
using OneVisionConverter.Services;
using ViDi2;
using ViDi2.Training;
using Size = ViDi2.Size;
using System.Collections.Generic;
using System.Linq;

namespace OnevisionConverter.Services.Export
{
    internal sealed class ToolExporter
    {
        readonly ViewExporter _viewExporter = new ViewExporter();

        /// <summary>
        /// Exports one tool: its ROI, its views and one class per distinct name that the views
        /// carry, in first-seen order, since labeling creates a category for each and looks labels
        /// up by those names.
        /// </summary>
        public ToolData ExportTool(ITool tool, List<SampleImageData> sampleImages, bool hasSeparatedView)
        {
            // Only blue tools carry Oriented and Scaled; every other tool gets false for both.
            var blueTool = tool as IBlueTool;
            var td = new ToolData
            {
                UUID = tool.Uuid.ToString(),
                Name = NameSanitizer.Sanitize(tool.Name, NameType.ToolName),
                ToolType = tool.Type,
                Tool = tool,
                HasSeparatedView = hasSeparatedView,
                Oriented = blueTool?.Oriented ?? false,
                Scaled = blueTool?.Scaled ?? false
            };
            BuildRoi(tool, sampleImages, td);
            // ToList runs the lazy view export here, so the database is read once and Classes is
            // derived from the same list.
            td.Views = _viewExporter.ExportViews(tool, hasSeparatedView).ToList();
            td.Classes = td.Views.SelectMany(ClassNames)
                .Where(name => !string.IsNullOrEmpty(name))
                .Distinct()
                .Select(name => new ClassData { Name = name })
                .ToList();
            return td;
        }

        /// <summary>
        /// Picks the names each view type contributes: green tags, blue feature names or red region
        /// class names. Null tag or feature lists count as empty, and any other view type
        /// contributes nothing.
        /// </summary>
        static IEnumerable<string> ClassNames(BaseViewData view)
        {
            switch (view)
            {
                case GreenViewData green: return green.Tags ?? Enumerable.Empty<string>();
                case BlueViewData blue: return blue.Features?.Select(f => f.Name) ?? Enumerable.Empty<string>();
                case RedViewData red: return red.RegionImages.Select(r => r.ClassName);
                default: return Enumerable.Empty<string>();
            }
        }

        static void BuildRoi(ITool tool, List<SampleImageData> sampleImages, ToolData td)
        {
            var roi = tool.RegionOfInterest as IManualRegionOfInterest;
            // Special mode is treated like having no manual region and falls back to the default
            // region.
            bool isSpecialROIMode = roi != null
                && roi.Parameters.Mode == ViDi2.ManualRegionOfInterestMode.Special;

            if (roi != null && !isSpecialROIMode)
            {
                td.RoisData = BuildManualRoiData(tool, sampleImages, roi);
            }

            else
            {
                td.RoisData = BuildDefaultRoi(sampleImages);
            }
        }

        /// <summary>
        /// Sizes come from the first sample only, and with no samples the result is null. Example:
        /// Scale 2x1 gives Scale 1.5 and AspectRatio 2.
        /// </summary>
        private static ROIsData BuildManualRoiData(ITool tool, List<SampleImageData> sampleImages, IManualRegionOfInterest roi)
        {
            var sample = sampleImages.FirstOrDefault();
            if (sample == null)
                return null;

            var param = roi.Parameters;
            var grids = RoiHelper.CalculateGridUIOffsetsRadians(roi, new Size(sample.Width, sample.Height));

            double avgScale = (param.Scale.Width + param.Scale.Height) / 2.0;
            double aspect = param.Scale.Width / param.Scale.Height;

            return new ROIsData
            {
                Scale = avgScale,
                AspectRatio = aspect,
                Angle = param.Angle,
                ROIs = grids
            };
        }

        private static ROIsData BuildDefaultRoi(List<SampleImageData> sampleImages)
        {
            // Needs at least one sample, because Max over an empty list throws. The maxima may
            // come from different samples: 640x480 and 800x300 give 800x480.
            int maxWidth = sampleImages.Max(s => s.Width);
            int maxHeight = sampleImages.Max(s => s.Height);
            return new ROIsData
            {
                Scale = 1.0,
                AspectRatio = 1.0,
                Angle = 0,
                ROIs = new List<(Size, Vector)>
                {
                    (new Size(maxWidth, maxHeight), new Vector(0, 0))
                }
            };
        }
    }
}
