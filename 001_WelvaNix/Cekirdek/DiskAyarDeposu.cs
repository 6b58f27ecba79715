/*
 * Keeps named string settings in one JSON object file, ayarlar.json under Kok. Every read and
 * every write reloads the whole file inside one lock, so access is serialised only within the same
 * instance. A missing file or invalid JSON counts as an empty set of settings.
 */
using System;
using System.IO;
using Newtonsoft.Json.Linq;

namespace WelvaNix.Cekirdek
{
    /// <summary>
    /// Ayarlar: <see cref="Kok"/> klasöründeki tek dosya (ayarlar.json), ad → metin.
    /// </summary>
    public sealed class DiskAyarDeposu
    {
        private readonly object kilit = new object();

        public DiskAyarDeposu(string kok)
        {
            Kok = kok;
        }

        public string Kok { get; private set; }

        private string Dosya { get { return Path.Combine(Kok, "ayarlar.json"); } }

        /// <summary>%LOCALAPPDATA%\WelvaNix</summary>
        public static string VarsayilanKok()
        {
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "WelvaNix");
        }

        public string Oku(string ad)
        {
            lock (kilit)
            {
                // A key not present in the file yields null.
                return (string)Yukle()[ad];
            }
        }

        /// <summary>null değer ayarı siler.</summary>
        public void Yaz(string ad, string deger)
        {
            lock (kilit)
            {
                // Read-modify-write happens under the lock, so two Yaz calls on the same instance
                // cannot drop each other's key.
                var ayarlar = Yukle();
                if (deger == null) ayarlar.Remove(ad);
                else ayarlar[ad] = deger;
                Directory.CreateDirectory(Kok);
                // Önce geçici dosya, sonra yerine: yarım yazılmış ayar dosyası kalmaz.
                string gecici = Dosya + ".yeni";
                File.WriteAllText(gecici, ayarlar.ToString());
                // File.Replace needs an existing destination, so the first write moves the
                // temporary file into place instead.
                if (File.Exists(Dosya)) File.Replace(gecici, Dosya, null);
                else File.Move(gecici, Dosya);
            }
        }

        private JObject Yukle()
        {
            if (!File.Exists(Dosya)) return new JObject();
            try { return JObject.Parse(File.ReadAllText(Dosya)); }
            catch (Newtonsoft.Json.JsonException) { return new JObject(); }
        }
    }
}
