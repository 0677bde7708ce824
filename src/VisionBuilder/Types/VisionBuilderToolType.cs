/*
 * A closed set of tool types: the private constructor leaves the five static instances as the only
 * values. Each wraps a fixed string, which ToString returns. Note that Locator's string is
 * "detector", not its own name.
 */
namespace OnevisionConverter.VisionBuilder.Types
{
    public sealed class VisionBuilderToolType
    {
        public static readonly VisionBuilderToolType Classifier = new VisionBuilderToolType("classifier");
        public static readonly VisionBuilderToolType Segmenter = new VisionBuilderToolType("segmenter");
        public static readonly VisionBuilderToolType Locator = new VisionBuilderToolType("detector");
        public static readonly VisionBuilderToolType AnomalyDetector = new VisionBuilderToolType("anomaly_detector");
        public static readonly VisionBuilderToolType OCR = new VisionBuilderToolType("ocr");
        public string Value { get; }

        private VisionBuilderToolType(string value) => Value = value;

        public override string ToString() => Value;
    }
}
