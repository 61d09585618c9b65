/*
 * Owns one SerialPort and a background reader thread that reads up to 4096 bytes at a time into a
 * shared receive buffer. In text mode the buffer is decoded as ASCII and cut at the LineSeparator,
 * taken either as a whole string or as a set of single characters. Each non-empty line becomes
 * TextReceived, and an unfinished tail waits for more bytes. With no separator the whole buffer
 * goes to BinaryDataReceived, and only the bytes the handler marks as parsed are dropped. Connect
 * and Disconnect work under m_lock, and status changes and errors go out through
 * InvokeOnMainThread.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Text;
using System.Threading;
using GenLib.Utils;

namespace GenLib.Periphery.DataSource {

    public class TextReadyEventArgs : EventArgs {
        public readonly string Text;

        public TextReadyEventArgs(string text) {
            Text = text;
        }
    }

    public class BinaryDataReadyEventArgs : EventArgs {
        public readonly byte[] Data;

        public BinaryDataReadyEventArgs(byte[] data) {
            Data = data;
        }

        /// <summary> How many bytes from the start of Data the handler used; the rest comes again with the next read. </summary>
        public int LengthParsed { get; set; }
    }

    /// <summary>
    /// The serial line to a device. It opens the port, reads it on a thread and hands on what arrives:
    /// as lines of text cut at the LineSeparator, or, with no separator, as raw bytes.
    /// </summary>
    public class DataProvider {
        public enum ModeOfLineSeparation {
            AnyCharacter,
            WholeString
        }

        private readonly SerialPort m_port;
        private readonly object m_lock = new object();
        /// <summary>
        /// Holds bytes received but not yet handed on. Connect clears it; otherwise only
        /// OnDataReceived changes it, on the reader thread.
        /// </summary>
        private readonly List<byte> m_received = new List<byte>();
        private PeripheryDeviceStatus m_status = PeripheryDeviceStatus.Disconnected;
        /// <summary>
        /// Volatile because the reader loop polls it. A thread keeps reading only while this field
        /// still refers to it, so nulling or replacing the field retires the old reader.
        /// </summary>
        private volatile Thread m_readThread;
        private Timer m_reconnectTimer;

        public DataProvider(string portName, int baudRate) {
            // The 100 ms ReadTimeout makes Read return regularly, so a retired reader notices
            // within about that time.
            m_port = new SerialPort(portName, baudRate) { ReadTimeout = 100 };
        }

        public bool VerboseLog { get; set; }

        /// <summary> Where the received text is cut into lines; null or empty for raw data. </summary>
        public string LineSeparator { get; set; } = "\r\n";

        /// <summary>
        /// Defaults to AnyCharacter, the enum's first value.
        /// </summary>
        public ModeOfLineSeparation LineSeparationMode { get; set; }

        public bool StripLineSeparator { get; set; } = true;

        private string LogSource {
            get { return "DataProvider-" + m_port.PortName; }
        }

        public event EventHandler<StatusChangedEventArgs> StatusChanged;
        public event EventHandler<TextReadyEventArgs> TextReceived;
        public event EventHandler<BinaryDataReadyEventArgs> BinaryDataReceived;
        public event EventHandler<ErrorEventArgs> ErrorOccurred;

        public void Connect() {
            lock (m_lock) {
                if (m_port.IsOpen) {
                    return;
                }

                try {
                    m_port.Open();
                }
                catch (Exception ex) {
                    Logger.Info(LogSource, string.Format("Failed to open the port: {0}", ex.Message));
                    ErrorOccurred.InvokeOnMainThread(this, new ErrorEventArgs(ex));
                    return;
                }

                // Bytes left from an earlier session are dropped so they cannot join the first new
                // line.
                m_received.Clear();
                m_readThread = new Thread(ReadPort) { IsBackground = true, Name = LogSource };
                m_readThread.Start();
                SetStatus(PeripheryDeviceStatus.Connected);
            }
        }

        public void Disconnect() {
            lock (m_lock) {
                // Cancels a pending reconnect. This runs even when the port is closed, which is
                // the port's state while a reconnect waits.
                if (m_reconnectTimer != null) {
                    m_reconnectTimer.Dispose();
                }

                if (!m_port.IsOpen) {
                    return;
                }

                SetStatus(PeripheryDeviceStatus.Disconnecting);
                // Cleared before Close so that, if Read then fails, the reader sees it is no
                // longer current and does not report the error.
                m_readThread = null;
                m_port.Close();
                SetStatus(PeripheryDeviceStatus.Disconnected);
            }
        }

        /// <summary> Closes the open port and opens it again after the interval, unless Disconnect comes first. </summary>
        public void ReconnectAfterInterval(int milliseconds) {
            if (!m_port.IsOpen) {
                return;
            }

            Disconnect();
            // One-shot timer (period Timeout.Infinite) that calls Connect on a thread-pool thread
            // after the delay.
            m_reconnectTimer = new Timer(state => Connect(), null, milliseconds, Timeout.Infinite);
        }

        public void Send(byte[] data) {
            LogData("Sending:", data);
            // SerialPort.Write throws InvalidOperationException when the port is closed, and the
            // exception is not caught here.
            m_port.Write(data, 0, data.Length);
        }

        public void RemoveAllEventHandlersSubscribedBySubscriber(object subscriber) {
            EventHelper.RemoveAllEventHandlers(this, subscriber);
        }

        private void SetStatus(PeripheryDeviceStatus status) {
            var oldStatus = m_status;
            m_status = status;
            Logger.Info(LogSource, string.Format("Status: {0}", status));
            StatusChanged.InvokeOnMainThread(this, new StatusChangedEventArgs(oldStatus, status));
        }

        private void ReadPort() {
            var buffer = new byte[4096];

            while (m_readThread == Thread.CurrentThread) {
                try {
                    int count = m_port.Read(buffer, 0, buffer.Length);

                    // Read returning 0 is treated as a hung-up line and goes through the error
                    // path below.
                    if (count == 0) {
                        throw new IOException("The line was hung up.");
                    }
                    OnDataReceived(buffer.Take(count).ToArray());
                }
                catch (TimeoutException) {
                }
                catch (Exception ex) {
                    // Only the current reader reports, so a Disconnect stays silent.
                    if (m_readThread == Thread.CurrentThread) {
                        Logger.Info(LogSource, string.Format("Failed to read the port: {0}", ex.Message));
                        ErrorOccurred.InvokeOnMainThread(this, new ErrorEventArgs(ex));
                    }
                    return;
                }
            }
        }

        private void OnDataReceived(byte[] data) {
            LogData("Received:", data);
            m_received.AddRange(data);

            if (string.IsNullOrEmpty(LineSeparator)) {
                var args = new BinaryDataReadyEventArgs(m_received.ToArray());
                BinaryDataReceived.InvokeOnMainThread(this, args);
                // Example: with 10 bytes buffered and LengthParsed set to 6, the first 6 are
                // dropped and the other 4 are offered again ahead of the next read's bytes. Left
                // at 0, everything is kept.
                m_received.RemoveRange(0, args.LengthParsed);
                return;
            }

            var text = Encoding.ASCII.GetString(m_received.ToArray());
            var wholeString = LineSeparationMode == ModeOfLineSeparation.WholeString;
            // With AnyCharacter and "\r\n", the text "A\r\nB\r\n" yields "A" at index 1, then an
            // empty piece between \r and \n that is skipped, then "B". lineStart ends at 6, and
            // those 6 bytes are removed.
            var separatorLength = wholeString ? LineSeparator.Length : 1;
            int lineStart = 0;

            while (true) {
                int lineEnd = wholeString
                    ? text.IndexOf(LineSeparator, lineStart, StringComparison.Ordinal)
                    : text.IndexOfAny(LineSeparator.ToCharArray(), lineStart);

                if (lineEnd < 0) {
                    break;
                }

                if (lineEnd > lineStart) {
                    // Example, WholeString with "\r\n" and StripLineSeparator false: "AB\r\n" has
                    // lineEnd 2, so the length is 2 + 2 = 4 and the line is "AB\r\n".
                    var lineLength = lineEnd - lineStart + (StripLineSeparator ? 0 : separatorLength);
                    TextReceived.InvokeOnMainThread(this, new TextReadyEventArgs(text.Substring(lineStart, lineLength)));
                }

                lineStart = lineEnd + separatorLength;
            }

            // ASCII decoding gives one character per byte, so the character index is also the byte
            // count to drop. An unfinished line stays buffered.
            m_received.RemoveRange(0, lineStart);
        }

        private void LogData(string title, byte[] data) {
            if (VerboseLog) {
                var formatter = new HexTextFormatter();
                formatter.AppendData(data);
                Logger.Info(LogSource, string.Format("{0}\n{1}", title, formatter.GetText()));
            }
        }
    }
}
