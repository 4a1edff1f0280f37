// Stand-in for the two hosts the program talks to, the lidar device and the cloud service, both serving
// the records of one .ozr data file over the protocol of AVORS.OzDCUClient's MessageChannel.
using System;
using System.Collections.Generic;
using System.Data.SqlServerCe;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using AVORS.OzData;
using AVORS.OzDCUClient;
using AVORS.OzDCUData;
using LidarWare.Tools;

namespace OzStandIn
{
    /// <summary>
    /// The device (127.0.0.1:59386) and the cloud service (127.0.0.1:40347) for one .ozr file. Each port serves
    /// one client at a time; the cloud asks for a log-in with the one account given and refuses other calls
    /// before it (empty reply: null or false).
    /// </summary>
    public class StandInServer : IDisposable
    {
        /// <summary>
        /// The port OzDevProxy connects to.
        /// </summary>
        public const int DevicePort = 59386;

        /// <summary>
        /// The port of the program's CloudServer setting (127.0.0.1:40347).
        /// </summary>
        public const int CloudPort = 40347;

        private readonly string _fileName;
        private readonly string _userName;
        private readonly string _password;
        private readonly List<TcpListener> _listeners = new List<TcpListener>();

        /// <summary>
        /// The parameters uploaded to the cloud, with the time each came.
        /// </summary>
        private readonly List<KeyValuePair<DateTime, OzComputeParam>> _uploadedParams = new List<KeyValuePair<DateTime, OzComputeParam>>();

        public StandInServer(string fileName, string userName, string password)
        {
            this._fileName = fileName;
            this._userName = userName;
            this._password = password;
        }

        /// <summary>
        /// Listens on both ports, each on a background thread.
        /// </summary>
        public void Start()
        {
            this.Listen(DevicePort, false);
            this.Listen(CloudPort, true);
        }

        /// <summary>
        /// Stops listening.
        /// </summary>
        public void Dispose()
        {
            foreach (var listener in this._listeners)
                listener.Stop();
        }

        private void Listen(int port, bool cloud)
        {
            var listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            this._listeners.Add(listener);
            new Thread(() =>
            {
                try
                {
                    while (true)
                    {
                        using (var client = listener.AcceptTcpClient())
                        {
                            try
                            {
                                this.Serve(new MessageChannel(client.GetStream()), cloud);
                            }
                            catch (IOException)
                            {
                                // The client closed the link.
                            }
                            catch (Exception e)
                            {
                                // A request the file could not answer: the link is dropped, the server goes on.
                                Console.Error.WriteLine(e.Message);
                            }
                        }
                    }
                }
                catch (Exception e) when (e is SocketException || e is InvalidOperationException)
                {
                    // Stopped.
                }
            }) { IsBackground = true }.Start();
        }

        /// <summary>
        /// Answers one client's requests until it closes the link.
        /// </summary>
        private void Serve(MessageChannel channel, bool cloud)
        {
            var loggedIn = !cloud;
            var raw = new Queue<OzRawRow>();
            var states = new Queue<LidarStateData>();
            while (true)
            {
                var operation = channel.Read();
                if (cloud && operation == "Login")
                {
                    var account = channel.Payload<string[]>();
                    loggedIn = account[0] == this._userName && account[1] == this._password;
                    channel.Write(operation, loggedIn);
                    continue;
                }
                if (!loggedIn)
                {
                    channel.Write<string>(operation, null);
                    continue;
                }
                switch (operation)
                {
                    case "Connect" when !cloud:
                        channel.Write(operation, this.Open(file => this.Info(file)));
                        break;
                    case "AccessLidar" when cloud:
                        var info = this.Open(file => this.Info(file));
                        channel.Write(operation, info.DevName == channel.Payload<string>() ? info : null);
                        break;
                    case "GetComputeParam":
                        channel.Write(operation, cloud ? this.CloudParam(channel.Payload<DateTime>()) : this.Open(file => this.FileParam(file)));
                        break;
                    case "SetDefaultComputeParam" when !cloud:
                        var param = channel.Payload<OzComputeParam>();
                        channel.Write(operation, this.Open(file =>
                        {
                            file.Oz_dev.Single().ComputingParam = Serializer.ToXmlString(param);
                            file.SubmitChanges();
                            return true;
                        }));
                        break;
                    case "UploadDefaultAlgrithmParams" when cloud:
                        this._uploadedParams.Add(new KeyValuePair<DateTime, OzComputeParam>(DateTime.Now, channel.Payload<OzComputeParam>()));
                        channel.Write(operation, true);
                        break;
                    case "BeginQueryRawData":
                        raw = this.Query(channel.Payload<QueryRange>(), file => file.Oz_raw, r => r.AcquiredAt);
                        channel.Write(operation, true);
                        break;
                    case "GetNextRawData":
                        channel.Write(operation, raw.Count > 0 ? raw.Dequeue() : null);
                        break;
                    case "BeginQueryStateData":
                        states = this.Query(channel.Payload<QueryRange>(), file => file.Oz_running_param.Select(this.ToState), s => s.AcquiredAt);
                        channel.Write(operation, true);
                        break;
                    case "GetNextStateData":
                        channel.Write(operation, states.Count > 0 ? states.Dequeue() : null);
                        break;
                    default:
                        channel.Write<string>(operation, null);
                        break;
                }
            }
        }

        /// <summary>
        /// The records of a table in the range, in time order: BoundType.Time leaves the end out, Closed takes it in.
        /// </summary>
        private Queue<T> Query<T>(QueryRange range, Func<OzRawDBFile, IEnumerable<T>> table, Func<T, DateTime> time)
        {
            return this.Open(file => new Queue<T>(table(file)
                .Where(r => time(r) >= range.From && (time(r) < range.To || (range.Bound == BoundType.Closed && time(r) == range.To)))
                .OrderBy(time)));
        }

        /// <summary>
        /// Opens the served file for one piece of work.
        /// </summary>
        private T Open<T>(Func<OzRawDBFile, T> work)
        {
            var builder = new SqlCeConnectionStringBuilder() { DataSource = this._fileName };
            using (var file = new OzRawDBFile(new SqlCeConnection(builder.ConnectionString)))
            {
                return work(file);
            }
        }

        private OzLidarBasicInfo Info(OzRawDBFile file)
        {
            var dev = file.Oz_dev.Single();
            return new OzLidarBasicInfo() { DevID = dev.DevID, DevName = dev.DevName };
        }

        /// <summary>
        /// The file's parameters, or the defaults where it holds none.
        /// </summary>
        private OzComputeParam FileParam(OzRawDBFile file)
        {
            var xml = file.Oz_dev.Single().ComputingParam;
            return string.IsNullOrEmpty(xml) ? new OzComputeParam() : Serializer.FromXmlString<OzComputeParam>(xml);
        }

        /// <summary>
        /// The last parameters uploaded at or before the time, else the file's.
        /// </summary>
        private OzComputeParam CloudParam(DateTime time)
        {
            var uploaded = this._uploadedParams.LastOrDefault(p => p.Key <= time);
            return uploaded.Value ?? this.Open(file => this.FileParam(file));
        }

        private LidarStateData ToState(OzRunningParamRow row)
        {
            return new LidarStateData()
            {
                AcquiredAt = row.AcquiredAt,
                GasPressure = row.Gas_pressure,
                LaserEnergy = row.Laser_energy,
                DeviceHumidity = row.Dev_humidity,
                DeviceTemperature = row.Dev_temperature,
                Humidity = row.Env_humidity,
                Temperature = row.Env_temperature,
                Baro = row.Env_baro,
                WindDirection = row.Env_wind_direction,
                WindSpeed = row.Env_wind_speed,
                CoolerTemperature = row.Cooler_temperature,
                CrystalTemperature = row.Crystal_temperature,
                DevConsumption = row.Dev_Consumption,
            };
        }
    }
}
