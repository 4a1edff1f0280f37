/*
 * Writes raw records as CSV: one row per record with its time, its location and the ozone number
 * density at each height for every selected algorithm, computed by the DataLoader with its current
 * parameters. Free of WPF, so it can be used and tested on its own.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using AVORS.OzData;
using AVORS.OzDataLoader;

namespace OzLidarTemporalAnalyst
{
    /// <summary>
    /// 把原始数据及其反演结果写为 CSV。
    /// </summary>
    public static class CsvExporter
    {
        /// <summary>
        /// 写出 CSV：表头为 时间、经度、纬度、海拔，以及每种所选算法的每个高度（如 DIAL266_289 150m）；
        /// 每条数据一行，位置为空或无值（NaN）的单元格留空。数值按固定区域性（小数点）书写。
        /// </summary>
        public static void Write(TextWriter writer, IEnumerable<OzRawData> datas, OzAlgrithm algorithms, DataLoader loader)
        {
            var selected = DataLoader.Split(algorithms);
            var records = datas.ToArray();
            // results[i][k] is the profile of record i by algorithm k, as height -> density.
            var results = records.Select(d => selected.Select(a =>
            {
                var r = loader.Caculate(d, a);
                var profile = new Dictionary<float, double>();
                for (int j = 0; j < r.Heights.Length; j++)
                    profile[r.Heights[j]] = r.Densities[j];
                return profile;
            }).ToArray()).ToArray();
            // Each algorithm gets a column for every height that occurs in any of its profiles.
            var heights = selected.Select((a, k) => results.SelectMany(p => p[k].Keys).Distinct().OrderBy(h => h).ToArray()).ToArray();

            var inv = CultureInfo.InvariantCulture;
            var header = new List<string> { "时间", "经度", "纬度", "海拔" };
            for (int k = 0; k < selected.Length; k++)
                header.AddRange(heights[k].Select(h => string.Format(inv, "{0} {1}m", selected[k], h)));
            writer.WriteLine(string.Join(",", header));

            for (int i = 0; i < records.Length; i++)
            {
                var loc = records[i].Location;
                var row = new List<string>
                {
                    records[i].AcquiredAt.ToString("yyyy-MM-dd HH:mm:ss", inv),
                    loc == null ? "" : loc.Longitude.ToString(inv),
                    loc == null ? "" : loc.Latitude.ToString(inv),
                    loc == null ? "" : loc.Altitude.ToString(inv),
                };
                for (int k = 0; k < selected.Length; k++)
                {
                    foreach (var h in heights[k])
                    {
                        double v;
                        row.Add(results[i][k].TryGetValue(h, out v) && !double.IsNaN(v) ? v.ToString(inv) : "");
                    }
                }
                writer.WriteLine(string.Join(",", row));
            }
        }
    }
}
