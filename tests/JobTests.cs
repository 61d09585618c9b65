/*
 * xUnit tests that run each scale class over a DataProvider opened on a StandInScale port. Frames
 * go in through line.Send, and the tests check the events, properties and statuses the scale
 * reports. The Record helpers subscribe before Connect and collect into concurrent queues, since
 * handlers can run on the port's reader thread or a timer thread while the test thread reads the
 * queues through Until. Assertions on exact strings and sequences fix the parse rules and the
 * status order each scale class must keep.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using GenLib.Periphery;
using GenLib.Periphery.DataSource;
using GenLib.Periphery.Scale;
using GenLib.Utils;
using Xunit;
using static GenLib.Tests.StandInScale;

namespace GenLib.Tests {

    /// <summary> Each job of the library as an application runs it: a DataProvider on the stand-in line, a scale, its events. </summary>
    public class JobTests {
        static ConcurrentQueue<PeripheryDeviceStatus> RecordStatus(ScaleDevice scale) {
            var statuses = new ConcurrentQueue<PeripheryDeviceStatus>();
            scale.StatusChanged += (s, e) => statuses.Enqueue(e.NewStatus);
            return statuses;
        }

        static ConcurrentQueue<WeightUpdatedEventArgs> RecordWeights(ScaleDevice scale) {
            var weights = new ConcurrentQueue<WeightUpdatedEventArgs>();
            // Records WeightUpdatedHiRes. Tests that check WeightUpdated subscribe to it
            // separately.
            scale.WeightUpdatedHiRes += (s, e) => weights.Enqueue(e);
            return weights;
        }

        static ConcurrentQueue<string> RecordFailures(ScaleDevice scale) {
            var failures = new ConcurrentQueue<string>();
            scale.PayloadParseCompleted += (s, e) => {
                if (!e.Succeed) {
                    failures.Enqueue(e.FailReason);
                }
            };
            return failures;
        }

        /// <summary>
        /// The statuses of an initial Connect followed by one disconnect and reconnect.
        /// </summary>
        static readonly PeripheryDeviceStatus[] Reconnected = {
            PeripheryDeviceStatus.Connected, PeripheryDeviceStatus.Disconnecting,
            PeripheryDeviceStatus.Disconnected, PeripheryDeviceStatus.Connected
        };

        [Fact]
        public void Connect_and_follow_the_status() {
            using (var line = new StandInScale("iconix")) {
                var scale = new ScaleIconixLC44(new DataProvider(line.Port, 9600));
                var statuses = RecordStatus(scale);
                var log = new ConcurrentQueue<string>();
                scale.InternalLog += (s, e) => log.Enqueue(e.Message);
                var window = new WindowThread();
                scale.PayloadParseCompleted += window.Show;

                scale.Connect();
                scale.Disconnect();
                scale.Connect();
                line.Send("HELLO");
                window.Post(() => {
                    Until(() => window.Waiting > 0);
                    scale.Disconnect();
                });

                // Six statuses: the reconnect sequence, plus Disconnecting and Disconnected from
                // the final Disconnect, which runs on the window's thread once its Waiting count
                // is above zero.
                Assert.True(Until(() => statuses.Count == 6, 10));
                Assert.Equal(Reconnected.Concat(Reconnected.Skip(1).Take(2)), statuses);
                // The scale's InternalLog is expected to contain this line for the Disconnected
                // status.
                Assert.Contains("Status changed to: Disconnected", log);
            }

            // A port that cannot be opened: DataProvider.Connect catches the failure and raises
            // ErrorOccurred, and the scale is expected to end in ErrorOccured.
            var missing = new ScaleIconixLC44(new DataProvider("/dev/no-such-port", 9600));
            ErrorEventArgs error = null;
            missing.ErrorOccurred += (s, e) => error = e;
            missing.Connect();
            Assert.True(Until(() => error != null));
            Assert.Equal(PeripheryDeviceStatus.ErrorOccured, missing.Status);
        }

        [Fact]
        public void Elphinstone_reports_underbody_readings() {
            using (var line = new StandInScale("elphinstone"))
            using (var scale = new ScaleElphinstone(new DataProvider(line.Port, 9600))) {
                var weights = RecordWeights(scale);
                var failures = RecordFailures(scale);
                var sampled = new ConcurrentQueue<WeightUpdatedEventArgs>();
                scale.WeightUpdated += (s, e) => sampled.Enqueue(e);
                scale.Connect();

                // Per the assertions, a frame is 11 characters: the first 9 hold the weight ("
                // 12345.6") and the last 2 the channel ("01", channel 1). A 4-character frame
                // fails on length, and a bad digit fails on the weight text.
                line.Send("  12345.601");
                line.Send("12.5");
                line.Send("  12a45.601");

                // sampled counts WeightUpdated, expected once for the one good reading, while
                // weights holds the HiRes events.
                Assert.True(Until(() => failures.Count == 2 && sampled.Count == 1));
                var reading = (ScaleElphinstone.DataUpdatedEventArgs)weights.Single();
                Assert.Equal(12345.6f, reading.Weight.AmountInKg);
                Assert.Equal(1, reading.Channel);
                Assert.Equal(1, scale.Channel);
                Assert.Equal(12345.6f, scale.LatestWeight.Weight.AmountInKg);
                Assert.Equal(new[] { "Invalid length:\"12.5\"", "Failed to parse weight \"  12a45.6\"." }, failures);
            }
        }

        [Fact]
        public void Elphinstone_reconnects_when_no_data_arrives() {
            using (var line = new StandInScale("elphinstone"))
            using (var quietLine = new StandInScale("elphinstone"))
            using (var scale = new ScaleElphinstone(new DataProvider(line.Port, 9600)))
            using (var patient = new ScaleElphinstone(new DataProvider(quietLine.Port, 9600), false)) {
                // A NoDataTimeout of 1 is rejected with ArgumentOutOfRangeException; 2 is
                // accepted.
                Assert.Throws<ArgumentOutOfRangeException>(() => scale.NoDataTimeout = 1);
                scale.NoDataTimeout = 2;
                patient.NoDataTimeout = 2;
                var statuses = RecordStatus(scale);
                var patientStatuses = RecordStatus(patient);
                var clock = Stopwatch.StartNew();
                var times = new ConcurrentQueue<double>();
                scale.StatusChanged += (s, e) => times.Enqueue(clock.Elapsed.TotalSeconds);
                scale.Connect();
                patient.Connect();

                // Nothing is sent, so the scale is expected to disconnect and reconnect by itself.
                Assert.True(Until(() => statuses.Count >= 4));
                Assert.Equal(Reconnected, statuses.Take(4).ToArray());
                var t = times.ToArray();
                // In seconds: about 2 from Connected to Disconnecting, matching the no-data
                // timeout, and about 1 from Disconnected back to Connected.
                Assert.InRange(t[1] - t[0], 1.9, 2.8);
                Assert.InRange(t[3] - t[2], 0.9, 1.8);
                // The scale built with false as its second constructor argument sees the same
                // silence yet stays Connected.
                Assert.Equal(new[] { PeripheryDeviceStatus.Connected }, patientStatuses.ToArray());
            }
        }

        [Fact]
        public void Iconix_reports_signed_weights_in_their_units() {
            using (var line = new StandInScale("iconix"))
            using (var scale = new ScaleIconixLC44(new DataProvider(line.Port, 9600))) {
                var weights = RecordWeights(scale);
                var failures = RecordFailures(scale);
                var overloads = 0;
                scale.OverLoaded += (s, e) => overloads++;
                scale.Connect();

                // A stable gross frame in kg, an unstable net frame in LB, an overload frame and
                // an unknown one. Only the first two produce weights.
                foreach (var frame in new[] { "ST,GS,+0001234kg", "US,NT,-00012.5LB", "OL", "HELLO" }) {
                    line.Send(frame);
                }

                Assert.True(Until(() => failures.Count == 1));
                var readings = weights.Cast<ScaleIconixLC44.IconixWeightEventArgs>().ToArray();
                Assert.Equal(new[] { true, false }, readings.Select(r => r.Stable));
                // Gross and net readings are kept apart, LatestWeight follows the newest one, and
                // the unit symbol is written in lower case.
                Assert.Equal("1234 kg", scale.LatestGrossWeight.Weight.ToString());
                Assert.Equal("-12.5 lb", scale.LatestNetWeight.Weight.ToString());
                Assert.Equal(WeightType.Net, scale.LatestWeight.Weight.WeightType);
                Assert.Equal(1, overloads);
                Assert.Equal("Unknown format:HELLO", failures.Single());

                // A later gross frame replaces LatestGrossWeight, with its negative sign and unit
                // kept.
                line.Send("ST,GS,-00012.5LB");
                Assert.True(Until(() => weights.Count == 3));
                Assert.Equal("-12.5 lb", scale.LatestGrossWeight.Weight.ToString());
            }
        }

        [Fact]
        public void LoadRite_reports_added_and_subtracted_records() {
            using (var line = new StandInScale("loadrite"))
            using (var scale = new ScaleLoadRiteLR920(new DataProvider(line.Port, 9600))) {
                var weights = RecordWeights(scale);
                var failures = RecordFailures(scale);
                var added = new ConcurrentQueue<WeightUpdatedEventArgs>();
                var subtracted = new ConcurrentQueue<WeightUpdatedEventArgs>();
                scale.WeightAdded += (s, e) => added.Enqueue(e);
                scale.WeightSubtracted += (s, e) => subtracted.Enqueue(e);
                scale.Connect();

                // AD adds and SB subtracts. The four-digit field is the sequence number and the
                // rest is the weight, so "1.2 t" is 1200 kg.
                line.Send("AD 0012 1234kg");
                line.Send("SB 0013 1.2 t");
                line.Send("XX 0014 5kg");

                Assert.True(Until(() => failures.Count == 1));
                var add = (ScaleLoadRiteLR920.LoadRiteWeightEventArgs)added.Single();
                var sub = (ScaleLoadRiteLR920.LoadRiteWeightEventArgs)subtracted.Single();
                // The sequence number and the kilograms are compared together as one float array.
                Assert.Equal(new[] { 12, 1234f }, new[] { add.SequenceNumber, add.Weight.AmountInKg });
                Assert.Equal(new[] { 13, 1200f }, new[] { sub.SequenceNumber, sub.Weight.AmountInKg });
                // Each record also raises WeightUpdatedHiRes. The XX frame raises neither event
                // and counts as a parse failure.
                Assert.Equal(2, weights.Count);
                Assert.Equal("Unknown format: XX 0014 5kg", failures.Single());
            }
        }

        [Fact]
        public void Underbody_scale_captures_a_load_by_difference() {
            using (var line = new StandInScale("elphinstone"))
            using (var scale = new ScaleElphinstone(new DataProvider(line.Port, 9600))) {
                var weights = RecordWeights(scale);
                var added = new ConcurrentQueue<WeightUpdatedEventArgs>();
                scale.WeightAdded += (s, e) => added.Enqueue(e);
                scale.Connect();

                // ResetPreviousWeight comes first. The assertions then expect PreviousWeight to be
                // the earlier reading and WeightDifference to be the latest minus it: 1500 − 1000
                // = 500.
                scale.ResetPreviousWeight();
                line.Send("   1000.001");
                line.Send("   1500.001");
                Assert.True(Until(() => weights.Count == 2));

                Assert.Equal(1000f, scale.PreviousWeight.AmountInKg);
                Assert.Equal(500f, scale.WeightDifference.AmountInKg);
                // AddWeightDifference returns the 500 kg, raises WeightAdded with it and moves
                // PreviousWeight up to 1500.
                Assert.Equal(500f, scale.AddWeightDifference().AmountInKg);
                Assert.Equal(500f, added.Single().Weight.AmountInKg);
                Assert.Equal(1500f, scale.PreviousWeight.AmountInKg);
            }
        }

        [Fact]
        public void Weight_alert_follows_the_threshold() {
            using (var line = new StandInScale("iconix"))
            using (var scale = new ScaleIconixLC44(new DataProvider(line.Port, 9600))) {
                int activated = 0, deactivated = 0;
                scale.WeightAlertActivated += (s, e) => activated++;
                scale.WeightAlertDeactivated += (s, e) => deactivated++;
                // With a 1000 kg threshold, 1500 kg activates the alert and 500 kg deactivates it,
                // each once.
                scale.WeightAlertThresholdInKg = 1000;
                scale.Connect();

                line.Send("ST,GS,+0001500kg");
                Assert.True(Until(() => activated == 1));
                Assert.True(scale.WeightIsOverThreshold);

                line.Send("ST,GS,+0000500kg");
                Assert.True(Until(() => deactivated == 1));
                Assert.False(scale.WeightIsOverThreshold);
            }
        }

        [Fact]
        public void Send_reaches_the_scale() {
            using (var line = new StandInScale("iconix"))
            using (var scale = new ScaleIconixLC44(new DataProvider(line.Port, 9600))) {
                // Before Connect, Send returns an error instead of throwing.
                Assert.NotNull(scale.Send("early"));
                scale.Connect();

                Assert.Null(scale.Send("hello"));
                Assert.Null(scale.Send(""));
                Assert.Null(scale.Send(new byte[] { 0x41, 0x42 }));

                // Nothing is appended: the line receives "hello", nothing for the empty string,
                // then the bytes 0x41 0x42, which read as "AB".
                Assert.True(Until(() => line.Received == "helloAB"));
            }
        }

        [Fact]
        public void Weights_are_written_in_the_display_unit() {
            // Config.Vars is static and shared, so the unit is restored to Kg in finally even when
            // an assertion fails.
            Config.Vars.DisplayWeightUnit = UnitOfMessure.Lb;

            try {
                // 1000 / 0.45359237 ≈ 2204.623 lb, and 2 tonnes are 2000 kg, which is ≈ 4409.245
                // lb.
                Assert.Equal("2204.623 lb", ScaleDevice.GetWeightInDisplayUom(1000f));
                Assert.Equal("4409.245 lb", ScaleDevice.GetWeightInDisplayUom(new WeightData(2, UnitOfMessure.Tonne)));
            }
            finally {
                Config.Vars.DisplayWeightUnit = UnitOfMessure.Kg;
            }
        }

        [Fact]
        public void History_holds_the_readings_of_its_length() {
            using (var line = new StandInScale("iconix"))
            using (var scale = new ScaleIconixLC44(new DataProvider(line.Port, 9600))) {
                var weights = RecordWeights(scale);
                scale.RecordHistoryData = true;
                // With a history length of 1 and three readings sent back to back, the newest must
                // come last and the first, 100, must be gone.
                scale.HistoryLengthInSeconds = 1;
                scale.Connect();

                foreach (var kg in new[] { "100", "200", "300" }) {
                    line.Send("ST,GS,+0000" + kg + "kg");
                }

                Assert.True(Until(() => weights.Count == 3));
                var history = scale.HistoryData.Select(h => h.Weight.Amount).ToList();
                Assert.Equal(300f, history.Last());
                Assert.DoesNotContain(100f, history);
            }
        }

        /// <summary>
        /// Minimal ScaleDevice for raw mode. It records each payload it is offered and marks all of
        /// it parsed only once "CD" is present, so "AB\r\n" stays buffered and comes back together
        /// with "CD\r\n".
        /// </summary>
        class RawScale : ScaleDevice {
            public readonly ConcurrentQueue<string> Payloads = new ConcurrentQueue<string>();

            public RawScale(DataProvider dataProvider) : base(dataProvider, "Raw") { }

            protected override bool ParseBinaryPayload(BinaryDataReadyEventArgs args, out string failReason) {
                var payload = Encoding.ASCII.GetString(args.Data);
                Payloads.Enqueue(payload);
                args.LengthParsed = payload.Contains("CD") ? args.Data.Length : 0;
                failReason = null;
                return true;
            }
        }

        [Fact]
        public void Lines_are_cut_as_set_and_raw_data_is_kept_until_parsed() {
            using (var line = new StandInScale("iconix"))
            using (var rawLine = new StandInScale("iconix"))
            using (var scale = new ScaleIconixLC44(new DataProvider(line.Port, 9600)))
            using (var raw = new RawScale(new DataProvider(rawLine.Port, 9600))) {
                var failures = RecordFailures(scale);
                var parsed = 0;
                raw.PayloadParseCompleted += (s, e) => parsed++;
                // Whole-string cutting with the separator kept: the frame reaches the parser
                // ending in "\r\n" and is rejected as unknown, as asserted.
                scale.LineSeparationMode = DataProvider.ModeOfLineSeparation.WholeString;
                scale.StripLineSeparator = false;
                // A null separator puts this DataProvider in raw binary mode.
                raw.LineSeparator = null;
                scale.Connect();
                raw.Connect();

                line.Send("ST,GS,+0001234kg");
                rawLine.Send("AB");
                rawLine.Send("CD");

                Assert.True(Until(() => failures.Count == 1 && raw.Payloads.LastOrDefault() == "AB\r\nCD\r\n"));
                Assert.Equal("Unknown format:ST,GS,+0001234kg\r\n", failures.Single());
                // Every payload offered raises PayloadParseCompleted, including the one left
                // unparsed.
                Assert.Equal(raw.Payloads.Count, parsed);
            }
        }

        [Fact]
        public void Verbose_log_reconnect_and_dispose() {
            using (var line = new StandInScale("iconix")) {
                var log = new StringWriter();
                var listener = new TextWriterTraceListener(log);
                // Logger output is captured through this listener so the hex dump can be checked.
                // The listener is removed before the assertions.
                Trace.Listeners.Add(listener);
                var scale = new ScaleIconixLC44(new DataProvider(line.Port, 9600)) { VerboseLog = true };
                var statuses = RecordStatus(scale);
                var weights = RecordWeights(scale);
                var sampled = 0;
                scale.WeightUpdated += (s, e) => sampled++;

                scale.Connect();
                // The reconnect is triggered on the DataProvider directly, after 300 ms, and the
                // scale reports the same four statuses.
                scale.DataProvider.ReconnectAfterInterval(300);
                Assert.True(Until(() => statuses.Count == 4));
                Assert.Equal(Reconnected, statuses.ToArray());

                line.Send("ST,GS,+0001234kg");
                Assert.True(Until(() => weights.Count == 1));
                scale.Dispose();
                Thread.Sleep(1500);
                Trace.Listeners.Remove(listener);

                // WeightUpdated is expected never to fire, even though a HiRes reading arrived
                // before Dispose, and Send is expected to fail after Dispose.
                Assert.Equal(0, sampled);
                Assert.NotNull(scale.Send("late"));
                // The verbose dump of the frame sent above: its first eight bytes as
                // HexTextFormatter writes them.
                Assert.Contains("53 54 2C 47 53 2C 2B 30", log.ToString());
            }
        }
    }
}
