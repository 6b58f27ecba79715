using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using WelvaNix.Cekirdek;
using WelvaNix.Cekirdek.Kablolu;
using WelvaNix.Cekirdek.Windows;
using Xunit;

namespace WelvaNix.Tests
{
    /// <summary>Test helper: the web panel on a loopback port; each test sets its answer.</summary>
    public sealed class SahtePanel
    {
        public static readonly SahtePanel Ortak = new SahtePanel();
        private readonly HttpListener dinleyici = new HttpListener();
        public readonly List<string> Istekler = new List<string>();
        public Func<HttpListenerRequest, string, Tuple<int, string>> Cevap;
        public string Adres { get; private set; }

        private SahtePanel()
        {
            Adres = "http://127.0.0.1:" + Ortam.BosPort();
            dinleyici.Prefixes.Add(Adres + "/");
            dinleyici.Start();
            new Thread(Dongu) { IsBackground = true }.Start();
        }

        private void Dongu()
        {
            while (true)
            {
                var b = dinleyici.GetContext();
                string govde = new StreamReader(b.Request.InputStream, Encoding.UTF8).ReadToEnd();
                lock (Istekler)
                    Istekler.Add(b.Request.HttpMethod + " " + b.Request.Url.AbsolutePath + " " + b.Request.Headers["X-Makine"]
                        + " " + b.Request.Headers["X-Program"] + " " + b.Request.Headers["X-Jeton"] + (govde.Length > 0 ? " " + govde : ""));
                var c = Cevap == null ? Tuple.Create(404, "{}") : Cevap(b.Request, govde);
                if (c == null) { b.Response.Abort(); continue; }
                byte[] veri = Encoding.UTF8.GetBytes(c.Item2);
                b.Response.StatusCode = c.Item1;
                b.Response.OutputStream.Write(veri, 0, veri.Length);
                b.Response.Close();
            }
        }

        public string[] Al()
        {
            lock (Istekler) { var a = Istekler.ToArray(); Istekler.Clear(); return a; }
        }
    }

    public sealed class SahteSistem : ISistemBilgisi
    {
        public bool Eski, Kok;
        public bool EskiWindows { get { return Eski; } }
        public bool KokSertifikaVar() { return Kok; }
    }

    /// <summary>A core as Program.TepsiCalistir builds it, over a fresh folder and a free local port.</summary>
    public sealed class Ortam : IDisposable
    {
        public const string Firma = "{\"firmaId\":\"F-7\",\"firmaAd\":\"Lezzet\",\"bulut\":\"yerel\",\"teknoFatura\":true,\"cihazlar\":[]}";
        public readonly string Kok = Path.Combine(Path.GetTempPath(), "wn-test-" + Guid.NewGuid().ToString("N"));
        public readonly DiskAyarDeposu Depo;
        public readonly SahteSistem Sistem = new SahteSistem();
        public readonly WelvaNixCekirdegi Cekirdek;
        public readonly int Port;
        public static readonly HttpClient Http = new HttpClient { Timeout = TimeSpan.FromSeconds(20) };

        public Ortam(int? port = null, IProgramOrtami programOrtami = null, string panel = null)
        {
            Environment.SetEnvironmentVariable(WelvaNixCekirdegi.PanelDegiskeni, panel ?? SahtePanel.Ortak.Adres);
            SahtePanel.Ortak.Cevap = (r, g) => Tuple.Create(200, Firma);
            SahtePanel.Ortak.Al();
            Depo = new DiskAyarDeposu(Kok);
            Port = port ?? BosPort();
            Depo.Yaz("yerelPort", Port.ToString());
            Cekirdek = new WelvaNixCekirdegi(new CekirdekAyarlari
            {
                MakineKaynagi = new WindowsMakineKaynagi(),
                JetonDeposu = new ProgramJetonDosyalari(Kok),
                CihazSirDeposu = new CihazSirDosyalari(Kok),
                SistemBilgisi = Sistem,
                Depo = Depo,
                Zaman = new SistemZamani(),
                ProgramOrtami = programOrtami
            });
        }

        public static int BosPort()
        {
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        public HttpResponseMessage Gonder(string yol, string govde)
        {
            return Http.PostAsync("http://127.0.0.1:" + Port + yol, new StringContent(govde, Encoding.UTF8, "application/json")).Result;
        }

        public void Tur() { Cekirdek.PanelTuru(CancellationToken.None).Wait(); }

        public void Dispose()
        {
            Cekirdek.Dispose();
            try { Directory.Delete(Kok, true); } catch (IOException) { }
        }

        public static T Alan<T>(object o, string ad)
        {
            return (T)o.GetType().GetField(ad, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(o);
        }
    }

    [CollectionDefinition("cekirdek", DisableParallelization = true)]
    public sealed class CekirdekKoleksiyonu { }
}
