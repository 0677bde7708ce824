/*
 * Export record for one blue-tool view, holding its features converted into BlueFeature objects.
 */
using System.Collections.Generic;
using System.Linq;
using OneVisionConverter.Services;
using ViDi2.Training;

namespace OnevisionConverter.Services.ExportModels
{
    public sealed class BlueViewData : BaseViewData
    {
        public IReadOnlyCollection<BlueFeature> Features { get; }

        public BlueViewData(ViewKey viewKey, IReadOnlyCollection<ViDi2.IFeature> features, bool hasSeparatedView, int viewCount, bool isNameSanitize)
            : base(viewKey, hasSeparatedView, viewCount)
        {
            // A null features collection leaves Features null; otherwise each feature's name is
            // passed through NameSanitizer.Sanitize only when isNameSanitize is set.
            Features = features?.Select(x => new BlueFeature(
                new Point(x.Position.X, x.Position.Y),
                new Size(x.Size.Width, x.Size.Height),
                x.Angle,
                isNameSanitize ? NameSanitizer.Sanitize(x.Name, NameType.ClassName) : x.Name
            )).ToList();
        }
    }
}
