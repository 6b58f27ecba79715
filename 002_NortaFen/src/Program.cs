namespace NortaFen;

using System.Net;
using System.Text;
using System.Text.Json;

/// <summary>
/// Ajandanın e-belge süreci. Yerelde dinler.
/// </summary>
public static class Program
{
    /// <summary>
    /// Used when no argument of the form --kapi=N gives a valid port.
    /// </summary>
    public const int VarsayilanKapi = 1455;

    public static async Task<int> Main(string[] args)
    {
        int kapi = KapiOku(args);
        // This single HttpClient with a 30-second timeout is given to the client factory and
        // shared by every request.
        HttpClient http = new() { Timeout = TimeSpan.FromSeconds(30) };
        Isim360Istemci istemci;
        try
        {
            // An InvalidOperationException here ends the process with exit code 2 before the
            // listener opens.
            istemci = Isim360Istemci.OrtamdanKur(http);
        }
        catch (InvalidOperationException hata)
        {
            Console.Error.WriteLine("[e-belge] BASLATILAMADI: " + hata.Message);
            return 2;
        }

        using HttpListener dinleyici = new();
        // The prefix binds only the loopback address, so the port is not reachable through other
        // interfaces.
        dinleyici.Prefixes.Add($"http://127.0.0.1:{kapi}/");
        dinleyici.Start();
        Console.WriteLine($"[e-belge] dinliyor: 127.0.0.1:{kapi}");

        while (dinleyici.IsListening)
        {
            HttpListenerContext baglam;
            try
            {
                // GetContextAsync throws HttpListenerException once the listener stops or fails;
                // the loop then ends and Main returns 0.
                baglam = await dinleyici.GetContextAsync().ConfigureAwait(false);
            }
            catch (HttpListenerException)
            {
                break;
            }
            // Each request runs on the thread pool and is not awaited, so requests overlap and the
            // one istemci instance is used from several threads at once.
            _ = Task.Run(() => IstegiIsleAsync(baglam, istemci));
        }

        return 0;
    }

    /// <summary>
    /// Returns the first argument whose value parses to 1..65535 and skips the rest; for example,
    /// ["--kapi=0", "--kapi=8080"] gives 8080 because 0 fails the range test.
    /// </summary>
    internal static int KapiOku(string[] args)
    {
        foreach (string a in args)
        {
            // AsSpan(7) skips exactly the seven characters of "--kapi=".
            if (a.StartsWith("--kapi=", StringComparison.Ordinal)
             && int.TryParse(a.AsSpan(7), out int k) && k is > 0 and < 65536)
            {
                return k;
            }
        }
        return VarsayilanKapi;
    }

    private static async Task IstegiIsleAsync(HttpListenerContext baglam, Isim360Istemci istemci)
    {
        try
        {
            // The health check answers for any HTTP method.
            if (baglam.Request.Url?.AbsolutePath == "/saglik")
            {
                await YazAsync(baglam, 200, "{\"ok\":true}").ConfigureAwait(false);
                return;
            }
            if (baglam.Request.HttpMethod != "POST" || baglam.Request.Url?.AbsolutePath != "/gonder")
            {
                await YazAsync(baglam, 404, "{\"ok\":false,\"hata\":\"Bilinmeyen uc.\"}").ConfigureAwait(false);
                return;
            }

            string govde;
            using (StreamReader okuyucu = new(baglam.Request.InputStream, Encoding.UTF8))
            {
                govde = await okuyucu.ReadToEndAsync().ConfigureAwait(false);
            }

            FaturaIstegi? istek;
            try
            {
                // Malformed JSON gets a 400 with YenidenDenenebilir false, since sending the same
                // body again would fail the same way.
                istek = JsonSerializer.Deserialize<FaturaIstegi>(govde, Secenekler);
            }
            catch (JsonException hata)
            {
                await YazAsync(baglam, 400, Sonuc(new FaturaSonucu
                {
                    Ok = false, Hata = "Gecersiz istek: " + hata.Message, YenidenDenenebilir = false
                })).ConfigureAwait(false);
                return;
            }
            // A body that is the JSON literal null deserializes to null without throwing, so it
            // needs its own check.
            if (istek is null)
            {
                await YazAsync(baglam, 400, Sonuc(new FaturaSonucu
                {
                    Ok = false, Hata = "Bos istek.", YenidenDenenebilir = false
                })).ConfigureAwait(false);
                return;
            }

            // The client's result is always written with status 200; success or failure is carried
            // in the Ok field of the body.
            FaturaSonucu sonuc = await istemci.GonderAsync(istek).ConfigureAwait(false);
            await YazAsync(baglam, 200, Sonuc(sonuc)).ConfigureAwait(false);
        }
        catch (Exception hata)
        {
            // sır kirletmez: ileti yalnız tür
            Console.Error.WriteLine("[e-belge] beklenmeyen hata: " + hata.GetType().Name);
            // After an unexpected error the caller still gets a 200 with Ok false and
            // YenidenDenenebilir true; an HttpListenerException from this second write is ignored.
            try
            {
                await YazAsync(baglam, 200, Sonuc(new FaturaSonucu
                {
                    Ok = false, Hata = "Ajanda beklenmeyen hata.", YenidenDenenebilir = true
                })).ConfigureAwait(false);
            }
            catch (HttpListenerException) { }
        }
    }

    /// <summary>
    /// The same options serve both directions: result names are written in camelCase, and request
    /// names are matched without regard to case.
    /// </summary>
    private static readonly JsonSerializerOptions Secenekler = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true,
    };

    private static string Sonuc(FaturaSonucu s)
        => JsonSerializer.Serialize(s, Secenekler);

    /// <summary>
    /// Sets the status, the content type and the exact byte length, writes the body, and then
    /// closes the response, so each context can be answered only once.
    /// </summary>
    private static async Task YazAsync(HttpListenerContext baglam, int durum, string govde)
    {
        byte[] veri = Encoding.UTF8.GetBytes(govde);
        baglam.Response.StatusCode = durum;
        baglam.Response.ContentType = "application/json; charset=utf-8";
        baglam.Response.ContentLength64 = veri.Length;
        await baglam.Response.OutputStream.WriteAsync(veri).ConfigureAwait(false);
        baglam.Response.Close();
    }
}

/// <summary>
/// e-Arşiv yükünü kuran katman. Para kuruştur; tutar lira olarak gider.
/// </summary>
public static class Yuk
{
    public const string NihaiTuketici = "11111111111";
    private const string BirimKodu = "C62";

    /// <summary>
    /// Amounts stay as kuruş longs throughout and are turned into lira by Para.Lira only when
    /// placed into the JSON.
    /// </summary>
    private static System.Text.Json.Nodes.JsonNode Tutar(long kurus)
        => System.Text.Json.Nodes.JsonValue.Create(Para.Lira(kurus));

    /// <summary>Epoch anını yerel zamana (İstanbul Saati, IANA) çevir.</summary>
    internal static DateTimeOffset YerelZaman(long epochMs)
    {
        DateTimeOffset an = DateTimeOffset.FromUnixTimeMilliseconds(epochMs);
        try
        {
            // Uses the IANA zone when the host has it, and otherwise falls back to a fixed +03:00
            // offset; with the fallback, epoch 0 becomes 1970-01-01T03:00:00+03:00.
            return TimeZoneInfo.ConvertTime(
                an, TimeZoneInfo.FindSystemTimeZoneById("Europe/Istanbul"));
        }
        catch (TimeZoneNotFoundException)
        {
            return an.ToOffset(TimeSpan.FromHours(3));
        }
    }

    /// <summary>e-Arşiv taslak/gönderim yükü.</summary>
    public static System.Text.Json.Nodes.JsonObject EArsiv(FaturaIstegi istek)
    {
        DateTimeOffset zaman = YerelZaman(istek.ZamanMs);
        // The format has no offset, so the string holds only the local wall-clock time, with seven
        // fractional digits.
        string tarihSaat = zaman.ToString("yyyy-MM-ddTHH:mm:ss.fffffff");

        // A line's gross amount is the unit price in kuruş times the quantity; for example, 1250 ×
        // 3 = 3750 kuruş.
        long[] satirTutarlari = new long[istek.Kalemler.Count];
        for (int i = 0; i < istek.Kalemler.Count; i++)
        {
            satirTutarlari[i] = istek.Kalemler[i].BirimFiyatKurus * istek.Kalemler[i].Adet;
        }
        // "toplamdan düşülür, sonra KDV" — indirim satıra dağıtılıp matrahından düşülür.
        long[] satirIndirimleri = Para.IndirimDagit(satirTutarlari, istek.IndirimKurus);

        System.Text.Json.Nodes.JsonArray satirlar = new();
        for (int i = 0; i < istek.Kalemler.Count; i++)
        {
            Kalem k = istek.Kalemler[i];
            long indirim = satirIndirimleri[i];
            // VAT is computed on the line's gross amount minus that line's share of the discount;
            // for example, 3750 minus a 250 share gives a base of 3500.
            long matrah = satirTutarlari[i] - indirim;
            long vergi = Para.KdvKurus(matrah, k.KdvOrani);
            // unitPrice is sent before the discount; the line's discount and VAT go as separate
            // lira amounts.
            satirlar.Add(new System.Text.Json.Nodes.JsonObject
            {
                // inventoryCard alanı ürün adı (metin)
                ["inventoryCard"] = k.Ad,
                ["amount"] = k.Adet,
                ["unitCode"] = BirimKodu,
                ["unitPrice"] = Tutar(k.BirimFiyatKurus),
                ["vatRate"] = k.KdvOrani,
                ["discountAmount"] = Tutar(indirim),
                ["vatAmount"] = Tutar(vergi),
                ["disableVatExemption"] = false,
                ["vatExemptionReasonCode"] = "",
            });
        }

        // A null surname and an empty one both end up as "".
        bool soyadVarMi = istek.Alici.Soyad is { Length: > 0 };
        // ettn and slipNumber pass through from the request, while invoiceNumber stays empty;
        // sendEMail is true only for a non-empty address, but receiverEmail is passed through as
        // it stands.
        return new System.Text.Json.Nodes.JsonObject
        {
            ["recordType"] = 0,
            ["status"] = 20,
            ["isNew"] = true,
            ["useManualInvoiceId"] = false,
            ["generalInfoModel"] = new System.Text.Json.Nodes.JsonObject
            {
                ["ettn"] = istek.Ettn,
                ["invoiceProfileType"] = 4,
                ["issueDate"] = tarihSaat,
                ["issueTime"] = tarihSaat,
                ["type"] = 1, // SATIS
                ["currencyCode"] = "TRY",
                ["exchangeRate"] = 0d,
                ["invoiceNumber"] = "",
                ["slipNumber"] = istek.FisNo,
            },
            ["addressBook"] = new System.Text.Json.Nodes.JsonObject
            {
                ["identificationNumber"] = istek.Alici.KimlikNo,
                ["name"] = istek.Alici.Unvan,
                ["receiverPersonSurName"] = soyadVarMi ? istek.Alici.Soyad! : "",
                ["receiverEmail"] = istek.Alici.Eposta,
                ["receiverPhoneNumber"] = istek.Alici.Telefon ?? "",
                ["receiverTaxOffice"] = istek.Alici.VergiDairesi ?? "",
                ["receiverCity"] = istek.Alici.Il ?? "",
                ["receiverDistrict"] = istek.Alici.Ilce ?? "",
                ["receiverStreet"] = istek.Alici.Adres ?? "",
                ["receiverCountry"] = "Türkiye",
            },
            ["invoiceLines"] = satirlar,
            ["archiveInfoModel"] = new System.Text.Json.Nodes.JsonObject
            {
                ["isInternetSale"] = istek.InternetSatisi,
            },
            ["ublSettingsModel"] = new System.Text.Json.Nodes.JsonObject
            {
                ["useCalculatedVatAmount"] = true,
                ["hideDespatchMessage"] = false,
            },
            ["eArsivInfo"] = new System.Text.Json.Nodes.JsonObject
            {
                ["sendEMail"] = istek.Alici.Eposta is { Length: > 0 },
                ["eMailAddress"] = istek.Alici.Eposta ?? "",
            },
        };
    }
}
