// Stand-in for the host application's ViDi2.UI library: commands for view models and the WPF
// bitmap of an image. Not the host's code; written from the plug-in's calls.
using System;
using System.Windows.Input;
using System.Windows.Media.Imaging;

namespace ViDi2.UI
{
    public class RelayCommand : ICommand
    {
        private readonly Action _execute;

        public RelayCommand(Action execute) => _execute = execute;

        public event EventHandler CanExecuteChanged { add { } remove { } }
        public bool CanExecute(object parameter) => true;
        public void Execute(object parameter) => _execute();
    }

    public class RelayCommand<T> : ICommand
    {
        private readonly Action<T> _execute;

        public RelayCommand(Action<T> execute) => _execute = execute;

        public event EventHandler CanExecuteChanged { add { } remove { } }
        public bool CanExecute(object parameter) => true;
        public void Execute(object parameter) => _execute((T)parameter);
    }

    /// <summary>
    /// An image held as a WPF bitmap.
    /// </summary>
    public class WpfImage : IImage
    {
        public WpfImage(BitmapSource bitmap) => Bitmap = bitmap;
        public BitmapSource Bitmap { get; }
    }

    public static class ImageExtensions
    {
        public static BitmapSource BitmapSource(this IImage image) => (image as WpfImage)?.Bitmap;
    }
}
