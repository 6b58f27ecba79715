/*
 * Shows a centred, borderless, topmost warning box that does not take focus. It has a coloured
 * header bar with logo, title and a drawn close button, a message area, and a full-width "Tamam"
 * button. The short constructor fills in a fixed title and closing line for the licence case and
 * passes them to the general one. Ortada positions the box in the middle of the primary screen's
 * working area and shows it without blocking. Both the close button and "Tamam" just close the
 * form.
 */
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace WelvaNix
{
    /// <summary>
    /// Lisans bittiğinde ekranın ortasında çıkan pencere. Odak almaz.
    /// </summary>
    internal sealed class LisansDolduPenceresi : Form
    {
        public LisansDolduPenceresi(string metin)
            : this("POS LİSANSI BİTTİ", metin, "Lisansı yenilemek için bizi arayın.")
        {
        }

        /// <summary>
        /// Diğer uyarılar da aynı çerçeveyi kullanabilsin diye başlık ve alt satır da dışarıdan gelir.
        /// </summary>
        public LisansDolduPenceresi(string baslik, string metin, string alt)
        {
            FormBorderStyle = FormBorderStyle.None;
            ShowInTaskbar = false;
            TopMost = true;
            StartPosition = FormStartPosition.Manual;
            BackColor = Color.FromArgb(170, 20, 20);
            Font = new Font("Segoe UI", 11F);
            Padding = new Padding(3);
            Size = new Size(560, 250);

            // ic is added before ust, so ust docks first and takes the top, and ic fills the area
            // below it.
            var ic = new Panel { Dock = DockStyle.Fill, BackColor = Color.White, Padding = new Padding(20, 0, 20, 16) };
            var ust = new Panel { Dock = DockStyle.Top, Height = 64, BackColor = Color.FromArgb(200, 30, 30) };
            var logo = new PictureBox { Image = Simgeler.Logo, SizeMode = PictureBoxSizeMode.Zoom, Location = new Point(16, 12), Size = new Size(40, 40), BackColor = Color.Transparent };
            var baslikE = new Label { Text = baslik, AutoSize = false, Location = new Point(68, 0), Size = new Size(420, 64), TextAlign = ContentAlignment.MiddleLeft, Font = new Font("Segoe UI", 16F, FontStyle.Bold), ForeColor = Color.White };

            var kapat = KapatDugmesi();
            // Width is already 560 here; minus the 6 px of form padding, the 30 px button and an 8
            // px margin, that gives x 516. A y of 18 centres the 28 px button in the 64 px header.
            kapat.Location = new Point(Width - 6 - kapat.Width - 8, 18);
            ust.Controls.Add(kapat);
            ust.Controls.Add(baslikE);
            ust.Controls.Add(logo);

            // The message and the closing line are separated by one blank line.
            var metinE = new Label { Text = metin + "\n\n" + alt, Dock = DockStyle.Fill, AutoSize = false, Padding = new Padding(0, 14, 0, 0), ForeColor = Color.FromArgb(40, 20, 20) };
            var tamam = new Button { Text = "Tamam", Dock = DockStyle.Bottom, Height = 40, FlatStyle = FlatStyle.Flat, BackColor = Color.FromArgb(200, 30, 30), ForeColor = Color.White, Font = new Font("Segoe UI", 11F, FontStyle.Bold), Cursor = Cursors.Hand, TabStop = false };
            tamam.FlatAppearance.BorderSize = 0;
            tamam.Click += (s, e) => { Close(); };

            ic.Controls.Add(metinE);
            // Added after the message so it docks to the bottom first, and the message fills what
            // remains above it.
            ic.Controls.Add(tamam);
            Controls.Add(ic);
            Controls.Add(ust);
        }

        private Panel KapatDugmesi()
        {
            var kapat = new Panel { Size = new Size(30, 28), Cursor = Cursors.Hand, BackColor = Color.FromArgb(200, 30, 30) };
            bool ustunde = false;
            kapat.Paint += (s, e) =>
            {
                e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
                if (ustunde)
                {
                    using (Brush arka = new SolidBrush(Color.FromArgb(150, 15, 15)))
                    {
                        e.Graphics.FillRectangle(arka, 0, 0, kapat.Width, kapat.Height);
                    }
                }
                using (Pen kalem = new Pen(Color.White, 2F))
                {
                    // The X is inset 9 px horizontally and 8 px vertically, drawn white in both
                    // hover states; only the background changes on hover.
                    int p = 9, u = 8, sag = kapat.Width - 9, alt = kapat.Height - 8;
                    e.Graphics.DrawLine(kalem, p, u, sag, alt);
                    e.Graphics.DrawLine(kalem, sag, u, p, alt);
                }
            };
            kapat.MouseEnter += (s, e) => { ustunde = true; kapat.Invalidate(); };
            kapat.MouseLeave += (s, e) => { ustunde = false; kapat.Invalidate(); };
            kapat.Click += (s, e) => { Close(); };
            return kapat;
        }

        protected override bool ShowWithoutActivation { get { return true; } }

        protected override CreateParams CreateParams
        {
            get
            {
                CreateParams p = base.CreateParams;
                p.ExStyle |= 0x08000000 /* WS_EX_NOACTIVATE */ | 0x00000080 /* WS_EX_TOOLWINDOW */ | 0x00000008 /* WS_EX_TOPMOST */;
                return p;
            }
        }

        public void Ortada()
        {
            Rectangle alan = Screen.PrimaryScreen.WorkingArea;
            // Centres inside the working area. For example, a 1920×1040 area at the origin places
            // the 560×250 form at (680, 395). Show is non-modal, so the caller continues at once.
            Location = new Point(alan.Left + (alan.Width - Width) / 2, alan.Top + (alan.Height - Height) / 2);
            Show();
        }
    }
}
