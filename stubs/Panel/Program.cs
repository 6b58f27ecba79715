// STAND-IN for the WelvaNix web panel (https://welvanix.net), which can't be had here. WelvaNix's core
// reaches it through WELVANIX_PANEL. It reads panel.json (beside it, or the file named as the first
// argument) on every request, so the tester's edits count at once:
//   GET /api/ajan  checks X-Program / X-Jeton against "jetonlar" (401) and X-Makine against "makineler"
//                  (name or "*" → "onayli", "iptal"; unlisted → 403 onay-bekliyor), then answers the firm,
//                  the devices, a licence notice from "lisansBitis" (ended, or ending within 7 days) and
//                  a credit notice from "kontor" less the credits spent (0, or 10 and less).
//   POST /api/komut takes and prints a command.
//   POST /api/fis   takes and prints a receipt; one whose "cihazId" is not among "cihazlar": 422.
//   POST /api/fatura passes the request to NortaFen's /gonder ("nortafen" address) and returns its
//                  answer; an issued invoice spends one credit.
//   "guncelleme": {"surum", "dosya"} offers that version in /api/ajan as {surum, adres}, and
//   GET /indir/WelvaNix.exe serves the file "dosya". Never offer one to a WelvaNix running under Mono:
//   there the running file is the Mono runtime itself.
using System.Globalization;
using System.Net;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

string dosya = args.Length > 0 ? args[0] : Path.Combine(AppContext.BaseDirectory, "panel.json");
JsonNode Oku() => JsonNode.Parse(File.ReadAllText(dosya))!;
int kapi = (int)Oku()["kapi"]!;
int harcanan = 0;
HttpClient nortaFen = new() { Timeout = TimeSpan.FromSeconds(60) };

using HttpListener dinleyici = new();
dinleyici.Prefixes.Add($"http://127.0.0.1:{kapi}/");
dinleyici.Start();
Console.WriteLine($"[panel] dinliyor: 127.0.0.1:{kapi} ({dosya})");

while (true)
{
    HttpListenerContext b = await dinleyici.GetContextAsync();
    string yol = b.Request.Url!.AbsolutePath;
    string govde = new StreamReader(b.Request.InputStream, Encoding.UTF8).ReadToEnd();
    (int durum, JsonNode yanit) = await Isle(b.Request, yol, govde, Oku());
    Console.WriteLine($"[panel] {b.Request.HttpMethod} {yol} {b.Request.Headers["X-Program"]}@{b.Request.Headers["X-Makine"]} -> {durum}");
    byte[] veri = yol == "/indir/WelvaNix.exe" && durum == 200
        ? File.ReadAllBytes((string)Oku()["guncelleme"]!["dosya"]!)
        : Encoding.UTF8.GetBytes(yanit.ToJsonString());
    b.Response.StatusCode = durum;
    b.Response.ContentType = "application/json; charset=utf-8";
    b.Response.ContentLength64 = veri.Length;
    b.Response.OutputStream.Write(veri);
    b.Response.Close();
}

async Task<(int, JsonNode)> Isle(HttpListenerRequest istek, string yol, string govde, JsonNode ayar)
{
    string? program = istek.Headers["X-Program"];
    string? jeton = istek.Headers["X-Jeton"];
    string? beklenen = program == null ? null : (string?)ayar["jetonlar"]?[program];
    if (beklenen == null || beklenen != jeton) return (401, new JsonObject { ["kod"] = "jeton-gecersiz" });
    string makine = istek.Headers["X-Makine"] ?? "";
    string onay = (string?)ayar["makineler"]?[makine] ?? (string?)ayar["makineler"]?["*"] ?? "onay-bekliyor";
    if (onay != "onayli") return (403, new JsonObject { ["kod"] = onay });

    if (istek.HttpMethod == "GET" && yol == "/api/ajan") return (200, Ajan(ayar));
    if (istek.HttpMethod == "GET" && yol == "/indir/WelvaNix.exe" && ayar["guncelleme"] is JsonObject)
        return (200, new JsonObject());
    if (istek.HttpMethod != "POST") return (404, new JsonObject { ["kod"] = "bilinmeyen-uc" });
    if (yol == "/api/komut")
    {
        Console.WriteLine("[panel] komut: " + govde);
        return (200, new JsonObject { ["ok"] = true });
    }
    if (yol == "/api/fis")
    {
        string? cihaz;
        try { cihaz = (string?)JsonNode.Parse(govde)?["cihazId"]; }
        catch (JsonException) { return (400, new JsonObject { ["kod"] = "json-degil" }); }
        if (!ayar["cihazlar"]!.AsArray().Any(c => (string?)c!["cihazId"] == cihaz))
            return (422, new JsonObject { ["kod"] = "bilinmeyen-cihaz", ["cihazId"] = cihaz });
        Console.WriteLine("[panel] fiş: " + govde);
        return (200, new JsonObject { ["ok"] = true });
    }
    if (yol == "/api/fatura")
    {
        HttpResponseMessage cevap;
        try
        {
            cevap = await nortaFen.PostAsync((string)ayar["nortafen"]! + "/gonder",
                new StringContent(govde, Encoding.UTF8, "application/json"));
        }
        catch (HttpRequestException e) { return (502, new JsonObject { ["kod"] = "e-belge-ulasilamiyor", ["hata"] = e.Message }); }
        JsonNode sonuc = JsonNode.Parse(await cevap.Content.ReadAsStringAsync())!;
        if ((bool?)sonuc["ok"] == true) Interlocked.Increment(ref harcanan);
        Console.WriteLine("[panel] fatura: " + sonuc.ToJsonString());
        return (200, sonuc);
    }
    return (404, new JsonObject { ["kod"] = "bilinmeyen-uc" });
}

JsonNode Ajan(JsonNode ayar)
{
    JsonObject cevap = ayar["firma"]!.DeepClone().AsObject();
    cevap["cihazlar"] = ayar["cihazlar"]!.DeepClone();
    cevap["lisans"] = Lisans((string?)ayar["lisansBitis"]);
    cevap["kontor"] = Kontor((int?)ayar["kontor"] - harcanan);
    if (ayar["guncelleme"] is JsonObject g)
        cevap["guncelleme"] = new JsonObject { ["surum"] = (string?)g["surum"], ["adres"] = "/indir/WelvaNix.exe" };
    return cevap;
}

JsonNode? Lisans(string? bitis)
{
    if (bitis == null) return null;
    DateTime son = DateTime.ParseExact(bitis, "yyyy-MM-dd", CultureInfo.InvariantCulture);
    int kalan = (son.Date - DateTime.Today).Days;
    string tarih = son.ToString("dd.MM.yyyy", CultureInfo.InvariantCulture);
    if (kalan < 0) return new JsonObject { ["bitti"] = true, ["metin"] = $"POS lisansınız {tarih} tarihinde bitti." };
    if (kalan <= 7) return new JsonObject { ["bitti"] = false, ["metin"] = $"POS lisansınız {kalan} gün sonra ({tarih}) bitiyor." };
    return null;
}

JsonNode? Kontor(int? kalan)
{
    if (kalan == null) return null;
    if (kalan <= 0) return new JsonObject { ["bitti"] = true, ["metin"] = "Fatura kontörünüz bitti: online sipariş faturası kesilemiyor." };
    if (kalan <= 10) return new JsonObject { ["bitti"] = false, ["metin"] = $"Fatura kontörünüzden {kalan} fatura kaldı." };
    return null;
}
