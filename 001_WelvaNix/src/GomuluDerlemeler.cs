/*
 * Loads the program's bundled dependencies from resources embedded in its own assembly when the
 * runtime fails to find them on disk. Kaydet hooks Coz into AssemblyResolve. From then on, every
 * failed load reaches Coz, which reads the matching resource and loads its bytes. Loaded
 * assemblies are cached under a lock, so each one is loaded once. YandakiDerleme separately
 * reports whether a loose copy sits next to the executable.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;

namespace WelvaNix
{
    /// <summary>
    /// Programın bağımlılıkları (WelvaNix.Cekirdek.dll, Newtonsoft.Json.dll) gömülü kaynak olarak tutulur
    /// (gomulu.*.dll). Çalışma zamanı bir derlemeyi bulamayınca buradaki kanca onu kaynaktan yükler.
    /// </summary>
    internal static class GomuluDerlemeler
    {
        private const string Onek = "gomulu.";
        private static readonly object kilit = new object();
        /// <summary>
        /// Needed because loading the same bytes twice with Assembly.Load gives two distinct
        /// assemblies whose types do not match; keys are simple names, compared case-insensitively.
        /// </summary>
        private static readonly Dictionary<string, Assembly> yuklenen
            = new Dictionary<string, Assembly>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Only YandakiDerleme reads this list; Coz loads whatever resource matches the requested
        /// name.
        /// </summary>
        private static readonly string[] Gomulu =
        {
            "WelvaNix.Cekirdek.dll", "Newtonsoft.Json.dll"
        };

        public static void Kaydet()
        {
            // AssemblyResolve is raised only after a normal load fails, so this must run before
            // code using these assemblies is first reached.
            AppDomain.CurrentDomain.AssemblyResolve += Coz;
        }

        /// <summary>
        /// Gömülü derlemelerden biri programın klasöründe ayrıca duruyorsa onun dosya adı; yoksa null.
        /// </summary>
        public static string YandakiDerleme()
        {
            try
            {
                string klasor = AppDomain.CurrentDomain.BaseDirectory;
                // The first name found, in array order, is returned; any file-system exception
                // yields null.
                foreach (var gomulu in Gomulu)
                {
                    if (File.Exists(Path.Combine(klasor, gomulu))) { return gomulu; }
                }
            }
            catch (Exception) { }
            return null;
        }

        private static Assembly Coz(object gonderen, ResolveEventArgs e)
        {
            // Kültür kaynak derlemeleri gömülü değil; onları çalışma zamanı kendi arasın.
            string ad = new AssemblyName(e.Name).Name;
            if (ad.EndsWith(".resources", StringComparison.OrdinalIgnoreCase)) { return null; }

            // Resolve events can be raised from several threads; the lock keeps the
            // check-then-load on the cache atomic.
            lock (kilit)
            {
                Assembly onceden;
                if (yuklenen.TryGetValue(ad, out onceden)) { return onceden; }

                // The simple name maps straight to a resource: a request for "Newtonsoft.Json,
                // Version=…" looks up "gomulu.Newtonsoft.Json.dll". A missing resource returns
                // null, and the runtime then reports the load failure itself.
                using (Stream akis = typeof(GomuluDerlemeler).Assembly.GetManifestResourceStream(Onek + ad + ".dll"))
                {
                    if (akis == null) { return null; }
                    byte[] veri = new byte[akis.Length];
                    int dolu = 0;
                    // Read may return fewer bytes than asked, so it loops until the buffer is full
                    // or the stream ends.
                    while (dolu < veri.Length)
                    {
                        int okunan = akis.Read(veri, dolu, veri.Length - dolu);
                        if (okunan <= 0) { break; }
                        dolu += okunan;
                    }
                    Assembly derleme = Assembly.Load(veri);
                    yuklenen[ad] = derleme;
                    return derleme;
                }
            }
        }
    }
}
