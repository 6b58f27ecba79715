/*
 * Shows a status window for the running program. The constructor builds a two-column table of
 * labelled values, a device list and an event list once. Yenile then rewrites every label and both
 * lists from a CekirdekDurumu snapshot and a list of log lines, each time it is called.
 * SunucuMetni and FaturaMetni turn status codes and counters into the texts shown. Closing the
 * window with its X only hides it; Kapat sets a flag first, so the close after it really goes
 * through.
 */
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using Newtonsoft.Json.Linq;
using WelvaNix.Cekirdek;

namespace WelvaNix
{
    /// <summary>
    /// Tray simgesindeki "Durum"un penceresi: firma, sunucu bağlantısı, jetonlar, yerel adres, kuyruk, fatura
    /// durumu, panelden gelen cihazlar ve son olaylar burada görünür. Kapatılınca uygulama kapanmaz, sadece
    /// gizlenir (simge arka plana iner).
    /// </summary>
    internal sealed class DurumPenceresi : Form
    {
        private readonly Label firma = Etiket();
        private readonly Label sunucu = Etiket();
        private readonly Label jeton = Etiket();
        /// <summary>
        /// Hidden until Yenile receives a certificate warning, then shown above the table.
        /// </summary>
        private readonly Label sertifika = new Label { AutoSize = true, Dock = DockStyle.Top, Padding = new Padding(12, 8, 12, 0), ForeColor = Color.FromArgb(180, 30, 40), Visible = false };
        private readonly Label program = Etiket();
        private readonly Label yerel = Etiket();
        private readonly Label kuyruk = Etiket();
        private readonly Label fatura = Etiket();
        private readonly ListView cihazlar = new ListView();
        private readonly ListBox olaylar = new ListBox();
        /// <summary>
        /// Set only by Kapat; while false, a close started by the user is turned into Hide in
        /// OnFormClosing.
        /// </summary>
        private bool gercektenKapat;

        public DurumPenceresi()
        {
            Text = "WelvaNix " + Surum.Metin;
            Icon = Simgeler.Uygulama();
            StartPosition = FormStartPosition.CenterScreen;
            AutoScaleMode = AutoScaleMode.Font;
            Font = new Font("Segoe UI", 9F);
            ClientSize = new Size(720, 520);
            MinimumSize = new Size(560, 420);
            ShowInTaskbar = true;
            MaximizeBox = false;

            var tablo = new TableLayoutPanel { Dock = DockStyle.Top, AutoSize = true, ColumnCount = 2, Padding = new Padding(10, 10, 10, 4) };
            tablo.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            tablo.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            // With ColumnCount 2, each Satir call fills one row (name label, then value label), so
            // the call order is the row order.
            Satir(tablo, "Firma", firma);
            Satir(tablo, "Sunucu", sunucu);
            Satir(tablo, "Jeton", jeton);
            Satir(tablo, "Yerel adres", yerel);
            Satir(tablo, "Kuyruk", kuyruk);
            Satir(tablo, "Fatura", fatura);
            Satir(tablo, "Program", program);

            cihazlar.View = View.Details;
            cihazlar.FullRowSelect = true;
            cihazlar.HeaderStyle = ColumnHeaderStyle.Nonclickable;
            cihazlar.Dock = DockStyle.Fill;
            cihazlar.Columns.Add("No", 50);
            cihazlar.Columns.Add("Ad", 130);
            cihazlar.Columns.Add("Sicil / Seri No", 115);
            cihazlar.Columns.Add("Marka", 90);
            cihazlar.Columns.Add("Yol", 60);
            cihazlar.Columns.Add("Kısımlar", 110);
            cihazlar.Columns.Add("Durum", 150);

            olaylar.Dock = DockStyle.Fill;
            olaylar.IntegralHeight = false;
            olaylar.HorizontalScrollbar = true;

            var cihazKutusu = new GroupBox { Text = "Cihazlar (panelden)", Dock = DockStyle.Fill, Padding = new Padding(6) };
            cihazKutusu.Controls.Add(cihazlar);
            var olayKutusu = new GroupBox { Text = "Son olaylar", Dock = DockStyle.Fill, Padding = new Padding(6) };
            olayKutusu.Controls.Add(olaylar);

            var bolme = new SplitContainer { Dock = DockStyle.Fill, Orientation = Orientation.Horizontal, Padding = new Padding(10, 0, 10, 10) };
            bolme.Panel1.Controls.Add(cihazKutusu);
            bolme.Panel2.Controls.Add(olayKutusu);

            // Docking works from the last added control to the first. So sertifika takes the very
            // top, tablo sits under it, and bolme fills what is left; adding bolme first is what
            // keeps the Top controls from being covered.
            Controls.Add(bolme);
            Controls.Add(tablo);
            Controls.Add(sertifika);
            // The panel height is only final once the form is laid out and shown, so the splitter
            // is set here to half of it; a 400 px high split gets the divider at 200.
            Shown += (s, e) => { bolme.SplitterDistance = bolme.Height / 2; };
        }

        public void Yenile(CekirdekDurumu d, IList<GunlukSatiri> son)
        {
            // A null FirmaId means no device list has arrived yet, so a placeholder is shown
            // instead of name and id.
            firma.Text = d.FirmaId == null
                ? "— (cihaz listesi henüz alınmadı)"
                : d.FirmaAd + " (" + d.FirmaId + ")" + (d.Bulut == "welvanix" ? " · bulut POS welvanix.net'te: adisyon açılmaz" : "");
            // The server text gets extra parts only when they exist: a warning when the panel
            // address was overridden, and the list time in a fixed culture-independent format.
            sunucu.Text = SunucuMetni(d.Sunucu, d.YetkiKodu)
                + (d.EzikPanelAdresi == null ? "" : " · DİKKAT: panel adresi ortam değişkeniyle ezildi: " + d.EzikPanelAdresi)
                + (d.ListeZamani == null ? "" : " · liste " + d.ListeZamani.Value.ToString("dd.MM HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture));
            // The first colour is used only when the server is connected and the address is not
            // overridden; every other case gets the second colour.
            sunucu.ForeColor = d.Sunucu == "bagli" && d.EzikPanelAdresi == null ? Color.FromArgb(30, 120, 50) : Color.FromArgb(170, 110, 0);

            var alinanlar = new List<string>();
            // Only tokens whose Var is true are listed, by program name; when none are, a fixed
            // explanation is shown instead.
            foreach (var j in d.Jetonlar)
            {
                if (j.Var) { alinanlar.Add(j.Program); }
            }
            jeton.Text = alinanlar.Count == 0
                ? "yok — POS programı jetonunu göndermedi (ya da panel reddetti)"
                : string.Join(", ", alinanlar) + " (programın kendi jetonu)";

            sertifika.Text = d.SertifikaUyarisi ?? "";
            sertifika.Visible = d.SertifikaUyarisi != null;
            program.Text = "sürüm " + Surum.Metin + (d.Guncelleme == null ? "" : " · güncelleme: " + d.Guncelleme);
            // An error text, when present, replaces the address and switches the label to the
            // error colour.
            yerel.Text = d.YerelHata ?? d.YerelAdres;
            yerel.ForeColor = d.YerelHata == null ? SystemColors.ControlText : Color.FromArgb(180, 30, 40);
            // Each counter is appended only when it is non-zero, joined by " · ". For example, 3
            // pending commands, 0 broken files and 2 wired devices give "3 komut panele
            // gönderilmeyi bekliyor · 2 kablolu cihaz"; all zeros give just "boş".
            kuyruk.Text = (d.BekleyenKomut == 0 ? "boş" : d.BekleyenKomut + " komut panele gönderilmeyi bekliyor")
                + (d.BozukKomut == 0 ? "" : " · " + d.BozukKomut + " okunamayan dosya kuyruk\\bozuk klasöründe (elle bakılmalı)")
                + (d.KabloluCihaz == 0 ? "" : " · " + d.KabloluCihaz + " kablolu cihaz")
                + (d.BekleyenFis == 0 ? "" : " · " + d.BekleyenFis + " fiş panele gidecek")
                + (d.BelirsizFis == 0 ? "" : " · " + d.BelirsizFis + " fiş BELİRSİZ (kasada karar)")
                + (d.GonderilemeyenFis == 0 ? "" : " · " + d.GonderilemeyenFis + " fiş gönderilemedi (elle bakılmalı)");
            fatura.Text = FaturaMetni(d.TeknoFatura, d.Fatura);
            // Rejected invoices take precedence: any Reddedilen above zero picks the first colour
            // even when TeknoFatura is on.
            fatura.ForeColor = d.Fatura != null && d.Fatura.Reddedilen > 0 ? Color.FromArgb(170, 110, 0)
                : d.TeknoFatura == true ? Color.FromArgb(30, 120, 50) : SystemColors.ControlText;

            // The device list is cleared and rebuilt on each call, with redrawing suspended in
            // between, so the current selection does not survive a refresh.
            cihazlar.BeginUpdate();
            cihazlar.Items.Clear();
            foreach (JObject c in d.Cihazlar)
            {
                // A missing or null "kullanilabilir" counts as unusable, because only an explicit
                // true passes this test.
                bool tam = c.Value<bool?>("kullanilabilir") == true;
                string yol = (string)c["yol"];
                // A usable device whose yol is "TSM" shows "hazır". Another usable device shows
                // its wired state, and an unusable one shows its reason; both fall back to "?"
                // when the field is missing.
                string durum = tam ? (yol == "TSM" ? "hazır" : "kablolu: " + ((string)c["kabloluDurum"] ?? "?"))
                                   : "kullanılamaz (" + ((string)c["neden"] ?? "?") + ")";
                // "kisimlar" is shown only when it is a JSON array, joined with commas; any other
                // value leaves the cell empty.
                var kisimlar = c["kisimlar"] as JArray;
                var satir = new ListViewItem(new[]
                {
                    (string)c["cihazId"], (string)c["ad"], (string)c["kimlik"] ?? "", (string)c["marka"], yol,
                    kisimlar == null ? "" : string.Join(", ", kisimlar.Values<string>()),
                    durum
                });
                if (!tam) { satir.ForeColor = SystemColors.GrayText; }
                cihazlar.Items.Add(satir);
            }
            cihazlar.EndUpdate();

            olaylar.BeginUpdate();
            olaylar.Items.Clear();
            // The list is walked backwards, so the last element of son ends up at the top of the
            // box.
            for (int i = son.Count - 1; i >= 0; i--) { olaylar.Items.Add(son[i].ToString()); }
            olaylar.EndUpdate();
        }

        /// <summary>
        /// <paramref name="o"/> yoksa yalnız TeknoFatura durumu yazılır.
        /// </summary>
        private static string FaturaMetni(bool? teknoFatura, FaturaOzeti o)
        {
            // The three-way flag picks the base text: true, false, or null while no answer has
            // come from the panel.
            string taban = teknoFatura == true
                ? "TeknoFatura açık — online sipariş faturaları bu programdan panele gider"
                : teknoFatura == false ? "TeknoFatura kapalı — kasa faturayı kendi ayarındaki yoldan keser"
                : "panelden bilgi bekleniyor";
            if (o == null) { return taban; }
            // As in the queue text, each part is added only when its count or time is present; a
            // summary with every count zero and no time leaves just the base text.
            return taban
                + (o.Bugun == 0 ? "" : " · bugün " + o.Bugun + " fatura")
                + (o.SonZaman == null ? "" : " · son " + o.SonZaman.Value.ToString("dd.MM HH:mm", System.Globalization.CultureInfo.InvariantCulture) + " (" + o.SonDurum + ")")
                + (o.Bekleyen == 0 ? "" : " · " + o.Bekleyen + " panele gönderilmeyi bekliyor")
                + (o.Reddedilen == 0 ? "" : " · bugün " + o.Reddedilen + " reddedildi (günlüğe bakın)");
        }

        private static string SunucuMetni(string s, string yetkiKodu)
        {
            // Any code other than the four handled here, including null, falls through to
            // "ulaşılamıyor".
            if (s == "bagli") { return "bağlı"; }
            if (s == "yetki-yok")
            {
                return "panel yetki vermedi (" + yetkiKodu + ") — bilgisayar panelde onaylı mı, iptal mi edildi bakın";
            }
            if (s == "jeton-yok")
            {
                return "jeton yok — POS programı kendi jetonunu göndermedi ya da panel reddetti"
                    + " (SiparişMatik: bilgisayar panelde onaylı mı; CTR: teknik servis jetonu girmeli)";
            }
            if (s == "sertifika")
            {
                return "TLS sertifikası doğrulanamadı — ISRG Root X1 kök sertifikası eksik olabilir"
                    + " (Windows 7: WelvaNix.exe /kur ile ekleyin), saat / tarih doğru mu";
            }
            return "ulaşılamıyor";
        }

        private static Label Etiket()
        {
            return new Label { AutoSize = true, Margin = new Padding(3, 3, 3, 3) };
        }

        private static void Satir(TableLayoutPanel t, string ad, Label deger)
        {
            t.Controls.Add(new Label { Text = ad + ":", AutoSize = true, Margin = new Padding(3, 3, 12, 3), Font = new Font("Segoe UI", 9F, FontStyle.Bold) });
            t.Controls.Add(deger);
        }

        /// <summary>Gerçekten kapat (uygulama çıkışı). Normal X tuşu yalnız gizler.</summary>
        public void Kapat() { gercektenKapat = true; Close(); }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // Only a user-started close is swallowed; other close reasons, such as system
            // shutdown, and a close after Kapat, go through to the base handler.
            if (!gercektenKapat && e.CloseReason == CloseReason.UserClosing)
            {
                e.Cancel = true;
                Hide();
                return;
            }
            base.OnFormClosing(e);
        }
    }
}
