namespace OnevisionConverter.Services.ExportModels
{
    /// <summary>
    /// Export-side point, kept apart from the library's point type.
    /// </summary>
    public class Point
    {
        // This class represents a point in the OnevisionConverter.Services.ExportModels namespace.
        public double X { get; set; }
        public double Y { get; set; }
        public Point(double x, double y)
        {
            X = x;
            Y = y;  
        }
    }
}
