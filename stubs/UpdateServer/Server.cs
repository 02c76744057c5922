// Stand-in for the maker's update server, which can't be had: answers Branelor.WebUpdate from this machine
// (loopback only) with the newest version it is given.
//   GET /<product>           -> {"Version":"<newest>","DownloadUrl":"http://127.0.0.1:<port>/download/<product>_<newest>.exe"}
//   GET /download/<file>     -> a small placeholder file
// Run alone: dotnet run --project stubs/UpdateServer -- <newest version> [port]
using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;

namespace UpdateServer
{
    public class Server : IDisposable
    {
        private readonly HttpListener listener = new HttpListener();
        private readonly string newestVersion;

        /// <summary>
        /// Starts serving on 127.0.0.1, on the given port or (0) a free one.
        /// </summary>
        public Server(string newestVersion, int port = 0)
        {
            this.newestVersion = newestVersion;
            if (port == 0)
            {
                var probe = new TcpListener(IPAddress.Loopback, 0);
                probe.Start();
                port = ((IPEndPoint)probe.LocalEndpoint).Port;
                probe.Stop();
            }
            Address = "http://127.0.0.1:" + port + "/";
            listener.Prefixes.Add(Address);
            listener.Start();
            Task.Run(Serve);
        }

        /// <summary>
        /// The base address to give to Branelor.WebUpdate.
        /// </summary>
        public string Address { get; private set; }

        private async Task Serve()
        {
            while (true)
            {
                HttpListenerContext context;
                try
                {
                    context = await listener.GetContextAsync();
                }
                catch (Exception ex) when (ex is HttpListenerException || ex is ObjectDisposedException)
                {
                    return; // stopped
                }

                string path = context.Request.Url.AbsolutePath.Trim('/');
                byte[] body = path.StartsWith("download/")
                    ? Encoding.UTF8.GetBytes("update " + newestVersion)
                    : JsonSerializer.SerializeToUtf8Bytes(new { Version = newestVersion, DownloadUrl = Address + "download/" + path + "_" + newestVersion + ".exe" });
                context.Response.OutputStream.Write(body, 0, body.Length);
                context.Response.Close();
            }
        }

        public void Dispose()
        {
            listener.Close();
        }

        public static void Main(string[] args)
        {
            using (var server = new Server(args[0], args.Length > 1 ? int.Parse(args[1]) : 8080))
            {
                Console.WriteLine("Update server stand-in at " + server.Address + " (set BRANELOR_WEBUPDATE_SERVER to it); Enter stops.");
                Console.ReadLine();
            }
        }
    }
}
