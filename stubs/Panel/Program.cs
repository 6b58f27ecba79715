// STAND-IN for the WelvaNix web panel (https://welvanix.net), which can't be had here. WelvaNix's core
// reaches it through WELVANIX_PANEL. It reads panel.json (beside it, or the file named as the first
// argument) on every request, so the tester's edits count at once:
//   GET /api/ajan  checks X-Program / X-Jeton against "jetonlar" (401) and X-Makine against "makineler"
//                  (name or "*" → "onayli", "iptal"; unlisted → 403 onay-bekliyor), then answers the firm,
//                  the devices, a licence notice from "lisansBitis" (ended, or ending within 7 days) and
//                  a credit notice from "kontor" (0, or 10 and less).
using System.Globalization;
using System.Net;
using System.Text;
using System.Text.Json.Nodes;

string dosya = args.Length > 0 ? args[0] : Path.Combine(AppContext.BaseDirectory, "panel.json");
JsonNode Oku() => JsonNode.Parse(File.ReadAllText(dosya))!;
int kapi = (int)Oku()["kapi"]!;

using HttpListener dinleyici = new();
dinleyici.Prefixes.Add($"http://127.0.0.1:{kapi}/");
dinleyici.Start();
Console.WriteLine($"[panel] dinliyor: 127.0.0.1:{kapi} ({dosya})");

while (true)
{
    HttpListenerContext b = await dinleyici.GetContextAsync();
    string yol = b.Request.Url!.AbsolutePath;
    (int durum, JsonNode yanit) = Isle(b.Request, yol, Oku());
    string metin = yanit.ToJsonString();
    Console.WriteLine($"[panel] {b.Request.HttpMethod} {yol} {b.Request.Headers["X-Program"]}@{b.Request.Headers["X-Makine"]} -> {durum}");
    byte[] veri = Encoding.UTF8.GetBytes(metin);
    b.Response.StatusCode = durum;
    b.Response.ContentType = "application/json; charset=utf-8";
    b.Response.ContentLength64 = veri.Length;
    b.Response.OutputStream.Write(veri);
    b.Response.Close();
}

(int, JsonNode) Isle(HttpListenerRequest istek, string yol, JsonNode ayar)
{
    string? program = istek.Headers["X-Program"];
    string? jeton = istek.Headers["X-Jeton"];
    string? beklenen = program == null ? null : (string?)ayar["jetonlar"]?[program];
    if (beklenen == null || beklenen != jeton) return (401, new JsonObject { ["kod"] = "jeton-gecersiz" });
    string makine = istek.Headers["X-Makine"] ?? "";
    string onay = (string?)ayar["makineler"]?[makine] ?? (string?)ayar["makineler"]?["*"] ?? "onay-bekliyor";
    if (onay != "onayli") return (403, new JsonObject { ["kod"] = onay });

    if (istek.HttpMethod == "GET" && yol == "/api/ajan") return (200, Ajan(ayar));
    return (404, new JsonObject { ["kod"] = "bilinmeyen-uc" });
}

JsonNode Ajan(JsonNode ayar)
{
    JsonObject cevap = ayar["firma"]!.DeepClone().AsObject();
    cevap["cihazlar"] = ayar["cihazlar"]!.DeepClone();
    cevap["lisans"] = Lisans((string?)ayar["lisansBitis"]);
    cevap["kontor"] = Kontor((int?)ayar["kontor"]);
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
