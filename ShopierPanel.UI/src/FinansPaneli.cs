/*
 * Shows the seller's money in three grids and a six-card summary strip, filled first from the
 * local mirror and then, on demand, from the payment service. BolumAcildi runs on each opening: it
 * checks the viewing licence, renders the mirror, then either runs a full refresh or fetches only
 * balance movements, which are never mirrored. YenileAsync fetches balance, movements, payouts and
 * refunds in turn, writes each to the mirror with a sync record and rebuilds the cards. The
 * readonly lists are refilled in place and shared by the grids and the summary.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using Newtonsoft.Json;
using ShopierPanel.Api.Modeller;
using ShopierPanel;
using ShopierPanel.Lisans;
using ShopierPanel.Veri;

namespace ShopierPanel.UI
{
    public class FinansPaneli : UserControl
    {
        private TabControl _sekmeler;
        private Label _lblBakiye;
        private DataGridView _tabloHareket, _tabloOdeme, _tabloIade;
        private ComboBox _cmbIadeDurum;
        private Button _btnIadeOlustur, _btnYenile;
        private Label _lblDurum;
        private TextBox _txtOdemeAyrinti;
        /// <summary>
        /// Set after a mirror-backed load or a successful full refresh; BolumAcildi then makes no
        /// network call on later openings, and OturumTazele clears it when the session closes so
        /// the next opening loads again.
        /// </summary>
        private bool _yuklendi;
        private TableLayoutPanel _ozetSerit;

        /// <summary>
        /// OdemeTablosunuDoldur and OzetiKur both read this same list, so it is cleared and
        /// refilled rather than replaced.
        /// </summary>
        private readonly List<Odeme> _odemeler = new List<Odeme>();
        /// <summary>
        /// Holds only refunds matching the status filter; the summary cards use TumIadeler instead.
        /// </summary>
        private readonly List<Iade> _iadeler = new List<Iade>();
        private readonly List<Bakiye> _bakiyeler = new List<Bakiye>();
        /// <summary>
        /// Number of 50-row pages the last payout fetch took; the cards show it times 50, e.g. 5
        /// pages give "ilk 250 kayıt".
        /// </summary>
        private int _odemeSayfa;
        private int _iadeSayfa;
        /// <summary>
        /// True only when the fifth page came back full (250 rows), so the page cap ended the
        /// fetch; the cards then label their totals as covering only fetched rows.
        /// </summary>
        private bool _odemeKesildi;
        private bool _iadeKesildi;
        /// <summary>
        /// Page cap for payout and refund fetches; at 50 rows a page, at most 250 of each are
        /// fetched and mirrored.
        /// </summary>
        private const int EnFazlaSayfa = 5;

        public FinansPaneli()
        {
            Dock = DockStyle.Fill;
            BackColor = Tema.Zemin;
            Font = Tema.Normal;
            // All controls are built here, before any session is known; data arrives only through
            // BolumAcildi or the Yenile button.
            KurYerlesim();
        }

        private void KurYerlesim()
        {
            var ust = new Panel { Dock = DockStyle.Top, Height = 40 };
            _btnYenile = Tema.IkincilDugme("Yenile", 100, 28);
            _btnYenile.Location = new Point(0, 4);
            // YenileAsync catches exceptions from the fetches itself and re-enables the button in
            // its finally block.
            _btnYenile.Click += async (s, e) => await YenileAsync();
            _lblBakiye = new Label { Text = "", AutoSize = false,
                Location = new Point(112, 8), Size = new Size(500, 22),
                Font = Tema.Kalin, ForeColor = Tema.Yazi };
            ust.Controls.AddRange(new Control[] { _btnYenile, _lblBakiye });

            var alt = new Panel { Dock = DockStyle.Bottom, Height = 26 };
            _lblDurum = new Label { Text = "", Dock = DockStyle.Fill,
                Font = Tema.Kucuk, ForeColor = Tema.YaziSolgun };
            alt.Controls.Add(_lblDurum);

            // Six equal percent columns, one per summary card; Kutu places each card by its column
            // index 0 to 5.
            _ozetSerit = new TableLayoutPanel { Dock = DockStyle.Top, Height = 96,
                ColumnCount = 6, RowCount = 1,
                Padding = new Padding(0, 0, 0, 8), BackColor = Tema.Zemin };
            for (int i = 0; i < 6; i++)
                _ozetSerit.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 16.666666f));

            _sekmeler = new TabControl { Dock = DockStyle.Fill };
            _sekmeler.TabPages.Add(BakiyeSekmesi());
            _sekmeler.TabPages.Add(OdemeSekmesi());
            _sekmeler.TabPages.Add(IadeSekmesi());

            // WinForms docks children from the last added to the first, so the bottom status bar
            // and top button bar are placed first, the summary strip goes under the button bar,
            // and the tab control, added first, fills what remains.
            Controls.Add(_sekmeler);
            Controls.Add(_ozetSerit);
            Controls.Add(ust);
            Controls.Add(alt);
        }

        private TabPage BakiyeSekmesi()
        {
            var sayfa = new TabPage("Bakiye hareketleri") { BackColor = Tema.Zemin };
            _tabloHareket = Izgara();
            _tabloHareket.Columns.Add(new DataGridViewTextBoxColumn { Name = "tarih", HeaderText = "Tarih", FillWeight = 14 });
            _tabloHareket.Columns.Add(new DataGridViewTextBoxColumn { Name = "siparis", HeaderText = "Sipariş", FillWeight = 12 });
            _tabloHareket.Columns.Add(new DataGridViewTextBoxColumn { Name = "tip", HeaderText = "Tip", FillWeight = 10 });
            _tabloHareket.Columns.Add(new DataGridViewTextBoxColumn { Name = "brut", HeaderText = "Brüt", FillWeight = 12 });
            _tabloHareket.Columns.Add(new DataGridViewTextBoxColumn { Name = "kesinti", HeaderText = "Kesinti", FillWeight = 12 });
            _tabloHareket.Columns.Add(new DataGridViewTextBoxColumn { Name = "net", HeaderText = "Net", FillWeight = 12 });
            _tabloHareket.Columns.Add(new DataGridViewTextBoxColumn { Name = "aciklama", HeaderText = "Açıklama", FillWeight = 28 });
            sayfa.Controls.Add(_tabloHareket);
            return sayfa;
        }

        private TabPage OdemeSekmesi()
        {
            var sayfa = new TabPage("Ödemeler") { BackColor = Tema.Zemin };
            _tabloOdeme = Izgara();
            _tabloOdeme.Columns.Add(new DataGridViewTextBoxColumn { Name = "tarih", HeaderText = "Tarih", FillWeight = 16 });
            _tabloOdeme.Columns.Add(new DataGridViewTextBoxColumn { Name = "tutar", HeaderText = "Tutar", FillWeight = 18 });
            _tabloOdeme.Columns.Add(new DataGridViewTextBoxColumn { Name = "durum", HeaderText = "Durum", FillWeight = 16 });
            _tabloOdeme.Columns.Add(new DataGridViewTextBoxColumn { Name = "hedef", HeaderText = "Hesap", FillWeight = 26 });
            _tabloOdeme.Columns.Add(new DataGridViewTextBoxColumn { Name = "id", HeaderText = "Kimlik", FillWeight = 24 });
            // Hangi siparişlerin bu ödemede olduğunu göstermek için (sipariş olan kalemler bakın).
            _tabloOdeme.SelectionChanged += async (s, e) => await OdemeAyrintisiAsync();

            var sag = new Panel { Dock = DockStyle.Right, Width = 340, BackColor = Tema.Kart, Padding = new Padding(12) };
            _txtOdemeAyrinti = new TextBox
            {
                Dock = DockStyle.Fill, Multiline = true, ReadOnly = true,
                ScrollBars = ScrollBars.Vertical, BorderStyle = BorderStyle.FixedSingle,
                BackColor = Color.FromArgb(250, 251, 253), Font = Tema.Tekgenislik,
                Text = "Ödemeyi seç: hangi siparişlerin o ödemede yer aldığı burada listelenir."
            };
            sag.Controls.Add(_txtOdemeAyrinti);

            // Same dock order rule: the grid is added before the right panel, so the panel takes
            // its 340 pixels first and the grid fills the rest.
            sayfa.Controls.Add(_tabloOdeme);
            sayfa.Controls.Add(sag);
            return sayfa;
        }

        private TabPage IadeSekmesi()
        {
            var sayfa = new TabPage("İadeler") { BackColor = Tema.Zemin };

            var ust = new Panel { Dock = DockStyle.Top, Height = 38 };
            _cmbIadeDurum = new ComboBox { Location = new Point(0, 6), Width = 170, DropDownStyle = ComboBoxStyle.DropDownList,
                FlatStyle = FlatStyle.Standard };
            // The first option carries a null value, meaning no status filter, both for the mirror
            // read and for the request in IadeleriYukleAsync.
            _cmbIadeDurum.Items.AddRange(new object[]
            {
                new FiltreSecenek(null, "Tüm iadeler"),
                new FiltreSecenek("pending", "Bekleyen"),
                new FiltreSecenek("succeeded", "Tamamlanan"),
                new FiltreSecenek("failed", "Başarısız"),
            });
            // Set before the handler is attached, so the initial selection triggers no mirror read
            // during construction.
            _cmbIadeDurum.SelectedIndex = 0;
            // Changing the filter only re-reads the mirror; no request goes to the service until
            // Yenile is pressed.
            _cmbIadeDurum.SelectedIndexChanged += (s, e) =>
            {
                var oturum = Oturum.Etkin;
                if (oturum == null || !oturum.Acik) return;
                var depo = new ShopierPanel.Veri.AynaDepo(oturum.Db);
                _iadeler.Clear();
                _iadeler.AddRange(depo.IadeleriOku(FiltreSecenek.SeciliDeger(_cmbIadeDurum)));
                IadeTablosunuDoldur();
                // The cards get all mirrored refunds, so only the grid changes with the filter.
                OzetiKur(_bakiyeler, _odemeler, TumIadeler());
            };
            _btnIadeOlustur = Tema.TehlikeDugme("Yeni iade başlat", 160, 28);
            _btnIadeOlustur.Location = new Point(182, 6);
            _btnIadeOlustur.Click += async (s, e) => await IadeOlusturAsync();
            ust.Controls.Add(_cmbIadeDurum);
            ust.Controls.Add(_btnIadeOlustur);

            _tabloIade = Izgara();
            _tabloIade.Columns.Add(new DataGridViewTextBoxColumn { Name = "tarih", HeaderText = "Talep", FillWeight = 14 });
            _tabloIade.Columns.Add(new DataGridViewTextBoxColumn { Name = "siparis", HeaderText = "Sipariş", FillWeight = 14 });
            _tabloIade.Columns.Add(new DataGridViewTextBoxColumn { Name = "tip", HeaderText = "Tip", FillWeight = 12 });
            _tabloIade.Columns.Add(new DataGridViewTextBoxColumn { Name = "tutar", HeaderText = "Tutar", FillWeight = 14 });
            _tabloIade.Columns.Add(new DataGridViewTextBoxColumn { Name = "durum", HeaderText = "Durum", FillWeight = 14 });
            _tabloIade.Columns.Add(new DataGridViewTextBoxColumn { Name = "iadeTarih", HeaderText = "İade edildi", FillWeight = 14 });
            _tabloIade.Columns.Add(new DataGridViewTextBoxColumn { Name = "not", HeaderText = "Not", FillWeight = 18 });

            // Grid first, then the top bar, so the bar docks at the top and the grid fills below
            // it.
            sayfa.Controls.Add(_tabloIade);
            sayfa.Controls.Add(ust);
            return sayfa;
        }

        private static DataGridView Izgara()
        {
            // Read-only, single full-row selection; columns share width by FillWeight, e.g. the
            // movement grid's weights sum to 100, so Açıklama gets 28 percent.
            var t = new DataGridView
            {
                Dock = DockStyle.Fill, AllowUserToAddRows = false,
                AllowUserToDeleteRows = false, ReadOnly = true,
                RowHeadersVisible = false,
                SelectionMode = DataGridViewSelectionMode.FullRowSelect,
                MultiSelect = false, AutoGenerateColumns = false,
                AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill
            };
            Tema.Izgara(t);
            return t;
        }

        /// <summary>
        /// Reacts only to session state: with an open session it enables the buttons but loads
        /// nothing, leaving that to BolumAcildi.
        /// </summary>
        public void OturumTazele()
        {
            bool acik = Oturum.Etkin != null && Oturum.Etkin.Acik;
            _btnYenile.Enabled = acik;
            _btnIadeOlustur.Enabled = acik;
            if (!acik)
            {
                _lblBakiye.Text = "";
                _tabloHareket.Rows.Clear();
                _tabloOdeme.Rows.Clear();
                _tabloIade.Rows.Clear();
                _ozetSerit.Controls.Clear();
                // Reset so the next BolumAcildi with an open session reads the mirror and contacts
                // the service again.
                _yuklendi = false;
                Durum("Bağlı değil. Ayarlar bölümünden bağlanabilirsin.", "");
            }
        }

        /// <summary>
        /// The licence check comes before any mirror read, and the mirror render before any network
        /// call, so cached figures appear at once.
        /// </summary>
        public async void BolumAcildi()
        {
            if (Oturum.Etkin == null || !Oturum.Etkin.Acik) return;
            // A denial wipes every figure already on screen and disables both buttons, leaving
            // only the reason in the status line.
            var izin = LisansKapisi.OzellikIzni("finans_goruntuleme", "Finansal bilgiler");
            if (!izin.Izinli)
            {
                _ozetSerit.Controls.Clear();
                _tabloHareket.Rows.Clear();
                _tabloOdeme.Rows.Clear();
                _tabloIade.Rows.Clear();
                _lblBakiye.Text = "";
                _btnYenile.Enabled = false;
                _btnIadeOlustur.Enabled = false;
                Durum(izin.Sebep, "uyari");
                return;
            }
            _btnYenile.Enabled = true;
            // Runs on every opening, even after the first load, so grids and cards always reflect
            // the mirror.
            AynadanYukle();
            // After a first load only the mirror render above is repeated.
            if (_yuklendi) return;
            var depo = new AynaDepo(Oturum.Etkin.Db);
            // No time on the refund sync record, the last one every fill writes (the background
            // refresh fills bakiye, odeme, iade a tick apart), means the mirror is not filled yet,
            // so a full refresh runs instead; it sets _yuklendi itself on success.
            if (!depo.ZamanOku("iade").Zaman.HasValue) { await YenileAsync(); return; }
            _yuklendi = true;
            // Balance movements are not kept in the mirror, so they are fetched live every time,
            // page 1 with 50 rows.
            await HareketleriYukleAsync();
        }

        /// <summary>Finans özetini diskten kurar — hızlı, internet gerektirmez.</summary>
        private void AynadanYukle()
        {
            var oturum = Oturum.Etkin;
            if (oturum == null || !oturum.Acik) return;
            var depo = new AynaDepo(oturum.Db);

            // Each list is cleared before adding, so repeated openings do not duplicate rows.
            _bakiyeler.Clear();
            _bakiyeler.AddRange(depo.BakiyeOku());
            _odemeler.Clear();
            _odemeler.AddRange(depo.OdemeleriOku());
            _iadeler.Clear();
            // The refund read honours the current filter to match the grid; the cards get the
            // unfiltered set below.
            _iadeler.AddRange(depo.IadeleriOku(FiltreSecenek.SeciliDeger(_cmbIadeDurum)));

            BakiyeEtiketiYaz(depo.ZamanOku("bakiye"));
            OdemeTablosunuDoldur();
            IadeTablosunuDoldur();
            OzetiKur(_bakiyeler, _odemeler, TumIadeler());

            // The status line reports the age of the payout sync record, or asks for a refresh
            // when that record has no time.
            var son = depo.ZamanOku("odeme");
            Durum(son.Zaman == null
                ? "Veri henüz çekilmedi. Yenile düğmesine bas."
                : "Ayna " + son.YasMetni() + ". Güncellemek için Yenile.");
        }

        /// <summary>
        /// Calls run one after another; a service failure (Basarili false) is reported by that
        /// loader and the chain goes on, while only a thrown exception jumps to catch and leaves
        /// later sources unfetched.
        /// </summary>
        private async Task YenileAsync()
        {
            var oturum = Oturum.Etkin;
            if (oturum == null || !oturum.Acik) { Durum("Bağlantı yok.", "hata"); return; }
            _btnYenile.Enabled = false;
            Durum("Finansal bilgiler alınıyor...");
            try
            {
                await BakiyeYukleAsync();
                await HareketleriYukleAsync();
                await OdemeleriYukleAsync();
                await IadeleriYukleAsync();
                // Cards are rebuilt once, after all four sources, from the fresh lists and all
                // mirrored refunds.
                OzetiKur(_bakiyeler, _odemeler, TumIadeler());
                _yuklendi = true;
                Durum("Güncellendi: " + DateTime.Now.ToString("HH:mm"), "basarili");
            }
            catch (Exception ex) { Durum("Hata: " + ex.Message, "hata"); }
            finally { _btnYenile.Enabled = true; }
        }

        private async Task BakiyeYukleAsync()
        {
            var sonuc = await Oturum.Etkin.Api.BakiyeGetirAsync();
            // On failure _bakiyeler keeps its previous contents and nothing is written to the
            // mirror; only the label shows the error.
            if (!sonuc.Basarili)
            {
                _lblBakiye.Text = "Bakiye alınamadı: " + sonuc.HataMetni;
                _lblBakiye.ForeColor = Tema.Uyari;
                return;
            }

            _bakiyeler.Clear();
            _bakiyeler.AddRange(sonuc.Veri ?? new List<Bakiye>());
            var depo = new AynaDepo(Oturum.Etkin.Db);
            // Balances are stored with an ISO 8601 UTC timestamp ("o" format), then a sync record
            // with the row count, which the label reads back for its age text.
            depo.BakiyeYaz(_bakiyeler, DateTime.UtcNow.ToString("o"));
            depo.ZamanYaz("bakiye", _bakiyeler.Count);
            BakiyeEtiketiYaz(depo.ZamanOku("bakiye"));
        }

        private void BakiyeEtiketiYaz(SenkronKaydi kayit)
        {
            // One amount per balance entry, e.g. two currencies give "Güncel bakiye:  1.250,00 TRY
            // ·   40,00 USD" followed by the age in parentheses.
            var parcalar = new List<string>();
            foreach (var b in _bakiyeler)
                parcalar.Add(Tutar(b.Tutar, b.ParaBirimi));
            // An empty list with a sync time means the service returned no balances, shown as
            // zero; without a sync time nothing was ever fetched.
            if (parcalar.Count == 0)
            {
                _lblBakiye.Text = kayit != null && kayit.Zaman != null
                    ? "Bakiye: 0" : "Bakiye henüz çekilmedi.";
                _lblBakiye.ForeColor = Tema.YaziSolgun;
                return;
            }
            var son = kayit != null ? "   (" + kayit.YasMetni() + ")" : "";
            _lblBakiye.Text = "Güncel bakiye:  " + string.Join("   ·   ", parcalar) + son;
            _lblBakiye.ForeColor = Tema.Yazi;
        }

        private async Task HareketleriYukleAsync()
        {
            var sonuc = await Oturum.Etkin.Api.BakiyeHareketleriAsync(1, 50);
            // The grid is cleared before the result check, so a failed call leaves the movement
            // grid empty.
            _tabloHareket.Rows.Clear();
            if (!sonuc.Basarili) { Durum("Bakiye hareketleri alınamadı: " + sonuc.HataMetni, "uyari"); return; }

            // Null data is treated as an empty page.
            foreach (var h in sonuc.Veri ?? new List<FinansalIslem>())
            {
                _tabloHareket.Rows.Add(
                    Tarih(h.OlusturmaTarihi),
                    h.SiparisId ?? "-",
                    Etiketler.Coz(h.Tip),
                    h.Brut != null ? Tutar(h.Brut.OdemeTutari, h.Brut.OdemeParaBirimi) : "-",
                    KesintiToplami(h),
                    NetTutar(h),
                    h.Aciklama ?? "");
            }
        }

        /// <summary>
        /// Deductions are listed, not added, so different currencies stay apart: entries of 5 and
        /// 2.5 TRY read "5,00 TRY + 2,50 TRY"; no entries gives "-".
        /// </summary>
        private static string KesintiToplami(FinansalIslem i)
        {
            if (i.Kesintiler == null || i.Kesintiler.Count == 0) return "-";
            var parcalar = new List<string>();
            foreach (var k in i.Kesintiler) parcalar.Add(Tutar(k.Tutar, k.ParaBirimi));
            return string.Join(" + ", parcalar);
        }

        /// <summary>
        /// Same listing rule for net amounts; used by both the movement grid and the payout detail
        /// text.
        /// </summary>
        private static string NetTutar(FinansalIslem i)
        {
            if (i.Net == null || i.Net.Count == 0) return "-";
            var parcalar = new List<string>();
            foreach (var n in i.Net) parcalar.Add(Tutar(n.Tutar, n.ParaBirimi));
            return string.Join(" + ", parcalar);
        }

        private async Task OdemeleriYukleAsync()
        {
            // State is reset up front, so an error part-way leaves the grid empty while _odemeler
            // keeps the pages already received, which the summary then sums.
            _tabloOdeme.Rows.Clear();
            _odemeler.Clear();
            _odemeSayfa = 0;
            _odemeKesildi = false;

            // Example: 120 payouts arrive as 50, 50 and 20; the 20-row page ends the loop at page
            // 3 with the cut flag still false.
            for (int sayfa = 1; sayfa <= EnFazlaSayfa; sayfa++)
            {
                var sonuc = await Oturum.Etkin.Api.OdemeleriListeleAsync(sayfa, 50);
                // Returning here skips the mirror write and the sync record, so the mirror keeps
                // its previous payouts.
                if (!sonuc.Basarili) { Durum("Ödemeler alınamadı: " + sonuc.HataMetni, "uyari"); return; }

                var satirlar = sonuc.Veri ?? new List<Odeme>();
                _odemeler.AddRange(satirlar);
                _odemeSayfa = sayfa;

                if (satirlar.Count < 50) break;                  // daha fazla sayfa yok
                if (sayfa == EnFazlaSayfa) _odemeKesildi = true; // daha fazla olduğu kesin
            }

            var depo = new AynaDepo(Oturum.Etkin.Db);
            // Written only after every page is in, with one UTC timestamp for the batch; the
            // "odeme" record is what BolumAcildi checks before deciding on a full refresh.
            depo.OdemeleriYaz(_odemeler, DateTime.UtcNow.ToString("o"));
            depo.ZamanYaz("odeme", _odemeler.Count);
            OdemeTablosunuDoldur();
        }

        private void OdemeTablosunuDoldur()
        {
            _tabloOdeme.Rows.Clear();
            foreach (var o in _odemeler)
            {
                int idx = _tabloOdeme.Rows.Add(Tarih(o.Tarih), Tutar(o.Tutar, o.ParaBirimi), Etiketler.Coz(o.Durum),
                    o.Hedef != null ? IbanMaskele(o.Hedef.Iban) : "-", o.Id ?? "");
                // The Tag carries the payout object so the detail pane can read its Id and figures
                // from the selected row.
                _tabloOdeme.Rows[idx].Tag = o;
                // Pending payouts get a pale yellow background, the same colour used for pending
                // refunds.
                if (o.Durum == "pending")
                    _tabloOdeme.Rows[idx].DefaultCellStyle.BackColor = Color.FromArgb(255, 250, 232);
            }
        }

        /// <summary>
        /// Spaces are removed first; values of 8 characters or fewer are shown whole, longer ones
        /// keep only the first and last four, so a 26-character value shows 4 + " **** " + 4.
        /// </summary>
        private static string IbanMaskele(string iban)
        {
            if (string.IsNullOrWhiteSpace(iban)) return "-";
            var temiz = iban.Replace(" ", "");
            if (temiz.Length <= 8) return temiz;
            return temiz.Substring(0, 4) + " **** " + temiz.Substring(temiz.Length - 4);
        }

        private async Task OdemeAyrintisiAsync()
        {
            // Runs on every selection change, including those caused by clearing and refilling the
            // grid; with no selected row, or no payout or Id in its Tag, the pane keeps its
            // current text.
            if (_tabloOdeme.SelectedRows.Count == 0) return;
            var odeme = _tabloOdeme.SelectedRows[0].Tag as Odeme;
            if (odeme == null || string.IsNullOrEmpty(odeme.Id)) return;

            _txtOdemeAyrinti.Text = "Yükleniyor...";
            try
            {
                // One request per selection returns the payout's line items; the pane lists the
                // payout header, then each order's net and deduction breakdown.
                var sonuc = await Oturum.Etkin.Api.OdemeIslemleriAsync(odeme.Id);
                if (!sonuc.Basarili) { _txtOdemeAyrinti.Text = "Alınamadı: " + sonuc.HataMetni; return; }

                var sb = new System.Text.StringBuilder();
                sb.AppendLine("ÖDEME " + odeme.Id);
                sb.AppendLine("  tarih : " + Tarih(odeme.Tarih));
                sb.AppendLine("  tutar : " + Tutar(odeme.Tutar, odeme.ParaBirimi));
                sb.AppendLine("  durum : " + Etiketler.Coz(odeme.Durum));
                sb.AppendLine();
                var kalemler = sonuc.Veri ?? new List<FinansalIslem>();
                sb.AppendLine("İÇİNDEKİ SİPARİŞLER (" + kalemler.Count + ")");
                foreach (var k in kalemler)
                {
                    sb.AppendLine();
                    sb.AppendLine("  sipariş " + (k.SiparisId ?? "-"));
                    sb.AppendLine("    net  : " + NetTutar(k));
                    // Type labels are padded to 12 characters so amounts line up in the
                    // fixed-width font.
                    if (k.KesintiKirilimi != null)
                        foreach (var kk in k.KesintiKirilimi)
                            sb.AppendLine("    " + Etiketler.Coz(kk.Tip).PadRight(12) + Tutar(kk.Tutar, kk.ParaBirimi));
                }
                _txtOdemeAyrinti.Text = sb.ToString();
            }
            catch (Exception ex) { _txtOdemeAyrinti.Text = "Hata: " + ex.Message; }
        }

        /// <summary>Özet kartları için iadelerin tamamı gerekir; sekmedeki filtreden bağımsız olarak diskten okunur.</summary>
        private List<Iade> TumIadeler()
        {
            // Falls back to the filtered in-memory list when no session is open or the mirror read
            // throws, so the cards then follow the filter.
            var oturum = Oturum.Etkin;
            if (oturum == null || !oturum.Acik) return _iadeler;
            try { return new AynaDepo(oturum.Db).IadeleriOku(null); }
            catch (Exception) { return _iadeler; }
        }

        private void OzetiKur(List<Bakiye> bakiyeler, List<Odeme> odemeler, List<Iade> iadeler)
        {
            // Cards are recreated on every call: column 0 sums balances per currency, columns 1 to
            // 3 payouts, columns 4 and 5 refunds.
            _ozetSerit.Controls.Clear();

            Kutu(0, "Güncel bakiye", ToplamMetni(BakiyeToplami(bakiyeler)), "Shopier hesabındaki net tutar", Tema.Vurgu);

            var bekleyenOdeme = new Dictionary<string, decimal>(StringComparer.Ordinal);
            var sonOtuzGunOdeme = new Dictionary<string, decimal>(StringComparer.Ordinal);
            var toplamOdenen = new Dictionary<string, decimal>(StringComparer.Ordinal);
            // Cutoff is the instant 30 days before now; DateTimeOffset comparisons use the
            // instant, so each date's offset does not matter.
            var otuzGun = DateTimeOffset.UtcNow.AddDays(-30);
            foreach (var o in odemeler ?? new List<Odeme>())
            {
                decimal t;
                // Amounts that do not parse are skipped entirely rather than counted as zero.
                if (!Sayiya(o.Tutar, out t)) continue;
                var birim = o.ParaBirimi ?? "";
                // Any status other than "pending" counts as paid, toward both the all-time and the
                // 30-day totals.
                if (o.Durum == "pending")
                    Topla(bekleyenOdeme, birim, t);
                else
                {
                    Topla(toplamOdenen, birim, t);
                    if (o.Tarih.HasValue && o.Tarih.Value >= otuzGun)
                        Topla(sonOtuzGunOdeme, birim, t);
                }
            }
            // When the fetch hit the page cap, a caption such as "ilk 250 kayıt" marks the total
            // as partial.
            Kutu(1, "Bekleyen ödeme", ToplamMetni(bekleyenOdeme), "Yolda olan transferler", Tema.Uyari,
                _odemeKesildi ? "ilk " + (_odemeSayfa * 50) + " kayıt" : null);
            Kutu(2, "Son 30 günde ödenen", ToplamMetni(sonOtuzGunOdeme), "Hesabına geçen tutar", Tema.Basarili,
                _odemeKesildi ? "ilk " + (_odemeSayfa * 50) + " kayıt" : null);
            Kutu(3, "Toplam ödenen", ToplamMetni(toplamOdenen),
                _odemeKesildi ? "çekilen kayıtların toplamı" : "bugüne kadar hesabına geçen", Tema.Vurgu,
                _odemeKesildi ? "ilk " + (_odemeSayfa * 50) + " kayıt · tamamı değil" : null);

            var bekleyenIade = new Dictionary<string, decimal>(StringComparer.Ordinal);
            var sonOtuzGunIade = new Dictionary<string, decimal>(StringComparer.Ordinal);
            var toplamIade = new Dictionary<string, decimal>(StringComparer.Ordinal);
            foreach (var i in iadeler ?? new List<Iade>())
            {
                decimal t;
                if (!Sayiya(i.Toplam, out t)) continue;
                var birim = i.ParaBirimi ?? "";
                // Only "pending" and "succeeded" refunds are summed; "failed" and any other status
                // stay out of every card.
                if (i.Durum == "pending")
                    Topla(bekleyenIade, birim, t);
                else if (i.Durum == "succeeded")
                {
                    Topla(toplamIade, birim, t);
                    // Recent refunds are dated by when they were paid back, not when they were
                    // requested.
                    if (i.IadeTarihi.HasValue && i.IadeTarihi.Value >= otuzGun)
                        Topla(sonOtuzGunIade, birim, t);
                }
            }
            // The last-30-days refund total goes in this card's sub-line rather than a card of its
            // own.
            Kutu(4, "Bekleyen iade", ToplamMetni(bekleyenIade), "Son 30 günde: " + ToplamMetni(sonOtuzGunIade), Tema.Uyari,
                _iadeKesildi ? "ilk " + (_iadeSayfa * 50) + " kayıt" : null);
            Kutu(5, "Toplam iade", ToplamMetni(toplamIade),
                _iadeKesildi ? "çekilen kayıtların toplamı" : "bugüne kadar iade edilen", Tema.Hata,
                _iadeKesildi ? "ilk " + (_iadeSayfa * 50) + " kayıt · tamamı değil" : null);
        }

        private void Kutu(int kolon, string baslik, string deger, string altMetin, Color vurgu, string kapsam = null)
        {
            // Column 0 has no left margin so the strip lines up with the left edge; the others get
            // 5 pixels on each side.
            var kart = new Panel { Dock = DockStyle.Fill, Margin = new Padding(kolon == 0 ? 0 : 5, 0, 5, 0), BackColor = Tema.Kart };
            // Paint draws a one-pixel border and a 3-pixel strip in the card's accent colour along
            // its left edge.
            kart.Paint += (s, e) =>
            {
                using (var kalem = new Pen(Tema.Cizgi)) e.Graphics.DrawRectangle(kalem, 0, 0, kart.Width - 1, kart.Height - 1);
                using (var kulak = new SolidBrush(vurgu)) e.Graphics.FillRectangle(kulak, 0, 0, 3, kart.Height);
            };
            var ic = new Panel { Dock = DockStyle.Fill, Padding = new Padding(14, 10, 14, 8), BackColor = Tema.Kart };
            if (!string.IsNullOrEmpty(kapsam))
                ic.Controls.Add(new Label { Text = kapsam, Dock = DockStyle.Bottom, Height = 14,
                    Font = Tema.Kucuk, ForeColor = Tema.Uyari, AutoEllipsis = true });
            ic.Controls.Add(new Label { Text = altMetin ?? "", Dock = DockStyle.Bottom, Height = 16,
                Font = Tema.Kucuk, ForeColor = Tema.YaziSolgun, AutoEllipsis = true });
            ic.Controls.Add(new Label { Text = baslik, Dock = DockStyle.Top, Height = 16, Font = Tema.Kucuk, ForeColor = Tema.YaziSolgun });
            // Çok para birimi varsa yazı taşar — yazıyı küçült, gerekirse ipucu göster.
            int parcaSayisi = (deger ?? "").Split(new[] { '·' }).Length;
            // The part count comes from the '·' separators ToplamMetni puts between currencies:
            // one currency gives 13 pt, two give 10.5 pt, three or more 9 pt.
            float puntu = parcaSayisi >= 3 ? 9f : parcaSayisi == 2 ? 10.5f : 13f;
            var etiket = new Label { Text = deger, Dock = DockStyle.Fill,
                Font = new Font("Segoe UI", puntu, FontStyle.Bold), ForeColor = Tema.Yazi,
                TextAlign = ContentAlignment.MiddleLeft, AutoEllipsis = true };
            // The full text goes into a tooltip because AutoEllipsis can cut a multi-currency
            // value.
            if (parcaSayisi > 1)
            {
                var ipucu = new ToolTip();
                ipucu.SetToolTip(etiket, deger);
            }
            ic.Controls.Add(etiket);
            kart.Controls.Add(ic);
            _ozetSerit.Controls.Add(kart, kolon, 0);
        }

        /// <summary>
        /// Unparsable balances are skipped, and a missing currency is grouped under an empty key.
        /// </summary>
        private static Dictionary<string, decimal> BakiyeToplami(List<Bakiye> liste)
        {
            var t = new Dictionary<string, decimal>(StringComparer.Ordinal);
            foreach (var b in liste ?? new List<Bakiye>())
            {
                decimal s;
                if (Sayiya(b.Tutar, out s))
                    Topla(t, b.ParaBirimi ?? "", s);
            }
            return t;
        }

        private static void Topla(Dictionary<string, decimal> hedef, string paraBirimi, decimal tutar)
        {
            decimal mevcut;
            // Adds to the existing currency total or starts one, e.g. 100 then 25.5 under "TRY"
            // leaves 125.5.
            hedef[paraBirimi] = hedef.TryGetValue(paraBirimi, out mevcut) ? mevcut + tutar : tutar;
        }

        private static string ToplamMetni(Dictionary<string, decimal> toplamlar)
        {
            // No totals show as "0,00" with no currency.
            if (toplamlar == null || toplamlar.Count == 0) return "0,00";
            var parcalar = new List<string>();
            // Turkish N2 formatting: 1234.5 under "TRY" becomes "1.234,50 TRY"; dictionary order
            // sets the order of currencies.
            foreach (var kv in toplamlar)
                parcalar.Add(kv.Value.ToString("N2", new CultureInfo("tr-TR")) + " " + kv.Key);
            return string.Join("  ·  ", parcalar);
        }

        private static bool Sayiya(string ham, out decimal sonuc)
        {
            sonuc = 0;
            if (string.IsNullOrWhiteSpace(ham)) return false;
            // A comma becomes a dot before the invariant parse, so "1234,50" and "1234.50" both
            // give 1234.50, while "1.234,50" turns into "1.234.50" and returns false with 0.
            return decimal.TryParse(ham.Replace(',', '.'), NumberStyles.Any, CultureInfo.InvariantCulture, out sonuc);
        }

        private async Task IadeleriYukleAsync()
        {
            var oturum = Oturum.Etkin;
            if (oturum == null || !oturum.Acik) return;
            // The service is asked only for refunds with the selected status, so the list and the
            // mirror write hold just that subset.
            string durum = FiltreSecenek.SeciliDeger(_cmbIadeDurum);

            _tabloIade.Rows.Clear();
            _iadeler.Clear();
            _iadeSayfa = 0;
            _iadeKesildi = false;

            for (int sayfa = 1; sayfa <= EnFazlaSayfa; sayfa++)
            {
                // Same loop as for payouts: 50 rows a page, at most five pages, stopping at the
                // first short page.
                var sonuc = await oturum.Api.IadeleriListeleAsync(sayfa, 50, durum);
                if (!sonuc.Basarili) { Durum("İadeler alınamadı: " + sonuc.HataMetni, "uyari"); return; }

                var satirlar = sonuc.Veri ?? new List<Iade>();
                _iadeler.AddRange(satirlar);
                _iadeSayfa = sayfa;

                if (satirlar.Count < 50) break;             // daha fazla sayfa yok
                if (sayfa == EnFazlaSayfa) _iadeKesildi = true; // daha fazla olduğu kesin
            }

            var depo = new AynaDepo(oturum.Db);
            // The mirror write and the "iade" sync record follow only after all pages arrive; an
            // error return above skips both.
            depo.IadeleriYaz(_iadeler, DateTime.UtcNow.ToString("o"));
            depo.ZamanYaz("iade", _iadeler.Count);
            IadeTablosunuDoldur();
        }

        private void IadeTablosunuDoldur()
        {
            _tabloIade.Rows.Clear();
            foreach (var i in _iadeler)
            {
                int idx = _tabloIade.Rows.Add(
                    Tarih(i.TalepTarihi),
                    i.SiparisId ?? "-",
                    Etiketler.Coz(i.Tip),
                    Tutar(i.Toplam, i.ParaBirimi),
                    Etiketler.Coz(i.Durum),
                    i.IadeTarihi.HasValue ? Tarih(i.IadeTarihi) : "-",
                    i.Not ?? "");
                // Failed refunds get red text on a pink background, pending ones pale yellow;
                // other statuses keep the grid's default style.
                if (i.Durum == "failed")
                {
                    _tabloIade.Rows[idx].DefaultCellStyle.BackColor = Color.FromArgb(253, 240, 240);
                    _tabloIade.Rows[idx].DefaultCellStyle.ForeColor = Tema.Hata;
                }
                else if (i.Durum == "pending")
                    _tabloIade.Rows[idx].DefaultCellStyle.BackColor = Color.FromArgb(255, 250, 232);
            }
        }

        private async Task IadeOlusturAsync()
        {
            var oturum = Oturum.Etkin;
            if (oturum == null || !oturum.Acik) { Durum("Bağlantı yok.", "hata"); return; }

            // A licence feature separate from viewing; a denial is shown both in the status line
            // and in a dialog, before the form opens.
            var izin = LisansKapisi.OzellikIzni("iade_baslatma", "İade başlatma");
            if (!izin.Izinli)
            {
                Durum(izin.Sebep, "uyari");
                MessageBox.Show(izin.Sebep, "İade başlatma kapalı",
                    MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            // The form is disposed when the block ends, after its fields have been read for the
            // request and the success message.
            using (var form = new IadeFormu())
            {
                // Cancel or close returns without any request.
                if (form.ShowDialog(this) != DialogResult.OK) return;

                _btnIadeOlustur.Enabled = false;
                Durum("İade oluşturuluyor...");
                try
                {
                    var sonuc = await oturum.Api.IadeOlusturAsync(form.SiparisId, form.Tutar, form.Not);
                    if (!sonuc.Basarili)
                    {
                        Durum("İade oluşturulamadı: " + sonuc.HataMetni, "hata");
                        MessageBox.Show(sonuc.HataMetni ?? "Bilinmeyen hata", "İade oluşturulamadı",
                            MessageBoxButtons.OK, MessageBoxIcon.Warning);
                        return;
                    }

                    // Usage is counted only after the service reports success.
                    if (oturum.Kullanim != null)
                        oturum.Kullanim.Ekle(1, 0, 0, 0);

                    // Refunds are reloaded with the current filter, refreshing both the grid and
                    // the mirror, before the balance call.
                    await IadeleriYukleAsync();
                    await BakiyeYukleAsync(); // iade, net bakiyeyi etkiledi
                    OzetiKur(_bakiyeler, _odemeler, TumIadeler());
                    // Index 2 is the refund tab, so the reloaded list is in view.
                    _sekmeler.SelectedIndex = 2;
                    Durum("İade oluşturuldu: sipariş " + form.SiparisId, "basarili");
                }
                catch (Exception ex) { Durum("Hata: " + ex.Message, "hata"); }
                finally { _btnIadeOlustur.Enabled = true; }
            }
        }

        private static string Tarih(DateTimeOffset? t)
        {
            if (!t.HasValue) return "-";

            // Converted to the machine's local time and shown day-first with a 24-hour clock; null
            // gives "-".
            return t.Value.ToLocalTime().ToString("dd.MM.yyyy HH:mm");
        }

        private static string Tutar(string tutar, string paraBirimi)
        {
            if (string.IsNullOrWhiteSpace(tutar)) return "-";

            decimal s;
            // Same comma-to-dot parse as Sayiya; parsed amounts get Turkish N2 formatting,
            // otherwise the raw text is kept, so "abc" with "TRY" shows "abc TRY"; blank input
            // gives "-".
            return decimal.TryParse(tutar.Replace(',', '.'), NumberStyles.Any, CultureInfo.InvariantCulture, out s)
                ? s.ToString("N2", new CultureInfo("tr-TR")) + " " + paraBirimi
                : tutar + " " + paraBirimi;
        }

        private void Durum(string mesaj, string tur = "")
        {
            // Text and colour are set together through UiYardimci.Guvenli; tur is "hata", "uyari",
            // "basarili" or empty and picks the colour via Tema.DurumRengi.
            UiYardimci.Guvenli(this, () => { _lblDurum.Text = mesaj; _lblDurum.ForeColor = Tema.DurumRengi(tur); });
        }
    }
}
