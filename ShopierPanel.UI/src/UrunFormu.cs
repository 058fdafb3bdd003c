/*
 * Shows a modal dialog that creates a new product when the constructor gets null, and edits the
 * given product otherwise. The constructor builds the controls first, then Doldur fills them from
 * defaults or from the loaded product and starts the thumbnail and category loads, which finish
 * later. Image addresses are kept in an ordered list that the thumbnail view only mirrors. Ticked
 * categories are compared against a baseline taken when loading finishes. On save, GovdeKur turns
 * the controls into a JSON-ready dictionary (the full body when creating, only the differing
 * fields when editing), which is confirmed, sent through the active session, and answered by
 * closing with the returned product.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using Newtonsoft.Json;
using ShopierPanel.Api.Modeller;

namespace ShopierPanel.UI
{
    /// <summary>
    /// Ürün oluşturma/düzenleme formu.
    ///
    /// Alan kuralları:
    ///   - Para birimi yalnızca oluşturmada değişir; güncellemede değiştirilmez.
    ///   - Görseller en fazla 5 adet (Shopier sınırı). Güncellemede yalnızca liste
    ///     değiştiyse gönderilir.
    ///   - Sevk süresi 0 dönse de 0 yazılamıyor; boş bırakmak değiştirmemek anlamında.
    ///   - Kategorilerde ürüne atanmış olanlar işaretli gelir. İşaretlemeyi hiç
    ///     değiştirmezsen gövdeye categories eklenmiyor.
    /// </summary>
    public class UrunFormu : Form
    {
        /// <summary>
        /// Set only after the server accepts a create or update, and then to the product the server
        /// returned; it stays null when the dialog is cancelled or saving fails.
        /// </summary>
        public Urun Sonuc { get; private set; }
        /// <summary>
        /// The product being edited, or null in create mode; every "did this change?" test in
        /// GovdeKur and the read-only summary read their values from it.
        /// </summary>
        private readonly Urun _mevcut;
        /// <summary>
        /// Fixed at construction. It chooses the window and button captions, whether the info
        /// button shows, whether currency can change, and whether GovdeKur builds a full body or a
        /// diff.
        /// </summary>
        private readonly bool _yeniMi;

        // Temel
        private TextBox _txtBaslik;
        private TextBox _txtAciklama;
        private ComboBox _cmbTip;
        private TextBox _txtFiyat;
        private ComboBox _cmbParaBirimi;
        private TextBox _txtStok;
        private ComboBox _cmbKargo;
        private CheckBox _chkGizli;
        private ComboBox _cmbSevk;
        private TextBox _txtOzelNot;

        // Görseller
        private readonly List<string> _gorseller = new List<string>();
        /// <summary>
        /// Every address uploaded from files during this dialog, kept even after the image is
        /// removed from the list. KopyalananlariSilAsync uses it to delete uploads the saved
        /// product does not reference.
        /// </summary>
        private readonly List<string> _yuklenenAdresler = new List<string>();
        /// <summary>
        /// Display only: GorselListesiniYenile rebuilds its items from _gorseller, so item index i
        /// always matches _gorseller[i] and index 0 is the cover image.
        /// </summary>
        private ListView _gorselListe;
        /// <summary>
        /// Thumbnails keyed by image address. Entries are only ever added here, so a thumbnail
        /// fetched once is reused when the list view is rebuilt after a move or removal.
        /// </summary>
        private ImageList _gorselResimler;
        private Button _btnGorselYukle;
        private Button _btnGorselAdres;
        private Button _btnGorselKaldir;
        private Button _btnGorselYukari;
        private Label _lblYukleme;

        // Kategoriler
        private CheckedListBox _kategoriListe;
        private Label _lblKategoriDurum;
        private Button _btnKategoriEkle;
        private Button _btnKategoriAd;
        private Button _btnKategoriSil;

        private Button _btnKaydet;
        private Button _btnVazgec;
        private Button _btnGovdeGoster;
        private Button _btnBilgi;
        private Label _lblDurum;
        /// <summary>
        /// Checked category ids as they stood right after the last successful category load. It is
        /// null until then, which makes KategoriDegisti report no change.
        /// </summary>
        private List<string> _kategoriIlkDurum;
        /// <summary>
        /// Read-only product summary for the info button; it stays empty in create mode because
        /// there is no product yet.
        /// </summary>
        private string _saltOkunurMetin = "";

        public UrunFormu(Urun duzenlenecek = null)
        {
            _mevcut = duzenlenecek;
            // Passing null selects create mode, and any product selects edit mode; the reference
            // is kept as the comparison base for the whole dialog.
            _yeniMi = duzenlenecek == null;

            Text = _yeniMi ? "Yeni ürün" : "Ürünü düzenle — " + duzenlenecek.Baslik;
            StartPosition = FormStartPosition.CenterParent;
            // Küçük ekranlarda çalışma alanına sığacak boyuta indir.
            ClientSize = new Size(920, 700);
            MinimumSize = new Size(880, 620);
            Rectangle calisma = Screen.PrimaryScreen.WorkingArea;
            // A short work area cuts the client height so the dialog fits. For example, a work
            // area 720 pixels high gives a client height of 640, still at the full 920 width.
            if (calisma.Height < 760)
            {
                ClientSize = new Size(920, calisma.Height - 80);
            }
            MaximizeBox = false;
            Font = Tema.Normal;
            BackColor = Tema.Zemin;

            // Order matters: the controls must exist before Tema.Uygula styles the form and before
            // Doldur writes values into them.
            KurYerlesim();
            Tema.Uygula(this);
            Doldur();
        }

        // --- yerleşim -------------------------------------------------------

        private void KurYerlesim()
        {
            // Alt düğme çubuğu
            Panel alt = new Panel
            {
                Dock = DockStyle.Bottom,
                Height = 56,
                BackColor = Tema.Kart
            };
            // Draws a one-pixel separator along the top edge of the bottom button bar on every
            // repaint.
            alt.Paint += delegate(object s, PaintEventArgs e)
            {
                using (Pen p = new Pen(Tema.Cizgi))
                {
                    e.Graphics.DrawLine(p, 0, 0, alt.Width, 0);
                }
            };

            _btnKaydet = Tema.BirincilDugme(_yeniMi ? "Ürünü oluştur" : "Değişiklikleri kaydet", 180, 32);
            _btnKaydet.Location = new Point(16, 12);
            // The handler awaits KaydetAsync, which catches its own exceptions and reports them in
            // the status label instead of letting them escape the click event.
            _btnKaydet.Click += async delegate { await KaydetAsync(); };

            _btnGovdeGoster = Tema.IkincilDugme("Teknik gövde (JSON)", 170, 32);
            _btnGovdeGoster.Location = new Point(204, 12);
            _btnGovdeGoster.Click += delegate { GovdeGoster(); };

            _btnBilgi = Tema.IkincilDugme("Ürün bilgileri", 130, 32);
            _btnBilgi.Location = new Point(384, 12);
            // Only an edited product has read-only details to show. In create mode this button is
            // hidden and the cancel button moves into its slot at x 384.
            _btnBilgi.Visible = !_yeniMi;
            _btnBilgi.Click += delegate { BilgiGoster(); };

            _btnVazgec = Tema.IkincilDugme("Vazgeç", 110, 32);
            _btnVazgec.Location = new Point(_yeniMi ? 384 : 524, 12);
            _btnVazgec.Click += delegate
            {
                DialogResult = DialogResult.Cancel;
                Close();
            };

            _lblDurum = new Label
            {
                Text = "",
                AutoSize = false,
                Location = new Point(646, 18),
                Size = new Size(254, 20),
                Font = Tema.Normal,
                ForeColor = Tema.YaziSolgun
            };

            // All bottom-bar controls use absolute positions, so the bar does not reflow when the
            // dialog width changes.
            alt.Controls.AddRange(new Control[] { _btnKaydet, _btnGovdeGoster, _btnBilgi, _btnVazgec, _lblDurum });

            // Ana gövde: iki sütun
            TableLayoutPanel gövde = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 2,
                RowCount = 1,
                BackColor = Tema.Zemin,
                Padding = new Padding(14)
            };
            gövde.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 46));
            gövde.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 54));
            gövde.Controls.Add(SolKolon(), 0, 0);
            gövde.Controls.Add(SagKolon(), 1, 0);

            // The Fill body is added before the Bottom bar so that the bar is docked first and the
            // two-column body takes what remains; reversing the order would let the body overlap
            // the bar.
            Controls.Add(gövde);
            Controls.Add(alt);

            // With no default button, pressing Enter never submits the form, even from the
            // multiline description. Escape triggers Vazgeç through CancelButton.
            AcceptButton = null;
            CancelButton = _btnVazgec;
        }

        private Control SolKolon()
        {
            // Builds the left card from the top down with a running y coordinate. Each Etiket
            // places a caption and returns y+17, where the input goes, and the explicit increments
            // step past that input to the next row.
            Panel panel = KartPanel(0, 7);
            int y = 10;

            y = Baslik(panel, "Temel bilgiler", y);

            y = Etiket(panel, "Başlık", y);
            _txtBaslik = Kutu(panel, y, 340);
            y += 30;

            y = Etiket(panel, "Ürün tipi", y);
            _cmbTip = Acilir(panel, y, 200, new FiltreSecenek[]
            {
                new FiltreSecenek("digital", "Dijital ürün"),
                new FiltreSecenek("physical", "Fiziksel ürün")
            });
            y += 32;

            y = Etiket(panel, "Fiyat", y);
            _txtFiyat = Kutu(panel, y, 120);
            _cmbParaBirimi = Acilir(panel, y, 90, new FiltreSecenek[]
            {
                new FiltreSecenek("TRY", "TRY"),
                new FiltreSecenek("USD", "USD"),
                new FiltreSecenek("EUR", "EUR")
            });
            // Moved from the standard x of 16 so it sits right of the 120-wide price box: 16 + 120
            // plus a 10-pixel gap.
            _cmbParaBirimi.Left = 146;
            _cmbParaBirimi.Enabled = _yeniMi; // güncellemede para birimi değiştirilemez
            y += 32;

            y = Etiket(panel, "Stok adedi", y);
            _txtStok = Kutu(panel, y, 120);
            y += 32;

            y = Etiket(panel, "Kargo ücretini ödeyen", y);
            _cmbKargo = Acilir(panel, y, 200, new FiltreSecenek[]
            {
                new FiltreSecenek("sellerPays", "Satıcı öder"),
                new FiltreSecenek("buyerPays", "Alıcı öder")
            });
            y += 32;

            y = Etiket(panel, "Sevk süresi", y);
            // The empty value is selected by default through Acilir and means "leave the dispatch
            // time unchanged"; GovdeKur sends dispatchDuration only when 1, 2 or 3 is picked.
            _cmbSevk = Acilir(panel, y, 200, new FiltreSecenek[]
            {
                new FiltreSecenek("", "Değiştirme"),
                new FiltreSecenek("1", "1 gün"),
                new FiltreSecenek("2", "2 gün"),
                new FiltreSecenek("3", "3 gün")
            });
            y += 34;

            _chkGizli = new CheckBox
            {
                Text = "Gizli listeleme (mağazada görünmez, yalnızca bağlantıyla)",
                AutoSize = true,
                Location = new Point(16, y),
                Font = Tema.Normal
            };
            panel.Controls.Add(_chkGizli);
            y += 30;

            panel.Controls.Add(new Label
            {
                Text = "Sevk süresi yalnızca 1, 2 veya 3 olabiliyor; okurken 0 dönse de 0 yazılamıyor.",
                AutoSize = false,
                Location = new Point(16, y),
                Size = new Size(350, 30),
                Font = Tema.Kucuk,
                ForeColor = Tema.YaziSolgun
            });
            y += 34;

            y = Baslik(panel, "Kategoriler", y);
            // CheckOnClick means one click both selects a row and flips its tick. Ticks decide
            // which categories are sent, while the highlighted row is what rename and delete act
            // on.
            _kategoriListe = new CheckedListBox
            {
                Location = new Point(16, y),
                Size = new Size(350, 104),
                BorderStyle = BorderStyle.FixedSingle,
                CheckOnClick = true,
                Font = Tema.Normal
            };
            panel.Controls.Add(_kategoriListe);
            y += 108;

            _btnKategoriEkle = Tema.IkincilDugme("Yeni", 70, 24);
            _btnKategoriEkle.Location = new Point(16, y);
            _btnKategoriEkle.Click += async delegate { await KategoriEkleAsync(); };
            panel.Controls.Add(_btnKategoriEkle);

            _btnKategoriAd = Tema.IkincilDugme("Adını değiştir", 120, 24);
            _btnKategoriAd.Location = new Point(92, y);
            _btnKategoriAd.Click += async delegate { await KategoriAdDegistirAsync(); };
            panel.Controls.Add(_btnKategoriAd);

            _btnKategoriSil = Tema.TehlikeDugme("Sil", 60, 24);
            _btnKategoriSil.Location = new Point(218, y);
            _btnKategoriSil.Click += async delegate { await KategoriSilAsync(); };
            panel.Controls.Add(_btnKategoriSil);
            y += 30;

            _lblKategoriDurum = new Label
            {
                Text = "Kategoriler yükleniyor...",
                AutoSize = false,
                Location = new Point(16, y),
                Size = new Size(350, 30),
                Font = Tema.Kucuk,
                ForeColor = Tema.YaziSolgun
            };
            panel.Controls.Add(_lblKategoriDurum);

            return panel;
        }

        private Control SagKolon()
        {
            Panel panel = KartPanel(7, 0);
            // The right card is a one-column grid: a fixed 26-pixel heading, then description and
            // images sharing the flexible height 38 to 62, then a fixed 48-pixel row for the note.
            TableLayoutPanel dikey = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 1,
                RowCount = 4,
                BackColor = Tema.Kart
            };
            dikey.RowStyles.Add(new RowStyle(SizeType.Absolute, 26));
            dikey.RowStyles.Add(new RowStyle(SizeType.Percent, 38));
            dikey.RowStyles.Add(new RowStyle(SizeType.Percent, 62));
            dikey.RowStyles.Add(new RowStyle(SizeType.Absolute, 48));

            dikey.Controls.Add(new Label
            {
                Text = "İçerik",
                Dock = DockStyle.Fill,
                Font = Tema.BolumBasligi,
                ForeColor = Tema.Yazi
            }, 0, 0);

            _txtAciklama = CokSatir();
            dikey.Controls.Add(Hucre("Açıklama (HTML kabul ediliyor)", _txtAciklama), 0, 1);

            dikey.Controls.Add(GorselHucresi(), 0, 2);

            _txtOzelNot = new TextBox
            {
                Dock = DockStyle.Top,
                Height = 24,
                BorderStyle = BorderStyle.FixedSingle,
                Font = Tema.Normal
            };
            dikey.Controls.Add(Hucre("Özel not", _txtOzelNot), 0, 3);

            panel.Controls.Add(dikey);
            return panel;
        }

        private Control GorselHucresi()
        {
            // The image area has a button row on top, a hint label at the bottom and the thumbnail
            // list filling the rest. The Fill list is added first so the docked top and bottom
            // rows claim their edges before it.
            Panel panel = new Panel { Dock = DockStyle.Fill, BackColor = Tema.Kart };

            Panel ustSatir = new Panel
            {
                Dock = DockStyle.Top,
                Height = 28,
                BackColor = Tema.Kart
            };
            ustSatir.Controls.Add(new Label
            {
                Text = "Görseller",
                AutoSize = true,
                Location = new Point(0, 7),
                Font = Tema.Kucuk,
                ForeColor = Tema.YaziSolgun
            });
            _btnGorselYukle = Tema.IkincilDugme("Dosyadan yükle", 120, 24);
            _btnGorselYukle.Location = new Point(62, 2);
            _btnGorselYukle.Click += async delegate { await GorselYukleAsync(); };
            _btnGorselAdres = Tema.IkincilDugme("Adres ekle", 92, 24);
            _btnGorselAdres.Location = new Point(186, 2);
            _btnGorselAdres.Click += delegate { AdresEkle(); };
            _btnGorselYukari = Tema.IkincilDugme("Öne al", 76, 24);
            _btnGorselYukari.Location = new Point(282, 2);
            _btnGorselYukari.Click += delegate { OneAl(); };
            _btnGorselKaldir = Tema.TehlikeDugme("Kaldır", 74, 24);
            _btnGorselKaldir.Location = new Point(362, 2);
            _btnGorselKaldir.Click += delegate { Kaldir(); };
            ustSatir.Controls.AddRange(new Control[] { _btnGorselYukle, _btnGorselAdres, _btnGorselYukari, _btnGorselKaldir });

            _lblYukleme = new Label
            {
                Text = "İlk görsel ürünün kapak görseli olur.",
                Dock = DockStyle.Bottom,
                Height = 16,
                Font = Tema.Kucuk,
                ForeColor = Tema.YaziSolgun
            };

            _gorselResimler = new ImageList
            {
                ImageSize = new Size(96, 96),
                ColorDepth = ColorDepth.Depth32Bit
            };
            // Single selection keeps the move and remove buttons working on exactly one index.
            _gorselListe = new ListView
            {
                Dock = DockStyle.Fill,
                View = View.LargeIcon,
                LargeImageList = _gorselResimler,
                MultiSelect = false,
                BorderStyle = BorderStyle.FixedSingle,
                BackColor = Tema.Kart,
                Font = Tema.Kucuk,
                ShowItemToolTips = true
            };
            // Every selection change re-evaluates which image buttons may be used.
            _gorselListe.SelectedIndexChanged += delegate { GorselDugmeDurumu(); };

            panel.Controls.Add(_gorselListe);
            panel.Controls.Add(_lblYukleme);
            panel.Controls.Add(ustSatir);
            return panel;
        }

        private void GorselListesiniYenile()
        {
            // Rebuilds the view from _gorseller whenever the list changes, so item order always
            // equals list order, and the first item's tooltip marks it as the cover. Item images
            // are not set here; ResimleriYukle attaches them afterwards by address.
            _gorselListe.BeginUpdate();
            _gorselListe.Items.Clear();
            for (int i = 0; i < _gorseller.Count; i++)
            {
                string baslik = Yukleme.GorselOnbellek.DosyaAdiGoster(_gorseller[i]);
                ListViewItem oge = new ListViewItem(baslik)
                {
                    Tag = _gorseller[i],
                    ToolTipText = (i == 0 ? "Kapak görseli — " : "") + baslik
                };
                _gorselListe.Items.Add(oge);
            }
            _gorselListe.EndUpdate();
            GorselDugmeDurumu();
            // Started without awaiting, so the list appears at once and thumbnails fill in as they
            // arrive.
            ResimleriYukle();
        }

        /// <summary>Küçük resimleri sırayla getirir.</summary>
        private async void ResimleriYukle()
        {
            // Fetches thumbnails one at a time. Because this is async void, callers do not wait,
            // and a new refresh can start another run while an earlier one is still awaiting a
            // fetch.
            int basarisiz = 0;
            // Works on a snapshot because _gorseller may change while a fetch is awaited, and
            // iterating the live list could then skip items or throw.
            List<string> adresler = new List<string>(_gorseller);
            for (int i = 0; i < adresler.Count; i++)
            {
                string url = adresler[i];
                Image resim = await Yukleme.GorselOnbellek.KucukResimAsync(url, 96, System.Threading.CancellationToken.None);
                if (resim == null)
                {
                    // A null thumbnail counts as a failure and is reported in the label once the
                    // loop ends; the item simply shows no picture.
                    basarisiz++;
                    continue;
                }
                // The form may have closed during the await, so its controls are not touched
                // afterwards.
                if (IsDisposed)
                {
                    return;
                }
                // The position is looked up again by address because the image may have been moved
                // or removed meanwhile. A result of -1, or an index past the current items, means
                // the image is no longer shown.
                int konum = _gorseller.IndexOf(url);
                if (konum < 0 || konum >= _gorselListe.Items.Count)
                {
                    continue;
                }
                // Keyed by address, so the same image is stored once no matter how many refreshes
                // request it.
                if (!_gorselResimler.Images.ContainsKey(url))
                {
                    _gorselResimler.Images.Add(url, resim);
                }
                _gorselListe.Items[konum].ImageKey = url;
            }
            if (IsDisposed || _lblYukleme == null)
            {
                return;
            }
            // With failures, the hint becomes a warning count. With none and at least one image,
            // the default cover hint is restored. With an empty list, the label keeps its previous
            // text.
            if (basarisiz > 0)
            {
                _lblYukleme.Text = basarisiz + " görsel gösterilemedi (adres açılamadı veya dosya bozuk).";
                _lblYukleme.ForeColor = Tema.Uyari;
            }
            else if (adresler.Count > 0)
            {
                _lblYukleme.Text = "İlk görsel ürünün kapak görseli olur.";
                _lblYukleme.ForeColor = Tema.YaziSolgun;
            }
        }

        private void GorselDugmeDurumu()
        {
            // Remove needs a selection. "Move forward" also needs the selection to be past index
            // 0, which is already the cover. The null checks let this run before all controls
            // exist.
            bool secili = _gorselListe != null && _gorselListe.SelectedIndices.Count > 0;
            int konum = secili ? _gorselListe.SelectedIndices[0] : -1;
            if (_btnGorselKaldir != null)
            {
                _btnGorselKaldir.Enabled = secili;
            }
            if (_btnGorselYukari != null)
            {
                _btnGorselYukari.Enabled = secili && konum > 0;
            }
        }

        private void AdresEkle()
        {
            // Adds one typed address to the end of the image list. A null answer from a cancelled
            // dialog, or blank input, ends silently without a message.
            string girilen = UiYardimci.MetinSor(this, "Görsel adresi ekle",
                "Görselin tam adresi (https ile başlamalı):", "");
            if (girilen == null)
            {
                return;
            }
            girilen = girilen.Trim();
            if (girilen.Length == 0)
            {
                return;
            }
            // Only absolute http or https addresses are accepted, and the scheme is matched
            // regardless of letter case.
            if (!girilen.StartsWith("http://", StringComparison.OrdinalIgnoreCase) &&
                !girilen.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
            {
                Durum("Adres http veya https ile başlamalı.", "hata");
                return;
            }
            // Exact, case-sensitive duplicate check. Each address appears at most once, which
            // ResimleriYukle's IndexOf lookup depends on to find the right item.
            if (_gorseller.Contains(girilen))
            {
                Durum("Bu adres zaten listede.", "uyari");
                return;
            }
            // No five-image limit is applied here; GovdeKur enforces it when the body is built.
            _gorseller.Add(girilen);
            GorselListesiniYenile();
            // Clears any earlier error or warning from the status line.
            Durum("", "");
        }

        private void Kaldir()
        {
            // Removes the selected image from the ordered list. Its address stays in
            // _yuklenenAdresler, so an upload removed here is deleted after saving if the product
            // does not use it.
            if (_gorselListe.SelectedIndices.Count == 0)
            {
                return;
            }
            int konum = _gorselListe.SelectedIndices[0];
            // Guards against a selection that no longer matches the list, in which case nothing is
            // removed.
            if (konum < 0 || konum >= _gorseller.Count)
            {
                return;
            }
            _gorseller.RemoveAt(konum);
            GorselListesiniYenile();
        }

        private void OneAl()
        {
            // Swaps the selected image with the one before it. For example, [A,B,C] with C
            // selected becomes [A,C,B] and C stays selected at index 1; moving an image into index
            // 0 makes it the cover.
            if (_gorselListe.SelectedIndices.Count == 0)
            {
                return;
            }
            int konum = _gorselListe.SelectedIndices[0];
            // Index 0 cannot move further forward, so it is refused together with indexes outside
            // the list.
            if (konum <= 0 || konum >= _gorseller.Count)
            {
                return;
            }
            string deger = _gorseller[konum];
            _gorseller.RemoveAt(konum);
            _gorseller.Insert(konum - 1, deger);
            GorselListesiniYenile();
            // The refresh clears the view and loses the selection, so the moved item is selected
            // again at its new position; this also keeps repeated clicks moving the same image.
            if (konum - 1 < _gorselListe.Items.Count)
            {
                _gorselListe.Items[konum - 1].Selected = true;
            }
        }

        /// <summary>
        /// Seçilen görselleri yükleyip adresleriyle listeye ekler.
        /// Lisansla kapalıysa mesajla bildirilir; görsel adresi elle de eklenebilir.
        /// </summary>
        private async System.Threading.Tasks.Task GorselYukleAsync()
        {
            // Checks run in order: licence feature, then upload configuration, then file choice.
            // Any failure stops before anything is uploaded, and the message points to adding
            // addresses by hand instead.
            Lisans.IzinSonucu izin = Lisans.LisansKapisi.OzellikIzni("gorsel_yukleme", "Görsel yükleme");
            if (!izin.Izinli)
            {
                Durum(izin.Sebep, "uyari");
                MessageBox.Show(izin.Sebep + "\r\n\r\nGörsel adresi elle eklenebilir.",
                    "Görsel yükleme kapalı", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            Yukleme.GorselYukleyici yukleyici = new Yukleme.GorselYukleyici(null, null, null);
            // A non-null result is a message saying why uploads cannot run; it is shown in the
            // label and a dialog, and nothing is sent.
            string sorun = yukleyici.YapilandirmaSorunu();
            if (sorun != null)
            {
                _lblYukleme.Text = sorun;
                _lblYukleme.ForeColor = Tema.Hata;
                MessageBox.Show(sorun + "\r\n\r\nAyarlar bölümünden yükleme yapılandırmasını kontrol et.",
                    "Görsel yüklenemedi", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            string[] secilenler;
            using (OpenFileDialog pencere = new OpenFileDialog())
            {
                pencere.Title = "Yüklenecek görselleri seç";
                pencere.Filter = "Görsel dosyaları (*.jpg;*.jpeg;*.png;*.webp)|*.jpg;*.jpeg;*.png;*.webp";
                pencere.Multiselect = true;
                if (pencere.ShowDialog(this) != DialogResult.OK)
                {
                    return;
                }
                secilenler = pencere.FileNames;
            }
            // Only jpg, jpeg, png and webp are offered, and several files may be picked in one
            // batch.
            if (secilenler.Length == 0)
            {
                return;
            }

            // Disabled for the whole upload so a second batch cannot start; finally re-enables it
            // even after an exception.
            _btnGorselYukle.Enabled = false;
            _lblYukleme.ForeColor = Tema.YaziSolgun;
            _lblYukleme.Text = "Yükleniyor...";
            // Progress<T> posts reports to the context it was created on, here the UI thread, so
            // the label can be updated safely from within the uploader's work.
            IProgress<Yukleme.YuklemeDurumu> ilerleme = new Progress<Yukleme.YuklemeDurumu>(delegate(Yukleme.YuklemeDurumu d)
            {
                _lblYukleme.Text = d.Islenen + " / " + d.Toplam + "  " + d.SonDosya;
            });
            try
            {
                List<Yukleme.YuklemeSonucu> sonuclar = await yukleyici.YukleAsync(
                    secilenler, ilerleme, System.Threading.CancellationToken.None);

                List<string> basarili = new List<string>();
                List<string> hatali = new List<string>();
                // Splits the results: successful ones carry the new address, and failures become
                // "file name: error" lines for one combined warning dialog.
                foreach (Yukleme.YuklemeSonucu sonuc in sonuclar)
                {
                    if (sonuc.Basarili)
                    {
                        basarili.Add(sonuc.Url);
                    }
                    else
                    {
                        hatali.Add(System.IO.Path.GetFileName(sonuc.YerelDosya) + ": " + sonuc.Hata);
                    }
                }

                // Usage is recorded only when something uploaded and a session with usage tracking
                // exists. It passes the count of successful uploads and the sum of their Boyut
                // values.
                if (basarili.Count > 0 && Oturum.Etkin != null && Oturum.Etkin.Kullanim != null)
                {
                    long toplam = 0;
                    foreach (Yukleme.YuklemeSonucu sonuc in sonuclar)
                    {
                        if (sonuc.Basarili)
                        {
                            toplam += sonuc.Boyut;
                        }
                    }
                    Oturum.Etkin.Kullanim.Ekle(0, 0, basarili.Count, toplam);
                }

                if (basarili.Count > 0)
                {
                    // New addresses go to the end of the image list, skipping exact duplicates.
                    // Each one is always recorded in _yuklenenAdresler so unused uploads can be
                    // cleaned up after saving. The five-image limit is checked only at save time.
                    foreach (string url in basarili)
                    {
                        if (!_gorseller.Contains(url))
                        {
                            _gorseller.Add(url);
                        }
                        _yuklenenAdresler.Add(url);
                    }
                    GorselListesiniYenile();
                }

                // For example, three files with one failure give the label "2 yüklendi, 1 hata" in
                // the warning colour, plus a dialog listing the failure.
                _lblYukleme.Text = basarili.Count + " yüklendi" +
                    (hatali.Count > 0 ? ", " + hatali.Count + " hata" : "");
                _lblYukleme.ForeColor = hatali.Count > 0 ? Tema.Uyari : Tema.Basarili;
                if (hatali.Count > 0)
                {
                    MessageBox.Show(string.Join("\r\n", hatali.ToArray()),
                        "Bazı görseller yüklenemedi", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
            }
            catch (Exception ex)
            {
                // Any exception from the upload run shows only its message in red; addresses
                // already added by this batch stay in the list.
                _lblYukleme.Text = "Hata: " + ex.Message;
                _lblYukleme.ForeColor = Tema.Hata;
            }
            finally
            {
                _btnGorselYukle.Enabled = true;
            }
        }

        // --- araç takımı ----------------------------------------------------

        private static Panel KartPanel(int sol, int sag)
        {
            // AutoScroll lets the left column scroll when the dialog is shortened to fit a small
            // work area; the margin spaces the two cards apart.
            Panel p = new Panel
            {
                Dock = DockStyle.Fill,
                BackColor = Tema.Kart,
                Padding = new Padding(16),
                Margin = new Padding(sol, 0, sag, 0),
                AutoScroll = true
            };
            p.Paint += delegate(object s, PaintEventArgs e)
            {
                using (Pen pen = new Pen(Tema.Cizgi))
                {
                    // Width-1 and Height-1 keep the right and bottom border lines inside the
                    // client area, where they are visible.
                    e.Graphics.DrawRectangle(pen, 0, 0, p.Width - 1, p.Height - 1);
                }
            };
            return p;
        }

        private static int Baslik(Control ana, string metin, int y)
        {
            ana.Controls.Add(new Label
            {
                Text = metin,
                AutoSize = true,
                Location = new Point(16, y),
                Font = Tema.BolumBasligi,
                ForeColor = Tema.Yazi
            });
            // Leaves 28 pixels for the heading and returns the y where the next control starts.
            return y + 28;
        }

        private static int Etiket(Control ana, string metin, int y)
        {
            ana.Controls.Add(new Label
            {
                Text = metin,
                AutoSize = true,
                Location = new Point(16, y),
                Font = Tema.Kucuk,
                ForeColor = Tema.YaziSolgun
            });
            // Captions are 17 pixels tall, so the returned y is where the input under the caption
            // is placed.
            return y + 17;
        }

        private static TextBox Kutu(Control ana, int y, int genislik)
        {
            TextBox t = new TextBox
            {
                Location = new Point(16, y),
                Width = genislik,
                BorderStyle = BorderStyle.FixedSingle,
                Font = Tema.Normal
            };
            ana.Controls.Add(t);
            return t;
        }

        private static ComboBox Acilir(Control ana, int y, int genislik, FiltreSecenek[] ogeler)
        {
            // Items are FiltreSecenek values. DropDownList blocks free typing, and the first item
            // is preselected, so a fresh combo always has a value before Doldur runs.
            ComboBox c = new ComboBox
            {
                Location = new Point(16, y),
                Width = genislik,
                DropDownStyle = ComboBoxStyle.DropDownList,
                FlatStyle = FlatStyle.Standard,
                Font = Tema.Normal
            };
            c.Items.AddRange(ogeler);
            c.SelectedIndex = 0;
            ana.Controls.Add(c);
            return c;
        }

        private static TextBox CokSatir()
        {
            return new TextBox
            {
                Dock = DockStyle.Fill,
                Multiline = true,
                ScrollBars = ScrollBars.Vertical,
                BorderStyle = BorderStyle.FixedSingle,
                Font = Tema.Normal
            };
        }

        private static Control Hucre(string etiket, TextBox kutu)
        {
            // The box is added before the Top label, so the label is docked first and the box
            // takes the space below it.
            Panel p = new Panel { Dock = DockStyle.Fill, BackColor = Tema.Kart };
            p.Controls.Add(kutu);
            p.Controls.Add(new Label
            {
                Text = etiket,
                Dock = DockStyle.Top,
                Height = 17,
                Font = Tema.Kucuk,
                ForeColor = Tema.YaziSolgun
            });
            return p;
        }

        // --- doldurma -------------------------------------------------------

        private void Doldur()
        {
            // Create mode uses defaults of a digital product, TRY, seller pays shipping, stock 1
            // and visible listing, and has no existing product to compare against.
            if (_yeniMi)
            {
                FiltreSecenek.Sec(_cmbTip, "digital");
                FiltreSecenek.Sec(_cmbParaBirimi, "TRY");
                FiltreSecenek.Sec(_cmbKargo, "sellerPays");
                _txtStok.Text = "1";
                _chkGizli.Checked = false;
                _saltOkunurMetin = "";
                GorselListesiniYenile();
                // Started without awaiting. The category list fills in later and sets the
                // comparison baseline when it is done.
                KategorileriYukleAsync();
                Durum("Zorunlu alanlar: başlık, fiyat ve en az bir görsel (en fazla 5).", "");
                return;
            }

            _txtBaslik.Text = _mevcut.Baslik ?? "";
            _txtAciklama.Text = _mevcut.Aciklama ?? "";
            FiltreSecenek.Sec(_cmbTip, _mevcut.Tip);
            _txtFiyat.Text = _mevcut.Fiyat != null ? _mevcut.Fiyat.Fiyat : "";
            FiltreSecenek.Sec(_cmbParaBirimi, _mevcut.Fiyat != null ? _mevcut.Fiyat.ParaBirimi : "TRY");
            // Invariant formatting gives plain digits that the Int32.TryParse in GovdeKur reads
            // back as the same number, so an untouched stock is not seen as a change.
            _txtStok.Text = _mevcut.StokAdedi.ToString(System.Globalization.CultureInfo.InvariantCulture);
            FiltreSecenek.Sec(_cmbKargo, _mevcut.KargoOdeyen);
            _chkGizli.Checked = _mevcut.OzelListeleme;
            _txtOzelNot.Text = _mevcut.OzelNot ?? "";
            // Dispatch time always starts at "don't change". The stored value can be 0, which
            // cannot be written back, so no stored value is preselected; the stored value appears
            // only in the read-only summary.
            FiltreSecenek.Sec(_cmbSevk, "");

            // Only media entries with an address are copied. GovdeKur rebuilds its comparison list
            // the same way, so an untouched image list compares equal.
            _gorseller.Clear();
            if (_mevcut.Medyalar != null)
            {
                foreach (Medya medya in _mevcut.Medyalar)
                {
                    if (!String.IsNullOrEmpty(medya.Url))
                    {
                        _gorseller.Add(medya.Url);
                    }
                }
            }
            GorselListesiniYenile();
            // Built once from the product as it was loaded; later edits in the form are not
            // reflected in it.
            _saltOkunurMetin = SaltOkunurOzet();
            KategorileriYukleAsync();
            Durum("Yalnızca değiştirdiğin alanlar gönderilir.", "");
        }

        private string SaltOkunurOzet()
        {
            // Lists the fields this form cannot edit, for the info dialog: id, address, stock
            // status, timestamps, discounted price, stored dispatch time, variants and options.
            // Missing values print as "-".
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            sb.AppendLine("Kimlik        : " + _mevcut.Id);
            sb.AppendLine("Adres         : " + (_mevcut.Url ?? "-"));
            sb.AppendLine("Stok durumu   : " + (_mevcut.StokDurumu ?? "-"));
            sb.AppendLine("Oluşturma     : " + Tarih(_mevcut.OlusturmaTarihi));
            sb.AppendLine("Güncelleme    : " + Tarih(_mevcut.GuncellemeTarihi));
            if (_mevcut.Fiyat != null)
            {
                sb.AppendLine("İndirimli     : " + (_mevcut.Fiyat.IndirimliFiyat ?? "-"));
            }
            sb.AppendLine("Sevk süresi   : " + _mevcut.SevkSuresi);

            if (_mevcut.Varyantlar != null && _mevcut.Varyantlar.Count > 0)
            {
                sb.AppendLine();
                sb.AppendLine("Varyantlar (" + _mevcut.Varyantlar.Count + "):");
                foreach (Varyant varyant in _mevcut.Varyantlar)
                {
                    sb.AppendLine("  " + varyant.KombinasyonAdi + "  fiyat " +
                        (varyant.Fiyat != null ? varyant.Fiyat.Fiyat : "-") + "  stok " +
                        (varyant.StokAdedi.HasValue ? varyant.StokAdedi.Value.ToString() : "-"));
                }
            }
            if (_mevcut.Opsiyonlar != null && _mevcut.Opsiyonlar.Count > 0)
            {
                sb.AppendLine();
                sb.AppendLine("Opsiyonlar (" + _mevcut.Opsiyonlar.Count + "):");
                foreach (Opsiyon opsiyon in _mevcut.Opsiyonlar)
                {
                    sb.AppendLine("  " + opsiyon.Baslik + "  " + (opsiyon.Fiyat ?? "-"));
                }
            }
            return sb.ToString();
        }

        private static string Tarih(DateTimeOffset? d)
        {
            // Converts the value to local time and formats it as 24-hour day.month.year
            // hour:minute with invariant digits; a missing value prints as "-".
            return d.HasValue
                ? d.Value.ToLocalTime().ToString("dd.MM.yyyy HH:mm", System.Globalization.CultureInfo.InvariantCulture)
                : "-";
        }

        // --- toplama --------------------------------------------------------

        /// <summary>
        /// Gönderilecek alanları toplar. Oluşturmada tam gövde kurulur; güncellemede
        /// yalnızca değişen alanlar gövdeye girer.
        /// </summary>
        private Dictionary<string, object> GovdeKur(out string hataMesaji)
        {
            // Returns null with hataMesaji set on the first validation failure. Otherwise it
            // returns a dictionary, which in edit mode may be empty when nothing changed, so
            // callers test for null first and then Count.
            hataMesaji = null;
            Dictionary<string, object> govde = new Dictionary<string, object>();

            string baslik = _txtBaslik.Text.Trim();
            // A decimal comma is turned into a dot before the invariant parse. For example, "12,5"
            // becomes "12.5", parses to 12.5 and is sent as "12.50".
            string fiyatMetni = _txtFiyat.Text.Trim().Replace(',', '.');
            string paraBirimi = FiltreSecenek.SeciliDeger(_cmbParaBirimi) ?? "TRY";
            string tip = FiltreSecenek.SeciliDeger(_cmbTip);
            string kargo = FiltreSecenek.SeciliDeger(_cmbKargo);
            string sevk = FiltreSecenek.SeciliDeger(_cmbSevk);
            // A copy, so the body is built from a fixed list.
            List<string> gorseller = GorselListesi();

            decimal fiyat;
            bool fiyatGecerli = Decimal.TryParse(fiyatMetni,
                System.Globalization.NumberStyles.Any,
                System.Globalization.CultureInfo.InvariantCulture, out fiyat);
            int stok;
            // Parsed with the current culture and the default integer style, so a plain whole
            // number such as "25" is accepted; a sign is allowed and negative values are rejected
            // later.
            bool stokGecerli = Int32.TryParse(_txtStok.Text.Trim(), out stok);

            // Create path: every required field is validated and then always written, so the body
            // is complete rather than a diff.
            if (_yeniMi)
            {
                if (baslik.Length == 0) { hataMesaji = "Başlık boş olamaz."; return null; }
                // NumberStyles.Any admits a sign, so "-5" parses and is then rejected by the
                // negative check.
                if (!fiyatGecerli || fiyat < 0) { hataMesaji = "Fiyat geçerli bir sayı olmalı."; return null; }
                if (!stokGecerli || stok < 0) { hataMesaji = "Stok adedi geçerli bir sayı olmalı."; return null; }
                // The minimum of one image and maximum of five are enforced before any field is
                // written.
                if (gorseller.Count == 0)
                {
                    hataMesaji = "Shopier görsel adresi olmadan ürün kabul etmiyor; en az bir görsel ekle.";
                    return null;
                }
                if (gorseller.Count > 5)
                {
                    hataMesaji = "Shopier ürün başına en fazla 5 görsel kabul ediyor; " +
                        gorseller.Count + " görsel var.";
                    return null;
                }

                govde["title"] = baslik;
                govde["description"] = _txtAciklama.Text;
                govde["type"] = tip;
                // The price is sent as a string with exactly two decimals in invariant format,
                // paired with the chosen currency.
                govde["priceData"] = new Dictionary<string, object>
                {
                    { "currency", paraBirimi },
                    { "price", fiyat.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture) }
                };
                govde["stockQuantity"] = stok;
                govde["shippingPayer"] = kargo;
                govde["customListing"] = _chkGizli.Checked;
                govde["media"] = MedyaGovdesi(gorseller);
                // Optional fields are added only when they have a value: the note when it is not
                // blank, dispatch when 1 to 3 was picked, and categories when at least one is
                // ticked.
                if (_txtOzelNot.Text.Trim().Length > 0)
                {
                    govde["customNote"] = _txtOzelNot.Text.Trim();
                }
                if (!String.IsNullOrEmpty(sevk))
                {
                    govde["dispatchDuration"] = Int32.Parse(sevk,
                        System.Globalization.CultureInfo.InvariantCulture);
                }
                List<string> kategoriIdleri = SeciliKategoriler();
                if (kategoriIdleri.Count > 0)
                {
                    govde["categories"] = KategoriGovdesi(kategoriIdleri);
                }
                // The create body is returned as built, while the edit body is passed through
                // Api.YazilabilirAlanlar.Temizle before returning.
                return govde;
            }

            // Edit path: a blank title is still an error, and every other field enters the body
            // only when it differs from the loaded product, with null stored text treated as
            // empty.
            if (baslik.Length == 0) { hataMesaji = "Başlık boş olamaz."; return null; }
            if (baslik != (_mevcut.Baslik ?? "")) govde["title"] = baslik;
            // The description is compared untrimmed, so whitespace-only edits count as a change;
            // the title and note are compared after trimming.
            if (_txtAciklama.Text != (_mevcut.Aciklama ?? "")) govde["description"] = _txtAciklama.Text;
            if (tip != _mevcut.Tip) govde["type"] = tip;

            string mevcutFiyat = _mevcut.Fiyat != null ? _mevcut.Fiyat.Fiyat : null;
            string mevcutPara = _mevcut.Fiyat != null ? _mevcut.Fiyat.ParaBirimi : null;
            // Price is compared as formatted text. Stored "100.00" and typed "100" both give
            // "100.00", so nothing is sent. An empty price box leaves the price untouched, while
            // non-empty text that does not parse is an error.
            if (fiyatGecerli)
            {
                if (fiyat < 0) { hataMesaji = "Fiyat geçerli bir sayı olmalı."; return null; }
                string yeniFiyat = fiyat.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture);
                if (yeniFiyat != mevcutFiyat)
                {
                    // The currency combo is disabled in edit mode, so the currency sent is
                    // whatever Doldur selected from the stored value, paired with the new price.
                    govde["priceData"] = new Dictionary<string, object>
                    {
                        { "currency", paraBirimi ?? mevcutPara ?? "TRY" },
                        { "price", yeniFiyat }
                    };
                }
            }
            else if (_txtFiyat.Text.Trim().Length > 0)
            {
                hataMesaji = "Fiyat geçerli bir sayı olmalı.";
                return null;
            }

            // Stock follows the price rule: empty text leaves it unchanged, a different number is
            // sent, and text that does not parse is an error.
            if (stokGecerli)
            {
                if (stok < 0) { hataMesaji = "Stok adedi geçerli bir sayı olmalı."; return null; }
                if (stok != _mevcut.StokAdedi) govde["stockQuantity"] = stok;
            }
            else if (_txtStok.Text.Trim().Length > 0)
            {
                hataMesaji = "Stok adedi geçerli bir sayı olmalı.";
                return null;
            }

            if (kargo != _mevcut.KargoOdeyen) govde["shippingPayer"] = kargo;
            if (_chkGizli.Checked != _mevcut.OzelListeleme) govde["customListing"] = _chkGizli.Checked;
            // Clearing a stored note sends an empty customNote, because the trimmed empty text
            // differs from the stored text.
            if (_txtOzelNot.Text.Trim() != (_mevcut.OzelNot ?? "")) govde["customNote"] = _txtOzelNot.Text.Trim();

            // Sevk süresinde boş bırakmak değiştirmemek anlamındadır.
            if (!String.IsNullOrEmpty(sevk))
            {
                // Any chosen dispatch time is sent, even when it equals the stored value, because
                // the stored value is never compared.
                govde["dispatchDuration"] = Int32.Parse(sevk, System.Globalization.CultureInfo.InvariantCulture);
            }

            // Görseller yalnızca liste değiştiyse gönderilir.
            List<string> mevcutGorseller = new List<string>();
            // Rebuilt from the product's media in the same way Doldur filled _gorseller, so an
            // untouched list compares equal and no media is sent.
            if (_mevcut.Medyalar != null)
            {
                foreach (Medya medya in _mevcut.Medyalar)
                {
                    if (!String.IsNullOrEmpty(medya.Url))
                    {
                        mevcutGorseller.Add(medya.Url);
                    }
                }
            }
            // Order counts: moving an image to the front changes the list and resends all media.
            // Empty lists and lists over five are rejected only when the list actually changed.
            if (!AyniListe(gorseller, mevcutGorseller))
            {
                if (gorseller.Count == 0)
                {
                    hataMesaji = "Görsel listesi boşaltılamaz; en az bir görsel kalmalı.";
                    return null;
                }
                if (gorseller.Count > 5)
                {
                    hataMesaji = "Shopier ürün başına en fazla 5 görsel kabul ediyor; " +
                        gorseller.Count + " görsel var.";
                    return null;
                }
                govde["media"] = MedyaGovdesi(gorseller);
            }

            // Kategoriler yalnızca işaretleme değiştiyse gönderilir.
            if (KategoriDegisti())
            {
                // When the ticks changed, the full current set of ticked ids is sent, so removing
                // every tick sends an empty categories array.
                List<string> kategoriIdleri = SeciliKategoriler();
                govde["categories"] = KategoriGovdesi(kategoriIdleri);
            }

            // The diff body is handed to Api.YazilabilirAlanlar.Temizle and its result is what
            // callers receive.
            return Api.YazilabilirAlanlar.Temizle(govde);
        }

        private List<string> GorselListesi()
        {
            return new List<string>(_gorseller);
        }

        private static List<object> MedyaGovdesi(List<string> adresler)
        {
            // Each address becomes an image entry with a 1-based placement taken from its list
            // position, so the cover at index 0 gets placement 1 and the fifth image gets 5.
            List<object> liste = new List<object>();
            for (int i = 0; i < adresler.Count; i++)
            {
                liste.Add(new Dictionary<string, object>
                {
                    { "type", "image" },
                    { "url", adresler[i] },
                    { "placement", i + 1 }
                });
            }
            return liste;
        }

        private static bool AyniListe(List<string> a, List<string> b)
        {
            // Lists are equal only with the same length and the same string at every position
            // under ordinal comparison, so a reorder counts as a difference.
            if (a.Count != b.Count)
            {
                return false;
            }
            for (int i = 0; i < a.Count; i++)
            {
                if (a[i] != b[i])
                {
                    return false;
                }
            }
            return true;
        }

        // --- kategoriler ----------------------------------------------------

        /// <summary>
        /// Dükkana ait kategorileri okuyup listeyi bunlarla doldurur. Ürüne atanmış
        /// olanlar işaretli gelir.
        /// </summary>
        private async void KategorileriYukleAsync()
        {
            // Runs as async void without being awaited, so it catches every exception itself. With
            // no open session the list stays empty and the baseline stays null.
            Oturum oturum = Oturum.Etkin;
            if (oturum == null || !oturum.Acik)
            {
                _lblKategoriDurum.Text = "Bağlantı yok; kategoriler okunamadı.";
                return;
            }
            try
            {
                Sonuc<List<Kategori>> yanit = await oturum.Api.KategorileriListeleAsync(System.Threading.CancellationToken.None);
                // The form may have closed while the request was pending, so its controls are not
                // touched in that case.
                if (IsDisposed)
                {
                    return;
                }
                if (!yanit.Basarili)
                {
                    _lblKategoriDurum.Text = "Kategoriler okunamadı: " + yanit.HataMetni;
                    _lblKategoriDurum.ForeColor = Tema.Uyari;
                    return;
                }

                // A null payload is treated as an empty category list.
                List<Kategori> liste = yanit.Veri ?? new List<Kategori>();
                // Ids assigned to the edited product, compared ordinally; in create mode the set
                // stays empty and nothing is pre-ticked.
                HashSet<string> atananlar = new HashSet<string>(StringComparer.Ordinal);
                if (_mevcut != null && _mevcut.Kategoriler != null)
                {
                    foreach (Kategori kategori in _mevcut.Kategoriler)
                    {
                        if (!String.IsNullOrEmpty(kategori.Id))
                        {
                            atananlar.Add(kategori.Id);
                        }
                    }
                }

                // Clearing drops any ticks made before this reload, because ticks are rebuilt only
                // from the categories assigned to the loaded product.
                _kategoriListe.Items.Clear();
                foreach (Kategori kategori in liste)
                {
                    // Add returns the new item's index, which is then used to tick it.
                    int konum = _kategoriListe.Items.Add(new FiltreSecenek(kategori.Id, kategori.Baslik));
                    if (atananlar.Contains(kategori.Id))
                    {
                        _kategoriListe.SetItemChecked(konum, true);
                    }
                }
                _kategoriListe.Enabled = true;
                _lblKategoriDurum.Text = liste.Count == 0
                    ? "Dükkanda tanımlı kategori yok."
                    : liste.Count + " kategori. İşaretlemeyi değiştirmezsen dokunulmaz.";
                _lblKategoriDurum.ForeColor = Tema.YaziSolgun;
                // The baseline is taken after the pre-ticks, so only changes the user makes after
                // this point make KategoriDegisti true.
                _kategoriIlkDurum = SeciliKategoriler();
            }
            catch (Exception ex)
            {
                // The same disposed check applies to errors, since the form may have closed before
                // the failure arrived.
                if (!IsDisposed)
                {
                    _lblKategoriDurum.Text = "Kategori hatası: " + ex.Message;
                    _lblKategoriDurum.ForeColor = Tema.Uyari;
                }
            }
        }

        private bool KategoriIzni(out string sebep)
        {
            // Shared licence check for add, rename and delete; the reason text is passed out for
            // the status line.
            Lisans.IzinSonucu izin = Lisans.LisansKapisi.OzellikIzni("kategori_yonetimi", "Kategori yönetimi");
            sebep = izin.Sebep;
            return izin.Izinli;
        }

        /// <summary>Girilen adla yeni kategori oluşturup listeyi yeniler.</summary>
        private async System.Threading.Tasks.Task KategoriEkleAsync()
        {
            string sebep;
            if (!KategoriIzni(out sebep))
            {
                Durum(sebep, "uyari");
                return;
            }
            Oturum oturum = Oturum.Etkin;
            if (oturum == null || !oturum.Acik)
            {
                Durum("Bağlantı yok.", "hata");
                return;
            }
            // Blank or cancelled input ends without any request being sent.
            string ad = UiYardimci.MetinSor(this, "Yeni kategori", "Kategori adı:", "");
            if (String.IsNullOrWhiteSpace(ad))
            {
                return;
            }
            _btnKategoriEkle.Enabled = false;
            Durum("Kategori oluşturuluyor...", "");
            try
            {
                Sonuc<Kategori> yanit = await oturum.Api.KategoriOlusturAsync(ad.Trim(), System.Threading.CancellationToken.None);
                if (!yanit.Basarili)
                {
                    Durum("Oluşturulamadı: " + yanit.HataMetni, "hata");
                    return;
                }
                if (oturum.Kullanim != null)
                {
                    // After a successful request, usage is recorded with 1 as the first argument,
                    // as every successful category call in this form does.
                    oturum.Kullanim.Ekle(1, 0, 0, 0);
                }
                // The reload is not awaited, so the success message shows while the list is still
                // refreshing. The reload also resets ticks and the baseline.
                KategorileriYukleAsync();
                Durum("Kategori oluşturuldu: " + ad.Trim(), "basarili");
            }
            catch (Exception ex)
            {
                Durum("Hata: " + ex.Message, "hata");
            }
            finally
            {
                _btnKategoriEkle.Enabled = true;
            }
        }

        /// <summary>Listeden seçili kategorinin adını değiştirir.</summary>
        private async System.Threading.Tasks.Task KategoriAdDegistirAsync()
        {
            string sebep;
            if (!KategoriIzni(out sebep))
            {
                Durum(sebep, "uyari");
                return;
            }
            Oturum oturum = Oturum.Etkin;
            if (oturum == null || !oturum.Acik)
            {
                Durum("Bağlantı yok.", "hata");
                return;
            }
            // Acts on the highlighted row, not the ticks. With CheckOnClick, clicking the row to
            // select it also flips its tick.
            FiltreSecenek secili = SeciliKategoriOgesi();
            if (secili == null)
            {
                Durum("Listeden bir kategori seç (satıra tıkla).", "uyari");
                return;
            }
            string yeniAd = UiYardimci.MetinSor(this, "Kategori adını değiştir",
                "Yeni ad:", secili.Etiket);
            // A cancelled dialog, blank text, or a name unchanged after trimming sends nothing.
            if (String.IsNullOrWhiteSpace(yeniAd) || yeniAd.Trim() == secili.Etiket)
            {
                return;
            }
            _btnKategoriAd.Enabled = false;
            Durum("Güncelleniyor...", "");
            try
            {
                // secili.Deger holds the category id, which is what the request targets; the new
                // name is sent trimmed.
                Sonuc<Kategori> yanit = await oturum.Api.KategoriGuncelleAsync(secili.Deger, yeniAd.Trim(), System.Threading.CancellationToken.None);
                if (!yanit.Basarili)
                {
                    Durum("Güncellenemedi: " + yanit.HataMetni, "hata");
                    return;
                }
                if (oturum.Kullanim != null)
                {
                    oturum.Kullanim.Ekle(1, 0, 0, 0);
                }
                KategorileriYukleAsync();
                Durum("Kategori adı değiştirildi.", "basarili");
            }
            catch (Exception ex)
            {
                Durum("Hata: " + ex.Message, "hata");
            }
            finally
            {
                _btnKategoriAd.Enabled = true;
            }
        }

        /// <summary>Listeden seçili kategoriyi siler. Bağlı ürünlerden de bağlantı kalkar;
        /// kaç ürünün etkileneceği bu ekranda bilinmediği için onayda bu belirtilir.</summary>
        private async System.Threading.Tasks.Task KategoriSilAsync()
        {
            string sebep;
            if (!KategoriIzni(out sebep))
            {
                Durum(sebep, "uyari");
                return;
            }
            Oturum oturum = Oturum.Etkin;
            if (oturum == null || !oturum.Acik)
            {
                Durum("Bağlantı yok.", "hata");
                return;
            }
            FiltreSecenek secili = SeciliKategoriOgesi();
            if (secili == null)
            {
                Durum("Listeden bir kategori seç (satıra tıkla).", "uyari");
                return;
            }
            // The confirmation defaults to the second button, No, so pressing Enter does not
            // delete.
            DialogResult onay = MessageBox.Show(
                "\"" + secili.Etiket + "\" kategorisi silinecek.\r\n\r\n" +
                "Kategorideki ürünler SİLİNMEZ; yalnızca bu kategoriyle bağlantıları kalkar.\r\n\r\n" +
                "Kaç ürünün etkilendiği bu ekranda görünmüyor.\r\n\r\nDevam edilsin mi?",
                "Kategoriyi sil", MessageBoxButtons.YesNo, MessageBoxIcon.Warning,
                MessageBoxDefaultButton.Button2);
            if (onay != DialogResult.Yes)
            {
                return;
            }
            _btnKategoriSil.Enabled = false;
            Durum("Siliniyor...", "");
            try
            {
                Sonuc<bool> yanit = await oturum.Api.KategoriSilAsync(secili.Deger, System.Threading.CancellationToken.None);
                if (!yanit.Basarili)
                {
                    Durum("Silinemedi: " + yanit.HataMetni, "hata");
                    return;
                }
                if (oturum.Kullanim != null)
                {
                    oturum.Kullanim.Ekle(1, 0, 0, 0);
                }
                KategorileriYukleAsync();
                // secili was captured before the reload, so its label is still available for the
                // message.
                Durum("Kategori silindi: " + secili.Etiket, "basarili");
            }
            catch (Exception ex)
            {
                Durum("Hata: " + ex.Message, "hata");
            }
            finally
            {
                _btnKategoriSil.Enabled = true;
            }
        }

        private FiltreSecenek SeciliKategoriOgesi()
        {
            // Returns null when no row is highlighted or when the item is not a FiltreSecenek.
            if (_kategoriListe == null || _kategoriListe.SelectedIndex < 0)
            {
                return null;
            }
            return _kategoriListe.SelectedItem as FiltreSecenek;
        }

        private List<string> SeciliKategoriler()
        {
            // Collects ticked ids in list order, skipping items without an id; a list that does
            // not exist yet gives an empty result.
            List<string> idler = new List<string>();
            if (_kategoriListe == null)
            {
                return idler;
            }
            for (int i = 0; i < _kategoriListe.Items.Count; i++)
            {
                if (_kategoriListe.GetItemChecked(i))
                {
                    FiltreSecenek oge = _kategoriListe.Items[i] as FiltreSecenek;
                    if (oge != null && !String.IsNullOrEmpty(oge.Deger))
                    {
                        idler.Add(oge.Deger);
                    }
                }
            }
            return idler;
        }

        private bool KategoriDegisti()
        {
            if (_kategoriIlkDurum == null)
            {
                // No baseline means the list never loaded, so categories are treated as untouched
                // and left out of the body.
                return false;
            }
            List<string> simdiki = SeciliKategoriler();
            // The comparison is order-sensitive, which works because both lists come from the same
            // walk in item order. For example, baseline [a,b] and current [a] differ in count, so
            // the result is true.
            if (simdiki.Count != _kategoriIlkDurum.Count)
            {
                return true;
            }
            for (int i = 0; i < simdiki.Count; i++)
            {
                if (simdiki[i] != _kategoriIlkDurum[i])
                {
                    return true;
                }
            }
            return false;
        }

        private static List<object> KategoriGovdesi(List<string> idler)
        {
            // Each id becomes an object with a single categoryId field; an empty input gives an
            // empty array.
            List<object> liste = new List<object>();
            foreach (string id in idler)
            {
                liste.Add(new Dictionary<string, object> { { "categoryId", id } });
            }
            return liste;
        }

        // --- teknik gövde ve gönderim --------------------------------------

        private void GovdeGoster()
        {
            string hata;
            // Shows exactly the body a save would send, built by the same GovdeKur, without
            // sending anything.
            Dictionary<string, object> govde = GovdeKur(out hata);
            if (govde == null)
            {
                MessageBox.Show(hata, "Eksik veya hatalı bilgi", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            // An empty edit body is shown as a note instead of "{}".
            string metin = govde.Count == 0
                ? "(değişiklik yok — gönderilecek bir şey yok)"
                : JsonConvert.SerializeObject(govde, Formatting.Indented);
            MessageBox.Show(metin, _yeniMi ? "Teknik gövde (JSON)" : "Teknik gövde (JSON)",
                MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        private async System.Threading.Tasks.Task KaydetAsync()
        {
            // Steps run in order: session, permission, body, empty-change check, confirmation,
            // then the request. If any earlier step fails, the form stays open and nothing is
            // sent.
            Oturum oturum = Oturum.Etkin;
            if (oturum == null || !oturum.Acik)
            {
                Durum("Bağlantı yok.", "hata");
                return;
            }

            // Creating asks permission for one new product; editing asks for write permission.
            Lisans.IzinSonucu izin = _yeniMi ? Lisans.LisansKapisi.YeniUrunIzni(1) : Lisans.LisansKapisi.YazmaIzni();
            if (!izin.Izinli)
            {
                Durum(izin.Sebep, "uyari");
                MessageBox.Show(izin.Sebep, "Yazma işlemi kapalı", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            string hata;
            Dictionary<string, object> govde = GovdeKur(out hata);
            if (govde == null)
            {
                Durum(hata, "hata");
                MessageBox.Show(hata, "Eksik veya hatalı alan", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            // In create mode the body always holds the required fields, so this only stops edits
            // that have no differences.
            if (!_yeniMi && govde.Count == 0)
            {
                Durum("Değişiklik yok.", "uyari");
                return;
            }

            string ozet = _yeniMi ? OlusturmaOzeti(govde) : GuncellemeOzeti(govde);
            if (MessageBox.Show(ozet, _yeniMi ? "Ürün oluştur" : "Ürünü güncelle",
                MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
            {
                return;
            }

            // Disabled during the request to prevent a double submission; finally re-enables it on
            // every path.
            _btnKaydet.Enabled = false;
            Durum("Gönderiliyor...", "");
            try
            {
                Sonuc<Urun> yanit = _yeniMi
                    ? await oturum.Api.UrunOlusturAsync(govde, System.Threading.CancellationToken.None)
                    : await oturum.Api.UrunGuncelleAsync(_mevcut.Id, govde, System.Threading.CancellationToken.None);

                if (!yanit.Basarili)
                {
                    Durum("Başarısız: " + yanit.HataMetni, "hata");
                    MessageBox.Show(yanit.HataMetni ?? "Bilinmeyen hata",
                        _yeniMi ? "Ürün oluşturulamadı" : "Ürün güncellenemedi", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }

                if (oturum.Kullanim != null)
                {
                    // Usage always gets 1 as its first argument, and gets 1 as its second argument
                    // only when a product was created.
                    oturum.Kullanim.Ekle(1, _yeniMi ? 1 : 0, 0, 0);
                }
                oturum.GerekirseYenile(TimeSpan.FromMinutes(2));

                // Sonuc is set before cleanup, and the cleanup swallows its own errors, so a
                // successful save always reaches Close with the returned product available to the
                // caller.
                Sonuc = yanit.Veri;
                await KopyalananlariSilAsync(yanit.Veri);
                // The dialog closes with OK only here; every failure path returns earlier and
                // leaves it open for another try.
                DialogResult = DialogResult.OK;
                Close();
            }
            catch (Exception ex)
            {
                Durum("Hata: " + ex.Message, "hata");
            }
            finally
            {
                _btnKaydet.Enabled = true;
            }
        }

        private string OlusturmaOzeti(Dictionary<string, object> govde)
        {
            // Reads the controls directly rather than the body, so the price appears as typed, for
            // example "12,5", and type and shipping are shown through Etiketler.Coz.
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            sb.AppendLine("Yeni ürün oluşturulacak:");
            sb.AppendLine();
            sb.AppendLine("  Başlık   : " + _txtBaslik.Text.Trim());
            sb.AppendLine("  Tip      : " + Etiketler.Coz(FiltreSecenek.SeciliDeger(_cmbTip)));
            sb.AppendLine("  Fiyat    : " + _txtFiyat.Text.Trim() + " " + FiltreSecenek.SeciliDeger(_cmbParaBirimi));
            sb.AppendLine("  Stok     : " + _txtStok.Text.Trim());
            sb.AppendLine("  Kargo    : " + Etiketler.Coz(FiltreSecenek.SeciliDeger(_cmbKargo)));
            sb.AppendLine("  Listeleme: " + (_chkGizli.Checked ? "Gizli" : "Açık"));
            sb.AppendLine("  Görsel   : " + _gorseller.Count + " adet");
            List<string> kategoriler = SeciliKategoriler();
            if (kategoriler.Count > 0)
            {
                sb.AppendLine("  Kategori : " + kategoriler.Count + " adet");
            }
            sb.AppendLine();
            sb.Append("Devam edilsin mi?");
            return sb.ToString();
        }

        private string GuncellemeOzeti(Dictionary<string, object> govde)
        {
            // Gives each body key a readable label; a key without an entry here prints as the raw
            // key.
            Dictionary<string, string> etiketler = new Dictionary<string, string>(StringComparer.Ordinal)
            {
                { "title", "Başlık" },
                { "description", "Açıklama" },
                { "type", "Ürün tipi" },
                { "priceData", "Fiyat" },
                { "stockQuantity", "Stok" },
                { "shippingPayer", "Kargo ödeyen" },
                { "customListing", "Listeleme" },
                { "customNote", "Özel not" },
                { "dispatchDuration", "Sevk süresi" },
                { "media", "Görseller" },
                { "categories", "Kategoriler" }
            };

            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            sb.AppendLine("Şu alanlar güncellenecek:");
            sb.AppendLine();
            // One line per key actually present in the body, so the summary matches exactly what
            // will be sent.
            foreach (KeyValuePair<string, object> kayit in govde)
            {
                string etiket;
                if (!etiketler.TryGetValue(kayit.Key, out etiket))
                {
                    etiket = kayit.Key;
                }
                sb.AppendLine("  • " + etiket + Deger(kayit.Key, kayit.Value));
            }
            sb.AppendLine();
            sb.AppendLine("Diğer alanlara dokunulmayacak.");
            sb.AppendLine();
            sb.Append("Devam edilsin mi?");
            return sb.ToString();
        }

        private string Deger(string anahtar, object deger)
        {
            // Formats one body value for the summary. Price, images and categories are read from
            // the controls or form state rather than from deger.
            switch (anahtar)
            {
                case "priceData":
                    return ": " + _txtFiyat.Text.Trim() + " " + FiltreSecenek.SeciliDeger(_cmbParaBirimi);
                case "stockQuantity":
                    return ": " + Convert.ToString(deger);
                case "title":
                case "customNote":
                    string metin = Convert.ToString(deger) ?? "";
                    // Long text is cut to 50 characters followed by an ellipsis; for example, a
                    // 60-character title shows its first 50.
                    return ": " + (metin.Length > 50 ? metin.Substring(0, 50) + "…" : metin);
                case "description":
                    // The description shows only its character count, never its content.
                    return " (" + (Convert.ToString(deger) ?? "").Length + " karakter)";
                case "type":
                case "shippingPayer":
                    return ": " + Etiketler.Coz(Convert.ToString(deger));
                case "customListing":
                    return ": " + (Convert.ToBoolean(deger) ? "Gizli" : "Açık");
                case "dispatchDuration":
                    return ": " + Convert.ToString(deger) + " gün";
                case "media":
                    return ": " + _gorseller.Count + " görsel";
                case "categories":
                    return ": " + SeciliKategoriler().Count + " kategori";
                default:
                    return "";
            }
        }

        private void BilgiGoster()
        {
            // Empty text means there is no loaded product. In create mode the button is hidden
            // anyway, so this message covers only that case.
            if (String.IsNullOrWhiteSpace(_saltOkunurMetin))
            {
                MessageBox.Show("Bu bilgiler ürün oluşturulduktan sonra dolar.",
                    "Ürün bilgileri", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            MessageBox.Show(_saltOkunurMetin, "Ürün bilgileri", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        // --- temizlik -------------------------------------------------------

        /// <summary>
        /// Panelden yüklenen ama dönen üründe yer almayan görsel dosyalarını siler.
        /// Silinemezse sessiz geçilir.
        /// </summary>
        private async System.Threading.Tasks.Task KopyalananlariSilAsync(Urun donen)
        {
            // Nothing was uploaded in this dialog, so there is nothing to clean up.
            if (_yuklenenAdresler.Count == 0)
            {
                return;
            }
            try
            {
                // Addresses the saved product actually uses, compared case-insensitively. A null
                // product or null media leaves the set empty, so every upload counts as unused.
                HashSet<string> kabul = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                if (donen != null && donen.Medyalar != null)
                {
                    foreach (Medya medya in donen.Medyalar)
                    {
                        if (!String.IsNullOrWhiteSpace(medya.Url))
                        {
                            kabul.Add(medya.Url);
                        }
                    }
                }

                // For example, uploads [u1,u2], where u2 was removed before saving and the product
                // returns [u1], lead to only u2 being deleted.
                List<string> silinecek = new List<string>();
                foreach (string adres in _yuklenenAdresler)
                {
                    if (!kabul.Contains(adres))
                    {
                        silinecek.Add(adres);
                    }
                }
                if (silinecek.Count == 0)
                {
                    return;
                }

                // Runs only from the successful save path; any error during deletion is ignored
                // and does not affect the saved product.
                Yukleme.BakimServisi bakim = new Yukleme.BakimServisi(null);
                await bakim.DosyalariSilAsync(silinecek, System.Threading.CancellationToken.None);
            }
            catch (Exception)
            {
            }
        }

        private void Durum(string mesaj, string tur = "")
        {
            // Sets the status line text; tur ("hata", "uyari", "basarili" or empty) is passed to
            // Tema.DurumRengi to choose the colour.
            _lblDurum.Text = mesaj;
            _lblDurum.ForeColor = Tema.DurumRengi(tur);
        }
    }
}
