namespace NortaFen;

public static class Para
{
    /// <summary>Yuvarlamadan kuruş→TL.</summary>
    public static decimal Lira(long kurus) => kurus / 100m;

    /// <summary>
    /// KDV dahil tutarın içindeki KDV payını kuruş olarak verir.
    /// </summary>
    public static long KdvKurus(long tutarKurus, int kdvOrani)
    {
        // A zero or negative rate means there is no VAT share.
        if (kdvOrani <= 0) return 0;
        // Example: 11800 kuruş at 20% gives 11800/1.2 = 9833.33 net, so the VAT is 1966.67, which
        // rounds to 1967.
        decimal kdv = tutarKurus / (1m + kdvOrani / 100m);
        return (long)decimal.Round(tutarKurus - kdv, MidpointRounding.AwayFromZero);
    }

    /// <summary>
    /// İndirimi kalemlere oransal dağıt — toplam tam tutmalı; kalan fark en büyük kaleme eklenir.
    /// </summary>
    public static long[] IndirimDagit(IReadOnlyList<long> kalemTutarlari, long indirimKurus)
    {
        int n = kalemTutarlari.Count;
        var payi = new long[n];
        if (n == 0 || indirimKurus <= 0) return payi;
        long toplam = 0;
        for (int i = 0; i < n; i++) toplam += kalemTutarlari[i];
        if (toplam <= 0) return payi;
        long toplanan = 0;
        for (int i = 0; i < n; i++)
        {
            // The product is taken in decimal so that large amounts times the discount cannot
            // overflow long. Flooring keeps the shares from exceeding the discount when amounts
            // are non-negative.
            payi[i] = (long)Math.Floor((decimal)indirimKurus * kalemTutarlari[i] / toplam);
            toplanan += payi[i];
        }
        long fark = indirimKurus - toplanan;
        if (fark == 0) return payi;
        int enBuyuk = 0;
        // The remainder goes to the largest line. On a tie, the first one wins. Example:
        // [100,200,300] with 100 off gives 16+33+50 = 99, so the last line gets 51.
        for (int i = 1; i < n; i++) if (kalemTutarlari[i] > kalemTutarlari[enBuyuk]) enBuyuk = i;
        payi[enBuyuk] += fark;
        return payi;
    }
}
