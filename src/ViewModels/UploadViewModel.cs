/*
 * Drives an upload dialog. Constructing it immediately starts a conversion through the service,
 * and the view binds to the status, progress and button-visibility properties announced through
 * PropertyChanged. The initial upload and the retry command follow the same pattern: create a
 * cancellation source in _cts, await the service, map the result status to a message, retry
 * visibility and cancel availability, then dispose and clear _cts in finally. Cancel clears
 * workspace data, signals any running operation and returns to the option view. Close invokes the
 * main view model's close callback and then clears workspace data.
 */
using OnevisionConverter.Services;
using OnevisionConverter.Services.Models;
using ViDi2;
using ViDi2.Training.UI;
using ViDi2.UI;
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading;
using ViDi2.Training;
using System.Windows;
using System.Windows.Input;
using Progress = System.Progress<OnevisionConverter.Services.ProgressInfo>;

namespace OneVisionConverter.ViewModels
{
    public class UploadViewModel : INotifyPropertyChanged
    {
        private bool _isUploading;
        private string _statusMessage;
        private double _progressValue;
        private bool _canCancel;
        private bool _retryVisible;

        public ICommand CancelCommand { get; }
        public ICommand CloseCommand { get; }
        public ICommand RetryCommand { get; }

        private readonly OneVisionConverterViewModel _main;
        private readonly OnevisionConverterService _service;
        private readonly IWorkspace _workspace;

        /// <summary>
        /// Holds the source for the operation in flight and is null between operations, because
        /// each run disposes and clears it in its finally block.
        /// </summary>
        private CancellationTokenSource _cts;
        /// <summary>
        /// CancelVisible and CloseVisible are computed from this value, so the setter raises their
        /// notifications too, and only when the value actually changes.
        /// </summary>
        public bool IsUploading
        {
            get => _isUploading;
            private set
            {
                if (_isUploading != value)
                {
                    _isUploading = value;
                    OnPropertyChanged(nameof(IsUploading));
                    OnPropertyChanged(nameof(CancelVisible));
                    OnPropertyChanged(nameof(CloseVisible));
                }
            }
        }

        public string StatusMessage
        {
            get => _statusMessage;
            set { _statusMessage = value; OnPropertyChanged(); }
        }

        public double ProgressValue
        {
            get => _progressValue;
            set { _progressValue = value; OnPropertyChanged(); }
        }

        public bool CanCancel { get => _canCancel; set { _canCancel = value; OnPropertyChanged(); } }

        public bool RetryVisible
        {
            get => _retryVisible;
            set { _retryVisible = value; OnPropertyChanged(); }
        }

        /// <summary>
        /// Exactly one of Cancel and Close is visible at any time, and the two swap whenever
        /// IsUploading flips.
        /// </summary>
        public bool CancelVisible => IsUploading;
        public bool CloseVisible => !IsUploading;

        /// <summary>
        /// selectedTool is used only by the initial upload; the retry command calls the service
        /// without a tool or a progress reporter.
        /// </summary>
        public UploadViewModel(OneVisionConverterViewModel main, OnevisionConverterService service, IWorkspace workspace, ITool selectedTool)
        {
            _main = main;
            _service = service;
            _workspace = workspace;
            CancelCommand = new RelayCommand(OnCancel);
            CloseCommand = new RelayCommand(OnClose);
            RetryCommand = new RelayCommand(async () =>
            {
                IsUploading = true;
                // A new source is needed for each attempt because the previous one was disposed
                // and set to null when its run finished.
                _cts = new CancellationTokenSource();
                try
                {
                    CanCancel = true;
                    RetryVisible = false;
                    IsUploading = true;
                    var result = await _service.Retry(_cts);
                    // Only Success sets IsUploading to false, which shows Close. Canceled and
                    // Failed keep IsUploading true, so the Cancel button stays shown and CanCancel
                    // re-enables it.
                    CanCancel = false;

                    if (result.Status == OnevisionConverter.Services.Models.Status.Canceled)
                    {
                        StatusMessage = "Retry canceled.";
                        CanCancel = true;
                    }
                    else if (result.Status == OnevisionConverter.Services.Models.Status.Failed)
                    {
                        StatusMessage = "Upload failed.";
                        RetryVisible = true;
                        CanCancel = true;
                        MessageBox.Show(result.ErrorMessage, "Fail to Upload", MessageBoxButton.OK, MessageBoxImage.Error);
                    }
                    else if (result.Status == OnevisionConverter.Services.Models.Status.Success)
                    {
                        IsUploading = false;
                    }
                }
                catch (OperationCanceledException) { }
                catch (Exception ex)
                {
                    MessageBox.Show(ex.Message);
                }
                finally
                {
                    _cts.Dispose();
                    _cts = null;
                }
            });
            StartUpload(selectedTool);
        }

        /// <summary>
        /// Declared async void so the constructor can start it without awaiting; every exception is
        /// caught inside, so none escapes to the caller's context.
        /// </summary>
        private async void StartUpload(ITool selectedTool)
        {
            IsUploading = true;
            _cts = new CancellationTokenSource();
            try
            {
                // Progress captures the synchronization context current at its creation, so when
                // it is built on the UI thread its callback updates the bound properties on that
                // thread.
                var progress = new Progress(p =>
                {
                    ProgressValue = p.Progress;
                    StatusMessage = p.Message;
                });
                CanCancel = true;
                // The service receives the cancellation source itself rather than its token.
                var result = await _service.Convert(_workspace, progress, _cts, selectedTool);
                CanCancel = false;

                if (result.Status == OnevisionConverter.Services.Models.Status.Canceled)
                {
                    StatusMessage = "Upload canceled.";
                    CanCancel = true;
                }
                else if (result.Status == OnevisionConverter.Services.Models.Status.Failed)
                {
                    StatusMessage = "Upload failed.";
                    RetryVisible = true;
                    CanCancel = true;
                    MessageBox.Show(result.ErrorMessage, "Fail to Upload", MessageBoxButton.OK, MessageBoxImage.Error);
                }
                else if (result.Status == OnevisionConverter.Services.Models.Status.Success)
                {
                    IsUploading = false;
                }
            }
            catch (OperationCanceledException) { }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
            }
            finally
            {
                _cts.Dispose();
                _cts = null;
            }
        }

        /// <summary>
        /// Workspace data is cleared before the token is signalled. _cts is null when nothing is
        /// running, hence the null-conditional call.
        /// </summary>
        private void OnCancel()
        {
            _service.ClearWorkspaceData();
            _cts?.Cancel();
            _main.ShowOptionView();
        }
        private void OnClose()
        {
            _main?.CloseWindow.Invoke();
            _service.ClearWorkspaceData();
        }

        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// CallerMemberName supplies the calling property's name, so the setters above pass no
        /// argument.
        /// </summary>
        protected void OnPropertyChanged([CallerMemberName] string name = null)
            => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }
}
