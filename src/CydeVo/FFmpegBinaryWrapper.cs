using System;
using System.Diagnostics;
using System.IO;
using System.Text;

namespace CydeVo
{
    /// Class that synchronously starts an instance of the ffmpeg.exe binary,
    /// writes data to the ffmpeg standard input and waits for completion.
    class FFmpegBinaryWrapper
    {
        /// Command line arguments passed to ffmpeg.exe
        private string ffmpegArgs;

        /// The process handle
        private Process ffmpegProcess;

        /// Last error line from stderr
        private string lastErrorLine;

        private string exePath;

        /// Constructor which loads the ffmpeg paths
        internal FFmpegBinaryWrapper(string exePath, string ffmpegArgs)
        {
            this.ffmpegArgs = ffmpegArgs;
            this.exePath = exePath;
        }

        /// Starts the ffmpeg process
        internal void Start()
        {
            // Check if file exists
            if (!File.Exists(exePath))
            {
                throw new FileNotFoundException("Cannot find ffmpeg tool: " + exePath);
            }

            // Parameterize process startup with our own settings
            ProcessStartInfo procInfo = new ProcessStartInfo(exePath, "-stdin " + ffmpegArgs);
            procInfo.WindowStyle = ProcessWindowStyle.Hidden;
            procInfo.CreateNoWindow = true;
            // Redirecting the standard streams requires UseShellExecute to be false.
            procInfo.UseShellExecute = false;
            procInfo.WorkingDirectory = Path.GetDirectoryName(exePath);
            procInfo.RedirectStandardInput = true;
            procInfo.RedirectStandardOutput = true;
            procInfo.RedirectStandardError = true;
            procInfo.StandardOutputEncoding = Encoding.Default;

            // Start a new Process
            ffmpegProcess = Process.Start(procInfo);
            if (ffmpegProcess == null)
            {
                throw new FFmpegException(-1, "FFmpeg process failed to start!");
            }

            // Reset on each start so that an error line from an earlier run is not reported.
            lastErrorLine = "";

            // Configure the process object to listen to error lines
            ffmpegProcess.ErrorDataReceived += OnErrorDataReceived;
            // ffmpeg writes progress to stderr continuously. Reading it asynchronously keeps the
            // pipe from filling up and blocking ffmpeg.
            ffmpegProcess.BeginErrorReadLine();
        }

        /// Relay of the native OnErrorDataReceived callback
        private void OnErrorDataReceived(object sender, DataReceivedEventArgs e)
        {
            // Do nothing if there is no new data
            if (e.Data == null)
            {
                return;
            }

            // Store the last error line
            lastErrorLine = e.Data;
        }

        /// Write data to the ffmpeg process
        internal void Write(byte[] buf, int offset, int count)
        {
            // Checked before writing so that ffmpeg's own exit code and last stderr line are
            // reported instead of a pipe error. An exit with code 0 is reported with code -1.
            if (ffmpegProcess.HasExited)
            {
                if (ffmpegProcess.ExitCode != 0)
                {
                    throw new FFmpegException(ffmpegProcess.ExitCode, string.IsNullOrEmpty(lastErrorLine) ? "FFmpeg process has exited" : lastErrorLine);
                }

                throw new FFmpegException(-1, "FFmpeg process has exited");
            }

            // write data
            try
            {
                ffmpegProcess.StandardInput.BaseStream.Write(buf, offset, count);
                // Flushing after every write hands each frame to ffmpeg immediately.
                ffmpegProcess.StandardInput.BaseStream.Flush();
            }
            catch (IOException)
            {
                // ffmpeg has closed its input while we wrote: report its own error
                Wait();
                // Wait throws FFmpegException for a nonzero exit code, which replaces this
                // IOException. The rethrow is only reached when ffmpeg exited with 0.
                throw;
            }
        }

        /// Stop writing to the process.
        /// By closing the process's standard input and waiting for it to exit.
        internal void Stop(bool forceQuit = false)
        {
            // Process is not running and the stopping process was successful
            if (ffmpegProcess == null) { return; }

            // The standard ffmpeg procedure for stopping is to close its standard input
            ffmpegProcess.StandardInput.BaseStream.Close();

            if (forceQuit)
            {
                // force stop the process
                this.Abort();
            }

            // wait for the process to exit
            Wait();
            // Cleared so that a later Stop returns early.
            ffmpegProcess = null; // process is closed
        }

        /// Wait for process to exit and close it
        private void Wait()
        {
            // Wait for the process to exit
            ffmpegProcess.WaitForExit();
            // Only a nonzero exit code counts as failure. The message is the last line ffmpeg
            // printed to stderr.
            if (ffmpegProcess.ExitCode != 0)
            {
                throw new FFmpegException(ffmpegProcess.ExitCode, lastErrorLine ?? "Unknown error");
            }
            ffmpegProcess.Close();
        }

        private void Abort()
        {
            ffmpegProcess.Kill();
        }

        /// ffmpeg specific exception
        public class FFmpegException : Exception
        {
            public FFmpegException(int exitCode, string message) : base(message)
            {
                ExitCode = exitCode;
            }

            /// <summary>
            /// -1 marks a failed start, or an exit with code 0 found during Write, rather than
            /// ffmpeg's own code.
            /// </summary>
            public int ExitCode { get; private set; }
        }
    }
}
