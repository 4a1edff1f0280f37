/*
 * Stores raw lidar profiles and state records fed in by a producer, and turns raw profiles into
 * ozone density profiles by differential absorption. A producer brackets its feed with
 * BeginLoadingRawData and EndLoadingRawData and calls AddRawData and AddLidarStateData in between;
 * each call raises its event on the caller's thread. LoadCaculatedDataAsync later takes a
 * time-ordered snapshot of the stored profiles and runs Caculate on a pool thread for every
 * profile and selected wavelength pair, so those events arrive off the UI thread. Caculate reads
 * the shared ComputeParam, which has to be set before any calculation runs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using AVORS.OzData;
using AVORS.OzDCUData;

namespace AVORS.OzDataLoader
{
    /// <summary>
    /// 差分吸收（DIAL）反演所用的波长对，可以组合。
    /// </summary>
    [Flags]
    public enum OzAlgrithm
    {
        /// <summary>
        /// None is zero and each pair is its own bit, so pairs combine with |. HasFlag(None) is
        /// true for every value, which is why Split filters None out.
        /// </summary>
        None = 0,
        DIAL266_289 = 1,
        DIAL289_316 = 2,
        DIAL266_316 = 4,
    }

    /// <summary>
    /// 加载了一条原始数据。
    /// </summary>
    public class RawDataLoadedEventArgs : EventArgs
    {
        public OzRawData Data { get; set; }
    }

    /// <summary>
    /// 加载了一条状态数据。
    /// </summary>
    public class LidarStateLoadedEventArgs : EventArgs
    {
        public LidarStateData State { get; set; }
    }

    /// <summary>
    /// 一条原始数据用一种算法反演的臭氧廓线。
    /// </summary>
    public class NotifyCaculatedDataEventArgs : EventArgs
    {
        public OzAlgrithm Algrithm { get; set; }

        public DateTime AcquiredAt { get; set; }

        /// <summary>
        /// 高度（米）。
        /// </summary>
        public float[] Heights { get; set; }

        /// <summary>
        /// 各高度的臭氧数密度（分子/cm³），无值为 NaN。
        /// </summary>
        public double[] Densities { get; set; }

        /// <summary>
        /// 反演所用的原始数据。
        /// </summary>
        public OzRawData RawData { get; set; }
    }

    /// <summary>
    /// 保存加载的原始数据与状态数据，并由它们反演臭氧。事件可能在工作线程上触发。
    /// </summary>
    public class DataLoader
    {
        /// <summary>
        /// Both lists are guarded by the lock on this list, the state list included, so every
        /// method touching either list locks this same object.
        /// </summary>
        private readonly List<OzRawData> _rawDatas = new List<OzRawData>();

        private readonly List<LidarStateData> _stateDatas = new List<LidarStateData>();

        public Guid DevID { get; set; }

        public string DevName { get; set; }

        /// <summary>
        /// 反演参数。
        /// </summary>
        public OzComputeParam ComputeParam { get; set; }

        public event EventHandler DownloadingDataBegin;

        public event EventHandler DownloadingDataEnd;

        public event EventHandler<RawDataLoadedEventArgs> RawDataLoaded;

        public event EventHandler<LidarStateLoadedEventArgs> LidarStateLoaded;

        public event EventHandler LoadingCaculatedDataBegin;

        public event EventHandler<NotifyCaculatedDataEventArgs> CaculatedDataLoaded;

        public event EventHandler LoadingCaculatedDataEnd;

        /// <summary>
        /// 清空保存的原始数据与状态数据，保留设备标识。
        /// </summary>
        public void ClearData()
        {
            // One lock covers both lists, so a clear cannot interleave with an add from another
            // thread.
            lock (this._rawDatas)
            {
                this._rawDatas.Clear();
                this._stateDatas.Clear();
            }
        }

        public void BeginLoadingRawData()
        {
            this.DownloadingDataBegin?.Invoke(this, EventArgs.Empty);
        }

        public void AddRawData(OzRawData data)
        {
            lock (this._rawDatas)
            {
                this._rawDatas.Add(data);
            }
            // The event is raised after the lock is released, so a slow handler does not hold up
            // other threads adding data.
            this.RawDataLoaded?.Invoke(this, new RawDataLoadedEventArgs() { Data = data });
        }

        public void AddLidarStateData(LidarStateData state)
        {
            lock (this._rawDatas)
            {
                this._stateDatas.Add(state);
            }
            this.LidarStateLoaded?.Invoke(this, new LidarStateLoadedEventArgs() { State = state });
        }

        public void EndLoadingRawData()
        {
            this.DownloadingDataEnd?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// 在工作线程上按时间顺序反演范围内（两端都含）的每条原始数据与每种所选算法，每个结果触发一次 CaculatedDataLoaded。
        /// </summary>
        public Task LoadCaculatedDataAsync(OzAlgrithm algrithms, DateTimeRange range)
        {
            // Everything in the lambda, including the Begin, per-result and End events, runs on a
            // thread-pool thread. If a calculation throws, the returned task faults and
            // LoadingCaculatedDataEnd is not raised.
            return Task.Run(() =>
            {
                this.LoadingCaculatedDataBegin?.Invoke(this, EventArgs.Empty);
                OzRawData[] datas;
                lock (this._rawDatas)
                {
                    // The filtered, sorted copy is taken under the lock and the lock is released
                    // before calculating, so data added meanwhile neither disturbs the loop nor
                    // waits for it. Both ends of the range are inclusive.
                    datas = this._rawDatas.Where(d => d.AcquiredAt >= range.StartTime && d.AcquiredAt <= range.EndTime)
                                          .OrderBy(d => d.AcquiredAt).ToArray();
                }
                // Example: DIAL266_289 | DIAL266_316 (value 5) yields those two pairs in that
                // order, so for each profile the 266/289 result is raised before the 266/316 one.
                var selected = Split(algrithms);
                foreach (var data in datas)
                {
                    foreach (var algrithm in selected)
                    {
                        this.CaculatedDataLoaded?.Invoke(this, this.Caculate(data, algrithm));
                    }
                }
                this.LoadingCaculatedDataEnd?.Invoke(this, EventArgs.Empty);
            });
        }

        /// <summary>
        /// 组合中的各个算法，按枚举的顺序。
        /// </summary>
        public static OzAlgrithm[] Split(OzAlgrithm algrithms)
        {
            // Enum.GetValues returns the values sorted by magnitude (0, 1, 2, 4), which fixes the
            // order of the returned pairs.
            return Enum.GetValues(typeof(OzAlgrithm)).Cast<OzAlgrithm>().Where(a => a != OzAlgrithm.None && algrithms.HasFlag(a)).ToArray();
        }

        /// <summary>
        /// 用一种算法与当前反演参数反演一条原始数据：扣除各通道背景后，
        /// n(r) = d/dr ln(P_off / P_on) / (2 (σ_on − σ_off))，斜率由拟合窗口内的最小二乘求得。
        /// </summary>
        public NotifyCaculatedDataEventArgs Caculate(OzRawData data, OzAlgrithm algrithm)
        {
            // ComputeParam is read once, so one profile uses a single parameter set even if the
            // property is replaced meanwhile. A null ComputeParam makes the first member access
            // below throw.
            var param = this.ComputeParam;
            float[] on, off;
            double sigmaOn, sigmaOff;
            switch (algrithm)
            {
                case OzAlgrithm.DIAL266_289:
                    on = data.CH266; off = data.CH289; sigmaOn = param.Sigma266; sigmaOff = param.Sigma289;
                    break;
                case OzAlgrithm.DIAL289_316:
                    on = data.CH289; off = data.CH316; sigmaOn = param.Sigma289; sigmaOff = param.Sigma316;
                    break;
                // Every other value, including None or a combination of bits, falls back to the
                // 266/316 pair.
                default:
                    on = data.CH266; off = data.CH316; sigmaOn = param.Sigma266; sigmaOff = param.Sigma316;
                    break;
            }
            var pOn = SubtractBackground(on, param.BackgroundBins);
            var pOff = SubtractBackground(off, param.BackgroundBins);
            // Example: FitWindow 7 gives half 3, so the slope at bin i uses bins i−3 to i+3. An
            // even window such as 8 gives half 4 and a 9-bin fit.
            int half = param.FitWindow / 2;
            var heights = new List<float>();
            var densities = new List<double>();
            for (int i = 0; i < pOn.Length; i++)
            {
                // Bin 0 is height zero. With a 7.5 m resolution, bin 20 is 150 m, the lowest
                // height kept under the default MinHeight.
                float height = i * data.Resolution;
                if (height < param.MinHeight || height > param.MaxHeight)
                    continue;
                heights.Add(height);
                // Every height in range gets an entry, NaN until a fit succeeds, so Heights and
                // Densities stay the same length and aligned even where no slope can be fitted, as
                // near either end of the channel.
                densities.Add(double.NaN);
                if (i - half < 0 || i + half >= pOn.Length)
                    continue;
                // 最小二乘斜率：x 为距离（cm），y 为 ln(P_off / P_on)。
                double sx = 0, sy = 0, sxx = 0, sxy = 0;
                int n = 0;
                // n is only incremented after a completed pass, so a break leaves n at the number
                // of usable bins, short of the full window.
                for (int j = i - half; j <= i + half; j++, n++)
                {
                    // The logarithm needs both background-corrected signals positive; one
                    // non-positive bin discards the whole window for this height.
                    if (pOn[j] <= 0 || pOff[j] <= 0)
                        break;
                    // Distance is in centimetres, so the slope is per cm and, divided by cross
                    // sections in cm², gives molecules per cm³.
                    double x = j * data.Resolution * 100.0;
                    double y = Math.Log(pOff[j] / pOn[j]);
                    sx += x; sy += y; sxx += x * x; sxy += x * y;
                }
                // Requiring the full window keeps partial fits out. n > 1 rules out a one-bin
                // window (FitWindow below 2), whose denominator would be zero. The value is the
                // least-squares slope divided by 2(σ_on − σ_off).
                if (n == 2 * half + 1 && n > 1)
                    densities[densities.Count - 1] = (n * sxy - sx * sy) / (n * sxx - sx * sx) / (2 * (sigmaOn - sigmaOff));
            }
            return new NotifyCaculatedDataEventArgs()
            {
                Algrithm = algrithm,
                AcquiredAt = data.AcquiredAt,
                Heights = heights.ToArray(),
                Densities = densities.ToArray(),
                RawData = data,
            };
        }

        /// <summary>
        /// 减去末尾 bins 个距离门的平均值（背景）。
        /// </summary>
        private static double[] SubtractBackground(float[] channel, int bins)
        {
            // Clamping bins to the length keeps Skip in range, and a zero or negative bins leaves
            // the background at zero. Example: 2000 bins with BackgroundBins 50 averages bins 1950
            // to 1999 and subtracts that mean from every bin.
            bins = Math.Min(bins, channel.Length);
            double background = bins > 0 ? channel.Skip(channel.Length - bins).Average() : 0;
            return channel.Select(v => v - background).ToArray();
        }
    }
}
