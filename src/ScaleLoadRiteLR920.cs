/*
 * Decodes add and subtract record frames from a loader scale. A frame must be longer than five
 * characters and start with "AD" or "SB". The rest of the frame yields a sequence number and a
 * weight, which raise WeightAdded or WeightSubtracted and then go through OnWeightUpdated.
 */
using System;
using GenLib.Periphery.DataSource;
using GenLib.Utils;

namespace GenLib.Periphery.Scale {
    public class ScaleLoadRiteLR920 : ScaleDevice {
        static string LogSource = "ScaleLoadRiteLR920";

        public ScaleLoadRiteLR920(DataProvider dataProvider)
            : base(dataProvider, "LoadRite LR920") {

        }

        protected override bool ParseTextPayload(string payload, out string failReason) {
            failReason = null;

            if (payload.Length <= 5) {
                return false;
            }

            string operation = null; 

            if (payload.StartsWith(OperationAdd)) {
                operation = OperationAdd;
            }
            else if (payload.StartsWith(OperationSub)) {
                operation = OperationSub;
            }
            else {
                failReason = $"Unknown format: {payload}"; 
                return false;
            }

            WeightData weight;
            int sequenceNumber;

            // Example: "AD 12 1500 kg" leaves " 12 1500 kg", which gives sequence 12 and the
            // weight text "1500 kg".
            if (ParseWeight(payload.Substring(2), out sequenceNumber, out weight)) {
                Log.Add(string.Format("Operation:{0}, Sequence:{1}, Weight:{2}", operation, sequenceNumber, weight), LogSource);
                LoadRiteWeightEventArgs args = new LoadRiteWeightEventArgs(operation, sequenceNumber, weight);

                if (args.Operation == OperationAdd) {
                    base.OnWeightAdded(args);
                }
                else if (args.Operation == OperationSub) {
                    base.OnWeightSubtracted(args);
                }

                // The record also passes through the usual update path, where it is dropped if it
                // equals the latest reading in amount, type and motion.
                base.OnWeightUpdated(args);
            }
            return true;
        }

        /// <summary>
        /// Splits on spaces with empty entries removed. The first token is the sequence, and one or
        /// two following tokens form the weight text, so any tokens after the third are ignored.
        /// Fails when only the sequence is present.
        /// </summary>
        private bool ParseWeight(string data, out int sequence, out WeightData weight) {
            sequence = 0;
            weight = WeightData.Zero;

            string[] parts = data.Split(SpaceDelimiter, StringSplitOptions.RemoveEmptyEntries);

            string timeWeight = "";

            if (parts.Length > 2) {
                timeWeight = parts[1] + " " + parts[2];
            }
            else if (parts.Length > 1) {
                timeWeight = parts[1];
            }
            else {
                return false;
            }

            return (int.TryParse(parts[0], out sequence) &&
                WeightData.TryParse(timeWeight, out weight));
        }

        static readonly string OperationAdd = "AD";
        static readonly string OperationSub = "SB";

        public class LoadRiteWeightEventArgs : WeightUpdatedEventArgs {
            public readonly string Operation;
            public readonly int SequenceNumber;

            public LoadRiteWeightEventArgs(string operation, int sequence, WeightData weight)
                : base(weight) {
                Operation = operation;
                SequenceNumber = sequence;
            }
        }
    }
}
