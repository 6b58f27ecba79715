/*
 * Install, uninstall and startup decisions over an IKurulumOrtami, with each outcome logged. Karar
 * compares the running and installed executables by path and version. Kur closes any running copy
 * and copies itself into place. It then writes the Run entry and requests an elevated step only
 * for what is missing: the local URL reservation and, on old Windows, the root certificate.
 * Finally it launches the installed copy and reports in its return code what is still missing.
 * GuncellemeSonrasi cleans up after self-update: the .eski backup and the guncelleme setting.
 */
using System;
using System.IO;

namespace WelvaNix.Cekirdek
{
    /// <summary>Kurulumun Windows'tan istedikleri (WindowsOrtami).</summary>
    public interface IKurulumOrtami
    {
        string CalisanYol { get; }
        string KuruluYol { get; }
        bool DosyaVar(string yol);
        string SurumOku(string yol);
        bool CalisaniKapat(TimeSpan bekleme);
        void Kopyala(string kaynak, string hedef);
        void KlasorSil(string klasor, bool calisanIcinde);
        void RunYaz(string deger);
        void RunSil();
        bool UrlaclVar(string url);
        bool EskiWindows { get; }
        bool KokSertifikaVar();
        /// <summary>
        /// urlaclUrl is null when no reservation is needed and kokSertifika asks for the
        /// certificate; the result tells whether the step completed.
        /// </summary>
        bool YoneticiAdimi(string urlaclUrl, string sddl, bool kokSertifika);
        void Baslat(string yol, string arguman);
    }

    /// <summary>Güncellemenin çalışan programdan istedikleri.</summary>
    public interface IProgramOrtami
    {
        string CalisanYol { get; }
        int SurecNo { get; }
        void Baslat(string yol, string arguman);
        void Kapan();
    }

    public enum AcilisKarari
    {
        KurulumSor,
        YeniSurumKurulumSor,
        KuruluyuBaslat,
        BuradanCalis
    }

    /// <summary>
    /// Kurar, kaldırır ve açılışta ne yapılacağına karar verir.
    /// Dönüş kodları: 0 tamam, 2 yerel adres izni yok, 3 çalışan kapatılamadı, 6 kök sertifika yok, 7 ikisi de yok.
    /// </summary>
    public sealed class Kurucu
    {
        /// <summary>
        /// Passed unchanged to YoneticiAdimi as the access descriptor for the URL reservation.
        /// </summary>
        private const string Sddl = "D:(A;;GX;;;WD)";
        private readonly IKurulumOrtami ortam;
        private readonly DosyaGunlugu gunluk;
        private readonly int port;

        public Kurucu(IKurulumOrtami ortam, DosyaGunlugu gunluk, int port)
        {
            this.ortam = ortam;
            this.gunluk = gunluk;
            this.port = port;
        }

        public static AcilisKarari Karar(IKurulumOrtami o)
        {
            // The path check comes first, so the installed copy runs itself without ever reading
            // versions.
            if (AyniDosya(o.CalisanYol, o.KuruluYol)) return AcilisKarari.BuradanCalis;
            if (!o.DosyaVar(o.KuruluYol)) return AcilisKarari.KurulumSor;
            // Surum.Yeni treats an unreadable installed version as older, so a null from SurumOku
            // gives YeniSurumKurulumSor; equal versions, or an older running copy, give
            // KuruluyuBaslat.
            if (Surum.Yeni(Surum.Metin, o.SurumOku(o.KuruluYol))) return AcilisKarari.YeniSurumKurulumSor;
            return AcilisKarari.KuruluyuBaslat;
        }

        public int Kur()
        {
            gunluk.Yaz("kurulum", "WelvaNix " + Surum.Metin + " kuruluyor: " + ortam.KuruluYol);
            // A running copy would keep the installed file in use; if it does not close within 10
            // seconds, nothing has been changed yet and 3 is returned.
            if (!ortam.CalisaniKapat(TimeSpan.FromSeconds(10)))
            {
                gunluk.Yaz("kurulum", "çalışan WelvaNix kapatılamadı; kurulum yapılmadı", true);
                return 3;
            }
            // When started from the install path itself, copying is skipped because source and
            // target are the same file.
            if (!AyniDosya(ortam.CalisanYol, ortam.KuruluYol))
            {
                ortam.Kopyala(ortam.CalisanYol, ortam.KuruluYol);
                gunluk.Yaz("kurulum", "kopyalandı: " + ortam.CalisanYol + " → " + ortam.KuruluYol);
            }
            // The path is quoted so a Run entry with spaces in the path still starts correctly.
            ortam.RunYaz("\"" + ortam.KuruluYol + "\"");
            gunluk.Yaz("kurulum", "açılışta başlama kaydı yazıldı");

            string url = "http://127.0.0.1:" + port + "/";
            bool urlacl = ortam.UrlaclVar(url);
            bool kok = KokTamam();
            // At most one elevated prompt is made. Afterwards both conditions are checked again
            // rather than trusting the returned flag, because the user may decline or only part
            // may succeed.
            if (!urlacl || !kok)
            {
                gunluk.Yaz("kurulum", "yönetici adımı: " + (urlacl ? "" : "yerel adres izni " + url + " ") + (kok ? "" : "ISRG Root X1"));
                bool bitti = ortam.YoneticiAdimi(urlacl ? null : url, Sddl, !kok);
                urlacl = ortam.UrlaclVar(url);
                kok = KokTamam();
                if (!bitti) gunluk.Yaz("kurulum", "yönetici adımı tamamlanmadı (onay verilmedi)", true);
            }
            if (!urlacl) gunluk.Yaz("kurulum", "yerel adres izni yok: " + url, true);
            if (!kok) gunluk.Yaz("kurulum", "ISRG Root X1 kök sertifikası yok", true);

            // The installed copy is started even when something is still missing.
            ortam.Baslat(ortam.KuruluYol, "");
            gunluk.Yaz("kurulum", "başlatıldı: " + ortam.KuruluYol);
            // Both present gives 0, only the reservation missing gives 2, only the certificate
            // missing gives 6, and both missing gives 7.
            if (!urlacl) return kok ? 2 : 7;
            return kok ? 0 : 6;
        }

        public int Kaldir()
        {
            gunluk.Yaz("kurulum", "WelvaNix kaldırılıyor");
            if (!ortam.CalisaniKapat(TimeSpan.FromSeconds(10)))
            {
                gunluk.Yaz("kurulum", "çalışan WelvaNix kapatılamadı; kaldırılmadı", true);
                return 3;
            }
            ortam.RunSil();
            string klasor = Path.GetDirectoryName(ortam.KuruluYol);
            // Tells KlasorSil whether the running executable sits inside the folder being deleted.
            bool icinde = AyniDosya(Path.GetDirectoryName(ortam.CalisanYol), klasor);
            ortam.KlasorSil(klasor, icinde);
            gunluk.Yaz("kurulum", "kaldırıldı: " + klasor);
            return 0;
        }

        /// <summary>Yalnız eski Windows'ta kök sertifika gerekir.</summary>
        private bool KokTamam()
        {
            // On newer Windows this is true without looking at the certificate store.
            return !ortam.EskiWindows || ortam.KokSertifikaVar();
        }

        private static bool AyniDosya(string a, string b)
        {
            // A null or empty path never matches, so an unknown running path never produces
            // BuradanCalis.
            if (string.IsNullOrEmpty(a) || string.IsNullOrEmpty(b)) return false;
            // Full paths are compared case-insensitively after trailing slashes are removed, so
            // "C:\A\" and "c:\a" match; Kaldir uses this for folders too.
            return string.Equals(Path.GetFullPath(a).TrimEnd('\\', '/'), Path.GetFullPath(b).TrimEnd('\\', '/'),
                StringComparison.OrdinalIgnoreCase);
        }
    }

    /// <summary>
    /// Kendini güncellemenin artıkları: <c>yol.eski</c> önceki sürümdür, <c>guncelleme</c> ayarı denenen sürümün kaydıdır.
    /// </summary>
    public static class GuncellemeSonrasi
    {
        public const string Ayar = "guncelleme";

        public static void Temizle(string yol)
        {
            try
            {
                // The backup may still be locked if the previous process has not exited yet; the
                // error is ignored.
                if (File.Exists(yol + ".eski")) File.Delete(yol + ".eski");
            }
            catch (IOException) { /* bir sonraki açılışta yine denenir */ }
            catch (UnauthorizedAccessException) { }
        }

        /// <summary>Yeni sürüm iyi başladı: yedeği sil, kaydı temizle.</summary>
        public static void Basarili(string yol, DiskAyarDeposu depo, string surum)
        {
            Temizle(yol);
            // Writing null deletes the setting, so Guncelle no longer finds a record for this
            // version.
            depo.Yaz(Ayar, null);
        }

        /// <summary>
        /// Yedeği yerine koyar. Çalışan dosya silinemez ama adı değişebilir: önce <c>yol.yeni</c>'ye çekilir.
        /// </summary>
        public static bool GeriKoy(string yol)
        {
            string eski = yol + ".eski";
            // Without a backup nothing is touched and false is returned.
            if (!File.Exists(eski)) return false;
            string yeni = yol + ".yeni";
            if (File.Exists(yeni)) File.Delete(yeni);
            // The current file is renamed rather than deleted because it may be the running
            // executable; any stale .yeni is removed first so the rename cannot collide.
            if (File.Exists(yol)) File.Move(yol, yeni);
            File.Move(eski, yol);
            return true;
        }
    }
}
