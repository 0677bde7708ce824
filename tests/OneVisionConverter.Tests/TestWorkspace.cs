/*
 * Builds the shared test workspace: one stream with three samples of different sizes and five
 * tools of known types, whose views come from Tagged and Featured. Build returns the stream
 * through an out parameter so that tests can add tools or views to it. Tests rely on the order in
 * which tools are added, using indices 0 to 4 and Last().
 */
using ViDi2;
using ViDi2.Training;

namespace OneVisionConverter.Tests
{
    /// <summary>
    /// Workspaces built with the host stand-in's in-memory classes.
    /// </summary>
    internal static class TestWorkspace
    {
        /// <summary>
        /// Three samples and one tool of each uploaded kind (classification, locate, read,
        /// anomaly), plus an unsupported tool.
        /// </summary>
        public static Workspace Build(out Stream stream)
        {
            // The ® and ! in the name let the export tests check name cleaning.
            var workspace = new Workspace("®Line 1: parts!");
            stream = new Stream("default");
            workspace.Streams.Add(stream);
            // The sample sizes differ from the 100 x 80 views, so tests can tell which source a
            // size came from, and b.png is the largest.
            stream.AddSample("a.png", 100, 80);
            stream.AddSample("b.png", 120, 90);
            stream.AddSample("c.png", 60, 50);

            // The c.png view has no tags, so it is unlabeled.
            stream.AddTool("Classify!", ToolType.ClassificationUnit1)
                .AddView("a.png", Tagged("ok"))
                .AddView("b.png", Tagged("scratch", "ok"))
                .AddView("c.png", Tagged());

            var locate = stream.AddTool("Locate", ToolType.Locate);
            locate.Oriented = true;
            // The angles vary, and the locate tool is the only one with Oriented set.
            locate.AddView("a.png", Featured(("bolt", 10, 20, 4.0)))
                .AddView("b.png", Featured(("nut", 30, 40, 0.5), ("bolt", 50, 60, 0)))
                .AddView("c.png", Featured());

            stream.AddTool("Read", ToolType.Measure)
                .AddView("a.png", Featured(("A", 5, 5, 0), ("7", 15, 5, 0)))
                .AddView("b.png", Featured())
                .AddView("c.png", Featured(("B", 5, 5, 0)));

            // Only b.png's anomaly view has a region. The c.png view is a 60 x 50 view left
            // unlabeled.
            var bad = new View(100, 80) { IsLabeled = true };
            bad.Regions.Add(new Region { ClassName = "defect", X = 1, Y = 1, Width = 5, Height = 5 });
            var anomaly = stream.AddTool("Anomaly", ToolType.AnomalyDetectionUnit_Experimental);
            anomaly.KnownClasses.Add("defect");
            anomaly.AddView("a.png", new View(100, 80) { IsLabeled = true })
                .AddView("b.png", bad)
                .AddView("c.png", new View(60, 50));

            // Added last so that AllTools.Last() picks it.
            stream.AddTool("Legacy", ToolType.Unsupported).AddView("a.png", new View(100, 80));
            return workspace;
        }

        public static View Tagged(params string[] tags)
        {
            // A view counts as labeled only when at least one tag is given.
            var view = new View(100, 80) { IsLabeled = tags.Length > 0 };
            view.Tags.AddRange(tags);
            return view;
        }

        public static View Featured(params (string Name, double X, double Y, double Angle)[] features)
        {
            // Every Featured view is labeled, even one with no features, and each feature gets an
            // 8 x 6 size.
            var view = new View(100, 80) { IsLabeled = true };
            foreach (var f in features)
                view.Features.Add(new Feature { Name = f.Name, Position = new Point(f.X, f.Y), Size = new Size(8, 6), Angle = f.Angle });
            return view;
        }
    }
}
