/*
 * Holds the shared palette and fonts as static readonly values, and builds themed buttons, card
 * panels, labels, dropdowns, separators and rounded paths from them. Uygula walks a control tree
 * through GezVeUygula and styles each known control type. It skips any control tagged "temaDisi"
 * together with its children. Forms also get an icon that is read once from an embedded resource
 * and then cached. The fonts are single shared instances, so disposing one affects every control
 * that uses it.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace ShopierPanel.UI
{
    // Shopier panelin görünüm çizgisine uygun; mavi vurgu, açık gri zemin, düz köşeler.
    // Yeni bir bileşen eklerken bu dosyanın üzerinden renk almak gerekir; aksi halde
    // tema değiştiğinde o kısım eski kalır.
    public static class Tema
    {
        // Kenar çubuğu koyu zemin üzerinde durur; ana alanın yazı rengi orada okunmaz.
        // Kenar çubuğu bunlarla çizilir, ana alandaki rengi etkilemez.
        public static readonly Color Kenar = Color.FromArgb(27, 38, 59);
        public static readonly Color KenarSecili = Color.FromArgb(45, 62, 95);
        public static readonly Color KenarUzerinde = Color.FromArgb(37, 51, 78);
        public static readonly Color KenarYazi = Color.FromArgb(215, 222, 235);
        public static readonly Color KenarYaziSolgun = Color.FromArgb(140, 152, 172);

        /// <summary>
        /// Main-area background, card fill, border line and text colours; in Uygula, Zemin replaces
        /// the default system colour on panels.
        /// </summary>
        public static readonly Color Zemin = Color.FromArgb(245, 247, 250);
        public static readonly Color Kart = Color.White;
        public static readonly Color Cizgi = Color.FromArgb(224, 228, 235);
        public static readonly Color Yazi = Color.FromArgb(33, 41, 54);
        public static readonly Color YaziSolgun = Color.FromArgb(82, 92, 107);

        public static readonly Color Vurgu = Color.FromArgb(0, 113, 197);
        public static readonly Color VurguKoyu = Color.FromArgb(0, 94, 166);

        /// <summary>
        /// Status colours, chosen by name through DurumRengi.
        /// </summary>
        public static readonly Color Basarili = Color.FromArgb(22, 137, 87);
        public static readonly Color Uyari = Color.FromArgb(181, 118, 20);
        public static readonly Color Hata = Color.FromArgb(191, 54, 54);

        public static readonly Color SatirAlternatif = Color.FromArgb(250, 251, 253);

        private const string AnaFont = "Segoe UI";

        /// <summary>
        /// Created once and shared by every control that takes them.
        /// </summary>
        public static readonly Font Normal = new Font(AnaFont, 9f);
        public static readonly Font Kucuk = new Font(AnaFont, 8.25f);
        public static readonly Font Kalin = new Font(AnaFont, 9f, FontStyle.Bold);
        public static readonly Font BolumBasligi = new Font(AnaFont, 10.5f, FontStyle.Bold);
        public static readonly Font SayfaBasligi = new Font(AnaFont, 14f, FontStyle.Bold);
        public static readonly Font Tekgenislik = new Font("Consolas", 9f);

        /// <summary>
        /// Filled with Vurgu and without a border; DugmeBicimle recognises a button by this exact
        /// fill and keeps its colours and font.
        /// </summary>
        public static Button BirincilDugme(string metin, int genislik = 130, int yukseklik = 30)
        {
            Button d = new Button();
            d.Text = metin;
            d.Size = new Size(genislik, yukseklik);
            d.FlatStyle = FlatStyle.Flat;
            d.BackColor = Vurgu;
            d.ForeColor = Color.White;
            d.Font = Kalin;
            d.Cursor = Cursors.Hand;
            d.UseVisualStyleBackColor = false;
            d.FlatAppearance.BorderSize = 0;
            d.FlatAppearance.MouseOverBackColor = VurguKoyu;
            d.FlatAppearance.MouseDownBackColor = VurguKoyu;
            // Disabled styling is attached here, so the button greys out when Enabled turns false
            // and gets Vurgu back when it turns true.
            DevredisiTakip(d, Vurgu);
            return d;
        }

        public static Button IkincilDugme(string metin, int genislik = 130, int yukseklik = 30)
        {
            Button d = new Button();
            d.Text = metin;
            d.Size = new Size(genislik, yukseklik);
            d.FlatStyle = FlatStyle.Flat;
            d.BackColor = Kart;
            d.ForeColor = Yazi;
            d.Font = Normal;
            d.Cursor = Cursors.Hand;
            d.UseVisualStyleBackColor = false;
            d.FlatAppearance.BorderSize = 1;
            d.FlatAppearance.BorderColor = Cizgi;
            d.FlatAppearance.MouseOverBackColor = Color.FromArgb(240, 244, 249);
            DevredisiTakip(d, Kart);
            return d;
        }

        /// <summary>
        /// Built as a secondary button with its text in Hata.
        /// </summary>
        public static Button TehlikeDugme(string metin, int genislik = 130, int yukseklik = 30)
        {
            Button d = IkincilDugme(metin, genislik, yukseklik);
            d.ForeColor = Hata;
            return d;
        }

        // Düğmenin pasif halini elle renklemek gerekiyor; düz düğmede WinForms'un
        // varsayılan pasif görünümü zeminde neredeyse hiç görünmüyor.
        private static void DevredisiTakip(Button d, Color acikRenk)
        {
            Color yazi = d.ForeColor;
            // Runs on every change of Enabled. The text colour it restores is the one the button
            // had just before it was last disabled.
            d.EnabledChanged += delegate
            {
                if (d.Enabled)
                {
                    d.BackColor = acikRenk;
                    d.ForeColor = yazi;
                    d.Cursor = Cursors.Hand;
                }
                else
                {
                    yazi = d.ForeColor;
                    d.BackColor = Color.FromArgb(238, 240, 244);
                    d.ForeColor = Color.FromArgb(158, 165, 176);
                    d.Cursor = Cursors.Default;
                }
            };
        }

        public static Panel KartPanel()
        {
            Panel p = new Panel();
            p.BackColor = Kart;
            p.Padding = new Padding(16);
            // Draws a one-pixel border on each paint. The far edges are at Width - 1 and Height -
            // 1 because DrawRectangle covers one pixel more than the size given, so a 200 x 100
            // panel is outlined on pixels 0–199 and 0–99.
            p.Paint += delegate(object s, PaintEventArgs e)
            {
                // A new pen is made for each paint and released straight after drawing.
                using (Pen kalem = new Pen(Cizgi))
                {
                    e.Graphics.DrawRectangle(kalem, 0, 0, p.Width - 1, p.Height - 1);
                }
            };
            return p;
        }

        public static Label BolumEtiketi(string metin)
        {
            Label l = new Label();
            l.Text = metin;
            l.AutoSize = true;
            l.Font = BolumBasligi;
            l.ForeColor = Yazi;
            return l;
        }

        public static Label SolgunEtiket(string metin)
        {
            Label l = new Label();
            l.Text = metin;
            l.AutoSize = true;
            l.Font = Kucuk;
            l.ForeColor = YaziSolgun;
            return l;
        }

        public static Color DurumRengi(string tur)
        {
            // Any other value, including null, gives the muted text colour.
            switch (tur)
            {
                case "basarili": return Basarili;
                case "uyari": return Uyari;
                case "hata": return Hata;
                default: return YaziSolgun;
            }
        }

        // Izgara görünümünü tek yerden şekillendirir; tek tek aynı ayarları tekrarlamayalım.
        public static void Izgara(DataGridView izgara)
        {
            if (izgara == null)
            {
                return;
            }
            izgara.BackgroundColor = Kart;
            izgara.BorderStyle = BorderStyle.None;
            // Only horizontal lines are drawn between rows, and the row headers are hidden.
            izgara.CellBorderStyle = DataGridViewCellBorderStyle.SingleHorizontal;
            izgara.GridColor = Cizgi;
            izgara.EnableHeadersVisualStyles = false;
            izgara.RowHeadersVisible = false;
            izgara.AllowUserToResizeRows = false;
            izgara.ColumnHeadersHeight = 34;
            // With DisableResizing the header stays at exactly 34 px.
            izgara.ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.DisableResizing;
            izgara.ColumnHeadersDefaultCellStyle.BackColor = Color.FromArgb(247, 249, 252);
            izgara.ColumnHeadersDefaultCellStyle.ForeColor = YaziSolgun;
            izgara.ColumnHeadersDefaultCellStyle.Font = Kalin;
            izgara.ColumnHeadersDefaultCellStyle.Padding = new Padding(8, 0, 4, 0);
            // The header's selection colours equal its normal colours, so selecting a column does
            // not highlight its header.
            izgara.ColumnHeadersDefaultCellStyle.SelectionBackColor = Color.FromArgb(247, 249, 252);
            izgara.ColumnHeadersDefaultCellStyle.SelectionForeColor = YaziSolgun;
            izgara.DefaultCellStyle.Font = Normal;
            izgara.DefaultCellStyle.ForeColor = Yazi;
            izgara.DefaultCellStyle.BackColor = Kart;
            izgara.DefaultCellStyle.Padding = new Padding(8, 0, 4, 0);
            izgara.DefaultCellStyle.SelectionBackColor = Color.FromArgb(222, 236, 250);
            izgara.DefaultCellStyle.SelectionForeColor = Yazi;
            izgara.AlternatingRowsDefaultCellStyle.BackColor = SatirAlternatif;
            izgara.AlternatingRowsDefaultCellStyle.SelectionBackColor = Color.FromArgb(222, 236, 250);
            izgara.AlternatingRowsDefaultCellStyle.SelectionForeColor = Yazi;
            izgara.RowTemplate.Height = 28;
        }

        private static Icon _simge;
        private static bool _simgeArandi;

        // Simge gömülü kaynaktan bir kez okunur; bulunamazsa null kalır.
        public static Icon Simge
        {
            get
            {
                // The flag is set before loading, so a missing resource or a failed read is tried
                // only once and null is returned from then on.
                if (_simgeArandi)
                {
                    return _simge;
                }
                _simgeArandi = true;
                try
                {
                    using (System.IO.Stream akim = typeof(Tema).Assembly.GetManifestResourceStream(
                               "ShopierPanel.UI.Varliklar.shopierpanel.ico"))
                    {
                        if (akim != null)
                        {
                            // This single cached Icon is given to every form.
                            _simge = new Icon(akim);
                        }
                    }
                }
                catch (Exception)
                {
                    // Windows.Forms'un varsayılan simgesine düşeriz.
                    _simge = null;
                }
                return _simge;
            }
        }

        public static void SimgeUygula(Form form)
        {
            if (form == null)
            {
                return;
            }
            Icon s = Simge;
            if (s != null)
            {
                // A form keeps its own icon when none could be loaded.
                form.Icon = s;
            }
        }

        private static void AcilirBicimle(ComboBox k)
        {
            if ("temaDisi".Equals(k.Tag)) return;
            k.Font = Normal;
            k.FlatStyle = FlatStyle.Standard;
            k.BackColor = Tema.Kart;
            k.ForeColor = Tema.Yazi;
            if (k.DropDownStyle == ComboBoxStyle.DropDownList)
            {
                k.Cursor = Cursors.Hand;
            }
            // Item height is raised to at least 18, and the list is capped at 12 visible rows: a
            // box set to 20 rows shows 12, while one set to 8 keeps 8.
            if (k.ItemHeight < 18)
            {
                k.ItemHeight = 18;
            }
            if (k.MaxDropDownItems > 12)
            {
                k.MaxDropDownItems = 12;
            }
        }

        /// <summary>Açılır kutuyu tek yerden kurar. 'salt' = true ise yalnız listeden seçilir
        /// (DropDownList), false ise değer elle de yazılabilir (DropDown).</summary>
        public static ComboBox Acilir(int genislik = 160, bool salt = true)
        {
            ComboBox k = new ComboBox();
            k.Width = genislik;
            // When salt is true, AcilirBicimle also gives the box a hand cursor.
            k.DropDownStyle = salt ? ComboBoxStyle.DropDownList : ComboBoxStyle.DropDown;
            AcilirBicimle(k);
            return k;
        }

        // Denetimi ve bütün çocuklarını temaya uydurur; "temaDisi" etiketli olanlara dokunmaz.
        public static void Uygula(Control ana)
        {
            // The icon is applied before the Tag check, so even a form tagged "temaDisi" gets it.
            // A tagged control is skipped together with all its children.
            Form f = ana as Form;
            if (f != null)
            {
                SimgeUygula(f);
            }
            if (ana == null || "temaDisi".Equals(ana.Tag))
            {
                return;
            }
            DataGridView izgara = ana as DataGridView;
            // The first matching type wins and returns. A Button is styled but its children are
            // not visited; every other handled type is visited.
            if (izgara != null) { Izgara(izgara); GezVeUygula(ana); return; }
            Button d = ana as Button;
            if (d != null) { DugmeBicimle(d); return; }
            TextBox t = ana as TextBox;
            if (t != null)
            {
                t.Font = t.Multiline ? Normal : Normal;
                t.BorderStyle = BorderStyle.FixedSingle;
                if (!t.ReadOnly) t.BackColor = Kart;
                GezVeUygula(ana);
                return;
            }
            ComboBox k = ana as ComboBox;
            if (k != null) { AcilirBicimle(k); GezVeUygula(ana); return; }
            CheckBox x = ana as CheckBox;
            if (x != null) { x.Font = Normal; x.ForeColor = Yazi; x.FlatStyle = FlatStyle.System; GezVeUygula(ana); return; }
            RadioButton r = ana as RadioButton;
            if (r != null) { r.Font = Normal; r.ForeColor = Yazi; r.FlatStyle = FlatStyle.System; GezVeUygula(ana); return; }
            DateTimePicker dt = ana as DateTimePicker;
            if (dt != null) { dt.Font = Normal; dt.CalendarForeColor = Yazi; dt.CalendarTitleBackColor = Vurgu; dt.CalendarTitleForeColor = Color.White; GezVeUygula(ana); return; }
            NumericUpDown n = ana as NumericUpDown;
            if (n != null) { n.Font = Normal; n.BorderStyle = BorderStyle.FixedSingle; n.BackColor = Kart; GezVeUygula(ana); return; }
            Label l = ana as Label;
            if (l != null)
            {
                // Only small regular labels are reset: 8.25 pt regular becomes Normal, while any
                // bold label, such as one at 10.5 pt bold, keeps its font.
                if (l.Font == null || (l.Font.Size < 9.4f && !l.Font.Bold)) l.Font = Normal;
                GezVeUygula(ana);
                return;
            }
            ListView v = ana as ListView;
            if (v != null) { v.Font = Normal; v.BorderStyle = BorderStyle.FixedSingle; v.BackColor = Kart; GezVeUygula(ana); return; }
            TabControl tab = ana as TabControl;
            if (tab != null) { tab.Font = Normal; GezVeUygula(ana); return; }
            UserControl u = ana as UserControl;
            // UserControls and Panels are recoloured only while their background is still the
            // system default, so an explicit colour is kept.
            if (u != null && u.BackColor == SystemColors.Control) u.BackColor = Zemin;
            Panel pa = ana as Panel;
            if (pa != null && pa.BackColor == SystemColors.Control) pa.BackColor = Zemin;
            GezVeUygula(ana);
        }

        /// <summary>
        /// Each child goes through the same type checks, so the whole tree below ana is covered.
        /// </summary>
        private static void GezVeUygula(Control ana)
        {
            foreach (Control cocuk in ana.Controls)
            {
                Uygula(cocuk);
            }
        }

        private static void DugmeBicimle(Button d)
        {
            if ("temaDisi".Equals(d.Tag)) return;
            d.FlatStyle = FlatStyle.Flat;
            // The cursor reflects the Enabled state at the moment of theming.
            d.Cursor = d.Enabled ? Cursors.Hand : Cursors.Default;
            d.UseVisualStyleBackColor = false;
            // A button filled with Vurgu keeps its colours, font, border and hover settings.
            if (d.BackColor == Vurgu) return;
            d.FlatAppearance.BorderSize = 1;
            d.FlatAppearance.BorderColor = Cizgi;
            d.FlatAppearance.MouseOverBackColor = Color.FromArgb(240, 244, 249);
            d.BackColor = Kart;
            // A danger button keeps its Hata text.
            if (d.ForeColor != Hata) d.ForeColor = Yazi;
            d.Font = Normal;
        }

        /// <summary>
        /// A one-pixel line docked to the top of its parent.
        /// </summary>
        public static Panel Ayirici()
        {
            return new Panel
            {
                Height = 1,
                Dock = DockStyle.Top,
                BackColor = Cizgi
            };
        }

        /// <summary>Verilen alan için köşeleri yuvarlatılmış bir yol üretir.</summary>
        public static System.Drawing.Drawing2D.GraphicsPath YumusakKose(Rectangle alan, int yaricap)
        {
            System.Drawing.Drawing2D.GraphicsPath yol = new System.Drawing.Drawing2D.GraphicsPath();
            // Each corner arc sits in a square whose side is twice the radius. For (0,0,100,40)
            // with radius 8 the squares start at (0,0), (84,0), (84,24) and (0,24) and sweep 90°
            // from 180°, 270°, 0° and 90°. Consecutive arcs are joined by straight edges,
            // CloseFigure adds the left side, and the caller owns the returned path.
            int cap = yaricap * 2;
            yol.AddArc(alan.X, alan.Y, cap, cap, 180f, 90f);
            yol.AddArc(alan.Right - cap, alan.Y, cap, cap, 270f, 90f);
            yol.AddArc(alan.Right - cap, alan.Bottom - cap, cap, cap, 0f, 90f);
            yol.AddArc(alan.X, alan.Bottom - cap, cap, cap, 90f, 90f);
            yol.CloseFigure();
            return yol;
        }
    }
}
