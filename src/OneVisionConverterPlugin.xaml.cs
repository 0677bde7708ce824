/*
 * A WPF window that plugs into the ViDi2 training application and opens the converter dialog from
 * the host's plugins menu. Initialize adds a menu item bound to the
 * ToolCommands.ConvertToOnevision command and copies this window's command binding onto the host
 * main window, so the command can be handled there. Running the command refreshes the view model
 * with the open workspace and the selected tool, resets it to the login view and shows the window
 * modally. Closing the window only hides it, so one instance and its view model are reused across
 * openings.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

using OneVisionConverter.ViewModels;

using ViDi2.Training;
using ViDi2.Training.UI;

namespace OneVisionConverter
{
    public partial class OneVisionConverterPlugin : Window, ViDi2.Training.UI.IPlugin
    {
        /// <summary>
        /// Created on the first command run and kept afterwards, so its state carries over between
        /// openings.
        /// </summary>
        private OneVisionConverterViewModel _viewModel;
        /// <summary>
        /// Set by Initialize; while it is null the command cannot execute.
        /// </summary>
        private IPluginContext _pluginContext;
        /// <summary>
        /// Kept so DeInitialize can remove the same item from whichever menu it was added to.
        /// </summary>
        private MenuItem _menuItem;
        public OneVisionConverterPlugin()
        {
            InitializeComponent();
            Owner = Application.Current.MainWindow;

            Closing += (o, e) =>
            {
                // Every close is cancelled; the window is hidden instead, or kept open while an
                // upload runs.
                e.Cancel = true;
                // False when there is no view model yet or the current view is not an
                // UploadViewModel.
                if ((_viewModel?.CurrentViewModel as UploadViewModel) is { IsUploading: true})
                {
                    MessageBox.Show("Please wait until the upload is complete " +
                    "To exit, click the 'Cancel' button to stop the upload and try again.",
                        "Upload in progress");
                }
                else Hide();
            };
        }

        string ViDi2.Training.UI.IPlugin.Name => "Onevision Converter";
        string ViDi2.Training.UI.IPlugin.Description => "Converter";
        int ViDi2.Training.UI.IPlugin.Version => 1;

        void ViDi2.Training.UI.IPlugin.Initialize(IPluginContext context)
        {
            _pluginContext = context;
            // Only top-level items of the main menu are searched, by the element Name
            // "PluginsMenu".
            var menuItem = context.MainWindow.MainMenu?.Items?.OfType<MenuItem>()
                .FirstOrDefault(i => i.Name == "PluginsMenu");
            // Returning here also skips the command binding, so without that menu the plugin adds
            // nothing.
            if (menuItem == null)
                return;

            // No Header is set, so WPF shows the command's Text, which is ToolCommands.MenuName.
            _menuItem = new MenuItem
            {
                Command = ToolCommands.ConvertToOnevision,
                ToolTip = ((ViDi2.Training.UI.IPlugin)this).Description
            };
            menuItem.Items.Add(_menuItem);

            CommandBindings.Add(new CommandBinding(ToolCommands.ConvertToOnevision, (o, e) =>
            {
                IWorkspace workspace;
                if (_pluginContext == null)
                    return;
                workspace = _pluginContext?.MainWindow?.ToolChainViewModel?.Workspace;
                if (workspace == null)
                {
                    MessageBox.Show("Please open a workspace first.", "No workspace");
                    return;
                }
                if (_viewModel == null)
                {
                    // CloseWindow is wired to Hide, so the view model closes the dialog the same
                    // way the Closing handler does.
                    _viewModel = new OneVisionConverterViewModel() { CloseWindow = Hide };
                    DataContext = _viewModel;
                }

                // The workspace and selected tool are read again on each run; the selected tool
                // may be null.
                _viewModel.Workspace = workspace;
                _viewModel.SelectedTool = _pluginContext?.MainWindow?.ToolChainViewModel?.SelectedToolNodeViewModel?.Tool;
                _viewModel.ShowLoginView();
                ShowDialog();
            }, (o, e) =>
            {
                if (_pluginContext == null)
                {
                    e.CanExecute = false;
                    return;
                }
                e.CanExecute = true;
            }));

            // The binding is copied to the host window so the command routes from its menu to
            // these handlers.
            if (context.MainWindow is Window window)
                window.CommandBindings.AddRange(CommandBindings);
        }

        void ViDi2.Training.UI.IPlugin.DeInitialize()
        {
            try
            {
                // Removes the item only if it is still attached to a parent menu item.
                if (_menuItem != null && _menuItem.Parent is MenuItem parent && parent.Items.Contains(_menuItem))
                    parent.Items.Remove(_menuItem);
                // Any exception from removal or closing is caught and ignored, so deinitialization
                // always returns normally.
                Close();
            }
            catch (Exception)
            {
            }
        }
    }
}
