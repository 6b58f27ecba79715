/*
 * Shows a borderless, topmost notice that slides in from the right edge of the primary screen's
 * working area, sits in its bottom-right corner, and slides out when its drawn close button is
 * clicked. A single 15 ms timer drives both movements, and durum records the phase: entering,
 * resting or leaving. Kaydir must be called to place and show the form. After that, Adimla moves
 * it one step per tick, and Cik and Kapan start the exit and close the form. The window styles and
 * ShowWithoutActivation keep it from taking focus.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace WelvaNix
{
    /// <summary>
    /// Ekranın sağ altından içeri kayan küçük bildirim; kapat düğmesine basılınca dışarı kayıp kapanır. Çalışma
    /// alanı içinde; görev çubuğunu örtmez. Odak almaz.
    /// </summary>
    internal sealed class LisansBildirimi : Form
    {
        /// <summary>
        /// Pixels moved per timer tick, in both directions.
        /// </summary>
        private const int Adim = 24;
        private const int Bosluk = 12;

        /// <summary>
        /// Working area captured in Kaydir and reused by the exit step, so the slide-out ends at
        /// the same edge it came from.
        /// </summary>
        private Rectangle alan;
        private int hedefX;
        private int durum; // 0=giriyor, 1=bekliyor, 2=çıkıyor
        private readonly System.Windows.Forms.Timer zamanlayici = new System.Windows.Forms.Timer { Interval = 15 };

        public LisansBildirimi(string baslik, string metin)
        {
            FormBorderStyle = FormBorderStyle.None;
            ShowInTaskbar = false;
            TopMost = true;
            StartPosition = FormStartPosition.Manual;
            BackColor = Color.FromArgb(230, 170, 0);
            Font = new Font("Segoe UI", 9.5F);
            Padding = new Padding(1);
            // Texts longer than 110 characters get the taller 112 px box; a null or shorter text
            // gets 86 px.
            Size = new Size(420, metin != null && metin.Length > 110 ? 112 : 86);

            // The right padding of 34 keeps the text clear of the 28 px close button.
            var icerik = new Panel { Dock = DockStyle.Fill, BackColor = Color.FromArgb(255, 244, 214), Padding = new Padding(14, 10, 34, 10) };
            var logo = new PictureBox { Image = Simgeler.Logo, SizeMode = PictureBoxSizeMode.Zoom, Dock = DockStyle.Left, Width = 40, BackColor = Color.Transparent };
            var ayirac = new Panel { Dock = DockStyle.Left, Width = 10, BackColor = Color.Transparent };
            var baslikE = new Label { Text = baslik, Dock = DockStyle.Top, AutoSize = false, Height = 22, Font = new Font(Font, FontStyle.Bold), ForeColor = Color.FromArgb(150, 90, 0) };
            var metinE = new Label { Text = metin, Dock = DockStyle.Fill, AutoSize = false, ForeColor = Color.FromArgb(60, 45, 10) };

            // Anchored top-right so it stays in the corner if the panel is resized.
            var kapat = new Panel { Size = new Size(28, 26), Cursor = Cursors.Hand, BackColor = icerik.BackColor, Anchor = AnchorStyles.Top | AnchorStyles.Right };
            bool ustunde = false;
            // The hover flag is a captured local toggled by MouseEnter/MouseLeave; each Invalidate
            // repaints the hover background and the colour of the X.
            kapat.Paint += (s, e) =>
            {
                e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
                if (ustunde)
                {
                    using (Brush arka = new SolidBrush(Color.FromArgb(245, 215, 150)))
                    {
                        e.Graphics.FillRectangle(arka, 0, 0, kapat.Width, kapat.Height);
                    }
                }
                using (Pen kalem = new Pen(ustunde ? Color.FromArgb(200, 40, 40) : Color.FromArgb(120, 80, 0), 2F))
                {
                    // The X is two diagonals inset 8 px horizontally and 7 px vertically from the
                    // panel edges.
                    int p = 8, u = 7, sag = kapat.Width - 8, alt = kapat.Height - 7;
                    e.Graphics.DrawLine(kalem, p, u, sag, alt);
                    e.Graphics.DrawLine(kalem, sag, u, p, alt);
                }
            };
            kapat.MouseEnter += (s, e) => { ustunde = true; kapat.Invalidate(); };
            kapat.MouseLeave += (s, e) => { ustunde = false; kapat.Invalidate(); };
            kapat.Click += (s, e) => { Cik(); };
            icerik.Controls.Add(kapat);

            // Docking starts from the last added control: logo takes the far left, the spacer
            // comes next, the title docks on top, and the message fills the rest.
            icerik.Controls.Add(metinE);
            icerik.Controls.Add(baslikE);
            icerik.Controls.Add(ayirac);
            icerik.Controls.Add(logo);
            Controls.Add(icerik);
            kapat.Location = new Point(icerik.ClientSize.Width - kapat.Width - 4, 4);
            // Brought to the front so the docked labels are not drawn over it.
            kapat.BringToFront();

            zamanlayici.Tick += (s, e) => { Adimla(); };
        }

        protected override bool ShowWithoutActivation { get { return true; } }

        protected override CreateParams CreateParams
        {
            get
            {
                CreateParams p = base.CreateParams;
                // No-activate keeps focus where it was, tool-window keeps it out of the taskbar
                // and Alt+Tab, and topmost keeps it above other windows.
                p.ExStyle |= 0x08000000 /* WS_EX_NOACTIVATE */ | 0x00000080 /* WS_EX_TOOLWINDOW */ | 0x00000008 /* WS_EX_TOPMOST */;
                return p;
            }
        }

        public void Kaydir()
        {
            alan = Screen.PrimaryScreen.WorkingArea;
            // Example: a working area ending at x 1920 with the 420 px width gives hedefX 1488.
            // The form starts at 1920, just off-screen, and reaches 1488 after 18 ticks of 24 px.
            hedefX = alan.Right - Width - Bosluk;
            Location = new Point(alan.Right, alan.Bottom - Height - Bosluk);
            Show();
            durum = 0;
            zamanlayici.Start();
        }

        private void Adimla()
        {
            if (durum == 0)
            {
                // Math.Max clamps the last step, so the form stops exactly on hedefX even when the
                // distance is not a multiple of Adim.
                int yeni = Math.Max(hedefX, Left - Adim);
                Left = yeni;
                // The timer is stopped while resting; durum 1 has no work on a tick.
                if (yeni == hedefX) { durum = 1; zamanlayici.Stop(); }
            }
            else if (durum == 2)
            {
                Left += Adim;
                // Once the left edge passes the working area's right edge the form is fully out of
                // view and is closed.
                if (Left >= alan.Right) { Kapan(); }
            }
        }

        private void Cik()
        {
            // Repeat clicks during the exit are ignored. A click while still entering simply
            // reverses direction on the next tick.
            if (durum == 2) { return; }
            durum = 2;
            zamanlayici.Start();
        }

        private void Kapan()
        {
            zamanlayici.Stop();
            Close();
        }

        protected override void Dispose(bool disposing)
        {
            // The timer is not in a components container, so it is disposed here explicitly.
            if (disposing) { zamanlayici.Dispose(); }
            base.Dispose(disposing);
        }
    }
}
