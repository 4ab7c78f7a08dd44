// Stand-in for the maker's download and UPE hosts (the cloud in CloudLinks): a small HTTP file server on 127.0.0.1.
// Usage: mono Evritra.Vantage.CloudServer.exe FOLDER   (it listens on a free port)
// Its first line of output is its base URL, e.g. http://127.0.0.1:PORT. GET answers a file of FOLDER with an ETag
// (SHA-256 of its content) and Last-Modified, 304 when If-None-Match names that ETag, 404 when there is no such file.
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Threading;

namespace Evritra.Vantage.CloudServer
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length < 1 || !Directory.Exists(args[0]))
            {
                Console.Error.WriteLine("usage: Evritra.Vantage.CloudServer FOLDER");
                return 2;
            }
            var root = Path.GetFullPath(args[0]).TrimEnd('/') + "/";
            var port = FreePort();

            var baseUrl = $"http://127.0.0.1:{port}";
            var listener = new HttpListener();
            listener.Prefixes.Add(baseUrl + "/");
            listener.Start();
            Console.WriteLine(baseUrl);
            Console.Out.Flush();

            while (listener.IsListening)
            {
                var context = listener.GetContext();
                ThreadPool.QueueUserWorkItem(_ => Answer(context, root));
            }
            return 0;
        }

        private static int FreePort()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        private static void Answer(HttpListenerContext context, string root)
        {
            var request = context.Request;
            var response = context.Response;
            try
            {
                if (request.HttpMethod != "GET")
                {
                    response.StatusCode = 405;
                    return;
                }

                var relative = Uri.UnescapeDataString(request.Url.AbsolutePath).TrimStart('/');
                var path = Path.GetFullPath(Path.Combine(root, relative));
                if (!path.StartsWith(root, StringComparison.Ordinal) || !File.Exists(path))
                {
                    response.StatusCode = 404;
                    return;
                }

                var content = File.ReadAllBytes(path);
                string etag;
                using (var sha = SHA256.Create())
                {
                    etag = "\"" + BitConverter.ToString(sha.ComputeHash(content)).Replace("-", "").ToLowerInvariant() + "\"";
                }
                response.Headers["ETag"] = etag;
                response.Headers["Last-Modified"] = File.GetLastWriteTimeUtc(path).ToString("R");

                var ifNoneMatch = request.Headers["If-None-Match"];
                if (ifNoneMatch != null && ifNoneMatch.Split(',').Any(t => t.Trim() == etag))
                {
                    response.StatusCode = 304;
                    return;
                }

                response.StatusCode = 200;
                response.ContentLength64 = content.Length;
                response.OutputStream.Write(content, 0, content.Length);
            }
            catch (Exception e)
            {
                Console.Error.WriteLine($"{request.HttpMethod} {request.Url}: {e.Message}");
                try { response.StatusCode = 500; } catch (InvalidOperationException) { }
            }
            finally
            {
                response.Close();
            }
        }
    }
}
