/*
 * Defines the in-memory records for lidar state and device identity, event payloads that each
 * carry one raw or state record, and the conversion of a stored or transmitted raw row into the
 * OzRawData used for ozone calculation.
 */
using System;
using AVORS.OzData;
using LidarWare.Tools;

namespace AVORS.OzDCUData
{
    /// <summary>
    /// 激光雷达的运行状态。
    /// </summary>
    public class LidarStateData
    {
        public DateTime AcquiredAt { get; set; }

        public float GasPressure { get; set; }

        public float LaserEnergy { get; set; }

        public float DeviceHumidity { get; set; }

        public float DeviceTemperature { get; set; }

        public float Humidity { get; set; }

        public float Temperature { get; set; }

        public float Baro { get; set; }

        public float WindDirection { get; set; }

        public float WindSpeed { get; set; }

        public float CoolerTemperature { get; set; }

        public float CrystalTemperature { get; set; }

        public float DevConsumption { get; set; }
    }

    /// <summary>
    /// 设备的标识。
    /// </summary>
    public class OzLidarBasicInfo
    {
        public Guid DevID { get; set; }

        public string DevName { get; set; }
    }

    /// <summary>
    /// 加载了一条原始数据。
    /// </summary>
    public class DataQueryRespondEventArgs : EventArgs
    {
        public OzRawData Data { get; set; }
    }

    /// <summary>
    /// 加载了一条状态数据。
    /// </summary>
    public class StateQueryRespondEventArgs : EventArgs
    {
        public LidarStateData State { get; set; }
    }

    /// <summary>
    /// 设备与云端传来的原始记录的转换。
    /// </summary>
    public static class OzDCUDataHelper
    {
        /// <summary>
        /// 将以字节保存通道的原始记录转换为 OzRawData；null 得到 null。
        /// </summary>
        public static OzRawData ToOzRawData(OzRawRow record)
        {
            // A null row yields null rather than throwing, so callers converting optional rows
            // have to check the result.
            if (record == null)
                return null;
            // Database-style column names map onto the shorter property names here: Acc_count to
            // AccCount, and Wd and Ws to WindDirection and WindSpeed.
            return new OzRawData()
            {
                AcquiredAt = record.AcquiredAt,
                AccCount = record.Acc_count,
                Location = (record.Latitude == 0f) ? null : new GeoLocation(record.Longitude, record.Latitude, record.Altitude),
                Baro = record.Baro,
                CH266 = Helper.ToFloatArray(record.Ch_266),
                CH289 = Helper.ToFloatArray(record.Ch_289),
                CH316 = Helper.ToFloatArray(record.Ch_316),
                DevHumidity = record.DevHumidity,
                DevTemperature = record.DevTemperature,
                Energy266 = record.Energy_266,
                Energy289 = record.Energy_289,
                Energy316 = record.Energy_316,
                Humidity = record.Humidity,
                Temperature = record.Temperature,
                Resolution = record.Resolution,
                WindDirection = record.Wd,
                WindSpeed = record.Ws,
            };
        }
    }
}
