// Stand-in for the crash and usage reporting service, which is not to be had here:
// it records each tracked event in the log instead of sending it.
namespace GenLib.Utils {

    public static class CrashReporter {
        public static void TrackEvent(string eventName) {
            Logger.Info("CrashReporter", "Event: " + eventName);
        }
    }
}
