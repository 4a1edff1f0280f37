/*
 * Runs DataLoader through a complete load, using a helper that records every event by name. The
 * tests then check the order of the events, which records a time range keeps, and that the DIAL
 * densities come back close to the 1e12 molecules/cm³ built into OzrFile.Profile's channels. Raw
 * records are added out of time order, so the assertions also show that results arrive sorted by
 * time. A final test calls Caculate directly and shows that a zeroed bin gives NaN at that height
 * only.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using AVORS.OzData;
using AVORS.OzDataLoader;
using AVORS.OzDCUData;
using Xunit;

namespace OzLidarTemporalAnalyst.Tests
{
    /// <summary>
    /// The loader's events and the DIAL retrieval on synthetic channels of a known ozone density.
    /// </summary>
    public class DataLoaderTests
    {
        private static readonly DateTime T0 = new DateTime(2026, 7, 1, 10, 0, 0);

        /// <summary>
        /// Returns the loader with its raw phase already ended, so callers only start the
        /// calculated phase. The events list holds both phases, and results keeps the args of each
        /// calculated record.
        /// </summary>
        private static (DataLoader, List<string>, List<NotifyCaculatedDataEventArgs>) Load(params DateTime[] times)
        {
            var loader = new DataLoader() { ComputeParam = new OzComputeParam() };
            var events = new List<string>();
            var results = new List<NotifyCaculatedDataEventArgs>();
            loader.DownloadingDataBegin += (s, e) => events.Add("begin");
            loader.RawDataLoaded += (s, e) => events.Add("raw");
            loader.LidarStateLoaded += (s, e) => events.Add("state");
            loader.DownloadingDataEnd += (s, e) => events.Add("end");
            loader.LoadingCaculatedDataBegin += (s, e) => events.Add("calc-begin");
            loader.CaculatedDataLoaded += (s, e) => { events.Add("calc"); results.Add(e); };
            loader.LoadingCaculatedDataEnd += (s, e) => events.Add("calc-end");
            loader.BeginLoadingRawData();
            foreach (var time in times)
            {
                loader.AddRawData(OzrFile.Profile(time, 1e12));
            }
            loader.AddLidarStateData(new LidarStateData() { AcquiredAt = T0 });
            loader.EndLoadingRawData();
            return (loader, events, results);
        }

        [Fact]
        public async Task LoadRaisesEventsInOrderAndRetrievesKnownDensity()
        {
            // T0 is added after T0 + 1 min, yet the results are expected in time order.
            var (loader, events, results) = Load(T0.AddMinutes(1), T0);
            await loader.LoadCaculatedDataAsync(OzAlgrithm.DIAL266_289 | OzAlgrithm.DIAL289_316, new DateTimeRange() { StartTime = T0, EndTime = T0.AddMinutes(1) });

            // Two records times two algorithms give four calc events between one calc-begin and
            // one calc-end.
            Assert.Equal(new[] { "begin", "raw", "raw", "state", "end", "calc-begin", "calc", "calc", "calc", "calc", "calc-end" }, events);
            Assert.Equal(new[] { T0, T0, T0.AddMinutes(1), T0.AddMinutes(1) }, results.Select(r => r.AcquiredAt));
            Assert.Equal(new[] { OzAlgrithm.DIAL266_289, OzAlgrithm.DIAL289_316 }, results.Take(2).Select(r => r.Algrithm));
            var param = loader.ComputeParam;
            foreach (var result in results)
            {
                Assert.All(result.Heights, h => Assert.InRange(h, param.MinHeight, param.MaxHeight));
                // The densities must lie within 1% of the 1e12 used to build every channel.
                Assert.All(result.Densities, d => Assert.InRange(d, 0.99e12, 1.01e12));
            }
        }

        [Fact]
        public async Task RangeLeavesOutsideRecordsAndEmptyRangeStillEnds()
        {
            // The range ends at T0 + 4 min, so the record at T0 + 5 min gives no result. One
            // algorithm flag gives one result for T0.
            var (loader, events, results) = Load(T0, T0.AddMinutes(5));
            await loader.LoadCaculatedDataAsync(OzAlgrithm.DIAL266_316, new DateTimeRange() { StartTime = T0, EndTime = T0.AddMinutes(4) });
            Assert.Equal(new[] { T0 }, results.Select(r => r.AcquiredAt));

            // Only the second call's events are kept, which shows that begin and end are raised
            // even when no record falls in the range.
            events.Clear();
            await loader.LoadCaculatedDataAsync(OzAlgrithm.DIAL266_316, new DateTimeRange() { StartTime = T0.AddDays(1), EndTime = T0.AddDays(2) });
            Assert.Equal(new[] { "calc-begin", "calc-end" }, events);
        }

        [Fact]
        public void BinsWithoutPositiveSignalGiveNoValue()
        {
            var loader = new DataLoader() { ComputeParam = new OzComputeParam() };
            var data = OzrFile.Profile(T0, 1e12);
            data.CH289[40] = 0f;
            var result = loader.Caculate(data, OzAlgrithm.DIAL266_289);
            // Bin 40 lies at 40 × 7.5 = 300 m, an exact float, so IndexOf finds it.
            int index = Array.IndexOf(result.Heights, 40 * OzrFile.Resolution);
            Assert.True(double.IsNaN(result.Densities[index]));
            // The entry ten places further on stays finite, so the zero bin does not blank it.
            Assert.False(double.IsNaN(result.Densities[index + 10]));
        }
    }
}
