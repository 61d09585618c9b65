/*
 * Formats a timestamped line tagged with its source and writes it to Trace under a level category.
 */
using System;
using System.Diagnostics;

namespace GenLib.Utils {

    /// <summary> Writes the log to System.Diagnostics.Trace: the application adds the listeners it wants. </summary>
    public static class Logger {
        public static void Info(string source, string message) {
            Write("INFO", source, message);
        }

        public static void Debug(string source, string message) {
            Write("DEBUG", source, message);
        }

        private static void Write(string level, string source, string message) {
            // DateTime.Now gives local time with milliseconds. The level is passed to Trace as the
            // category.
            Trace.WriteLine(string.Format("{0:yyyy-MM-dd HH:mm:ss.fff} [{1}] {2}", DateTime.Now, source, message), level);
        }
    }

    public static class Log {
        /// <summary>
        /// Takes the message before the source, the reverse of Logger.Info, and always logs at
        /// INFO.
        /// </summary>
        public static void Add(string message, string source) {
            Logger.Info(source, message);
        }
    }
}
