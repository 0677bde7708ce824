/*
 * Export copy of one red-tool region with its class name, an optional category id and polygon
 * outlines.
 */
using System.Collections.Generic;
using System.Linq;
using ViDi2;

namespace OnevisionConverter.Services.ExportModels
{
    public class RedRegion
    {
        public IReadOnlyCollection<Point> Outer { get; }
        public IReadOnlyCollection<IReadOnlyCollection<Point>> Inner { get; }
        public string ClassName { get; }
        public string CategoryId { get; set; }

        /// <summary>
        /// Converts outer and inner from ViDi2.Point into this namespace's Point; both must be
        /// non-null, because LINQ Select throws ArgumentNullException on a null source.
        /// </summary>
        public RedRegion(string className, IReadOnlyCollection<ViDi2.Point> outer, IReadOnlyCollection<IReadOnlyCollection<ViDi2.Point>> inner, string categoryId = null)
        {
            ClassName = className;
            CategoryId = categoryId;
            Outer = outer.Select(p => new Point(p.X, p.Y)).ToList();
            // Each inner outline becomes its own list, so nesting and point order are kept.
            Inner = inner.Select(x => x.Select(p => new Point(p.X, p.Y)).ToList()).ToList();
        }
    }
}
