/*
 * Sends invoices to an e-document provider over HTTP, with the API key in an x-api-key header on
 * every request. GonderAsync first asks the provider whether the buyer's identity number belongs
 * to a registered e-invoice taxpayer. If that cannot be decided, nothing is sent. A taxpayer gets
 * the e-invoice endpoint with the archive sections removed, and any other buyer gets the e-archive
 * endpoint. Transport errors, timeouts and rejections come back as failed FaturaSonucu values
 * rather than exceptions.
 */
using System.Net;
using System.Text;
using System.Text.Json.Nodes;

namespace NortaFen;

/// <summary>
/// İşim360 e-belge sağlayıcısının HTTP istemcisi.
/// Uçlar `x-api-key` başlığı taşır.
/// </summary>
public sealed class Isim360Istemci
{
    /// <summary>
    /// These are set once in the constructor and shared by both requests.
    /// </summary>
    private readonly HttpClient _http;
    private readonly string _taban;
    private readonly string _anahtar;

    public const string AdresDegiskeni = "NORTAFEN_ADRES";
    public const string AnahtarDegiskeni = "NORTAFEN_ANAHTARI";

    /// <summary>Nihai tüketici için kullanılan genel TCKN.</summary>
    internal const string NihaiTuketici = "11111111111";

    /// <summary>
    /// Sunucu ortam değişkenlerinden kurar.
    /// Adres/anahtar yoksa InvalidOperationException fırlatır.
    /// </summary>
    public static Isim360Istemci OrtamdanKur(HttpClient http)
    {
        var taban = Environment.GetEnvironmentVariable(AdresDegiskeni);
        var anahtar = Environment.GetEnvironmentVariable(AnahtarDegiskeni);
        // Blank or whitespace-only values are rejected the same way as unset ones.
        if (string.IsNullOrWhiteSpace(taban))
            throw new InvalidOperationException($"{AdresDegiskeni} tanimli degil.");
        if (string.IsNullOrWhiteSpace(anahtar))
            throw new InvalidOperationException($"{AnahtarDegiskeni} tanimli degil.");
        return new Isim360Istemci(http, taban, anahtar);
    }

    public Isim360Istemci(HttpClient http, string taban, string anahtar)
    {
        _http = http;
        // Trailing slashes are dropped because every endpoint path starts with '/'; for example
        // "base//" becomes "base", which gives "base/v2/earchive/create".
        _taban = taban.TrimEnd('/');
        _anahtar = anahtar;
    }

    internal enum MukellefDurumu { Mukellef, Degil, Bilinmiyor }

    /// <summary>
    /// 404 mükellef değil, 2xx mükellef; diğer durumlarda Bilinmiyor döner.
    /// </summary>
    internal static MukellefDurumu MukellefDurumuCoz(HttpStatusCode durum)
    {
        if (durum == HttpStatusCode.NotFound) return MukellefDurumu.Degil;
        int kod = (int)durum;
        // Any other status, such as 401 or 500, is Bilinmiyor, which GonderAsync turns into a
        // retryable failure.
        if (kod is >= 200 and < 300) return MukellefDurumu.Mukellef;
        return MukellefDurumu.Bilinmiyor;
    }

    /// <summary>
    /// Bilinmiyor maps to "earsiv" here just like Degil, so callers must filter it out first.
    /// </summary>
    internal static string BelgeTuruSec(MukellefDurumu d) =>
        d == MukellefDurumu.Mukellef ? "efatura" : "earsiv";

    internal static bool YenidenDenenebilirMi(HttpStatusCode durum)
    {
        int kod = (int)durum;
        // 408, 429 and every 5xx are retryable; other 4xx statuses are not.
        return kod == 429 || kod >= 500 || kod == 408;
    }

    internal async Task<MukellefDurumu> MukellefMiAsync(string kimlikNo, CancellationToken iptal)
    {
        // Nihai tüketici mükellef değildir, sorgulanmaz.
        if (kimlikNo == NihaiTuketici) return MukellefDurumu.Degil;
        using var mesaj = new HttpRequestMessage(HttpMethod.Get,
            $"{_taban}/v1/gibuser/getuser?identifier={Uri.EscapeDataString(kimlikNo)}");
        mesaj.Headers.Add("x-api-key", _anahtar);
        try
        {
            using var yanit = await _http.SendAsync(mesaj, iptal).ConfigureAwait(false);
            return MukellefDurumuCoz(yanit.StatusCode);
        }
        catch (HttpRequestException)
        {
            // Network failures and timeouts give Bilinmiyor instead of an exception.
            return MukellefDurumu.Bilinmiyor;
        }
        catch (TaskCanceledException)
        {
            return MukellefDurumu.Bilinmiyor;
        }
    }

    public async Task<FaturaSonucu> GonderAsync(FaturaIstegi istek, CancellationToken iptal = default)
    {
        var durum = await MukellefMiAsync(istek.Alici.KimlikNo, iptal).ConfigureAwait(false);
        // The send stops here rather than guessing a document type, and it is marked retryable.
        if (durum == MukellefDurumu.Bilinmiyor)
            return new FaturaSonucu
            {
                Ok = false,
                Hata = "Alicinin e-Fatura mukellefligi sorgulanamadi; belge gonderilmedi.",
                YenidenDenenebilir = true
            };

        // The payload always starts in the e-archive shape and is reshaped below for e-invoice.
        var yuk = Yuk.EArsiv(istek);
        bool efatura = BelgeTuruSec(durum) == "efatura";
        string uc = efatura ? "/v2/outboxinvoice" : "/v2/earchive/create";
        if (efatura)
        {
            // e-Fatura: temel fatura profili (0); e-arşiv ayarları gitmez.
            yuk["generalInfoModel"]!["invoiceProfileType"] = 0;
            yuk.Remove("archiveInfoModel");
            yuk.Remove("eArsivInfo");
        }
        // The payload is serialized only after the edits, so removed sections are never sent.
        using var mesaj = new HttpRequestMessage(HttpMethod.Post, _taban + uc)
        {
            Content = new StringContent(yuk.ToJsonString(), Encoding.UTF8, "application/json")
        };
        mesaj.Headers.Add("x-api-key", _anahtar);
        HttpResponseMessage yanit;
        try
        {
            yanit = await _http.SendAsync(mesaj, iptal).ConfigureAwait(false);
        }
        catch (HttpRequestException e)
        {
            return new FaturaSonucu { Ok = false, Hata = $"Saglayiciya ulasilamadi: {e.Message}", YenidenDenenebilir = true };
        }
        catch (TaskCanceledException)
        {
            return new FaturaSonucu { Ok = false, Hata = "Saglayici zaman asimi.", YenidenDenenebilir = true };
        }
        using (yanit)
        {
            // The body is read before the status check because the error text and the invoice
            // number both come from it.
            string govde = await yanit.Content.ReadAsStringAsync(iptal).ConfigureAwait(false);
            if (!yanit.IsSuccessStatusCode)
            {
                // The error text is cut to 300 characters; for example, 503 gives
                // YenidenDenenebilir true and 400 gives false.
                return new FaturaSonucu
                {
                    Ok = false,
                    Hata = $"Saglayici reddetti (HTTP {(int)yanit.StatusCode}): {Kisalt(govde)}",
                    YenidenDenenebilir = YenidenDenenebilirMi(yanit.StatusCode)
                };
            }
            // A success response with no recognisable number is still Ok, with FaturaNo null.
            return new FaturaSonucu { Ok = true, FaturaNo = FaturaNoCikar(govde) };
        }
    }

    /// <summary>
    /// Yanıtın üst düzeyinde ya da "data" altında ara: invoiceNumber, documentNumber, faturaNo, number.
    /// Numara metin ya da sayı olabilir. Hiçbiri yoksa ya da gövde JSON nesnesi değilse null.
    /// </summary>
    internal static string? FaturaNoCikar(string govde)
    {
        if (string.IsNullOrWhiteSpace(govde)) return null;
        try
        {
            var kok = JsonNode.Parse(govde) as JsonObject;
            if (kok == null) return null;
            // Keys are tried in this order, and for each key the top level wins over "data". For
            // example, {"data":{"invoiceNumber":"A1"},"number":5} returns "A1" because
            // invoiceNumber is checked before number.
            foreach (var alan in new[] { "invoiceNumber", "documentNumber", "faturaNo", "number" })
            {
                var deger = kok[alan] ?? (kok["data"] as JsonObject)?[alan];
                // Strings give their text and numbers give their digits. Objects, arrays and blank
                // strings are skipped, and the next key is tried.
                string? numara = (deger as JsonValue)?.ToString();
                if (!string.IsNullOrWhiteSpace(numara)) return numara;
            }
        }
        catch (System.Text.Json.JsonException)
        {
            // gövde JSON değil — null dön
        }
        return null;
    }

    /// <summary>
    /// Longer strings keep their first 300 characters and get an ellipsis.
    /// </summary>
    private static string Kisalt(string s) => s.Length <= 300 ? s : s[..300] + "…";
}
