/*
 * Drives the core's outgoing queues against the shared fake panel: commands wait while the panel
 * answers 503 and go out once it answers 200, receipts end up delivered, refused or uncertain, and
 * invoice results are counted per day of a settable clock. Each test posts to the core's local
 * HTTP port with Ortam.Gonder, then runs one panel round with Ortam.Tur, so the panel's records
 * and the status labels are checked after a known number of rounds.
 */
using System;
using System.Linq;
using System.Net;
using Xunit;

namespace WelvaNix.Tests
{
    [Collection("cekirdek")]
    public sealed class KuyrukTests
    {
        /// <summary>
        /// Core started and holding a token for program CTR; the fake panel then sees "c" as the
        /// X-Jeton header of each later request.
        /// </summary>
        private static Ortam Bagli(SahteZaman zaman = null)
        {
            var o = new Ortam(zaman: zaman);
            o.Cekirdek.Baslat();
            o.Gonder("/jeton", "{\"program\":\"CTR\",\"jeton\":\"c\"}");
            return o;
        }

        [Fact]
        public void Commands_wait_while_the_panel_is_down_then_reach_it_and_non_json_goes_to_bozuk()
        {
            using (var o = Bagli())
            {
                SahtePanel.Ortak.Cevap = (r, g) => Tuple.Create(503, "{}");
                Assert.Equal(HttpStatusCode.Accepted, o.Gonder("/komut", "{\"masa\":4}").StatusCode);
                // A body that is not JSON is still taken in and counted as waiting while the panel
                // is down; only the round after the panel comes back moves it to kuyruk\bozuk
                // instead of sending it.
                o.Gonder("/komut", "masa 5");
                o.Tur();
                Assert.Equal("2 komut panele gönderilmeyi bekliyor", Tepsi.Pencere(o.Cekirdek.Durum(), "kuyruk"));

                SahtePanel.Ortak.Cevap = (r, g) => Tuple.Create(200, Ortam.Firma);
                // Clears the recorded requests so the check below sees only what the next round
                // sent.
                SahtePanel.Ortak.Al();
                o.Tur();
                Assert.Contains(SahtePanel.Ortak.Al(), i => i.StartsWith("POST /api/komut ") && i.EndsWith(" c {\"masa\":4}"));
                Assert.Equal("boş · 1 okunamayan dosya kuyruk\\bozuk klasöründe (elle bakılmalı)",
                    Tepsi.Pencere(o.Cekirdek.Durum(), "kuyruk"));
            }
        }

        [Fact]
        public void Receipts_delivered_refused_or_uncertain_and_an_uncertain_one_is_never_resent()
        {
            using (var o = new Ortam())
            using (var t = new Tepsi(o))
            {
                o.Gonder("/jeton", "{\"program\":\"CTR\",\"jeton\":\"c\"}");
                // Paths other than /api/fis get the firm answer; a receipt naming K9 is refused
                // with 422, one naming K5 gets a null answer, so the connection closes after the
                // request is read and the core cannot tell whether it arrived; any other receipt
                // is accepted.
                SahtePanel.Ortak.Cevap = (r, g) => r != "/api/fis" ? Tuple.Create(200, Ortam.Firma)
                    : g.Contains("K9") ? Tuple.Create(422, "{}") : g.Contains("K5") ? null : Tuple.Create(200, "{}");
                o.Gonder("/fis", "{\"cihazId\":\"K1\"}");
                o.Gonder("/fis", "{\"cihazId\":\"K9\"}");
                o.Tur();
                var d = o.Cekirdek.Durum();
                Assert.Equal(0, d.BekleyenFis);
                Assert.Equal(1, d.GonderilemeyenFis);
                t.Bekle(() => t.Ipucu == "WelvaNix — 1 fiş panele gönderilemedi");
                Assert.True(t.Renk("sari"));

                o.Gonder("/fis", "{\"cihazId\":\"K5\"}");
                o.Tur();
                Assert.Equal(1, o.Cekirdek.Durum().BelirsizFis);
                // After clearing the records, a second round must not post /api/fis again: the
                // uncertain K5 receipt is held rather than resent.
                SahtePanel.Ortak.Al();
                o.Tur();
                Assert.DoesNotContain(SahtePanel.Ortak.Al(), i => i.Contains("/api/fis"));
                t.Bekle(() => t.Ipucu == "WelvaNix — 1 fiş belirsiz: karar gerekli");
            }
        }

        [Fact]
        public void Invoices_are_counted_for_today_rejected_ones_logged_retryable_ones_kept()
        {
            var saat = new SahteZaman { Simdi = new DateTime(2026, 12, 14, 9, 5, 0) };
            using (var o = Bagli(saat))
            {
                Assert.Equal((HttpStatusCode)409, o.Gonder("/fatura", "{}").StatusCode);   // no word from the panel yet
                o.Tur();
                // The fake panel answers each invoice with its own body: the posted text is the FaturaSonucu.
                SahtePanel.Ortak.Cevap = (r, g) => Tuple.Create(200, r == "/api/fatura" ? g : Ortam.Firma);
                Assert.Equal(HttpStatusCode.Accepted, o.Gonder("/fatura", "{\"ok\":true,\"faturaNo\":\"F1\"}").StatusCode);
                // ok false with yenidenDenenebilir false is a rejection that goes to the log and
                // the day's refused count; the next one, with the flag true, stays waiting for the
                // panel.
                o.Gonder("/fatura", "{\"ok\":false,\"hata\":\"satır yok\",\"yenidenDenenebilir\":false}");
                o.Gonder("/fatura", "{\"ok\":false,\"hata\":\"zaman aşımı\",\"yenidenDenenebilir\":true}");
                o.Tur();
                Assert.Equal("TeknoFatura açık — online sipariş faturaları bu programdan panele gider · bugün 1 fatura · son 14.12 09:05 (kesildi: F1)"
                    + " · 1 panele gönderilmeyi bekliyor · bugün 1 reddedildi (günlüğe bakın)", Tepsi.Pencere(o.Cekirdek.Durum(), "fatura"));
                Assert.Contains("fatura reddedildi: satır yok", o.Cekirdek.Gunluk.SonOlaylar().Select(s => s.Mesaj));

                // One day later on the fake clock, the day's counts start from zero again.
                saat.Simdi = saat.Simdi.AddDays(1);
                var f = o.Cekirdek.Durum().Fatura;
                Assert.Equal(0, f.Bugun + f.Reddedilen);
            }
        }
    }
}
