/*
 * Mutable entry naming a class, its category id and the ViewKey of the view it belongs to.
 */
namespace OnevisionConverter.Services.ExportModels
{
    public class RegionImageData
    {
        public string ClassName { get; set; }
        public string CategoryId { get; set; }
        public ViDi2.Training.ViewKey Key { get; set; }
    }
}
