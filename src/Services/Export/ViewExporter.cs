/*
 * Walks every key in the tool's database and passes it to the exporter for the tool's colour
 * family, yielding only the views that exporter returns. The sequence is lazy, so the database is
 * read while the caller enumerates it. Tool types not listed in the switch yield no views.
 */
using OnevisionConverter.Services.ExportModels;
using System.Collections.Generic;
using OnevisionConverter.Services.Export.ViewExporters;
using ViDi2;
using ViDi2.Training;

namespace OnevisionConverter.Services.Export
{
    internal sealed class ViewExporter
    {
        readonly RedViewExporter _red = new RedViewExporter();
        readonly GreenViewExporter _green = new GreenViewExporter();
        readonly BlueViewExporter _blue = new BlueViewExporter();

        public IEnumerable<BaseViewData> ExportViews(ITool tool, bool hasSeparatedView)
        {
            var db = tool.Database;
            // The foreach casts each listed item to SortedViewKey, so every item must be one.
            foreach (SortedViewKey key in db.List("", "", true))
            {
                BaseViewData viewData = null;
                switch (tool.Type)
                {
                    case ToolType.RedFast:
                    case ToolType.RedFailure:
                    case ToolType.RedTrainedFeature:
                        viewData = _red.Export(tool, key, hasSeparatedView);
                        break;

                    case ToolType.GreenFeatureMatchModel:
                    case ToolType.GreenFeatureMatchPattern:
                        viewData = _green.Export(tool, key, hasSeparatedView);
                        break;

                    // Both blue types share one exporter, which tells them apart by the tool type.
                    case ToolType.BlueColorExtractionSelection:
                        viewData = _blue.Export(tool, key, hasSeparatedView);
                        break;

                    case ToolType.BlueColorExtractionDifference:
                        viewData = _blue.Export(tool, key, hasSeparatedView);
                        break;
                }

                if (viewData != null)
                    yield return viewData;
            }
        }
    }
}
