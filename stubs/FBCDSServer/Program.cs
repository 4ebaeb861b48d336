// Stand-in for the licence, statistics and update servers the recorder talks to (FBConst.CDSUrl,
// FBConst.CDSStatUrl and the update check); runs CDSServer on this machine.
using System;
using System.IO;

namespace FBCDSServer
{
    class Program
    {
        /// <summary>
        /// FBCDSServer.exe [port] [data folder] [updates folder]; port 8731, folders "data" and
        /// "updates" beside the exe by default. Runs until Enter is pressed.
        /// </summary>
        static void Main(string[] args)
        {
            string exeFolder = AppDomain.CurrentDomain.BaseDirectory;
            int port = args.Length > 0 ? int.Parse(args[0]) : 8731;
            string dataFolder = args.Length > 1 ? args[1] : Path.Combine(exeFolder, "data");
            string updatesFolder = args.Length > 2 ? args[2] : Path.Combine(exeFolder, "updates");

            var server = new CDSServer(dataFolder, updatesFolder);
            server.Start(port);
            Console.WriteLine("Listening on {0}/ (data: {1}, updates: {2}); press Enter to stop", server.Url, dataFolder, updatesFolder);
            Console.ReadLine();
            server.Stop();
        }
    }
}
