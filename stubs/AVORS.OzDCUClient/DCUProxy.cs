// Stand-in for the lidar device's client library (AVORS.OzDCUClient), written from its caller OzDevProxy: a TCP
// link to the device (here the stand-in server OzStandIn) speaking the protocol of MessageChannel.
using System;
using System.Net.Sockets;
using AVORS.OzData;
using AVORS.OzDCUData;

namespace AVORS.OzDCUClient
{
    /// <summary>
    /// 与激光雷达设备的连接。查询以 Begin 调用开始，然后逐条以 GetNext 调用取回记录，取完得到 null。
    /// </summary>
    public class DCUProxy
    {
        private TcpClient _client;
        private MessageChannel _channel;

        /// <summary>
        /// 连接设备并返回它的标识；地址上无人应答时抛出 SocketException。
        /// </summary>
        public OzLidarBasicInfo Connect(string host, int port)
        {
            this.Disconnect();
            this._client = new TcpClient(host, port);
            this._channel = new MessageChannel(this._client.GetStream());
            return this._channel.Call<string, OzLidarBasicInfo>("Connect", null);
        }

        /// <summary>
        /// 关闭连接；之后可再次 Connect。
        /// </summary>
        public void Disconnect()
        {
            if (this._client != null)
                this._client.Close();
            this._client = null;
            this._channel = null;
        }

        /// <summary>
        /// 设备保存的默认反演参数。
        /// </summary>
        public OzComputeParam GetComputeParam()
        {
            return this._channel.Call<string, OzComputeParam>("GetComputeParam", null);
        }

        /// <summary>
        /// 将反演参数保存为设备的默认参数。
        /// </summary>
        public bool SetDefaultComputeParam(OzComputeParam param)
        {
            return this._channel.Call<OzComputeParam, bool>("SetDefaultComputeParam", param);
        }

        /// <summary>
        /// 开始查询 from 至 to 的原始记录；BoundType.Time 不含 to，Closed 含 to。
        /// </summary>
        public void BeginQueryRawData(DateTime from, DateTime to, BoundType bound)
        {
            this._channel.Call<QueryRange, bool>("BeginQueryRawData", new QueryRange() { From = from, To = to, Bound = bound });
        }

        /// <summary>
        /// 查询范围内的下一条原始记录，按时间先后；取完得到 null。
        /// </summary>
        public OzRawRow GetNextData()
        {
            return this._channel.Call<string, OzRawRow>("GetNextRawData", null);
        }

        /// <summary>
        /// 开始查询 from 至 to 的运行状态；BoundType.Time 不含 to，Closed 含 to。
        /// </summary>
        public void BeginQueryLidarStateData(DateTime from, DateTime to, BoundType bound)
        {
            this._channel.Call<QueryRange, bool>("BeginQueryStateData", new QueryRange() { From = from, To = to, Bound = bound });
        }

        /// <summary>
        /// 查询范围内的下一条运行状态，按时间先后；取完得到 null。
        /// </summary>
        public LidarStateData GetNextLidarStateData()
        {
            return this._channel.Call<string, LidarStateData>("GetNextStateData", null);
        }
    }
}
