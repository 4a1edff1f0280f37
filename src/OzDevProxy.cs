/*
 * Wraps one DCUProxy connection to the terminal behind a single shared instance. Connect caches
 * the device identity and compute parameters. A query is started with a Begin call, and its
 * records are then read one at a time with the matching GetNext call. Parameter changes are sent
 * back to the device through the same connection.
 */
using System;
using AVORS.OzData;
using AVORS.OzDCUClient;
using AVORS.OzDCUData;
using LidarWare.Tools;

namespace OzLidarTemporalAnalyst
{
    public class OzDevProxy
    {
        private static OzDevProxy _instance;
        private DCUProxy _proxy = new DCUProxy();

        public static OzDevProxy Instance
        {
            get
            {
                // Created on first access; every caller shares this one connection.
                if (_instance == null)
                    _instance = new OzDevProxy();
                return _instance;
            }
        }

        public string URLString { get; set; }

        public OzComputeParam ComputeParam { get; set; }

        public Guid DevID { get; set; }

        public string DevName { get; set; }

        /// <summary>
        /// Returns false on any exception instead of throwing, and properties set before the
        /// failure keep their new values.
        /// </summary>
        public bool Connect()
        {
            bool connected = false;
            try
            {
                OzLidarBasicInfo info = _proxy.Connect(URLString, 59386);
                DevID = info.DevID;
                DevName = info.DevName;
                ComputeParam = _proxy.GetComputeParam();
                connected = true;
            }
            catch (Exception)
            {
            }
            return connected;
        }

        public void Disconnect()
        {
            try
            {
                _proxy.Disconnect();
            }
            catch
            {
            }
        }

        /// <summary>
        /// Call this before GetNextOzData, which pulls records from the query started here.
        /// </summary>
        public void BeginQueryData(DateTime dtFrom, DateTime dtTo)
        {
            _proxy.BeginQueryRawData(dtFrom, dtTo, BoundType.Time);
        }

        public OzRawData GetNextOzData()
        {
            // Each device record is converted to OzRawData by OzDCUDataHelper.
            return OzDCUDataHelper.ToOzRawData(_proxy.GetNextData());
        }

        public void BeginQueryStateData(DateTime dtFrom, DateTime dtTo)
        {
            _proxy.BeginQueryLidarStateData(dtFrom, dtTo, BoundType.Time);
        }

        public LidarStateData GetNextOzStateData()
        {
            return _proxy.GetNextLidarStateData();
        }

        public OzComputeParam GetComputeParam()
        {
            return _proxy.GetComputeParam();
        }

        public bool UploadDefaultAlgrithmParams(OzComputeParam param)
        {
            bool result = false;
            if (_proxy != null)
                result = _proxy.SetDefaultComputeParam(param);
            return result;
        }
    }
}
