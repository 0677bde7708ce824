// Stand-in for the host application's ViDi2.Training library: workspace, stream, tool and
// database interfaces that the plug-in reads. Not the host's code; written from the plug-in's calls.
using System;
using System.Collections.Generic;

namespace ViDi2.Training
{
    /// <summary>
    /// Names one view of one frame of a sample; an Index of -1 stands for the whole sample.
    /// </summary>
    public class ViewKey
    {
        public ViewKey(string sampleName, uint frameIndex, int index)
        {
            SampleName = sampleName;
            FrameIndex = frameIndex;
            Index = index;
        }

        public string SampleName { get; }
        public uint FrameIndex { get; }
        public int Index { get; }
    }

    /// <summary>
    /// A key as a database lists it, in its sort order.
    /// </summary>
    public class SortedViewKey : ViewKey
    {
        public SortedViewKey(string sampleName, uint frameIndex, int index) : base(sampleName, frameIndex, index) { }
    }

    public interface IWorkspace
    {
        Guid Uuid { get; }
        string UniqueName { get; }
        IEnumerable<IStream> Streams { get; }
    }

    public interface IStream
    {
        Guid Uuid { get; }
        string Name { get; }
        ISampleDatabase Database { get; }
        /// <summary>The top-level tools.</summary>
        IEnumerable<ITool> Tools { get; }
    }

    /// <summary>
    /// The stream's samples: one key per sample, with Index -1.
    /// </summary>
    public interface ISampleDatabase
    {
        IEnumerable<SortedViewKey> List(string filter, string sortBy, bool ascending);
        IMarking GetMarking(ViewKey key);
        IImage GetImage(ViewKey key, string frame);
    }

    /// <summary>
    /// A tool's views: one key per view of each sample.
    /// </summary>
    public interface IToolDatabase
    {
        IEnumerable<SortedViewKey> List(string filter, string sortBy, bool ascending);
        IMarking GetMarking(ViewKey key);
        IImage GetViewImage(ViewKey key, string frame);
    }

    public interface IRedDatabase : IToolDatabase
    {
        new IRedMarking GetMarking(ViewKey key);
        /// <summary>A Gray8 mask of the view's regions of the given class.</summary>
        IImage GetRegionsImage(ViewKey key, string className);
    }

    public interface ITool
    {
        Guid Uuid { get; }
        string Name { get; }
        ToolType Type { get; }
        IStream Stream { get; }
        ITool Parent { get; }
        IToolDatabase Database { get; }
        IRegionOfInterest RegionOfInterest { get; }
    }

    public interface IRedTool : ITool
    {
        IEnumerable<string> KnownClasses { get; }
    }

    /// <summary>
    /// Training settings of a blue (locate or read) tool.
    /// </summary>
    public interface IBlueTool : ITool
    {
        bool Oriented { get; }
        bool Scaled { get; }
    }

    public interface IRegionOfInterest { }

    public interface IManualRegionOfInterest : IRegionOfInterest
    {
        ManualRegionOfInterestParameters Parameters { get; }
    }

    public class ManualRegionOfInterestParameters
    {
        public ManualRegionOfInterestMode Mode { get; set; }
        public UnitsMode Units { get; set; }
        public Size Size { get; set; }
        public Size Scale { get; set; } = new Size(1, 1);
        public Point Offset { get; set; }
        public Size SplittingGrid { get; set; } = new Size(1, 1);
        /// <summary>In radians.</summary>
        public double Angle { get; set; }
    }
}
