/*
 * Two modal dialogs that gather seller input. KargoFormu rebuilds a fulfillment dictionary, Govde,
 * whenever a field changes. It closes with OK only after the user confirms, and it sends nothing
 * itself. VaryantFormu loads a product's variants into an editable grid and rebuilds a variants
 * dictionary from the grid whenever it is needed. After a session check, a license check and a
 * confirmation, it sends that dictionary through the active session's API and keeps the returned
 * product in Sonuc.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Text;
using System.Windows.Forms;
using Newtonsoft.Json;
using ShopierPanel.Api;
using ShopierPanel.Api.Modeller;
using ShopierPanel.Lisans;

namespace ShopierPanel.UI
{
    /// <summary>
    /// Sipariş kargoya verme bilgisi. Gövde tek bir <c>fulfillments</c> objesi olarak kurulur:
    /// fiziksel teslimatta kargo firması/takip numarası, dijital teslimatta zorunlu not.
    /// </summary>
    public class KargoFormu : Form
    {
        /// <summary>
        /// Used only in the window title and the confirmation text; the fulfillment dictionary
        /// never carries it.
        /// </summary>
        private readonly string _siparisId;
        private ComboBox _cmbTip;
        private ComboBox _cmbFirma;
        private TextBox _txtTakip;
        private TextBox _txtNot;
        private Label _lblNot;
        private Label _lblNotUyari;
        private TextBox _txtGovde;
        /// <summary>
        /// Only chooses the initially selected delivery type; after that, DijitalMi reads the combo
        /// box, which is the source of truth.
        /// </summary>
        private readonly bool _dijitalMi;
        /// <summary>
        /// Set at the end of KurYerlesim. AlanlariAyarla and GovdeyiTazele return early until then,
        /// because they read controls such as _txtGovde that do not yet exist while the layout is
        /// being built.
        /// </summary>
        private bool _kuruldu;

        /// <summary>
        /// Holds the latest GovdeKur result and is replaced on every field change. An empty
        /// dictionary means required input is missing, and Gonder refuses to close with OK in that
        /// case.
        /// </summary>
        public Dictionary<string, object> Govde { get; private set; }

        public KargoFormu(string siparisId, string mevcutFirma, string mevcutTakip,
                          bool dijitalMi = false)
        {
            _siparisId = siparisId;
            _dijitalMi = dijitalMi;
            Text = "Kargo bilgisi — sipariş " + siparisId;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterParent;
            MaximizeBox = false; MinimizeBox = false;
            ClientSize = new Size(520, 470);
            BackColor = Tema.Zemin;
            Font = Tema.Normal;

            // Order matters: the controls must exist before Tema.Uygula styles them. GovdeyiTazele
            // runs last so that Govde and the summary reflect the pre-filled carrier and tracking
            // values.
            KurYerlesim(mevcutFirma, mevcutTakip);
            Tema.Uygula(this);
            GovdeyiTazele();
        }

        private void KurYerlesim(string mevcutFirma, string mevcutTakip)
        {
            Panel icerik = new Panel
            {
                Dock = DockStyle.Fill, BackColor = Tema.Kart, Padding = new Padding(16)
            };

            // y is a running top coordinate: each label adds 18 and each input adds its height
            // plus a gap. Inserting a field therefore means shifting everything below it by the
            // same amount.
            int y = 12;
            icerik.Controls.Add(Etiket("Teslimat tipi", y)); y += 18;
            _cmbTip = new ComboBox
            {
                Location = new Point(16, y), Width = 300,
                DropDownStyle = ComboBoxStyle.DropDownList, FlatStyle = FlatStyle.Standard
            };
            _cmbTip.Items.AddRange(new object[]
            {
                new FiltreSecenek("physical", "Fiziksel (kargo)"),
                new FiltreSecenek("digital",  "Dijital (indirme, e-posta)")
            });
            // The change handler is attached after this assignment, so the initial selection
            // triggers no refresh; the constructor's final GovdeyiTazele covers it.
            _cmbTip.SelectedIndex = _dijitalMi ? 1 : 0;
            _cmbTip.SelectedIndexChanged += (s, e) => { AlanlariAyarla(); GovdeyiTazele(); };
            icerik.Controls.Add(_cmbTip); y += 32;

            icerik.Controls.Add(Etiket("Kargo firması", y)); y += 18;
            _cmbFirma = new ComboBox
            {
                Location = new Point(16, y), Width = 300,
                DropDownStyle = ComboBoxStyle.DropDownList, FlatStyle = FlatStyle.Standard
            };
            _cmbFirma.Items.AddRange(Firmalar);
            icerik.Controls.Add(_cmbFirma);
            FiltreSecenek.Sec(_cmbFirma, mevcutFirma);
            // If the existing carrier value matched no entry in Firmalar, the selection is still
            // -1, so the first entry is forced. A physical delivery therefore always starts with
            // some carrier selected.
            if (_cmbFirma.SelectedIndex < 0) _cmbFirma.SelectedIndex = 0;
            _cmbFirma.SelectedIndexChanged += (s, e) => GovdeyiTazele();
            y += 32;

            icerik.Controls.Add(Etiket("Takip numarası", y)); y += 18;
            _txtTakip = new TextBox
            {
                Location = new Point(16, y), Width = 300, Text = mevcutTakip ?? "",
                BorderStyle = BorderStyle.FixedSingle
            };
            _txtTakip.TextChanged += (s, e) => GovdeyiTazele();
            icerik.Controls.Add(_txtTakip); y += 34;

            _lblNot = Etiket("Teslimat notu", y); icerik.Controls.Add(_lblNot); y += 18;
            _txtNot = new TextBox
            {
                Location = new Point(16, y), Size = new Size(470, 46), Multiline = true,
                BorderStyle = BorderStyle.FixedSingle
            };
            _txtNot.TextChanged += (s, e) => GovdeyiTazele();
            icerik.Controls.Add(_txtNot); y += 52;

            _lblNotUyari = new Label
            {
                Text = "", AutoSize = false, Location = new Point(16, y), Size = new Size(470, 16),
                Font = Tema.Kucuk, ForeColor = Tema.Uyari
            };
            icerik.Controls.Add(_lblNotUyari); y += 22;

            icerik.Controls.Add(Etiket("Özet", y)); y += 18;
            _txtGovde = new TextBox
            {
                Location = new Point(16, y), Size = new Size(470, 104), Multiline = true,
                ReadOnly = true, ScrollBars = ScrollBars.Vertical,
                BorderStyle = BorderStyle.FixedSingle,
                BackColor = Color.FromArgb(250, 251, 253), Font = Tema.Tekgenislik
            };
            icerik.Controls.Add(_txtGovde);

            // Alt düğmeler
            Panel alt = new Panel { Dock = DockStyle.Bottom, Height = 52, BackColor = Tema.Kart };
            // Draws a one-pixel separator line along the top edge of the button strip.
            alt.Paint += (s, e) =>
            {
                using (Pen p = new Pen(Tema.Cizgi))
                    e.Graphics.DrawLine(p, 0, 0, alt.Width, 0);
            };
            Button btnGonder = Tema.BirincilDugme("Gönder", 120, 30);
            btnGonder.Location = new Point(16, 11);
            btnGonder.Click += (s, e) => Gonder();
            Button btnIptal = Tema.IkincilDugme("Vazgeç", 100, 30);
            btnIptal.Location = new Point(146, 11);
            // Together with CancelButton, this lets both the button and Esc close the dialog with
            // Cancel, whatever Govde currently holds.
            btnIptal.DialogResult = DialogResult.Cancel;
            alt.Controls.AddRange(new Control[] { btnGonder, btnIptal });

            // The Fill panel is added before the Bottom panel, so the bottom strip claims its 52
            // pixels first and icerik fills the remaining space.
            Controls.Add(icerik);
            Controls.Add(alt);
            CancelButton = btnIptal;
            _kuruldu = true;
            // Runs once now that _kuruldu is true, so the enabled states and note labels match the
            // initially selected type.
            AlanlariAyarla();
        }

        /// <summary>Dijital teslimatta firma/takip bilgisi gerekmez; o zaman onları soldur
        /// ki yanlış bilgi gitmesin, notu zorunlu kıl.</summary>
        private void AlanlariAyarla()
        {
            // Disabling the carrier and tracking controls does not clear them. GovdeKur ignores
            // them in digital mode, and switching back to physical brings the earlier values back
            // into the dictionary.
            if (!_kuruldu) return;
            bool dijital = DijitalMi();
            _cmbFirma.Enabled = !dijital;
            _txtTakip.Enabled = !dijital;
            _lblNot.Text = dijital ? "Teslimat notu (zorunlu)" : "Teslimat notu (isteğe bağlı)";
            _lblNotUyari.Text = dijital
                ? "Dijital teslimatta not zorunlu: teslimatın nasıl yapıldığını yaz."
                : "";
        }

        private bool DijitalMi()
        {
            // Compares the stored value of the selected FiltreSecenek, the first constructor
            // argument, rather than its display text.
            return FiltreSecenek.SeciliDeger(_cmbTip) == "digital";
        }

        private static Label Etiket(string metin, int y)
        {
            return new Label { Text = metin, AutoSize = true, Location = new Point(16, y),
                               Font = Tema.Kucuk, ForeColor = Tema.YaziSolgun };
        }

        private void GovdeyiTazele()
        {
            if (!_kuruldu) return;
            Govde = GovdeKur();
            // An empty Govde shows a placeholder in the summary box instead of the summary.
            _txtGovde.Text = Govde.Count == 0
                ? "(zorunlu alanları doldur)"
                : Ozet();
        }

        /// <summary>
        /// Builds a dictionary of the form {"fulfillments": {...}} with productType always set, and
        /// returns an empty dictionary rather than null when required input is missing. Example: a
        /// digital delivery with a note yields productType "digital" plus note. A physical delivery
        /// with a carrier and no tracking number yields productType and shippingCompany only.
        /// </summary>
        private Dictionary<string, object> GovdeKur()
        {
            bool dijital = DijitalMi();
            string firma = FiltreSecenek.SeciliDeger(_cmbFirma);
            string takip = _txtTakip.Text.Trim();
            string not = _txtNot.Text.Trim();

            Dictionary<string, object> govde = new Dictionary<string, object>();
            Dictionary<string, object> f = new Dictionary<string, object>();
            f["productType"] = dijital ? "digital" : "physical";
            if (dijital)
            {
                // The note is trimmed first, so a whitespace-only note counts as missing and
                // blocks a digital delivery.
                if (not.Length == 0) return govde;
                f["note"] = not;
            }
            else
            {
                // A physical delivery needs a carrier or a tracking number; the note is optional
                // and is added only when it is non-blank.
                if (takip.Length == 0 && string.IsNullOrEmpty(firma)) return govde;
                if (!string.IsNullOrEmpty(firma)) f["shippingCompany"] = firma;
                if (takip.Length > 0) f["trackingNumber"] = takip;
                if (not.Length > 0) f["note"] = not;
            }
            govde["fulfillments"] = f;
            return govde;
        }

        /// <summary>
        /// Display only: reads the controls directly rather than Govde, and shows the carrier
        /// through Etiketler.Coz.
        /// </summary>
        private string Ozet()
        {
            bool dijital = DijitalMi();
            StringBuilder sb = new StringBuilder();
            sb.AppendLine("Teslimat  : " + (dijital ? "Dijital" : "Fiziksel"));
            if (!dijital)
            {
                sb.AppendLine("Kargo     : " + Etiketler.Coz(FiltreSecenek.SeciliDeger(_cmbFirma)));
                string takip = _txtTakip.Text.Trim();
                sb.AppendLine("Takip no  : " + (takip.Length > 0 ? takip : "(girilmedi)"));
            }
            string not = _txtNot.Text.Trim();
            if (not.Length > 0) sb.AppendLine("Not       : " + not);
            sb.AppendLine();
            sb.Append("Bu bilgi kaydedilince sipariş kargolandı olarak işaretlenir.");
            return sb.ToString();
        }

        private void Gonder()
        {
            bool dijital = DijitalMi();
            // Checks Govde instead of validating again; because every edit refreshes Govde, it
            // already matches the current fields.
            if (Govde == null || Govde.Count == 0)
            {
                MessageBox.Show(dijital
                    ? "Dijital teslimatta not zorunlu. Teslimatın nasıl yapıldığını yaz."
                    : "Kargo firması veya takip numarası gir.",
                    "Eksik bilgi", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            StringBuilder sb = new StringBuilder();
            sb.AppendLine("Sipariş " + _siparisId + " kargolandı olarak işaretlenecek:");
            sb.AppendLine();
            sb.AppendLine("  Teslimat  : " + (dijital ? "Dijital" : "Fiziksel"));
            if (!dijital)
            {
                sb.AppendLine("  Kargo     : " + Etiketler.Coz(FiltreSecenek.SeciliDeger(_cmbFirma)));
                string takip = _txtTakip.Text.Trim();
                sb.AppendLine("  Takip no  : " + (takip.Length > 0 ? takip : "(girilmedi)"));
            }
            string not = _txtNot.Text.Trim();
            // Long notes are cut to 60 characters plus an ellipsis only in this prompt; Govde
            // keeps the full text.
            if (not.Length > 0) sb.AppendLine("  Not       : " + (not.Length > 60 ? not.Substring(0, 60) + "…" : not));
            sb.AppendLine();
            sb.Append("Devam edilsin mi?");
            if (MessageBox.Show(sb.ToString(), "Kargo bilgisi gönder",
                MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
            // OK is set only after a Yes answer; answering No leaves the dialog open for further
            // edits.
            DialogResult = DialogResult.OK;
            Close();
        }

        /// <summary>
        /// The array order is the order shown in the combo box, and index 0 is the fallback
        /// selection in KurYerlesim. The first string of each entry is the value that ends up in
        /// shippingCompany.
        /// </summary>
        private static readonly FiltreSecenek[] Firmalar =
        {
            new FiltreSecenek("yurtici", "Yurtiçi Kargo"),
            new FiltreSecenek("mng", "MNG Kargo"),
            new FiltreSecenek("aras", "Aras Kargo"),
            new FiltreSecenek("surat", "Sürat Kargo"),
            new FiltreSecenek("ptt", "PTT Kargo"),
            new FiltreSecenek("ups", "UPS"),
            new FiltreSecenek("fedex", "FedEx"),
            new FiltreSecenek("dhl", "DHL"),
            new FiltreSecenek("tnt", "TNT"),
            new FiltreSecenek("pts", "PTS"),
            new FiltreSecenek("aramex", "Aramex"),
            new FiltreSecenek("interGlobal", "InterGlobal"),
            new FiltreSecenek("other", "Diğer")
        };
    }

    /// <summary>
    /// Varyant fiyat/stok düzenleyici. Gövde { "variants": [ { "selectionId":[…], ... } ] }
    /// biçiminde ürün güncellemesiyle gönderilir. Form yalnız var olan varyantları açar;
    /// kombinasyonu ve görseli değiştirmez.
    /// </summary>
    public class VaryantFormu : Form
    {
        /// <summary>
        /// Supplies Id when sending, and Fiyat as the second step of the currency fallback.
        /// </summary>
        private readonly Urun _urun;
        /// <summary>
        /// The form never changes this list; it is the baseline that GovdeKur compares edited cells
        /// against to build the change list.
        /// </summary>
        private readonly List<Varyant> _varyantlar;
        private DataGridView _izgara;
        private Label _lblUyari;
        private Button _btnGonder;
        private Button _btnGovde;
        private Label _lblDurum;
        /// <summary>
        /// Re-entrancy flag for the primary-checkbox handler; it is true only while that handler
        /// clears the other rows.
        /// </summary>
        private bool _tekilKontrol;

        /// <summary>Sunucunun döndürdüğü güncel ürün; Kapat sonrası eski listeyi göstermemek için.</summary>
        public Urun Sonuc { get; private set; }

        public VaryantFormu(Urun urun)
        {
            // Fails fast on null; a null Varyantlar list is replaced by an empty list, and a null
            // Baslik falls back to Id in the title.
            if (urun == null) throw new ArgumentNullException("urun");
            _urun = urun;
            _varyantlar = urun.Varyantlar ?? new List<Varyant>();
            Text = "Varyantlar — " + (urun.Baslik ?? urun.Id);
            StartPosition = FormStartPosition.CenterParent;
            ClientSize = new Size(760, 520);
            MinimumSize = new Size(700, 420);
            MaximizeBox = false;
            BackColor = Tema.Zemin;
            Font = Tema.Normal;

            // Doldur must run after KurYerlesim, because it may disable buttons created there.
            KurYerlesim(); Tema.Uygula(this); Doldur();
        }

        private void KurYerlesim()
        {
            Panel ust = new Panel { Dock = DockStyle.Top, Height = 64, BackColor = Tema.Kart };
            ust.Paint += (s, e) =>
            {
                using (Pen p = new Pen(Tema.Cizgi))
                    e.Graphics.DrawLine(p, 0, ust.Height - 1, ust.Width, ust.Height - 1);
            };
            ust.Controls.Add(new Label
            {
                Text = "Fiyat ve stok sütunlarını düzenleyebilirsin. Kombinasyon ve görsel bu formda değiştirilemez.",
                AutoSize = false, Location = new Point(16, 12), Size = new Size(720, 18),
                ForeColor = Tema.YaziSolgun, Font = Tema.Normal
            });
            _lblUyari = new Label
            {
                Text = "Gönderim listeyi bütün olarak yazıyor: tüm varyantlar birlikte gider. " +
                       "Para birimi varyant fiyatında zorunlu, ürününkinden alınır.",
                AutoSize = false, Location = new Point(16, 34), Size = new Size(720, 18),
                ForeColor = Tema.Uyari, Font = Tema.Kucuk
            };
            ust.Controls.Add(_lblUyari);

            // EditOnEnter opens a cell's editor as soon as the cell is entered, so typing edits
            // price or stock directly.
            _izgara = new DataGridView
            {
                Dock = DockStyle.Fill, AllowUserToAddRows = false, AllowUserToDeleteRows = false,
                RowHeadersVisible = false, SelectionMode = DataGridViewSelectionMode.CellSelect,
                AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill,
                EditMode = DataGridViewEditMode.EditOnEnter
            };
            _izgara.Columns.Add(new DataGridViewTextBoxColumn
            {
                Name = "kombinasyon", HeaderText = "Kombinasyon", FillWeight = 40, ReadOnly = true
            });
            _izgara.Columns.Add(new DataGridViewTextBoxColumn
            {
                Name = "fiyat", HeaderText = "Fiyat", FillWeight = 18,
            });
            _izgara.Columns.Add(new DataGridViewTextBoxColumn
            {
                Name = "stok", HeaderText = "Stok", FillWeight = 14,
            });
            _izgara.Columns.Add(new DataGridViewCheckBoxColumn
            {
                Name = "birincil", HeaderText = "Ana", FillWeight = 10
            });
            _izgara.Columns.Add(new DataGridViewTextBoxColumn
            {
                Name = "durum", HeaderText = "Stok durumu", FillWeight = 18, ReadOnly = true
            });
            Tema.Izgara(_izgara);
            _izgara.CurrentCellDirtyStateChanged += (s, e) =>
            {
                // Onay kutusu tıklanır tıklanmaz işlenir; commit olmadan CellValueChanged gecikir.
                if (_izgara.IsCurrentCellDirty && _izgara.CurrentCell is DataGridViewCheckBoxCell)
                    _izgara.CommitEdit(DataGridViewDataErrorContexts.Commit);
            };
            _izgara.CellValueChanged += (s, e) =>
            {
                // "Ana varyant" tek olmalı — birine işaretlenince diğerleri kalkar.
                if (e.RowIndex < 0) return;
                if (_izgara.Columns[e.ColumnIndex].Name != "birincil") return;
                // Setting the other rows to false raises CellValueChanged again for each of them;
                // this flag makes those nested calls return at once.
                if (_tekilKontrol) return;
                // Only checking a box triggers the clearing. Unchecking the only primary row
                // leaves no primary row at all, which GovdeKur accepts.
                if (!Convert.ToBoolean(_izgara.Rows[e.RowIndex].Cells["birincil"].Value ?? false)) return;
                _tekilKontrol = true;
                try
                {
                    for (int i = 0; i < _izgara.Rows.Count; i++)
                        if (i != e.RowIndex) _izgara.Rows[i].Cells["birincil"].Value = false;
                }
                finally { _tekilKontrol = false; }
            };

            Panel orta = new Panel { Dock = DockStyle.Fill, Padding = new Padding(12) };
            orta.Controls.Add(_izgara);

            Panel alt = new Panel { Dock = DockStyle.Bottom, Height = 56, BackColor = Tema.Kart };
            alt.Paint += (s, e) =>
            {
                using (Pen p = new Pen(Tema.Cizgi))
                    e.Graphics.DrawLine(p, 0, 0, alt.Width, 0);
            };
            _btnGonder = Tema.BirincilDugme("Gönder", 120, 32);
            _btnGonder.Location = new Point(16, 12);
            _btnGonder.Click += async (s, e) => await GonderAsync();
            _btnGovde = Tema.IkincilDugme("Teknik gövde (JSON)", 170, 32);
            _btnGovde.Location = new Point(146, 12);
            _btnGovde.Click += (s, e) => GovdeGoster();
            Button btnKapat = Tema.IkincilDugme("Kapat", 100, 32);
            btnKapat.Location = new Point(326, 12);
            btnKapat.DialogResult = DialogResult.Cancel;
            _lblDurum = new Label
            {
                Text = "", AutoSize = false, Location = new Point(440, 18), Size = new Size(300, 20),
                Font = Tema.Kucuk, ForeColor = Tema.YaziSolgun
            };
            alt.Controls.AddRange(new Control[] { _btnGonder, _btnGovde, btnKapat, _lblDurum });

            // The Fill panel is added first so that ust and alt take their fixed heights before
            // orta fills the rest.
            Controls.Add(orta);
            Controls.Add(ust);
            Controls.Add(alt);
            CancelButton = btnKapat;
        }

        private void Doldur()
        {
            _izgara.Rows.Clear();
            foreach (Varyant v in _varyantlar)
            {
                // Values follow the column order. A missing price or stock shows as an empty cell,
                // which GovdeKur later leaves out of the request.
                int satir = _izgara.Rows.Add(
                    v.KombinasyonAdi,
                    v.Fiyat != null ? v.Fiyat.Fiyat : "",
                    v.StokAdedi.HasValue ? v.StokAdedi.Value.ToString(CultureInfo.InvariantCulture) : "",
                    v.Birincil.HasValue && v.Birincil.Value,
                    Etiketler.Coz(v.StokDurumu));
                // The row's Tag keeps the original Varyant; GovdeKur skips rows without one and
                // compares edits against it.
                _izgara.Rows[satir].Tag = v;
            }
            // With no variants, both Send and the JSON preview are disabled, so GovdeKur never has
            // to handle an empty list.
            if (_varyantlar.Count == 0)
            {
                Durum("Bu ürünün varyantı yok.", "uyari");
                _btnGonder.Enabled = false; _btnGovde.Enabled = false;
            }
            else Durum(_varyantlar.Count + " varyant.", "");
        }

        /// <summary>Izgaradan varyant gövdesi kurar; null dönerse hata mesajı verir.</summary>
        private Dictionary<string, object> GovdeKur(out string hataMesaji,
                                                    out List<string> degisiklikler)
        {
            // Walks every row and makes one entry per variant with a copied selectionId. priceData
            // and stockQuantity are added only for non-empty cells, and primary only when checked.
            // The first invalid row stops the build with null and a 1-based row number in
            // hataMesaji; degisiklikler only feeds the confirmation text.
            hataMesaji = null;
            degisiklikler = new List<string>();
            List<object> liste = new List<object>();
            int birincilSayisi = 0;
            for (int i = 0; i < _izgara.Rows.Count; i++)
            {
                DataGridViewRow satir = _izgara.Rows[i];
                Varyant kaynak = satir.Tag as Varyant;
                if (kaynak == null) continue;
                // A variant without selection ids fails the whole build instead of being skipped,
                // so the variant list is never sent with a variant missing.
                if (kaynak.SecimIdleri == null || kaynak.SecimIdleri.Count == 0)
                {
                    hataMesaji = (i + 1) + ". satırın seçim kimliği yok; bu varyant güvenle gönderilemez.";
                    return null;
                }
                string fiyatText = Convert.ToString(satir.Cells["fiyat"].Value ?? "").Trim();
                string stokText = Convert.ToString(satir.Cells["stok"].Value ?? "").Trim();
                bool birincil = Convert.ToBoolean(satir.Cells["birincil"].Value ?? false);

                Dictionary<string, object> varyantGovdesi = new Dictionary<string, object>
                {
                    { "selectionId", new List<string>(kaynak.SecimIdleri) }
                };
                if (fiyatText.Length > 0)
                {
                    decimal fiyatSayi;
                    if (!SayiCoz(fiyatText, out fiyatSayi) || fiyatSayi < 0m)
                    {
                        hataMesaji = (i + 1) + ". satırdaki fiyat geçerli değil: \"" + fiyatText + "\"";
                        return null;
                    }
                    // Formatting uses two decimals. Example: "1.234,5" parses to 1234.5 and is
                    // sent as "1234.50". If the stored price string was "1234.5", the string
                    // comparison below still records this as a change.
                    string fiyatGonder = fiyatSayi.ToString("0.00", CultureInfo.InvariantCulture);
                    varyantGovdesi["priceData"] = new Dictionary<string, object>
                    {
                        { "currency", ParaBirimi(kaynak) }, { "price", fiyatGonder }
                    };
                    string eski = kaynak.Fiyat != null ? kaynak.Fiyat.Fiyat : null;
                    if (fiyatGonder != eski)
                        degisiklikler.Add(kaynak.KombinasyonAdi + " — fiyat: " + (eski ?? "-") + " → " + fiyatGonder);
                }
                if (stokText.Length > 0)
                {
                    int stokSayi;
                    // Only invariant integers are accepted: "12.0" fails to parse, and "-3" parses
                    // but is rejected by the sign check.
                    if (!int.TryParse(stokText, NumberStyles.Integer, CultureInfo.InvariantCulture, out stokSayi)
                        || stokSayi < 0)
                    {
                        hataMesaji = (i + 1) + ". satırdaki stok geçerli değil: \"" + stokText + "\"";
                        return null;
                    }
                    varyantGovdesi["stockQuantity"] = stokSayi;
                    if (!kaynak.StokAdedi.HasValue || kaynak.StokAdedi.Value != stokSayi)
                        degisiklikler.Add(kaynak.KombinasyonAdi + " — stok: " +
                            (kaynak.StokAdedi.HasValue ? kaynak.StokAdedi.Value.ToString(CultureInfo.InvariantCulture) : "-")
                            + " → " + stokSayi);
                }
                // The primary key is written only as true; an unchecked row omits it entirely.
                if (birincil)
                {
                    varyantGovdesi["primary"] = true;
                    birincilSayisi++;
                }
                // Unchecking a row that was primary is still listed as a change, even though
                // nothing about primary is sent for that row.
                bool eskiBirincil = kaynak.Birincil.HasValue && kaynak.Birincil.Value;
                if (birincil != eskiBirincil)
                    degisiklikler.Add(kaynak.KombinasyonAdi + (birincil ? " — ana varyant yapılıyor" : " — ana varyant işareti kalkıyor"));
                liste.Add(varyantGovdesi);
            }
            // The grid handler normally keeps at most one box checked; this count still rejects
            // more than one before anything is built.
            if (birincilSayisi > 1)
            {
                hataMesaji = "Yalnızca bir varyant ana varyant olabilir; " + birincilSayisi + " tane işaretli.";
                return null;
            }
            return new Dictionary<string, object> { { "variants", liste } };
        }

        /// <summary>
        /// Para birimi: varyant fiyatı → ürün fiyatı → "TRY".
        /// </summary>
        private string ParaBirimi(Varyant kaynak)
        {
            // Whitespace-only currency strings are skipped, so each source must hold a real value
            // to win.
            if (kaynak != null && kaynak.Fiyat != null && !string.IsNullOrWhiteSpace(kaynak.Fiyat.ParaBirimi))
                return kaynak.Fiyat.ParaBirimi;
            if (_urun.Fiyat != null && !string.IsNullOrWhiteSpace(_urun.Fiyat.ParaBirimi))
                return _urun.Fiyat.ParaBirimi;
            return "TRY";
        }

        private static bool SayiCoz(string ham, out decimal sonuc)
        {
            sonuc = 0m;
            if (string.IsNullOrWhiteSpace(ham)) return false;
            // Ordinary and non-breaking spaces are removed first, so "1 234,56" is handled like
            // "1234,56".
            string s = ham.Trim().Replace(" ", "").Replace("\u00A0", "");
            // 1.234,56 ve 1234,56 de Türkiye; 1,234.56 yurtdışı — ikisi de desteklenir.
            int nokta = s.LastIndexOf('.');
            int virgul = s.LastIndexOf(',');
            if (nokta >= 0 && virgul >= 0)
            {
                if (virgul > nokta) s = s.Replace(".", "").Replace(',', '.');
                else s = s.Replace(",", "");
            }
            else if (virgul >= 0) s = s.Replace(',', '.');
            // NumberStyles.Any also accepts a leading minus sign, so negatives parse here and are
            // rejected by the caller's check.
            return decimal.TryParse(s, NumberStyles.Any, CultureInfo.InvariantCulture, out sonuc);
        }

        /// <summary>
        /// Runs the same build as sending, without the session, license or no-change checks, and
        /// shows the indented JSON; nothing is sent.
        /// </summary>
        private void GovdeGoster()
        {
            string hata;
            List<string> degisiklikler;
            Dictionary<string, object> govde = GovdeKur(out hata, out degisiklikler);
            if (govde == null)
            {
                MessageBox.Show(hata, "Eksik veya hatalı bilgi", MessageBoxButtons.OK,
                                MessageBoxIcon.Warning);
                return;
            }
            MessageBox.Show(JsonConvert.SerializeObject(govde, Formatting.Indented),
                            "Teknik gövde (JSON)", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        /// <summary>
        /// Checks run in a fixed order: session, license permission, body build, non-empty change
        /// list, then confirmation. A failure at any step returns before the network call, with a
        /// status message and sometimes a message box.
        /// </summary>
        private async System.Threading.Tasks.Task GonderAsync()
        {
            Oturum oturum = Oturum.Etkin;
            if (oturum == null || !oturum.Acik)
            {
                Durum("Bağlantı yok.", "hata"); return;
            }
            // The license gate runs before the grid is read, so a disabled feature never reports
            // grid errors.
            IzinSonucu yazma = LisansKapisi.OzellikIzni("varyant_yazma",
                                                        "Varyant düzenleme");
            if (!yazma.Izinli)
            {
                Durum(yazma.Sebep, "uyari");
                MessageBox.Show(yazma.Sebep, "Yazma işlemi kapalı",
                                MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            string hata;
            List<string> degisiklikler;
            Dictionary<string, object> govde = GovdeKur(out hata, out degisiklikler);
            if (govde == null)
            {
                Durum(hata, "hata");
                MessageBox.Show(hata, "Gönderilemedi", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            // A valid body with no differences from the loaded values is not sent.
            if (degisiklikler.Count == 0)
            {
                Durum("Değişiklik yok.", "uyari"); return;
            }
            StringBuilder sb = new StringBuilder();
            sb.AppendLine("Şu değişiklikler gönderilecek:");
            sb.AppendLine();
            // At most 12 changes are listed. Example: 15 changes show 12 lines plus "... ve 3
            // değişiklik daha".
            int limit = Math.Min(degisiklikler.Count, 12);
            for (int i = 0; i < limit; i++)
                sb.AppendLine("  • " + degisiklikler[i]);
            if (degisiklikler.Count > limit)
                sb.AppendLine("  ... ve " + (degisiklikler.Count - limit) + " değişiklik daha");
            sb.AppendLine();
            sb.AppendLine("Not: varyant listesi bütün olarak yazılıyor, yani " + _varyantlar.Count +
                          " varyantın hepsi birlikte gönderilir. Değiştirmediklerin aynı değerle gider.");
            sb.AppendLine();
            sb.Append("Devam edilsin mi?");
            // Button2 makes No the default answer, so pressing Enter does not send.
            if (MessageBox.Show(sb.ToString(), "Varyantları güncelle", MessageBoxButtons.YesNo,
                MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) != DialogResult.Yes) return;

            // Prevents a second click while the request is pending; the finally block turns the
            // button back on whatever the outcome.
            _btnGonder.Enabled = false;
            Durum("Gönderiliyor...", "");
            try
            {
                // The whole body is sent, containing every variant, including the unchanged ones.
                Sonuc<Urun> sonuc = await oturum.Api.UrunGuncelleAsync(_urun.Id, govde);
                if (!sonuc.Basarili)
                {
                    Durum("Başarısız: " + sonuc.HataMetni, "hata");
                    MessageBox.Show((sonuc.HataMetni ?? "Bilinmeyen hata") +
                        "\r\n\r\nTeknik ayrıntı için \"Teknik gövde (JSON)\" düğmesini kullanabilirsin.",
                        "Varyantlar güncellenemedi", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }
                // Sonuc is set only on success, before the dialog closes with OK; a failed attempt
                // leaves it as it was.
                Sonuc = sonuc.Veri;
                if (oturum.Kullanim != null) oturum.Kullanim.Ekle(1, 0, 0, 0);
                oturum.GerekirseYenile(TimeSpan.FromMinutes(2));
                Durum("Varyantlar güncellendi.", "basarili");
                DialogResult = DialogResult.OK;
                Close();
            }
            catch (Exception ex) { Durum("Hata: " + ex.Message, "hata"); }
            finally { _btnGonder.Enabled = true; }
        }

        /// <summary>
        /// The tur values used in this file are "", "uyari", "hata" and "basarili"; Tema.DurumRengi
        /// maps them to the text color.
        /// </summary>
        private void Durum(string mesaj, string tur = "")
        {
            _lblDurum.Text = mesaj; _lblDurum.ForeColor = Tema.DurumRengi(tur);
        }
    }
}
