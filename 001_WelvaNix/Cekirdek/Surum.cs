namespace WelvaNix.Cekirdek
{
    /// <summary>Programın sürümü; WelvaNix.exe ile aynı derleme sürümü.</summary>
    public static class Surum
    {
        /// <summary>Üç parça: "1.0.0".</summary>
        public static string Metin
        {
            get { return typeof(Surum).Assembly.GetName().Version.ToString(3); }
        }

        /// <summary><paramref name="a"/> sürümü <paramref name="b"/>'den yeni mi; okunamayan b eski sayılır.</summary>
        public static bool Yeni(string a, string b)
        {
            System.Version va, vb;
            if (!System.Version.TryParse(a ?? "", out va)) return false;
            if (!System.Version.TryParse(b ?? "", out vb)) return true;
            return va > vb;
        }
    }
}
