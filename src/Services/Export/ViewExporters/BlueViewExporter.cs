/*
 * Builds a BlueViewData for one key of a blue tool, or returns null when the marking has no view
 * at the key's index, including index -1. The labeled features are null when the view is not a
 * labeled blue view.
 */
using OnevisionConverter.Services.ExportModels;
using ViDi2;
using ViDi2.Training;

namespace OnevisionConverter.Services.Export.ViewExporters
{
    internal sealed class BlueViewExporter
    {
        public BlueViewData Export(ITool tool, ViewKey key, bool hasSeparatedView)
        {
            var toolDatabase = tool.Database;
            var marking = toolDatabase.GetMarking(key);
            if (marking?.Views == null || key.Index >= marking.Views.Count || key.Index == -1) return null;

            var view = marking.Views[key.Index];
            if (view == null)
                return null;

            var labeledFeatures = (view as IBlueLabeledView)?.LabeledFeatures;
            int viewCount = marking.Views.Count;
            return new BlueViewData(key, labeledFeatures, hasSeparatedView, viewCount, tool.Type == ToolType.BlueColorExtractionSelection);
        }

    }
}
