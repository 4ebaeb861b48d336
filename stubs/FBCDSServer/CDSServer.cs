// Stand-in for the licence, statistics and update servers the recorder talks to (FBConst.CDSUrl,
// FBConst.CDSStatUrl and the update check), on http://localhost:<port>/:
//   POST api/licence/getlicence, api/licence/createguestlicence: always refused, never a licence;
//   POST api/stats/AddUsageStat, AddMovieStat, AddCommonStat: each body appended as one JSON line
//        to <data folder>/<name>.jsonl, answered with success;
//   GET  update/manifest.json: {"Version","Url"} of the highest FBRecorderSetup-<version>.exe in
//        the updates folder; GET update/<file>: that file.
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace FBCDSServer
{
    public class CDSServer
    {
        // The answer codes the clients read: LicenceDetailsResults and Add*StatResults.
        const int ResultSuccess = 0;
        const int ResultInvalidData = 1;
        const int ResultLicenceNotFound = 2;

        const string SetupPrefix = "FBRecorderSetup-";
        const string SetupExtension = ".exe";

        HttpListener listener;
        Thread listenThread;

        public string DataFolder { get; }
        public string UpdatesFolder { get; }

        /// <summary>
        /// http://localhost:port without a trailing slash, as FBConst.CDSUrl and CDSStatUrl take it.
        /// </summary>
        public string Url { get; private set; }

        public CDSServer(string dataFolder, string updatesFolder)
        {
            DataFolder = dataFolder;
            UpdatesFolder = updatesFolder;
        }

        /// <summary>
        /// Starts listening on localhost; port 0 takes a free port. Url tells where it listens.
        /// </summary>
        public void Start(int port = 0)
        {
            if (port == 0)
            {
                var probe = new TcpListener(IPAddress.Loopback, 0);
                probe.Start();
                port = ((IPEndPoint)probe.LocalEndpoint).Port;
                probe.Stop();
            }
            Url = "http://localhost:" + port;
            listener = new HttpListener();
            listener.Prefixes.Add(Url + "/");
            listener.Start();
            listenThread = new Thread(Listen) { IsBackground = true, Name = "FBCDSServer" };
            listenThread.Start();
        }

        public void Stop()
        {
            listener.Close();
            listenThread.Join();
        }

        void Listen()
        {
            while (true)
            {
                HttpListenerContext context;
                try
                {
                    context = listener.GetContext();
                }
                catch (Exception)
                {
                    // Stop closed the listener.
                    return;
                }
                try
                {
                    Handle(context);
                }
                catch (Exception ex)
                {
                    Console.WriteLine("{0} {1}: {2}", context.Request.HttpMethod, context.Request.Url, ex.Message);
                    context.Response.StatusCode = 500;
                }
                context.Response.Close();
            }
        }

        void Handle(HttpListenerContext context)
        {
            HttpListenerRequest request = context.Request;
            string path = request.Url.AbsolutePath.Trim('/');

            if (request.HttpMethod == "POST")
            {
                string body;
                using (var reader = new StreamReader(request.InputStream, request.ContentEncoding))
                    body = reader.ReadToEnd();
                JObject json = ParseObject(body);

                switch (path.ToLowerInvariant())
                {
                    case "api/licence/getlicence":
                        // LicenceDetailsResult without ProductLicence: the client reports an invalid key.
                        WriteJson(context, new { Result = HasText(json, "LicenceKey") ? ResultLicenceNotFound : ResultInvalidData });
                        return;
                    case "api/licence/createguestlicence":
                        // GuestLicenceResult without LicenceKey: no guest licence is ever made.
                        WriteJson(context, new { Result = HasText(json, "HardwareId") ? ResultLicenceNotFound : ResultInvalidData });
                        return;
                    case "api/stats/addusagestat":
                        WriteJson(context, new { Result = StoreStat(json, "UsageStats", JTokenType.Array, "AddUsageStat") });
                        return;
                    case "api/stats/addmoviestat":
                        WriteJson(context, new { Result = StoreStat(json, "MovieStats", JTokenType.Array, "AddMovieStat") });
                        return;
                    case "api/stats/addcommonstat":
                        WriteJson(context, new { Result = StoreStat(json, "CommonStat", JTokenType.Object, "AddCommonStat") });
                        return;
                }
            }
            else if (request.HttpMethod == "GET" && path.StartsWith("update/", StringComparison.OrdinalIgnoreCase))
            {
                string fileName = Path.GetFileName(Uri.UnescapeDataString(path.Substring("update/".Length)));
                if (fileName.Equals("manifest.json", StringComparison.OrdinalIgnoreCase))
                {
                    string setupFile = FindNewestSetup(out Version version);
                    if (setupFile != null)
                    {
                        string baseUrl = request.Url.GetLeftPart(UriPartial.Authority);
                        WriteJson(context, new { Version = version.ToString(), Url = baseUrl + "/update/" + Uri.EscapeDataString(setupFile) });
                        return;
                    }
                }
                else
                {
                    string filePath = Path.Combine(UpdatesFolder, fileName);
                    if (File.Exists(filePath))
                    {
                        byte[] data = File.ReadAllBytes(filePath);
                        context.Response.ContentType = "application/octet-stream";
                        context.Response.ContentLength64 = data.Length;
                        context.Response.OutputStream.Write(data, 0, data.Length);
                        return;
                    }
                }
            }

            context.Response.StatusCode = 404;
        }

        static JObject ParseObject(string body)
        {
            try
            {
                return JToken.Parse(body) as JObject;
            }
            catch (JsonReaderException)
            {
                return null;
            }
        }

        static bool HasText(JObject json, string name)
        {
            return json?[name]?.Type == JTokenType.String && ((string)json[name]).Length > 0;
        }

        /// <summary>
        /// Appends the request to <data folder>/<fileName>.jsonl when it carries the stat member.
        /// </summary>
        int StoreStat(JObject json, string statMember, JTokenType statType, string fileName)
        {
            if (json?[statMember]?.Type != statType)
                return ResultInvalidData;
            Directory.CreateDirectory(DataFolder);
            File.AppendAllText(Path.Combine(DataFolder, fileName + ".jsonl"), json.ToString(Formatting.None) + "\n", Encoding.UTF8);
            return ResultSuccess;
        }

        /// <summary>
        /// The FBRecorderSetup-<version>.exe of the updates folder with the highest version, or null.
        /// </summary>
        string FindNewestSetup(out Version version)
        {
            version = null;
            string newest = null;
            if (!Directory.Exists(UpdatesFolder))
                return null;
            foreach (string file in Directory.GetFiles(UpdatesFolder, SetupPrefix + "*" + SetupExtension).Select(Path.GetFileName))
            {
                string text = file.Substring(SetupPrefix.Length, file.Length - SetupPrefix.Length - SetupExtension.Length);
                if (Version.TryParse(text, out Version fileVersion) && (version == null || fileVersion > version))
                {
                    version = fileVersion;
                    newest = file;
                }
            }
            return newest;
        }

        static void WriteJson(HttpListenerContext context, object answer)
        {
            byte[] data = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(answer));
            context.Response.ContentType = "application/json; charset=utf-8";
            context.Response.ContentLength64 = data.Length;
            context.Response.OutputStream.Write(data, 0, data.Length);
        }
    }
}
