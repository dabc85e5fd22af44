// Stand-in for the app's server (none can be had here): its start. Takes --port N (default 8080,
// the URL the shipped settings.txt names) and --data DIR (default $POINTMAN_DATA/server, else
// ~/.pointman/server), starts the server, prints its base URL and runs until Ctrl+C.
//   dotnet run --project stubs/PointManServer -- --port 18080 --data /tmp/pms
using System;
using System.Threading;

namespace PointManServer
{
    public static class Program
    {
        public static int Main(string[] aArgs)
        {
            int nPort = 8080;
            string szDataDir = null;
            for (int i = 0; i + 1 < aArgs.Length; i++)
            {
                if (aArgs[i] == "--port")
                {
                    nPort = int.Parse(aArgs[++i]);
                }
                else if (aArgs[i] == "--data")
                {
                    szDataDir = aArgs[++i];
                }
            }

            using (Server oServer = new Server(nPort, szDataDir))
            {
                oServer.Start();
                Console.WriteLine("PointMan server at " + oServer.BaseUrl + " (data: " + oServer.DataDir + ")");
                ManualResetEvent oStop = new ManualResetEvent(false);
                Console.CancelKeyPress += (s, e) =>
                {
                    e.Cancel = true;
                    oStop.Set();
                };
                oStop.WaitOne();
            }
            return 0;
        }
    }
}
