// Stand-in for the host application's ViDi2 library: the value types, tool kinds and marking
// interfaces that the plug-in reads. Not the host's code; written from the plug-in's calls.
using System.Collections.Generic;

namespace ViDi2
{
    /// <summary>
    /// Tool kinds. Each kind carries several names, one per family of callers, so that a tool is
    /// the same kind for export, tool creation, labeling and limits.
    /// </summary>
    public enum ToolType
    {
        Unsupported,
        VicodyTraining,
        VicodyInspection,
        LocatePosition,
        CustomPosition,
        SegmentationUnit1,
        RedFast = SegmentationUnit1,
        SegmentationUnit4,
        RedFailure = SegmentationUnit4,
        AnomalyDetectionUnit_Experimental,
        RedTrainedFeature = AnomalyDetectionUnit_Experimental,
        ClassificationUnit1,
        InspectionClassification = ClassificationUnit1,
        GreenFeatureMatchModel = ClassificationUnit1,
        ClassificationUnit4,
        ProcessAreaClassification = ClassificationUnit4,
        GreenFeatureMatchPattern = ClassificationUnit4,
        Locate,
        Detection = Locate,
        BlueColorExtractionSelection = Locate,
        Measure,
        BlueColorExtractionDifference = Measure,
    }

    public enum ManualRegionOfInterestMode { Normal, Special }

    public enum UnitsMode { Relative, Absolute }

    public struct Point
    {
        public Point(double x, double y) { X = x; Y = y; }
        public double X { get; set; }
        public double Y { get; set; }
    }

    public struct Size
    {
        public Size(double width, double height) { Width = width; Height = height; }
        public double Width { get; set; }
        public double Height { get; set; }
    }

    public struct Vector
    {
        public Vector(double x, double y) { X = x; Y = y; }
        public double X { get; set; }
        public double Y { get; set; }
    }

    public interface IImage { }

    public struct ImageInfo
    {
        public ImageInfo(int width, int height) { Width = width; Height = height; }
        public int Width { get; }
        public int Height { get; }
    }

    /// <summary>
    /// What is marked on one sample: its views, and the sample image's size.
    /// </summary>
    public interface IMarking
    {
        IReadOnlyList<IView> Views { get; }
        ImageInfo ImageInfo { get; }
    }

    public interface IView
    {
        Size Size { get; }
    }

    public interface IRedMarking : IMarking
    {
        new IReadOnlyList<IRedView> Views { get; }
    }

    public interface IRedView : IView
    {
        bool IsLabeled { get; }
    }

    public interface IRedLabeledView : IRedView
    {
        IReadOnlyCollection<IRegion> LabeledRegions { get; }
    }

    public interface IRegion
    {
        double Width { get; }
        double Height { get; }
    }

    public interface IGreenLabeledView : IView
    {
        IReadOnlyCollection<string> LabeledTags { get; }
    }

    public interface IBlueLabeledView : IView
    {
        IReadOnlyCollection<IFeature> LabeledFeatures { get; }
    }

    public interface IFeature
    {
        Point Position { get; }
        Size Size { get; }
        /// <summary>In radians.</summary>
        double Angle { get; }
        string Name { get; }
    }
}
