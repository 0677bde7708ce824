/*
 * Chooses the labeling strategy for a tool type. Segmentation and anomaly types share one
 * strategy, the two classification types share another, and Locate and Measure each get their own.
 */
using System;
using ViDi2;

namespace OnevisionConverter.Services.Steps.Labeling
{
    public static class LabelingStrategyFactory
    {
        public static ILabelingStrategy Create(ToolType toolType)
        {
            switch (toolType)
            {
                case ToolType.SegmentationUnit1:
                case ToolType.SegmentationUnit4:
                case ToolType.AnomalyDetectionUnit_Experimental:
                    return new RedLabelingStrategy();
                case ToolType.ClassificationUnit1:
                case ToolType.ClassificationUnit4:
                    return new GreenLabelingStrategy();
                case ToolType.Locate:
                    return new BlueLabelingStrategy();
                case ToolType.Measure:
                    return new BlueReadLabelingStrategy();
                default:
                    // Any tool type not listed throws. Supporting a new tool type therefore needs
                    // a case added here.
                    throw new NotSupportedException($"Unsupported tool type: {toolType}");
            }
        }
    }
}
