/*
 * Runs WorkspaceExportService.Export over the workspace from TestWorkspace.Build and checks the
 * exported data. Passing null exports every supported top-level tool, and passing one tool exports
 * only that tool. The tests cover the cleaned project and tool names, sample sizes, per-tool
 * classes and ROIs, separated views for a child tool, and refusal of an unsupported tool.
 */
using System;
using System.Linq;
using OnevisionConverter.Services.Export;
using ViDi2;
using ViDi2.Training;
using Xunit;

namespace OneVisionConverter.Tests
{
    public class ExportTests
    {
        [Fact]
        public void Export_AllTopLevelTools_SizesFromStreamAndUnsupportedSkipped()
        {
            // Build adds samples a, b and c and then five tools, with the unsupported "Legacy"
            // tool last.
            var workspace = TestWorkspace.Build(out var stream);

            var data = new WorkspaceExportService(workspace).Export(null);

            Assert.Equal("Line 1: parts", data.Name);
            var samples = data.StreamData.SampleImages;
            Assert.False(data.StreamData.HasSeparatedView);
            // The sizes come from the stream's samples, not from the views: every Tagged view is
            // 100 x 80, yet b.png is exported as 120 x 90.
            Assert.Equal(new[] { "a.png:100x80", "b.png:120x90", "c.png:60x50" },
                samples.Select(s => $"{s.SampleName}:{s.Width}x{s.Height}"));
            // "Classify!" comes out as "Classify", and "Legacy" is dropped instead of causing a
            // failure.
            Assert.Equal(new[] { "Classify", "Locate", "Read", "Anomaly" }, data.StreamData.Tools.Select(t => t.Name));
        }

        [Fact]
        public void ExportTool_CarriesViewsClassesAndDefaultRoiOverLargestSample()
        {
            var workspace = TestWorkspace.Build(out _);

            var tools = new WorkspaceExportService(workspace).Export(null).StreamData.Tools;

            var classify = tools[0];
            Assert.Equal(ToolType.ClassificationUnit1, classify.ToolType);
            Assert.Equal(new[] { "a.png", "b.png", "c.png" }, classify.Views.Select(v => v.SampleName));
            // Classes appear in first-seen order across the views: "ok" from a.png, then "scratch"
            // from b.png, while the untagged c.png adds nothing.
            Assert.Equal(new[] { "ok", "scratch" }, classify.Classes.Select(c => c.Name));
            Assert.Equal(new[] { "bolt", "nut" }, tools[1].Classes.Select(c => c.Name));
            // Build sets Oriented on the locate tool and never sets Scaled, so Scaled stays false.
            Assert.True(tools[1].Oriented);
            Assert.False(tools[1].Scaled);
            // "A" and "7" come from a.png and "B" from c.png, because b.png has no features.
            Assert.Equal(new[] { "A", "7", "B" }, tools[2].Classes.Select(c => c.Name));
            // The anomaly tool's class list comes from its KnownClasses, not only from regions.
            Assert.Equal(new[] { "defect" }, tools[3].Classes.Select(c => c.Name));
            var roi = Assert.Single(classify.RoisData.ROIs);
            // With no ROI set, there is one ROI covering the largest sample, b.png at 120 x 90, at
            // the origin.
            Assert.Equal((120.0, 90.0, 0.0, 0.0), (roi.Size.Width, roi.Size.Height, roi.Offset.X, roi.Offset.Y));
        }

        [Fact]
        public void ExportTool_RedRegionImagesCarryEachKnownClass()
        {
            var workspace = TestWorkspace.Build(out var stream);
            var view = new View(100, 80) { IsLabeled = true };
            view.Regions.Add(new Region { ClassName = "dent", X = 1, Y = 1, Width = 5, Height = 5 });
            // The new tool is added after "Legacy", but exporting it alone puts it at index 0.
            var segment = stream.AddTool("Segment", ToolType.SegmentationUnit1);
            segment.KnownClasses.AddRange(new[] { "scratch", "dent" });
            segment.AddView("a.png", view);

            var red = (OnevisionConverter.Services.ExportModels.RedViewData)new WorkspaceExportService(workspace).Export(segment).StreamData.Tools[0].Views[0];

            // One region image per known class, in KnownClasses order, including "scratch", which
            // has no region in the view.
            Assert.Equal(new[] { "scratch", "dent" }, red.RegionImages.Select(r => r.ClassName));
        }

        [Fact]
        public void ExportTool_ManualRoiIsSplitByItsGrid()
        {
            var workspace = TestWorkspace.Build(out var stream);
            // Index 0 is the "Classify!" tool.
            var tool = stream.AllTools[0];
            var roi = new ManualRegionOfInterest();
            roi.Parameters.Units = UnitsMode.Relative;
            roi.Parameters.Size = new Size(0.5, 0.5);
            roi.Parameters.Offset = new Point(0.1, 0.2);
            // A 2 x 1 grid splits the 100-wide ROI into two 50-wide cells, so the second cell's X
            // is 20 + 50 = 70.
            roi.Parameters.SplittingGrid = new Size(2, 1);
            roi.Parameters.Scale = new Size(2, 1);
            tool.RegionOfInterest = roi;

            var rois = new WorkspaceExportService(workspace).Export(null).StreamData.Tools[0].RoisData;

            // Relative to the first sample (100 x 80), scaled 2 x 1: 100 x 40 at (20, 16), in two cells.
            Assert.Equal(new[] { (50.0, 40.0, 20.0, 16.0), (50.0, 40.0, 70.0, 16.0) },
                rois.ROIs.Select(r => (r.Size.Width, r.Size.Height, r.Offset.X, r.Offset.Y)));
            // 1.5 and 2.0 are the mean and the ratio of the 2 x 1 scale factors.
            Assert.Equal((1.5, 2.0), (rois.Scale, rois.AspectRatio));
        }

        [Fact]
        public void Export_SelectedChildTool_UsesSeparatedViews()
        {
            var workspace = TestWorkspace.Build(out var stream);
            // A ClassificationUnit4 child of the first tool, added after Build.
            var child = stream.AddTool("Child", ToolType.ClassificationUnit4, stream.AllTools[0]);
            // a.png gets two views and b.png gets one, so the names take a per-sample index: a_0,
            // a_1 and b_0.
            child.AddView("a.png", TestWorkspace.Tagged("x")).AddView("a.png", new View(40, 25)).AddView("b.png", new View(50, 30));

            var data = new WorkspaceExportService(workspace).Export(child);

            Assert.True(data.StreamData.HasSeparatedView);
            // Separated samples take their sizes from the views: b_0 is 50 x 30, not the 120 x 90
            // of b.png.
            Assert.Equal(new[] { "a_0.png:100x80", "a_1.png:40x25", "b_0.png:50x30" },
                data.StreamData.SampleImages.Select(s => $"{s.SampleName}:{s.Width}x{s.Height}"));
            var tool = Assert.Single(data.StreamData.Tools);
            Assert.Equal(new[] { "a_0.png", "a_1.png", "b_0.png" }, tool.Views.Select(v => v.SampleName));
            // 100 x 80 is the largest of the three separated view sizes.
            Assert.Equal((100.0, 80.0), (tool.RoisData.ROIs[0].Size.Width, tool.RoisData.ROIs[0].Size.Height));
        }

        [Fact]
        public void Export_UnsupportedSelectedTool_IsRefused()
        {
            var workspace = TestWorkspace.Build(out var stream);

            // Last() is "Legacy": selecting it throws, although a null export just skips it.
            Assert.Throws<InvalidOperationException>(() => new WorkspaceExportService(workspace).Export(stream.AllTools.Last()));
        }
    }
}
