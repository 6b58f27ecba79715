using System.Collections.Concurrent;

namespace WelvaNix.Cekirdek
{
    /// <summary>Çekirdek haber koyar, tepsi alır. Boşken Al null verir.</summary>
    public sealed class BildirimKuyrugu<T> where T : class
    {
        private readonly ConcurrentQueue<T> kuyruk = new ConcurrentQueue<T>();

        public void Koy(T bildirim)
        {
            kuyruk.Enqueue(bildirim);
        }

        public T Al()
        {
            T bildirim;
            return kuyruk.TryDequeue(out bildirim) ? bildirim : null;
        }
    }

    /// <summary>Panelin lisans haberi: bitti mi, ne yazılacak.</summary>
    public sealed class LisansUyarisi
    {
        public bool Bitti { get; set; }
        public string Metin { get; set; }
    }

    /// <summary>Panelin fatura kontörü haberi.</summary>
    public sealed class KontorUyarisi
    {
        public bool Bitti { get; set; }
        public string Metin { get; set; }
    }
}
