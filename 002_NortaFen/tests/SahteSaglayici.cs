/*
 * Serves a fake invoice provider with HttpListener on a free loopback port: each request is
 * recorded as method and path, its body kept in Yuk, and its answer picked from the API key, the
 * path and the status fields a test sets. The loop runs on the thread pool until Dispose closes
 * the listener.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace NortaFen.Tests;

/// <summary>Test helper: an İşim360 provider on a loopback port whose answers each test sets.</summary>
public sealed class SahteSaglayici : IDisposable
{
    private readonly HttpListener _dinleyici = new();
    public List<string> Istekler { get; } = new();
    public HashSet<string> Kayitli { get; } = new() { "1234567890" };
    public int SorguDurumu { get; set; }          // 0: from Kayitli
    public int GonderDurumu { get; set; } = 200;
    public string GonderGovdesi { get; set; } = "{\"invoiceNumber\":\"WLV2026000000001\"}";
    public string Adres { get; }
    public string Yuk { get; private set; } = "";

    public SahteSaglayici()
    {
        Adres = $"http://127.0.0.1:{BosKapi()}";
        _dinleyici.Prefixes.Add(Adres + "/");
        _dinleyici.Start();
        _ = Task.Run(Dongu);
    }

    public static int BosKapi()
    {
        var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        int kapi = ((IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        return kapi;
    }

    private async Task Dongu()
    {
        while (_dinleyici.IsListening)
        {
            HttpListenerContext b;
            try { b = await _dinleyici.GetContextAsync(); }
            catch (Exception) { return; }
            string yol = b.Request.Url!.AbsolutePath;
            lock (Istekler) Istekler.Add(b.Request.HttpMethod + " " + yol);
            // Overwritten by every request, the lookup GET included, so after a lookup and an
            // outbox post it holds the outbox body.
            Yuk = new StreamReader(b.Request.InputStream).ReadToEnd();
            int durum; string govde = "{}";
            // A wrong x-api-key gets 401 whatever the path.
            if (b.Request.Headers["x-api-key"] != "anahtar") durum = 401;
            else if (yol == "/v1/gibuser/getuser")
                durum = SorguDurumu != 0 ? SorguDurumu : Kayitli.Contains(b.Request.QueryString["identifier"]!) ? 200 : 404;
            else { durum = GonderDurumu; govde = GonderGovdesi; }
            byte[] veri = Encoding.UTF8.GetBytes(govde);
            b.Response.StatusCode = durum;
            b.Response.OutputStream.Write(veri);
            b.Response.Close();
        }
    }

    public void Dispose() => _dinleyici.Close();
}
