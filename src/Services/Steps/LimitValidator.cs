/*
 * Checks a StreamData export against a list of named limits and stops at the first limit that is
 * exceeded. ValidateAll walks the limits in order. For each one it first fills in a user-facing
 * LimitMessage through SetLimitMessage, then looks up a check by the limit's Name in the
 * Validators table. Names without a check are skipped, and a failing check returns
 * UploadResult.Failed carrying that message, so the message has to be set before the check runs.
 * Every check converts LimitInfo.Limit with Convert.ToInt32 and compares it with counts or sizes
 * read from the stream's tools and sample images.
 */
using OneVisionConverter.VisionBuilder.Types;
using OnevisionConverter.Services.ExportModels;
using OnevisionConverter.Services.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using static System.String;

namespace OneVisionConverter.Services.Steps
{
    public static class LimitValidator
    {
        private static void SetLimitMessage(LimitInfo limit)
        {
            // N0 adds group separators and no decimals using the current culture, so a limit of
            // 1000000 shows as "1,000,000" under en-US.
            var limitStr = Convert.ToInt32(limit.Limit).ToString("N0");
            switch (limit.Name)
            {
                case "max_nb_of_samples_per_project":
                    limit.LimitMessage = $"The workspace exceeds the maximum allowed number of images (less than {limitStr}). Please reduce the number of images and try again.";
                    break;
                case "max_image_size":
                    limit.LimitMessage = $"The image size exceeds the maximum allowed limit of {limitStr} pixels. Please resize the image and try again.";
                    break;
                case "max_image_width":
                    limit.LimitMessage = $"The image width exceeds the maximum allowed limit of {limitStr} pixels. Please resize the image and try again.";
                    break;
                case "max_image_height":
                    limit.LimitMessage = $"The image height exceeds the maximum allowed limit of {limitStr} pixels. Please resize the image and try again.";
                    break;
                case "max_nb_of_tools_per_tool_chain":
                    limit.LimitMessage = $"The tool chain exceeds the maximum allowed number of tools ({limitStr}). Please reduce the number of tools and try again.";
                    break;
                case "max_nb_of_bounding_box_per_view":
                    limit.LimitMessage = $"The view contains more than {limitStr} bounding boxes, which exceeds the allowed limit. Please reduce the number of bounding boxes and try again.";
                    break;
                case "max_nb_of_roi_per_view":
                    limit.LimitMessage = $"The image contains more than {limitStr} ROIs, which exceeds the allowed limit. Please reduce the number of ROIs and try again.";
                    break;
                case "classifier:max_nb_of_categories":
                    limit.LimitMessage = $"The classifier tool exceeds the maximum allowed number of classes ({limitStr}). Please reduce the number of classes and try again.";
                    break;
                case "detector:max_nb_of_categories":
                    limit.LimitMessage = $"The detector tool exceeds the maximum allowed number of classes ({limitStr}). Please reduce the number of classes and try again.";
                    break;
                // Every name that has a check in Validators has its own template above, so this
                // fallback is only reached for names that ValidateAll never checks.
                default:
                    limit.LimitMessage = limit.Description;
                    break;
            }
        }

        /// <summary>
        /// Returns Success when limits is empty or every checked limit passes; each visited
        /// LimitInfo has its LimitMessage overwritten, and limits after the first failure are
        /// neither given a message nor checked.
        /// </summary>
        public static UploadResult ValidateAll(IEnumerable<LimitInfo> limits, StreamData stream)
        {
            foreach (var limit in limits)
            {
                // This must come before the check because the failure result reads LimitMessage.
                SetLimitMessage(limit);
                // Lookup uses the dictionary's default case-sensitive comparer, so a name that
                // differs only in letter case has no check and passes.
                if (Validators.TryGetValue(limit.Name, out var validate))
                {
                    if (!validate(limit, stream))
                        return UploadResult.Failed(limit.LimitMessage);
                }
            }

            return UploadResult.Success();
        }

        /// <summary>
        /// Maps each limit name to a predicate that returns true while the stream stays within that
        /// limit.
        /// </summary>
        private static readonly Dictionary<string, Func<LimitInfo, StreamData, bool>> Validators = new()
        {
            { "max_nb_of_tools_per_tool_chain", (limit, stream) =>
                {
                    var maxAllowed = Convert.ToInt32(limit.Limit);
                    return stream.Tools.Count <= maxAllowed;
                }
            },
            { "max_image_size", (limit, stream) =>
                {
                    var limitPixelSize = Convert.ToInt32(limit.Limit);
                    // Compares the pixel count of each image; with a limit of 4000000, a 2000x1500
                    // image (3000000) passes and a 2500x2000 image (5000000) fails.
                    return stream.SampleImages.All(s => s.Width * s.Height <= limitPixelSize);
                }
            },
            { "max_image_width", (limit, stream) =>
                {
                    var limitWidth = Convert.ToInt32(limit.Limit);
                    return stream.SampleImages.All(s => s.Width <= limitWidth);
                }
            },
            { "max_image_height", (limit, stream) =>
                {
                    var limitHeight = Convert.ToInt32(limit.Limit);
                    return stream.SampleImages.All(s => s.Height <= limitHeight);
                }
            },
            { "max_nb_of_roi_per_view", (limit, stream) =>
                {
                    var roiCount = Convert.ToInt32(limit.Limit);
                    // Tools whose RoisData is null count as within the limit.
                    return stream.Tools.All(t => t.RoisData == null || t.RoisData.ROIs.Count <= roiCount);
                }
            },
            { "max_nb_of_samples_per_project", (limit, stream) =>
                {
                    var maxAllowed = Convert.ToInt32(limit.Limit);
                    // Strict less-than: with a limit of 100, 99 images pass and 100 fail, matching
                    // the "less than" wording of this limit's message, while the other checks
                    // allow equality.
                    return stream.SampleImages.Count < maxAllowed;
                }
            },
            { "classifier:max_nb_of_categories", (limit, stream) => 
                {
                    var categoryCount = Convert.ToInt32(limit.Limit);
                    // Only the two classification tool types are counted; if the stream has none,
                    // All over the empty selection returns true.
                    return stream.Tools.Where(t => t.ToolType == ViDi2.ToolType.InspectionClassification ||
                                                   t.ToolType == ViDi2.ToolType.ProcessAreaClassification)
                                       .All(t => t.Classes.Count <= categoryCount);
                }
            },
            { "detector:max_nb_of_categories", (limit, stream) =>
                {
                    var categoryCount = Convert.ToInt32(limit.Limit);
                    return stream.Tools.Where(t => t.ToolType == ViDi2.ToolType.Detection)
                                       .All(t => t.Classes.Count <= categoryCount);
                }
            },
            { "max_nb_of_bounding_box_per_view", (limit, stream) =>
                {
                    var limitCount = Convert.ToInt32(limit.Limit);
                    // Only BlueViewData views of detection tools are inspected; a view with null
                    // Features counts as zero bounding boxes.
                    var blueViews = stream.Tools.Where(t => t.ToolType == ViDi2.ToolType.Detection)
                                                .SelectMany(t => t.Views.OfType<BlueViewData>());
                    return blueViews.All(v => (v.Features?.Count ?? 0) <= limitCount);
                }
            },
        };
    }
}
