namespace OnevisionConverter.Services.ExportModels
{
    // This class represents a size in the OnevisionConverter.Services.ExportModels namespace.
    public class Size
    {
        public double Width { get; set; }
        public double Height { get; set; }
        public Size(double width, double height)
        {
            Width = width;
            Height = height;    
        }
    }
}
