using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Security.Authentication;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace WelvaNix.Cekirdek
{
    /// <summary>
    /// Çekirdek: POS programlarını yerel adreste dinler (http://127.0.0.1:port/), paneli her 10 sn'de bir
    /// yoklar ve bekleyenleri panele taşır. Tepsi yalnız <see cref="Durum"/>'u okur.
    /// </summary>
    public sealed class WelvaNixCekirdegi : IDisposable
    {
        public const int VarsayilanPort = 8642;
        public const string VarsayilanPanel = "https://welvanix.net";
        /// <summary>
        /// A non-blank value of this environment variable replaces the panel address.
        /// </summary>
        public const string PanelDegiskeni = "WELVANIX_PANEL";
        /// <summary>Panele jetonuyla gidilen POS programları, öncelik sırasıyla.</summary>
        public static readonly string[] Programlar = { "SiparisMatik", "CTR" };
        private static readonly TimeSpan TurAraligi = TimeSpan.FromSeconds(10);

        private readonly CekirdekAyarlari a;
        private readonly HttpClient http;
        private readonly string panel;
        private readonly string ezikPanel;
        private readonly object kilit = new object();
        /// <summary>
        /// Programs whose token got 401 in a panel round; JetonOku treats them as tokenless until
        /// that program posts a new token to /jeton.
        /// </summary>
        private readonly HashSet<string> reddedilenJetonlar = new HashSet<string>();
        private readonly CancellationTokenSource iptal = new CancellationTokenSource();
        private HttpListener dinleyici;
        /// <summary>
        /// Starts as a completed task, so Durdur before Baslat does not wait.
        /// </summary>
        private Task dongu = Task.FromResult(true);

        private string sunucu, yetkiKodu, firmaId, firmaAd, bulut, sertifikaUyarisi, guncelleme;
        private bool? teknoFatura;
        private DateTime? listeZamani;
        private List<JObject> cihazlar = new List<JObject>();
        private int kabloluCihaz;
        /// <summary>
        /// The last lisans and kontor texts queued, so each notice is queued once until its text
        /// changes; they are touched only by the panel loop.
        /// </summary>
        private string sonLisans, sonKontor;
        /// <summary>
        /// Starts at the default DateTime, so the first GunuDenetle call always resets the day
        /// counters.
        /// </summary>
        private DateTime faturaGunu;
        private int bugunFatura, bugunReddedilen;
        private DateTime? sonFaturaZamani;
        private string sonFaturaDurumu;

        public WelvaNixCekirdegi(CekirdekAyarlari ayarlar)
        {
            a = ayarlar;
            Gunluk = new DosyaGunlugu(Path.Combine(a.Depo.Kok, "gunluk"), a.Zaman, null);
            Lisans = new BildirimKuyrugu<LisansUyarisi>();
            Kontor = new BildirimKuyrugu<KontorUyarisi>();
            Sepet = new BildirimKuyrugu<string>();
            string ezik = Environment.GetEnvironmentVariable(PanelDegiskeni);
            if (!string.IsNullOrWhiteSpace(ezik)) ezikPanel = ezik.Trim();
            // The trailing slash is removed so panel + "/api/..." has a single slash.
            panel = (ezikPanel ?? VarsayilanPanel).TrimEnd('/');
            // A request that exceeds the 30-second timeout surfaces as TaskCanceledException while
            // the loop token is not cancelled, which the callers treat as a timeout.
            http = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };
        }

        public DosyaGunlugu Gunluk { get; private set; }
        public BildirimKuyrugu<LisansUyarisi> Lisans { get; private set; }
        public BildirimKuyrugu<KontorUyarisi> Kontor { get; private set; }
        public BildirimKuyrugu<string> Sepet { get; private set; }
        public bool YerelAcik { get; private set; }
        public string YerelAdres { get; private set; }
        public string YerelHata { get; private set; }

        /// <summary>Ayar <c>yerelPort</c> geçerli bir port ise o, değilse 8642.</summary>
        public static int YerelPort(DiskAyarDeposu depo)
        {
            int port;
            // NumberStyles.None rejects signs and spaces: "9000" gives 9000, while " 9000", "-1",
            // "0" or "70000" give 8642.
            return int.TryParse(depo.Oku("yerelPort"), NumberStyles.None, CultureInfo.InvariantCulture, out port)
                && port > 0 && port < 65536 ? port : VarsayilanPort;
        }

        /// <summary>Yerel adresi açar (açamazsa nedenini <see cref="YerelHata"/>'ya yazar) ve panel döngüsünü başlatır.</summary>
        public void Baslat()
        {
            string adres = "http://127.0.0.1:" + YerelPort(a.Depo) + "/";
            var d = new HttpListener();
            d.Prefixes.Add(adres);
            try
            {
                d.Start();
                dinleyici = d;
                YerelAdres = adres;
                YerelAcik = true;
                Gunluk.Yaz("yerel", "dinliyor: " + adres);
                // Runs unawaited; YerelDongu catches its own errors.
                Task.Run(() => YerelDongu(d));
            }
            catch (Exception e)
            {
                YerelHata = "yerel adres açılamadı (" + adres + "): " + e.Message;
                Gunluk.Yaz("yerel", YerelHata, true);
                try { d.Close(); } catch (Exception) { }
            }
            // The panel loop starts even when the listener failed, so panel work continues without
            // the local address.
            if (ezikPanel != null) Gunluk.Yaz("panel", "panel adresi ortam değişkeniyle ezildi: " + ezikPanel, true);
            dongu = Task.Run(() => PanelDongusu(iptal.Token));
        }

        public CekirdekDurumu Durum()
        {
            var jetonlar = new List<JetonDurumu>();
            foreach (var p in Programlar)
                jetonlar.Add(new JetonDurumu { Program = p, Var = JetonOku(p) != null });
            // Klasörler kilit dışında sayılır: disk işi panel döngüsünü ve yerel adresi bekletmesin.
            int bekleyenKomut = Say("kuyruk"), bozukKomut = Say("kuyruk", "bozuk"), bekleyenFis = Say("fis"),
                gonderilemeyenFis = Say("fis", "gonderilemedi"), belirsizFis = Say("fis", "belirsiz"), bekleyenFatura = Say("fatura");
            lock (kilit)
            {
                // Checking the day here makes a date change show zero counts even before another
                // invoice is sent.
                GunuDenetle();
                return new CekirdekDurumu
                {
                    FirmaId = firmaId, FirmaAd = firmaAd, Bulut = bulut, TeknoFatura = teknoFatura,
                    Sunucu = sunucu, YetkiKodu = yetkiKodu, ListeZamani = listeZamani,
                    EzikPanelAdresi = ezikPanel, SertifikaUyarisi = sertifikaUyarisi, Jetonlar = jetonlar,
                    YerelAdres = YerelAdres, YerelHata = YerelHata,
                    Cihazlar = new List<JObject>(cihazlar), KabloluCihaz = kabloluCihaz,
                    BekleyenKomut = bekleyenKomut, BozukKomut = bozukKomut,
                    BekleyenFis = bekleyenFis, GonderilemeyenFis = gonderilemeyenFis, BelirsizFis = belirsizFis,
                    Fatura = new FaturaOzeti
                    {
                        Bugun = bugunFatura, Reddedilen = bugunReddedilen, SonZaman = sonFaturaZamani,
                        SonDurum = sonFaturaDurumu, Bekleyen = bekleyenFatura
                    },
                    Guncelleme = guncelleme
                };
            }
        }

        /// <summary>Döngüyü durdurur (en çok <paramref name="bekleme"/> bekler) ve yerel adresi kapatır.</summary>
        public async Task Durdur(TimeSpan bekleme)
        {
            iptal.Cancel();
            // Waits at most bekleme for the loop; the listener is closed whether the loop finished
            // or not.
            await Task.WhenAny(dongu, Task.Delay(bekleme)).ConfigureAwait(false);
            YereliKapat();
            Gunluk.Yaz("program", "çekirdek durdu");
        }

        public void Dispose()
        {
            iptal.Cancel();
            YereliKapat();
            http.Dispose();
        }

        private void YereliKapat()
        {
            // The exchange means only one of Durdur and Dispose actually closes the listener.
            var d = Interlocked.Exchange(ref dinleyici, null);
            if (d == null) return;
            try { d.Close(); } catch (Exception) { }
            YerelAcik = false;
        }

        // ---- yerel adres: POS programları → çekirdek ----

        private async Task YerelDongu(HttpListener d)
        {
            // GetContextAsync throws once the listener is closed, which ends this loop.
            while (d.IsListening)
            {
                HttpListenerContext b;
                try { b = await d.GetContextAsync().ConfigureAwait(false); }
                catch (Exception) { return; }   // dinleyici kapandı
                // Requests are handled one at a time, so a slow request delays the next.
                try { YerelIstek(b); }
                catch (Exception e)
                {
                    Gunluk.Yaz("yerel", "istek işlenemedi: " + e.GetType().Name + ": " + e.Message, true);
                    // The response may already be closed, so a failure here is ignored.
                    try { Yanitla(b, 500, "iç hata"); } catch (Exception) { }
                }
            }
        }

        private void YerelIstek(HttpListenerContext b)
        {
            string yol = b.Request.Url.AbsolutePath.TrimEnd('/');
            string govde;
            // The body is read before the method check so it is consumed in every case.
            using (var r = new StreamReader(b.Request.InputStream, Encoding.UTF8))
                govde = r.ReadToEnd();
            // Any method other than POST gets 404, even on a known path.
            if (b.Request.HttpMethod != "POST") { Yanitla(b, 404, "bilinmeyen uç"); return; }

            if (yol == "/jeton")
            {
                var j = Nesne(govde);
                string program = j == null ? null : (string)j["program"];
                string jeton = j == null ? null : (string)j["jeton"];
                if (string.IsNullOrWhiteSpace(program) || string.IsNullOrWhiteSpace(jeton))
                {
                    Yanitla(b, 400, "program ve jeton gerekli");
                    return;
                }
                a.JetonDeposu.Yaz(program, jeton);
                // A new token clears an earlier rejection, so the next round tries it.
                lock (kilit) reddedilenJetonlar.Remove(program);
                Gunluk.Yaz("jeton", program + " jetonunu gönderdi");
                Yanitla(b, 200, null);
            }
            else if (yol == "/komut" || yol == "/fis" || yol == "/fatura")
            {
                bool? tekno;
                lock (kilit) tekno = teknoFatura;
                // Invoices are accepted only after a panel answer set teknoFatura to true; null
                // before the first answer also gets 409.
                if (yol == "/fatura" && tekno != true)
                {
                    Yanitla(b, 409, "TeknoFatura açık değil: fatura kasanın kendi yolundan kesilir");
                    return;
                }
                // The body is stored without validation: /komut goes to kuyruk, /fis to fis,
                // /fatura to fatura; 202 means stored, not delivered.
                Sirala(yol == "/komut" ? "kuyruk" : yol.Substring(1), govde);
                Yanitla(b, 202, null);
            }
            else if (yol == "/sepet")
            {
                var j = Nesne(govde);
                string metin = j == null ? null : (string)j["metin"];
                if (string.IsNullOrWhiteSpace(metin)) { Yanitla(b, 400, "metin gerekli"); return; }
                Sepet.Koy(metin);
                Yanitla(b, 200, null);
            }
            else Yanitla(b, 404, "bilinmeyen uç");
        }

        private static void Yanitla(HttpListenerContext b, int durum, string hata)
        {
            // Body is {"ok":true}, or {"ok":false,"hata":...} when an error text is given.
            var govde = new JObject { ["ok"] = hata == null };
            if (hata != null) govde["hata"] = hata;
            byte[] veri = Encoding.UTF8.GetBytes(govde.ToString(Formatting.None));
            b.Response.StatusCode = durum;
            b.Response.ContentType = "application/json; charset=utf-8";
            b.Response.ContentLength64 = veri.Length;
            b.Response.OutputStream.Write(veri, 0, veri.Length);
            b.Response.Close();
        }

        private static JObject Nesne(string metin)
        {
            // Valid JSON that is not an object, such as an array, also gives null.
            try { return JToken.Parse(metin) as JObject; }
            catch (JsonException) { return null; }
        }

        // ---- panel: çekirdek → panel ----

        private async Task PanelDongusu(CancellationToken t)
        {
            while (!t.IsCancellationRequested)
            {
                // Cancellation ends the loop; any other error is logged and the next round runs
                // after the delay.
                try { await PanelTuru(t).ConfigureAwait(false); }
                catch (OperationCanceledException) when (t.IsCancellationRequested) { return; }
                catch (Exception e) { Gunluk.Yaz("panel", "tur hatası: " + e.GetType().Name + ": " + e.Message, true); }
                try { await Task.Delay(TurAraligi, t).ConfigureAwait(false); }
                catch (OperationCanceledException) { return; }
            }
        }

        /// <summary>Bir tur: /api/ajan; bağlıysa kuyruklar.</summary>
        internal async Task PanelTuru(CancellationToken t)
        {
            // Recomputed every round, so the warning disappears once the certificate is added.
            bool sertifikaEksik = a.SistemBilgisi.EskiWindows && !a.SistemBilgisi.KokSertifikaVar();
            lock (kilit)
                sertifikaUyarisi = sertifikaEksik
                    ? "ISRG Root X1 kök sertifikası bu bilgisayarda yok: Windows 7'de panele bağlanılamaz. WelvaNix.exe /kur ile ekleyin (yönetici onayı gerekir)."
                    : null;

            string program = null, jeton = null;
            foreach (var p in Programlar)
            {
                // The first program with a token wins; later programs' tokens are not used while
                // it is accepted.
                jeton = JetonOku(p);
                if (jeton != null) { program = p; break; }
            }
            // Without any usable token no request is made, and the status becomes jeton-yok.
            if (program == null) { SunucuYaz("jeton-yok", null); return; }

            HttpResponseMessage yanit;
            using (var istek = PanelIstegi(HttpMethod.Get, "/api/ajan", program, jeton))
            {
                try { yanit = await http.SendAsync(istek, t).ConfigureAwait(false); }
                catch (HttpRequestException e)
                {
                    // TLS trust failures are reported as sertifika; other connection errors as
                    // ulasilamiyor.
                    SunucuYaz(SertifikaHatasi(e) ? "sertifika" : "ulasilamiyor", Neden(e));
                    return;
                }
                catch (TaskCanceledException) when (!t.IsCancellationRequested)
                {
                    // A cancellation while the loop token is still live is the HttpClient timeout.
                    SunucuYaz("ulasilamiyor", "zaman aşımı");
                    return;
                }
            }
            JObject cevap;
            using (yanit)
            {
                string govde = await yanit.Content.ReadAsStringAsync().ConfigureAwait(false);
                if (yanit.StatusCode == HttpStatusCode.Unauthorized)
                {
                    // After a 401 this program is skipped, so the next round falls through to the
                    // next program in Programlar.
                    lock (kilit) reddedilenJetonlar.Add(program);
                    SunucuYaz("jeton-yok", "panel " + program + " jetonunu reddetti");
                    return;
                }
                if (yanit.StatusCode == HttpStatusCode.Forbidden)
                {
                    var j = Nesne(govde);
                    // The "kod" from the 403 body is shown until a successful answer clears it.
                    lock (kilit) yetkiKodu = j == null ? null : (string)j["kod"];
                    SunucuYaz("yetki-yok", "panel yetki vermedi: " + yetkiKodu);
                    return;
                }
                // Any other status, or 200 with a non-object body, counts as unreachable.
                cevap = yanit.StatusCode == HttpStatusCode.OK ? Nesne(govde) : null;
                if (cevap == null)
                {
                    SunucuYaz("ulasilamiyor", "panel HTTP " + (int)yanit.StatusCode);
                    return;
                }
            }
            // Order: state first, then commands, receipts, invoices, and last the update, because
            // installing one ends the process.
            CevabiIsle(cevap);
            await KomutlariGonder(program, jeton, t).ConfigureAwait(false);
            await FisleriGonder(program, jeton, t).ConfigureAwait(false);
            await FaturalariGonder(program, jeton, t).ConfigureAwait(false);
            await Guncelle(cevap["guncelleme"] as JObject, program, jeton, t).ConfigureAwait(false);
        }

        // ---- kendini güncelleme ----

        /// <summary>
        /// Panel yeni bir sürüm sunarsa indirir, çalışanı <c>.eski</c>'ye çeker, yenisini yerine koyar, kaydı yazar ve
        /// yeni sürümü <c>/guncellendi &lt;pid&gt;</c> ile başlatıp kapanır. Geri alınan sürüm 24 saat atlanır.
        /// </summary>
        private async Task Guncelle(JObject teklif, string program, string jeton, CancellationToken t)
        {
            // With no offer, or one not newer than the running version, the update status is
            // cleared.
            string surum = teklif == null ? null : (string)teklif["surum"];
            string adres = teklif == null ? null : (string)teklif["adres"];
            if (string.IsNullOrEmpty(adres) || !Surum.Yeni(surum, Surum.Metin))
            {
                lock (kilit) guncelleme = null;
                return;
            }
            // The record has the form "surum|time". Suppose 1.3.0 was recorded at time T. An offer
            // of 1.3.0 at T+5h is skipped with retry shown at T+24h, while the same offer at
            // T+25h, or an offer of 1.3.1, is downloaded.
            string[] kayit = (a.Depo.Oku(GuncellemeSonrasi.Ayar) ?? "").Split('|');
            DateTime denendi;
            if (kayit.Length == 2 && kayit[0] == surum
                && DateTime.TryParse(kayit[1], CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out denendi)
                && a.Zaman.Simdi - denendi < TimeSpan.FromHours(24))
            {
                lock (kilit)
                    guncelleme = surum + " atlandı: geri alınmıştı, "
                        + denendi.AddHours(24).ToString("dd.MM HH:mm", CultureInfo.InvariantCulture) + " sonrası yeniden denenir";
                return;
            }

            lock (kilit) guncelleme = surum + " indiriliyor";
            Gunluk.Yaz("guncelleme", "WelvaNix " + surum + " indiriliyor: " + adres);
            byte[] veri;
            // adres may be a full URL; the token headers are sent either way.
            using (var istek = PanelIstegi(HttpMethod.Get, adres, program, jeton))
            {
                try
                {
                    using (var yanit = await http.SendAsync(istek, t).ConfigureAwait(false))
                    {
                        // A non-success status becomes HttpRequestException so the same catch
                        // reports it.
                        if (!yanit.IsSuccessStatusCode) throw new HttpRequestException("HTTP " + (int)yanit.StatusCode);
                        veri = await yanit.Content.ReadAsByteArrayAsync().ConfigureAwait(false);
                    }
                }
                catch (Exception e) when (e is HttpRequestException || (e is TaskCanceledException && !t.IsCancellationRequested))
                {
                    lock (kilit) guncelleme = surum + " indirilemedi (" + Neden(e) + ")";
                    Gunluk.Yaz("guncelleme", "WelvaNix " + surum + " indirilemedi: " + Neden(e), true);
                    return;
                }
            }

            var o = a.ProgramOrtami;
            string yol = o.CalisanYol;
            // The whole download is held in memory, then written beside the executable as .yeni.
            File.WriteAllBytes(yol + ".yeni", veri);
            // An older backup is removed first so the rename to .eski cannot collide.
            if (File.Exists(yol + ".eski")) File.Delete(yol + ".eski");
            // Çalışan dosya silinemez ama adı değişebilir.
            File.Move(yol, yol + ".eski");
            File.Move(yol + ".yeni", yol);
            // Recorded before restarting; Basarili in the new version deletes it, so a record that
            // remains marks that version for the 24-hour skip.
            a.Depo.Yaz(GuncellemeSonrasi.Ayar, surum + "|" + a.Zaman.Simdi.ToString("o", CultureInfo.InvariantCulture));
            lock (kilit) guncelleme = surum + " kuruldu, yeni sürüm başlatılıyor";
            Gunluk.Yaz("guncelleme", "WelvaNix " + surum + " indirildi; eski sürüm " + Path.GetFileName(yol) + ".eski, yeni sürüm başlatılıyor");
            // The new process receives /guncellendi and this process id, then this process exits.
            o.Baslat(yol, "/guncellendi " + o.SurecNo);
            o.Kapan();
        }

        // ---- kuyruklar: kuyruk\, fis\, fatura\ — en eski önce ----

        private string Klasor(params string[] parca)
        {
            // Parts are joined under Depo.Kok, e.g. Klasor("fis", "belirsiz") gives
            // Kok\fis\belirsiz.
            var yollar = new List<string> { a.Depo.Kok };
            yollar.AddRange(parca);
            return Path.Combine(yollar.ToArray());
        }

        private int Say(params string[] parca)
        {
            string k = Klasor(parca);
            // Only .json files directly in the folder count, so kuyruk does not include
            // kuyruk\bozuk.
            return Directory.Exists(k) ? Directory.GetFiles(k, "*.json").Length : 0;
        }

        /// <summary>Adı zamana göre sıralanan bir dosya; önce geçici adla yazılır, yarım dosya okunmaz.</summary>
        private void Sirala(string klasor, string govde)
        {
            string k = Klasor(klasor);
            Directory.CreateDirectory(k);
            // Nineteen-digit zero-padded UTC ticks make the ordinal name order match arrival time;
            // the GUID separates files written in the same tick.
            string ad = Path.Combine(k, DateTime.UtcNow.Ticks.ToString("D19", CultureInfo.InvariantCulture) + "-" + Guid.NewGuid().ToString("N"));
            // The .yaziliyor name does not match *.json, so a half-written file is never read.
            File.WriteAllText(ad + ".yaziliyor", govde, Encoding.UTF8);
            File.Move(ad + ".yaziliyor", ad + ".json");
        }

        private string[] Sirada(string klasor)
        {
            string k = Klasor(klasor);
            if (!Directory.Exists(k)) return new string[0];
            var dosyalar = Directory.GetFiles(k, "*.json");
            // Ordinal sort of the tick prefix gives oldest first.
            Array.Sort(dosyalar, StringComparer.Ordinal);
            return dosyalar;
        }

        private static void Tasi(string dosya, string altKlasor)
        {
            string k = Path.Combine(Path.GetDirectoryName(dosya), altKlasor);
            Directory.CreateDirectory(k);
            // Moves into a subfolder under the same name; Sirada does not search subfolders, so
            // moved files leave the queue.
            File.Move(dosya, Path.Combine(k, Path.GetFileName(dosya)));
        }

        private async Task<HttpResponseMessage> PanelePost(string yol, string govde, string program, string jeton, CancellationToken t)
        {
            // The request is disposed after sending; the caller owns and disposes the response.
            var istek = PanelIstegi(HttpMethod.Post, yol, program, jeton);
            istek.Content = new StringContent(govde, Encoding.UTF8, "application/json");
            using (istek)
                return await http.SendAsync(istek, t).ConfigureAwait(false);
        }

        private async Task KomutlariGonder(string program, string jeton, CancellationToken t)
        {
            foreach (var dosya in Sirada("kuyruk"))
            {
                string govde = File.ReadAllText(dosya, Encoding.UTF8);
                // Invalid JSON is moved to bozuk so it is not retried every round.
                if (!JsonMu(govde))
                {
                    Tasi(dosya, "bozuk");
                    Gunluk.Yaz("komut", Path.GetFileName(dosya) + " JSON değil: kuyruk\\bozuk klasörüne taşındı", true);
                    continue;
                }
                try
                {
                    using (var yanit = await PanelePost("/api/komut", govde, program, jeton, t).ConfigureAwait(false))
                    {
                        // A failed send leaves the file for the next round and moves on, so later
                        // commands can reach the panel before it.
                        if (!yanit.IsSuccessStatusCode) continue;   // bir sonraki turda yine denenir
                    }
                }
                catch (HttpRequestException) { continue; }
                catch (TaskCanceledException) when (!t.IsCancellationRequested) { continue; }
                // Reached only after a successful status.
                File.Delete(dosya);
                Gunluk.Yaz("komut", "panele gönderildi");
            }
        }

        private async Task FisleriGonder(string program, string jeton, CancellationToken t)
        {
            foreach (var dosya in Sirada("fis"))
            {
                string govde = File.ReadAllText(dosya, Encoding.UTF8);
                int durum;
                try
                {
                    using (var yanit = await PanelePost("/api/fis", govde, program, jeton, t).ConfigureAwait(false))
                        durum = (int)yanit.StatusCode;
                }
                catch (Exception e) when (e is HttpRequestException || (e is TaskCanceledException && !t.IsCancellationRequested))
                {
                    // Gövde gittiyse fiş panelde kesilmiş olabilir: yeniden gönderilmez, kasa karar verir.
                    if (!GittiMi(e)) continue;
                    // Once the body may have reached the panel, the receipt moves to belirsiz
                    // instead of being resent; a refused connection leaves it queued.
                    Tasi(dosya, "belirsiz");
                    Gunluk.Yaz("fis", "panelin cevabı alınamadı; fiş belirsiz (kasada karar): " + Neden(e), true);
                    continue;
                }
                // 2xx deletes, 4xx moves to gonderilemedi, and any other status leaves the file
                // for the next round.
                if (durum >= 200 && durum < 300)
                {
                    File.Delete(dosya);
                    Gunluk.Yaz("fis", "panele gönderildi");
                }
                else if (durum >= 400 && durum < 500)
                {
                    Tasi(dosya, "gonderilemedi");
                    Gunluk.Yaz("fis", "panel fişi reddetti (HTTP " + durum + "); fis\\gonderilemedi klasöründe", true);
                }
            }
        }

        private async Task FaturalariGonder(string program, string jeton, CancellationToken t)
        {
            foreach (var dosya in Sirada("fatura"))
            {
                JObject sonuc;
                try
                {
                    using (var yanit = await PanelePost("/api/fatura", File.ReadAllText(dosya, Encoding.UTF8), program, jeton, t).ConfigureAwait(false))
                    {
                        // Non-200 answers, network errors and unparsable bodies leave the invoice
                        // queued.
                        if (yanit.StatusCode != HttpStatusCode.OK) continue;
                        sonuc = Nesne(await yanit.Content.ReadAsStringAsync().ConfigureAwait(false));
                    }
                }
                catch (HttpRequestException) { continue; }
                catch (TaskCanceledException) when (!t.IsCancellationRequested) { continue; }
                if (sonuc == null) continue;

                // ok true deletes and counts the invoice; otherwise it is deleted as rejected
                // unless yenidenDenenebilir is true, which keeps it queued.
                if ((bool?)sonuc["ok"] == true)
                {
                    File.Delete(dosya);
                    string no = (string)sonuc["faturaNo"];
                    string kesildi = "kesildi" + (string.IsNullOrEmpty(no) ? "" : ": " + no);
                    lock (kilit)
                    {
                        GunuDenetle();
                        bugunFatura++;
                        sonFaturaZamani = a.Zaman.Simdi;
                        sonFaturaDurumu = kesildi;
                    }
                    Gunluk.Yaz("fatura", "fatura " + kesildi);
                }
                else if ((bool?)sonuc["yenidenDenenebilir"] != true)
                {
                    File.Delete(dosya);
                    lock (kilit)
                    {
                        GunuDenetle();
                        bugunReddedilen++;
                    }
                    Gunluk.Yaz("fatura", "fatura reddedildi: " + (string)sonuc["hata"], true);
                }
            }
        }

        /// <summary>Günün sayıları <see cref="IZaman"/>'ın tarihi değişince sıfırlanır (kilit içinde çağrılır).</summary>
        private void GunuDenetle()
        {
            // Compares the clock's calendar date, so the counters reset at the clock's midnight.
            var bugun = a.Zaman.Simdi.Date;
            if (bugun == faturaGunu) return;
            faturaGunu = bugun;
            bugunFatura = 0;
            bugunReddedilen = 0;
        }

        private static bool JsonMu(string metin)
        {
            try { JToken.Parse(metin); return true; }
            catch (JsonException) { return false; }
        }

        /// <summary>Bağlantı kurulamadıysa gövde gitmemiştir; başka her hatada gitmiş olabilir.</summary>
        private static bool GittiMi(Exception e)
        {
            // Walks the inner exceptions; only connect failure, name resolution failure or a
            // refused socket count as not sent.
            for (; e != null; e = e.InnerException)
            {
                var w = e as WebException;
                if (w != null && (w.Status == WebExceptionStatus.ConnectFailure || w.Status == WebExceptionStatus.NameResolutionFailure))
                    return false;
                var s = e as System.Net.Sockets.SocketException;
                if (s != null && s.SocketErrorCode == System.Net.Sockets.SocketError.ConnectionRefused) return false;
            }
            return true;
        }

        private void CevabiIsle(JObject cevap)
        {
            var liste = new List<JObject>();
            int kablolu = 0;
            var gelen = cevap["cihazlar"] as JArray;
            if (gelen != null)
            {
                foreach (var c in gelen)
                {
                    var cihaz = c as JObject;
                    if (cihaz == null) continue;
                    // Cloned so removing "sir" and adding kabloluDurum leave the panel answer,
                    // still used for guncelleme, untouched.
                    cihaz = (JObject)cihaz.DeepClone();
                    // Every device whose "yol" is not "TSM", including one with no "yol", is
                    // treated as wired.
                    if ((string)cihaz["yol"] != "TSM")
                    {
                        // Kablolu cihazın sırrı ekrana, listeye girmez: depoya gider.
                        kablolu++;
                        string id = (string)cihaz["cihazId"];
                        string sir = (string)cihaz["sir"];
                        cihaz.Remove("sir");
                        // An empty secret keeps the stored one; the status says "eşli" whenever a
                        // secret exists on disk.
                        if (!string.IsNullOrEmpty(sir)) a.CihazSirDeposu.Yaz(id, sir);
                        cihaz["kabloluDurum"] = a.CihazSirDeposu.Oku(id) != null ? "eşli" : "sır yok";
                    }
                    liste.Add(cihaz);
                }
            }
            lock (kilit)
            {
                firmaId = (string)cevap["firmaId"];
                firmaAd = (string)cevap["firmaAd"];
                bulut = (string)cevap["bulut"];
                // A missing teknoFatura key sets null, which makes /fatura refuse invoices.
                teknoFatura = (bool?)cevap["teknoFatura"];
                cihazlar = liste;
                kabloluCihaz = kablolu;
                listeZamani = a.Zaman.Simdi;
                yetkiKodu = null;
            }
            SunucuYaz("bagli", null);

            bool bitti;
            // Notices go to the tray queues only when their text changes; after a restart the same
            // text is queued once again.
            string metin = Uyari(cevap["lisans"], ref sonLisans, out bitti);
            if (metin != null) Lisans.Koy(new LisansUyarisi { Bitti = bitti, Metin = metin });
            metin = Uyari(cevap["kontor"], ref sonKontor, out bitti);
            if (metin != null) Kontor.Koy(new KontorUyarisi { Bitti = bitti, Metin = metin });
        }

        /// <summary>{bitti, metin}: metni son kuyruğa konandan farklıysa döner, değilse null.</summary>
        private static string Uyari(JToken uyari, ref string son, out bool bitti)
        {
            var j = uyari as JObject;
            // bitti is true only when the "bitti" value is true; a missing value counts as false.
            bitti = j != null && (bool?)j["bitti"] == true;
            string metin = j == null ? null : (string)j["metin"];
            if (string.IsNullOrEmpty(metin) || metin == son) return null;
            son = metin;
            return metin;
        }

        private void SunucuYaz(string durum, string neden)
        {
            string onceki;
            lock (kilit)
            {
                onceki = sunucu;
                sunucu = durum;
            }
            // Logged only on a change, so repeated identical failures appear once; every state
            // other than bagli is logged as an error.
            if (onceki != durum)
                Gunluk.Yaz("panel", "sunucu: " + durum + (neden == null ? "" : " (" + neden + ")"), durum != "bagli");
        }

        private HttpRequestMessage PanelIstegi(HttpMethod yontem, string yol, string program, string jeton)
        {
            // Güncelleme dosyasının adresi tam da gelebilir.
            var istek = new HttpRequestMessage(yontem, yol.StartsWith("http", StringComparison.OrdinalIgnoreCase) ? yol : panel + yol);
            istek.Headers.Add("X-Makine", a.MakineKaynagi.Kimlik);
            istek.Headers.Add("X-Program", program);
            istek.Headers.Add("X-Jeton", jeton);
            return istek;
        }

        /// <summary>Saklı ve panelce reddedilmemiş jeton; yoksa null.</summary>
        private string JetonOku(string program)
        {
            // The rejection check takes the lock; the disk read happens outside it.
            lock (kilit)
                if (reddedilenJetonlar.Contains(program)) return null;
            return a.JetonDeposu.Oku(program);
        }

        private static bool SertifikaHatasi(Exception e)
        {
            for (; e != null; e = e.InnerException)
            {
                var w = e as WebException;
                // A TrustFailure or AuthenticationException anywhere in the chain marks a
                // certificate problem.
                if (w != null && w.Status == WebExceptionStatus.TrustFailure) return true;
                if (e is AuthenticationException) return true;
            }
            return false;
        }

        private static string Neden(Exception e)
        {
            while (e.InnerException != null) e = e.InnerException;
            // The innermost exception's message is used as the reason text.
            return e.Message;
        }
    }
}
