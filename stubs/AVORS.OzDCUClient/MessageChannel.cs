// Stand-in for the wire protocol of the lidar device's link and the cloud service, written from their callers:
// requests and replies framed here and shared by the clients (DCUProxy, OzMX) and the stand-in server (OzStandIn).
using System;
using System.IO;
using System.Text;
using AVORS.OzData;
using LidarWare.Tools;

namespace AVORS.OzDCUClient
{
    /// <summary>
    /// 一条连接上的请求与应答。每条消息是操作名与 XML 载荷（经 Serializer 序列化，空串表示 null），
    /// 两者都写作带长度前缀的 UTF-8 字符串。
    /// </summary>
    public class MessageChannel
    {
        private readonly BinaryReader _reader;
        private readonly BinaryWriter _writer;
        private string _payload;

        public MessageChannel(Stream stream)
        {
            this._reader = new BinaryReader(stream, Encoding.UTF8);
            this._writer = new BinaryWriter(stream, Encoding.UTF8);
        }

        /// <summary>
        /// 写出一条消息；payload 为 null 时载荷为空。
        /// </summary>
        public void Write<T>(string operation, T payload)
        {
            this._writer.Write(operation);
            this._writer.Write(payload == null ? string.Empty : Serializer.ToXmlString(payload));
            this._writer.Flush();
        }

        /// <summary>
        /// 读入一条消息并返回它的操作名，载荷由 Payload 取出；对方关闭连接时抛出 EndOfStreamException。
        /// </summary>
        public string Read()
        {
            var operation = this._reader.ReadString();
            this._payload = this._reader.ReadString();
            return operation;
        }

        /// <summary>
        /// 最后读入的消息的载荷；空载荷（null 或被拒绝的请求）得到 default(T)。
        /// </summary>
        public T Payload<T>()
        {
            return this._payload.Length == 0 ? default(T) : Serializer.FromXmlString<T>(this._payload);
        }

        /// <summary>
        /// 发出一个请求并返回应答的载荷。
        /// </summary>
        public TReply Call<TRequest, TReply>(string operation, TRequest request)
        {
            this.Write(operation, request);
            this.Read();
            return this.Payload<TReply>();
        }
    }

    /// <summary>
    /// 查询请求的载荷：时间范围与它的边界。
    /// </summary>
    public class QueryRange
    {
        public DateTime From { get; set; }

        public DateTime To { get; set; }

        public BoundType Bound { get; set; }
    }
}
