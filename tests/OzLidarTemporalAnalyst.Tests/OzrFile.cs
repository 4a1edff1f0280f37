using System;
using System.Data.SqlServerCe;
using System.IO;
using System.Linq;
using AVORS.OzData;
using AVORS.OzDCUData;

namespace OzLidarTemporalAnalyst.Tests
{
    /// <summary>
    /// Makes temporary .ozr files from OzRawDB.sql and synthetic profiles of a known ozone density.
    /// </summary>
    public static class OzrFile
    {
        public static readonly Guid DevID = Guid.Parse("6f1d2c1e-0b7a-4c55-9d1e-3a2b4c5d6e7f");

        public const float Resolution = 7.5f;

        /// <summary>
        /// A file with one device row, a raw row at each given time and a state row at each given time.
        /// </summary>
        public static string Create(DateTime[] rawTimes, DateTime[] stateTimes)
        {
            var path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".ozr");
            using (var conn = new SqlCeConnection("Data Source=" + path))
            {
                conn.Open();
                Execute(conn, File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "OzRawDB.sql")));
                Execute(conn, "INSERT INTO Oz_dev (DevID, DevName, Comment) VALUES (@p0, @p1, @p2)", DevID, "OzLidar-1", "test file");
                foreach (var raw in rawTimes.Select(t => Profile(t, 1e12)))
                {
                    Execute(conn, "INSERT INTO Oz_raw (AcquiredAt, Acc_count, Latitude, Longitude, Altitude, Baro, Ch_266, Ch_289, Ch_316, Temperature, Resolution) VALUES (@p0, @p1, @p2, @p3, @p4, @p5, @p6, @p7, @p8, @p9, @p10)",
                        raw.AcquiredAt, raw.AccCount, 31.2f, 121.5f, 10f, raw.Baro, ToBytes(raw.CH266), ToBytes(raw.CH289), ToBytes(raw.CH316), raw.Temperature, raw.Resolution);
                }
                foreach (var time in stateTimes)
                {
                    Execute(conn, "INSERT INTO Oz_running_param (AcquiredAt, Laser_energy, Env_baro) VALUES (@p0, @p1, @p2)", time, 42f, 1013f);
                }
            }
            return path;
        }

        /// <summary>
        /// Channels made from a constant ozone density (molecules/cm³): P(r) = 1e9 / r² · exp(−2 σ n r) plus a background
        /// of 10, with only background in the far bins.
        /// </summary>
        public static OzRawData Profile(DateTime time, double density)
        {
            var param = new OzComputeParam();
            Func<double, float[]> channel = sigma => Enumerable.Range(0, 600).Select(i =>
                (float)(i == 0 || i >= 550 ? 10 : 1e9 / Math.Pow(i * Resolution, 2) * Math.Exp(-2 * sigma * density * i * Resolution * 100) + 10)).ToArray();
            return new OzRawData()
            {
                AcquiredAt = time,
                AccCount = 1000,
                Baro = 1013f,
                Temperature = 15f,
                Resolution = Resolution,
                CH266 = channel(param.Sigma266),
                CH289 = channel(param.Sigma289),
                CH316 = channel(param.Sigma316),
            };
        }

        private static byte[] ToBytes(float[] values)
        {
            return values.SelectMany(BitConverter.GetBytes).ToArray();
        }

        private static void Execute(SqlCeConnection conn, string sql, params object[] values)
        {
            using (var cmd = conn.CreateCommand())
            {
                cmd.CommandText = sql;
                for (int i = 0; i < values.Length; i++)
                {
                    cmd.Parameters.AddWithValue("@p" + i, values[i]);
                }
                cmd.ExecuteNonQuery();
            }
        }
    }
}
