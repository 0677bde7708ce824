/*
 * Export record for one green-tool view, keeping only the tag collection it receives.
 */
using System.Collections.Generic;
using ViDi2.Training;

namespace OnevisionConverter.Services.ExportModels
{
    public sealed class GreenViewData : BaseViewData
    {
        public IReadOnlyCollection<string> Tags { get; }
        public GreenViewData(ViewKey viewKey, IReadOnlyCollection<string> tags, bool hasSeparatedView, int viewCount)
            : base(viewKey, hasSeparatedView, viewCount)
        {
            // The collection is stored as given, not copied, and may be null.
            Tags = tags;
        }
    }
}
