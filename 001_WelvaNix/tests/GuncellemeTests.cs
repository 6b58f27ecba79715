/*
 * Tests self-update: the fake panel offers a version and serves the new binary at /indir, and a
 * recording program environment stands in for the running process. A higher version overwrites the
 * running file and keeps a .eski backup. It then starts the new copy with /guncellendi and the
 * process number, and closes the current one. Equal and older offers change nothing. The second
 * test rolls an update back and uses a settable clock to check that the rolled-back version is
 * skipped for 24 hours.
 */
using System;
using System.Collections.Generic;
using System.IO;
using WelvaNix.Cekirdek;
using Xunit;

namespace WelvaNix.Tests
{
    /// <summary>The running program over a temporary file: under Mono the real one is the runtime.</summary>
    internal sealed class SahteProgramOrtami : IProgramOrtami
    {
        public readonly List<string> Adimlar = new List<string>();
        public string CalisanYol { get; set; }
        public int SurecNo { get { return 4242; } }
        public void Baslat(string yol, string arguman) { Adimlar.Add(yol + " " + arguman); }
        public void Kapan() { Adimlar.Add("kapan"); }
    }

    [Collection("cekirdek")]
    public sealed class GuncellemeTests
    {
        /// <summary>
        /// This is static so the panel delegate reads the current offer on every round.
        /// </summary>
        private static string teklif;

        private static Ortam Hazirla(SahteProgramOrtami p, SahteZaman saat)
        {
            var o = new Ortam(programOrtami: p, zaman: saat);
            p.CalisanYol = Path.Combine(o.Kok, "WelvaNix.exe");
            // A stored CTR token is what makes rounds reach the panel at all.
            new ProgramJetonDosyalari(o.Kok).Yaz("CTR", "c");
            File.WriteAllText(p.CalisanYol, "eski");
            // The /indir request returns the body yeni as the downloaded file, and every other
            // request returns the update offer.
            SahtePanel.Ortak.Cevap = (r, g) => Tuple.Create(200, r == "/indir" ? "yeni" : "{\"guncelleme\":{\"surum\":\"" + teklif + "\",\"adres\":\"/indir\"}}");
            return o;
        }

        [Fact]
        public void A_newer_version_replaces_the_running_file_keeps_a_backup_and_hands_over()
        {
            var p = new SahteProgramOrtami();
            using (var o = Hazirla(p, new SahteZaman { Simdi = DateTime.Now }))
            {
                foreach (var surum in new[] { Surum.Metin, "0.9.0" })
                {
                    teklif = surum;
                    o.Tur();
                }
                Assert.Empty(p.Adimlar);
                Assert.Null(o.Cekirdek.Durum().Guncelleme);

                teklif = "1.1.0";
                o.Tur();
                Assert.Equal("yeni", File.ReadAllText(p.CalisanYol));
                Assert.Equal("eski", File.ReadAllText(p.CalisanYol + ".eski"));
                Assert.Equal(new[] { p.CalisanYol + " /guncellendi 4242", "kapan" }, p.Adimlar);
                // The pending update is stored as the version followed by a separator; Basarili
                // then clears this entry and deletes the backup.
                Assert.StartsWith("1.1.0|", o.Depo.Oku("guncelleme"));
                Assert.Equal("sürüm 1.0.0 · güncelleme: 1.1.0 kuruldu, yeni sürüm başlatılıyor", Tepsi.Pencere(o.Cekirdek.Durum(), "program"));

                GuncellemeSonrasi.Basarili(p.CalisanYol, o.Depo, "1.1.0");
                Assert.False(File.Exists(p.CalisanYol + ".eski"));
                Assert.Null(o.Depo.Oku("guncelleme"));
            }
        }

        [Fact]
        public void A_version_that_rolled_back_is_skipped_for_24_hours_then_taken()
        {
            var p = new SahteProgramOrtami();
            var saat = new SahteZaman { Simdi = DateTime.Now };
            using (var o = Hazirla(p, saat))
            {
                teklif = "1.1.0";
                o.Tur();
                // GeriKoy restores the backup once; the second call finds no backup and returns
                // false.
                Assert.True(GuncellemeSonrasi.GeriKoy(p.CalisanYol));
                Assert.Equal("eski", File.ReadAllText(p.CalisanYol));
                Assert.False(GuncellemeSonrasi.GeriKoy(p.CalisanYol));

                p.Adimlar.Clear();
                // At 23 hours the rolled-back 1.1.0 is still skipped. After 25 hours it is taken
                // again, which records the start and close steps.
                saat.Simdi = saat.Simdi.AddHours(23);
                o.Tur();
                Assert.Empty(p.Adimlar);
                Assert.StartsWith("1.1.0 atlandı", o.Cekirdek.Durum().Guncelleme);

                saat.Simdi = saat.Simdi.AddHours(2);
                o.Tur();
                Assert.Equal(2, p.Adimlar.Count);
            }
        }
    }
}
