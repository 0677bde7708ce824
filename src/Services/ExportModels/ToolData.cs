/*
 * Mutable record describing one tool in the export: its identity, type, ROI settings, classes and
 * exported views.
 */
using System.Collections.Generic;
using ViDi2;
using ViDi2.Training;

namespace OnevisionConverter.Services.ExportModels
{
    public sealed class ToolData
    {
        public string UUID { get; set; }
        public string Name { get; set; }
        public ToolType ToolType { get; set; }
        public ITool Tool { get; set; }
        public bool HasSeparatedView { get; set; }
        public bool Oriented { get; set; }
        public bool Scaled { get; set; }
        public ROIsData RoisData { get; set; }
        public string ToolId { get; set; }
        public string Operation { get; set; }
        public string ExecutionId { get; set; }
        public List<ClassData> Classes { get; set; } = new List<ClassData>();
        /// <summary>
        /// Holds any BaseViewData subclass, such as BlueViewData, GreenViewData or RedViewData;
        /// starts empty.
        /// </summary>
        public List<BaseViewData> Views { get; set; } = new List<BaseViewData>();
    }
}
