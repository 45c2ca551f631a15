// Stand-in for the AURORA patch feed server, for tests and tries on this machine; not the real server.
// "publish" turns a folder of game files into a signed feed folder (content/<sha256>, manifest.json and
// manifest.sig, freshness.json and freshness.sig); "serve" serves a feed folder over HTTP on 127.0.0.1
// the way PatchEngine and ReliableTransfer read it. It signs with signing-key.xml, the private half of
// the test key whose public half the installer and launcher embed as Aurora.PublicKey.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web.Script.Serialization;

namespace PatchFeedStandIn {
    public static class PatchFeed {
        public const string LoginHost = "127.0.0.1";
        public const int LoginPort = 12000;
        public static int Main(string[] args) {
            if (args.Length >= 4 && args.Length <= 6 && args[0] == "publish") {
                Publish(args[1], args[2], long.Parse(args[3]), args.Length > 4 ? args[4] : LoginHost, args.Length > 5 ? int.Parse(args[5]) : LoginPort);
                Console.WriteLine("Published version " + args[3] + " of " + args[1] + " to " + args[2]); return 0;
            }
            if (args.Length == 3 && args[0] == "serve") {
                using (new FeedServer(args[1], int.Parse(args[2]))) { Console.WriteLine("Serving " + args[1] + " at http://127.0.0.1:" + args[2] + "/ until stopped (Ctrl+C)."); Thread.Sleep(Timeout.Infinite); }
            }
            Console.Error.WriteLine("usage: PatchFeed publish <game folder> <feed folder> <version> [login host] [login port]\n       PatchFeed serve <feed folder> <port>");
            return 2;
        }
        /// <summary>
        /// Adds the folder's files to content/ and makes its manifest the feed's current release.
        /// </summary>
        public static void Publish(string game, string feed, long version, string loginHost = LoginHost, int loginPort = LoginPort) {
            string content = Path.Combine(feed, "content"), top = Path.GetFullPath(game).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            Directory.CreateDirectory(content);
            var files = new List<object>();
            foreach (string file in Directory.GetFiles(top, "*", SearchOption.AllDirectories).OrderBy(f => f, StringComparer.Ordinal)) {
                string hash; using (var stream = File.OpenRead(file)) using (var sha = SHA256.Create()) hash = Hex(sha.ComputeHash(stream));
                File.Copy(file, Path.Combine(content, hash), true);
                files.Add(new Dictionary<string, object> { { "path", file.Substring(top.Length).Replace(Path.DirectorySeparatorChar, '/') }, { "sha256", hash }, { "size", new FileInfo(file).Length } });
            }
            byte[] manifest = Write(feed, "manifest", new Dictionary<string, object> { { "format", 1 }, { "title", "AURORA" }, { "version", version }, { "loginHost", loginHost }, { "loginPort", loginPort }, { "files", files } });
            using (var sha = SHA256.Create()) Write(feed, "freshness", new Dictionary<string, object> { { "format", 1 }, { "version", version }, { "manifestSha256", Hex(sha.ComputeHash(manifest)) } });
        }
        static byte[] Write(string feed, string name, object document) {
            byte[] body = Encoding.UTF8.GetBytes(new JavaScriptSerializer().Serialize(document));
            File.WriteAllBytes(Path.Combine(feed, name + ".json"), body); File.WriteAllBytes(Path.Combine(feed, name + ".sig"), Sign(body));
            return body;
        }
        /// <summary>
        /// RSA PKCS#1 v1.5 signature of the SHA-256 of data, with signing-key.xml.
        /// </summary>
        public static byte[] Sign(byte[] data) {
            using (var reader = new StreamReader(typeof(PatchFeed).Assembly.GetManifestResourceStream("signing-key.xml")))
            using (var rsa = new RSACryptoServiceProvider()) { rsa.PersistKeyInCsp = false; rsa.FromXmlString(reader.ReadToEnd()); return rsa.SignData(data, "SHA256"); }
        }
        static string Hex(byte[] hash) { return BitConverter.ToString(hash).Replace("-", "").ToLowerInvariant(); }
    }

    /// <summary>
    /// Serves a feed folder: a missing file gives 404. For content/&lt;sha256&gt;, a Range "bytes=N-" whose
    /// If-Range tag is that quoted sha256 gives 206 from byte N; any other request gives 200 and the whole file.
    /// </summary>
    public sealed class FeedServer : IDisposable {
        readonly HttpListener listener = new HttpListener();
        readonly string folder;
        public FeedServer(string folder, int port) {
            this.folder = Path.GetFullPath(folder).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/"); listener.Start();
            new Thread(Accept) { IsBackground = true }.Start();
        }
        void Accept() {
            while (true) {
                HttpListenerContext context;
                try { context = listener.GetContext(); } catch (Exception) { return; }
                ThreadPool.QueueUserWorkItem(delegate { Answer(context); });
            }
        }
        void Answer(HttpListenerContext context) {
            HttpListenerRequest request = context.Request; HttpListenerResponse response = context.Response;
            try {
                string name = Uri.UnescapeDataString(request.Url.AbsolutePath).TrimStart('/'), path = Path.GetFullPath(Path.Combine(folder, name));
                if (!path.StartsWith(folder, StringComparison.Ordinal) || !File.Exists(path)) { response.StatusCode = 404; return; }
                using (var file = File.OpenRead(path)) {
                    long start = 0; Match range = Regex.Match(request.Headers["Range"] ?? "", "^bytes=(\\d+)-$");
                    if (range.Success && name.StartsWith("content/", StringComparison.Ordinal) && request.Headers["If-Range"] == "\"" + name.Substring(8) + "\"") {
                        start = long.Parse(range.Groups[1].Value);
                        if (start >= file.Length) { response.StatusCode = 416; return; }
                        response.StatusCode = 206; response.AddHeader("Content-Range", "bytes " + start + "-" + (file.Length - 1) + "/" + file.Length);
                    }
                    file.Position = start; response.ContentLength64 = file.Length - start; file.CopyTo(response.OutputStream);
                }
            } catch (Exception) {
                // The client went away; its next request starts again.
            } finally { try { response.Close(); } catch (Exception) { } }
        }
        public void Dispose() { listener.Close(); }
    }
}
