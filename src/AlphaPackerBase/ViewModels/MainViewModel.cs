/*
 * Holds the paths for ffmpeg and the two input videos, and builds one ffmpeg command that packs
 * them into a single output video. The ffmpeg path is loaded from user settings on construction
 * and saved again by SetFfmpegPath. Each change to a video path makes RunPackingCommand re-check
 * whether it can run. RunPacking checks the paths, derives the output name, fills the argument
 * template and starts ffmpeg, raising Warning when no executable is set.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System;
using System.Diagnostics;
using System.IO;

namespace AlphaPackerBase.ViewModels {
    internal class MainViewModel : ObservableObject {
        private const string ffmpegUrl = "https://ffmpeg.org/";

        /// <summary>
        /// The filter scales the alpha video to 40% of its width, fits the mask image to it and
        /// applies the mask as alpha. It then overlays the left half at the top and bottom centre
        /// of the source and the right half at its four corners. Source audio is copied if present,
        /// and -y overwrites an existing output.
        /// </summary>
        private const string ffmpegCommand =
            // {0} source video path
            // {1} alpha video path
            // {2} mask image path
            // {3} output path
            "-i \"{0}\" -i \"{1}\" -i \"{2}\" "
            + "-filter_complex \"[1]scale=iw*0.4:-1[alpha];[2][alpha]scale2ref[mask][alpha];[alpha][mask]alphamerge,split=2[masked_alpha1][masked_alpha2]; [masked_alpha1]crop=iw/2:ih:0:0,split=2[masked_alpha_l1][masked_alpha_l2]; [masked_alpha2]crop=iw/2:ih:iw/2:0,split=4[masked_alpha_r1][masked_alpha_r2][masked_alpha_r3][masked_alpha_r4]; [0][masked_alpha_l1]overlay=W*0.5-w*0.5:-0.5*h[out_lt];[out_lt][masked_alpha_l2]overlay=W*0.5-w*0.5:H-0.5*h[out_tb]; [out_tb][masked_alpha_r1]overlay=0-w*0.5:-0.5*h[out_l_lt];[out_l_lt][masked_alpha_r2]overlay=0-w*0.5:H-0.5*h[out_tb_ltb]; [out_tb_ltb][masked_alpha_r3]overlay=W-w*0.5:-0.5*h[out_r_lt];[out_r_lt][masked_alpha_r4]overlay=W-w*0.5:H-0.5*h\" "
            + "-c:v libx265 -crf 18 -preset veryfast -map 0:a:? -c:a copy \"{3}\" -y";

        private string sourceVideoPath;
        private string alphaVideoPath;

        public event EventHandler<string> Warning;

        public RelayCommand RunPackingCommand { get; private set; }

        public RelayCommand DownloadFfmpegCommand { get; private set; }

        private string ffmpegPath = "";

        public string FfmpegPath {
            get => ffmpegPath;
            set => SetProperty(ref ffmpegPath, value);
        }

        public string SourceVideoPath {
            get { return sourceVideoPath; }
            set {
                // SetProperty returns true only when the value actually changed, so CanExecute is
                // re-queried only then.
                if (SetProperty(ref sourceVideoPath, value)) {
                    RunPackingCommand.NotifyCanExecuteChanged();
                }
            }
        }

        public string AlphaVideoPath {
            get { return alphaVideoPath; }
            set {
                if (SetProperty(ref alphaVideoPath, value)) {
                    RunPackingCommand.NotifyCanExecuteChanged();
                }
            }
        }

        public MainViewModel() {
            FfmpegPath = Settings.Default.ffmpegPath;

            RunPackingCommand = new RelayCommand(RunPacking, () => {
                return sourceVideoPath != null && alphaVideoPath != null;

            });

            DownloadFfmpegCommand = new RelayCommand(DownloadFfmpeg);
        }

        public void SetFfmpegPath(string ffmpegPath) {
            FfmpegPath = ffmpegPath;
            Settings.Default.ffmpegPath = ffmpegPath;
            Settings.Default.Save();
        }

        public void DownloadFfmpeg() {
            Process.Start(new ProcessStartInfo {
                FileName = ffmpegUrl,
                UseShellExecute = true
            });
        }

        public void RunPacking() {

            if (string.IsNullOrWhiteSpace(ffmpegPath)) {
                Warning?.Invoke(this, "Set the ffmpeg executable before exporting!.");
                return;
            }

            if (SourceVideoPath == null || AlphaVideoPath == null) {
                return;
            }

            var maskImagePath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "mask", "mask.png");

            var outputSplit = SourceVideoPath.Split('.');
            // Drops only the last dot-separated part: for example, C:\clips\a.b.mp4 becomes
            // C:\clips\a.b_ALPHA.mp4, written next to the source.
            var outputVideoPath = string.Join('.', outputSplit, 0, outputSplit.Length - 1) + "_ALPHA.mp4";

            var arguments = string.Format(ffmpegCommand,
                SourceVideoPath, AlphaVideoPath, maskImagePath, outputVideoPath);

            // ffmpeg is started without waiting for it or capturing its output, so this method
            // returns while encoding is still running.
            Process.Start(new ProcessStartInfo {
                FileName = ffmpegPath,
                Arguments = arguments,
                UseShellExecute = true
            });
        }

    }
}
