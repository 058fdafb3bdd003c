/*
 * Shows orders kept in a local mirror database in a paged, filterable grid with a text detail
 * pane, and runs the actions staff take on the selected order. A sync pulls orders through
 * SenkronServisi and reports progress to the bar. Afterwards DurumlariDoldur rebuilds the status
 * filter from the mirror and Tazele re-reads the current page. Listing, filtering and the detail
 * view work only on the mirror. Shipping entry, shipping-code creation and the fee breakdown call
 * the API for the id in the selected row. Every path starts from Oturum.Etkin and stops when it is
 * null or not open, while the page number, page count and cancellation source tie sync, paging and
 * button state together.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Newtonsoft.Json.Linq;
using ShopierPanel.Api.Modeller;
using ShopierPanel.Senkron;
using ShopierPanel.Veri;

namespace ShopierPanel.UI
{
    /// <summary>
    /// Built entirely in code; the constructor ends with OturumTazele, so the filters and the first
    /// page are loaded before the control is first shown.
    /// </summary>
    public class SiparislerPaneli : UserControl
    {
        /// <summary>
        /// Rows per grid page; Tazele uses it both for the page-count rounding and as the page size
        /// handed to SiparisDepo.Listele.
        /// </summary>
        private const int SayfaBoyu = 100;

        private readonly DataGridView _tablo;
        private readonly TextBox _txtArama;
        /// <summary>
        /// Status, payment and tracking filters whose selected FiltreSecenek values feed Filtre();
        /// the status list stays empty until DurumlariDoldur fills it.
        /// </summary>
        private readonly ComboBox _cmbDurum, _cmbOdeme, _cmbTakip;
        private readonly Button _btnSenkron;
        /// <summary>
        /// Its selected value is mapped to status and date parameters by the switch in
        /// SenkronlaAsync and is never passed to the list query.
        /// </summary>
        private readonly ComboBox _cmbKapsam;
        /// <summary>
        /// Range bounds, visible only when the range option is chosen as scope, and read only by
        /// SenkronlaAsync.
        /// </summary>
        private readonly DateTimePicker _dtBaslangic, _dtBitis;
        private readonly Button _btnIptal;
        private readonly Button _btnKargo, _btnShopierdeAc, _btnFinans;
        private readonly ProgressBar _cubuk;
        /// <summary>
        /// Holds the progress bar; KipDegistir switches its height between 0 and 20, and the header
        /// height handler adds that height only while the row is visible.
        /// </summary>
        private readonly Panel _cubukSatir;
        private Label _lblDurum, _lblSayac, _lblOzet;
        private TextBox _txtAyrinti;
        private readonly Label _lblSayfa;
        private readonly Button _btnOnceki, _btnSonraki;

        /// <summary>
        /// Current page, 1-based; every filter change resets it to 1, and Tazele clamps it to the
        /// page count.
        /// </summary>
        private int _sayfa = 1;
        /// <summary>
        /// Page count from the last Tazele, never below 1; the Next button compares against it.
        /// </summary>
        private int _toplamSayfa = 1;
        /// <summary>
        /// Non-null only while a sync runs: created at the start of SenkronlaAsync and disposed and
        /// cleared in its finally block; DugmeDurumu and BolumAcildi read null as "no sync
        /// running".
        /// </summary>
        private CancellationTokenSource _iptalKaynak;

        /// <summary>
        /// Builds the header rows, paging bar, grid and detail pane, then calls OturumTazele; the
        /// order of the three top-level Controls.Add calls at the end decides the docking layout.
        /// </summary>
        public SiparislerPaneli()
        {
            Dock = DockStyle.Fill;
            BackColor = Tema.Zemin;
            Font = Tema.Normal;

            // --- üst satırlar -------------------------------------------
            // Buton şeridi ve filtreler iki ayrı satır.
            var ust = new Panel { Dock = DockStyle.Top, Height = 74 };

            // First row holds the action buttons and the scope picker; WrapContents with AutoSize
            // lets it grow taller when the control is narrow, and the height handler below picks
            // that up.
            var satir1 = new FlowLayoutPanel
            {
                Dock = DockStyle.Top, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink,
                FlowDirection = FlowDirection.LeftToRight, WrapContents = true, Padding = new Padding(0, 2, 0, 2)
            };

            _btnSenkron = Tema.IkincilDugme("Siparişleri çek", 130, 28);
            // The async lambda lets the UI keep responding while the sync awaits; SenkronlaAsync
            // catches its own exceptions.
            _btnSenkron.Click += async (s, e) => await SenkronlaAsync();

            // Çekme kapsamı. Liste FİLTRESİ değil — o yalnızca ayna üzerinde çalışır.
            _cmbKapsam = new ComboBox
            {
                Width = 150, DropDownStyle = ComboBoxStyle.DropDownList, FlatStyle = FlatStyle.Standard
            };
            // Values are matched by the switch in SenkronlaAsync; the null value (all orders)
            // matches no case there, so that fetch gets no status or date limit.
            _cmbKapsam.Items.AddRange(new object[]
            {
                new FiltreSecenek("unfulfilled", "Kargolanmamışlar"),
                new FiltreSecenek("son90", "Son 90 gün"),
                new FiltreSecenek("son12ay", "Son 12 ay"),
                new FiltreSecenek(null, "Tüm siparişler"),
                new FiltreSecenek("aralik", "Tarih aralığı...")
            });
            // Index 0 makes unfulfilled orders the default scope, which is also what BolumAcildi
            // uses for the first automatic fetch.
            _cmbKapsam.SelectedIndex = 0;
            // Attached after the default selection, so setting index 0 above does not show the
            // hint message at start-up.
            _cmbKapsam.SelectedIndexChanged += (s, e) =>
            {
                TarihAlanlariniAyarla();
                Durum("Kapsam yalnızca ÇEKİLECEK siparişleri belirler. Liste aynadaki tüm siparişleri gösterir; temizlemek için sağ tık.");
            };

            // Default range runs from 30 days ago to today; both pickers stay hidden until the
            // range option is chosen.
            _dtBaslangic = new DateTimePicker
                { Width = 110, Format = DateTimePickerFormat.Short, Visible = false, Value = DateTime.Today.AddDays(-30) };
            _dtBitis = new DateTimePicker
                { Width = 110, Format = DateTimePickerFormat.Short, Visible = false, Value = DateTime.Today };

            _btnIptal = Tema.IkincilDugme("İptal", 64, 28);
            _btnIptal.Enabled = false;
            // Cancel only signals the token given to the sync service; the finally block in
            // SenkronlaAsync then resets the controls.
            _btnIptal.Click += delegate { if (_iptalKaynak != null) _iptalKaynak.Cancel(); };

            // Starts hidden with zero height; KipDegistir opens it only during a sync.
            _cubukSatir = new Panel
                { Dock = DockStyle.Bottom, Height = 0, Visible = false, Padding = new Padding(0, 4, 0, 0) };
            _cubuk = new ProgressBar { Dock = DockStyle.Fill, Maximum = 100, Visible = false };
            _cubukSatir.Controls.Add(_cubuk);

            _btnKargo = Tema.BirincilDugme("Kargo bilgisi gir", 150, 28);
            _btnKargo.Click += async (s, e) => await KargoGirAsync();
            _btnShopierdeAc = Tema.IkincilDugme("Shopier panelini aç", 150, 28);
            _btnShopierdeAc.Click += (s, e) => ShopierdeAc();
            _btnFinans = Tema.IkincilDugme("Kesinti kırılımı", 130, 28);
            _btnFinans.Click += async (s, e) => await FinansGosterAsync();

            // This order is the left-to-right order on the row, so the date pickers appear right
            // beside the scope box when shown.
            foreach (var c in new Control[] { _btnSenkron, _btnIptal, _cmbKapsam, _dtBaslangic, _dtBitis,
                                               _btnKargo, _btnFinans, _btnShopierdeAc })
            {
                c.Margin = new Padding(0, 2, 6, 2);
                satir1.Controls.Add(c);
            }

            var satir2 = new Panel { Dock = DockStyle.Top, Height = 36 };
            satir2.Controls.Add(new Label { Text = "Ara", AutoSize = true, Location = new Point(0, 8), ForeColor = Tema.YaziSolgun });
            _txtArama = new TextBox { Location = new Point(30, 5), Width = 190, BorderStyle = BorderStyle.FixedSingle };
            // Enter applies the search from page 1; SuppressKeyPress stops the key from reaching
            // the single-line box, which would otherwise beep.
            _txtArama.KeyDown += (s, e) =>
            {
                if (e.KeyCode == Keys.Enter) { _sayfa = 1; Tazele(); e.SuppressKeyPress = true; }
            };

            // Fixed x offsets place the three filter boxes left to right after the search box in
            // the second row.
            _cmbDurum = Acilir(226, 130);
            _cmbOdeme = Acilir(362, 150);
            _cmbTakip = Acilir(518, 160);
            _cmbOdeme.Items.AddRange(new object[] { new FiltreSecenek(null, "Tüm ödemeler"),
                                                     new FiltreSecenek("paid", "Ödendi"),
                                                     new FiltreSecenek("unpaid", "Ödenmedi") });
            _cmbOdeme.SelectedIndex = 0;
            _cmbTakip.Items.AddRange(new object[] { new FiltreSecenek(null, "Takip: hepsi"),
                                                     new FiltreSecenek("yok", "Takip numarası yok"),
                                                     new FiltreSecenek("var", "Takip numarası var") });
            _cmbTakip.SelectedIndex = 0;

            // Any filter choice goes back to page 1 before reloading, because the old page number
            // may not exist under the new filter.
            foreach (var c in new[] { _cmbDurum, _cmbOdeme, _cmbTakip })
                c.SelectedIndexChanged += (s, e) => { _sayfa = 1; Tazele(); };

            var btnFiltrele = Tema.IkincilDugme("Filtrele", 80, 26);
            btnFiltrele.Location = new Point(688, 5);
            // Same effect as pressing Enter in the search box; typing alone never reloads the
            // list.
            btnFiltrele.Click += (s, e) => { _sayfa = 1; Tazele(); };

            _lblSayac = new Label
                { Text = "", Dock = DockStyle.Right, Width = 230, TextAlign = ContentAlignment.MiddleRight,
                  Font = Tema.Kucuk, ForeColor = Tema.YaziSolgun };

            satir2.Controls.Add(_txtArama);
            satir2.Controls.Add(_cmbDurum);
            satir2.Controls.Add(_cmbOdeme);
            satir2.Controls.Add(_cmbTakip);
            satir2.Controls.Add(btnFiltrele);
            satir2.Controls.Add(_lblSayac);

            // Added in reverse visual order: with docking, the last-added control is docked first,
            // so satir1 sits at the very top, satir2 under it and the progress row at the header's
            // bottom.
            ust.Controls.Add(_cubukSatir);
            ust.Controls.Add(satir2);
            ust.Controls.Add(satir1);

            // Şerit yüksekliği satırların toplamını izler.
            EventHandler yukseklikGuncelle = (s, e) =>
            {
                // Example: a wrapped first row of 36 pixels, the 36-pixel second row and the
                // 20-pixel progress row during a sync give 92; when idle the progress row adds
                // nothing.
                int yeni = satir1.Height + satir2.Height + (_cubukSatir.Visible ? _cubukSatir.Height : 0);
                if (ust.Height != yeni) ust.Height = yeni;
            };
            // satir2 has a fixed height, so only the first row and the progress row can change the
            // total.
            satir1.SizeChanged += yukseklikGuncelle;
            _cubukSatir.SizeChanged += yukseklikGuncelle;
            _cubukSatir.VisibleChanged += yukseklikGuncelle;
            // Runs once the handle exists, so the initial height reflects the first row's real
            // wrapped size.
            HandleCreated += (s, e) => yukseklikGuncelle(s, e);

            // --- alt çubuk: sayfalama ---------------------------------
            var alt = new Panel { Dock = DockStyle.Bottom, Height = 54 };
            _btnOnceki = Tema.IkincilDugme("◀ Önceki", 90, 26);
            _btnOnceki.Location = new Point(0, 2);
            // The guards keep the page within 1 to _toplamSayfa even when a click arrives before
            // the button state has been refreshed.
            _btnOnceki.Click += (s, e) => { if (_sayfa > 1) { _sayfa--; Tazele(); } };
            _lblSayfa = new Label
                { Text = "Sayfa 1 / 1", AutoSize = false, Location = new Point(96, 6), Size = new Size(110, 18),
                  TextAlign = ContentAlignment.MiddleCenter, ForeColor = Tema.YaziSolgun };
            _btnSonraki = Tema.IkincilDugme("Sonraki ▶", 90, 26);
            _btnSonraki.Location = new Point(212, 2);
            _btnSonraki.Click += (s, e) => { if (_sayfa < _toplamSayfa) { _sayfa++; Tazele(); } };
            _lblDurum = new Label
                { Text = "", AutoSize = false, Location = new Point(0, 32), Size = new Size(900, 18),
                  Font = Tema.Kucuk, ForeColor = Tema.YaziSolgun };
            alt.Controls.Add(_btnOnceki);
            alt.Controls.Add(_lblSayfa);
            alt.Controls.Add(_btnSonraki);
            alt.Controls.Add(_lblDurum);

            // --- tablo + ayrıntı --------------------------------------
            var govde = new Panel { Dock = DockStyle.Fill };
            // AutoGenerateColumns is off, so only the columns added by Kolon appear; any other
            // column in the bound DataTable, such as kargo_firma, stays hidden.
            _tablo = new DataGridView
            {
                Dock = DockStyle.Fill, AllowUserToAddRows = false, AllowUserToDeleteRows = false,
                ReadOnly = true, RowHeadersVisible = false, SelectionMode = DataGridViewSelectionMode.FullRowSelect,
                MultiSelect = false, AutoGenerateColumns = false,
                AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill
            };
            // Names must match the DataTable columns from SiparisDepo.Listele, because each column
            // binds by DataPropertyName; the numbers are relative fill weights, so Alıcı (17) gets
            // about twice the width of İl (8).
            Kolon("id", "Sipariş", 11);
            Kolon("olusturma", "Tarih", 15);
            Kolon("alici_ad", "Alıcı", 17);
            Kolon("alici_il", "İl", 8);
            Kolon("kalem", "Kalem", 7);
            Kolon("toplam", "Tutar", 11);
            Kolon("durum", "Durum", 14);
            Kolon("odeme_durum", "Ödeme", 9);
            Kolon("takip_no", "Takip no", 8);
            // Each selection change refreshes the buttons and reloads the selected order from the
            // mirror into the detail pane.
            _tablo.SelectionChanged += (s, e) => { DugmeDurumu(); AyrintiyiGoster(); };
            // RowIndex is -1 for the header row, so double-clicking a header does not open the
            // shipping dialog.
            _tablo.CellDoubleClick += async (s, e) => { if (e.RowIndex >= 0) await KargoGirAsync(); };

            // Menu items call the same handlers as the buttons; mirror clearing and shipping-code
            // creation are offered only here.
            var cm = new ContextMenuStrip();
            cm.Items.Add("Kargo bilgisi gir", null, async (s, e) => await KargoGirAsync());
            cm.Items.Add("Kesinti kırılımı", null, async (s, e) => await FinansGosterAsync());
            cm.Items.Add("Anlaşmalı kargo kodu üret", null, async (s, e) => await KargoKoduAsync());
            cm.Items.Add(new ToolStripSeparator());
            cm.Items.Add("Sipariş aynasını temizle", null, (s, e) => AynayiTemizle());
            cm.Items.Add("Shopier panelini aç", null, (s, e) => ShopierdeAc());
            cm.Items.Add(new ToolStripSeparator());
            // Copies nothing when no row is selected.
            cm.Items.Add("Sipariş numarasını kopyala", null, (s, e) =>
            {
                var id = SeciliId();
                if (id != null) Clipboard.SetText(id);
            });
            _tablo.ContextMenuStrip = cm;

            Tema.Izgara(_tablo);
            govde.Controls.Add(_tablo);
            // The detail panel docks Right and is added after the Fill grid, so it is laid out
            // first and the grid takes the remaining width.
            govde.Controls.Add(AyrintiPaneli());

            // govde (Fill) is added first, so the header and paging bar added after it are docked
            // first and the body fills the space left between them.
            Controls.Add(govde);
            Controls.Add(ust);
            Controls.Add(alt);

            // Fills the status filter and loads the first page; with no open session this only
            // leaves the grid empty.
            OturumTazele();
        }

        /// <summary>
        /// Creates a drop-down-list combo at the given x in the second row; DropDownList allows
        /// only values that are in the list.
        /// </summary>
        private ComboBox Acilir(int x, int genislik)
        {
            return new ComboBox
                { Location = new Point(x, 5), Width = genislik, DropDownStyle = ComboBoxStyle.DropDownList, FlatStyle = FlatStyle.Standard };
        }

        /// <summary>
        /// Name and DataPropertyName are the same, so a cell can be read by column name (as
        /// SeciliId does with "id") and binds to the DataTable column of that name.
        /// </summary>
        private void Kolon(string ad, string baslik, int agirlik)
        {
            _tablo.Columns.Add(new DataGridViewTextBoxColumn
                { Name = ad, DataPropertyName = ad, HeaderText = baslik, FillWeight = agirlik });
        }

        /// <summary>
        /// Builds the right-hand detail pane and assigns _lblOzet and _txtAyrinti, which
        /// AyrintiyiGoster fills later.
        /// </summary>
        private Control AyrintiPaneli()
        {
            var panel = new Panel { Dock = DockStyle.Right, Width = 330, BackColor = Tema.Kart, Padding = new Padding(12) };
            panel.Paint += (s, e) =>
            {
                // Draws a one-pixel left border line on every repaint.
                using (var kalem = new Pen(Tema.Cizgi)) e.Graphics.DrawLine(kalem, 0, 0, 0, panel.Height);
            };
            _lblOzet = new Label { Text = "Sipariş seçilmedi.", Dock = DockStyle.Top, Height = 44, Font = Tema.Kalin, ForeColor = Tema.Yazi };
            _txtAyrinti = new TextBox
            {
                Dock = DockStyle.Fill, Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical,
                BorderStyle = BorderStyle.FixedSingle, BackColor = Color.FromArgb(250, 251, 253), Font = Tema.Tekgenislik
            };
            // The Fill text box is added before the Top label, so the label docks first and the
            // text box takes the rest.
            panel.Controls.Add(_txtAyrinti);
            panel.Controls.Add(_lblOzet);
            return panel;
        }

        // --- senkron ------------------------------------------------------

        private async Task SenkronlaAsync()
        {
            // Runs one sync for the chosen scope: it refuses without an open session, locks the
            // scope controls, streams progress to the bar, then writes a summary and reloads the
            // filters and the list.
            var oturum = Oturum.Etkin;
            if (oturum == null || !oturum.Acik) { Durum("Bağlantı yok.", "hata"); return; }

            // Created before the mode switch, so DugmeDurumu and BolumAcildi see a sync in
            // progress from this point on.
            _iptalKaynak = new CancellationTokenSource();
            KipDegistir(true);
            _cubuk.Value = 0;

            // A Progress<T> created on the UI thread runs this callback there. Example: page 3 of
            // 8 gives 3*100/8 = 37 percent; Math.Min caps the value at 100, and the ToplamSayfa
            // check leaves the bar alone when no page total is known.
            var ilerleme = new Progress<SenkronDurumu>(d =>
            {
                if (d.ToplamSayfa > 0)
                    _cubuk.Value = Math.Min(100, d.Sayfa * 100 / Math.Max(1, d.ToplamSayfa));
                Durum(d.Mesaj ?? "");
            });

            try
            {
                // Maps the scope to API parameters: unfulfilled sends only a status, the two
                // relative options set only a UTC start, all orders leaves everything unset, and
                // the range option uses both picker dates.
                var secim = FiltreSecenek.SeciliDeger(_cmbKapsam);
                string durum = null;
                DateTime? kayitBas = null, kayitBit = null;

                switch (secim)
                {
                    case "unfulfilled":
                        durum = "unfulfilled";
                        break;
                    case "son90":
                        kayitBas = DateTime.UtcNow.AddDays(-90);
                        break;
                    case "son12ay":
                        kayitBas = DateTime.UtcNow.AddMonths(-12);
                        break;
                    case "aralik":
                        kayitBas = _dtBaslangic.Value.Date;
                        // The end is the last second of the chosen end day: end date plus one day
                        // minus one second gives 23:59:59 on that day.
                        kayitBit = _dtBitis.Value.Date.AddDays(1).AddSeconds(-1);
                        break;
                }

                // The service is built from the session's API client and mirror database; this
                // method only reads the summary it returns.
                var srv = new SenkronServisi(oturum.Api, oturum.Db);
                var sonuc = await srv.SiparisleriSenkronlaAsync(0, ilerleme, _iptalKaynak.Token,
                                                                durum, kayitBas, kayitBit);

                // A reported error goes to the status line, but DurumlariDoldur and Tazele below
                // still run on both branches.
                if (sonuc.Hata != null)
                {
                    Durum("Senkron hatası: " + sonuc.Hata, "hata");
                }
                else
                {
                    var ozet = new StringBuilder();
                    // Summary example: processed count, the server's total when it reported page
                    // info above zero, pages visited, a cancel note if cancelled, and elapsed
                    // seconds to one decimal.
                    ozet.Append(sonuc.Islenen).Append(" sipariş çekildi");
                    if (sonuc.SayfaBilgisiVar && sonuc.ToplamKayit > 0)
                        ozet.Append(" · sunucu bu kapsamda ").Append(sonuc.ToplamKayit).Append(" kayıt bildirdi");
                    else
                        ozet.Append(" · sunucu toplam sayı bildirmedi");
                    ozet.Append(" · ").Append(sonuc.GezilenSayfa).Append(" sayfa");
                    if (sonuc.IptalEdildi)
                        ozet.Append(" · iptal edildi");
                    ozet.Append(string.Format(" ({0:0.0} sn)", sonuc.Sure.TotalSeconds));
                    Durum(ozet.ToString(), "basarili");
                }
                // A sync can bring new status codes, so the status filter is rebuilt from the
                // mirror before the list reloads.
                DurumlariDoldur();
                Tazele();
            }
            catch (Exception ex)
            {
                Durum("Hata: " + ex.Message, "hata");
            }
            finally
            {
                // Runs after success, error and cancel alike: it resets the bar, unlocks the
                // controls and disposes the token source, nulling it so a new sync can start.
                _cubuk.Value = 0;
                KipDegistir(false);
                if (_iptalKaynak != null) { _iptalKaynak.Dispose(); _iptalKaynak = null; }
            }
        }

        /// <summary>
        /// Shows the date pickers only for the range scope; if the start date is after the end
        /// date, the start is moved to 30 days before the end.
        /// </summary>
        private void TarihAlanlariniAyarla()
        {
            bool aralik = FiltreSecenek.SeciliDeger(_cmbKapsam) == "aralik";
            _dtBaslangic.Visible = aralik;
            _dtBitis.Visible = aralik;
            if (aralik && _dtBaslangic.Value > _dtBitis.Value)
                _dtBaslangic.Value = _dtBitis.Value.AddDays(-30);
        }

        /// <summary>
        /// Switches between sync and idle mode: the progress row opens to 20 pixels (its size
        /// events resize the header), sync and scope controls lock and Cancel becomes usable; the
        /// per-order buttons are left to DugmeDurumu.
        /// </summary>
        private void KipDegistir(bool calisiyor)
        {
            _cubuk.Visible = calisiyor;
            if (_cubukSatir != null)
            {
                _cubukSatir.Visible = calisiyor;
                _cubukSatir.Height = calisiyor ? 20 : 0;
            }
            _btnSenkron.Enabled = !calisiyor;
            _btnIptal.Enabled = calisiyor;
            _cmbKapsam.Enabled = !calisiyor;
            _dtBaslangic.Enabled = !calisiyor;
            _dtBitis.Enabled = !calisiyor;
        }

        // --- liste --------------------------------------------------------

        public void Tazele()
        {
            // Reloads the current page from the mirror: it counts matching rows, derives the page
            // count, clamps the page, reads that page and formats it for display.
            var oturum = Oturum.Etkin;
            // Without an open session the grid and the counter are cleared instead of keeping old
            // rows.
            if (oturum == null || !oturum.Acik) { _tablo.DataSource = null; _lblSayac.Text = ""; return; }

            try
            {
                var depo = new SiparisDepo(oturum.Db);
                var f = Filtre();
                int toplam = depo.FiltreliSayi(f);
                // Ceiling division: 250 matches give (250+99)/100 = 3 pages and 200 give 2, while
                // 0 gives 0, which Math.Max lifts to 1 so the label reads "Sayfa 1 / 1".
                _toplamSayfa = Math.Max(1, (toplam + SayfaBoyu - 1) / SayfaBoyu);
                // A narrower filter can leave the page past the end; clamping sends Listele to the
                // last existing page.
                if (_sayfa > _toplamSayfa) _sayfa = _toplamSayfa;

                var tablo = depo.Listele(f, _sayfa, SayfaBoyu);
                // Formatting runs before binding, so the grid shows labels and local values from
                // the start.
                Bicimle(tablo);
                _tablo.DataSource = tablo;

                _lblSayfa.Text = "Sayfa " + _sayfa + " / " + _toplamSayfa;
                _btnOnceki.Enabled = _sayfa > 1;
                _btnSonraki.Enabled = _sayfa < _toplamSayfa;

                // Example: 40 filtered of 250 mirrored shows "40 / 250 sipariş (filtreli /
                // aynada)"; when the filter excludes nothing, only the mirror count is shown.
                int aynaSayi = depo.Sayi();
                _lblSayac.Text = toplam == aynaSayi ? aynaSayi + " sipariş (aynada)" : toplam + " / " + aynaSayi + " sipariş (filtreli / aynada)";
                // Refreshes the buttons and the detail pane for whichever row is selected after
                // rebinding.
                DugmeDurumu();
                AyrintiyiGoster();
            }
            catch (Exception ex)
            {
                Durum("Liste okunamadı: " + ex.Message, "hata");
            }
        }

        /// <summary>Zaman damgasını yerelde gösterir; ayna UTC tutar.</summary>
        private static void Bicimle(DataTable tablo)
        {
            // Returns at once when there is no date column, which also skips the amount and label
            // conversions below.
            if (!tablo.Columns.Contains("olusturma")) return;
            // Converted values go into a temporary string column, are then copied back over
            // olusturma, and the helper column is removed.
            tablo.Columns.Add("tarih_gosterim", typeof(string));
            foreach (DataRow r in tablo.Rows)
            {
                var ham = Convert.ToString(r["olusturma"]);
                DateTime d;
                // RoundtripKind keeps a trailing Z or offset as UTC; a value without one stays
                // Unspecified, which ToLocalTime also treats as UTC; text that does not parse is
                // kept as it is.
                r["tarih_gosterim"] = DateTime.TryParse(ham, CultureInfo.InvariantCulture,
                                                        DateTimeStyles.RoundtripKind, out d)
                    ? d.ToLocalTime().ToString("dd.MM.yyyy HH:mm")
                    : ham;
            }
            foreach (DataRow r in tablo.Rows) r["olusturma"] = r["tarih_gosterim"];
            tablo.Columns.Remove("tarih_gosterim");

            // Tutar ham "69.66"; Türkçe kültürde ondalık nokta sayılmaz → 6966,00. Sayıyı biçimlendir.
            if (tablo.Columns.Contains("toplam"))
            {
                tablo.Columns.Add("tutar_gosterim", typeof(string));
                foreach (DataRow r in tablo.Rows)
                {
                    var ham = r["toplam"];
                    // Null or DBNull amounts show as a dash.
                    if (ham == null || ham == DBNull.Value) { r["tutar_gosterim"] = "-"; continue; }
                    decimal d;
                    // Commas become dots before an invariant parse, so "69,66" and "69.66" both
                    // read as 69.66 and print as "69,66" under tr-TR N2; 1234.5 prints "1.234,50";
                    // text that still fails to parse is shown unchanged.
                    r["tutar_gosterim"] = decimal.TryParse(Convert.ToString(ham).Replace(',', '.'),
                                                           NumberStyles.Any, CultureInfo.InvariantCulture, out d)
                        ? d.ToString("N2", new CultureInfo("tr-TR"))
                        : Convert.ToString(ham);
                }
            }

            // Durum / ödeme / firma değerleri kod olarak gelir (paid, unfulfilled). İnsana göre çevrilir.
            foreach (var kolon in new[] { "durum", "odeme_durum", "kargo_firma" })
            {
                if (!tablo.Columns.Contains(kolon)) continue;
                // Etiketler.Coz replaces each stored code with its display label in place.
                foreach (DataRow r in tablo.Rows) r[kolon] = Etiketler.Coz(r[kolon]);
            }

            if (tablo.Columns.Contains("tutar_gosterim"))
            {
                // toplam is not in the label pass, so copying the formatted amounts back after it
                // gives the same result as doing it earlier.
                foreach (DataRow r in tablo.Rows) r["toplam"] = r["tutar_gosterim"];
                tablo.Columns.Remove("tutar_gosterim");
            }
            // Marks every edit above as accepted, so the bound table shows no pending row changes.
            tablo.AcceptChanges();
        }

        private SiparisFiltresi Filtre()
        {
            // Null values from the "all" options mean that field sets no restriction.
            return new SiparisFiltresi
            {
                Arama = _txtArama.Text,
                Durum = FiltreSecenek.SeciliDeger(_cmbDurum),
                OdemeDurumu = FiltreSecenek.SeciliDeger(_cmbOdeme),
                TakipsizMi = FiltreSecenek.SeciliDeger(_cmbTakip) == "yok" ? true
                           : FiltreSecenek.SeciliDeger(_cmbTakip) == "var" ? (bool?)false
                           : null
            };
        }

        private void DurumlariDoldur()
        {
            // The current choice is saved first because Items.Clear below drops the selection.
            var secili = FiltreSecenek.SeciliDeger(_cmbDurum);
            _cmbDurum.Items.Clear();
            _cmbDurum.Items.Add(new FiltreSecenek(null, "Tüm durumlar"));
            _cmbDurum.Items.Add(new FiltreSecenek("unfulfilled", "Kargolanmadı"));
            _cmbDurum.Items.Add(new FiltreSecenek("fulfilled", "Kargolandı"));

            var oturum = Oturum.Etkin;
            if (oturum != null && oturum.Acik)
            {
                try
                {
                    // fulfilled and unfulfilled are skipped because the fixed entries above
                    // already cover them, so no status appears twice.
                    foreach (var d in new SiparisDepo(oturum.Db).Durumlar())
                        if (d != "fulfilled" && d != "unfulfilled")
                            _cmbDurum.Items.Add(new FiltreSecenek(d, Etiketler.Coz(d)));
                }
                catch (Exception) { }
            }
            // Tries to reselect the previous value; if nothing ends up selected, the "all" entry
            // at index 0 is chosen.
            FiltreSecenek.Sec(_cmbDurum, secili);
            if (_cmbDurum.SelectedIndex < 0) _cmbDurum.SelectedIndex = 0;
        }

        private string SeciliId()
        {
            // MultiSelect is off, so the first selected row is the only one; no selection returns
            // null.
            if (_tablo.SelectedRows.Count == 0) return null;
            var hucre = _tablo.SelectedRows[0].Cells["id"];
            return hucre == null ? null : Convert.ToString(hucre.Value);
        }

        private void DugmeDurumu()
        {
            // Sync needs an open session and no running sync; the per-order buttons need an open
            // session and a selected row.
            bool acik = Oturum.Etkin != null && Oturum.Etkin.Acik;
            bool secili = _tablo.SelectedRows.Count > 0;
            _btnSenkron.Enabled = acik && _iptalKaynak == null;
            _btnKargo.Enabled = acik && secili;
            _btnShopierdeAc.Enabled = acik && secili;
            _btnFinans.Enabled = acik && secili;
        }

        private void AyrintiyiGoster()
        {
            // Reads the full order for the selected id from the mirror on each call; a missing
            // selection or session resets the pane.
            var id = SeciliId();
            var oturum = Oturum.Etkin;
            if (string.IsNullOrEmpty(id) || oturum == null || !oturum.Acik)
            {
                _lblOzet.Text = "Sipariş seçilmedi."; _txtAyrinti.Text = ""; return;
            }

            var s = new SiparisDepo(oturum.Db).Getir(id);
            // An id with no readable mirror record keeps the header and asks the user to fetch the
            // orders again.
            if (s == null) { _lblOzet.Text = "Sipariş " + id; _txtAyrinti.Text = "Ayna kaydı okunamadı. Siparişleri yeniden çek."; return; }

            // The header shows the id and, when totals exist, the total followed by the currency.
            _lblOzet.Text = "Sipariş " + s.Id + "\r\n" + (s.Toplamlar != null ? s.Toplamlar.Toplam : "") + " " + s.ParaBirimi;
            _txtAyrinti.Text = AyrintiMetni(s);
        }

        private static string AyrintiMetni(Siparis s)
        {
            // Sections with no data are left out, except shipments, which print either their
            // records or a "no record" line.
            var metin = new StringBuilder();
            metin.AppendLine("DURUM");
            metin.AppendLine("  Sipariş   : " + Etiketler.Coz(s.Durum));
            metin.AppendLine("  Ödeme     : " + Etiketler.Coz(s.OdemeDurumu));
            metin.AppendLine("  Yöntem    : " + Etiketler.Coz(s.OdemeYontemi) + (s.Taksitli ? " (taksitli)" : ""));
            // Times are shown in local time as day.month.year hour:minute; a missing date prints a
            // dash.
            metin.AppendLine("  Tarih     : " + (s.OlusturmaTarihi.HasValue ? s.OlusturmaTarihi.Value.ToLocalTime().ToString("dd.MM.yyyy HH:mm") : "-"));

            if (s.Toplamlar != null)
            {
                metin.AppendLine();
                metin.AppendLine("TUTARLAR (" + s.ParaBirimi + ")");
                metin.AppendLine("  Ara toplam: " + (s.Toplamlar.AraToplam ?? "-"));
                metin.AppendLine("  Kargo     : " + (s.Toplamlar.Kargo ?? "-"));
                metin.AppendLine("  İndirim   : " + (s.Toplamlar.Indirim ?? "-"));
                metin.AppendLine("  Toplam    : " + (s.Toplamlar.Toplam ?? "-"));
            }

            if (s.Kalemler != null && s.Kalemler.Count > 0)
            {
                metin.AppendLine();
                metin.AppendLine("KALEMLER (" + s.Kalemler.Count + ")");
                foreach (var k in s.Kalemler)
                {
                    // Each item prints quantity, title and any type label, then unit price → line
                    // total and any product id, then any selections and options summarised by
                    // Ozet.
                    metin.AppendLine("  " + k.Adet + " x " + (k.Baslik ?? "-") + (string.IsNullOrEmpty(k.Tip) ? "" : "   [" + Etiketler.Coz(k.Tip) + "]"));
                    metin.AppendLine("      " + (k.Fiyat ?? "-") + "  →  " + (k.Toplam ?? "-") + (string.IsNullOrEmpty(k.UrunId) ? "" : "   #" + k.UrunId));
                    if (k.Secim != null && k.Secim.Count > 0) metin.AppendLine("      seçim: " + Ozet(k.Secim));
                    if (k.Opsiyonlar != null && k.Opsiyonlar.Count > 0) metin.AppendLine("      opsiyon: " + Ozet(k.Opsiyonlar));
                }
            }

            var teslimat = s.TeslimatBilgisi;
            if (teslimat != null)
            {
                metin.AppendLine();
                metin.AppendLine("TESLİMAT");
                // Ham JSON yerine insanın okuyacağı parçalar.
                metin.AppendLine("  " + teslimat.AdSoyad);
                if (!string.IsNullOrWhiteSpace(teslimat.Telefon)) metin.AppendLine("  " + teslimat.Telefon);
                if (!string.IsNullOrWhiteSpace(teslimat.Eposta)) metin.AppendLine("  " + teslimat.Eposta);
                if (!string.IsNullOrWhiteSpace(teslimat.Adres)) metin.AppendLine("  " + teslimat.Adres);
                // Missing parts join as empty strings, and Trim strips separators left at either
                // end, so when only Il is set just that value remains; a gap in the middle keeps
                // its slashes.
                metin.AppendLine("  " + string.Join(" / ", new[] { teslimat.Ilce, teslimat.Il, teslimat.PostaKodu, teslimat.Ulke }).Trim(' ', '/'));
            }

            if (s.Sevkiyatlar != null && s.Sevkiyatlar.Count > 0)
            {
                metin.AppendLine();
                metin.AppendLine("SEVKİYAT (" + s.Sevkiyatlar.Count + ")");
                foreach (var k in s.Sevkiyatlar)
                {
                    metin.AppendLine("  Firma     : " + Etiketler.Coz(k.Firma));
                    metin.AppendLine("  Takip no  : " + (k.TakipNo ?? "-"));
                    metin.AppendLine("  Durum     : " + Etiketler.Coz(k.Durum));
                    if (!string.IsNullOrWhiteSpace(k.Tip)) metin.AppendLine("  Tip       : " + Etiketler.Coz(k.Tip));
                    if (!string.IsNullOrWhiteSpace(k.Yontem)) metin.AppendLine("  Yöntem    : " + Etiketler.Coz(k.Yontem));
                    if (!string.IsNullOrWhiteSpace(k.TakipAdresi)) metin.AppendLine("  Adres     : " + k.TakipAdresi);
                    metin.AppendLine();
                }
            }
            else
            {
                metin.AppendLine();
                metin.AppendLine("SEVKİYAT");
                metin.AppendLine("  Kayıt yok. Kargo bilgisi girilmemiş.");
            }

            if (s.ParaIadeleri != null && s.ParaIadeleri.Count > 0)
            {
                metin.AppendLine();
                metin.AppendLine("İADELER (" + s.ParaIadeleri.Count + ")");
                foreach (var i in s.ParaIadeleri)
                {
                    // Each refund shows its type and status labels, then the amount with its
                    // currency and the request and refund times when present.
                    metin.AppendLine("  " + Etiketler.Coz(i.Tip) + "  ·  " + Etiketler.Coz(i.Durum));
                    metin.AppendLine("      tutar: " + (i.Toplam ?? "-") + " " + i.ParaBirimi);
                    if (i.TalepTarihi.HasValue) metin.AppendLine("      talep: " + i.TalepTarihi.Value.ToLocalTime().ToString("dd.MM.yyyy HH:mm"));
                    if (i.IadeTarihi.HasValue) metin.AppendLine("      iade : " + i.IadeTarihi.Value.ToLocalTime().ToString("dd.MM.yyyy HH:mm"));
                }
            }

            if (!string.IsNullOrWhiteSpace(s.Not))
            {
                metin.AppendLine(); metin.AppendLine("NOT"); metin.AppendLine("  " + s.Not);
            }
            return metin.ToString();
        }

        private static string Ozet(List<JToken> liste)
        {
            // Objects use their title, then their name, then their whole JSON text; other tokens
            // use their text. Blank names are skipped, so an all-blank list yields an empty
            // string.
            var parcalar = new List<string>();
            foreach (var t in liste)
            {
                var ad = t.Type == JTokenType.Object
                    ? Convert.ToString(t["title"] ?? t["name"] ?? t.ToString())
                    : t.ToString();
                if (!string.IsNullOrWhiteSpace(ad)) parcalar.Add(ad.Trim());
            }
            return string.Join(", ", parcalar);
        }

        // --- eylemler -----------------------------------------------------

        private async Task KargoGirAsync()
        {
            // Flow: session check, feature gate, selected id, prefill from the mirror, dialog,
            // then the API update; the returned order is written to the mirror and the list is
            // reloaded.
            var oturum = Oturum.Etkin;
            if (oturum == null || !oturum.Acik) { Durum("Bağlantı yok.", "hata"); return; }
            // The feature gate is checked before a row is needed, so a disabled feature reports
            // its reason even with nothing selected.
            var siparisKapısı = ShopierPanel.Lisans.LisansKapisi.OzellikIzni("siparis_yonetimi", "Sipariş yönetimi");
            if (!siparisKapısı.Izinli)
            {
                Durum(siparisKapısı.Sebep, "uyari");
                System.Windows.Forms.MessageBox.Show(siparisKapısı.Sebep,
                    "Sipariş yönetimi kapalı", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            var id = SeciliId();
            if (string.IsNullOrEmpty(id)) { Durum("Sipariş seçilmedi.", "uyari"); return; }

            // Mevcut kargo firma+takip no'su aynadaki son kayıttan alınır.
            string mevcutFirma = "", mevcutTakipNo = "";
            var siparisDepo = new SiparisDepo(oturum.Db);
            var mevcutSiparis = siparisDepo.Getir(id);
            if (mevcutSiparis != null && mevcutSiparis.Sevkiyatlar != null)
                foreach (var sv in mevcutSiparis.Sevkiyatlar)
                {
                    // Firm and tracking number are picked independently as the first non-blank
                    // values across the shipments, so they can come from different shipment
                    // records; with none, both stay empty.
                    if (mevcutFirma == "" && !string.IsNullOrWhiteSpace(sv.Firma)) mevcutFirma = sv.Firma;
                    if (mevcutTakipNo == "" && !string.IsNullOrWhiteSpace(sv.TakipNo)) mevcutTakipNo = sv.TakipNo;
                }

            // Tüm kalemler dijitalse sipariş dijital sayılır.
            bool dijitalSiparis = false;
            // Needs at least one item, and every item's type must equal "digital" ignoring case;
            // an order with no items is not digital.
            if (mevcutSiparis != null && mevcutSiparis.Kalemler != null && mevcutSiparis.Kalemler.Count > 0)
            {
                dijitalSiparis = true;
                foreach (var kn in mevcutSiparis.Kalemler)
                    if (!string.Equals(kn.Tip, "digital", StringComparison.OrdinalIgnoreCase))
                    {
                        dijitalSiparis = false;
                        break;
                    }
            }

            using (var form = new KargoFormu(id, mevcutFirma, mevcutTakipNo, dijitalSiparis))
            {
                // Cancelling the dialog changes nothing; form.Govde is the body sent to the API.
                if (form.ShowDialog(this) != DialogResult.OK) return;

                // The button stays disabled during the call; DugmeDurumu in the finally block
                // turns it back on, also after the early return on failure.
                _btnKargo.Enabled = false;
                Durum("Gönderiliyor...");
                try
                {
                    var sonuc = await oturum.Api.SiparisGuncelleAsync(id, form.Govde);
                    if (!sonuc.Basarili)
                    {
                        Durum("Güncellenemedi: " + sonuc.HataMetni, "hata");
                        System.Windows.Forms.MessageBox.Show(sonuc.HataMetni ?? "Bilinmeyen hata",
                            "Sipariş güncellenemedi", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                        return;
                    }
                    // Sunucunun döndürdüğü hal aynaya yazılır.
                    if (sonuc.Veri != null)
                        siparisDepo.Kaydet(sonuc.Veri, DateTime.UtcNow.ToString("o"));
                    // One order operation is counted on the session's usage tracker, and only
                    // after a successful update.
                    if (oturum.Kullanim != null) oturum.Kullanim.Ekle(siparis: 1);
                    oturum.GerekirseYenile(TimeSpan.FromMinutes(2));

                    Tazele();
                    Durum("Kargo bilgisi kaydedildi: " + id, "basarili");
                }
                catch (Exception ex)
                {
                    Durum("Hata: " + ex.Message, "hata");
                }
                finally
                {
                    DugmeDurumu();
                }
            }
        }

        /// <summary>Seçili siparişin kesinti kırılımını ve net tutarını gösterir.</summary>
        private async Task FinansGosterAsync()
        {
            // Reads the financial record for the selected order from the API, not the mirror, and
            // shows it as text in a message box; the button is locked during the call and restored
            // by DugmeDurumu.
            var oturum = Oturum.Etkin;
            if (oturum == null || !oturum.Acik) { Durum("Bağlantı yok.", "hata"); return; }
            var id = SeciliId();
            if (string.IsNullOrEmpty(id)) { Durum("Sipariş seçilmedi.", "uyari"); return; }

            _btnFinans.Enabled = false;
            Durum("Kesinti kırılımı alınıyor...");
            try
            {
                var sonuc = await oturum.Api.SiparisIslemiAsync(id);
                if (!sonuc.Basarili)
                {
                    Durum("Alınamadı: " + sonuc.HataMetni, "hata");
                    System.Windows.Forms.MessageBox.Show(sonuc.HataMetni ?? "Bilinmeyen hata",
                        "Kesinti kırılımı alınamadı", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }
                System.Windows.Forms.MessageBox.Show(FinansMetni(sonuc.Veri, id),
                    "Sipariş " + id + " — kesinti kırılımı", MessageBoxButtons.OK, MessageBoxIcon.Information);
                Durum("Kesinti kırılımı gösterildi.", "basarili");
            }
            catch (Exception ex)
            {
                Durum("Hata: " + ex.Message, "hata");
            }
            finally
            {
                DugmeDurumu();
            }
        }

        private static string FinansMetni(FinansalIslem f, string siparisId)
        {
            // A null record and a record with no printable parts each get their own message.
            if (f == null) return "Bu sipariş için finansal kayıt bulunamadı.";

            var m = new StringBuilder();
            if (f.Brut != null)
            {
                m.AppendLine("ALICI ÖDEDİ");
                m.AppendLine("  " + (f.Brut.KaynakTutar ?? "-") + " " + f.Brut.KaynakParaBirimi);
                // The exchange-rate line is skipped when the rate is empty or exactly the string
                // "1".
                if (!string.IsNullOrEmpty(f.Brut.DovizKuru) && f.Brut.DovizKuru != "1")
                    m.AppendLine("  döviz kuru: " + f.Brut.DovizKuru);

                m.AppendLine();
                m.AppendLine("BRÜT ÖDEME");
                m.AppendLine("  " + (f.Brut.OdemeTutari ?? "-") + " " + f.Brut.OdemeParaBirimi);
            }

            if (f.KesintiKirilimi != null && f.KesintiKirilimi.Count > 0)
            {
                m.AppendLine();
                m.AppendLine("KESİNTİLER");
                foreach (var k in f.KesintiKirilimi)
                    m.AppendLine("  " + Etiketler.Coz(k.Tip).PadRight(14) + (k.Tutar ?? "-") + " " + k.ParaBirimi);
            }

            // The instalment section appears only for a term above zero months.
            if (f.Taksit != null && f.Taksit.Vade.HasValue && f.Taksit.Vade.Value > 0)
            {
                m.AppendLine();
                m.AppendLine("TAKSİT");
                m.AppendLine("  vade        : " + f.Taksit.Vade.Value + " ay");
                m.AppendLine("  faiz        : " + (f.Taksit.FaizMaliyeti ?? "-") + " " + f.Taksit.ParaBirimi);
                m.AppendLine("  üstlenen    : " + Etiketler.Coz(f.Taksit.MaliyetiUstlenen));
            }

            if (f.Net != null && f.Net.Count > 0)
            {
                m.AppendLine();
                m.AppendLine("SANA KALAN (NET)");
                foreach (var n in f.Net)
                    m.AppendLine("  " + (n.Tutar ?? "-") + " " + n.ParaBirimi);
            }

            if (!string.IsNullOrWhiteSpace(f.Aciklama))
            {
                m.AppendLine();
                m.AppendLine("AÇIKLAMA");
                m.AppendLine("  " + f.Aciklama);
            }

            // m is empty only when every section above was skipped.
            return m.Length == 0 ? "Finansal kayıt boş döndü." : m.ToString();
        }

        /// <summary>
        /// Aynadaki tüm sipariş kayıtlarını siler; siparişler yeniden çekilebilir.
        /// </summary>
        private void AynayiTemizle()
        {
            // Deletes every mirrored order after a confirmation that shows the count; an empty
            // mirror or a failed count stops before the dialog.
            var oturum = Oturum.Etkin;
            if (oturum == null || !oturum.Acik) { Durum("Bağlantı yok.", "hata"); return; }

            int onceki;
            try { onceki = new SiparisDepo(oturum.Db).Sayi(); }
            catch (Exception ex) { Durum("Hata: " + ex.Message, "hata"); return; }

            if (onceki == 0) { Durum("Ayna zaten boş.", "uyari"); return; }

            var cevap = System.Windows.Forms.MessageBox.Show(
                "Aynadaki " + onceki + " sipariş kaydı silinecek.\r\n\r\nSiparişler Shopier'de duruyor; yeniden çekilebilir.\r\n\r\nDevam edilsin mi?",
                "Sipariş aynasını temizle", MessageBoxButtons.YesNo, MessageBoxIcon.Question);
            if (cevap != DialogResult.Yes) return;

            try
            {
                // After deletion the page resets to 1 and the status filter is rebuilt, because
                // its extra entries came from the mirror that is now empty.
                int silinen = new SiparisDepo(oturum.Db).Bosalt();
                _sayfa = 1;
                DurumlariDoldur();
                Tazele();
                Durum(silinen + " kayıt silindi. Seçtiğin kapsamla yeniden çek.", "basarili");
            }
            catch (Exception ex)
            {
                Durum("Temizlenemedi: " + ex.Message, "hata");
            }
        }

        private async Task KargoKoduAsync()
        {
            // Requests a contracted shipping code for the selected order with the firm and type
            // chosen in KargoKoduFormu, checking session, feature gate and selection in that
            // order, then shows the returned code.
            var oturum = Oturum.Etkin;
            if (oturum == null || !oturum.Acik) { Durum("Bağlantı yok.", "hata"); return; }

            var kapsi = ShopierPanel.Lisans.LisansKapisi.OzellikIzni("kargo_kodlari", "Kargo kodu yönetimi");
            if (!kapsi.Izinli)
            {
                Durum(kapsi.Sebep, "uyari");
                System.Windows.Forms.MessageBox.Show(kapsi.Sebep,
                    "Kargo kodu kapalı", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            var id = SeciliId();
            if (string.IsNullOrEmpty(id)) { Durum("Sipariş seçilmedi.", "uyari"); return; }

            using (var form = new KargoKoduFormu(id))
            {
                if (form.ShowDialog(this) != DialogResult.OK) return;

                Durum("Kargo kodu üretiliyor...");
                try
                {
                    var sonuc = await oturum.Api.KargoKoduOlusturAsync(id, form.Firma, form.Tip);
                    // On failure the message adds a hint that this only works with contracted
                    // shipping and that shipping details can be entered by hand.
                    if (!sonuc.Basarili)
                    {
                        Durum("Üretilemedi: " + sonuc.HataMetni, "hata");
                        System.Windows.Forms.MessageBox.Show(
                            (sonuc.HataMetni ?? "Bilinmeyen hata") + "\r\n\r\nAnlaşmalı kargo kullanmıyorsan bu işlem çalışmaz; kargo bilgisini elle girebilirsin.",
                            "Kargo kodu üretilemedi", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                        return;
                    }

                    // Usage is counted only for a successful request; unlike KargoGirAsync, the
                    // mirror and the list are not reloaded here.
                    if (oturum.Kullanim != null) oturum.Kullanim.Ekle(siparis: 1);

                    // The returned data may be null; each field then prints a dash.
                    var k = sonuc.Veri;
                    var m = new StringBuilder();
                    m.AppendLine("Kargo kodu üretildi.");
                    m.AppendLine();
                    m.AppendLine("Kod      : " + (k != null ? k.Kod : "-"));
                    m.AppendLine("Firma    : " + Etiketler.Coz(k != null ? k.Firma : null));
                    m.AppendLine("Takip no : " + (k != null ? k.TakipNo ?? "-" : "-"));
                    if (k != null && !string.IsNullOrWhiteSpace(k.TakipAdresi)) m.AppendLine("Adres    : " + k.TakipAdresi);
                    System.Windows.Forms.MessageBox.Show(m.ToString(), "Kargo kodu",
                        MessageBoxButtons.OK, MessageBoxIcon.Information);
                    Durum("Kargo kodu üretildi: " + (k != null ? k.Kod : ""), "basarili");
                }
                catch (Exception ex)
                {
                    Durum("Hata: " + ex.Message, "hata");
                }
            }
        }

        private void ShopierdeAc()
        {
            // Copies the selected order id to the clipboard, if there is one, and then opens the
            // platform's web panel; clipboard and launch errors both end up on the status line.
            var id = SeciliId();
            try
            {
                if (!string.IsNullOrEmpty(id))
                {
                    Clipboard.SetText(id);
                    Durum("Sipariş numarası kopyalandı: " + id + "  ·  Shopier panelinde arama alanına yapıştır.");
                }
                // UseShellExecute lets the shell open the address in the default browser.
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("https://www.shopier.com/") { UseShellExecute = true });
            }
            catch (Exception ex) { Durum("Tarayıcı açılamadı: " + ex.Message, "hata"); }
        }

        // --- giriş -------------------------------------------------------

        /// <summary>Oturum değişince çağrılır.</summary>
        public void OturumTazele()
        {
            // Status entries come from the current session's mirror, so they are rebuilt before
            // the list.
            DurumlariDoldur();
            Tazele();
        }

        /// <summary>
        /// Ayna boşsa siparişleri ilk kez çeker; değilse yalnızca listeyi tazeler.
        /// </summary>
        public async void BolumAcildi()
        {
            // Starts an automatic sync only when the mirror is empty and no sync is running; a
            // failed count makes it do nothing.
            var oturum = Oturum.Etkin;
            if (oturum == null || !oturum.Acik) return;
            bool bos;
            try { bos = new SiparisDepo(oturum.Db).Sayi() == 0; }
            catch (Exception) { return; }
            if (bos && _iptalKaynak == null)
            {
                // The message names the scope that will be used, which by default is the
                // unfulfilled-orders option.
                Durum("Siparişler ilk kez çekiliyor (" + FiltreSecenek.SeciliEtiket(_cmbKapsam) + ")...");
                await SenkronlaAsync();
            }
            else
            {
                Tazele();
            }
        }

        private void Durum(string mesaj, string tur = "")
        {
            // Sets text and colour through UiYardimci.Guvenli; the colour comes from
            // Tema.DurumRengi, and callers here pass "hata", "uyari", "basarili" or nothing.
            UiYardimci.Guvenli(this, () => { _lblDurum.Text = mesaj; _lblDurum.ForeColor = Tema.DurumRengi(tur); });
        }
    }
}
