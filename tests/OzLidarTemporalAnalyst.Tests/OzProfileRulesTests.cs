/*
 * Passes hand-made results into OzProfileRules and checks the averaged, cut and converted profiles
 * against hand-worked numbers. Result trims the four fixed heights to the number of densities
 * given and sets the measured air to 30 ℃ and 950 hPa.
 */
using System;
using AVORS.OzData;
using AVORS.OzDataLoader;
using Xunit;

namespace OzLidarTemporalAnalyst.Tests
{
    /// <summary>
    /// The rules that the views apply to the results: time window, height interval, height limit and unit.
    /// </summary>
    public class OzProfileRulesTests
    {
        private static readonly DateTime T0 = new DateTime(2026, 7, 1, 10, 0, 0);

        private static NotifyCaculatedDataEventArgs Result(DateTime time, params double[] densities)
        {
            return new NotifyCaculatedDataEventArgs()
            {
                Algrithm = OzAlgrithm.DIAL266_289,
                AcquiredAt = time,
                Heights = new[] { 100f, 150f, 200f, 250f }[..densities.Length],
                Densities = densities,
                RawData = new OzRawData() { Temperature = 30f, Baro = 950f },
            };
        }

        [Fact]
        public void TimeWindowAveragesValuesOfEachWindow()
        {
            // The records at 3 and 7 min share the window from T0: (1 + 3) / 2 = 2, and the NaN is
            // skipped, leaving 6. The record at 12 min starts the window from T0 + 10 min.
            var averaged = OzProfileRules.AverageOverTime(new[] { Result(T0.AddMinutes(12), 3, 4), Result(T0.AddMinutes(3), 1, double.NaN), Result(T0.AddMinutes(7), 3, 6) }, TimeAverageType.TenMinutes);
            Assert.Equal(new[] { T0, T0.AddMinutes(10) }, new[] { averaged[0].AcquiredAt, averaged[1].AcquiredAt });
            Assert.Equal(new[] { 2.0, 6.0 }, averaged[0].Densities);
            Assert.Equal(new[] { 3.0, 4.0 }, averaged[1].Densities);
        }

        [Fact]
        public void HeightIntervalAveragesProfile()
        {
            // 100 and 150 m average to 125 m with (1 + 3) / 2 = 2. 200 and 250 m give 225 m, where
            // the NaN is dropped and 5 remains.
            var averaged = OzProfileRules.AverageOverHeight(Result(T0, 1, 3, 5, double.NaN), 100f);
            Assert.Equal(new[] { 125f, 225f }, averaged.Heights);
            Assert.Equal(new[] { 2.0, 5.0 }, averaged.Densities);
        }

        [Fact]
        public void LimitKeepsHeightsUpToLimit()
        {
            // The limit is inclusive: 200 m stays and 250 m goes.
            var limited = OzProfileRules.LimitHeight(Result(T0, 1, 2, 3, 4), 200f);
            Assert.Equal(new[] { 100f, 150f, 200f }, limited.Heights);
            Assert.Equal(new[] { 1.0, 2.0, 3.0 }, limited.Densities);
        }

        [Fact]
        public void UnitsConvertWithStandardOrMeasuredAir()
        {
            var result = Result(T0, 1e12);
            // 1e12 molecules/cm³ × 48 g/mol ÷ 6.022e23 /mol ≈ 7.97e-11 g/cm³, which is 79.7 µg/m³.
            Assert.Equal(79.7, OzProfileRules.ConvertUnit(result, OzUnit.MicrogramPerM3, false).Densities[0], 1);
            // Standard air at 100 m: 2.523e19 molecules/cm³; measured air (30 ℃, 950 hPa): 2.249e19.
            Assert.Equal(39.6, OzProfileRules.ConvertUnit(result, OzUnit.Ppb, false).Densities[0], 1);
            // 1e12 / 2.249e19 × 1e9 ≈ 44.5 ppb, against 39.6 ppb for standard air.
            Assert.Equal(44.5, OzProfileRules.ConvertUnit(result, OzUnit.Ppb, true).Densities[0], 1);
        }
    }
}
