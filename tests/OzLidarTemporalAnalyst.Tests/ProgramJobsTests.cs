/*
 * Runs two of the program's jobs end to end. The device test serves an .ozr file through
 * StandInServer and connects OzDevProxy.Instance to it over the loopback address. It then checks
 * the device identity, the raw and state queries and a parameter upload, and ends with a failed
 * connect once the server is disposed. The export test writes two synthetic records to CSV, one
 * with a location and one without, and checks the header and the cells of each row.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using AVORS.OzData;
using AVORS.OzDataLoader;
using OzStandIn;
using Xunit;

namespace OzLidarTemporalAnalyst.Tests
{
    /// <summary>
    /// The program's own jobs that run without WPF: the device link through OzDevProxy and the CSV export.
    /// </summary>
    public class ProgramJobsTests
    {
        private static readonly DateTime T0 = new DateTime(2026, 7, 1, 10, 0, 0);

        [Fact]
        public void DeviceJobThroughOzDevProxyAndStandIn()
        {
            var path = OzrFile.Create(new[] { T0.AddMinutes(2), T0, T0.AddMinutes(1) }, new[] { T0.AddMinutes(1), T0 });
            var proxy = OzDevProxy.Instance;
            proxy.URLString = "127.0.0.1";
            using (var server = new StandInServer(path, "user", "password"))
            {
                server.Start();
                Assert.True(proxy.Connect());
                Assert.Equal(OzrFile.DevID, proxy.DevID);
                Assert.Equal("OzLidar-1", proxy.DevName);
                // Create writes no ComputingParam, and the proxy's Sigma289 is expected to equal
                // that of a default OzComputeParam.
                Assert.Equal(new OzComputeParam().Sigma289, proxy.ComputeParam.Sigma289);

                // BoundType.Time leaves the end out.
                proxy.BeginQueryData(T0, T0.AddMinutes(2));
                var raws = new List<OzRawData>();
                // GetNextOzData returns null once the query is used up, which ends the loop.
                for (var data = proxy.GetNextOzData(); data != null; data = proxy.GetNextOzData())
                {
                    raws.Add(data);
                }
                Assert.Equal(new[] { T0, T0.AddMinutes(1) }, raws.Select(r => r.AcquiredAt));
                Assert.Equal(OzrFile.Profile(T0, 1e12).CH316, raws[0].CH316);
                Assert.Equal(121.5, raws[0].Location.Longitude, 3);

                proxy.BeginQueryStateData(T0, T0.AddMinutes(1));
                // The end at T0 + 1 min is left out, so only the T0 state comes back before null.
                Assert.Equal(T0, proxy.GetNextOzStateData().AcquiredAt);
                Assert.Null(proxy.GetNextOzStateData());

                Assert.True(proxy.UploadDefaultAlgrithmParams(new OzComputeParam() { FitWindow = 9 }));
                Assert.Equal(9, proxy.GetComputeParam().FitWindow);
                proxy.Disconnect();
            }
            // Once the server is disposed, the same proxy can no longer connect.
            Assert.False(proxy.Connect());
        }

        [Fact]
        public void ExportWritesRowPerRecordWithOzoneOfEachAlgorithm()
        {
            var located = OzrFile.Profile(T0, 1e12);
            located.Location = new GeoLocation(121.5, 31.2, 10);
            var writer = new StringWriter();
            CsvExporter.Write(writer, new[] { located, OzrFile.Profile(T0.AddMinutes(1), 1e12) }, OzAlgrithm.DIAL266_289 | OzAlgrithm.DIAL266_316,
                new DataLoader() { ComputeParam = new OzComputeParam() });

            // Trim drops the final newline, so the split gives one header and two data rows with
            // no empty line.
            var lines = writer.ToString().Trim().Split(Environment.NewLine).Select(l => l.Split(',')).ToArray();
            Assert.Equal(3, lines.Length);
            Assert.Equal(new[] { "时间", "经度", "纬度", "海拔", "DIAL266_289 150m" }, lines[0].Take(5));
            Assert.Contains("DIAL266_316 150m", lines[0]);
            Assert.Equal(new[] { "2026-07-01 10:00:00", "121.5", "31.2", "10" }, lines[1].Take(4));
            // The second record has no Location, so its longitude, latitude and altitude cells are
            // empty.
            Assert.Equal(new[] { "", "", "" }, lines[2].Skip(1).Take(3));
            // Column 4 holds the first ozone value, DIAL266_289 at 150 m.
            Assert.InRange(double.Parse(lines[2][4], System.Globalization.CultureInfo.InvariantCulture), 0.99e12, 1.01e12);
        }
    }
}
