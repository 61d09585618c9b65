/*
 * Decodes fixed-width text frames from an underbody scale into weight and channel readings. Each
 * 11-character frame gives a weight and a two-digit channel. A valid frame restarts a one-shot
 * no-data timer and is passed to the base OnWeightUpdated only when the weight or the channel has
 * changed. If no valid frame arrives within the timeout after the port opens or after the last
 * frame, the timer asks the provider to reconnect after one second.
 */
using System;
using System.Threading;
using GenLib.Periphery.DataSource;
using GenLib.Utils;

namespace GenLib.Periphery.Scale {
    public class ScaleElphinstone : ScaleDevice {

        static string LogSource = "ScaleElphinstone";
        private Timer m_noDataTimer;
        /// <summary>
        /// Kept in milliseconds; NoDataTimeout exposes it in seconds.
        /// </summary>
        private int m_noDataTimeout = 10 * 1000; //10sec
        public bool NoDataTimeoutEnabled = true;
        private static int PayloadSize = 11;
        WeightData m_currentWeight = default(WeightData);
        int m_channel;

        public ScaleElphinstone(DataProvider dataProvider)
            : this(dataProvider, true) {
        }

        public ScaleElphinstone(DataProvider dataProvider, bool noDataTimeoutEnabled)
            : base(dataProvider, "Elphinstone") {
            IsUnderbodyScale = true;
            // Created without a due time; each Change call arms it once for m_noDataTimeout, with
            // no period.
            m_noDataTimer = new Timer(NoDataTimerCallback);

            LineSeparator = "\u0002\u0003\n\r";

            NoDataTimeoutEnabled = noDataTimeoutEnabled;
        }

        protected override void OnPortOpened() {
            base.OnPortOpened();
            m_noDataTimer.Change(m_noDataTimeout, Timeout.Infinite);
        }

        public int NoDataTimeout {
            get { return m_noDataTimeout / 1000; }
            set {
                // Accepts 2 to 120 seconds inclusive; a value of 30 is stored as 30000 ms.
                if (value < 2 || value > 120) {
                    throw new ArgumentOutOfRangeException("NoDataTimeout should be between 0 and 120 seconds.");
                }
                m_noDataTimeout = value * 1000;
            }
        }

        /// <summary>
        /// Runs on a thread pool thread. When disabled, it returns without re-arming, so the timer
        /// stays idle until the next valid frame or port open.
        /// </summary>
        void NoDataTimerCallback(object state) {
            if (!NoDataTimeoutEnabled) {
                return;
            }
            Log.Add(string.Format("NO DATA in the last {0} seconds.", m_noDataTimeout / 1000), LogSource);
            ReconnectAfterInterval(1000);
        }

        protected override bool ParseTextPayload(string payload, out string failReason) {
            failReason = string.Empty;

            if (payload.Length != PayloadSize) {
                failReason = $"Invalid length:\"{payload}\"";
                return false;
            }

            // Example: "  1234.50" followed by "07" gives 1234.5 kg on channel 7.
            string weightText = payload.Substring(0, 9);
            float weight;

            if (!float.TryParse(weightText, out weight)) {
                failReason = $"Failed to parse weight \"{weightText}\".";
                return false;
            }

            string channelText = payload.Substring(9, 2);
            int channel;

            if (!int.TryParse(channelText, out channel)) {
                failReason = $"Failed to parse channel \"{channelText}\".";
                return false;
            }

            // The timer is restarted only after a fully valid parse, so malformed frames do not
            // count as data.
            m_noDataTimer.Change(m_noDataTimeout, Timeout.Infinite);
            OnDataUpdated(weight, channel);
            return true;
        }

        void OnDataUpdated(float weightInKg, int channel) {
            // Suppresses repeats before they reach the base class; the weight amount is updated in
            // place in the field.
            if (weightInKg != m_currentWeight.Amount || channel != m_channel) {
                m_currentWeight.Amount = weightInKg;
                m_channel = channel;
                DataUpdatedEventArgs args = new DataUpdatedEventArgs(weightInKg, channel);
                base.OnWeightUpdated(args);
            }
        }

        public WeightData CurrentWeight {
            get { return m_currentWeight; }
        }

        public int Channel {
            get { return m_channel; }
        }

        protected override void Dispose(bool explicitly) {
            if (explicitly && m_noDataTimer != null) {
                m_noDataTimer.Dispose();
            }

            base.Dispose(explicitly);
        }

        public class DataUpdatedEventArgs : WeightUpdatedEventArgs {
            public readonly int Channel;

            public DataUpdatedEventArgs(float weight, int channel)
                : base(weight) {
                Channel = channel;
                // Marks these readings as accumulated weight.
                IsAccumulatedWeight = true;
            }
        }
    }
}
