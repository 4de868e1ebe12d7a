// Stand-in for the servers the launcher talks to, which cannot be had here: one HTTP server on
// 127.0.0.1 with the update server (/maj/), the sign-in server (/auth/) and the site's feed
// (/launcher/feed.php). Its TCP port also answers the launcher's ping.
//   mono Serveur.exe --port 8470 --maj DOSSIER [--hd data/hd/] [--std data/std/] [--comptes comptes.json] [--sessions sessions.json] [--flux flux.json]
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

namespace Stubs
{
    public sealed class Serveur : IDisposable
    {
        private readonly HttpListener listener = new HttpListener();
        private readonly Dictionary<string, string> options;
        private readonly Maj maj;
        private readonly Auth auth;
        internal static readonly JavaScriptSerializer Json = new JavaScriptSerializer();
        public int Port { get; }

        public Serveur(Dictionary<string, string> options)
        {
            this.options = options;
            Port = int.Parse(Option("port", "8470"));
            string here = AppDomain.CurrentDomain.BaseDirectory;
            maj = new Maj(Option("maj", Path.Combine(here, "publie")), Option("hd", "data/hd/"), Option("std", "data/std/"), Path.Combine(here, "cle-privee.xml"));
            auth = new Auth(Option("comptes", Path.Combine(here, "comptes.json")), Option("sessions", null));
            listener.Prefixes.Add("http://127.0.0.1:" + Port + "/");
        }

        public string Option(string name, string def) { return options.TryGetValue(name, out string v) ? v : def; }

        public void Start()
        {
            listener.Start();
            new Thread(() =>
            {
                while (listener.IsListening)
                {
                    HttpListenerContext c;
                    try { c = listener.GetContext(); } catch (Exception) { return; }
                    ThreadPool.QueueUserWorkItem(_ => Serve(c));
                }
            }) { IsBackground = true }.Start();
        }

        private void Serve(HttpListenerContext c)
        {
            string path = c.Request.Url.AbsolutePath;
            try
            {
                if (path.StartsWith("/maj/")) maj.Serve(c, Uri.UnescapeDataString(path.Substring(5)));
                else if (path.StartsWith("/auth/")) auth.Serve(c, path.Substring(6));
                else if (path == "/launcher/feed.php") Send(c, 200, File.ReadAllBytes(Option("flux", Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "flux.json"))), "application/json");
                else Send(c, 404, Encoding.UTF8.GetBytes("introuvable"), "text/plain");
            }
            catch (Exception e)
            {
                Console.Error.WriteLine(path + " : " + e);
                try { Send(c, 500, Encoding.UTF8.GetBytes(e.Message), "text/plain"); } catch (Exception) { }
            }
        }

        internal static void Send(HttpListenerContext c, int status, byte[] body, string type)
        {
            c.Response.StatusCode = status;
            c.Response.ContentType = type;
            c.Response.ContentLength64 = body.Length;
            c.Response.OutputStream.Write(body, 0, body.Length);
            c.Response.Close();
        }

        public void Dispose() { listener.Close(); }

        static void Main(string[] args)
        {
            var options = new Dictionary<string, string>();
            for (int i = 0; i + 1 < args.Length; i += 2) options[args[i].TrimStart('-')] = args[i + 1];
            var server = new Serveur(options);
            server.Start();
            Console.WriteLine("Serveur prêt sur http://127.0.0.1:" + server.Port + "/");
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
