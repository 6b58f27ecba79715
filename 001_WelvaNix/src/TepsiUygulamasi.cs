using System;
using System.Diagnostics;
using System.Drawing;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using WelvaNix.Cekirdek;

namespace WelvaNix
{
    /// <summary>
    /// Bildirim alanı simgesi: durum penceresi, günlük klasörü ve Çıkış.
    /// Paneli sunucuya bağlayıp fişi göndermeyi ÇEKİRDEK yapar; görmek ve durdurmak bu dosyadadır.
    /// </summary>
    internal sealed class TepsiUygulamasi : ApplicationContext
    {
        private readonly WelvaNixCekirdegi cekirdek;
        private readonly NotifyIcon simge;
        private readonly ContextMenuStrip menu;
        private readonly System.Windows.Forms.Timer zamanlayici;
        private readonly EventWaitHandle gosterOlayi;
        private readonly RegisteredWaitHandle gosterBekleyici;
        private readonly EventWaitHandle kapatOlayi;
        private readonly RegisteredWaitHandle kapatBekleyici;
        private readonly SynchronizationContext arayuz;
        // Üç ruh hâli üç renk, başlarken gri.
        private readonly Icon yesil, sari, kirmizi, gri;

        private DurumPenceresi pencere;
        private LisansBildirimi bildirim;
        private LisansDolduPenceresi doldu;
        private LisansUyarisi siradaki;
        private KontorUyarisi siradakiKontor;
        private Task baslama;
        private bool kapaniyor;

        /// <param name="basladi">Giriş ekranı çekirdeği zaten kurduysa tekrar kurmaz.</param>
        public TepsiUygulamasi(WelvaNixCekirdegi cekirdek, bool basladi = false)
        {
            this.cekirdek = cekirdek;
            arayuz = SynchronizationContext.Current;
            yesil = Simgeler.Durum(Color.FromArgb(46, 160, 67));
            sari = Simgeler.Durum(Color.FromArgb(230, 170, 0));
            kirmizi = Simgeler.Durum(Color.FromArgb(207, 34, 46));
            gri = Simgeler.Durum(Color.FromArgb(140, 140, 140));

            menu = new ContextMenuStrip();
            var durumGoster = menu.Items.Add("Durum", null, (s, e) => Goster());
            durumGoster.Font = new Font(durumGoster.Font, FontStyle.Bold);
            menu.Items.Add("Günlük klasörü", null, (s, e) => GunlukKlasoru());
            menu.Items.Add(new ToolStripSeparator());

            menu.Items.Add("Çıkış", null, (s, e) => Cikis("menüden Çıkış"));

            simge = new NotifyIcon
            {
                Icon = gri,
                Text = "WelvaNix — başlıyor",
                ContextMenuStrip = menu,
                Visible = true
            };
            simge.MouseClick += (s, e) => { if (e.Button == MouseButtons.Left) Goster(); };

            // İki ayrı olay hattı: biri durum penceresini gösterir, öteki tepsiyi kapatır.
            gosterOlayi = new EventWaitHandle(false, EventResetMode.AutoReset, Program.GosterOlayi);
            // The callback runs on a thread-pool thread, so it posts Goster back to the captured
            // UI context; executeOnlyOnce is false, so every signal of the named event shows the
            // window again.
            gosterBekleyici = ThreadPool.RegisterWaitForSingleObject(gosterOlayi,
                (d, zamanasimi) => arayuz.Post(_ => Goster(), null), null, Timeout.Infinite, false);
            kapatOlayi = new EventWaitHandle(false, EventResetMode.AutoReset, Program.KapatOlayi);
            // Registered with executeOnlyOnce true, so only the first close signal is acted on;
            // Cikis ignores any later calls anyway through kapaniyor.
            kapatBekleyici = ThreadPool.RegisterWaitForSingleObject(kapatOlayi,
                (d, zamanasimi) => arayuz.Post(_ => Cikis("kapatma olayı (kurulum / kaldırma / güncelleme)"), null), null, Timeout.Infinite, true);

            // Giriş ekranı açıkken zaten kurulmuş olabilir.
            baslama = basladi ? Task.FromResult(true) : Task.Run(() => cekirdek.Baslat());

            // The WinForms timer ticks on the UI thread, so Guncelle can touch the icon and forms
            // directly; it polls the core every 2 seconds.
            zamanlayici = new System.Windows.Forms.Timer { Interval = 2000 };
            zamanlayici.Tick += (s, e) => Guncelle();
            zamanlayici.Start();
        }

        /// <summary>
        /// Each tick sets the tray icon from the core's state, keeps the status window current,
        /// then shows at most one pending license, credit or basket notice in each free window
        /// slot.
        /// </summary>
        private void Guncelle()
        {
            if (kapaniyor) return;

            // A failed start stays red for good; while the task is still running nothing changes,
            // so the icon stays gray with the "başlıyor" text.
            if (baslama.IsFaulted)
            {
                Ayarla(kirmizi, "WelvaNix — başlatılamadı");
                return;
            }
            if (!baslama.IsCompleted) return;

            var d = cekirdek.Durum();
            string firma = string.IsNullOrEmpty(d.FirmaAd) ? "" : " · " + d.FirmaAd;
            if (d.EzikPanelAdresi != null) firma = " · TEST ADRESİ" + firma;

            // The order of these checks is the priority. A local-address error beats everything,
            // then undecided receipts, then unsent receipts, then TLS, then the server state. For
            // example, with 3 undecided receipts and a connected server, the icon is yellow and
            // reads "3 fiş belirsiz".
            if (d.YerelHata != null)
                Ayarla(kirmizi, "WelvaNix — yerel adres açılamadı");
            else if (d.BelirsizFis > 0)
                Ayarla(sari, "WelvaNix — " + d.BelirsizFis + " fiş belirsiz: karar gerekli");
            else if (d.GonderilemeyenFis > 0)
                Ayarla(sari, "WelvaNix — " + d.GonderilemeyenFis + " fiş panele gönderilemedi");
            else if (d.Sunucu == "sertifika" || (d.SertifikaUyarisi != null && d.Sunucu != "bagli"))
                // Bağlıyken simge yalan söylemesin.
                Ayarla(kirmizi, "WelvaNix — kök sertifika eksik (TLS)");
            else if (d.Sunucu == "bagli")
                Ayarla(yesil, "WelvaNix — bağlı" + firma);
            else if (d.Sunucu == "jeton-yok")
                Ayarla(sari, "WelvaNix — jeton yok");
            else if (d.Sunucu == "yetki-yok")
                Ayarla(sari, "WelvaNix — panel yetki vermedi (" + d.YetkiKodu + ")");
            else
                Ayarla(sari, "WelvaNix — sunucuya ulaşılamıyor" + firma);

            // Bilgi penceresi açıkken canlı dursun
            if (pencere != null && pencere.Visible) pencere.Yenile(d, cekirdek.Gunluk.SonOlaylar());

            // A warning is taken from the core only when none is pending. If its window slot is
            // still open it stays in siradaki and is retried on the next tick, so it is not lost.
            if (siradaki == null) siradaki = cekirdek.Lisans.Al();
            if (siradaki != null)
            {
                var l = siradaki;
                // License and credit notices share the same doldu and bildirim slots, so only one
                // full-screen window and one balloon are shown at a time.
                if (l.Bitti && (doldu == null || doldu.IsDisposed))
                {
                    // Lisans bitti: program KAPANMAZ, önüne geçilemez pencere açılır.
                    siradaki = null;
                    cekirdek.Gunluk.Yaz("lisans", l.Metin);
                    doldu = new LisansDolduPenceresi(l.Metin);
                    doldu.Ortada();
                }
                else if (!l.Bitti && (bildirim == null || bildirim.IsDisposed))
                {
                    siradaki = null;
                    cekirdek.Gunluk.Yaz("lisans", l.Metin);
                    bildirim = new LisansBildirimi("POS lisansı", l.Metin + " Yenilemek için bizi arayın.");
                    bildirim.Kaydir();
                }
            }

            // Fatura kontörü: bitince tam ekran, öncesinde bildirim balonu.
            if (siradakiKontor == null) siradakiKontor = cekirdek.Kontor.Al();
            if (siradakiKontor != null)
            {
                var k = siradakiKontor;
                if (k.Bitti && (doldu == null || doldu.IsDisposed))
                {
                    siradakiKontor = null;
                    cekirdek.Gunluk.Yaz("fatura", k.Metin);
                    doldu = new LisansDolduPenceresi("FATURA KONTÖRÜ BİTTİ", k.Metin, "Kontör yüklemek için bizi arayın.");
                    doldu.Ortada();
                }
                else if (!k.Bitti && (bildirim == null || bildirim.IsDisposed))
                {
                    siradakiKontor = null;
                    cekirdek.Gunluk.Yaz("fatura", k.Metin);
                    bildirim = new LisansBildirimi("Fatura kontörü", k.Metin + " Kontör yüklemek için bizi arayın.");
                    bildirim.Kaydir();
                }
            }

            // Lisans bildirimiyle AYNI kalıp: çekirdek haber verir, tepsi çizer.
            if (bildirim == null || bildirim.IsDisposed)
            {
                // The basket is taken only once the balloon slot is free, so a notice is never
                // taken and then dropped.
                var sepet = cekirdek.Sepet.Al();
                if (sepet != null)
                {
                    cekirdek.Gunluk.Yaz("adisyon", sepet);
                    bildirim = new LisansBildirimi("POS sepeti silindi", sepet);
                    bildirim.Kaydir();
                }
            }
        }

        /// <summary>
        /// Setting only changed values avoids rewriting the icon and tooltip every 2 seconds.
        /// </summary>
        private void Ayarla(Icon i, string metin)
        {
            if (!ReferenceEquals(simge.Icon, i)) simge.Icon = i;
            // Tepsi ipucu 63 karakterle sınırlı.
            if (metin.Length > 63) metin = metin.Substring(0, 62) + "…";
            if (simge.Text != metin) simge.Text = metin;
        }

        private void Goster()
        {
            if (kapaniyor) return;
            // A window the user has closed is disposed, so a new one is created in its place.
            if (pencere == null || pencere.IsDisposed)
                pencere = new DurumPenceresi();

            // Açılır açılmaz bir kez çiz — ilk zamanlayıcı turunu bekleme.
            if (baslama.IsCompleted && !baslama.IsFaulted)
                pencere.Yenile(cekirdek.Durum(), cekirdek.Gunluk.SonOlaylar());

            pencere.Show();
            if (pencere.WindowState == FormWindowState.Minimized)
                pencere.WindowState = FormWindowState.Normal;
            pencere.Activate();
        }

        /// <summary>
        /// The folder is created first so Explorer always has a path to open; any failure is logged
        /// and does not reach the menu handler.
        /// </summary>
        private void GunlukKlasoru()
        {
            try
            {
                System.IO.Directory.CreateDirectory(cekirdek.Gunluk.Klasor);
                Process.Start(new ProcessStartInfo("explorer.exe", "\"" + cekirdek.Gunluk.Klasor + "\"") { UseShellExecute = true });
            }
            catch (Exception e) { cekirdek.Gunluk.Yaz("program", "günlük klasörü açılamadı: " + e.Message, true); }
        }

        public bool Kapaniyor { get { return kapaniyor; } }

        /// <summary>
        /// Used by both the menu and the close event. kapaniyor makes repeat calls return at once
        /// and also stops Guncelle and Goster from reopening windows during shutdown.
        /// </summary>
        private async void Cikis(string neden)
        {
            if (kapaniyor) return;
            kapaniyor = true;
            cekirdek.Gunluk.Yaz("program", "kapanıyor: " + neden);
            // The timer is stopped before the windows close, so a tick cannot open a new notice in
            // the middle of shutdown.
            zamanlayici.Stop();
            simge.Visible = false;
            if (pencere != null && !pencere.IsDisposed) pencere.Kapat();
            if (bildirim != null && !bildirim.IsDisposed) bildirim.Close();
            if (doldu != null && !doldu.IsDisposed) doldu.Close();
            try
            {
                // Başlama bitmeden Durdur çağrılmaz.
                await baslama.ContinueWith(_ => { }, TaskScheduler.Default);
                await cekirdek.Durdur(TimeSpan.FromSeconds(5));
            }
            catch (Exception e) { cekirdek.Gunluk.Yaz("program", "durdurma hatası: " + e.Message, true); }
            // This runs after Durdur finishes or fails, so the message loop ends only once the
            // core has had up to 5 seconds to stop.
            ExitThread();
        }

        /// <summary>
        /// The waits are unregistered before their handles are disposed, so no pool callback uses a
        /// disposed handle. The four state icons are given back through Simgeler.Birak.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                gosterBekleyici.Unregister(null); gosterOlayi.Dispose();
                kapatBekleyici.Unregister(null); kapatOlayi.Dispose();
                zamanlayici.Dispose();
                simge.Dispose(); menu.Dispose();
                if (pencere != null) pencere.Dispose();
                cekirdek.Dispose();
                foreach (var s in new[] { yesil, sari, kirmizi, gri }) Simgeler.Birak(s);
            }
            base.Dispose(disposing);
        }
    }

    /// <summary>
    /// Kurulum ve programın Windows'tan istedikleri: dosya, kayıt defteri, süreç ve yönetici adımları.
    /// </summary>
    internal sealed class WindowsOrtami : IKurulumOrtami, IProgramOrtami
    {
        /// <summary>
        /// Used only to delete the Zone.Identifier alternate data stream of a copied file.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("kernel32.dll", SetLastError = true, CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
        private static extern bool DeleteFileW(string yol);

        // HKCU — oturum açan kullanıcınınki yazılır.
        private const string RunAnahtari = @"Software\Microsoft\Windows\CurrentVersion\Run";
        /// <summary>
        /// Also used as the process name when CalisaniKapat looks for other running copies.
        /// </summary>
        private const string RunDegeri = "WelvaNix";
        /// <summary>
        /// Must be args[0] of the elevated run; YoneticiHazirla starts reading at index 1.
        /// </summary>
        public const string YoneticiArgumani = "/yonetici-hazirla";

        /// <summary>
        /// YoneticiAdimi restarts this same executable elevated through this path.
        /// </summary>
        public string CalisanYol { get { return Process.GetCurrentProcess().MainModule.FileName; } }
        public int SurecNo { get { return Process.GetCurrentProcess().Id; } }

        public static string ProgramKlasoru
        {
            get { return System.IO.Path.Combine(DiskAyarDeposu.VarsayilanKok(), "program"); }
        }
        public string KuruluYol { get { return System.IO.Path.Combine(ProgramKlasoru, "WelvaNix.exe"); } }

        public bool DosyaVar(string yol) { return System.IO.File.Exists(yol); }

        public string SurumOku(string yol)
        {
            try
            {
                var v = System.Reflection.AssemblyName.GetAssemblyName(yol).Version;
                // ToString(3) gives major.minor.build, e.g. "1.4.2". A missing file or one that is
                // not an assembly gives null.
                return v == null ? null : v.ToString(3);
            }
            catch (Exception) { return null; }
        }

        /// <summary>
        /// Çalışan örneğin üzerine YAZILAMAZ. Önce kapatma olayı gönderilir; kilit bırakılmazsa
        /// aynı oturumdaki diğer örnekler sonlandırılır.
        /// </summary>
        public bool CalisaniKapat(TimeSpan bekleme)
        {
            // If no mutex exists, no copy is running and true is returned. If it exists but cannot
            // be opened, false is returned without trying to close anything.
            Mutex m;
            try { m = Mutex.OpenExisting(Program.MutexAdi); }
            catch (WaitHandleCannotBeOpenedException) { return true; }
            catch (UnauthorizedAccessException) { return false; }

            using (m)
            {
                // Önce nazik: tepsi çıkar, kilidi bırakır.
                try
                {
                    using (var k = EventWaitHandle.OpenExisting(Program.KapatOlayi))
                        k.Set();
                }
                catch (WaitHandleCannotBeOpenedException) { } catch (UnauthorizedAccessException) { }

                // When the polite signal frees the lock in time, no process is killed.
                if (KilitBekle(m, bekleme)) return true;

                var benim = Process.GetCurrentProcess();
                // Only processes with the same name in this session are killed, never the current
                // process; a failed kill is ignored and the final lock wait decides the result.
                foreach (var s in Process.GetProcessesByName(RunDegeri))
                {
                    // Aynı oturumdaki diğer örnekler.
                    if (s.Id != benim.Id && s.SessionId == benim.SessionId)
                    { try { s.Kill(); s.WaitForExit(5000); } catch (Exception) { } }
                    s.Dispose();
                }
                benim.Dispose();
                return KilitBekle(m, TimeSpan.FromSeconds(5));
            }
        }

        /// <summary>Kilit alınabildiyse hemen bırakılır; terk edilmiş kilit de serbest sayılır.</summary>
        private static bool KilitBekle(Mutex m, TimeSpan bekleme)
        {
            // Taking the mutex proves the owner is gone. An abandoned mutex means its owner ended
            // without releasing, and the wait still acquires it, so that counts as success too.
            try { if (!m.WaitOne(bekleme)) return false; }
            catch (AbandonedMutexException) { }
            // Released at once so the program being installed can take the lock again.
            try { m.ReleaseMutex(); }
            catch (ApplicationException) { }
            return true;
        }

        /// <summary>
        /// For example, a target of "...\WelvaNix.exe" is first written as "...\WelvaNix.exe.yeni",
        /// then moved or replaced into place.
        /// </summary>
        public void Kopyala(string kaynak, string hedef)
        {
            System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(hedef));
            // ÖNCE `.yeni`, sonra Replace: hedef hiçbir an yarım kalmaz.
            string gecici = hedef + ".yeni";
            System.IO.File.Copy(kaynak, gecici, true);
            // Mark of the Web kaldırılır.
            DeleteFileW(gecici + ":Zone.Identifier");
            if (System.IO.File.Exists(hedef)) System.IO.File.Replace(gecici, hedef, null);
            else System.IO.File.Move(gecici, hedef);
        }

        // Çalışan süreç kendi klasörünü silemez: kısa bir beklemeden sonra ayrı süreç siler.
        public void KlasorSil(string klasor, bool calisanIcinde)
        {
            if (!System.IO.Directory.Exists(klasor)) return;
            if (!calisanIcinde) { System.IO.Directory.Delete(klasor, true); return; }
            // A path containing a quote or percent sign is never passed to cmd; the method then
            // quietly deletes nothing.
            if (klasor.IndexOfAny(new[] { '"', '%' }) >= 0) return;

            // ping -n 4 waits about three seconds, giving the calling process time to exit and
            // release the folder before rmdir runs.
            Process.Start(new ProcessStartInfo("cmd.exe", "/c ping 127.0.0.1 -n 4 >nul & rmdir /s /q \"" + klasor + "\"")
            { UseShellExecute = false, CreateNoWindow = true, WindowStyle = ProcessWindowStyle.Hidden });
        }

        /// <summary>
        /// CreateSubKey opens the Run key or creates it, and the value is overwritten each time.
        /// Entries under HKCU Run are started at the user's logon.
        /// </summary>
        public void RunYaz(string deger)
        {
            using (var a = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(RunAnahtari))
                a.SetValue(RunDegeri, deger, Microsoft.Win32.RegistryValueKind.String);
        }

        public void RunSil()
        {
            using (var a = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(RunAnahtari, true))
            {
                // A missing key or value is not an error; there is simply nothing to delete.
                if (a != null && a.GetValue(RunDegeri) != null) a.DeleteValue(RunDegeri, false);
            }
        }

        /// <summary>Yerel adres için URL ayrılmış mı (netsh http show urlacl).</summary>
        public bool UrlaclVar(string url)
        {
            // The URL is added straight into the netsh command line, so whitespace or quotes make
            // the check return false.
            if (url == null || url.IndexOfAny(new[] { ' ', '\t', '"' }) >= 0) return false;
            try
            {
                var psi = new ProcessStartInfo("netsh", "http show urlacl url=" + url) { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true };
                using (var s = Process.Start(psi))
                {
                    // The output is read to the end before waiting, so netsh cannot block on a
                    // full output pipe.
                    string cikti = s.StandardOutput.ReadToEnd();
                    s.WaitForExit(15000);
                    return cikti.IndexOf(url, StringComparison.OrdinalIgnoreCase) >= 0;
                }
            }
            catch (Exception) { return false; }
        }

        public bool EskiWindows { get { return new WelvaNix.Cekirdek.Windows.WindowsSistemBilgisi().EskiWindows; } }
        public bool KokSertifikaVar() { return WelvaNix.Cekirdek.Windows.WindowsSistemBilgisi.LocalMachineVar(); }

        public bool YoneticiAdimi(string urlaclUrl, string sddl, bool kokSertifika)
        {
            // İşler ARGÜMANLA iner, tek yükseltilmiş süreçte.
            string arguman = YoneticiArgumani
                + (urlaclUrl != null ? " urlacl=" + urlaclUrl : "")
                + (kokSertifika ? " sertifika" : "");
            try
            {
                // The "runas" verb raises the UAC prompt. If the user declines, Win32Exception is
                // thrown and false is returned.
                var psi = new ProcessStartInfo(CalisanYol, arguman)
                    { UseShellExecute = true, Verb = "runas", WindowStyle = ProcessWindowStyle.Hidden };
                using (var s = Process.Start(psi))
                {
                    // True means only that the elevated process finished within 120 seconds; its
                    // exit code is not checked.
                    if (s == null || !s.WaitForExit(120000)) return false;
                    return true;
                }
            }
            catch (System.ComponentModel.Win32Exception) { return false; }
        }

        /// <summary>
        /// Yükseltilmiş süreçte çalışır:
        ///   urlacl=http://127.0.0.1:port/   — yerel panel adresi (sddl D:(A;;GX;;;WD))
        ///   sertifika                        — sunucu kökü LocalMachine deposuna
        /// Her biri bağımsız — biri başarısız olsa ötekiler kurulur.
        /// Dönüş: 1 urlacl eklenemedi, 2 kök eklenemedi, 4 geçersiz argüman.
        /// </summary>
        public static int YoneticiHazirla(string[] args)
        {
            // Error bits are combined with OR, e.g. a bad URL plus a failed certificate gives 4 |
            // 2 = 6; 0 means every requested step succeeded.
            int hata = 0;
            for (int i = 1; i < args.Length; i++)
            {
                // A null argument becomes an empty string and falls through to the
                // invalid-argument bit.
                var a = (args[i] ?? "").Trim();
                if (a.StartsWith("urlacl=", StringComparison.OrdinalIgnoreCase))
                {
                    string url = a.Substring(7);
                    if (!System.Text.RegularExpressions.Regex.IsMatch(url, @"^http://127\.0\.0\.1:[0-9]{1,5}/$"))
                        hata |= 4;
                    else if (!NetshUrlaclEkle(url, "D:(A;;GX;;;WD)"))
                        hata |= 1;
                }
                else if (string.Equals(a, "sertifika", StringComparison.OrdinalIgnoreCase))
                {
                    bool kok;
                    // Short-circuit: the root is added only when the LocalMachine store does not
                    // already have it.
                    try { kok = WelvaNix.Cekirdek.Windows.WindowsSistemBilgisi.LocalMachineVar() || WelvaNix.Cekirdek.Windows.WindowsSistemBilgisi.LocalMachineEkle(); }
                    catch (Exception) { kok = false; }
                    if (!kok) hata |= 2;
                }
                else hata |= 4;
            }
            return hata;
        }

        private static bool NetshUrlaclEkle(string url, string sddl)
        {
            try
            {
                var psi = new ProcessStartInfo("netsh", "http add urlacl url=" + url + " sddl=" + sddl) { UseShellExecute = false, CreateNoWindow = true };
                // Success needs netsh to exit within 60 seconds with exit code 0.
                using (var p = Process.Start(psi)) { return p != null && p.WaitForExit(60000) && p.ExitCode == 0; }
            }
            catch (Exception) { return false; }
        }

        public void Baslat(string yol, string arguman)
        {
            // The working directory is set to the executable's own folder, whatever the caller's
            // current directory is.
            Process.Start(new ProcessStartInfo(yol, arguman ?? "") { UseShellExecute = false, WorkingDirectory = System.IO.Path.GetDirectoryName(yol) });
        }

        public void Kapan()
        {
            // Signalling the close event lets the tray shut down in order. If no process has
            // created the event, the current process exits with code 0 at once.
            try { using (var k = EventWaitHandle.OpenExisting(Program.KapatOlayi)) k.Set(); }
            catch (WaitHandleCannotBeOpenedException) { Environment.Exit(0); }
        }
    }
}
