// STAND-IN for the İşim360 e-document provider, which can't be had here. It answers NortaFen's calls
// on 127.0.0.1 with real checks: the x-api-key header (401), the buyer lookup from its list of
// registered ids (200 / 404), and the e-invoice / e-archive payload and profile (400), a repeated
// ettn (409), an invoice number from a running count. Port, key, registered ids and number prefix
// come from isim360.json beside it (or the file named as the first argument).
using System.Net;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

string dosya = args.Length > 0 ? args[0] : Path.Combine(AppContext.BaseDirectory, "isim360.json");
JsonNode ayar = JsonNode.Parse(File.ReadAllText(dosya))!;
int kapi = (int)ayar["kapi"]!;
string anahtar = (string)ayar["anahtar"]!;
HashSet<string> kayitli = ayar["kayitliKimlikler"]!.AsArray().Select(k => (string)k!).ToHashSet();
string onek = (string?)ayar["onek"] ?? "WLV";
HashSet<string> ettnler = new();
long sayac = 0;
object kilit = new();

using HttpListener dinleyici = new();
dinleyici.Prefixes.Add($"http://127.0.0.1:{kapi}/");
dinleyici.Start();
Console.WriteLine($"[isim360] dinliyor: 127.0.0.1:{kapi}");

while (true)
{
    HttpListenerContext b = await dinleyici.GetContextAsync();
    string yol = b.Request.Url!.AbsolutePath;
    string govde = new StreamReader(b.Request.InputStream, Encoding.UTF8).ReadToEnd();
    (int durum, string yanit) = Isle(b.Request.HttpMethod, yol, b.Request.Headers["x-api-key"],
        b.Request.QueryString["identifier"], govde);
    Console.WriteLine($"[isim360] {b.Request.HttpMethod} {yol} -> {durum} {yanit}");
    byte[] veri = Encoding.UTF8.GetBytes(yanit);
    b.Response.StatusCode = durum;
    b.Response.ContentType = "application/json; charset=utf-8";
    b.Response.ContentLength64 = veri.Length;
    b.Response.OutputStream.Write(veri);
    b.Response.Close();
}

(int, string) Isle(string yontem, string yol, string? gelenAnahtar, string? kimlik, string govde)
{
    if (gelenAnahtar != anahtar) return (401, "{\"message\":\"invalid api key\"}");
    if (yontem == "GET" && yol == "/v1/gibuser/getuser")
        return kimlik != null && kayitli.Contains(kimlik)
            ? (200, JsonSerializer.Serialize(new { identifier = kimlik }))
            : (404, "{\"message\":\"user not found\"}");
    if (yontem != "POST" || (yol != "/v2/outboxinvoice" && yol != "/v2/earchive/create"))
        return (404, "{\"message\":\"not found\"}");

    JsonNode? yuk;
    try { yuk = JsonNode.Parse(govde); }
    catch (JsonException) { return (400, "{\"message\":\"body is not JSON\"}"); }
    string? ettn = (string?)yuk?["generalInfoModel"]?["ettn"];
    string? alici = (string?)yuk?["addressBook"]?["identificationNumber"];
    if (string.IsNullOrWhiteSpace(ettn)) return (400, "{\"message\":\"ettn missing\"}");
    if (string.IsNullOrWhiteSpace(alici)) return (400, "{\"message\":\"receiver missing\"}");
    if (yuk!["invoiceLines"] is not JsonArray satirlar || satirlar.Count == 0)
        return (400, "{\"message\":\"invoice has no lines\"}");
    // The e-archive profile (4) belongs to the e-archive endpoint alone.
    if (((int?)yuk["generalInfoModel"]?["invoiceProfileType"] == 4) != (yol == "/v2/earchive/create"))
        return (400, "{\"message\":\"invoice profile does not fit the endpoint\"}");
    // e-invoices go only to registered buyers.
    if (yol == "/v2/outboxinvoice" && !kayitli.Contains(alici))
        return (400, "{\"message\":\"receiver is not an e-invoice user\"}");
    lock (kilit)
    {
        if (!ettnler.Add(ettn)) return (409, "{\"message\":\"ettn already used\"}");
        sayac++;
        string no = $"{onek}{DateTime.Now.Year}{sayac:D9}";
        return (200, JsonSerializer.Serialize(new { invoiceNumber = no }));
    }
}
