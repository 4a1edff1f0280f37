/*
 * Post-processes calculated ozone profiles for display. The steps are averaging over time windows
 * and over height bands, dropping heights above a limit, and converting molecules per cm³ into
 * other units. Apply chains these steps in a fixed order. Each step returns new profile objects
 * built by Profile, so the input profiles keep their values. Missing values travel as NaN, and
 * Mean skips them when averaging.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using AVORS.OzData;

namespace AVORS.OzDataLoader
{
    /// <summary>
    /// 时间平均的窗口，值为分钟数。
    /// </summary>
    public enum TimeAverageType
    {
        None = 0,
        TenMinutes = 10,
        HalfAnHour = 30,
        OneHour = 60,
    }

    /// <summary>
    /// 臭氧浓度的单位。
    /// </summary>
    public enum OzUnit
    {
        /// <summary>
        /// The declaration order matters, because IDataView looks up unit labels by the integer
        /// value of this enum.
        /// </summary>
        MoleculePerCm3,
        MicrogramPerM3,
        Ppb,
    }

    /// <summary>
    /// 视图对反演结果所用的规则：时间平均、高度区间平均、高度限制与单位换算。
    /// </summary>
    public static class OzProfileRules
    {
        /// <summary>
        /// 依次应用工具栏的各个选项。
        /// </summary>
        public static List<NotifyCaculatedDataEventArgs> Apply(IEnumerable<NotifyCaculatedDataEventArgs> results, TimeAverageType averageType,
            bool useRangeAverage, float rangeAverageInterval, bool enableRangeLimit, float rangeLimitation, OzUnit unit, bool isCorrectOz)
        {
            // Time averaging runs first over the whole set; each resulting profile is then
            // band-averaged, clipped and converted. Conversion comes last, so averaging happens in
            // molecules per cm³ and ppb uses the final, possibly averaged heights.
            return AverageOverTime(results, averageType).Select(r =>
            {
                if (useRangeAverage)
                    r = AverageOverHeight(r, rangeAverageInterval);
                if (enableRangeLimit)
                    r = LimitHeight(r, rangeLimitation);
                return ConvertUnit(r, unit, isCorrectOz);
            }).ToList();
        }

        /// <summary>
        /// 按窗口平均每种算法的结果：同一窗口内各高度取有值结果的平均，时间为窗口的开始。
        /// </summary>
        public static List<NotifyCaculatedDataEventArgs> AverageOverTime(IEnumerable<NotifyCaculatedDataEventArgs> results, TimeAverageType averageType)
        {
            if (averageType == TimeAverageType.None)
                return results.ToList();
            // Example: with TenMinutes, a result at 12:37 falls in the window starting 12:30,
            // because integer division of its ticks floors them to a multiple of the window.
            // Windows line up on multiples of the window length, not on the first result.
            long window = TimeSpan.FromMinutes((int)averageType).Ticks;
            return results.GroupBy(r => new { r.Algrithm, Start = r.AcquiredAt.Ticks / window * window })
                          .Select(g =>
                          {
                              var first = g.First();
                              // Profiles in a group may differ in length. Only the first count
                              // bins are averaged, and heights are taken from the first profile,
                              // so the group is treated as sharing one height grid.
                              int count = g.Min(r => r.Densities.Length);
                              var densities = Enumerable.Range(0, count).Select(i => Mean(g.Select(r => r.Densities[i]))).ToArray();
                              return Profile(first, new DateTime(g.Key.Start), first.Heights.Take(count).ToArray(), densities);
                          })
                          .OrderBy(r => r.AcquiredAt).ToList();
        }

        /// <summary>
        /// 按给定大小的高度区间平均一条廓线，高度取区间内各高度的平均。
        /// </summary>
        public static NotifyCaculatedDataEventArgs AverageOverHeight(NotifyCaculatedDataEventArgs result, float interval)
        {
            // Example: with interval 100, heights 150 and 195 fall in band 1 and 200 in band 2.
            // Each band's height is the mean of its members and its density is the NaN-skipping
            // mean. Bands come out in first-occurrence order, which is ascending when heights
            // ascend.
            var groups = Enumerable.Range(0, result.Heights.Length).GroupBy(i => Math.Floor(result.Heights[i] / interval)).ToList();
            return Profile(result, result.AcquiredAt,
                           groups.Select(g => (float)g.Average(i => result.Heights[i])).ToArray(),
                           groups.Select(g => Mean(g.Select(i => result.Densities[i]))).ToArray());
        }

        /// <summary>
        /// 只保留不高于 limitation 的高度。
        /// </summary>
        public static NotifyCaculatedDataEventArgs LimitHeight(NotifyCaculatedDataEventArgs result, float limitation)
        {
            var kept = Enumerable.Range(0, result.Heights.Length).Where(i => result.Heights[i] <= limitation).ToArray();
            return Profile(result, result.AcquiredAt, kept.Select(i => result.Heights[i]).ToArray(), kept.Select(i => result.Densities[i]).ToArray());
        }

        /// <summary>
        /// 将数密度（分子/cm³）换算为所选单位。ppb 所需的空气数密度取自标准大气；
        /// 订正时取自该记录地面的气温（℃）与气压（hPa），按标准递减率随高度变化。
        /// </summary>
        public static NotifyCaculatedDataEventArgs ConvertUnit(NotifyCaculatedDataEventArgs result, OzUnit unit, bool isCorrectOz)
        {
            double t0 = 288.15, p0 = 101325.0;
            // Without correction, or when the profile has no raw record, the standard sea-level
            // values 288.15 K and 101325 Pa are used. With correction, the record's Temperature in
            // °C and Baro in hPa are converted to K and Pa.
            if (isCorrectOz && result.RawData != null)
            {
                t0 = result.RawData.Temperature + 273.15;
                p0 = result.RawData.Baro * 100.0;
            }
            var values = new double[result.Densities.Length];
            for (int i = 0; i < values.Length; i++)
            {
                switch (unit)
                {
                    case OzUnit.MicrogramPerM3:
                        // 48 g/mol 的臭氧：分子/cm³ × 10⁶ cm³/m³ × 48 / N_A g × 10⁶ µg/g。
                        values[i] = result.Densities[i] * 1e12 * 47.997 / 6.02214076e23;
                        break;
                    case OzUnit.Ppb:
                        // Temperature falls by 6.5 K per km above the ground and pressure follows
                        // the barometric power law. p divided by k·t gives air molecules per m³,
                        // and the factor 1e-6 turns that into per cm³.
                        double t = t0 - 0.0065 * result.Heights[i];
                        double airDensity = p0 * Math.Pow(t / t0, 5.25588) / (1.380649e-23 * t) * 1e-6;
                        // Example at height 0 with the standard values: air is about 2.55e19
                        // molecules/cm³, so 1e12 molecules/cm³ of ozone is about 39 ppb.
                        values[i] = result.Densities[i] / airDensity * 1e9;
                        break;
                    default:
                        values[i] = result.Densities[i];
                        break;
                }
            }
            return Profile(result, result.AcquiredAt, result.Heights, values);
        }

        /// <summary>
        /// Builds the new profile every step returns. It carries over the algorithm and the raw
        /// record, so later steps and the correction in ConvertUnit still see them.
        /// </summary>
        private static NotifyCaculatedDataEventArgs Profile(NotifyCaculatedDataEventArgs source, DateTime time, float[] heights, double[] densities)
        {
            return new NotifyCaculatedDataEventArgs() { Algrithm = source.Algrithm, AcquiredAt = time, Heights = heights, Densities = densities, RawData = source.RawData };
        }

        /// <summary>
        /// 有值（非 NaN）者的平均，全无值为 NaN。
        /// </summary>
        private static double Mean(IEnumerable<double> values)
        {
            var valid = values.Where(v => !double.IsNaN(v)).ToArray();
            return valid.Length == 0 ? double.NaN : valid.Average();
        }
    }
}
