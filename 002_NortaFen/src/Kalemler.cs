/*
 * Buyer and invoice-line records used by FaturaIstegi. A buyer needs only an identity number and a
 * title, and that number decides the document type. Each line gives a quantity, a unit price in
 * kuruş and a VAT rate.
 */
namespace NortaFen;

public sealed record Alici
{
    public required string KimlikNo { get; init; }          // VKN (10) ya da TCKN (11)
    public required string Unvan { get; init; }
    public string? Soyad { get; init; }
    public string? VergiDairesi { get; init; }
    public string? Eposta { get; init; }
    public string? Telefon { get; init; }
    public string? Il { get; init; }
    public string? Ilce { get; init; }
    public string? Adres { get; init; }
}

public sealed record Kalem
{
    public required string Ad { get; init; }
    public required int Adet { get; init; }
    public required long BirimFiyatKurus { get; init; }
    public required int KdvOrani { get; init; }
}
