/*
 * Runs the converter's page navigation. OneVisionConverterViewModel owns one service instance and
 * exposes the current page model through CurrentViewModel, whose change notification lets a bound
 * view swap pages. It starts on the login page. That page's command maps a region code to a
 * server, signs in when needed and then asks the host for the option page. The option and upload
 * pages are created the same way through the host's Show methods, and each page model receives the
 * host and the same service, so the chosen server and sign-in state carry over between pages.
 */
using OnevisionConverter.Services;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using ViDi2.Training;
using System.Windows.Input;
using ViDi2.UI;
using System.Threading.Tasks;
using OneVisionConverter.VisionBuilder;
using System.Security.RightsManagement;
using OneVisionConverter.VisionBuilder.Types;
using System;
using System.Windows;

namespace OneVisionConverter.ViewModels
{
    public class LoginViewModel : INotifyPropertyChanged
    {
        private readonly OneVisionConverterViewModel _main;
        private readonly OnevisionConverterService _service;
        public ICommand SelectServerCommand { get; }

        public LoginViewModel(OneVisionConverterViewModel main, OnevisionConverterService service)
        {
            _main = main;
            _service = service;
            // The parameter is a region code, trimmed and upper-cased first, so " eu " selects the
            // EU server; an empty or unknown code throws ArgumentException before any sign-in is
            // attempted.
            SelectServerCommand = new RelayCommand<string>(async (server) =>
            {
                if (string.IsNullOrWhiteSpace(server)) throw new ArgumentException("Server name must not be empty.", nameof(server));

                Server selectedServer;
                switch (server.Trim().ToUpperInvariant())
                {
                    case "US": selectedServer = VisionBuilderConfig.ProductionUSServer; break;
                    case "EU": selectedServer = VisionBuilderConfig.ProductionEUServer; break;
                    case "AP": selectedServer = VisionBuilderConfig.ProductionAsiaServer; break;
                    default: throw new ArgumentException($"Unknown server: {server}", nameof(server));
                }

                // Skip login if already logged in for selected server.
                if (selectedServer != _service.Server || !await _service.IsLoggedIn())
                {
                    // The server is set before Login so the sign-in targets the new choice. The
                    // check above uses Server's value equality, so an equal server built elsewhere
                    // still skips sign-in while the session is live.
                    _service.Server = selectedServer;
                    try
                    {
                        await _service.Login();
                    }
                    catch (Exception ex)
                    {
                        // Only the exact message thrown when the sign-in browser closes without a
                        // redirect is silenced; any other failure shows a dialog, and both cases
                        // leave the user on this page.
                        if(ex.Message != "User cancelled login") 
                            MessageBox.Show("Failed to Login: " + ex.Message, "Connection Error", MessageBoxButton.OK, MessageBoxImage.Error);
                        return; // Stop if login fails.
                    }
                }
                _main.ShowOptionView();
            });
        }

        public event PropertyChangedEventHandler PropertyChanged;
        protected void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }

    public class OneVisionConverterViewModel : INotifyPropertyChanged
    {
        private object _currentViewModel;
        private readonly OnevisionConverterService _service;

        // Holds the currently active workspace
        public IWorkspace Workspace { get; set; }
        public ITool SelectedTool { get; set; }
        public Action CloseWindow { get; set; }

        public OneVisionConverterViewModel()
        {
            _service = new OnevisionConverterService(null);
            CurrentViewModel = new LoginViewModel(this, _service);
        }

        public async Task<bool> IsLoggedIn()
        {
            return await _service.IsLoggedIn();
        }

        public object CurrentViewModel
        {
            get => _currentViewModel;
            set
            {
                _currentViewModel = value;
                OnPropertyChanged(nameof(CurrentViewModel));
            }
        }

        public void ShowOptionView()
        {
            CurrentViewModel = new OptionViewModel(this, _service);
        }

        public void ShowUploadView(bool uploadCurrentTool = false)
        {
            // Workspace and SelectedTool are read at call time, and each call builds a fresh page
            // model; with uploadCurrentTool false the tool argument is null even when a tool is
            // selected.
            CurrentViewModel = new UploadViewModel(this, _service, Workspace, uploadCurrentTool ? SelectedTool : null);
        }

        public void ShowLoginView()
        {
            CurrentViewModel = new LoginViewModel(this, _service);
        }

        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
