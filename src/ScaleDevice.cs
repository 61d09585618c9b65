/*
 * Turns readings from a DataProvider into weight, status and error events for scale drivers. The
 * constructor subscribes to the provider's status, text, binary and error events. Incoming text or
 * bytes go to virtual parse methods that subclasses override, and a parsed reading comes back
 * through OnWeightUpdated, which stores the latest weight, may capture a baseline, appends history
 * and raises events. Reactive Sample operators throttle the public WeightUpdated and ErrorOccurred
 * events and the threshold check, while WeightUpdatedHiRes fires for every changed reading.
 * PreviousWeight, LatestWeight and the recapture flag are shared state used by WeightDifference,
 * AddWeightDifference and ResetPreviousWeight.
 */
using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Reactive.Linq;
using System.Text;
using GenLib.Periphery.DataSource;
using GenLib.Utils;
using System.Timers;
using System.Windows.Forms;
using System.IO;
using GenLib.Periphery;

namespace GenLib.Periphery.Scale {

    /// <summary>
    /// Pairs a reading with the local time it was taken; Zero uses DateTime.MinValue with a zero
    /// weight, so it is older than any reading stamped with the clock.
    /// </summary>
    public struct TimedWeightData {
        public readonly DateTime Time;
        public readonly WeightData Weight;

        public static TimedWeightData Zero {
            get { return _zero; }
        }

        /// <summary>
        /// Stamps the reading with DateTime.Now, the same clock that AppendHistory uses for its age
        /// checks.
        /// </summary>
        public TimedWeightData(WeightData weight) : this(DateTime.Now, weight) { }

        public TimedWeightData(DateTime time, WeightData weight) {
            Time = time;
            Weight = weight;
        }

        public override string ToString() {
            return string.Format("{0}: {1}", Time, Weight);
        }

        private static TimedWeightData _zero = new TimedWeightData(DateTime.MinValue, WeightData.Zero);
    }

    public abstract class ScaleDevice : IPeripheryDevice {
        protected string LogSource { get; private set; }
        public WeightData PreviousWeight { get; protected set; } = WeightData.Zero;
        
        public int WeightAlertThresholdInKg { get; set; } = int.MaxValue;

        /// <summary>
        /// These subjects feed the sampled subscriptions set up in the constructor; calling OnNext
        /// on them never raises a public event directly.
        /// </summary>
        private System.Reactive.Subjects.Subject<WeightUpdatedEventArgs> m_weightUpdatedSub = new System.Reactive.Subjects.Subject<WeightUpdatedEventArgs>();
        private System.Reactive.Subjects.Subject<ErrorEventArgs> m_errorOccurredSub = new System.Reactive.Subjects.Subject<ErrorEventArgs>();

        private readonly DataProvider m_dataProvider;
        private PeripheryDeviceStatus m_status = PeripheryDeviceStatus.Disconnected;
        /// <summary>
        /// By default history keeps one hour, which is 3600 seconds.
        /// </summary>
        private int m_historyLengthInSeconds = (int)TimeSpan.FromHours(1).TotalSeconds;
        private int m_historyIntervalInSeconds = 60;
        private Queue<TimedWeightData> m_historyData = new Queue<TimedWeightData>();

        public string Id { get; set; }

        /// <summary>
        /// Sets only the log source; this constructor attaches no provider and subscribes to
        /// nothing.
        /// </summary>
        protected ScaleDevice() {
            LogSource = "ScaleDevice";
        }

        public ScaleDevice(DataProvider dataProvider, string name) {
            if (dataProvider == null) {
                throw new ArgumentNullException("dataProvider");
            }

            // Goes through the Name property, so LogSource becomes "ScaleDevice-" plus the name
            // before any handler logs.
            Name = name;

            m_dataProvider = dataProvider;
            m_dataProvider.StatusChanged += new EventHandler<StatusChangedEventArgs>(m_dataProvider_StatusChanged);
            m_dataProvider.TextReceived += new EventHandler<TextReadyEventArgs>(HandleTextDataReceived);
            m_dataProvider.BinaryDataReceived += new EventHandler<BinaryDataReadyEventArgs>(HandleBinaryDataReceived);
            m_dataProvider.ErrorOccurred += new EventHandler<ErrorEventArgs>(m_dataProvider_ErrorOccurred);

            // Sample emits the most recent reading once per one-second window, and only if a new
            // one arrived in it. A scale streaming ten readings a second therefore yields about
            // one WeightUpdated per second, carrying the last of those ten.
            m_weightUpdatedSub.Sample(TimeSpan.FromSeconds(1)).Subscribe(e => {
                Logger.Info(LogSource, $"(MAJOR-EVENT) {nameof(WeightUpdated)}: {e.Weight}");
                WeightUpdated.InvokeOnMainThread(this, e);
            });

            // The threshold check runs on its own two-second sample, so an alert can lag a reading
            // by up to two seconds, and spikes that fall between samples are not seen.
            m_weightUpdatedSub.Sample(TimeSpan.FromSeconds(2)).Subscribe(e => {
		        CheckWeightAlert(e);
            });

            // Errors are throttled the same way: a burst of provider errors within one second
            // reaches ErrorOccurred as only the last one.
            m_errorOccurredSub.Sample(TimeSpan.FromSeconds(1))
                .Subscribe(e => {
		  Logger.Info(LogSource, $"(MAJOR-EVENT) {nameof(ErrorOccurred)}: {e}");
                ErrorOccurred.InvokeOnMainThread(this, e);
            });
        }

        public bool VerboseLog {
            get { return m_dataProvider.VerboseLog; }
            set { m_dataProvider.VerboseLog = value; }
        }

        /// <summary>
        /// Writes a hex dump of the raw bytes under the title, but only when the provider's verbose
        /// flag is set.
        /// </summary>
        protected void VerboseLogOutput(string title, byte[] data) {
            if (!VerboseLog) {
                return;
            }

            var f = new HexTextFormatter();
            f.AppendData(data);
            Logger.Info(LogSource, string.Format("{0}\n{1}", title, f.GetText()));
        }

        protected void VerboseLogOutput(string message) {
            if (!VerboseLog) {
                return;
            }

            Logger.Info(LogSource, message);
        }        
        
        /// <summary>
        /// Raises InternalLog on the main thread for every message, with no throttling.
        /// </summary>
        protected void RaiseInternalLog(string msg)
        {
            InternalLog.InvokeOnMainThread(this, new MessageEventArgs(msg));
        }
        public event EventHandler<MessageEventArgs> InternalLog;
        public event EventHandler<ErrorEventArgs> ErrorOccurred;

        /// <summary>
        /// Each provider error is mirrored to the internal log and moves Status to ErrorOccured at
        /// once; only the public event is throttled.
        /// </summary>
        void m_dataProvider_ErrorOccurred(object sender, ErrorEventArgs e) {
            RaiseInternalLog(string.Format("Error: {0}", e.GetException().Message));
            Status = PeripheryDeviceStatus.ErrorOccured;
            m_errorOccurredSub.OnNext(e);
        }

        void m_dataProvider_StatusChanged(object sender, StatusChangedEventArgs e) {
            // Status is updated before the port hooks run, so overrides see the new status.
            Status = e.NewStatus;

            if (e.NewStatus == PeripheryDeviceStatus.Connected) {
                OnPortOpened();
            }
            else if (e.NewStatus == PeripheryDeviceStatus.Disconnecting) {
                OnPortClosing();
            }
            else if (e.NewStatus == PeripheryDeviceStatus.Disconnected) {
                OnPortClosed();
            }

            RaiseInternalLog(string.Format("Status changed to: {0}", Status));
        }


        /// <summary>
        /// Every received text frame is passed to the subclass parser, and the outcome is reported
        /// through OnParseCompleted whether or not parsing succeeded.
        /// </summary>
        void HandleTextDataReceived(object sender, TextReadyEventArgs e) {
            RaiseInternalLog(string.Format("Parsing \"{0}\"...", e.Text));
            string failReason;
            var succ = ParseTextPayload(e.Text, out failReason);
            OnParseCompleted(succ, failReason);
            RaiseInternalLog(string.Format("Parse completed. Succ:{0}, FailReason:\"{1}\"...", succ, failReason));
        }

        /// <summary>
        /// The default accepts any text without producing a reading; drivers override it to decode
        /// frames and call OnWeightUpdated.
        /// </summary>
        protected virtual bool ParseTextPayload(string payload, out string failReason) {
            failReason = null;
            return true;
        }

        void HandleBinaryDataReceived(object sender, BinaryDataReadyEventArgs e) {
            string failReason;
            var succ = ParseBinaryPayload(e, out failReason);
            OnParseCompleted(succ, failReason);
        }

        /// <summary>
        /// The default reports the whole buffer as consumed by setting LengthParsed to its full
        /// length, and produces no reading.
        /// </summary>
        protected virtual bool ParseBinaryPayload(BinaryDataReadyEventArgs args, out string failReason) {
            failReason = null;
            args.LengthParsed = args.Data.Length;
            return true;
        }


        public class PayloadParseCompletedEventArgs : EventArgs {
            public readonly bool Succeed;
            public readonly string FailReason;

            public PayloadParseCompletedEventArgs(bool succ, string failReason) {
                Succeed = succ;
                FailReason = failReason;
            }
        }

        public event EventHandler<PayloadParseCompletedEventArgs> PayloadParseCompleted;

        private void OnParseCompleted(bool succ, string failReason) {
            // An empty failReason counts as no failure, so parsers that set string.Empty on
            // success are not logged here.
            if (!succ || !string.IsNullOrEmpty(failReason)) {
                Logger.Info(LogSource, string.Format("Failed to parse payload: {0}", failReason));
            }
            var args = new PayloadParseCompletedEventArgs(succ, failReason);

            PayloadParseCompleted.InvokeOnMainThread(this, args);
        }

        public ScaleType ScaleType { get; protected set; }

        public DataProvider DataProvider {
            get { return m_dataProvider; }
        }

        private bool m_PauseUpdate;

        public bool PauseUpdate {
            get {
                return m_PauseUpdate;
            }
            set {
                m_PauseUpdate = value;
            }
        }


        /// <summary>
        /// Raises WeightAdded on the main thread immediately, without sampling, and records a
        /// tracking event.
        /// </summary>
        protected virtual void OnWeightAdded(WeightUpdatedEventArgs args) {
            Logger.Info(LogSource, string.Format("(MAJOR-EVENT) Weight added: {0}", args.Weight));
            CrashReporter.TrackEvent("Weight added");
            WeightAdded.InvokeOnMainThread(this, args);
        }

        public event EventHandler<WeightUpdatedEventArgs> WeightAdded;

        protected virtual void OnWeightSubtracted(WeightUpdatedEventArgs args) {
            Logger.Info(LogSource, string.Format("(MAJOR-EVENT) Weight subtracted: {0}", args.Weight));
            CrashReporter.TrackEvent("Weight subtracted");
            WeightSubtracted.InvokeOnMainThread(this, args);
        }

        public event EventHandler<WeightUpdatedEventArgs> WeightSubtracted;
        private bool m_shouldRecapturePreviousWeight;
        private bool m_latestIsMotion;

        protected virtual void OnWeightUpdated(WeightUpdatedEventArgs args) {
            // A reading equal to the latest one in amount, weight type and motion flag is dropped
            // before anything else. For example, a repeated stable 1200 kg gross reading updates
            // neither the history nor any event.
            if (LatestWeight.Weight.AmountInKg == args.Weight.AmountInKg && LatestWeight.Weight.WeightType == args.Weight.WeightType && m_latestIsMotion == args.IsMotion) {
                return;
            }

            var logMessage = $"{nameof(WeightUpdated)}: {args.Weight}";
            Logger.Debug(LogSource, logMessage);
            RaiseInternalLog(logMessage);

            LatestWeight = new TimedWeightData(args.Weight);
            m_latestIsMotion = args.IsMotion;

            if (VerboseLog) {
                Logger.Debug(LogSource, string.Format("Weight updated at {0:s}: {1}", LatestWeight.Time, LatestWeight.Weight));
            }

            // The baseline is taken only on underbody scales, only after ResetPreviousWeight has
            // set the flag, and only from a reading without motion; moving readings leave the flag
            // set until one settles.
            if (IsUnderbodyScale && m_shouldRecapturePreviousWeight && !args.IsMotion) {  // First stable weight after recording is started.
                PreviousWeight = args.Weight;
                m_shouldRecapturePreviousWeight = false;
                logMessage = string.Format("(MAJOR-EVENT) PreviousReading is reset to first stable weight: {0}", args.Weight);
                CrashReporter.TrackEvent("Weight PreviousReading is reset");
                Logger.Info(LogSource, logMessage);
                RaiseInternalLog(logMessage);
            }

            // Every changed reading is appended to history and raises WeightUpdatedHiRes, while
            // the subject feeds the throttled WeightUpdated event and the alert check.
            AppendHistory(args.Weight);
            WeightUpdatedHiRes.InvokeOnMainThread(this, args);
            m_weightUpdatedSub.OnNext(args);
        }
        public event EventHandler<WeightUpdatedEventArgs> WeightUpdatedHiRes;
        public event EventHandler<WeightUpdatedEventArgs> WeightUpdated;

        public bool IsUnderbody { get; protected set; }

        /// <summary>
        /// Example: with PreviousWeight at 1000 kg and a latest reading of 1450 kg, this gives 450
        /// kg.
        /// </summary>
        public WeightData WeightDifference {
            get {
                return LatestWeight.Weight - PreviousWeight;
            }
        }

        /// <summary>
        /// Computes the difference first and raises WeightAdded with it. It then moves
        /// PreviousWeight up to the latest reading, so the next call measures only the load added
        /// since this one.
        /// </summary>
        public WeightData AddWeightDifference() {
            var diff = WeightDifference;
            var logMessage = $"Difference Weight Captured: {diff} = {LatestWeight.Weight} - {PreviousWeight}";
            RaiseInternalLog(logMessage);
            Logger.Info(LogSource, logMessage);

            WeightUpdatedEventArgs arg = new WeightUpdatedEventArgs(diff);
            OnWeightAdded(arg);
            PreviousWeight = LatestWeight.Weight;
            return diff;
        }

        /// <summary>
        /// Clears the baseline to zero and arms recapture, so OnWeightUpdated replaces the zero
        /// with the next stable reading on an underbody scale.
        /// </summary>
        public void ResetPreviousWeight() {
            PreviousWeight = WeightData.Zero;
            m_shouldRecapturePreviousWeight = true;
            var logMessage = "(MAJOR-EVENT) PreviousReading is reset to 0 and will be overwrite by next first stable weight.";
            RaiseInternalLog(logMessage);
            Logger.Info(LogSource, logMessage);
        }

        public bool WeightIsOverThreshold { get;  private set; }

        /// <summary>
        /// Fires only on crossings. With a threshold of 5000 kg, a sampled 5200 kg raises
        /// WeightAlertActivated once, later readings above 5000 kg raise nothing, and the first
        /// sample at or below 5000 kg raises WeightAlertDeactivated. The default threshold of
        /// int.MaxValue keeps the alert off for ordinary readings.
        /// </summary>
        private void CheckWeightAlert(WeightUpdatedEventArgs e) {
            WeightData theWeight = e.Weight;

            if (theWeight.AmountInKg > WeightAlertThresholdInKg && !WeightIsOverThreshold) {
                WeightIsOverThreshold = true;
                Logger.Info(LogSource, $"(MAJOR-EVENT) Weight alert is activated on scale \"{this.Name}\". Weight: {theWeight} (> {WeightAlertThresholdInKg} kg)");
                WeightAlertActivated.InvokeOnMainThread(this, EventArgs.Empty);
            }
            else if (theWeight.AmountInKg <= WeightAlertThresholdInKg && WeightIsOverThreshold) {
                WeightIsOverThreshold = false;
                Logger.Info(LogSource, $"(MAJOR-EVENT) Weight alert is deactivated on scale \"{this.Name}\". Weight: {theWeight} (< {WeightAlertThresholdInKg} kg)");
                WeightAlertDeactivated.InvokeOnMainThread(this, EventArgs.Empty);
            }
        }


        public event EventHandler WeightAlertActivated;
        public event EventHandler WeightAlertDeactivated;

        private UnitOfMessure m_targetUnit;

        public UnitOfMessure TargetUnit {
            get { return m_targetUnit; }
            set { m_targetUnit = value; }
        }

        public void Dispose() {
            Dispose(true);
        }

        /// <summary>
        /// Detaches this device's handlers from the provider, disconnects it, and then clears every
        /// handler subscribed to this device's own events.
        /// </summary>
        protected virtual void Dispose(bool explicitly) {
            m_dataProvider.RemoveAllEventHandlersSubscribedBySubscriber(this);
            Disconnect();
            EventHelper.RemoveAllEventHandlers(this);
        }

        public PeripheryDeviceStatus Status {
            get { return m_status; }
            internal set {
                // Assigning the current value again raises nothing; otherwise StatusChanged
                // carries both the old and the new status.
                if (value == m_status) {
                    return;
                }

                var oldValue = m_status;
                m_status = value;
                StatusChanged.InvokeOnMainThread(this, new StatusChangedEventArgs(oldValue, m_status));
            }
        }

        public event EventHandler<StatusChangedEventArgs> StatusChanged;

        public virtual void Connect() {
            m_dataProvider.Connect();
        }

        public virtual void Disconnect() {
            m_dataProvider.Disconnect();
        }

        protected virtual void OnPortOpened() { }
        protected virtual void OnPortClosing() { }
        protected virtual void OnPortClosed() { }

        /// <summary>
        /// Writes a string out to the port in the default encoding.
        /// </summary>
        /// <returns>If successful, null. Otherwise, a string detailing the error where possible.</returns>
        public string Send(string s) {
            // Null or empty text returns null, the same result as success, and nothing is sent.
            if (string.IsNullOrEmpty(s)) {
                return null;
            }

            Byte[] bytes = Encoding.Default.GetBytes(s);
            return Send(bytes);
        }

        /// <summary>
        /// Sends a number of bytes out to the serial port..
        /// </summary>
        /// <returns>If successful, null. Otherwise, a string detailing the error where possible.</returns>
        public string Send(byte[] data) {

            if (data == null || data.Length == 0) {
                return null;
            }

            if (m_dataProvider == null) {
                return "Serial port is not opened";
            }

            // Any exception from the provider's send is turned into its message string instead of
            // being thrown to the caller.
            try {
                m_dataProvider.Send(data);
            }
            catch (Exception ex) {
                return ex.Message;
            }

            return null;
        }

        /// <summary> User defined name of the device </summary> 
        public string Name {
            get { return m_name; }
            set {
                m_name = value;
                // LogSource follows the name, so a scale named "Elphinstone" logs as
                // "ScaleDevice-Elphinstone".
                LogSource = "ScaleDevice-" + m_name;
            }
        }

        public TimedWeightData LatestWeight {
            get { return m_latestWeight; }
            protected set {
                m_latestWeight = value;

                // The reading is also copied to LatestNetWeight or LatestGrossWeight according to
                // its type; a reading of any other type only updates LatestWeight.
                if (value.Weight.WeightType == WeightType.Net) {
                    LatestNetWeight = value;
                }
                else if (value.Weight.WeightType == WeightType.Gross) {
                    LatestGrossWeight = value;
                }
            }
        }

        public TimedWeightData LatestNetWeight {
            get { return m_latestNetWeight; }
            protected set { m_latestNetWeight = value; }
        }

        public TimedWeightData LatestGrossWeight {
            get { return m_latestGrossWeight; }
            protected set { m_latestGrossWeight = value; }
        }

        public bool IsUnderbodyScale {
            get { return m_isUnderbodyScale; }
            protected set { m_isUnderbodyScale = value; }
        }

        public bool RecordHistoryData {
            get { return m_recordHistoryData; }
            set { m_recordHistoryData = value; }
        }

        public int HistoryLengthInSeconds {
            get { return m_historyLengthInSeconds; }
            set { m_historyLengthInSeconds = value; }
        }

        public int HistoryIntervalInSeconds {
            get { return m_historyIntervalInSeconds; }
            set { m_historyIntervalInSeconds = value; }
        }

        public static char[] SpaceDelimiter = new Char[] { ' ' };

        /// <summary>
        /// These are the start of text, end of text, carriage return and line feed control
        /// characters.
        /// </summary>
        public static char[] LineDelimiter = new Char[] { (char)0x02, (char)0x03, (char)0x0d, (char)0x0a };

        public List<TimedWeightData> HistoryData {
            // Returns a copy, so callers can iterate over it while new readings are queued.
            get { return new List<TimedWeightData>(m_historyData); }
        }

        /// <summary>
        /// Does nothing unless RecordHistoryData is set; otherwise every reading that reaches here
        /// is queued with the current time.
        /// </summary>
        private void AppendHistory(WeightData weight) {
            if (!m_recordHistoryData) {
                return;
            }

            var now = new TimedWeightData(DateTime.Now, weight);
            m_historyData.Enqueue(now);

            // Drops entries from the front until the oldest is no more than HistoryLengthInSeconds
            // old. With the one-hour default, an entry 3601 seconds older than the new one is
            // removed and an entry 3600 seconds older stays. With a non-negative length, the
            // newest entry has age zero, so the loop stops before the queue empties.
            while (true) {
                var oldestData = m_historyData.Peek();

                if ((now.Time - oldestData.Time).TotalSeconds <= m_historyLengthInSeconds) {
                    break;
                }

                m_historyData.Dequeue();
            }
        }

        private string m_name;
        private TimedWeightData m_latestWeight;
        private TimedWeightData m_latestNetWeight;
        private TimedWeightData m_latestGrossWeight;
        private bool m_isUnderbodyScale;
        private bool m_recordHistoryData;

        /// <summary>
        /// This property and the two after it forward framing settings straight to the provider.
        /// </summary>
        public string LineSeparator {
            get { return m_dataProvider.LineSeparator; }
            set { m_dataProvider.LineSeparator = value; }
        }

        public DataProvider.ModeOfLineSeparation LineSeparationMode {
            get { return m_dataProvider.LineSeparationMode; }
            set { m_dataProvider.LineSeparationMode = value; }
        }

        public bool StripLineSeparator {
            get { return m_dataProvider.StripLineSeparator; }
            set { m_dataProvider.StripLineSeparator = value; }
        }

        protected void ReconnectAfterInterval(int milliseconds) {
            DataProvider.ReconnectAfterInterval(milliseconds);
        }

        public object Tag { get; set; }

        public static string GetWeightInDisplayUom(float kg) {
            // Converts the weight to the configured display unit before formatting it.
            return WeightData.GetStandardWeightText(new WeightData(kg).ConvertTo(Config.Vars.DisplayWeightUnit), true);
        }
        public static string GetWeightInDisplayUom(WeightData weight) {
            return WeightData.GetStandardWeightText(weight.ConvertTo(Config.Vars.DisplayWeightUnit), true);
        }
    }
}
