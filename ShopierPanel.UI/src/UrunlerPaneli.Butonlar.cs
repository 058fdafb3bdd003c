/*
 * Builds a product panel over a local mirror database of the store's products. A toolbar starts a
 * quick or full sync, a filter row and pager feed Tazele, and a grid with a side preview shows the
 * current page. Every action first checks Oturum.Etkin, then works through a fresh UrunDepo on the
 * session's database; after a successful change it writes the result to the mirror and calls
 * Tazele so the grid matches. Listing, counting, bulk rules and Excel export all read the filter
 * controls only through FiltreKur, so they use the same criteria. The fields _sayfa, _toplam and
 * _onizlemeUrl carry paging and preview state between handlers, while _iptalKaynak exists only for
 * one sync so that both the Cancel button and the loading overlay can stop it.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using ShopierPanel.Ayarlar;
using ShopierPanel.Lisans;
using ShopierPanel.Veri;
using ShopierPanel.Yukleme;

namespace ShopierPanel.UI
{
    /// <summary>
    /// The constructor only builds the layout; no data is loaded until OturumTazele sees an open
    /// session.
    /// </summary>
    public class UrunlerPaneli : UserControl
    {
        /// <summary>
        /// Rows per grid page, which Tazele turns into offsets: 450 matching products give
        /// ceil(450/200) = 3 pages, and page 3 starts at offset 400 with 50 rows.
        /// </summary>
        private const int SayfaBoyu = 200;

        private Button _btnHizli;
        private Button _btnTam;
        private Button _btnIptal;
        private Button _btnAktar;
        private Button _btnYeni;
        private Button _btnDuzenle;
        private Button _btnIceAktar;
        private Button _btnSil;
        private Button _btnKural;
        private TextBox _txtArama;
        private ComboBox _cmbTip;
        private ComboBox _cmbStok;
        private ComboBox _cmbGorsel;
        private CheckBox _chkVaryasyonlu;
        private DataGridView _tablo;
        private PictureBox _onizleme;
        private Label _onizlemeBilgi;
        /// <summary>
        /// URL of the image the preview last requested. It is compared after the await in
        /// OnizlemeyiGuncelle, and it lets a reselected product with the same first image skip
        /// another download.
        /// </summary>
        private string _onizlemeUrl;
        private ProgressBar _cubuk;
        private Label _lblDurum;
        private Label _lblSayac;
        private Button _btnOnceki;
        private Button _btnSonraki;
        private Label _lblSayfa;
        /// <summary>
        /// Created at the start of each sync, then disposed and set to null in that sync's finally
        /// block. The Cancel button and OrtuIptal check it for null, so cancel requests outside a
        /// sync do nothing.
        /// </summary>
        private CancellationTokenSource _iptalKaynak;
        /// <summary>
        /// Count of mirrored products that match the current filter; Tazele sets it and derives the
        /// page count from it.
        /// </summary>
        private int _toplam;
        /// <summary>
        /// One-based current page. Filter changes reset it to 1, and Tazele clamps it to the last
        /// page.
        /// </summary>
        private int _sayfa = 1;

        public UrunlerPaneli()
        {
            KurYerlesim();
        }

        private void KurYerlesim()
        {
            // With docking, the control added last to a container is docked to its edge first, so
            // the Controls.Add order further down decides which strips sit outermost.
            var ust = new Panel { Dock = DockStyle.Top, Height = 78 };
            var butonSatiri = new Panel { Dock = DockStyle.Top, Height = 38 };
            var senkronPanel = new Panel { Dock = DockStyle.Left, Width = 300 };

            _btnHizli = Tema.IkincilDugme("Hızlı senkron", 116, 28);
            _btnHizli.Location = new Point(0, 4);
            // Quick sync passes true as etagKullan; the overlay text for this case says only
            // changed pages are checked.
            _btnHizli.Click += async (s, e) => await SenkronlaAsync(true);

            _btnTam = Tema.IkincilDugme("Tam senkron", 106, 28);
            _btnTam.Location = new Point(120, 4);
            _btnTam.Click += async (s, e) => await SenkronlaAsync(false);

            _btnIptal = Tema.IkincilDugme("İptal", 64, 28);
            _btnIptal.Location = new Point(230, 4);
            // Enabled only while a sync runs: SenkronlaAsync switches it on, and its finally block
            // switches it off.
            _btnIptal.Enabled = false;
            _btnIptal.Click += (s, e) => { if (_iptalKaynak != null) _iptalKaynak.Cancel(); };

            senkronPanel.Controls.AddRange(new Control[] { _btnHizli, _btnTam, _btnIptal });

            var cubukPanel = new Panel { Dock = DockStyle.Fill, Padding = new Padding(8, 9, 8, 9) };
            _cubuk = new ProgressBar { Dock = DockStyle.Fill, Maximum = 100 };
            cubukPanel.Controls.Add(_cubuk);

            _btnAktar = Tema.IkincilDugme("Excel'e aktar", 118, 28);
            // The export, import and bulk-rule buttons start disabled, and OturumTazele enables
            // them once a session is open.
            _btnAktar.Enabled = false;
            _btnAktar.Click += async (s, e) => await AktarAsync();

            _btnYeni = Tema.BirincilDugme("Yeni ürün", 104, 28);
            _btnYeni.Click += (s, e) => Yeni();

            _btnDuzenle = Tema.IkincilDugme("Düzenle", 96, 28);
            _btnDuzenle.Click += (s, e) => Duzenle();

            _btnIceAktar = Tema.IkincilDugme("Excel'den yükle", 126, 28);
            _btnIceAktar.Enabled = false;
            _btnIceAktar.Click += (s, e) => IceAktar();

            _btnSil = Tema.TehlikeDugme("Sil", 60, 28);
            _btnSil.Click += async (s, e) => await SilAsync();

            _btnKural = Tema.IkincilDugme("Toplu kural", 110, 28);
            _btnKural.Enabled = false;
            _btnKural.Click += (s, e) => TopluKural();

            // A right-to-left flow places the first added control at the right edge, so Sil ends
            // up rightmost and Excel'e aktar leftmost.
            var islemPanel = new FlowLayoutPanel
            {
                Dock = DockStyle.Right,
                Width = 668,
                FlowDirection = FlowDirection.RightToLeft,
                WrapContents = false,
                Padding = new Padding(0, 4, 0, 0)
            };
            islemPanel.Controls.Add(_btnSil);
            islemPanel.Controls.Add(_btnKural);
            islemPanel.Controls.Add(_btnDuzenle);
            islemPanel.Controls.Add(_btnYeni);
            islemPanel.Controls.Add(_btnIceAktar);
            islemPanel.Controls.Add(_btnAktar);

            // cubukPanel uses Fill and is added first, so the two side panels docked after it take
            // their fixed widths and the progress bar spans the gap between them.
            butonSatiri.Controls.Add(cubukPanel);
            butonSatiri.Controls.Add(senkronPanel);
            butonSatiri.Controls.Add(islemPanel);

            var filtreSatiri = new Panel { Dock = DockStyle.Top, Height = 36 };
            var araEtiket = new Label { Text = "Ara", AutoSize = true, Location = new Point(0, 8), ForeColor = Tema.YaziSolgun };

            _txtArama = new TextBox { Location = new Point(30, 5), Width = 180, BorderStyle = BorderStyle.FixedSingle };
            // Enter applies the search starting from page 1; SuppressKeyPress stops the key from
            // being passed on to the text box.
            _txtArama.KeyDown += (s, e) =>
            {
                if (e.KeyCode == Keys.Return)
                {
                    _sayfa = 1;
                    Tazele();
                    e.SuppressKeyPress = true;
                }
            };

            _cmbTip = new ComboBox { Location = new Point(216, 5), Width = 112, DropDownStyle = ComboBoxStyle.DropDownList, FlatStyle = FlatStyle.Standard };
            // Each option pairs the value that FiltreKur passes on with its display text; the
            // first entry carries null.
            _cmbTip.Items.AddRange(new object[]
            {
                new FiltreSecenek(null, "Tüm tipler"),
                new FiltreSecenek("digital", "Dijital ürünler"),
                new FiltreSecenek("physical", "Fiziksel ürünler")
            });
            _cmbTip.SelectedIndex = 0;
            // Any filter change returns to page 1 before reloading, because the old page number
            // may not exist in the new result.
            _cmbTip.SelectedIndexChanged += (s, e) => { _sayfa = 1; Tazele(); };

            _cmbStok = new ComboBox { Location = new Point(334, 5), Width = 130, DropDownStyle = ComboBoxStyle.DropDownList, FlatStyle = FlatStyle.Standard };
            _cmbStok.Items.AddRange(new object[]
            {
                new FiltreSecenek(null, "Tüm stoklar"),
                new FiltreSecenek("inStock", "Stoktakiler"),
                new FiltreSecenek("outOfStock", "Stoğu olmayanlar")
            });
            _cmbStok.SelectedIndex = 0;
            _cmbStok.SelectedIndexChanged += (s, e) => { _sayfa = 1; Tazele(); };

            _cmbGorsel = new ComboBox { Location = new Point(472, 5), Width = 150, DropDownStyle = ComboBoxStyle.DropDownList, FlatStyle = FlatStyle.Standard };
            // Unlike the other two combos, these values are not passed on as they are: FiltreKur
            // maps them to two boolean flags of the filter.
            _cmbGorsel.Items.AddRange(new object[]
            {
                new FiltreSecenek(null, "Tüm görseller"),
                new FiltreSecenek("yok", "Görseli olmayan"),
                new FiltreSecenek("yertutucu", "Görseli eksik (yer tutucu)")
            });
            _cmbGorsel.SelectedIndex = 0;
            _cmbGorsel.SelectedIndexChanged += (s, e) => { _sayfa = 1; Tazele(); };

            _chkVaryasyonlu = new CheckBox { Text = "Varyasyonlu", AutoSize = true, Location = new Point(632, 8) };
            _chkVaryasyonlu.CheckedChanged += (s, e) => { _sayfa = 1; Tazele(); };

            var btnFiltrele = Tema.IkincilDugme("Filtrele", 80, 26);
            btnFiltrele.Location = new Point(730, 5);
            btnFiltrele.Click += (s, e) => { _sayfa = 1; Tazele(); };

            // Docked to the right of the filter row. During a sync it shows progress messages, and
            // afterwards it shows the sync summary.
            _lblSayac = new Label
            {
                Text = "",
                Dock = DockStyle.Right,
                Width = 230,
                TextAlign = ContentAlignment.MiddleRight,
                Font = Tema.Kucuk,
                ForeColor = Tema.YaziSolgun
            };

            filtreSatiri.Controls.AddRange(new Control[] { araEtiket, _txtArama, _cmbTip, _cmbStok, _cmbGorsel, _chkVaryasyonlu, btnFiltrele });
            filtreSatiri.Controls.Add(_lblSayac);

            // butonSatiri is added last, so it docks to the top first and the sync and action row
            // sits above the filter row.
            ust.Controls.Add(filtreSatiri);
            ust.Controls.Add(butonSatiri);

            _tablo = new DataGridView
            {
                Dock = DockStyle.Fill,
                AllowUserToAddRows = false,
                AllowUserToDeleteRows = false,
                ReadOnly = true,
                SelectionMode = DataGridViewSelectionMode.FullRowSelect,
                MultiSelect = true,
                RowHeadersVisible = false,
                AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill,
                BackgroundColor = Color.White,
                BorderStyle = BorderStyle.None,
                EnableHeadersVisualStyles = false,
                AutoGenerateColumns = false
            };
            _tablo.ColumnHeadersDefaultCellStyle.BackColor = Color.FromArgb(245, 245, 245);
            _tablo.ColumnHeadersDefaultCellStyle.Font = new Font("Segoe UI", 9f, FontStyle.Bold);

            // The fill weights add up to 100, so each acts as a share of the grid width out of
            // 100; for example, the title column takes 34 parts.
            Kolon("id", "Kimlik", 11);
            Kolon("baslik", "Başlık", 34);
            Kolon("tip", "Tip", 8);
            Kolon("fiyat", "Fiyat", 10, "N2");
            Kolon("stok", "Stok", 7);
            Kolon("stok_durum", "Stok durumu", 11);
            Kolon("listeleme", "Listeleme", 9);
            Kolon("varyasyon", "Varyasyon", 10);

            // Header cells report RowIndex -1, so only double-clicks on data rows open the editor.
            _tablo.CellDoubleClick += (s, e) => { if (e.RowIndex >= 0) Duzenle(); };

            // Every menu item acts on the first selected row, either through SeciliUrunId or
            // through the hidden url column.
            var menu = new ContextMenuStrip();
            menu.Items.Add("Düzenle", null, (s, e) => Duzenle());
            menu.Items.Add("Shopier sayfasını aç", null, (s, e) => ShopierdeAc());
            menu.Items.Add("Varyantları düzenle", null, (s, e) => VaryantDuzenle());
            menu.Items.Add(new ToolStripSeparator());
            menu.Items.Add("Kimliği kopyala", null, (s, e) =>
            {
                string id = SeciliUrunId();
                if (id != null) Clipboard.SetText(id);
            });
            menu.Items.Add(new ToolStripSeparator());
            var silMenu = new ToolStripMenuItem("Ürünü sil");
            silMenu.ForeColor = Tema.Hata;
            silMenu.Click += async (s, e) => await SilAsync();
            menu.Items.Add(silMenu);
            _tablo.ContextMenuStrip = menu;

            // The selection drives both the enabled state of Düzenle and Sil and the preview
            // panel.
            _tablo.SelectionChanged += (s, e) =>
            {
                DugmeDurumu();
                OnizlemeyiGuncelle();
            };

            // Shopier sayfasını açmak için adres gizli kolonda tutulur.
            var urlKolonu = new DataGridViewTextBoxColumn { Name = "url_gizli", DataPropertyName = "url", Visible = false };
            // The column is added after the visible columns and hidden, so it takes no width. Its
            // DataPropertyName binds it to the url field of the listed table, and its distinct
            // Name is what ShopierdeAc looks up.
            _tablo.Columns.Add(urlKolonu);

            var alt = new Panel { Dock = DockStyle.Bottom, Height = 60 };
            _btnOnceki = new Button { Text = "◀ Önceki", Location = new Point(0, 6), Size = new Size(90, 26) };
            _btnOnceki.Click += (s, e) =>
            {
                // The page never drops below one.
                if (_sayfa > 1)
                {
                    _sayfa--;
                    Tazele();
                }
            };
            _lblSayfa = new Label
            {
                Text = "—",
                AutoSize = false,
                TextAlign = ContentAlignment.MiddleCenter,
                Location = new Point(96, 6),
                Size = new Size(160, 26)
            };
            _btnSonraki = new Button { Text = "Sonraki ▶", Location = new Point(262, 6), Size = new Size(90, 26) };
            // There is no upper check here: Tazele disables this button on the last page and
            // clamps _sayfa in any case.
            _btnSonraki.Click += (s, e) => { _sayfa++; Tazele(); };
            _lblDurum = new Label
            {
                Text = "Bağlanıp senkron yapmadan liste boş görünür.",
                AutoSize = false,
                Location = new Point(0, 36),
                Size = new Size(900, 18),
                ForeColor = Color.FromArgb(90, 90, 90)
            };
            alt.Controls.AddRange(new Control[] { _btnOnceki, _lblSayfa, _btnSonraki, _lblDurum });

            // The preview panel is added after the grid so it docks right first and the Fill grid
            // takes the remaining width; alt and ust are added after orta for the same reason.
            var orta = new Panel { Dock = DockStyle.Fill };
            orta.Controls.Add(_tablo);
            orta.Controls.Add(OnizlemePaneli());

            Controls.Add(orta);
            Controls.Add(ust);
            Controls.Add(alt);
        }

        /// <summary>
        /// Creates a bound text column whose Name equals its data field, which is what lets
        /// SeciliUrunId find the id cell by name. bicim is a .NET format string; N2, for example,
        /// shows two decimals with the current culture's group separator.
        /// </summary>
        private void Kolon(string alan, string baslik, int agirlik, string bicim = null)
        {
            var kolon = new DataGridViewTextBoxColumn
            {
                Name = alan,
                HeaderText = baslik,
                DataPropertyName = alan,
                FillWeight = agirlik
            };
            if (bicim != null) kolon.DefaultCellStyle.Format = bicim;
            _tablo.Columns.Add(kolon);
        }

        /// <summary>
        /// Called when the session opens or closes. With a session it enables the session-only
        /// buttons and reloads. Without one it empties the grid itself, because Tazele returns
        /// early and would leave the previous rows in place.
        /// </summary>
        public void OturumTazele()
        {
            bool acik = Oturum.Etkin != null && Oturum.Etkin.Acik;
            _btnHizli.Enabled = acik;
            _btnTam.Enabled = acik;
            _btnAktar.Enabled = acik;
            _btnIceAktar.Enabled = acik;
            _btnKural.Enabled = acik;
            DugmeDurumu();
            if (acik)
            {
                Tazele();
                return;
            }
            _tablo.DataSource = null;
            _lblDurum.Text = "Bağlı değil. Ayarlar bölümünden bağlanabilirsin.";
        }

        /// <summary>
        /// Builds the right-hand preview: a title, the PictureBox that OnizlemeyiGuncelle fills,
        /// and an info label. The Paint handler draws a line down the left edge to separate the
        /// panel from the grid.
        /// </summary>
        private Control OnizlemePaneli()
        {
            var panel = new Panel { Dock = DockStyle.Right, Width = 190, BackColor = Tema.Kart, Padding = new Padding(10) };
            panel.Paint += (s, e) =>
            {
                using (var kalem = new Pen(Tema.Cizgi))
                    e.Graphics.DrawLine(kalem, 0, 0, 0, panel.Height);
            };
            panel.Controls.Add(new Label
            {
                Text = "Seçili ürün",
                Dock = DockStyle.Top,
                Height = 20,
                Font = Tema.Kalin,
                ForeColor = Tema.YaziSolgun
            });
            _onizleme = new PictureBox
            {
                Dock = DockStyle.Top,
                Height = 168,
                SizeMode = PictureBoxSizeMode.Zoom,
                BackColor = Color.FromArgb(250, 251, 253),
                BorderStyle = BorderStyle.FixedSingle
            };
            _onizlemeBilgi = new Label
            {
                Text = "",
                Dock = DockStyle.Top,
                Height = 90,
                Font = Tema.Kucuk,
                ForeColor = Tema.YaziSolgun,
                Padding = new Padding(0, 6, 0, 0)
            };
            panel.Controls.Add(_onizlemeBilgi);
            panel.Controls.Add(_onizleme);
            return panel;
        }

        /// <summary>
        /// Declared async void because the SelectionChanged handler calls it. With no selection or
        /// no open session it clears the preview. Otherwise it reads the product from the mirror,
        /// writes the title, image and variant counts plus the first image's file name and source,
        /// and then loads only the first image through GorselOnbellek.
        /// </summary>
        private async void OnizlemeyiGuncelle()
        {
            if (_onizleme == null) return;
            string secili = SeciliUrunId();
            if (string.IsNullOrEmpty(secili) || Oturum.Etkin == null || !Oturum.Etkin.Acik)
            {
                _onizlemeUrl = null;
                _onizleme.Image = null;
                _onizlemeBilgi.Text = "";
                return;
            }

            Api.Modeller.Urun urun = null;
            try
            {
                // Any read error is swallowed and handled below in the same way as a missing
                // record.
                urun = new UrunDepo(Oturum.Etkin.Db).Getir(secili);
            }
            catch (Exception)
            {
            }
            if (urun == null)
            {
                _onizlemeUrl = null;
                _onizleme.Image = null;
                _onizlemeBilgi.Text = "Ayna kaydı okunamadı.";
                return;
            }

            int gorselSayisi = urun.Medyalar != null ? urun.Medyalar.Count : 0;
            // Only the first media entry is previewed: with three images the info reads 3 görsel,
            // and the picture shows Medyalar[0].
            string url = gorselSayisi > 0 ? urun.Medyalar[0].Url : null;

            var bilgi = new System.Text.StringBuilder();
            bilgi.AppendLine(urun.Baslik ?? "");
            string varyantMetni = urun.Varyantlar != null && urun.Varyantlar.Count > 0
                ? "  ·  " + urun.Varyantlar.Count + " varyant"
                : "";
            bilgi.AppendLine(gorselSayisi + " görsel" + varyantMetni);
            if (gorselSayisi > 0)
            {
                bilgi.AppendLine(GorselOnbellek.DosyaAdiGoster(url));
                bilgi.Append(GorselKaynagi(url));
            }
            _onizlemeBilgi.Text = bilgi.ToString();

            if (string.IsNullOrEmpty(url))
            {
                _onizlemeUrl = null;
                _onizleme.Image = null;
                return;
            }
            // Reselecting a product with the same first image keeps the current picture and skips
            // another download; the info text above has already been refreshed.
            if (_onizlemeUrl == url) return;

            _onizlemeUrl = url;
            // The old picture is cleared first so the previous product's image does not stay
            // visible while the new one loads.
            _onizleme.Image = null;
            try
            {
                // IsDisposed stops the image from being set after the panel has been torn down
                // during the download; a failed download leaves the preview empty.
                var resim = await GorselOnbellek.KucukResimAsync(url, 320, CancellationToken.None);
                // Bu arada başka bir satır seçildiyse eski resmi basma.
                if (!IsDisposed && _onizlemeUrl == url)
                    _onizleme.Image = resim;
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Classifies an image address by checks in a fixed order. An exact, case-insensitive match
        /// with the configured placeholder wins even if that address also starts with the
        /// configured prefix; the prefix comes next, then the store's name anywhere in the address,
        /// and everything else counts as external. An empty setting skips its check.
        /// </summary>
        private static string GorselKaynagi(string url)
        {
            if (string.IsNullOrWhiteSpace(url)) return "";
            string yerTutucu = AyarServisi.Ornek.Ayar.Yukleme.YerTutucuGorsel;
            string genelOnEk = AyarServisi.Ornek.Ayar.Yukleme.GenelOnEk;
            if (!string.IsNullOrEmpty(yerTutucu) && url.Equals(yerTutucu, StringComparison.OrdinalIgnoreCase))
                return "kaynak: yer tutucu görsel";
            if (!string.IsNullOrEmpty(genelOnEk) && url.StartsWith(genelOnEk, StringComparison.OrdinalIgnoreCase))
                return "kaynak: bizim sunucumuz";
            if (url.IndexOf("shopier", StringComparison.OrdinalIgnoreCase) >= 0)
                return "kaynak: Shopier sunucusu";
            return "kaynak: dış adres";
        }

        /// <summary>
        /// Returns, as text, the id of the first entry in SelectedRows even when several rows are
        /// selected, or null when none is. Callers treat null and empty alike.
        /// </summary>
        private string SeciliUrunId()
        {
            if (_tablo.SelectedRows.Count == 0) return null;
            var hucre = _tablo.SelectedRows[0].Cells["id"];
            if (hucre == null) return null;
            return Convert.ToString(hucre.Value);
        }

        /// <summary>
        /// Yeni needs only a session, while Düzenle and Sil also need a selected row. The null
        /// checks let this run before the buttons exist.
        /// </summary>
        private void DugmeDurumu()
        {
            bool acik = Oturum.Etkin != null && Oturum.Etkin.Acik;
            if (_btnYeni != null) _btnYeni.Enabled = acik;
            bool secimVar = _tablo.SelectedRows.Count > 0;
            if (_btnDuzenle != null) _btnDuzenle.Enabled = acik && secimVar;
            if (_btnSil != null) _btnSil.Enabled = acik && secimVar;
        }

        /// <summary>
        /// Reads the hidden url_gizli cell of the selected row and hands the address to the shell,
        /// which opens it with the default handler. A row with no address does nothing.
        /// </summary>
        private void ShopierdeAc()
        {
            if (_tablo.SelectedRows.Count == 0) return;
            var hucre = _tablo.SelectedRows[0].Cells["url_gizli"];
            string url = hucre != null ? Convert.ToString(hucre.Value) : null;
            if (!string.IsNullOrEmpty(url))
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(url) { UseShellExecute = true });
        }

        /// <summary>
        /// Opens UrunFormu with no product, for creation. Only an OK result with a non-null Sonuc
        /// is mirrored, after which the list reloads so the new row appears.
        /// </summary>
        private void Yeni()
        {
            var oturum = Oturum.Etkin;
            if (oturum == null || !oturum.Acik) { Durum("Bağlantı yok.", "hata"); return; }
            using (var f = new UrunFormu(null))
            {
                if (f.ShowDialog(this) != DialogResult.OK || f.Sonuc == null) return;
                AynayaYaz(f.Sonuc);
                Tazele();
                Durum($"Ürün oluşturuldu: {f.Sonuc.Baslik}", "basarili");
            }
        }

        /// <summary>
        /// Edits the mirrored copy rather than a fresh download, so a product that has never been
        /// synced cannot be edited here. After OK, the form's result replaces the mirror record.
        /// </summary>
        private void Duzenle()
        {
            var oturum = Oturum.Etkin;
            if (oturum == null || !oturum.Acik) { Durum("Bağlantı yok.", "hata"); return; }
            string secili = SeciliUrunId();
            if (string.IsNullOrEmpty(secili)) { Durum("Düzenlenecek ürün seçilmedi.", ""); return; }

            var depo = new UrunDepo(oturum.Db);
            var urun = depo.Getir(secili);
            if (urun == null) { Durum("Ürün aynada bulunamadı. Önce senkron yap.", "uyari"); return; }

            using (var f = new UrunFormu(urun))
            {
                if (f.ShowDialog(this) != DialogResult.OK || f.Sonuc == null) return;
                AynayaYaz(f.Sonuc);
                Tazele();
                Durum($"Ürün güncellendi: {f.Sonuc.Baslik}", "basarili");
            }
        }

        /// <summary>
        /// Opens VaryantFormu only for products that already have variants; otherwise it explains
        /// in a dialog and returns.
        /// </summary>
        private void VaryantDuzenle()
        {
            var oturum = Oturum.Etkin;
            if (oturum == null || !oturum.Acik) { Durum("Bağlantı yok.", "hata"); return; }
            string secili = SeciliUrunId();
            if (string.IsNullOrEmpty(secili)) { Durum("Ürün seçilmedi.", "uyari"); return; }

            var depo = new UrunDepo(oturum.Db);
            var urun = depo.Getir(secili);
            if (urun == null) { Durum("Ürün aynada bulunamadı. Önce senkron yap.", "uyari"); return; }
            if (urun.Varyantlar == null || urun.Varyantlar.Count == 0)
            {
                Durum("Bu ürünün varyantı yok.", "uyari");
                MessageBox.Show(
                    "Bu ürünün varyantı yok.\r\n\r\nVaryant eklemek için önce Varyasyonlar bölümünde varyasyon ve seçenek tanımlanmalı, sonra ürün oluşturulurken bağlanmalı. Mevcut bir ürüne varyant eklemek bu panelde henüz yok.",
                    "Varyant yok", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            using (var f = new VaryantFormu(urun))
            {
                if (f.ShowDialog(this) != DialogResult.OK || f.Sonuc == null) return;
                AynayaYaz(f.Sonuc);
                Tazele();
                Durum($"Varyantlar güncellendi: {urun.Baslik ?? secili}", "basarili");
            }
        }

        /// <summary>
        /// Passes every mirrored product that matches the current filter to KuralFormu, not just
        /// the visible page: with 450 matches, all 450 go in although the grid shows 200. The list
        /// reloads only if the form reports a change.
        /// </summary>
        private void TopluKural()
        {
            var oturum = Oturum.Etkin;
            if (oturum == null || !oturum.Acik) { Durum("Bağlantı yok.", "hata"); return; }

            List<Api.Modeller.Urun> urunler;
            try
            {
                var depo = new UrunDepo(oturum.Db);
                urunler = new List<Api.Modeller.Urun>(depo.HepsiniOku(FiltreKur()));
            }
            catch (Exception ex)
            {
                Durum("Ürünler okunamadı: " + ex.Message, "hata");
                return;
            }
            if (urunler.Count == 0) { Durum("Filtreye uyan ürün yok.", "uyari"); return; }

            using (var f = new KuralFormu(urunler))
            {
                f.ShowDialog(this);
                if (f.DegisiklikYapildi)
                {
                    Tazele();
                    Durum("Toplu kural uygulandı, liste tazelendi.", "basarili");
                }
            }
        }

        private void IceAktar()
        {
            var oturum = Oturum.Etkin;
            if (oturum == null || !oturum.Acik) { Durum("Bağlantı yok.", "hata"); return; }
            // IceAktarmaFormu takes no arguments here; this method only opens it and reloads
            // afterwards.
            using (var f = new IceAktarmaFormu())
            {
                f.ShowDialog(this);
                // Ayna ve ekran yalnızca gerçekten bir şeyler değiştiyse yenilenir.
                if (f.DegisiklikYapildi)
                {
                    Tazele();
                    Durum("Toplu güncelleme uygulandı, liste tazelendi.", "basarili");
                }
            }
        }

        /// <summary>
        /// Deletion is gated four times, in order: an open session, write permission from
        /// LisansKapisi, a Yes/No dialog that defaults to No, and the product id typed back. Only
        /// then is the remote delete called, and the mirror row is removed only after that call
        /// reports success.
        /// </summary>
        private async Task SilAsync()
        {
            var oturum = Oturum.Etkin;
            if (oturum == null || !oturum.Acik) { Durum("Bağlantı yok.", "hata"); return; }

            // Gerçek Shopier silmesi — yanlış yola basılmaması için çok kez soruyoruz.
            var izin = LisansKapisi.YazmaIzni();
            if (!izin.Izinli)
            {
                Durum(izin.Sebep, "uyari");
                MessageBox.Show(izin.Sebep, "Yazma işlemi kapalı", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            string secili = SeciliUrunId();
            if (string.IsNullOrEmpty(secili)) { Durum("Silinecek ürün seçilmedi.", "uyari"); return; }

            var depo = new UrunDepo(oturum.Db);
            // The mirror copy only feeds the confirmation text. When it is missing, the title is
            // blank and the stock warning is left out, but deletion by id still goes ahead.
            var urun = depo.Getir(secili);
            string baslik = urun?.Baslik ?? "";

            var onay = new System.Text.StringBuilder();
            onay.AppendLine("Bu ürün Shopier'den SİLİNECEK:");
            onay.AppendLine();
            onay.AppendLine("  " + baslik);
            onay.AppendLine("  kimlik " + secili);
            onay.AppendLine();
            onay.AppendLine("Silme geri alınamaz; Shopier'de geri getirme yolu yok.");
            // The warning appears whenever the mirrored stock is not greater than zero.
            if (urun != null && !(urun.StokAdedi > 0))
            {
                onay.AppendLine();
                onay.AppendLine("DİKKAT: stok 0, bu ürün satılmış olabilir. Satılmış ürünü silmek sipariş kayıtlarını etkileyebilir.");
            }
            onay.AppendLine();
            onay.Append("Devam edilsin mi?");

            // With Button2 as the default, pressing Enter answers No.
            if (MessageBox.Show(onay.ToString(), "Ürünü sil", MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2)
                != DialogResult.Yes) return;

            string yazilan = UiYardimci.MetinSor(this, "Silmeyi onayla",
                $"Onaylamak için ürün kimliğini birebir yaz:", "");
            // Surrounding spaces are trimmed, but otherwise the typed text must equal the id
            // exactly, including case; a null answer is rejected as well.
            if (yazilan == null || yazilan.Trim() != secili)
            {
                Durum("Kimlik eşleşmedi, silme iptal edildi.", "uyari");
                return;
            }

            // The button stays disabled during the call so a second click cannot start another
            // delete; DugmeDurumu in the finally block restores it from the session and selection.
            _btnSil.Enabled = false;
            Durum("Siliniyor...", "");

            try
            {
                // The request is sent with CancellationToken.None, so the panel cannot cancel it
                // once started.
                var sonuc = await oturum.Api.UrunSilAsync(secili, CancellationToken.None);
                if (!sonuc.Basarili)
                {
                    Durum("Silinemedi: " + sonuc.HataMetni, "hata");
                    MessageBox.Show(sonuc.HataMetni ?? "Bilinmeyen hata", "Ürün silinemedi", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }

                // The usage counter gets one unit, and GerekirseYenile is called with a two-minute
                // window, only on the success path.
                oturum.Kullanim?.Ekle(1, 0, 0, 0);
                oturum.GerekirseYenile(TimeSpan.FromMinutes(2));

                // Başarılı dönüşten sonra aynadan sil; Shopier zaten silmiş.
                depo.Sil(secili);
                Tazele();
                Durum("Silindi: " + baslik, "basarili");
            }
            catch (Exception ex)
            {
                Durum("Silme hatası: " + ex.Message, "hata");
            }
            finally
            {
                DugmeDurumu();
            }
        }

        /// <summary>
        /// Saves a form result into the mirror together with the current UTC time in round-trip ISO
        /// 8601 form. It returns when there is no open session or no result, and any exception is
        /// caught, so the caller continues to Tazele and its status message.
        /// </summary>
        private void AynayaYaz(Api.Modeller.Urun urun)
        {
            try
            {
                var oturum = Oturum.Etkin;
                if (oturum == null || !oturum.Acik || urun == null) return;
                new UrunDepo(oturum.Db).Kaydet(urun, DateTime.UtcNow.ToString("o"), null);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Returns the loading overlay only when this panel sits inside AnaForm; anywhere else it
        /// returns null and the sync runs without an overlay.
        /// </summary>
        private YukleniyorKatmani Ortu()
        {
            var ana = FindForm() as AnaForm;
            return ana == null ? null : ana.Ortu;
        }

        /// <summary>
        /// Handles the overlay's cancel request. It is subscribed at the start of a sync and
        /// removed in that sync's finally block, so it fires only during a sync.
        /// </summary>
        private void OrtuIptal(object gonderen, EventArgs e)
        {
            if (_iptalKaynak != null) _iptalKaynak.Cancel();
        }

        /// <summary>
        /// Routes the status text through UiYardimci.Guvenli. tur picks the colour through
        /// Tema.DurumRengi, and this class passes hata, uyari, basarili or an empty string.
        /// </summary>
        private void Durum(string mesaj, string tur = "")
        {
            UiYardimci.Guvenli(this, () =>
            {
                _lblDurum.Text = mesaj;
                _lblDurum.ForeColor = Tema.DurumRengi(tur);
            });
        }

        /// <summary>
        /// Counts first, so an empty filter result ends before the save dialog appears. The filter
        /// is built once and reused for the export, so editing the filters afterwards does not
        /// change what is written.
        /// </summary>
        private async Task AktarAsync()
        {
            var oturum = Oturum.Etkin;
            if (oturum == null || !oturum.Acik) { Durum("Bağlantı yok.", "hata"); return; }
            var depo = new UrunDepo(oturum.Db);
            var filtre = FiltreKur();
            int kacTane = depo.Sayi(filtre);
            if (kacTane == 0) { Durum("Filtreye uyan ürün yok, aktarılacak bir şey bulunamadı.", ""); return; }

            string dosya;
            using (var dlg = new SaveFileDialog())
            {
                dlg.Title = "Ürünleri Excel'e aktar";
                dlg.Filter = "Excel çalışma kitabı (*.xlsx)|*.xlsx";
                dlg.FileName = Excel.UrunDisaAktarma.VarsayilanDosyaAdi(oturum.Profil);
                dlg.InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
                if (dlg.ShowDialog(this) != DialogResult.OK) return;
                dosya = dlg.FileName;
            }

            _btnAktar.Enabled = false;
            Durum($"{kacTane} ürün aktarılıyor...");
            // Progress<int> is created on the UI thread, so its callback runs there even though
            // the export itself runs on a pool thread.
            var ilerleme = new Progress<int>(n => Durum($"{n} / {kacTane} ürün yazıldı..."));

            try
            {
                // Task.Run keeps the workbook writing off the UI thread so the window stays
                // responsive.
                var sonuc = await Task.Run(() => new Excel.UrunDisaAktarma(depo).Aktar(dosya, filtre, ilerleme, CancellationToken.None));
                if (!sonuc.Basarili)
                {
                    Durum("Aktarım başarısız: " + sonuc.Hata, "hata");
                    MessageBox.Show(sonuc.Hata, "Excel aktarımı", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }
                Durum($"Aktarıldı: {sonuc.UrunSayisi} ürün, {sonuc.VaryantSayisi} varyant, {sonuc.OpsiyonSayisi} opsiyon → {System.IO.Path.GetFileName(sonuc.DosyaYolu)}");
                if (MessageBox.Show("Dosya oluşturuldu. Açmak ister misin?", "Excel aktarımı",
                        MessageBoxButtons.YesNo, MessageBoxIcon.Information) == DialogResult.Yes)
                {
                    System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(sonuc.DosyaYolu) { UseShellExecute = true });
                }
            }
            catch (Exception ex)
            {
                Durum("Aktarım hatası: " + ex.Message, "hata");
            }
            finally
            {
                // Re-enabled on every path, including exceptions and the early return after an
                // unsuccessful result.
                _btnAktar.Enabled = true;
            }
        }

        /// <summary>
        /// The single source of the current criteria for Tazele, TopluKural and AktarAsync. The
        /// image combo maps to two exclusive flags: yok sets SadeceGorselsiz, yertutucu sets
        /// SadeceYerTutuculu, and the first entry sets neither. Varyasyonlu is set only when the
        /// box is ticked and otherwise keeps the filter's default.
        /// </summary>
        private UrunFiltresi FiltreKur()
        {
            var filtre = new UrunFiltresi { Arama = _txtArama.Text };
            string gorsel = FiltreSecenek.SeciliDeger(_cmbGorsel);
            filtre.SadeceGorselsiz = gorsel == "yok";
            filtre.SadeceYerTutuculu = gorsel == "yertutucu";
            filtre.Tip = FiltreSecenek.SeciliDeger(_cmbTip);
            filtre.StokDurumu = FiltreSecenek.SeciliDeger(_cmbStok);
            if (_chkVaryasyonlu.Checked) filtre.Varyasyonlu = true;
            return filtre;
        }

        /// <summary>
        /// Counts the matches, clamps the page, then loads one page. For example, on page 3 of 401
        /// matches, deleting one leaves 400, so the page count drops to 2 and _sayfa moves to 2
        /// with offset 200. With no matches the page count stays at 1 and the label reads Sayfa 1 /
        /// 1.
        /// </summary>
        public void Tazele()
        {
            if (Oturum.Etkin == null || !Oturum.Etkin.Acik) return;
            try
            {
                var depo = new UrunDepo(Oturum.Etkin.Db);
                var filtre = FiltreKur();
                _toplam = depo.Sayi(filtre);
                int sayfaSayisi = Math.Max(1, (int)Math.Ceiling(_toplam / (double)SayfaBoyu));
                if (_sayfa > sayfaSayisi) _sayfa = sayfaSayisi;

                var tablo = depo.Listele(filtre, (_sayfa - 1) * SayfaBoyu, SayfaBoyu);
                _tablo.DataSource = tablo;
                _lblSayfa.Text = $"Sayfa {_sayfa} / {sayfaSayisi}";
                _btnOnceki.Enabled = _sayfa > 1;
                _btnSonraki.Enabled = _sayfa < sayfaSayisi;

                // The last-sync setting is parsed and converted to local time; a missing or
                // unparsable value shows the never-synced text.
                string sonSenkron = Oturum.Etkin.Db.AyarOku("son_urun_senkron", null);
                string sonSenkronMetni = "hiç yapılmadı";
                if (sonSenkron != null && DateTime.TryParse(sonSenkron, out DateTime zaman))
                    sonSenkronMetni = zaman.ToLocalTime().ToString("dd.MM.yyyy HH:mm");

                // Shows both the number of rows on this page and the unfiltered mirror total from
                // Sayi().
                _lblDurum.Text = $"{tablo.Rows.Count} ürün listelendi (aynada toplam {depo.Sayi()}). Son senkron: {sonSenkronMetni}";
            }
            catch (Exception ex)
            {
                // A read failure only replaces the status text; the grid keeps its previous rows.
                _lblDurum.Text = "Liste okunamadı: " + ex.Message;
            }
        }

        /// <summary>
        /// Runs one sync, categories first and then products, with etagKullan passed through. The
        /// sync buttons are locked, and progress goes to the bar, the counter label and the
        /// overlay. Afterwards a summary replaces the counter text and the list reloads from page
        /// 1.
        /// </summary>
        private async Task SenkronlaAsync(bool etagKullan)
        {
            if (Oturum.Etkin == null || !Oturum.Etkin.Acik) return;

            _btnHizli.Enabled = false;
            _btnTam.Enabled = false;
            _btnIptal.Enabled = true;
            _cubuk.Value = 0;
            // Created before the overlay subscription, so OrtuIptal always has a source to cancel
            // while the overlay is visible.
            _iptalKaynak = new CancellationTokenSource();

            var ortu = Ortu();
            if (ortu != null)
            {
                ortu.IptalIstendi += OrtuIptal;
                ortu.Goster(
                    etagKullan ? "Ürünler güncelleniyor" : "Ürünler alınıyor",
                    etagKullan ? "Değişen sayfalar kontrol ediliyor." : "Tüm ürünler çekiliyor, bu biraz sürebilir.",
                    true);
            }

            var ilerleme = new Progress<Senkron.SenkronDurumu>(d =>
            {
                // Clamped to the bar's Maximum of 100, because ProgressBar.Value throws when set
                // above Maximum.
                _cubuk.Value = Math.Min(100, d.Yuzde);
                _lblSayac.Text = d.Mesaj;
                if (ortu != null)
                {
                    ortu.Yuzde(d.Yuzde);
                    ortu.Bildir(d.Mesaj);
                }
            });

            try
            {
                var servis = new Senkron.SenkronServisi(Oturum.Etkin.Api, Oturum.Etkin.Db);
                await servis.KategorileriSenkronlaAsync(_iptalKaynak.Token);
                // The same token is passed to both steps, and the product step starts only after
                // the category step has finished.
                var sonuc = await servis.UrunleriSenkronlaAsync(etagKullan, ilerleme, _iptalKaynak.Token);

                var ozet = new System.Text.StringBuilder();
                // For example, 120 processed records, 5 changed and 3 skipped pages give the text
                // 120 kayıt işlendi, 5 tanesi değişti. 3 sayfa değişmediği için indirilmedi.,
                // followed by the elapsed seconds in parentheses.
                ozet.Append(sonuc.Islenen).Append(" kayıt işlendi, ").Append(sonuc.Degisen).Append(" tanesi değişti. ");
                if (sonuc.AtlananSayfa > 0)
                    ozet.Append(sonuc.AtlananSayfa).Append(" sayfa değişmediği için indirilmedi. ");
                if (sonuc.Kaybolan > 0)
                    ozet.Append(sonuc.Kaybolan).Append(" yerel kayıt Shopier'de görünmüyor. ");
                if (sonuc.IptalEdildi)
                    ozet.Append("İptal edildi. ");
                if (sonuc.Hata != null)
                    ozet.Append("Hata: ").Append(sonuc.Hata);
                ozet.Append($"({sonuc.Sure.TotalSeconds:0.0} sn)");

                _lblSayac.Text = ozet.ToString();
                _cubuk.Value = 0;
                _sayfa = 1;
                Tazele();
            }
            catch (Exception ex)
            {
                _lblSayac.Text = "Senkron hatası: " + ex.Message;
            }
            finally
            {
                // Cleanup runs on every outcome. The overlay handler is removed so repeated syncs
                // do not stack subscriptions, and the source is disposed and nulled so later
                // Cancel clicks are ignored.
                if (ortu != null)
                {
                    ortu.IptalIstendi -= OrtuIptal;
                    ortu.Gizle();
                }
                _btnHizli.Enabled = true;
                _btnTam.Enabled = true;
                _btnIptal.Enabled = false;
                if (_iptalKaynak != null)
                {
                    _iptalKaynak.Dispose();
                    _iptalKaynak = null;
                }
            }
        }
    }
}
