/*
 * Mutable record of one class in the export: its name, color and category id.
 */
namespace OnevisionConverter.Services.ExportModels
{
    public sealed class ClassData
    {
        public string Name { get; set; }
        public string Color { get; set; }
        public string CategoryId { get; set; }
    }
}
