/*
 * Tests MainViewModel by driving its commands as a user would. Real ffmpeg runs build short test
 * videos in a fresh temporary folder, the packing command is executed, and ffprobe checks the
 * result once it appears. Other tests check when packing may run, the warning given without an
 * ffmpeg path, that the ffmpeg path persists in Settings, and that the download command opens a
 * page. Export and download results are polled for rather than assumed done when Execute returns.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Xunit;

using AlphaPackerBase.ViewModels;

namespace AlphaPackerBase.Tests {
    public class MainViewModelTests {
        private const string ffmpeg = "/usr/bin/ffmpeg";

        /// <summary>
        /// Standard output is read to the end before WaitForExit, so the child cannot stall on a
        /// full pipe; the text comes back trimmed.
        /// </summary>
        private static string Run(string fileName, string arguments) {
            using var process = Process.Start(new ProcessStartInfo(fileName, arguments) {
                RedirectStandardOutput = true
            });
            var output = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            return output.Trim();
        }

        // Polls read for up to a minute, until it gives a value.
        private static string WaitFor(Func<string> read) {
            // 300 tries with 200 ms sleeps make the one-minute limit; the null returned on timeout
            // makes the caller's Assert.Equal fail.
            for (var i = 0; i < 300; i++) {
                var value = read();
                if (value != "") {
                    return value;
                }
                Thread.Sleep(200);
            }
            return null;
        }

        /// <summary>
        /// A GUID-named folder under the temp path keeps each test's files apart.
        /// </summary>
        private static string NewFolder() {
            return Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString())).FullName;
        }

        [Fact]
        public void ExportWritesPackedVideoBesideSource() {
            var folder = NewFolder();
            var source = Path.Combine(folder, "source.mp4");
            var alpha = Path.Combine(folder, "alpha.mp4");
            Run(ffmpeg, $"-v error -f lavfi -i testsrc=size=320x240:duration=1 \"{source}\"");
            // The alpha clip is 160x120 against the source's 320x240, so an output of 320,240
            // shows the packed size follows the source.
            Run(ffmpeg, $"-v error -f lavfi -i testsrc2=size=160x120:duration=1 \"{alpha}\"");

            var viewModel = new MainViewModel { FfmpegPath = ffmpeg, SourceVideoPath = source, AlphaVideoPath = alpha };
            viewModel.RunPackingCommand.Execute(null);

            var output = Path.Combine(folder, "source_ALPHA.mp4");
            // ffprobe prints the first video stream's width and height as "320,240"; returning an
            // empty string until the file exists keeps WaitFor polling.
            Assert.Equal("320,240", WaitFor(() => File.Exists(output)
                ? Run("ffprobe", $"-v error -select_streams v:0 -show_entries stream=width,height -of csv=p=0 \"{output}\"")
                : ""));
        }

        [Fact]
        public void ExportIsEnabledOnlyWithBothVideos() {
            var viewModel = new MainViewModel();
            var changes = 0;
            viewModel.RunPackingCommand.CanExecuteChanged += (_, _) => changes++;

            Assert.False(viewModel.RunPackingCommand.CanExecute(null));
            viewModel.SourceVideoPath = "source.mp4";
            Assert.False(viewModel.RunPackingCommand.CanExecute(null));
            viewModel.AlphaVideoPath = "alpha.mp4";
            Assert.True(viewModel.RunPackingCommand.CanExecute(null));
            // Expects exactly one CanExecuteChanged per path assignment, two in all.
            Assert.Equal(2, changes);
        }

        [Fact]
        public void ExportWithoutFfmpegWarns() {
            var folder = NewFolder();
            var source = Path.Combine(folder, "source.mp4");
            var viewModel = new MainViewModel { FfmpegPath = "", SourceVideoPath = source, AlphaVideoPath = source };
            string warning = null;
            viewModel.Warning += (_, message) => warning = message;

            viewModel.RunPackingCommand.Execute(null);

            Assert.Equal("Set the ffmpeg executable before exporting!.", warning);
            // The source file was never created, so an empty folder shows the export wrote
            // nothing.
            Assert.Empty(Directory.GetFiles(folder));
        }

        [Fact]
        public void FfmpegPathIsKeptForNextStart() {
            var path = Path.Combine(NewFolder(), "ffmpeg");
            new MainViewModel().SetFfmpegPath(path);

            // Reload rereads the stored settings, so the fresh view model proves SetFfmpegPath
            // saved the path.
            Settings.Default.Reload();

            Assert.Equal(path, new MainViewModel().FfmpegPath);
        }

        [Fact]
        public void DownloadOpensFfmpegSite() {
            var log = Path.Combine(NewFolder(), "opened");
            // A stubs folder from the build output goes first on PATH and XDG_OPEN_LOG names a log
            // file; the test then waits for that file to hold the opened address.
            Environment.SetEnvironmentVariable("XDG_OPEN_LOG", log);
            Environment.SetEnvironmentVariable("PATH",
                Path.Combine(AppContext.BaseDirectory, "stubs") + ":" + Environment.GetEnvironmentVariable("PATH"));

            new MainViewModel().DownloadFfmpegCommand.Execute(null);

            Assert.Equal("https://ffmpeg.org/", WaitFor(() => File.Exists(log) ? File.ReadAllText(log).Trim() : ""));
        }
    }
}
