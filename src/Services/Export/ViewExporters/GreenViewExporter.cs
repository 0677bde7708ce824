using OnevisionConverter.Services.ExportModels;
using System.Linq;

using ViDi2.Training;

namespace OnevisionConverter.Services.Export.ViewExporters
{
    /// <summary>
    /// Turns one labelled view of a green tool into upload data; returns null when the view cannot
    /// be resolved.
    /// </summary>
    internal sealed class GreenViewExporter
    {
        public GreenViewData Export(ITool tool, ViewKey key, bool hasSeparatedView)
        {
            IToolDatabase database = tool.Database;
            // A missing marking, a null view list, an index of -1 or an index past the end all
            // lead to a null result.
            ViDi2.IMarking viewKeyMarking = database.GetMarking(key);
            // if sampleName is exist in data list & key is not null but index of key is -1, then treat it like viewKeyMarking is null.
            if (viewKeyMarking?.Views is null || ((key.Index >= viewKeyMarking.Views.Count) || key.Index == -1))
            {
                return null;
            }
            ViDi2.IView view = viewKeyMarking.Views[key.Index];
            if (view is null)
            {
                return null;
            }
            ViDi2.IGreenLabeledView greenLabeledView = view as ViDi2.IGreenLabeledView;
            // Tags stay null when the view is not a green labelled view.
            var tag = greenLabeledView?.LabeledTags;
            int viewCount = viewKeyMarking.Views.Count;
            return new GreenViewData(key, tag, hasSeparatedView, viewCount);
        }
    }
}
