/*
 * Builds the tray and window icons. The logo is read once from an embedded PNG resource and
 * cached. Durum draws a coloured status dot over it, or just a large dot when the logo cannot be
 * loaded, and turns the bitmap into a managed Icon.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Reflection;
using System.Windows.Forms;

namespace WelvaNix
{
    internal static class Simgeler
    {
        /// <summary>
        /// Stays null after a failed load, so every access retries reading the resource.
        /// </summary>
        private static Image logo;

        public static Image Logo
        {
            get
            {
                if (logo != null) return logo;
                try
                {
                    // The bytes are copied into a MemoryStream because Image.FromStream needs its
                    // stream to stay open while the image lives.
                    using (var s = typeof(Simgeler).Assembly.GetManifestResourceStream("welvanix.logo.png"))
                        if (s != null) logo = Image.FromStream(new MemoryStream(Oku(s)));
                }
                catch { logo = null; }
                return logo;
            }
        }

        public static Icon Uygulama()
        {
            // Returns the exe's own associated icon, or null on any failure.
            try { return Icon.ExtractAssociatedIcon(Application.ExecutablePath); }
            catch { return null; }
        }

        /// <summary>Logo + üzerine renkli durum noktası.</summary>
        public static Icon Durum(Color renk)
        {
            // On the 32x32 canvas a white 15px ring at (17,17) touches the lower-right edge, and
            // the 11px dot sits 2px inside it; without a logo a 28px dot with a 2px margin fills
            // the icon.
            using (var bmp = new Bitmap(32, 32))
            {
                using (var g = Graphics.FromImage(bmp))
                {
                    g.SmoothingMode = SmoothingMode.AntiAlias;
                    g.InterpolationMode = InterpolationMode.HighQualityBicubic;
                    g.Clear(Color.Transparent);
                    var logo = Logo;
                    if (logo != null)
                    {
                        g.DrawImage(logo, 0, 0, 32, 32);
                        using (var halka = new SolidBrush(Color.White))
                            g.FillEllipse(halka, 17, 17, 15, 15);
                        using (var nokta = new SolidBrush(renk))
                            g.FillEllipse(nokta, 19, 19, 11, 11);
                    }
                    else
                    {
                        using (var nokta = new SolidBrush(renk))
                            g.FillEllipse(nokta, 2, 2, 28, 28);
                    }
                }
                // GetHicon creates an unmanaged handle that Icon.FromHandle does not own, so a
                // clone is returned and the handle is destroyed in finally.
                var h = bmp.GetHicon();
                try
                {
                    using (var ikon = Icon.FromHandle(h))
                        return (Icon)ikon.Clone();   // tutamaç silinmeden önce kopyala
                }
                finally { DestroyIcon(h); }
            }
        }

        public static void Birak(Icon i)
        {
            // Null-safe, so it accepts a null from Uygulama.
            if (i != null) i.Dispose();
        }

        [System.Runtime.InteropServices.DllImport("user32.dll", SetLastError = true)]
        private static extern bool DestroyIcon(IntPtr hIcon);

        private static byte[] Oku(Stream s)
        {
            using (var m = new MemoryStream()) { s.CopyTo(m); return m.ToArray(); }
        }
    }
}
