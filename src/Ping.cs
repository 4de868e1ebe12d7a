/*
 * Measures latency to the game server as the time needed to open a TCP connection. Host and port
 * come from Config; the client's XML data file is read only when the configured host is empty.
 * MeasureAsync connects with a three-second cap and returns null when nothing is configured or the
 * server cannot be reached.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace MelvaVia
{
/// <summary>Latence vers le serveur de jeu : connexion TCP vers l'hôte et le port configurés ou lus dans clientdaro.xml.</summary>
public sealed class Pinger
{
    readonly string host;
    readonly int port;

    public Pinger(Config cfg)
    {
        host = cfg.ServerHost;
        port = cfg.ServerPort;
        // The XML only replaces values it contains, so a missing <port> keeps the configured port
        // and Configured still needs it to be above 0.
        if (string.IsNullOrEmpty(host))
            ReadClientInfo(Path.Combine(cfg.ClientDir, "data", "clientdaro.xml"), ref host, ref port);
    }

    public bool Configured { get { return !string.IsNullOrEmpty(host) && port > 0; } }

    /// <summary>Extrait <address>/<port> du clientdaro.xml (Windows-1252, hors DTD distante).</summary>
    static void ReadClientInfo(string file, ref string host, ref int port)
    {
        try
        {
            if (!File.Exists(file)) return;
            // Regex matching takes the first <address> and <port> only, without parsing the
            // document as XML.
            string xml = File.ReadAllText(file, Encoding.GetEncoding(1252));
            Match address = Regex.Match(xml, @"<address>\s*([^<\s]+)\s*</address>", RegexOptions.IgnoreCase);
            Match number = Regex.Match(xml, @"<port>\s*(\d+)\s*</port>", RegexOptions.IgnoreCase);
            if (address.Success) host = address.Groups[1].Value;
            // Errors are logged and leave what was read so far: an overflowing port throws after
            // host has already been replaced.
            if (number.Success) port = int.Parse(number.Groups[1].Value);
        }
        catch (Exception ex) { Log.Write("clientinfo : " + ex.Message); }
    }

    /// <summary>Temps de connexion TCP en ms, null si injoignable (3 s max).</summary>
    public async Task<int?> MeasureAsync()
    {
        if (!Configured) return null;
        using (TcpClient tcp = new TcpClient())
        {
            Stopwatch clock = Stopwatch.StartNew();
            Task connection = tcp.ConnectAsync(host, port);
            // A timeout or a failed connect gives null; the result is at least 1 ms, so a very
            // fast connect never reports 0.
            if (await Task.WhenAny(connection, Task.Delay(3000)).ConfigureAwait(false) != connection
                || connection.IsFaulted)
                return null;
            return (int)Math.Max(1, clock.ElapsedMilliseconds);
        }
    }
}
}
