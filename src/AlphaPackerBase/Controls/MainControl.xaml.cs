/*
 * Code-behind that lets the user pick the ffmpeg executable and the two input videos through file
 * dialogs and passes each chosen path to the shared MainViewModel, whose warnings are shown here
 * as message boxes.
 */
using Microsoft.Win32;
using System.Windows;
using System.Windows.Controls;

using AlphaPackerBase.ViewModels;

namespace AlphaPackerBase.Controls {
    public partial class MainControl : UserControl {
        private const string videoFilter = "Video Files|*.mp4;*.m4v;*.mkv;*.mov";
        private const string ffmpegFilter = "ffmpeg|ffmpeg.exe";

        private MainViewModel viewModel;

        public MainControl() {
            InitializeComponent();

            // The view model comes from the DataContext set in XAML, so this cast only works after
            // InitializeComponent has built it.
            viewModel = (MainViewModel)DataContext;
            viewModel.Warning += (_, message) => {
                MessageBox.Show(Window.GetWindow(this), message);
            };
        }

        /// <summary>
        /// Returns the dialog's bool?, and callers compare it with true, so both cancel (false) and
        /// null leave the paths unchanged.
        /// </summary>
        private bool? ShowFileDialog(out FileDialog fd, string fileFilter, bool open = true) {

            fd = open ? new OpenFileDialog() : new SaveFileDialog();
            fd.Filter = fileFilter;

            return fd.ShowDialog();
        }

        private void BrowseFfmpeg(object sender, RoutedEventArgs e) {
            if (ShowFileDialog(out var fd, ffmpegFilter) == true) {
                viewModel.SetFfmpegPath(fd.FileName);
            }
        }

        private void BrowseSourceVideo(object sender, RoutedEventArgs e) {
            if (ShowFileDialog(out var fd, videoFilter) == true) {
                viewModel.SourceVideoPath = fd.FileName;
            }
        }

        private void BrowseAlphaVideo(object sender, RoutedEventArgs e) {
            if (ShowFileDialog(out var fd, videoFilter) == true) {
                viewModel.AlphaVideoPath = fd.FileName;
            }
        }
    }
}
