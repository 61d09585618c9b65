/*
 * Checks the weight and driver rules the jobs depend on: unit conversion, arithmetic, text parsing
 * and formatting of weights, how the Iconix and LoadRite drivers read text frames, how the
 * underbody scale keeps a previous weight, and the range of the Elphinstone timeout. Nested
 * subclasses of the drivers let the tests call the protected parse and weight-update methods
 * directly.
 */
using System;
using GenLib.Periphery.DataSource;
using GenLib.Periphery.Scale;
using Xunit;

namespace GenLib.Tests {

    /// <summary> The rules the jobs rest on: weights, their units and text, and the drivers' parsing branches. </summary>
    public class RuleTests {
        /// <summary>
        /// Records the last high-resolution weight event so a test can see what a parsed frame
        /// produced, or that nothing was produced.
        /// </summary>
        class IconixParser : ScaleIconixLC44 {
            public WeightUpdatedEventArgs Reading;

            public IconixParser() : base(new DataProvider("unused", 9600)) {
                WeightUpdatedHiRes += (s, e) => Reading = e;
            }

            public bool Parse(string payload, out string failReason) {
                return ParseTextPayload(payload, out failReason);
            }
        }

        class LoadRiteParser : ScaleLoadRiteLR920 {
            public LoadRiteParser() : base(new DataProvider("unused", 9600)) { }

            public bool Parse(string payload, out string failReason) {
                return ParseTextPayload(payload, out failReason);
            }
        }

        class MovingScale : ScaleElphinstone {
            public MovingScale() : base(new DataProvider("unused", 9600)) { }

            public void Reading(float kg, bool motion) {
                OnWeightUpdated(new WeightUpdatedEventArgs(kg) { IsMotion = motion });
            }
        }

        [Fact]
        public void Underbody_scale_recaptures_a_reading_that_comes_to_rest() {
            var scale = new MovingScale();
            // Clears any kept weight first, so the assertion sees only the two readings below.
            scale.ResetPreviousWeight();
            // The same 1000 kg is sent first in motion and then at rest, and the test expects the
            // resting reading to be kept as the previous weight.
            scale.Reading(1000, true);
            scale.Reading(1000, false);
            Assert.Equal(1000f, scale.PreviousWeight.AmountInKg);
        }

        [Fact]
        public void WeightData_converts_between_units() {
            // One ton is expected to convert to 2000 lb, compared to two decimal places because
            // float conversion may not be exact.
            Assert.Equal(2000f, new WeightData(1, UnitOfMessure.Ton).ConvertTo(UnitOfMessure.Lb).Amount, 2);
            Assert.Equal(1000f, new WeightData(1, UnitOfMessure.Tonne).AmountInKg);
            // One tonne minus 500 kg is expected to print as "0.5 t", so the difference keeps the
            // left operand's unit.
            Assert.Equal("0.5 t", (new WeightData(1, UnitOfMessure.Tonne) - new WeightData(500)).ToString());
            Assert.Equal("0 kg", default(WeightData).ToString());
            // With false, the expected text is the bare amount with no unit.
            Assert.Equal("1.25", WeightData.GetStandardWeightText(new WeightData(1.25f), false));
        }

        /// <summary>
        /// Units match without regard to case and with or without a space, "t" means tonne and
        /// "ton" means ton, and a bare number with surrounding spaces is taken as kilograms.
        /// </summary>
        [Theory]
        [InlineData("1234kg", 1234f, UnitOfMessure.Kg)]
        [InlineData("1.2 t", 1.2f, UnitOfMessure.Tonne)]
        [InlineData("-5 LB", -5f, UnitOfMessure.Lb)]
        [InlineData("2 ton", 2f, UnitOfMessure.Ton)]
        [InlineData(" 12 ", 12f, UnitOfMessure.Kg)]
        public void WeightData_parses_an_amount_and_its_unit(string text, float amount, UnitOfMessure unit) {
            WeightData weight;
            Assert.True(WeightData.TryParse(text, out weight));
            Assert.Equal(amount, weight.Amount);
            Assert.Equal(unit, weight.Unit);
        }

        /// <summary>
        /// An empty string, a unit with no number, an unknown unit and a number with two decimal
        /// points are all refused.
        /// </summary>
        [Theory]
        [InlineData("")]
        [InlineData("kg")]
        [InlineData("12 stone")]
        [InlineData("1.2.3 kg")]
        public void WeightData_refuses_text_that_is_no_weight(string text) {
            WeightData weight;
            Assert.False(WeightData.TryParse(text, out weight));
        }

        /// <summary>
        /// In these frames a lowercase "t" is read as ton and an uppercase "T" as tonne, "GS" as
        /// gross and "NT" as net, and leading zeros and signs are allowed.
        /// </summary>
        [Theory]
        [InlineData("ST,GS,+0001.25 t", 1.25f, UnitOfMessure.Ton, WeightType.Gross)]
        [InlineData("US,NT,-00000.5 T", -0.5f, UnitOfMessure.Tonne, WeightType.Net)]
        public void Iconix_reads_tons_tonnes_and_fractions(string payload, float amount, UnitOfMessure unit, WeightType type) {
            var scale = new IconixParser();
            string failReason;
            Assert.True(scale.Parse(payload, out failReason));
            Assert.Equal(amount, scale.Reading.Weight.Amount);
            Assert.Equal(unit, scale.Reading.Weight.Unit);
            Assert.Equal(type, scale.Reading.Weight.WeightType);
        }

        [Fact]
        public void Iconix_fails_frames_it_cannot_read() {
            var scale = new IconixParser();
            string failReason;
            Assert.False(scale.Parse("ST,GS,+00ab234kg", out failReason));
            // The expected reason quotes "ab234": the amount without its sign, its leading zeros
            // or its unit.
            Assert.Equal("Failed to parse weight \"ab234\".", failReason);
            // Semicolons in place of commas also fail.
            Assert.False(scale.Parse("ST;GS;+0001234kg", out failReason));
            // Neither failed frame raised a weight event.
            Assert.Null(scale.Reading);
        }

        [Fact]
        public void LoadRite_fails_a_frame_too_short_for_a_record() {
            string failReason;
            // A five-character frame must fail rather than be read as a record.
            Assert.False(new LoadRiteParser().Parse("AD 12", out failReason));
        }

        [Fact]
        public void Elphinstone_no_data_timeout_is_2_to_120_seconds() {
            var scale = new ScaleElphinstone(new DataProvider("unused", 9600));
            scale.NoDataTimeout = 120;
            // The setter throws on 121, and the earlier value of 120 is kept.
            Assert.Throws<ArgumentOutOfRangeException>(() => scale.NoDataTimeout = 121);
            Assert.Equal(120, scale.NoDataTimeout);
        }
    }
}
