/*
 * Immutable export copy of one blue-tool feature: position, size, angle and name, using this
 * namespace's Point and Size types.
 */
namespace OnevisionConverter.Services.ExportModels
{
    public class BlueFeature
    {
        public Point Position { get; }
        public Size Size { get; }
        public double Angle { get; }
        public string Name { get; }

        public BlueFeature(Point position, Size size, double angle, string name)
        {
            Position = position;
            Size = size;
            Angle = angle;
            Name = name;
        }
    }
}
