// Stand-in for the cloud service's client library (OzMX), written from its caller LoadDataControl: logs
// in to the service (here the stand-in server OzStandIn) over TCP with the protocol of AVORS.OzDCUClient's
// MessageChannel, and keeps the user's identity in a file under the application data folder.
using System;
using System.IO;
using System.Net.Sockets;
using System.Xml.Serialization;
using AVORS.MatrixAuth.Data;
using AVORS.OzData;
using AVORS.OzDCUClient;
using AVORS.OzDCUData;
using LidarWare.Tools;
using OzMX.DataModel;

namespace AVORS.MatrixAuth.Data
{
    /// <summary>
    /// 登录的结果。
    /// </summary>
    public enum LoginResult
    {
        OK,
        NoLoginInfo,
        WrongUserOrPassword,
        ServiceUnreachable,
    }
}

namespace OzMX.DataModel
{
    /// <summary>
    /// 云端传来的一条原始记录（与设备的记录同形）。
    /// </summary>
    [XmlRoot("OzRawRow")]
    public class OzDataRawBin : OzRawRow
    {
        public OzRawData ToOzRawData()
        {
            return OzDCUDataHelper.ToOzRawData(this);
        }
    }
}

namespace OzMX
{
    /// <summary>
    /// 云端服务的代理：保存的身份信息与登录。
    /// </summary>
    public class MXProxy
    {
        /// <summary>
        /// 本机用户保存的身份信息：用户名与密码（明文）。
        /// </summary>
        private static readonly string IDFile = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "OzMX", "identity.xml");

        /// <summary>
        /// 服务地址，形如 "host:port"。
        /// </summary>
        public string ServiceURL { get; set; }

        /// <summary>
        /// 保存的（或刚登录的）用户名。
        /// </summary>
        public string UserName { get; private set; }

        /// <summary>
        /// 登录的客户端；Connect 或 Login 之后不为 null，未登录时其调用得到 null 或 false。
        /// </summary>
        public MXClient Client { get; private set; }

        /// <summary>
        /// 是否保存了身份信息；有则填入 UserName。
        /// </summary>
        public bool CheckIDInfo()
        {
            if (!File.Exists(IDFile))
                return false;
            this.UserName = Serializer.FromXMLFile<string[]>(IDFile)[0];
            return true;
        }

        /// <summary>
        /// 以保存的身份信息登录。
        /// </summary>
        public LoginResult Connect()
        {
            if (!this.CheckIDInfo())
            {
                this.Logout();
                this.Client = new MXClient();
                return LoginResult.NoLoginInfo;
            }
            var id = Serializer.FromXMLFile<string[]>(IDFile);
            return this.Login(id[0], id[1]);
        }

        /// <summary>
        /// 以给定的用户名与密码登录，成功时保存为身份信息。
        /// </summary>
        public LoginResult Login(string userName, string password)
        {
            this.Logout();
            this.Client = new MXClient();
            if (!this.Client.Open(this.ServiceURL))
                return LoginResult.ServiceUnreachable;
            if (!this.Client.Login(userName, password))
                return LoginResult.WrongUserOrPassword;

            Directory.CreateDirectory(Path.GetDirectoryName(IDFile));
            File.WriteAllText(IDFile, Serializer.ToXmlString(new[] { userName, password }));
            this.UserName = userName;
            return LoginResult.OK;
        }

        /// <summary>
        /// 结束会话并关闭连接；未连接时什么也不做。
        /// </summary>
        public void Logout()
        {
            if (this.Client != null)
                this.Client.Close();
        }
    }

    /// <summary>
    /// 与云端服务的一个会话。查询以 Begin 调用开始，然后逐条以 GetNext 调用取回记录，取完得到 null。
    /// </summary>
    public class MXClient
    {
        private TcpClient _client;
        private MessageChannel _channel;

        /// <summary>
        /// 连接 "host:port"；无人应答或地址无效时返回 false。
        /// </summary>
        internal bool Open(string serviceURL)
        {
            try
            {
                var parts = serviceURL.Split(':');
                this._client = new TcpClient(parts[0], int.Parse(parts[1]));
                this._channel = new MessageChannel(this._client.GetStream());
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        internal bool Login(string userName, string password)
        {
            return this.Call<string[], bool>("Login", new[] { userName, password });
        }

        internal void Close()
        {
            if (this._client != null)
                this._client.Close();
            this._client = null;
            this._channel = null;
        }

        /// <summary>
        /// 按名称取得雷达的标识；服务上没有该名称的雷达时得到 null。mode 为访问方式（0 同步参数，1 读取数据），
        /// 替身服务对两者一视同仁。
        /// </summary>
        public OzLidarBasicInfo AccessLidar(string name, int mode)
        {
            return this.Call<string, OzLidarBasicInfo>("AccessLidar", name);
        }

        /// <summary>
        /// 在给定时刻生效的反演参数。
        /// </summary>
        public OzComputeParam GetComputeParam(DateTime time)
        {
            return this.Call<DateTime, OzComputeParam>("GetComputeParam", time);
        }

        /// <summary>
        /// 上传反演参数，自此刻起生效。
        /// </summary>
        public bool UploadDefaultAlgrithmParams(OzComputeParam param)
        {
            return this.Call<OzComputeParam, bool>("UploadDefaultAlgrithmParams", param);
        }

        /// <summary>
        /// 开始查询 from 至 to 的原始记录；BoundType.Time 不含 to，Closed 含 to。
        /// </summary>
        public void BeginQueryOzRawData(DateTime from, DateTime to, BoundType bound)
        {
            this.Call<QueryRange, bool>("BeginQueryRawData", new QueryRange() { From = from, To = to, Bound = bound });
        }

        /// <summary>
        /// 查询范围内的下一条原始记录，按时间先后；取完得到 null。边界已在 Begin 时给定。
        /// </summary>
        public OzDataRawBin GetNextOzRawData(BoundType bound)
        {
            return this.Call<string, OzDataRawBin>("GetNextRawData", null);
        }

        /// <summary>
        /// 开始查询 from 至 to 的运行状态；BoundType.Time 不含 to，Closed 含 to。
        /// </summary>
        public void BeginQueryLidarStateData(DateTime from, DateTime to, BoundType bound)
        {
            this.Call<QueryRange, bool>("BeginQueryStateData", new QueryRange() { From = from, To = to, Bound = bound });
        }

        /// <summary>
        /// 查询范围内的下一条运行状态，按时间先后；取完得到 null。边界已在 Begin 时给定。
        /// </summary>
        public LidarStateData GetNextLidarStateData(BoundType bound)
        {
            return this.Call<string, LidarStateData>("GetNextStateData", null);
        }

        /// <summary>
        /// 未连接时得到 default(TReply)。
        /// </summary>
        private TReply Call<TRequest, TReply>(string operation, TRequest request)
        {
            return this._channel == null ? default(TReply) : this._channel.Call<TRequest, TReply>(operation, request);
        }
    }
}
