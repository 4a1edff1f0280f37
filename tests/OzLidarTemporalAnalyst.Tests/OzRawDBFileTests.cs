/*
 * Builds .ozr files with OzrFile.Create, opens them through SqlCeConnection, which passes only the
 * Data Source on to SQLite, and reads them through OzRawDBFile's LINQ tables. One test checks the
 * device row, a time-bounded raw query and the state rows. The other writes the computing
 * parameters, closes the file and reopens it.
 */
using System;
using System.Data.SqlServerCe;
using System.Linq;
using AVORS.OzData;
using LidarWare.Tools;
using Xunit;

namespace OzLidarTemporalAnalyst.Tests
{
    /// <summary>
    /// An .ozr file read through OzRawDBFile with the queries of LoadDataControl.
    /// </summary>
    public class OzRawDBFileTests
    {
        private static readonly DateTime T0 = new DateTime(2026, 7, 1, 10, 0, 0);

        [Fact]
        public void ReadsDeviceRangeInTimeOrderAndStates()
        {
            // Raw rows are inserted out of order and T0 + 9 min falls outside the later query, so
            // the test checks both the bounds and the sort.
            var path = OzrFile.Create(new[] { T0.AddMinutes(2), T0, T0.AddMinutes(1), T0.AddMinutes(9) }, new[] { T0.AddMinutes(1), T0 });
            // Max Database Size stays in the string but is not handed to SQLite.
            using (var conn = new SqlCeConnection(new SqlCeConnectionStringBuilder() { DataSource = path, MaxDatabaseSize = 1024 }.ConnectionString))
            using (var data = new OzRawDBFile(conn))
            {
                var dev = data.Oz_dev.SingleOrDefault();
                Assert.Equal(OzrFile.DevID, dev.DevID);
                Assert.Equal("OzLidar-1", dev.DevName);
                Assert.Equal("test file", dev.Comment);

                // Both bounds are inclusive here, so T0 + 2 min is kept.
                var raws = (from raw in data.Oz_raw
                            where raw.AcquiredAt >= T0 && raw.AcquiredAt <= T0.AddMinutes(2)
                            orderby raw.AcquiredAt
                            select raw).ToList();
                Assert.Equal(new[] { T0, T0.AddMinutes(1), T0.AddMinutes(2) }, raws.Select(r => r.AcquiredAt));
                Assert.Equal(31.2f, raws[0].Latitude);
                // Create stores Ch_289 as the BitConverter bytes of each float, so ToFloatArray
                // must give back the exact channel.
                Assert.Equal(OzrFile.Profile(T0, 1e12).CH289, Helper.ToFloatArray(raws[0].Ch_289));

                var states = data.Oz_running_param.OrderBy(s => s.AcquiredAt).ToList();
                Assert.Equal(new[] { T0, T0.AddMinutes(1) }, states.Select(s => s.AcquiredAt));
                Assert.Equal(42f, states[0].Laser_energy);
            }
        }

        [Fact]
        public void SubmitChangesKeepsComputingParam()
        {
            var path = OzrFile.Create(new[] { T0 }, new DateTime[0]);
            var param = new OzComputeParam() { FitWindow = 11, MaxHeight = 2500f };
            using (var conn = new SqlCeConnection("Data Source=" + path))
            using (var data = new OzRawDBFile(conn))
            {
                // ComputingParam is XML text, and Create leaves it unset.
                data.Oz_dev.Single().ComputingParam = Serializer.ToXmlString(param);
                data.SubmitChanges();
            }
            // A new connection, opened after the first is disposed, shows the change reached the
            // file. DevName shows the rest of the row kept its values.
            using (var conn = new SqlCeConnection("Data Source=" + path))
            using (var data = new OzRawDBFile(conn))
            {
                var read = Serializer.FromXmlString<OzComputeParam>(data.Oz_dev.Single().ComputingParam);
                Assert.Equal(11, read.FitWindow);
                Assert.Equal(2500f, read.MaxHeight);
                Assert.Equal("OzLidar-1", data.Oz_dev.Single().DevName);
            }
        }
    }
}
