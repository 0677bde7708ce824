/*
 * Backs the page shown after sign-in: two option flags for the view to bind and a command that
 * moves the shared host on to the upload page.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows.Input;
using ViDi2.UI;
using OnevisionConverter.Services;
using OneVisionConverter.VisionBuilder.Types;
using System.Windows;
using static System.Net.WebRequestMethods;
using Newtonsoft.Json;
using OneVisionConverter.VisionBuilder;
using System.Net.Http.Headers;

namespace OneVisionConverter.ViewModels
{
    public class OptionViewModel : INotifyPropertyChanged
    {
        private readonly OneVisionConverterViewModel _main;
        private readonly OnevisionConverterService _service;

        public ICommand UploadCommand { get; }
        public bool UploadTopLevelTools { get; set; }
        public bool UploadCurrentTool { get; set; }
        /// <summary>
        /// Recomputed on every read from the host's current selection.
        /// </summary>
        public bool CanUploadCurrentTool => _main?.SelectedTool != null;

        public OptionViewModel(OneVisionConverterViewModel main, OnevisionConverterService service)
        {
            _main = main;
            _service = service;
            UploadTopLevelTools = true;

            OnPropertyChanged(nameof(CanUploadCurrentTool));

            // UploadCurrentTool is read when the command runs, not when it is built, so the flag's
            // value at click time decides whether the selected tool is passed on.
            UploadCommand = new RelayCommand(() => _main.ShowUploadView(UploadCurrentTool));
        }

        public event PropertyChangedEventHandler PropertyChanged;
        protected void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
