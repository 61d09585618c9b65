/*
 * Decodes comma-separated text frames into weight readings with a stability flag and a net or
 * gross type. A two-character "OL" frame raises OverLoaded. A 16-character frame is split into a
 * status, a weight type, and a signed value with a two-character unit, which are normalised and
 * passed to OnWeightUpdated. Any other frame fails with an unknown-format reason.
 */
using System;
using GenLib.Periphery.DataSource;
using GenLib.Utils;

namespace GenLib.Periphery.Scale {
    public class ScaleIconixLC44 : ScaleDevice {

        static string LogSource = "ScaleIconixLC44";

        public ScaleIconixLC44(DataProvider dataProvider)
            : base(dataProvider, "Iconix LC44") {

        }
        protected override bool ParseTextPayload(string payload, out string failReason) {
            failReason= null;
            Log.Add(string.Format("Parsing:\"{0}\"", payload), LogSource);

            // An overload frame raises the event on the calling thread, unlike the base events,
            // and still returns true.
            if (payload.Length == 2 && payload.StartsWith("OL")) {
                // OverLoaded
                OverLoaded?.Invoke(this, EventArgs.Empty);
            }
            else if (payload.Length == 16) {
                // The limit of three keeps any commas in the value field together. Example:
                // "ST,GS,+01234.5kg" splits into "ST", "GS" and "+01234.5kg".
                var parts = payload.Split(new char[] { ',' }, 3);

                if (parts.Length != 3) {
                    return false;
                }

                // Only "ST" counts as stable and only "NT" as net; any other codes mean unstable
                // and gross.
                bool stable = parts[0] =="ST";
                bool isNetWeight = parts[1] == "NT";
                var rawPayload = parts[2];

                if (rawPayload.Length < 3) {
                    return false;
                }

                string rawSign = rawPayload.Substring(0, 1);
                // Drops the sign and the last two unit characters, then strips leading spaces and
                // zeros: "01234.5" becomes "1234.5", an all-zero value becomes "0", and ".5"
                // becomes "0.5".
                string rawValue = rawPayload.Substring(1, rawPayload.Length - 3);
                rawValue = rawValue.TrimStart(new char[] { ' ', '0' });

                if (string.IsNullOrEmpty(rawValue)) {
                    rawValue = "0";
                }

                if (rawValue.StartsWith(".")) {
                    rawValue = "0" + rawValue;
                }

                string rawUnit = rawPayload.Substring(rawPayload.Length - 2, 2);

                if (rawSign == "-") {
                    rawValue = "-" + rawValue;
                }

                UnitOfMessure unit;

                // Units are matched after trimming, so " t" means tons and " T" means tonnes;
                // unrecognised codes such as "kg" default to kilograms.
                switch (rawUnit.Trim()) {
                    case "LB":
                        unit = UnitOfMessure.Lb;
                        break;
                    case "t":
                        unit = UnitOfMessure.Ton;
                        break;
                    case "T":
                        unit = UnitOfMessure.Tonne;
                        break;
                    default:
                        unit = UnitOfMessure.Kg;
                        break;
                }

                float value;

                if (!float.TryParse(rawValue, out value)) {
                    failReason = $"Failed to parse weight \"{rawValue}\".";
                    Log.Add(failReason, LogSource);
                    return false;
                }

                IconixWeightEventArgs args = new IconixWeightEventArgs(value, unit, stable, isNetWeight);
                base.OnWeightUpdated(args);
            }
            else {
                failReason = $"Unknown format:{payload}";
                Log.Add(failReason, LogSource);
                return false;
            }
            return true;
        }

        public event EventHandler OverLoaded;

        public class IconixWeightEventArgs : WeightUpdatedEventArgs {
            public readonly bool Stable;
            public IconixWeightEventArgs(float weight, UnitOfMessure unit, bool stable, bool isNetWeight)
                : base(weight, unit) {
                Weight.WeightType = isNetWeight ? WeightType.Net : WeightType.Gross;
                Stable = stable;
            }
        }
    }
}
