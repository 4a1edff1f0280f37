using System;

namespace AVORS.OzData
{
    /// <summary>
    /// 一条原始激光雷达廓线：三个通道每个距离门的回波，以及采集时的环境与设备状态。
    /// </summary>
    public class OzRawData
    {
        /// <summary>
        /// 采集时间。
        /// </summary>
        public DateTime AcquiredAt { get; set; }

        /// <summary>
        /// 累加次数。
        /// </summary>
        public int AccCount { get; set; }

        /// <summary>
        /// 采集地点；未定位时为 null。
        /// </summary>
        public GeoLocation Location { get; set; }

        /// <summary>
        /// 地面气压（hPa）。
        /// </summary>
        public float Baro { get; set; }

        /// <summary>
        /// 266nm 通道每个距离门的回波。
        /// </summary>
        public float[] CH266 { get; set; }

        /// <summary>
        /// 289nm 通道每个距离门的回波。
        /// </summary>
        public float[] CH289 { get; set; }

        /// <summary>
        /// 316nm 通道每个距离门的回波。
        /// </summary>
        public float[] CH316 { get; set; }

        public float DevHumidity { get; set; }

        public float DevTemperature { get; set; }

        public float Energy266 { get; set; }

        public float Energy289 { get; set; }

        public float Energy316 { get; set; }

        /// <summary>
        /// 地面相对湿度（%）。
        /// </summary>
        public float Humidity { get; set; }

        /// <summary>
        /// 地面气温（℃）。
        /// </summary>
        public float Temperature { get; set; }

        /// <summary>
        /// 距离分辨率（米/距离门）。
        /// </summary>
        public float Resolution { get; set; }

        public float WindDirection { get; set; }

        public float WindSpeed { get; set; }
    }

    /// <summary>
    /// 经度、纬度（度）与海拔（米）。
    /// </summary>
    public class GeoLocation
    {
        public GeoLocation(double longitude, double latitude, double altitude)
        {
            this.Longitude = longitude;
            this.Latitude = latitude;
            this.Altitude = altitude;
        }

        public double Longitude { get; set; }

        public double Latitude { get; set; }

        public double Altitude { get; set; }
    }

    /// <summary>
    /// 查询数据的日期时间范围。
    /// </summary>
    public class DateTimeRange
    {
        public DateTime StartTime { get; set; }

        public DateTime EndTime { get; set; }
    }

    /// <summary>
    /// 查询范围的边界：Time 不含结束时间，Closed 两端都含。
    /// </summary>
    public enum BoundType
    {
        Time,
        Closed,
    }
}
