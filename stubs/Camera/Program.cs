// Starts the stand-in camera (see Camera.cs) until the process is stopped; for the tests and the
// example only.
using System;
using System.Threading;

namespace Stubs
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            string user = "admin", password = "admin", name = "Stand-in Camera";
            int port = 8080;
            double clockOffset = 0;

            for (int i = 0; i + 1 < args.Length; i += 2)
            {
                switch (args[i])
                {
                    case "--user": user = args[i + 1]; break;
                    case "--password": password = args[i + 1]; break;
                    case "--name": name = args[i + 1]; break;
                    case "--port": port = int.Parse(args[i + 1]); break;
                    case "--clock-offset": clockOffset = double.Parse(args[i + 1]); break;
                    default:
                        Console.Error.WriteLine("usage: Camera.exe [--user U] [--password P] [--name N] [--port 8080] [--clock-offset SECONDS]");
                        return 2;
                }
            }

            new Camera(user, password, name, port, clockOffset).Start();
            Console.WriteLine("Stand-in camera '" + name + "' on udp 127.0.0.1:3702 and http://127.0.0.1:" + port + "/onvif/device_service");
            Thread.Sleep(Timeout.Infinite);
            return 0;
        }
    }
}
