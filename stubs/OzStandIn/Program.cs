// Stand-in host for the lidar device and the cloud service: serves one .ozr file until stopped.
using System;
using System.Threading;

namespace OzStandIn
{
    public static class Program
    {
        /// <summary>
        /// OzStandIn FILE.ozr USER PASSWORD
        /// </summary>
        public static int Main(string[] args)
        {
            if (args.Length != 3)
            {
                Console.Error.WriteLine("usage: OzStandIn FILE.ozr USER PASSWORD");
                return 1;
            }
            using (var server = new StandInServer(args[0], args[1], args[2]))
            {
                server.Start();
                Console.WriteLine("device 127.0.0.1:{0}, cloud 127.0.0.1:{1}; Ctrl+C to stop", StandInServer.DevicePort, StandInServer.CloudPort);
                Thread.Sleep(Timeout.Infinite);
            }
            return 0;
        }
    }
}
