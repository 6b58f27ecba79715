/*
 * Keeps short text values on disk, one file per name. DosyaDeposu does the file work, and the two
 * public stores wrap it with their own subfolder and extension. POS tokens go to
 * kok\jeton\<program>.jeton and wired-device secrets to kok\kablolu\<cihazId>.sir. A missing or
 * blank file reads as null.
 */
using System.IO;
using System.Text;

namespace WelvaNix.Cekirdek
{
    /// <summary>POS programlarının panel jetonları.</summary>
    public interface IJetonDeposu
    {
        string Oku(string program);
        void Yaz(string program, string jeton);
    }

    /// <summary>Her programın jetonu kök\jeton\ altında kendi dosyasında.</summary>
    public sealed class ProgramJetonDosyalari : IJetonDeposu
    {
        private readonly DosyaDeposu dosyalar;

        public ProgramJetonDosyalari(string kok)
        {
            // With kok C:\X and program "A", the token file is C:\X\jeton\A.jeton.
            dosyalar = new DosyaDeposu(Path.Combine(kok, "jeton"), ".jeton");
        }

        public string Oku(string program) { return dosyalar.Oku(program); }

        public void Yaz(string program, string jeton) { dosyalar.Yaz(program, jeton); }
    }

    /// <summary>Bir klasörde ad başına bir dosya.</summary>
    internal sealed class DosyaDeposu
    {
        private readonly string klasor;
        private readonly string uzanti;

        public DosyaDeposu(string klasor, string uzanti)
        {
            this.klasor = klasor;
            this.uzanti = uzanti;
        }

        public string Oku(string ad)
        {
            // The name goes into the path as it is, so it must be usable as a file name.
            string dosya = Path.Combine(klasor, ad + uzanti);
            if (!File.Exists(dosya)) return null;
            // Trim drops surrounding whitespace and newlines; a file holding only whitespace reads
            // as null, the same as no file.
            string deger = File.ReadAllText(dosya, Encoding.UTF8).Trim();
            return deger.Length == 0 ? null : deger;
        }

        public void Yaz(string ad, string deger)
        {
            // The folder is created on the first write, and each write replaces the whole previous
            // value.
            Directory.CreateDirectory(klasor);
            File.WriteAllText(Path.Combine(klasor, ad + uzanti), deger, Encoding.UTF8);
        }
    }
}

namespace WelvaNix.Cekirdek.Kablolu
{
    /// <summary>Kablolu cihazların panelden gelen sırları.</summary>
    public interface ICihazSirDeposu
    {
        string Oku(string cihazId);
        void Yaz(string cihazId, string sir);
    }

    /// <summary>Her cihazın sırrı kök\kablolu\ altında kendi dosyasında.</summary>
    public sealed class CihazSirDosyalari : ICihazSirDeposu
    {
        private readonly DosyaDeposu dosyalar;

        public CihazSirDosyalari(string kok)
        {
            // Secrets use the kablolu subfolder and the .sir extension, separate from the token
            // files.
            dosyalar = new DosyaDeposu(Path.Combine(kok, "kablolu"), ".sir");
        }

        public string Oku(string cihazId) { return dosyalar.Oku(cihazId); }

        public void Yaz(string cihazId, string sir) { dosyalar.Yaz(cihazId, sir); }
    }
}
