/*
 * Mutable holder for region-of-interest settings: a list of sizes paired with offset vectors, plus
 * scale, aspect ratio and angle.
 */
using System.Collections.Generic;
using ViDi2;

namespace OnevisionConverter.Services.ExportModels
{
    public sealed class ROIsData
    {
        /// <summary>
        /// Starts as an empty list, so callers can add entries without creating it first.
        /// </summary>
        public List<(ViDi2.Size Size, Vector Offset)> ROIs { get; set; } = new List<(ViDi2.Size Size, Vector Offset)>();
        public double Scale { get; set; }
        public double AspectRatio { get; set; }
        public double Angle { get; set; }
    }
}
