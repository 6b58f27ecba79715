/*
 * Builds the test world for the WelvaNix core: a fake web panel served over raw TCP on a loopback
 * port, a settable clock, fixed system answers, and Ortam, which wires a real core to a fresh
 * folder, a free local port and that panel. A test makes an Ortam, posts to the core's port with
 * Gonder, runs one panel round with Tur and takes what the panel recorded with Al, while Alan
 * reads private fields by reflection. Tests sharing the one panel sit in a single non-parallel
 * collection.
 */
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
    /// <summary>
    /// Test helper: the web panel on a loopback port; each test sets its answer by path and body. A null
    /// answer closes the connection after the request was read: the answer is lost.
    /// </summary>
    public sealed class SahtePanel
    {
        /// <summary>
        /// One panel for the whole run; every Ortam points its core here and resets Cevap, so tests
        /// using it must not overlap.
        /// </summary>
        public static readonly SahtePanel Ortak = new SahtePanel();
        private readonly TcpListener dinleyici = new TcpListener(IPAddress.Loopback, 0);
        public readonly List<string> Istekler = new List<string>();
        public Func<string, string, Tuple<int, string>> Cevap;
        public string Adres { get; private set; }

        private SahtePanel()
        {
            dinleyici.Start();
            Adres = "http://127.0.0.1:" + ((IPEndPoint)dinleyici.LocalEndpoint).Port;
            // A single background thread accepts and answers connections one at a time.
            new Thread(() => { while (true) Isle(dinleyici.AcceptTcpClient()); }) { IsBackground = true }.Start();
        }

        private void Isle(TcpClient istemci)
        {
            using (istemci)
            {
                var akis = istemci.GetStream();
                var okuyucu = new StreamReader(akis, Encoding.UTF8);
                string[] ilk = okuyucu.ReadLine().Split(' ');
                var baslik = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                for (string satir; (satir = okuyucu.ReadLine()) != "";)
                    baslik[satir.Substring(0, satir.IndexOf(':'))] = satir.Substring(satir.IndexOf(':') + 1).Trim();
                Func<string, string> b = ad => baslik.ContainsKey(ad) ? baslik[ad] : "";
                // Sends the interim 100 Continue when asked, so a client holding back its body
                // until then does not stall.
                if (b("Expect") != "") Yaz(akis, "HTTP/1.1 100 Continue\r\n\r\n");
                var govde = new StringBuilder();
                while (Encoding.UTF8.GetByteCount(govde.ToString()) < int.Parse("0" + b("Content-Length"))) govde.Append((char)okuyucu.Read());
                lock (Istekler)
                    Istekler.Add(ilk[0] + " " + ilk[1] + " " + b("X-Makine") + " " + b("X-Program") + " " + b("X-Jeton") + (govde.Length > 0 ? " " + govde : ""));
                var c = Cevap == null ? Tuple.Create(404, "{}") : Cevap(ilk[1], govde.ToString());
                if (c == null) return;
                byte[] veri = Encoding.UTF8.GetBytes(c.Item2);
                Yaz(akis, "HTTP/1.1 " + c.Item1 + " X\r\nContent-Length: " + veri.Length + "\r\nConnection: close\r\n\r\n");
                akis.Write(veri, 0, veri.Length);
            }
        }

        private static void Yaz(Stream akis, string metin)
        {
            byte[] veri = Encoding.ASCII.GetBytes(metin);
            akis.Write(veri, 0, veri.Length);
        }

        public string[] Al()
        {
            // Copies and clears under the same lock, so a request recorded meanwhile lands in this
            // batch or the next, never lost.
            lock (Istekler) { var a = Istekler.ToArray(); Istekler.Clear(); return a; }
        }
    }

    public sealed class SahteZaman : IZaman
    {
        public DateTime Simdi { get; set; }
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
        /// <summary>
        /// A fresh folder per Ortam under the temp path; Dispose deletes it.
        /// </summary>
        public readonly string Kok = Path.Combine(Path.GetTempPath(), "wn-test-" + Guid.NewGuid().ToString("N"));
        public readonly DiskAyarDeposu Depo;
        public readonly SahteSistem Sistem = new SahteSistem();
        public readonly WelvaNixCekirdegi Cekirdek;
        public readonly int Port;
        public static readonly HttpClient Http = new HttpClient { Timeout = TimeSpan.FromSeconds(20) };

        public Ortam(int? port = null, IProgramOrtami programOrtami = null, string panel = null, IZaman zaman = null)
        {
            // A process-wide setting, so the core reaches the fake panel unless another address is
            // passed.
            Environment.SetEnvironmentVariable(WelvaNixCekirdegi.PanelDegiskeni, panel ?? SahtePanel.Ortak.Adres);
            SahtePanel.Ortak.Cevap = (r, g) => Tuple.Create(200, Firma);
            // Resets the panel to the firm answer and drops requests left from earlier tests.
            SahtePanel.Ortak.Al();
            Depo = new DiskAyarDeposu(Kok);
            Port = port ?? BosPort();
            // The local port goes into the store before the core is built; passing another Ortam's
            // port makes both claim the same one.
            Depo.Yaz("yerelPort", Port.ToString());
            Cekirdek = new WelvaNixCekirdegi(new CekirdekAyarlari
            {
                MakineKaynagi = new WindowsMakineKaynagi(),
                JetonDeposu = new ProgramJetonDosyalari(Kok),
                CihazSirDeposu = new CihazSirDosyalari(Kok),
                SistemBilgisi = Sistem,
                Depo = Depo,
                Zaman = zaman ?? new SistemZamani(),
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

        /// <summary>
        /// Runs one whole panel round and waits for it, so its effects can be checked right after.
        /// </summary>
        public void Tur() { Cekirdek.PanelTuru(CancellationToken.None).Wait(); }

        public void Dispose()
        {
            Cekirdek.Dispose();
            try { Directory.Delete(Kok, true); } catch (IOException) { }
        }

        public static T Alan<T>(object o, string ad)
        {
            // Finds only a non-public instance field declared on the object's runtime type, not
            // one from a base class.
            return (T)o.GetType().GetField(ad, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(o);
        }
    }

    /// <summary>
    /// Keeps the collection's tests serial, since they share SahtePanel.Ortak and the panel
    /// environment variable.
    /// </summary>
    [CollectionDefinition("cekirdek", DisableParallelization = true)]
    public sealed class CekirdekKoleksiyonu { }
}
