/*
 * Splits a manual region of interest into the cells of its splitting grid. For each cell, in
 * row-major order, it returns the cell size and the cell's top-left corner rotated by the region's
 * angle. Relative units are converted to pixels against the given view size, and absolute units
 * are used as they are. ToolExporter stores the list as ROIsData.ROIs, and red labeling sizes its
 * merged images to the first cell.
 */
using System;
using System.Collections.Generic;
using ViDi2;
using ViDi2.Training;


namespace OnevisionConverter.Services.Export
{
    public static class RoiHelper
    {
        public static List<(Size, Vector)> CalculateGridUIOffsetsRadians(IManualRegionOfInterest roi, Size viewSize)
        {
            var result = new List<(Size, Vector)>();

            var param = roi.Parameters;
            // Relative example: a 1000x800 view with size 0.5x0.5 and scale 1x1 gives a 500x400
            // region. A 2x2 grid then gives 250x200 cells.
            var size = param.Units == UnitsMode.Relative
                ? new Size(viewSize.Width * param.Size.Width * param.Scale.Width,
                           viewSize.Height * param.Size.Height * param.Scale.Height)
                : new Size(param.Size.Width, param.Size.Height);

            var offset = param.Units == UnitsMode.Relative
                ? new Vector(viewSize.Width * param.Offset.X * param.Scale.Width,
                             viewSize.Height * param.Offset.Y * param.Scale.Height)
                : new Vector(param.Offset.X, param.Offset.Y);

            double cellWidth = size.Width / param.SplittingGrid.Width;
            double cellHeight = size.Height / param.SplittingGrid.Height;

            // Math.Cos and Math.Sin take radians, so Angle is read as radians.
            double cos = Math.Cos(param.Angle);
            double sin = Math.Sin(param.Angle);

            for (int row = 0; row < param.SplittingGrid.Height; row++)
            {
                for (int col = 0; col < param.SplittingGrid.Width; col++)
                {
                    double localX = cellWidth * col;
                    double localY = cellHeight * row;

                    // Rotates the cell corner, offset included, about the origin. With Angle 0 the
                    // corner is the offset plus (col × cellWidth, row × cellHeight), e.g. offset
                    // (10,20) at col 1, row 0 gives (260,20).
                    double rotatedX = (offset.X + localX) * cos - (offset.Y + localY) * sin;
                    double rotatedY = (offset.X + localX) * sin + (offset.Y + localY) * cos;

                    result.Add((
                        new Size(cellWidth, cellHeight),
                        new Vector(rotatedX, rotatedY)
                    ));
                }
            }

            return result;
        }
    }
}
