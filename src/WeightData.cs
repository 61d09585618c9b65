/*
 * Weight value type: an amount in one of four units with a gross or net tag, converted through
 * kilograms, subtracted, written as invariant text and parsed back from text. Event arguments
 * carry it along with motion and accumulation flags. A unit's enum value indexes both KgPerUnit
 * and UnitSymbols, so their order must follow UnitOfMessure.
 */
using System;
using System.Globalization;

namespace GenLib.Periphery.Scale {

    public enum UnitOfMessure {
        Kg,
        Lb,
        Ton,
        Tonne
    }

    public enum WeightType {
        Gross,
        Net
    }

    public enum ScaleType {
    }

    public struct WeightData {
        /// <summary>
        /// In enum order: kg, the international pound, the 2000 lb short ton and the metric tonne.
        /// </summary>
        private static readonly float[] KgPerUnit = { 1f, 0.45359237f, 907.18474f, 1000f };
        private static readonly string[] UnitSymbols = { "kg", "lb", "ton", "t" };

        public static readonly WeightData Zero = new WeightData(0f);

        public float Amount { get; set; }
        public UnitOfMessure Unit { get; set; }
        public WeightType WeightType { get; set; }

        public WeightData(float kg) : this(kg, UnitOfMessure.Kg) { }

        public WeightData(float amount, UnitOfMessure unit) : this() {
            Amount = amount;
            Unit = unit;
        }

        public float AmountInKg {
            get { return Amount * KgPerUnit[(int)Unit]; }
        }

        public WeightData ConvertTo(UnitOfMessure unit) {
            // Example: 1000 kg to Lb is 1000 / 0.45359237 ≈ 2204.623. The weight type is carried
            // over.
            return new WeightData(AmountInKg / KgPerUnit[(int)unit], unit) { WeightType = WeightType };
        }

        public static WeightData operator -(WeightData a, WeightData b) {
            // The result keeps the left operand's unit and gets the default WeightType, which is
            // Gross.
            return new WeightData(a.Amount - b.ConvertTo(a.Unit).Amount, a.Unit);
        }

        public static string GetStandardWeightText(WeightData weight, bool withUnit) {
            // Up to three decimals, with trailing zeros dropped and always a dot as the separator:
            // 12.50 gives "12.5".
            var text = weight.Amount.ToString("0.###", CultureInfo.InvariantCulture);
            return withUnit ? text + " " + UnitSymbols[(int)weight.Unit] : text;
        }

        /// <summary> Reads an amount followed by an optional unit symbol (kg when none), such as "1234kg" or "1.2 t". </summary>
        public static bool TryParse(string text, out WeightData weight) {
            weight = Zero;
            int unitStart = 0;

            // Example "1.2 t": the scan stops at 't' (index 4), leaving the amount "1.2 " and the
            // unit "t", which parse to 1.2 Tonne.
            while (unitStart < text.Length && !char.IsLetter(text[unitStart])) {
                unitStart++;
            }

            string unitText = text.Substring(unitStart).Trim();
            // No unit text means kg. An unknown symbol gives -1 and fails. Matching ignores case,
            // so "LB" is read as lb.
            int unit = unitText.Length == 0 ? 0 : Array.FindIndex(UnitSymbols, s => string.Equals(s, unitText, StringComparison.OrdinalIgnoreCase));
            float amount;

            if (unit < 0 || !float.TryParse(text.Substring(0, unitStart), NumberStyles.Float, CultureInfo.InvariantCulture, out amount)) {
                return false;
            }

            weight = new WeightData(amount, (UnitOfMessure)unit);
            return true;
        }

        public override string ToString() {
            return GetStandardWeightText(this, true);
        }
    }

    public class WeightUpdatedEventArgs : EventArgs {
        public WeightData Weight;

        public WeightUpdatedEventArgs(WeightData weight) {
            Weight = weight;
        }

        public WeightUpdatedEventArgs(float kg) : this(new WeightData(kg)) { }

        public WeightUpdatedEventArgs(float amount, UnitOfMessure unit) : this(new WeightData(amount, unit)) { }

        public bool IsMotion { get; set; }

        public bool IsAccumulatedWeight { get; set; }
    }
}
