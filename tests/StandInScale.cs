/*
 * Starts the scale script under bash with a scale kind and a unique temporary port path, then
 * waits up to five seconds for that path to appear. A background thread copies the script's
 * output, which is what the program sent to the scale, into a locked buffer, and frames for the
 * program are written to the script's input. Test parallelization is turned off for the whole
 * assembly, so tests in different collections do not run at the same time.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace GenLib.Tests {

    /// <summary> Runs stubs/scale.sh, the stand-in scale, on its own socat pseudo-terminal pair. </summary>
    sealed class StandInScale : IDisposable {
        /// <summary>
        /// The "N" format gives 32 hex digits without hyphens, so each instance gets a path of its
        /// own.
        /// </summary>
        public readonly string Port = Path.Combine(Path.GetTempPath(), "scale-" + Guid.NewGuid().ToString("N"));
        private readonly Process m_process;
        private readonly StringBuilder m_received = new StringBuilder();

        public StandInScale(string kind) {
            // The script name is resolved against the test output folder through the working
            // directory.
            m_process = Process.Start(new ProcessStartInfo("bash", string.Format("scale.sh {0} {1}", kind, Port)) {
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory
            });
            // Reads one character at a time, so Received also shows lines that are not finished
            // yet. The loop ends when Read returns -1 at the end of the stream.
            new Thread(() => {
                int c;
                while ((c = m_process.StandardOutput.Read()) >= 0) {
                    lock (m_received) {
                        m_received.Append((char)c);
                    }
                }
            }) { IsBackground = true }.Start();
            // Construction fails if the port has not appeared within five seconds.
            Assert.True(Until(() => File.Exists(Port)));
        }

        /// <summary> What the program sent to the scale. </summary>
        public string Received {
            get { lock (m_received) { return m_received.ToString(); } }
        }

        public void Send(string frame) {
            // WriteLine ends the frame with a newline, and Flush makes sure the script gets it at
            // once.
            m_process.StandardInput.WriteLine(frame);
            m_process.StandardInput.Flush();
        }

        public void Dispose() {
            // Closing the input gives the script end of file. The wait lasts at most five seconds
            // and does not kill the process.
            m_process.StandardInput.Close();
            m_process.WaitForExit(5000);
        }

        /// <summary>
        /// Polls every 50 ms and checks the condition once before looking at the deadline, so a
        /// condition that is already true returns true immediately.
        /// </summary>
        public static bool Until(Func<bool> condition, int seconds = 5) {
            var deadline = DateTime.Now.AddSeconds(seconds);

            while (!condition()) {
                if (DateTime.Now > deadline) {
                    return false;
                }
                Thread.Sleep(50);
            }
            return true;
        }
    }
}
