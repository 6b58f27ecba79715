/*
 * Starts the tray program, installs or uninstalls it. Main first registers the embedded
 * assemblies, then stops with exit code 4 if an old assembly file sits beside the exe, or with
 * code 8 if the registry reports a .NET release below the 4.8 threshold. Only after those checks
 * does it hand off to Calistir. Calistir routes on the first argument to admin preparation,
 * install, uninstall or the post-update start, and otherwise lets Kurucu.Karar choose. Tepsi runs
 * the tray loop under the named mutex. After a self-update it first waits for, or ends, the old
 * process, and rolls back to the previous copy if the new one cannot open its local address.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;
using WelvaNix.Cekirdek;
using WelvaNix.Cekirdek.Kablolu;
using WelvaNix.Cekirdek.Windows;

namespace WelvaNix
{
    // WelvaNix = TEKİL sürüm: tüm vendor .dll'leri gömülü; WelvaNix.exe TEK dosyadır.
    // Akış: (1) gömülüleri kaydeder (2) zaten kuruluysa kuruluyu taze çalıştırıp KENDİNİ KAPATIR
    // (3) değilse kurar.
    internal static class Program
    {
        /// <summary>
        /// Held by the running tray instance for the whole of TepsiCalistir; the Local\ prefix
        /// limits it to the current logon session.
        /// </summary>
        internal const string MutexAdi = @"Local\WelvaNix";          // tek örnek
        /// <summary>
        /// When the mutex is already taken, IlkiniGoster opens this event by name and sets it, so
        /// the running instance is asked to show itself instead of a second copy starting.
        /// </summary>
        internal const string GosterOlayi = @"Local\WelvaNix.Goster"; // ikinci örnek tetikler
        internal const string KapatOlayi = @"Local\WelvaNix.Kapat";

        private const string Baslik = "WelvaNix";
        /// <summary>
        /// Main returns this when GomuluDerlemeler.YandakiDerleme reports a leftover assembly next
        /// to the exe.
        /// </summary>
        private const int YandaEskiDll = 4;      // geriye dönük çıkış kodu (yanda .dll var — artık olmamalı)
        /// <summary>
        /// Main returns this when NetRelease is below Net48Release, including the case where
        /// NetRelease could not read the value and gave 0.
        /// </summary>
        private const int NetEksik = 8;          // .NET Framework 4.8 yok
        // .NET 4.8 çıkış satırı (https://learn.microsoft.com/dotnet/framework/migration-guide/how-to-determine-which-versions-are-installed)
        private const int Net48Release = 528040;

        /// <summary>
        /// WinForms message boxes and Application.Run need a single-threaded apartment.
        /// </summary>
        [STAThread]
        private static int Main(string[] args)
        {
            // Must run before any type from an embedded assembly is touched; this is why all real
            // work sits in the separately compiled Calistir.
            GomuluDerlemeler.Kaydet();                       // misafir derlemeler ana exe yanında olmadan da çalışsın
            var eski = GomuluDerlemeler.YandakiDerleme();
            if (eski != null)
            {
                // Silent mode accepts only "/sessiz" or "-sessiz", trimmed and case-insensitive,
                // anywhere in args; null entries are skipped. In silent mode the code is still
                // returned, only the dialog is hidden.
                if (!Array.Exists(args, a => a != null && (a.Trim().ToLowerInvariant() == "/sessiz" || a.Trim().ToLowerInvariant() == "-sessiz")))
                {
                    MessageBox.Show("WelvaNix.exe'nin yanında eski bir program dosyası var (" + eski + ").\n\n"
                        + "Bu WelvaNix tek dosyadır: WelvaNix.exe'yi boş bir klasöre kopyalayıp oradan çalıştırın ya da "
                        + "\"WelvaNix.exe /kur\" ile kurun. Eski klasöre kopyalamayın.",
                        Baslik, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
                return YandaEskiDll;
            }
            // .NET Framework 4.8 yoksa kullanıcıya söylüyoruz (sessiz kurulumla uyumlu).
            if (NetRelease() < Net48Release)
            {
                if (!Array.Exists(args, a => a != null && (a.Trim().ToLowerInvariant() == "/sessiz" || a.Trim().ToLowerInvariant() == "-sessiz")))
                    NetUyarisi();
                return NetEksik;
            }
            // Calistir is marked NoInlining, so the JIT compiles it, and resolves the types it
            // uses, only at this call, after registration.
            return Calistir(args);   // gerçek akış ayrı metotta: gömülüler kaydedildikten sonra derlenir
        }

        /// <summary>
        /// Reads the Release DWORD under the v4 Full key; a missing key, a non-int value or any
        /// exception gives 0, which always falls below the threshold.
        /// </summary>
        private static int NetRelease()
        {
            try
            {
                using (var k = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\NET Framework Setup\NDP\v4\Full"))
                {
                    object v = k == null ? null : k.GetValue("Release");
                    return v is int ? (int)v : 0;
                }
            }
            catch { return 0; }
        }

        /// <summary>
        /// Shows the missing-runtime warning at most once per day, using a marker file under
        /// LocalApplicationData that holds the date of the last warning.
        /// </summary>
        private static void NetUyarisi()
        {
            // Günde bir uyarı yeter.
            string isaret = null;
            try
            {
                string yer = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), Baslik);
                Directory.CreateDirectory(yer);
                isaret = Path.Combine(yer, "net48-uyari.txt");
                string bugun = DateTime.Now.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
                // The date is compared as an invariant yyyy-MM-dd string, so the local culture
                // cannot change the match; the file is written before the dialog, so a crash while
                // it is open still counts as warned.
                if (File.Exists(isaret) && File.ReadAllText(isaret).Trim() == bugun) return;
                File.WriteAllText(isaret, bugun);
            }
            catch { /* isaret dosyası olmadan da göster */ }
            MessageBox.Show("WelvaNix bu bilgisayarda çalışamıyor: Microsoft .NET Framework 4.8 gerekli.\n\n"
                + "SiparişMatik kuruluysa .NET 4.8'i kendisi kurar (bir kez yönetici onayı ister). "
                + "Kurulu değilse Microsoft'un .NET Framework 4.8 çevrimdışı kurulumunu (ndp48-x86-x64-allos-enu.exe) "
                + "kurup bilgisayarı yeniden başlatın.",
                Baslik, MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }

        // Gerçek akış. NoInlining: JIT bunu ANCAK Main çalışıp gömülüleri kaydettikten sonra derler.
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static int Calistir(string[] args)
        {
            // Only the first argument selects the command, after Arguman normalises it; for
            // example " -KUR" becomes "/kur".
            string komut = args.Length > 0 ? Arguman(args[0]) : "";
            bool sessiz = Array.Exists(args, a => Arguman(a) == "/sessiz");

            if (komut == WindowsOrtami.YoneticiArgumani)
                return WindowsOrtami.YoneticiHazirla(args);
            if (komut == "/kur") return Kur(sessiz);
            if (komut == "/kaldir") return Kaldir(sessiz);
            if (komut == "/guncellendi")
            {
                // NumberStyles.None rejects signs and spaces. A missing or unparsable pid stays 0,
                // and in Tepsi 0 skips waiting for the old process.
                int.TryParse(args.Length > 1 ? args[1] : "", NumberStyles.None, CultureInfo.InvariantCulture, out var pid);
                // guncellendi lengthens the mutex wait to 30 seconds and enables the rollback path
                // in TepsiCalistir.
                return Tepsi(Math.Max(pid, 0), guncellendi: true);
            }

            // Normal başlatış: kendine göre karar ver
            var ortam = new WindowsOrtami();
            var karar = Kurucu.Karar(ortam);
            switch (karar)
            {
                case AcilisKarari.KurulumSor:
                    // Yes installs; No runs the tray from the current location without installing.
                    return Sor("WelvaNix bu bilgisayarda kurulu değil.\n\nKurulsun mu? (açılışta kendiliğinden başlar; yerel adres izni için bir kez yönetici onayı istenebilir)")
                        ? Kur(false) : Tepsi(0, false);
                case AcilisKarari.YeniSurumKurulumSor:
                    // Shows "?" when the installed copy's version cannot be read; declining still
                    // starts the installed copy and exits with 0.
                    if (!Sor("Bu WelvaNix (" + Surum.Metin + ") kurulu olandan (" + (ortam.SurumOku(ortam.KuruluYol) ?? "?") + ") daha yeni.\n\nBu sürüm kurulsun mu?"))
                    { ortam.Baslat(ortam.KuruluYol, ""); return 0; }   // istemedi: kuruluyu aç, çık
                    return Kur(false);
                case AcilisKarari.KuruluyuBaslat:
                    ortam.Baslat(ortam.KuruluYol, "");   // kuruluyu taze aç, bu exe çıkar
                    return 0;
                default:
                    // Any other decision runs the tray from this exe directly.
                    return Tepsi(0, false);
            }
        }

        private static string Arguman(string a)
        {   // "-kur" ve "/kur" → "/kur"
            a = a.Trim().ToLowerInvariant();
            // Only a leading dash is rewritten, so "-kaldir" and "/kaldir" compare equal.
            return a.StartsWith("-") ? "/" + a.Substring(1) : a;
        }

        /// <summary>
        /// The port comes from the settings store, so the URL reservation made during install
        /// matches the port the core will listen on. Any exception is logged and turned into code
        /// 1.
        /// </summary>
        private static int Kur(bool sessiz)
        {
            var depo = new DiskAyarDeposu(DiskAyarDeposu.VarsayilanKok());
            var gunluk = new DosyaGunlugu(Path.Combine(depo.Kok, "gunluk"), new SistemZamani(), null);
            int port = WelvaNixCekirdegi.YerelPort(depo);
            int kod;
            try { kod = new Kurucu(new WindowsOrtami(), gunluk, port).Kur(); }
            catch (Exception e) { gunluk.Yaz("kurulum", "beklenmeyen hata: " + e.GetType().Name + ": " + e.Message, true); kod = 1; }
            // Codes shown to the user: 0 done, 2 URL reservation missing, 6 root certificate
            // missing, 7 both missing, 3 running instance not closed; anything else points to the
            // log folder.
            if (!sessiz)
            {
                if (kod == 0) Bilgi("WelvaNix kuruldu ve başlatıldı (tepside \"P\" simgesi).", false);
                else if (kod == 2) Bilgi("WelvaNix kuruldu ve başlatıldı, ama yerel adres izni eklenemedi (yönetici onayı verilmedi).\n\n" +
                    "Yönetici komut isteminde bir kez:\nnetsh http add urlacl url=http://127.0.0.1:" + port + "/ sddl=D:(A;;GX;;;WD)", true);
                else if (kod == 6 || kod == 7)
                    Bilgi("WelvaNix kuruldu ve başlatıldı, ama ISRG Root X1 kök sertifikası eklenemedi" +
                          (kod == 7 ? " ve yerel adres izni de eklenemedi" : "") +
                          " (yönetici onayı verilmedi).\n\nWindows 7'de bu sertifika olmadan panele bağlanılamaz. WelvaNix.exe /kur ile yeniden deneyin (yönetici onayı verin).", true);
                else if (kod == 3) Bilgi("Çalışan WelvaNix kapatılamadı; kurulum yapılmadı.", true);
                else Bilgi("WelvaNix kurulamadı (kod " + kod + "). Ayrıntı günlükte: " + gunluk.Klasor, true);
            }
            return kod;
        }

        private static int Kaldir(bool sessiz)
        {
            // Declining returns 5 without creating the store, the log or a Kurucu.
            if (!sessiz && !Sor("WelvaNix kaldırılsın mı?\n\nProgram kapanır ve açılışta başlamaz. Bekleyen komutlar, günlük ve ayarlar silinmez."))
                return 5;
            var depo = new DiskAyarDeposu(DiskAyarDeposu.VarsayilanKok());
            var gunluk = new DosyaGunlugu(Path.Combine(depo.Kok, "gunluk"), new SistemZamani(), null);
            int kod;
            try { kod = new Kurucu(new WindowsOrtami(), gunluk, WelvaNixCekirdegi.YerelPort(depo)).Kaldir(); }
            catch (Exception e) { gunluk.Yaz("kurulum", "beklenmeyen hata: " + e.GetType().Name + ": " + e.Message, true); kod = 1; }
            if (!sessiz) Bilgi(kod == 0 ? "WelvaNix kaldırıldı." : "WelvaNix kaldırılamadı (kod " + kod + "). Ayrıntı günlükte: " + gunluk.Klasor, kod != 0);
            return kod;
        }

        /// <summary>
        /// The mutex is only tried after the old process has exited or been killed. Otherwise it
        /// could still hold the mutex and both versions would compete.
        /// </summary>
        private static int Tepsi(int eskiPid, bool guncellendi)
        {
            var ortam = new WindowsOrtami();
            // Kendini güncelleme: eski sürecin gerçekten kapanmasını bekle (en çok 60 sn) — yoksa iki süreç yarışır.
            if (eskiPid > 0 && !EskiSureciBekle(eskiPid, 60000))
            {
                Gunluk("guncelleme", "eski süreç (" + eskiPid + ") 60 sn içinde kapanmadı; sonlandırılıyor", true);
                EskiSureciSonlandir(eskiPid);
            }
            bool geriAlinacak = false;
            int durum;
            using (var tek = new Mutex(false, MutexAdi))
            {
                bool alindi;
                // A normal start does not wait at all. After an update it waits up to 30 seconds
                // for a lingering holder to release.
                try { alindi = tek.WaitOne(guncellendi ? TimeSpan.FromSeconds(30) : TimeSpan.Zero); }
                catch (AbandonedMutexException) { alindi = true; }   // öncekinin çöküşü sorun değil
                if (!alindi)
                {
                    if (guncellendi)
                        Gunluk("guncelleme", "tek örnek kilidi alınamadı; başka bir WelvaNix çalışıyor, bu süreç çıkıyor", true);
                    else
                        IlkiniGoster();   // çift tıklama: ilk örneği göster
                    return 0;
                }
                try
                {
                    durum = TepsiCalistir(ortam, guncellendi, out geriAlinacak);
                }
                finally
                {
                    // ReleaseMutex throws ApplicationException when this thread does not own the
                    // mutex; that case is ignored.
                    try { tek.ReleaseMutex(); } catch (ApplicationException) { /* sahiplik yok */ }
                }
            }
            // Rollback runs after the mutex is released and disposed, so the copy started by
            // GeriAl does not find it still held by this process.
            if (geriAlinacak)
                GeriAl(ortam);
            return durum;
        }

        private static int TepsiCalistir(WindowsOrtami ortam, bool guncellendi, out bool geriAl)
        {
            geriAl = false;
            // Both settings must be applied before the first window or control is created;
            // SetCompatibleTextRenderingDefault throws once one exists.
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            // Installs the WinForms context so work resumed through the synchronization context
            // runs on this UI thread.
            SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());

            var depo = new DiskAyarDeposu(DiskAyarDeposu.VarsayilanKok());
            var cekirdek = new WelvaNixCekirdegi(new CekirdekAyarlari
            {
                MakineKaynagi = new WindowsMakineKaynagi(),
                JetonDeposu = new ProgramJetonDosyalari(depo.Kok),
                CihazSirDeposu = new CihazSirDosyalari(depo.Kok),
                SistemBilgisi = new WindowsSistemBilgisi(),
                Depo = depo,
                Zaman = new SistemZamani(),
                ProgramOrtami = ortam
            });
            // UI-thread exceptions are only logged here; the message loop keeps running.
            Application.ThreadException += (s, e) =>
                cekirdek.Gunluk.Yaz("program", "arayüz hatası: " + e.Exception.GetType().Name + ": " + e.Exception.Message, true);
            AppDomain.CurrentDomain.UnhandledException += (s, e) =>
                cekirdek.Gunluk.Yaz("program", "beklenmeyen hata: " + (e.ExceptionObject is Exception ee ? ee.GetType().Name + ": " + ee.Message : "?"), true);

            // Stays false on a normal start, and TepsiUygulamasi receives it as is.
            bool basladi = false;
            if (guncellendi)
            {
                // Yeni sürüm: yerel adresi açabiliyor mu?
                try { cekirdek.Baslat(); basladi = true; }
                catch (Exception e) { cekirdek.Gunluk.Yaz("guncelleme", "yeni sürüm başlatılamadı: " + e.GetType().Name + ": " + e.Message, true); }
                // Rolls back both when Baslat throws and when it returns but the local listener is
                // not open.
                if (!basladi || !cekirdek.YerelAcik)
                {   // açamadı: kapan, eski sürüme dön
                    cekirdek.Gunluk.Yaz("guncelleme", "WelvaNix " + Surum.Metin + " yerel adresi açamadı; eski sürüme dönülüyor (bu sürüm 24 saat atlanır)", true);
                    cekirdek.Dispose();
                    geriAl = true;
                    return 1;
                }
                // Records the update as successful only after the local address is confirmed open.
                GuncellemeSonrasi.Basarili(ortam.CalisanYol, depo, Surum.Metin);
                cekirdek.Gunluk.Yaz("guncelleme", "güncellendi: WelvaNix " + Surum.Metin + " çalışıyor", false);
            }
            else
                GuncellemeSonrasi.Temizle(ortam.CalisanYol);

            // Windows oturumu kapanırken günlüğe yaz.
            SessionEndingEventHandler oturum = (s, e) =>
                cekirdek.Gunluk.Yaz("program", "Windows oturumu kapanıyor (" + e.Reason + ")", false);
            // SystemEvents is static, so the handler is removed in finally to drop the reference
            // to the core after the loop ends.
            SystemEvents.SessionEnding += oturum;
            try
            {
                using (var uyg = new TepsiUygulamasi(cekirdek, basladi))
                {
                    // Blocks until the tray application context exits.
                    Application.Run(uyg);
                    // Kapaniyor false means the app did not start the shutdown itself, so the log
                    // records it as an outside close.
                    if (!uyg.Kapaniyor)
                        cekirdek.Gunluk.Yaz("program", "kapanıyor: Windows uygulamayı kapattı (oturum kapanışı ya da kurulum programı)", true);
                }
            }
            finally
            {
                SystemEvents.SessionEnding -= oturum;
            }
            return 0;
        }

        /// <summary>
        /// Starts the exe again from the same path only if GuncellemeSonrasi.GeriKoy reports it
        /// restored the previous file; any exception leaves this process to simply exit.
        /// </summary>
        private static void GeriAl(WindowsOrtami ortam)
        {
            var yol = ortam.CalisanYol;
            try
            {
                if (GuncellemeSonrasi.GeriKoy(yol))
                    ortam.Baslat(yol, "");
            }
            catch (Exception) { /* geri alınamadıysa bu süreç yalnızca çıkar */ }
        }

        /// <summary>Verilen sürecin kapanmasını en çok <paramref name="ms"/> ms bekler (zaman aşımında false; süreç yoksa true).</summary>
        private static bool EskiSureciBekle(int pid, int ms)
        {
            try
            {
                // GetProcessById throws ArgumentException when no process has that id, so an
                // already-exited process counts as closed.
                using (var p = Process.GetProcessById(pid))
                    return p.WaitForExit(ms);
            }
            catch (ArgumentException) { return true; }     // zaten yok
            catch (InvalidOperationException) { return true; }
        }

        /// <summary>Eski süreç çoktan bitip kimliği başka bir programa verildiyse öldürmez.</summary>
        private static void EskiSureciSonlandir(int pid)
        {
            try
            {
                using (var self = Process.GetCurrentProcess())
                using (var p = Process.GetProcessById(pid))
                {
                    // Guards against pid reuse: the process is left alone if it is this process,
                    // is in another session, or has a different process name than the program
                    // title.
                    if (p.Id == self.Id || p.SessionId != self.SessionId ||
                        !string.Equals(p.ProcessName, Baslik, StringComparison.OrdinalIgnoreCase))
                        return;   // kimlik baska bir programa verilmis
                    p.Kill();
                    // Waits up to 10 seconds for the kill to take effect before Tepsi tries the
                    // mutex.
                    p.WaitForExit(10000);
                }
            }
            catch (Exception e) { Gunluk("guncelleme", "eski süreç sonlandırılamadı: " + e.GetType().Name + ": " + e.Message, true); }
        }

        /// <summary>
        /// Builds a new store and file log on every call, for code paths that run before or without
        /// a core; failures are swallowed.
        /// </summary>
        private static void Gunluk(string kaynak, string mesaj, bool hata)
        {
            try
            {
                var depo = new DiskAyarDeposu(DiskAyarDeposu.VarsayilanKok());
                new DosyaGunlugu(Path.Combine(depo.Kok, "gunluk"), new SistemZamani(), null).Yaz(kaynak, mesaj, hata);
            }
            catch (Exception) { /* günlük yazılamadı diye uygulama durmasın */ }
        }

        private static void IlkiniGoster()
        {
            try
            {
                // Setting the event is the whole signal. If the first instance has not created it
                // yet, or access is denied, nothing happens.
                using (var olay = EventWaitHandle.OpenExisting(GosterOlayi))
                    olay.Set();
            }
            catch (WaitHandleCannotBeOpenedException) { /* ilk örnek henüz hazır değil */ }
            catch (UnauthorizedAccessException) { /* erişim yok */ }
        }

        /// <summary>
        /// Yes is the default button, so pressing Enter accepts.
        /// </summary>
        private static bool Sor(string metin) =>
            MessageBox.Show(metin, Baslik, MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button1) == DialogResult.Yes;

        private static void Bilgi(string metin, bool uyari) =>
            MessageBox.Show(metin, Baslik, MessageBoxButtons.OK, uyari ? MessageBoxIcon.Warning : MessageBoxIcon.Information);
    }
}
