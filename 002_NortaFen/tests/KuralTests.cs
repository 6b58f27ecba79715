/*
 * Checks the money rules and the provider request body: the VAT share inside a gross kuruş amount,
 * pro-rata discount splitting, the e-archive payload built by Yuk.EArsiv, and reading an invoice
 * number from a provider reply.
 */
using System.Text.Json.Nodes;

namespace NortaFen.Tests;

public sealed class KuralTests
{
    [Fact]
    public void KdvKurus_takes_the_vat_share_out_of_a_gross_amount()
    {
        // 11800 at 20 % holds 11800 × 20 / 120 ≈ 1966.67 kuruş of VAT, expected rounded to 1967; a
        // zero rate gives 0.
        Assert.Equal(1967, Para.KdvKurus(11800, 20));
        Assert.Equal(0, Para.KdvKurus(11800, 0));
    }

    [Fact]
    public void IndirimDagit_splits_pro_rata_and_gives_the_remainder_to_the_largest_line()
    {
        // 100 over 100, 200, 300 gives shares of 16.67, 33.33 and 50; whole kuruş 16, 33, 50 leave
        // 1, which goes to the largest line. With three equal lines the extra kuruş goes to the
        // first.
        Assert.Equal(new long[] { 16, 33, 51 }, Para.IndirimDagit(new long[] { 100, 200, 300 }, 100));
        Assert.Equal(new long[] { 34, 33, 33 }, Para.IndirimDagit(new long[] { 300, 300, 300 }, 100));
        Assert.Equal(new long[] { 0, 0 }, Para.IndirimDagit(new long[] { 100, 200 }, 0));
    }

    [Fact]
    public void EArsiv_takes_the_discount_off_each_line_before_vat()
    {
        var istek = new FaturaIstegi
        {
            Ettn = "e", Tur = "satis", ZamanMs = 1760000000000, IndirimKurus = 3000, FisNo = "F1",
            Alici = new Alici { KimlikNo = "11111111111", Unvan = "Ali", Soyad = "", Eposta = "a@b.c" },
            Kalemler = new[]
            {
                new Kalem { Ad = "A", Adet = 2, BirimFiyatKurus = 5000, KdvOrani = 20 },
                new Kalem { Ad = "B", Adet = 1, BirimFiyatKurus = 20000, KdvOrani = 10 },
            },
        };
        JsonObject yuk = Yuk.EArsiv(istek);
        var satirlar = yuk["invoiceLines"]!.AsArray();
        // Line A: 2 × 50.00 = 100.00 takes 10.00 of the 30.00 discount (its 100 of 300), leaving
        // 90.00 with 15.00 VAT inside at 20 %. Line B: 200.00 less 20.00 is 180.00, and 180 × 10 /
        // 110 ≈ 16.36.
        Assert.Equal(50m, (decimal)satirlar[0]!["unitPrice"]!);
        Assert.Equal(10m, (decimal)satirlar[0]!["discountAmount"]!);
        Assert.Equal(15m, (decimal)satirlar[0]!["vatAmount"]!);          // 90.00 gross at 20 %
        Assert.Equal(20m, (decimal)satirlar[1]!["discountAmount"]!);
        Assert.Equal(16.36m, (decimal)satirlar[1]!["vatAmount"]!);       // 180.00 gross at 10 %
        Assert.Equal("", (string?)yuk["addressBook"]!["receiverPersonSurName"]);
        Assert.True((bool)yuk["eArsivInfo"]!["sendEMail"]!);
        // The expected time is three hours past the UTC reading of ZamanMs and carries no offset.
        Assert.Equal("2025-10-09T11:53:20.0000000", (string?)yuk["generalInfoModel"]!["issueDate"]);
    }

    [Fact]
    public void FaturaNoCikar_reads_top_level_then_data_in_name_order()
    {
        Assert.Equal("A1", Isim360Istemci.FaturaNoCikar("{\"invoiceNumber\":\"A1\"}"));
        Assert.Equal("B2", Isim360Istemci.FaturaNoCikar("{\"data\":{\"documentNumber\":\"B2\"}}"));
        // A top-level "number" does not win over data.faturaNo; a numeric value comes back as its
        // text, and an array root or non-JSON gives null.
        Assert.Equal("C3", Isim360Istemci.FaturaNoCikar("{\"number\":\"X\",\"data\":{\"faturaNo\":\"C3\"}}"));
        Assert.Null(Isim360Istemci.FaturaNoCikar("{\"baska\":\"1\"}"));
        Assert.Null(Isim360Istemci.FaturaNoCikar("<html>"));
        Assert.Equal("42", Isim360Istemci.FaturaNoCikar("{\"invoiceNumber\":42}"));
        Assert.Null(Isim360Istemci.FaturaNoCikar("[{\"invoiceNumber\":\"A1\"}]"));
    }
}
