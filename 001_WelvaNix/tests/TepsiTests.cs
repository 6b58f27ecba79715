/*
 * Tests the tray against a real core: a helper runs TepsiUygulamasi on one long-lived STA thread
 * with a Windows Forms message loop and marshals every read and click onto it with
 * SynchronizationContext.Send, reaching private fields and methods by reflection. The core works
 * on its own, so tests poll the tooltip until its state shows up, then check the icon, the status
 * window's labels and device list, the licence windows and the exit path.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Net.Sockets;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace WelvaNix.Tests
{
    /// <summary>
    /// The tray on a UI thread with a running message loop, as Program.TepsiCalistir runs it. One UI thread
    /// serves every test: Mono's Windows Forms does not take a second one after the first has ended.
    /// </summary>
    internal sealed class Tepsi : IDisposable
    {
        /// <summary>
        /// Captured once by the first Oku and reused for every later tray, so the single UI thread
        /// outlives each test.
        /// </summary>
        private static SynchronizationContext baglam;
        /// <summary>
        /// Set when the tray raises ThreadExit; Bitti and Dispose wait on it.
        /// </summary>
        private readonly ManualResetEvent cikti = new ManualResetEvent(false);
        public TepsiUygulamasi Uyg;

        public Tepsi(Ortam o)
        {
            // Application.Run(uyg) ends when the tray raises ThreadExit.
            Uyg = Oku(() => new TepsiUygulamasi(o.Cekirdek));
            Uyg.ThreadExit += (s, e) => cikti.Set();
            // Waits up to 10 seconds on the tray's private "baslama" task; the result is not
            // checked, so a slower start lets the test go on and rely on Bekle.
            Alan<System.Threading.Tasks.Task>("baslama").Wait(TimeSpan.FromSeconds(10));
        }

        public static T Oku<T>(Func<T> f)
        {
            if (baglam == null)
            {
                var hazir = new ManualResetEvent(false);
                var arayuz = new Thread(() =>
                {
                    // The context is installed and captured before hazir is set, so the waiting
                    // caller never reads a null baglam.
                    SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
                    baglam = SynchronizationContext.Current;
                    hazir.Set();
                    // An empty ApplicationContext keeps the loop pumping after any one tray has
                    // ended.
                    Application.Run(new ApplicationContext());
                });
                arayuz.SetApartmentState(ApartmentState.STA);
                // A background thread, so the loop left running does not keep the test process
                // alive.
                arayuz.IsBackground = true;
                arayuz.Start();
                hazir.WaitOne();
            }
            T sonuc = default(T);
            // Send blocks until f has run on the UI thread, so sonuc is filled when it returns.
            baglam.Send(_ => sonuc = f(), null);
            return sonuc;
        }

        /// <summary>A label's text in the status window drawn for <paramref name="d"/>.</summary>
        public static string Pencere(Cekirdek.CekirdekDurumu d, string etiket)
        {
            return Oku(() =>
            {
                using (var p = new DurumPenceresi())
                {
                    // An empty log list, so only the state in d fills the labels; the window is
                    // disposed once its label is read.
                    p.Yenile(d, new Cekirdek.GunlukSatiri[0]);
                    return Ortam.Alan<Label>(p, etiket).Text;
                }
            });
        }

        public T Alan<T>(string ad) { return Oku(() => Ortam.Alan<T>(Uyg, ad)); }

        public string Ipucu { get { return Oku(() => Ortam.Alan<NotifyIcon>(Uyg, "simge").Text); } }

        /// <summary>
        /// Compares the current icon with the named icon field by reference, so it tells which of
        /// the tray's own icons is set, not whether two images look alike.
        /// </summary>
        public bool Renk(string ad) { return Oku(() => ReferenceEquals(Ortam.Alan<NotifyIcon>(Uyg, "simge").Icon, Ortam.Alan<Icon>(Uyg, ad))); }

        public void Menu(string madde)
        {
            // Single throws unless exactly one menu item has that text, so a renamed or doubled
            // item fails the test at once.
            Oku(() => { Ortam.Alan<ContextMenuStrip>(Uyg, "menu").Items.Cast<ToolStripItem>().Single(m => m.Text == madde).PerformClick(); return 0; });
        }

        public void Goster() { Oku(() => Uyg.GetType().GetMethod("Goster", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).Invoke(Uyg, null)); }

        public void Bekle(Func<bool> kosul)
        {
            // Polls every 100 ms for up to 80 tries, about 8 seconds, then asserts once more so
            // the failure message carries the last tooltip seen.
            for (int i = 0; i < 80 && !kosul(); i++) Thread.Sleep(100);
            Assert.True(kosul(), "tray did not reach the state; tooltip: " + Ipucu);
        }

        public bool Bitti(TimeSpan sure) { return cikti.WaitOne(sure); }

        public void Dispose()
        {
            // A test that already chose Çıkış has ended the tray; otherwise Çıkış is clicked here
            // and waited for up to 10 seconds before the tray is disposed on the UI thread.
            if (!cikti.WaitOne(0)) { Menu("Çıkış"); Bitti(TimeSpan.FromSeconds(10)); }
            Oku(() => { Uyg.Dispose(); return 0; });
        }
    }

    [Collection("cekirdek")]
    public sealed class TepsiTests
    {
        [Fact]
        public void Tray_is_grey_until_the_core_starts_then_its_colour_and_tooltip_follow_the_state()
        {
            using (var o = new Ortam())
            using (var t = new Tepsi(o))
            {
                // Checked right after construction, before the core has come up: grey icon and the
                // starting tooltip.
                Assert.True(t.Renk("gri"));
                Assert.Equal("WelvaNix — başlıyor", t.Ipucu);
                t.Bekle(() => t.Ipucu == "WelvaNix — jeton yok");
                Assert.True(t.Renk("sari"));

                o.Gonder("/jeton", "{\"program\":\"SiparisMatik\",\"jeton\":\"sm\"}");
                o.Tur();
                t.Bekle(() => t.Ipucu.StartsWith("WelvaNix — bağlı"));
                Assert.Equal("WelvaNix — bağlı · TEST ADRESİ · Lezzet", t.Ipucu);
                Assert.True(t.Renk("yesil"));
            }
        }

        [Fact]
        public void Status_window_shows_the_state_and_devices_and_closing_only_hides_it()
        {
            using (var o = new Ortam())
            using (var t = new Tepsi(o))
            {
                o.Gonder("/jeton", "{\"program\":\"CTR\",\"jeton\":\"c\"}");
                // Two devices: K1 usable with two sections and K3 not usable with a reason, so
                // both kinds of row in the device list are covered.
                SahtePanel.Ortak.Cevap = (r, g) => Tuple.Create(200, "{\"firmaId\":\"F-7\",\"firmaAd\":\"Lezzet\",\"teknoFatura\":true,\"cihazlar\":["
                    + "{\"cihazId\":\"K1\",\"ad\":\"Kasa\",\"yol\":\"TSM\",\"kullanilabilir\":true,\"kisimlar\":[\"Yemek\",\"İçecek\"]},"
                    + "{\"cihazId\":\"K3\",\"ad\":\"Bahçe\",\"yol\":\"TSM\",\"kullanilabilir\":false,\"neden\":\"servis dışı\"}]}");
                o.Tur();
                t.Bekle(() => t.Ipucu.Contains("bağlı"));
                t.Goster();
                var p = t.Alan<DurumPenceresi>("pencere");
                Func<string, string> metin = ad => Tepsi.Oku(() => Ortam.Alan<Label>(p, ad).Text);
                Assert.Equal("Lezzet (F-7)", metin("firma"));
                // Ortam sets the panel address through the environment variable, so the window
                // warns that the address was overridden.
                Assert.StartsWith("bağlı · DİKKAT: panel adresi ortam değişkeniyle ezildi: " + SahtePanel.Ortak.Adres, metin("sunucu"));
                Assert.Equal("CTR (programın kendi jetonu)", metin("jeton"));
                Assert.Equal("http://127.0.0.1:" + o.Port + "/", metin("yerel"));
                Assert.Equal("boş", metin("kuyruk"));
                Assert.StartsWith("TeknoFatura açık", metin("fatura"));
                Assert.Equal("sürüm 1.0.0", metin("program"));
                var satirlar = Tepsi.Oku(() => Ortam.Alan<ListView>(p, "cihazlar").Items.Cast<ListViewItem>()
                    .Select(s => string.Join("|", s.SubItems.Cast<ListViewItem.ListViewSubItem>().Select(x => x.Text))).ToArray());
                // Columns are joined with "|"; the two empty ones are fields neither device sends,
                // and the last reads "hazır" or "kullanılamaz" with the device's reason.
                Assert.Equal(new[]
                {
                    "K1|Kasa|||TSM|Yemek, İçecek|hazır",
                    "K3|Bahçe|||TSM||kullanılamaz (servis dışı)"
                }, satirlar);

                // Closing only hides the window; the same form stays alive for the next Goster.
                Tepsi.Oku(() => { p.Close(); return 0; });
                Assert.False(Tepsi.Oku(() => p.Visible));
                Assert.False(Tepsi.Oku(() => p.IsDisposed));
            }
        }

        [Fact]
        public void A_second_welvanix_on_the_same_port_turns_red_and_shows_the_reason_in_red()
        {
            // ilk takes the port first, so o, built on the same port, cannot open its local
            // address when the tray starts its core.
            using (var ilk = new Ortam())
            using (var o = new Ortam(ilk.Port))
            {
                ilk.Cekirdek.Baslat();
                using (var t = new Tepsi(o))
                {
                    t.Bekle(() => t.Ipucu == "WelvaNix — yerel adres açılamadı");
                    Assert.True(t.Renk("kirmizi"));
                    t.Goster();
                    var yerel = Tepsi.Oku(() => Ortam.Alan<Label>(t.Alan<DurumPenceresi>("pencere"), "yerel"));
                    Assert.StartsWith("yerel adres açılamadı (http://127.0.0.1:" + o.Port + "/)", Tepsi.Oku(() => yerel.Text));
                    Assert.Equal(Color.FromArgb(180, 30, 40), Tepsi.Oku(() => yerel.ForeColor));
                }
            }
        }

        [Fact]
        public void Licence_ending_slides_in_and_credits_used_up_open_the_centred_window()
        {
            using (var o = new Ortam())
            using (var t = new Tepsi(o))
            {
                o.Gonder("/jeton", "{\"program\":\"CTR\",\"jeton\":\"c\"}");
                SahtePanel.Ortak.Cevap = (r, g) => Tuple.Create(200,
                    "{\"lisans\":{\"bitti\":false,\"metin\":\"Lisans 3 gün sonra bitiyor.\"},\"kontor\":{\"bitti\":true,\"metin\":\"Kontör bitti.\"}}");
                o.Tur();
                // Both windows appear only after the round, so the test polls until the tray's
                // bildirim and doldu fields are set, reading them on the UI thread.
                t.Bekle(() => Tepsi.Oku(() => Ortam.Alan<Form>(t.Uyg, "bildirim") != null && Ortam.Alan<Form>(t.Uyg, "doldu") != null));
                var bildirim = t.Alan<LisansBildirimi>("bildirim");
                Assert.True(Tepsi.Oku(() => bildirim.Visible));
                Assert.True(Tepsi.Oku(() => t.Alan<LisansDolduPenceresi>("doldu").Visible));

                Assert.Contains("Lisans 3 gün sonra bitiyor.", o.Cekirdek.Gunluk.SonOlaylar().Select(s => s.Mesaj));
            }
        }

        [Fact]
        public void Log_folder_is_created_for_the_user_and_Cikis_stops_the_core_and_ends_the_program()
        {
            using (var o = new Ortam())
            {
                using (var t = new Tepsi(o))
                {
                t.Menu("Günlük klasörü");
                Assert.True(System.IO.Directory.Exists(o.Cekirdek.Gunluk.Klasor));

                t.Menu("Çıkış");
                Assert.True(t.Bitti(TimeSpan.FromSeconds(6)));
                Assert.True(t.Uyg.Kapaniyor);
                // Once the tray has ended, the core's local port refuses connections.
                Assert.Throws<SocketException>(() => new TcpClient("127.0.0.1", o.Port));
                Assert.Contains("kapanıyor: menüden Çıkış", o.Cekirdek.Gunluk.SonOlaylar().Select(s => s.Mesaj));
                }
            }
        }
    }
}
