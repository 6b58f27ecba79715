/*
 * Writes log lines to a per-day file under Klasor and also keeps the latest lines in memory, 200
 * unless another count is given. The day file is named from each line's IZaman timestamp, so
 * writing moves to a new file when that date changes. IO and permission failures while writing are
 * swallowed, leaving the in-memory copy as the only record of that line.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace WelvaNix.Cekirdek
{
    /// <summary>Günlüğün bir satırı.</summary>
    public sealed class GunlukSatiri
    {
        public DateTime Zaman { get; set; }
        public string Kaynak { get; set; }
        public string Mesaj { get; set; }
        public bool Hata { get; set; }

        public override string ToString()
        {
            // Short display form without the year; error lines get a trailing [HATA] marker.
            return Zaman.ToString("dd.MM HH:mm:ss", CultureInfo.InvariantCulture) + "  " + Kaynak + ": " + Mesaj
                + (Hata ? "  [HATA]" : "");
        }
    }

    /// <summary>
    /// Günün dosyasına (yyyy-MM-dd.log) satır ekler; son satırları bellekte de tutar.
    /// </summary>
    public sealed class DosyaGunlugu
    {
        private readonly IZaman zaman;
        private readonly int sonOlaySayisi;
        private readonly LinkedList<GunlukSatiri> son = new LinkedList<GunlukSatiri>();
        private readonly object kilit = new object();

        public DosyaGunlugu(string klasor, IZaman zaman, int? sonOlaySayisi)
        {
            Klasor = klasor;
            this.zaman = zaman;
            // Null means 200; zero or a negative count makes the trim loop empty the list right
            // after each add.
            this.sonOlaySayisi = sonOlaySayisi ?? 200;
        }

        public string Klasor { get; private set; }

        public void Yaz(string kaynak, string mesaj, bool hata = false)
        {
            // The timestamp is taken before the lock, so under contention lines can be stored
            // slightly out of time order.
            var satir = new GunlukSatiri { Zaman = zaman.Simdi, Kaynak = kaynak, Mesaj = mesaj, Hata = hata };
            lock (kilit)
            {
                son.AddLast(satir);
                while (son.Count > sonOlaySayisi) son.RemoveFirst();
                try
                {
                    Directory.CreateDirectory(Klasor);
                    // File lines are tab separated: time, source, HATA or an empty field, message;
                    // the empty field keeps the column count the same for error and normal lines.
                    File.AppendAllText(
                        Path.Combine(Klasor, satir.Zaman.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) + ".log"),
                        satir.Zaman.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture) + "\t" + kaynak + "\t"
                            + (hata ? "HATA\t" : "\t") + mesaj + Environment.NewLine,
                        Encoding.UTF8);
                }
                catch (IOException) { /* dosyaya yazılamasa da bellekte kalır */ }
                catch (UnauthorizedAccessException) { }
            }
        }

        /// <summary>Eskiden yeniye.</summary>
        public IList<GunlukSatiri> SonOlaylar()
        {
            lock (kilit)
            {
                // Returns a copy taken under the lock, so callers can iterate while other threads
                // keep writing.
                return new List<GunlukSatiri>(son);
            }
        }
    }
}
