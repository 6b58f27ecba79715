/*
 * Runs NortaFen in-process through Program.Main against the fake invoice provider and checks its
 * HTTP answers: routing by buyer id to e-archive or e-invoice, the lookup before e-invoice, the
 * retry flag on failures, the 400 and 404 cases, the start-up exit code and the port argument. One
 * started instance is shared by the collection, and each test's constructor resets the provider's
 * answers and recorded requests.
 */
using System.Net;
using System.Text;
using System.Text.Json.Nodes;

namespace NortaFen.Tests;

/// <summary>NortaFen started through Program.Main against a fake provider, then driven over HTTP.</summary>
public sealed class NortaFenSureci : IDisposable
{
    public SahteSaglayici Saglayici { get; } = new();
    public HttpClient Http { get; } = new() { Timeout = TimeSpan.FromSeconds(20) };
    public string Adres { get; }

    public NortaFenSureci()
    {
        // Both variables are set before Main starts, since without them it exits with 2.
        Environment.SetEnvironmentVariable(Isim360Istemci.AdresDegiskeni, Saglayici.Adres);
        Environment.SetEnvironmentVariable(Isim360Istemci.AnahtarDegiskeni, "anahtar");
        int kapi = SahteSaglayici.BosKapi();
        Adres = $"http://127.0.0.1:{kapi}";
        // Main runs on the thread pool and is not awaited; the loop polls /saglik every 100 ms for
        // about 10 seconds before giving up.
        _ = Task.Run(() => Program.Main(new[] { "--kapi=" + kapi }));
        for (int i = 0; i < 100; i++)
        {
            try { if (Http.GetAsync(Adres + "/saglik").Result.IsSuccessStatusCode) return; }
            catch (AggregateException) { }
            Thread.Sleep(100);
        }
        throw new InvalidOperationException("NortaFen did not start");
    }

    public void Dispose() => Saglayici.Dispose();
}

[CollectionDefinition("NortaFen", DisableParallelization = true)]
public sealed class NortaFenKoleksiyonu : ICollectionFixture<NortaFenSureci> { }

[Collection("NortaFen")]
public sealed class ProgramTests
{
    private readonly NortaFenSureci _s;
    public ProgramTests(NortaFenSureci s)
    {
        _s = s;
        // xUnit builds a new ProgramTests per test, so this puts the shared provider back to
        // lookups from Kayitli, status 200 and a valid invoice number.
        lock (s.Saglayici.Istekler) s.Saglayici.Istekler.Clear();
        s.Saglayici.SorguDurumu = 0;
        s.Saglayici.GonderDurumu = 200;
        s.Saglayici.GonderGovdesi = "{\"invoiceNumber\":\"WLV2026000000001\"}";
    }

    /// <summary>
    /// The tests below send an 11-digit kimlik as a final consumer and a 10-digit one as a VKN that
    /// is looked up first.
    /// </summary>
    private static string Istek(string kimlik, string ettn) => $$"""
        {"ettn":"{{ettn}}","tur":"satis","zamanMs":1760000000000,
         "alici":{"kimlikNo":"{{kimlik}}","unvan":"Ali Veli"},
         "kalemler":[{"ad":"Lahmacun","adet":2,"birimFiyatKurus":12000,"kdvOrani":10}]}
        """;

    private async Task<(HttpStatusCode, JsonNode)> Gonder(string govde, string yol = "/gonder")
    {
        var yanit = await _s.Http.PostAsync(_s.Adres + yol, new StringContent(govde, Encoding.UTF8, "application/json"));
        return (yanit.StatusCode, JsonNode.Parse(await yanit.Content.ReadAsStringAsync())!);
    }

    [Fact]
    public async Task Saglik_answers_ok()
    {
        var yanit = await _s.Http.GetAsync(_s.Adres + "/saglik");
        Assert.Equal(HttpStatusCode.OK, yanit.StatusCode);
        Assert.Equal("{\"ok\":true}", await yanit.Content.ReadAsStringAsync());
    }

    [Fact]
    public async Task Final_consumer_goes_to_earchive_without_lookup()
    {
        var (durum, sonuc) = await Gonder(Istek("11111111111", "e-1"));
        Assert.Equal(HttpStatusCode.OK, durum);
        Assert.True((bool)sonuc["ok"]!);
        Assert.Equal("WLV2026000000001", (string?)sonuc["faturaNo"]);
        Assert.Equal(new[] { "POST /v2/earchive/create" }, _s.Saglayici.Istekler);
    }

    [Fact]
    public async Task Registered_vkn_goes_to_einvoice_outbox()
    {
        var (_, sonuc) = await Gonder(Istek("1234567890", "e-2"));
        Assert.True((bool)sonuc["ok"]!);
        // The VAT number is listed in Kayitli, so the lookup finds it and the invoice goes to the
        // outbox with invoiceProfileType 0 and no eArsivInfo.
        Assert.Equal(new[] { "GET /v1/gibuser/getuser", "POST /v2/outboxinvoice" }, _s.Saglayici.Istekler);
        var yuk = JsonNode.Parse(_s.Saglayici.Yuk)!;
        Assert.Equal(0, (int)yuk["generalInfoModel"]!["invoiceProfileType"]!);
        Assert.Null(yuk["eArsivInfo"]);
    }

    [Fact]
    public async Task Harmless_mistakes_answer_400_or_404()
    {
        var (durum, sonuc) = await Gonder("{not json");
        Assert.Equal(HttpStatusCode.BadRequest, durum);
        Assert.False((bool)sonuc["yenidenDenenebilir"]!);
        (durum, _) = await Gonder("null");
        Assert.Equal(HttpStatusCode.BadRequest, durum);
        (durum, _) = await Gonder(Istek("11111111111", "e-3"), "/baska");
        Assert.Equal(HttpStatusCode.NotFound, durum);
        // None of these three calls reached the provider.
        Assert.Empty(_s.Saglayici.Istekler);
    }

    [Fact]
    public async Task Failed_lookup_sends_nothing_and_is_retryable()
    {
        _s.Saglayici.SorguDurumu = 500;
        var (durum, sonuc) = await Gonder(Istek("1234567890", "e-4"));
        // The lookup failure still answers HTTP 200; the failure sits in ok and
        // yenidenDenenebilir, and no invoice is posted.
        Assert.Equal(HttpStatusCode.OK, durum);
        Assert.False((bool)sonuc["ok"]!);
        Assert.True((bool)sonuc["yenidenDenenebilir"]!);
        Assert.Equal(new[] { "GET /v1/gibuser/getuser" }, _s.Saglayici.Istekler);
    }

    [Fact]
    public async Task Provider_refusal_carries_the_retry_flag_of_its_status()
    {
        _s.Saglayici.GonderDurumu = 409;
        _s.Saglayici.GonderGovdesi = "{\"message\":\"ettn already used\"}";
        var (_, sonuc) = await Gonder(Istek("11111111111", "e-5"));
        Assert.False((bool)sonuc["ok"]!);
        // 409 is expected back as final and 503 as retryable; the provider's status and message
        // both appear in hata.
        Assert.False((bool)sonuc["yenidenDenenebilir"]!);
        Assert.Contains("409", (string?)sonuc["hata"]);
        Assert.Contains("ettn already used", (string?)sonuc["hata"]);

        _s.Saglayici.GonderDurumu = 503;
        (_, sonuc) = await Gonder(Istek("11111111111", "e-6"));
        Assert.False((bool)sonuc["ok"]!);
        Assert.True((bool)sonuc["yenidenDenenebilir"]!);
    }

    [Fact]
    public async Task Without_address_or_key_it_prints_the_reason_and_exits_2()
    {
        var hata = new StringWriter();
        var onceki = Console.Error;
        Console.SetError(hata);
        try
        {
            // With the key removed, Main must name NORTAFEN_ANAHTARI; with the address removed too
            // and no arguments, it must name NORTAFEN_ADRES.
            Environment.SetEnvironmentVariable(Isim360Istemci.AnahtarDegiskeni, null);
            Assert.Equal(2, await Program.Main(new[] { "--kapi=" + SahteSaglayici.BosKapi() }));
            Assert.Contains("NORTAFEN_ANAHTARI", hata.ToString());
            Environment.SetEnvironmentVariable(Isim360Istemci.AdresDegiskeni, null);
            Assert.Equal(2, await Program.Main(Array.Empty<string>()));
            Assert.Contains("NORTAFEN_ADRES", hata.ToString());
        }
        finally
        {
            // Restores stderr and both variables to what the fixture set, so later tests see the
            // same setup.
            Console.SetError(onceki);
            Environment.SetEnvironmentVariable(Isim360Istemci.AdresDegiskeni, _s.Saglayici.Adres);
            Environment.SetEnvironmentVariable(Isim360Istemci.AnahtarDegiskeni, "anahtar");
        }
    }

    [Fact]
    public void Port_comes_from_the_first_valid_kapi_argument()
    {
        // abc is not a number and 0 and 70000 lie outside the port range, so 9000 is taken; the
        // single-dash form is ignored and the default applies.
        Assert.Equal(9000, Program.KapiOku(new[] { "--kapi=abc", "--kapi=0", "--kapi=70000", "--kapi=9000" }));
        Assert.Equal(Program.VarsayilanKapi, Program.KapiOku(new[] { "-kapi=8080" }));
    }
}
