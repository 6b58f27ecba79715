/*
 * Tests the installer against a fake Windows environment that logs each call as text and answers
 * from public fields. Karar chooses between running in place, starting the installed copy and
 * asking to install, by comparing the installed version with Surum.Metin. Kur and Kaldir return
 * codes that say what was left undone. The fake admin step sets Urlacl and Kok only when
 * YoneticiVerir is true, so later checks see what was granted.
 */
using System;
using System.Collections.Generic;
using System.IO;
using WelvaNix.Cekirdek;
using Xunit;

namespace WelvaNix.Tests
{
    /// <summary>Test double of the Windows environment: records each step, answers as set.</summary>
    internal sealed class SahteKurulumOrtami : IKurulumOrtami
    {
        public readonly List<string> Adimlar = new List<string>();
        /// <summary>
        /// By default the running copy sits in a download folder apart from the installed path, so
        /// Kur copies unless a test points both at the same file.
        /// </summary>
        public string CalisanYol { get; set; } = Path.Combine(Path.GetTempPath(), "indirilen", "WelvaNix.exe");
        public string KuruluYol { get; set; } = Path.Combine(Path.GetTempPath(), "WelvaNix", "program", "WelvaNix.exe");
        public bool Kurulu, Kapanir = true, Urlacl, Eski, Kok, YoneticiVerir = true;
        public string KuruluSurum;

        /// <summary>
        /// Only the installed path exists, and only while Kurulu is true.
        /// </summary>
        public bool DosyaVar(string yol) { return yol == KuruluYol && Kurulu; }
        public string SurumOku(string yol) { return KuruluSurum; }
        public bool CalisaniKapat(TimeSpan bekleme) { Adimlar.Add("kapat"); return Kapanir; }
        public void Kopyala(string kaynak, string hedef) { Adimlar.Add("kopyala " + kaynak + " > " + hedef); }
        public void KlasorSil(string klasor, bool calisanIcinde) { Adimlar.Add("sil " + klasor + " " + calisanIcinde); }
        public void RunYaz(string deger) { Adimlar.Add("run " + deger); }
        public void RunSil() { Adimlar.Add("runsil"); }
        public bool UrlaclVar(string url) { return Urlacl; }
        public bool EskiWindows { get { return Eski; } }
        public bool KokSertifikaVar() { return Kok; }
        public bool YoneticiAdimi(string url, string sddl, bool kok)
        {
            Adimlar.Add("yonetici " + (url ?? "-") + " " + sddl + " " + kok);
            // A granted admin step marks the URL reservation and the certificate as present, each
            // only when it was requested.
            if (YoneticiVerir) { if (url != null) Urlacl = true; if (kok) Kok = true; }
            return YoneticiVerir;
        }
        public void Baslat(string yol, string arguman) { Adimlar.Add("baslat " + yol); }
    }

    public sealed class KurucuTests
    {
        private static DosyaGunlugu Gunluk()
        {
            // Each call gets its own log folder under the temp path.
            return new DosyaGunlugu(Path.Combine(Path.GetTempPath(), "wn-kurulum-" + Guid.NewGuid()), new SistemZamani(), null);
        }

        [Fact]
        public void Karar_runs_here_asks_to_install_offers_newer_or_starts_the_installed()
        {
            var o = new SahteKurulumOrtami();
            Assert.Equal(AcilisKarari.KurulumSor, Kurucu.Karar(o));
            o.Kurulu = true;
            Assert.Equal(AcilisKarari.YeniSurumKurulumSor, Kurucu.Karar(o));   // unreadable version counts as older
            o.KuruluSurum = "0.9.5";
            Assert.Equal(AcilisKarari.YeniSurumKurulumSor, Kurucu.Karar(o));
            o.KuruluSurum = Surum.Metin;
            Assert.Equal(AcilisKarari.KuruluyuBaslat, Kurucu.Karar(o));
            // Path comparison ignores case, so the upper-cased installed path still counts as
            // running from the install location.
            o.CalisanYol = o.KuruluYol.ToUpperInvariant();
            Assert.Equal(AcilisKarari.BuradanCalis, Kurucu.Karar(o));
        }

        [Fact]
        public void Kur_copies_registers_asks_the_admin_once_and_starts_the_installed_copy()
        {
            var o = new SahteKurulumOrtami();
            // A first install with admin rights granted closes any running copy, copies the file
            // and writes the quoted Run entry. It reserves the URL for Everyone in one admin
            // prompt, starts the installed copy and returns 0.
            Assert.Equal(0, new Kurucu(o, Gunluk(), 8642).Kur());
            Assert.Equal(new[]
            {
                "kapat", "kopyala " + o.CalisanYol + " > " + o.KuruluYol, "run \"" + o.KuruluYol + "\"",
                "yonetici http://127.0.0.1:8642/ D:(A;;GX;;;WD) False", "baslat " + o.KuruluYol
            }, o.Adimlar);

            o = new SahteKurulumOrtami { Urlacl = true };
            o.CalisanYol = o.KuruluYol;
            Assert.Equal(0, new Kurucu(o, Gunluk(), 8642).Kur());
            // Running from the installed path with the URL already reserved skips both the copy
            // and the admin prompt.
            Assert.DoesNotContain(o.Adimlar, a => a.StartsWith("kopyala") || a.StartsWith("yonetici"));
        }

        [Fact]
        public void Kur_and_Kaldir_codes_tell_what_was_left_undone()
        {
            // With admin refused, a missing URL reservation gives 2. On old Windows, a missing
            // certificate alone gives 6, and both missing give 7 with a single prompt.
            Assert.Equal(2, new Kurucu(new SahteKurulumOrtami { YoneticiVerir = false }, Gunluk(), 8642).Kur());
            Assert.Equal(6, new Kurucu(new SahteKurulumOrtami { YoneticiVerir = false, Urlacl = true, Eski = true }, Gunluk(), 8642).Kur());
            var o = new SahteKurulumOrtami { YoneticiVerir = false, Eski = true };
            Assert.Equal(7, new Kurucu(o, Gunluk(), 8642).Kur());
            Assert.Single(o.Adimlar, "yonetici http://127.0.0.1:8642/ D:(A;;GX;;;WD) True");
            // On old Windows with admin granted, the certificate is added and the result is 0.
            Assert.Equal(0, new Kurucu(new SahteKurulumOrtami { Eski = true, Urlacl = true }, Gunluk(), 8642).Kur());
            o = new SahteKurulumOrtami { Kapanir = false };
            // When the running copy will not close, Kur and Kaldir each return 3 and take no step
            // after the close attempt.
            Assert.Equal(3, new Kurucu(o, Gunluk(), 8642).Kur());
            Assert.Equal(3, new Kurucu(o, Gunluk(), 8642).Kaldir());
            Assert.Equal(new[] { "kapat", "kapat" }, o.Adimlar);
        }

        [Fact]
        public void Kaldir_removes_the_run_entry_and_the_program_folder()
        {
            var o = new SahteKurulumOrtami();
            string klasor = Path.GetDirectoryName(o.KuruluYol);
            Assert.Equal(0, new Kurucu(o, Gunluk(), 8642).Kaldir());
            // Uninstall removes the Run entry before deleting the program folder. The flag says
            // whether the running program is inside that folder.
            Assert.Equal(new[] { "kapat", "runsil", "sil " + klasor + " False" }, o.Adimlar);

            o = new SahteKurulumOrtami { CalisanYol = Path.Combine(klasor, "WelvaNix.exe") };
            new Kurucu(o, Gunluk(), 8642).Kaldir();
            Assert.Contains("sil " + klasor + " True", o.Adimlar);
        }
    }
}
