// Example host: the shortest WPF program that does the host application's part for the plug-in.
// Its main window is the host stand-in's main window, with a Plugins menu and a small workspace.
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using OneVisionConverter;
using ViDi2;
using ViDi2.Training;
using ViDi2.Training.UI;
using ViDi2.UI;

namespace Host
{
    public class MainWindow : Window, IMainWindow, IPluginContext
    {
        public MainWindow()
        {
            Title = "Example host";
            Width = 640;
            Height = 400;
            MainMenu.Items.Add(new MenuItem { Name = "PluginsMenu", Header = "_Plugins" });
            var panel = new DockPanel();
            DockPanel.SetDock(MainMenu, Dock.Top);
            panel.Children.Add(MainMenu);
            panel.Children.Add(new TextBlock { Text = "Plugins > Upload to OneVision Project", Margin = new Thickness(12) });
            Content = panel;
            ToolChainViewModel.Workspace = BuildWorkspace();
            // The tool selected in the tool chain, so "The selected tool" can be chosen too.
            ToolChainViewModel.SelectedToolNodeViewModel = new ToolNodeViewModel { Tool = ToolChainViewModel.Workspace.Streams.First().Tools.First() };
        }

        public Menu MainMenu { get; } = new Menu();
        public ToolChainViewModel ToolChainViewModel { get; } = new ToolChainViewModel();
        IMainWindow IPluginContext.MainWindow => this;

        /// <summary>
        /// Three generated gray images and one classification tool with a tag on each view.
        /// </summary>
        private static Workspace BuildWorkspace()
        {
            var workspace = new Workspace("Example workspace");
            var stream = new ViDi2.Training.Stream("default");
            workspace.Streams.Add(stream);
            var tool = stream.AddTool("Classify", ToolType.ClassificationUnit1);
            for (int i = 0; i < 3; i++)
            {
                const int width = 64, height = 48;
                var pixels = new byte[width * height];
                for (int p = 0; p < pixels.Length; p++)
                    pixels[p] = (byte)(p % width * 4 + i * 60);
                var bitmap = BitmapSource.Create(width, height, 96, 96, PixelFormats.Gray8, null, pixels, width);
                string name = $"image{i}.png";
                stream.AddSample(name, width, height, new WpfImage(bitmap));
                var view = new View(width, height) { IsLabeled = true };
                view.Tags.Add(i == 1 ? "bad" : "good");
                tool.AddView(name, view);
            }
            return workspace;
        }

        [STAThread]
        public static void Main()
        {
            var app = new Application { ShutdownMode = ShutdownMode.OnMainWindowClose };
            var window = new MainWindow();
            IPlugin plugin = null;
            // The plug-in's window takes the shown main window as its owner.
            window.ContentRendered += (s, e) =>
            {
                if (plugin != null)
                    return;
                plugin = new OneVisionConverterPlugin();
                plugin.Initialize(window);
            };
            app.Exit += (s, e) => plugin?.DeInitialize();
            app.Run(window);
        }
    }
}
