/*
 * Send outcome: an invoice number on success, otherwise an error and a retry hint.
 */
namespace NortaFen;

public sealed record FaturaSonucu
{
    public required bool Ok { get; init; }
    public string? FaturaNo { get; init; }
    public string? Hata { get; init; }
    public bool YenidenDenenebilir { get; init; }
}
