/*
 * Drives the core through a test environment: it posts to the local /jeton and /sepet endpoints,
 * runs panel rounds with Tur and reads the outcome through Durum. A shared static fake panel
 * records each request and answers through its Cevap delegate. Both this class and the update
 * tests use that static panel, and their shared xUnit collection keeps them from running in
 * parallel. The last test checks the settings store, the local port rules and the day-named log
 * file without the environment.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using Newtonsoft.Json.Linq;
using WelvaNix.Cekirdek;
using Xunit;

namespace WelvaNix.Tests
{
    [Collection("cekirdek")]
    public sealed class CekirdekTests
    {
        [Fact]
        public void A_pos_program_posts_its_token_and_the_core_reaches_the_panel_with_it()
        {
            using (var o = new Ortam())
            {
                o.Cekirdek.Baslat();
                // An empty token, a non-JSON body and an unknown path are each refused before any
                // token is stored, so the state stays jeton-yok.
                Assert.Equal(HttpStatusCode.BadRequest, o.Gonder("/jeton", "{\"program\":\"SiparisMatik\",\"jeton\":\"\"}").StatusCode);
                Assert.Equal(HttpStatusCode.BadRequest, o.Gonder("/jeton", "jeton").StatusCode);
                Assert.Equal(HttpStatusCode.NotFound, o.Gonder("/baska", "{}").StatusCode);
                Assert.Equal("jeton-yok", o.Cekirdek.Durum().Sunucu);

                Assert.Equal(HttpStatusCode.OK, o.Gonder("/jeton", "{\"program\":\"CTR\",\"jeton\":\"ctr-1\"}").StatusCode);
                // One Tur is one panel round. The request is recorded as method, path, machine
                // name, program and token.
                o.Tur();
                var d = o.Cekirdek.Durum();
                Assert.Equal("bagli", d.Sunucu);
                Assert.NotNull(d.ListeZamani);
                Assert.Equal(new[] { "CTR" }, d.Jetonlar.Where(j => j.Var).Select(j => j.Program));
                // Al hands back the recorded requests and empties the list, which is why the next
                // round's check sees only the new call.
                Assert.Equal(new[] { "GET /api/ajan " + Environment.MachineName + " CTR ctr-1" }, SahtePanel.Ortak.Al());

                // SiparisMatik comes first once it has a token.
                o.Gonder("/jeton", "{\"program\":\"SiparisMatik\",\"jeton\":\"sm-1\"}");
                o.Tur();
                // A round makes a single request, and it uses the SiparisMatik token in place of
                // CTR rather than sending both.
                Assert.EndsWith("SiparisMatik sm-1", SahtePanel.Ortak.Al().Single());
            }
        }

        [Fact]
        public void No_token_makes_no_call_and_each_panel_refusal_has_its_state()
        {
            using (var o = new Ortam())
            {
                // Before Baslat and with no token, a round sends nothing to the panel.
                o.Tur();
                Assert.Equal("jeton-yok", o.Cekirdek.Durum().Sunucu);
                Assert.Empty(SahtePanel.Ortak.Al());

                o.Cekirdek.Baslat();
                o.Gonder("/jeton", "{\"program\":\"SiparisMatik\",\"jeton\":\"eski\"}");
                // A 403 maps to yetki-yok, and the kod field from the body is kept as YetkiKodu.
                SahtePanel.Ortak.Cevap = (r, g) => Tuple.Create(403, "{\"kod\":\"onay-bekliyor\"}");
                o.Tur();
                Assert.Equal("yetki-yok", o.Cekirdek.Durum().Sunucu);
                Assert.Equal("onay-bekliyor", o.Cekirdek.Durum().YetkiKodu);

                // A 500 status is reported as ulasilamiyor rather than as a refusal.
                SahtePanel.Ortak.Cevap = (r, g) => Tuple.Create(500, "{}");
                o.Tur();
                Assert.Equal("ulasilamiyor", o.Cekirdek.Durum().Sunucu);

                // A 401 discards the token, so the program's entry goes back to Var false and the
                // state to jeton-yok.
                SahtePanel.Ortak.Cevap = (r, g) => Tuple.Create(401, "{}");
                o.Tur();
                Assert.Equal("jeton-yok", o.Cekirdek.Durum().Sunucu);
                Assert.False(o.Cekirdek.Durum().Jetonlar.Single(j => j.Program == "SiparisMatik").Var);
                // Empties the recorded 401 request so the next check covers only the following
                // round.
                SahtePanel.Ortak.Al();
                o.Tur();
                Assert.Empty(SahtePanel.Ortak.Al());   // a refused token is not sent again
            }
        }

        [Fact]
        public void Cable_device_secrets_go_to_the_store_and_never_into_the_list()
        {
            using (var o = new Ortam())
            {
                o.Cekirdek.Baslat();
                o.Gonder("/jeton", "{\"program\":\"CTR\",\"jeton\":\"c\"}");
                // K1 takes a non-cable path, K2 is a cable device with a secret and K3 is a cable
                // device without one. This gives a KabloluCihaz count of 2 and the statuses null,
                // eşli and sır yok.
                SahtePanel.Ortak.Cevap = (r, g) => Tuple.Create(200, "{\"firmaId\":7,\"firmaAd\":\"L\",\"cihazlar\":["
                    + "{\"cihazId\":\"K1\",\"yol\":\"TSM\",\"kullanilabilir\":true},"
                    + "{\"cihazId\":\"K2\",\"yol\":\"kablo\",\"sir\":\"s-2\"},"
                    + "{\"cihazId\":\"K3\",\"yol\":\"kablo\"}]}");
                o.Tur();
                var d = o.Cekirdek.Durum();
                Assert.Equal(2, d.KabloluCihaz);
                Assert.Equal(new[] { null, "eşli", "sır yok" }, d.Cihazlar.Select(c => (string)c["kabloluDurum"]));
                // Secrets are removed from the device objects exposed through Durum and are stored
                // on disk per device id under the environment root.
                Assert.All(d.Cihazlar, c => Assert.Null(c["sir"]));
                Assert.Equal("s-2", new Cekirdek.Kablolu.CihazSirDosyalari(o.Kok).Oku("K2"));

                // Without a secret in the next answer the stored one still pairs the device.
                SahtePanel.Ortak.Cevap = (r, g) => Tuple.Create(200, "{\"cihazlar\":[{\"cihazId\":\"K2\",\"yol\":\"kablo\"}]}");
                o.Tur();
                Assert.Equal("eşli", (string)o.Cekirdek.Durum().Cihazlar.Single()["kabloluDurum"]);
            }
        }

        [Fact]
        public void Licence_and_credit_notices_are_queued_once_per_text_and_the_cart_on_post()
        {
            using (var o = new Ortam())
            {
                o.Cekirdek.Baslat();
                o.Gonder("/jeton", "{\"program\":\"CTR\",\"jeton\":\"c\"}");
                string lisans = "{\"bitti\":false,\"metin\":\"3 gün kaldı\"}";
                SahtePanel.Ortak.Cevap = (r, g) => Tuple.Create(200,
                    "{\"lisans\":" + lisans + ",\"kontor\":{\"bitti\":true,\"metin\":\"kontör bitti\"}}");
                // Two rounds with the same licence text queue only one notice, so the second Al
                // returns null.
                o.Tur();
                o.Tur();
                var l = o.Cekirdek.Lisans.Al();
                Assert.False(l.Bitti);
                Assert.Equal("3 gün kaldı", l.Metin);
                Assert.Null(o.Cekirdek.Lisans.Al());

                // The delegate reads lisans when it is called, so this new text changes the next
                // answer and queues a fresh notice.
                lisans = "{\"bitti\":true,\"metin\":\"bitti\"}";
                o.Tur();
                Assert.True(o.Cekirdek.Lisans.Al().Bitti);

                // A cart text of only whitespace is rejected, while an accepted text is queued and
                // handed out once.
                Assert.Equal(HttpStatusCode.BadRequest, o.Gonder("/sepet", "{\"metin\":\" \"}").StatusCode);
                Assert.Equal(HttpStatusCode.OK, o.Gonder("/sepet", "{\"metin\":\"Masa 4 silindi\"}").StatusCode);
                Assert.Equal("Masa 4 silindi", o.Cekirdek.Sepet.Al());
                Assert.Null(o.Cekirdek.Sepet.Al());
            }
        }

        [Fact]
        public void Old_windows_without_the_root_certificate_gets_a_warning()
        {
            using (var o = new Ortam())
            {
                // The fake system reports old Windows without the certificate, so a warning naming
                // it appears; once Kok is true, the next round clears the warning.
                o.Sistem.Eski = true;
                o.Tur();
                Assert.Contains("ISRG Root X1", o.Cekirdek.Durum().SertifikaUyarisi);
                o.Sistem.Kok = true;
                o.Tur();
                Assert.Null(o.Cekirdek.Durum().SertifikaUyarisi);
            }
        }

        [Fact]
        public void Settings_port_and_log_keep_their_rules()
        {
            string kok = Path.Combine(Path.GetTempPath(), "wn-ayar-" + Guid.NewGuid().ToString("N"));
            var depo = new DiskAyarDeposu(kok);
            // With no stored setting the port is 8642, and non-numeric or out-of-range values such
            // as 70000, 0 and -5 also fall back to 8642.
            Assert.Equal(8642, WelvaNixCekirdegi.YerelPort(depo));
            foreach (var yanlis in new[] { "abc", "70000", "0", "-5" })
            {
                depo.Yaz("yerelPort", yanlis);
                Assert.Equal(8642, WelvaNixCekirdegi.YerelPort(depo));
            }
            depo.Yaz("yerelPort", "9000");
            depo.Yaz("guncelleme", "2.0.0|x");
            // Writing null removes the key. A second store over the same folder shows that both
            // the new port and the removal persist on disk.
            depo.Yaz("guncelleme", null);
            var yeniden = new DiskAyarDeposu(kok);
            Assert.Equal(9000, WelvaNixCekirdegi.YerelPort(yeniden));
            Assert.Null(yeniden.Oku("guncelleme"));

            // The limit of 2 keeps only the two newest events in SonOlaylar, while the file still
            // gets all three lines.
            var gunluk = new DosyaGunlugu(Path.Combine(kok, "gunluk"), new SistemZamani(), 2);
            gunluk.Yaz("a", "bir");
            gunluk.Yaz("b", "iki", true);
            gunluk.Yaz("c", "üç");
            Assert.Equal(new[] { "iki", "üç" }, gunluk.SonOlaylar().Select(s => s.Mesaj));
            // An error entry renders as key, colon and message, followed by a [HATA] marker.
            Assert.EndsWith("b: iki  [HATA]", gunluk.SonOlaylar()[0].ToString());
            string dosya = Directory.GetFiles(gunluk.Klasor).Single();
            // Log files are named after the local date in yyyy-MM-dd.log form.
            Assert.Equal(DateTime.Now.ToString("yyyy-MM-dd") + ".log", Path.GetFileName(dosya));
            Assert.Equal(3, File.ReadAllLines(dosya).Length);
        }
    }
}
