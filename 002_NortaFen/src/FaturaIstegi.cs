/*
 * Immutable invoice request holding the buyer, line items, an optional kuruş discount, a
 * millisecond timestamp, an optional receipt number and an internet-sale flag.
 */
namespace NortaFen;

public sealed record FaturaIstegi
{
    public required string Ettn { get; init; }
    public required string Tur { get; init; }
    public required Alici Alici { get; init; }
    public required IReadOnlyList<Kalem> Kalemler { get; init; }
    public long IndirimKurus { get; init; }
    public required long ZamanMs { get; init; }
    public string? FisNo { get; init; }
    public bool InternetSatisi { get; init; }
}
