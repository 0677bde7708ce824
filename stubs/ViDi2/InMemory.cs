// Stand-in for the host application's workspace: plain in-memory classes that build a workspace
// (streams, samples, tools, views and their labels) for tests and the example host.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using ViDi2.UI;

namespace ViDi2.Training
{
    /// <summary>
    /// Keeps a workspace entirely in lists and dictionaries. A Workspace holds streams, a Stream
    /// holds samples and every tool it created, and each Tool maps sample names to its views.
    /// Lookups go by sample name: Stream.Find takes the first sample with that name, and a Tool
    /// builds a new marking on each call from its own view list for that name and the sample's
    /// size. List results are filtered by substring and put in ordinal name order; the sortBy
    /// argument is not used. GetRegionsImage paints a Gray8 mask with 255 inside each region of the
    /// given class, clipped to the view.
    /// </summary>
    public class Workspace : IWorkspace
    {
        public Workspace(string uniqueName) => UniqueName = uniqueName;

        public Guid Uuid { get; } = Guid.NewGuid();
        public string UniqueName { get; }
        public List<IStream> Streams { get; } = new List<IStream>();
        IEnumerable<IStream> IWorkspace.Streams => Streams;
    }

    public class Sample
    {
        public string Name { get; set; }
        public int Width { get; set; }
        public int Height { get; set; }
        public IImage Image { get; set; }
    }

    /// <summary>
    /// A stream and its sample database; its tools are kept in the order they were added.
    /// </summary>
    public class Stream : IStream, ISampleDatabase
    {
        public Stream(string name) => Name = name;

        public Guid Uuid { get; } = Guid.NewGuid();
        public string Name { get; }
        public ISampleDatabase Database => this;
        public List<Sample> Samples { get; } = new List<Sample>();
        public List<Tool> AllTools { get; } = new List<Tool>();
        public IEnumerable<ITool> Tools => AllTools.Where(t => t.Parent == null);

        public Sample AddSample(string name, int width, int height, IImage image = null)
        {
            var sample = new Sample { Name = name, Width = width, Height = height, Image = image };
            Samples.Add(sample);
            return sample;
        }

        public Tool AddTool(string name, ToolType type, Tool parent = null)
        {
            var tool = new Tool(this, name, type, parent);
            AllTools.Add(tool);
            return tool;
        }

        public IEnumerable<SortedViewKey> List(string filter, string sortBy, bool ascending)
        {
            return SortedNames(Samples.Select(s => s.Name), filter, ascending).Select(n => new SortedViewKey(n, 0, -1)).ToList();
        }

        /// <summary>
        /// Sample names holding the filter, in ordinal order.
        /// </summary>
        internal static IEnumerable<string> SortedNames(IEnumerable<string> names, string filter, bool ascending)
        {
            names = names.Where(n => n.Contains(filter ?? ""));
            return ascending ? names.OrderBy(n => n, StringComparer.Ordinal) : names.OrderByDescending(n => n, StringComparer.Ordinal);
        }

        public Sample Find(ViewKey key) => Samples.FirstOrDefault(s => s.Name == key.SampleName);

        public IMarking GetMarking(ViewKey key)
        {
            var sample = Find(key);
            return sample == null ? null : new Marking(new List<View>(), new ImageInfo(sample.Width, sample.Height));
        }

        public IImage GetImage(ViewKey key, string frame) => Find(key)?.Image;
    }

    /// <summary>
    /// A tool with its own database of views per sample. It serves every tool kind: red tools read
    /// KnownClasses, blue tools Oriented and Scaled.
    /// </summary>
    public class Tool : IRedTool, IBlueTool, IRedDatabase
    {
        private readonly Dictionary<string, List<View>> _views = new Dictionary<string, List<View>>();
        private readonly Stream _stream;

        public Tool(Stream stream, string name, ToolType type, Tool parent)
        {
            _stream = stream;
            Name = name;
            Type = type;
            Parent = parent;
        }

        public Guid Uuid { get; } = Guid.NewGuid();
        public string Name { get; }
        public ToolType Type { get; }
        public IStream Stream => _stream;
        public ITool Parent { get; }
        public IToolDatabase Database => this;
        public IRegionOfInterest RegionOfInterest { get; set; }
        public List<string> KnownClasses { get; } = new List<string>();
        IEnumerable<string> IRedTool.KnownClasses => KnownClasses;
        public bool Oriented { get; set; }
        public bool Scaled { get; set; }

        public Tool AddView(string sampleName, View view)
        {
            if (!_views.TryGetValue(sampleName, out var views))
                _views[sampleName] = views = new List<View>();
            views.Add(view);
            return this;
        }

        public IEnumerable<SortedViewKey> List(string filter, string sortBy, bool ascending)
        {
            return Training.Stream.SortedNames(_views.Keys, filter, ascending)
                .SelectMany(n => _views[n].Select((v, i) => new SortedViewKey(n, 0, i))).ToList();
        }

        private Marking Find(ViewKey key)
        {
            var sample = _stream.Find(key);
            if (sample == null || !_views.TryGetValue(key.SampleName, out var views))
                return null;
            return new Marking(views, new ImageInfo(sample.Width, sample.Height));
        }

        IMarking IToolDatabase.GetMarking(ViewKey key) => Find(key);
        public IRedMarking GetMarking(ViewKey key) => Find(key);

        /// <summary>
        /// The view's image; views cover the sample here, so this is the sample's image.
        /// </summary>
        public IImage GetViewImage(ViewKey key, string frame) => _stream.GetImage(key, frame);

        public IImage GetRegionsImage(ViewKey key, string className)
        {
            var view = _views[key.SampleName][key.Index];
            int width = (int)view.Size.Width, height = (int)view.Size.Height;
            var pixels = new byte[width * height];
            foreach (var r in view.Regions.Where(r => r.ClassName == className))
                for (int y = Math.Max(0, (int)r.Y); y < Math.Min(height, (int)(r.Y + r.Height)); y++)
                    for (int x = Math.Max(0, (int)r.X); x < Math.Min(width, (int)(r.X + r.Width)); x++)
                        pixels[y * width + x] = 255;
            return new WpfImage(BitmapSource.Create(width, height, 96, 96, PixelFormats.Gray8, null, pixels, width));
        }
    }

    public class Marking : IRedMarking
    {
        private readonly List<View> _views;

        public Marking(List<View> views, ImageInfo imageInfo)
        {
            _views = views;
            ImageInfo = imageInfo;
        }

        public ImageInfo ImageInfo { get; }
        public IReadOnlyList<IRedView> Views => _views;
        IReadOnlyList<IView> IMarking.Views => _views;
    }

    /// <summary>
    /// One view with the labels of every tool kind: red regions, green tags, blue features.
    /// </summary>
    public class View : IRedLabeledView, IGreenLabeledView, IBlueLabeledView
    {
        public View(double width, double height) => Size = new Size(width, height);

        public Size Size { get; }
        public bool IsLabeled { get; set; }
        public List<Region> Regions { get; } = new List<Region>();
        public List<string> Tags { get; } = new List<string>();
        public List<Feature> Features { get; } = new List<Feature>();
        public IReadOnlyCollection<IRegion> LabeledRegions => Regions;
        public IReadOnlyCollection<string> LabeledTags => Tags;
        public IReadOnlyCollection<IFeature> LabeledFeatures => Features;
    }

    public class Region : IRegion
    {
        public string ClassName { get; set; }
        public double X { get; set; }
        public double Y { get; set; }
        public double Width { get; set; }
        public double Height { get; set; }
    }

    public class Feature : IFeature
    {
        public Point Position { get; set; }
        public Size Size { get; set; }
        public double Angle { get; set; }
        public string Name { get; set; }
    }

    public class ManualRegionOfInterest : IManualRegionOfInterest
    {
        public ManualRegionOfInterestParameters Parameters { get; } = new ManualRegionOfInterestParameters();
    }
}
