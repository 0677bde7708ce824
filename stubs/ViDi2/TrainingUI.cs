// Stand-in for the host application's ViDi2.Training.UI library: the plug-in contract and the
// parts of the main window that a plug-in reaches. Not the host's code; written from the plug-in's calls.
using System.Windows.Controls;

namespace ViDi2.Training.UI
{
    public interface IPlugin
    {
        string Name { get; }
        string Description { get; }
        int Version { get; }
        void Initialize(IPluginContext context);
        void DeInitialize();
    }

    public interface IPluginContext
    {
        IMainWindow MainWindow { get; }
    }

    public interface IMainWindow
    {
        Menu MainMenu { get; }
        ToolChainViewModel ToolChainViewModel { get; }
    }

    public class ToolChainViewModel
    {
        public IWorkspace Workspace { get; set; }
        public ToolNodeViewModel SelectedToolNodeViewModel { get; set; }
    }

    public class ToolNodeViewModel
    {
        public ITool Tool { get; set; }
    }
}
