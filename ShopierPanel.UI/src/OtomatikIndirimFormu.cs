/*
 * Collects the settings for an automatic discount in a modal dialog and, on confirmation, turns
 * them into a key/value request body exposed through Govde, with the title copied into Baslik.
 * The constructor builds the layout, applies the theme, then runs the three change handlers once
 * so the unit labels and the selection list match the default choices. Changing type, currency,
 * scope or condition re-runs those handlers. The create button validates the fields in order,
 * warns and stops at the first failure, and only on full success sets the properties, returns OK
 * and closes; cancelling leaves Govde null.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Windows.Forms;
using ShopierPanel.Api.Modeller;
using ShopierPanel.Veri;

namespace ShopierPanel.UI
{
    public class OtomatikIndirimFormu : Form
    {
        private TextBox _txtBaslik;
        private ComboBox _cmbTip;
        private TextBox _txtDeger;
        private Label _lblDegerBirim;
        private ComboBox _cmbParaBirimi;
        private ComboBox _cmbKapsam;
        private Label _lblSecimBasligi;
        private CheckedListBox _liste;
        private ComboBox _cmbKosul;
        private Label _lblKosulBirim;
        private TextBox _txtKosulDeger;
        private DateTimePicker _dtBaslangic, _dtBitis;
        /// <summary>
        /// Categories supplied by the caller; never null after the constructor, so KapsamDegisti
        /// can enumerate and count it without checks.
        /// </summary>
        private readonly List<Kategori> _kategoriler;

        /// <summary>
        /// Request body built by Olustur; stays null unless every check passes and the dialog
        /// closes with OK, so callers should read it only after an OK result.
        /// </summary>
        public Dictionary<string, object> Govde { get; private set; }
        /// <summary>
        /// Trimmed title, identical to the "title" entry in Govde.
        /// </summary>
        public string Baslik { get; private set; }

        public OtomatikIndirimFormu(List<Kategori> kategoriler)
        {
            // A null argument becomes an empty list, so choosing "selected categories" shows the
            // no-categories message instead of failing.
            _kategoriler = kategoriler ?? new List<Kategori>();

            Text = "Yeni otomatik indirim";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterParent;
            MaximizeBox = false; MinimizeBox = false;
            ClientSize = new System.Drawing.Size(520, 580);
            BackColor = Tema.Zemin;
            Font = Tema.Normal;

            KurYerlesim();
            Tema.Uygula(this);

            // These calls must follow KurYerlesim because they read the combo boxes and write
            // labels created there. SelectedIndex is set before each handler is attached, so no
            // event fires during layout and the labels would stay empty without these calls.
            TipDegisti();
            KapsamDegisti();
            KosulDegisti();
        }

        private void KurYerlesim()
        {
            var kart = new Panel { Dock = DockStyle.Fill, BackColor = Tema.Kart, Padding = new Padding(16), AutoScroll = true };
            // Running vertical offset; each row adds its own height so the next row is placed
            // below it.
            int y = 12;

            kart.Controls.Add(new Label
            {
                Text = "Otomatik indirimde kod yoktur; alıcı hiçbir şey girmez, indirim koşul sağlanınca kendiliğinden uygulanır.",
                AutoSize = false, Location = new System.Drawing.Point(16, y), Size = new System.Drawing.Size(470, 32),
                Font = Tema.Kucuk, ForeColor = Tema.YaziSolgun
            }); y += 40;

            kart.Controls.Add(Etiket("Başlık (alıcıya görünür)", y)); y += 18;
            _txtBaslik = new TextBox { Location = new System.Drawing.Point(16, y), Width = 300, BorderStyle = BorderStyle.FixedSingle };
            kart.Controls.Add(_txtBaslik); y += 32;

            kart.Controls.Add(Etiket("İndirim tipi ve değeri", y)); y += 18;
            _cmbTip = new ComboBox { Location = new System.Drawing.Point(16, y), Width = 150, DropDownStyle = ComboBoxStyle.DropDownList, FlatStyle = FlatStyle.Standard };
            _cmbTip.Items.AddRange(new object[] { new FiltreSecenek("percent", "Yüzde indirimi"), new FiltreSecenek("amount", "Tutar indirimi") });
            _cmbTip.SelectedIndex = 0;
            _cmbTip.SelectedIndexChanged += (s, e) => TipDegisti();
            kart.Controls.Add(_cmbTip);

            _txtDeger = new TextBox { Location = new System.Drawing.Point(174, y), Width = 90, BorderStyle = BorderStyle.FixedSingle };
            kart.Controls.Add(_txtDeger);

            _lblDegerBirim = new Label
            {
                Text = "", AutoSize = false, Location = new System.Drawing.Point(270, y + 3),
                Size = new System.Drawing.Size(120, 18), Font = Tema.Kucuk, ForeColor = Tema.YaziSolgun
            };
            kart.Controls.Add(_lblDegerBirim);

            _cmbParaBirimi = new ComboBox { Location = new System.Drawing.Point(396, y), Width = 88, DropDownStyle = ComboBoxStyle.DropDownList, FlatStyle = FlatStyle.Standard };
            _cmbParaBirimi.Items.AddRange(new object[] { "TRY", "USD", "EUR" });
            _cmbParaBirimi.SelectedIndex = 0;
            // The currency code is part of the condition unit label (EUR with an amount condition
            // gives "EUR tutar"), so a currency change must refresh it.
            _cmbParaBirimi.SelectedIndexChanged += (s, e) => { TipDegisti(); KosulDegisti(); };
            kart.Controls.Add(_cmbParaBirimi);
            y += 34;

            kart.Controls.Add(Etiket("Kapsam — indirim nerede geçerli", y)); y += 18;
            _cmbKapsam = new ComboBox { Location = new System.Drawing.Point(16, y), Width = 240, DropDownStyle = ComboBoxStyle.DropDownList, FlatStyle = FlatStyle.Standard };
            _cmbKapsam.Items.AddRange(new object[]
            {
                new FiltreSecenek("all", "Tüm ürünler"),
                new FiltreSecenek("selectedCategories", "Seçili kategoriler"),
                new FiltreSecenek("selectedProducts", "Seçili ürünler"),
            });
            _cmbKapsam.SelectedIndex = 0;
            _cmbKapsam.SelectedIndexChanged += (s, e) => KapsamDegisti();
            kart.Controls.Add(_cmbKapsam);
            y += 30;

            _lblSecimBasligi = new Label { Text = "", AutoSize = false, Location = new System.Drawing.Point(16, y), Size = new System.Drawing.Size(470, 16), Font = Tema.Kucuk, ForeColor = Tema.YaziSolgun };
            kart.Controls.Add(_lblSecimBasligi); y += 20;
            // Starts hidden and is shown by KapsamDegisti for non-"all" scopes; its space is
            // reserved by the y += 140 below even while hidden, so the rows under it never move.
            _liste = new CheckedListBox { Location = new System.Drawing.Point(16, y), Size = new System.Drawing.Size(470, 130), BorderStyle = BorderStyle.FixedSingle, CheckOnClick = true, Visible = false };
            kart.Controls.Add(_liste);
            y += 140;

            kart.Controls.Add(Etiket("Koşul — indirim ne zaman uygulanır", y)); y += 18;
            _cmbKosul = new ComboBox { Location = new System.Drawing.Point(16, y), Width = 240, DropDownStyle = ComboBoxStyle.DropDownList, FlatStyle = FlatStyle.Standard };
            _cmbKosul.Items.AddRange(new object[]
            {
                new FiltreSecenek("amount", "En az sepet tutarı"),
                new FiltreSecenek("quantity", "En az ürün adedi"),
            });
            _cmbKosul.SelectedIndex = 0;
            _cmbKosul.SelectedIndexChanged += (s, e) => KosulDegisti();
            kart.Controls.Add(_cmbKosul);
            // The default 0 passes validation, because Olustur only rejects negative condition
            // values.
            _txtKosulDeger = new TextBox { Location = new System.Drawing.Point(264, y), Width = 90, Text = "0", BorderStyle = BorderStyle.FixedSingle };
            kart.Controls.Add(_txtKosulDeger);

            _lblKosulBirim = new Label
            {
                Text = "", AutoSize = false, Location = new System.Drawing.Point(360, y + 3),
                Size = new System.Drawing.Size(126, 18), Font = Tema.Kucuk, ForeColor = Tema.YaziSolgun
            };
            kart.Controls.Add(_lblKosulBirim);
            y += 34;

            kart.Controls.Add(Etiket("Başlangıç ve bitiş tarihi", y)); y += 18;
            _dtBaslangic = new DateTimePicker { Location = new System.Drawing.Point(16, y), Width = 140, Format = DateTimePickerFormat.Short, Value = DateTime.Today };
            kart.Controls.Add(_dtBaslangic);
            _dtBitis = new DateTimePicker { Location = new System.Drawing.Point(166, y), Width = 140, Format = DateTimePickerFormat.Short, Value = DateTime.Today.AddMonths(1) };
            kart.Controls.Add(_dtBitis);

            var alt = new Panel { Dock = DockStyle.Bottom, Height = 52, BackColor = Tema.Kart };
            // Draws a one-pixel separator along the top edge of the button bar in the theme line
            // colour; the pen is disposed after each paint.
            alt.Paint += (s, e) => { using (var kalem = new System.Drawing.Pen(Tema.Cizgi)) e.Graphics.DrawLine(kalem, 0, 0, alt.Width, 0); };
            var btnOlustur = Tema.BirincilDugme("Oluştur", 130, 30);
            btnOlustur.Location = new System.Drawing.Point(16, 11);
            btnOlustur.Click += (s, e) => Olustur();

            var btnVazgec = Tema.IkincilDugme("Vazgeç", 100, 30);
            btnVazgec.Location = new System.Drawing.Point(156, 11);
            // Only the cancel button carries a DialogResult; the create button has none, so the
            // dialog stays open while validation fails and closes only when Olustur sets OK.
            btnVazgec.DialogResult = DialogResult.Cancel;
            alt.Controls.AddRange(new Control[] { btnOlustur, btnVazgec });

            // The fill panel is added first and the bottom bar last, so the bar docks first and
            // the card fills the remaining space rather than running under it.
            Controls.Add(kart);
            Controls.Add(alt);
            CancelButton = btnVazgec;
        }

        private static Label Etiket(string metin, int y)
        {
            return new Label { Text = metin, AutoSize = true, Location = new System.Drawing.Point(16, y), Font = Tema.Kucuk, ForeColor = Tema.YaziSolgun };
        }

        private string ParaBirimi()
        {
            // Falls back to TRY when the currency box does not exist yet or has no selection, so
            // KosulDegisti can call this safely.
            return _cmbParaBirimi == null || _cmbParaBirimi.SelectedItem == null ? "TRY" : _cmbParaBirimi.SelectedItem.ToString();
        }

        // ---- davranış ----

        private void TipDegisti()
        {
            bool yuzde = FiltreSecenek.SeciliDeger(_cmbTip) == "percent";
            // Only the hint text changes here; the 100 upper limit for percentages is enforced in
            // Olustur.
            _lblDegerBirim.Text = yuzde ? "yüzde (örn. 10)" : "tutar";
        }

        private void KosulDegisti()
        {
            bool adet = FiltreSecenek.SeciliDeger(_cmbKosul) == "quantity";
            _lblKosulBirim.Text = adet ? "ürün adedi" : ParaBirimi() + " tutar";
        }

        private void KapsamDegisti()
        {
            string kapsam = FiltreSecenek.SeciliDeger(_cmbKapsam);
            // The list is rebuilt on every scope change, so earlier checks are lost even when
            // switching back to the same scope.
            _liste.Items.Clear();

            if (kapsam == "all")
            {
                _liste.Visible = false;
                _lblSecimBasligi.Text = "İndirim dükkandaki tüm ürünlere uygulanır.";
                return;
            }

            _liste.Visible = true;

            if (kapsam == "selectedCategories")
            {
                foreach (var k in _kategoriler)
                    _liste.Items.Add(new FiltreSecenek(k.Id, k.Baslik ?? k.Id));
                _lblSecimBasligi.Text = _kategoriler.Count == 0
                    ? "Dükkanda kategori yok. Ürün formundan kategori ekleyebilirsin."
                    : "İndirimin uygulanacağı kategorileri işaretle.";
                return;
            }

            // Seçili ürünler: yerel aynadan.
            var oturum = Oturum.Etkin;
            // Without an open session and database the list is visible but empty, so nothing can
            // be checked and Olustur will refuse the "selected products" scope.
            if (oturum == null || !oturum.Acik || oturum.Db == null)
            {
                _lblSecimBasligi.Text = "Bağlantı yok; ürün listesi okunamadı.";
                return;
            }
            try
            {
                DataTable tablo = new UrunDepo(oturum.Db).Listele(new UrunFiltresi(), 0, 500);
                foreach (DataRow satir in tablo.Rows)
                {
                    // Each row's id and baslik columns become the item value and display text; a
                    // blank or whitespace title shows the id instead.
                    string id = Convert.ToString(satir["id"]);
                    string baslik = Convert.ToString(satir["baslik"]);
                    _liste.Items.Add(new FiltreSecenek(id, string.IsNullOrWhiteSpace(baslik) ? id : baslik));
                }
                _lblSecimBasligi.Text = tablo.Rows.Count == 0
                    ? "Ayna boş. Ürünler bölümünden senkron yap."
                    : "İndirimin uygulanacağı ürünleri işaretle (aynadaki " + tablo.Rows.Count + " ürün).";
            }
            catch (Exception ex)
            {
                // Any read failure is reported in the label rather than in a message box; items
                // added before the exception stay in the list.
                _lblSecimBasligi.Text = "Ürün listesi okunamadı: " + ex.Message;
            }
        }

        private List<string> SeciliIdler()
        {
            var liste = new List<string>();
            // Only checked items that are FiltreSecenek with a non-empty value are kept, in list
            // order; for the "all" scope the list is empty and this returns an empty list.
            foreach (var oge in _liste.CheckedItems)
            {
                var secenek = oge as FiltreSecenek;
                if (secenek != null && !string.IsNullOrEmpty(secenek.Deger))
                    liste.Add(secenek.Deger);
            }
            return liste;
        }

        // ---- doğrulama + sözlük üretimi ----

        private void Olustur()
        {
            string baslik = _txtBaslik.Text.Trim();
            // Checks run in form order (title, value, scope, condition, dates); the first failure
            // shows a warning and returns without touching Govde.
            if (baslik.Length < 3)
            {
                MessageBox.Show("Başlık en az 3 karakter olmalı.", "Eksik bilgi", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            string tip = FiltreSecenek.SeciliDeger(_cmbTip);
            bool yuzde = tip == "percent";

            decimal indirim;
            // Commas are turned into dots before an invariant-culture parse, so "12,5" and "12.5"
            // both give 12.5; zero, negative and unparsable input are all rejected.
            if (!decimal.TryParse(_txtDeger.Text.Trim().Replace(',', '.'), NumberStyles.Any, CultureInfo.InvariantCulture, out indirim) || indirim <= 0)
            {
                MessageBox.Show("İndirim değeri sıfırdan büyük olmalı.", "Geçersiz değer", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            // Exactly 100 is allowed for percentages; amount discounts have no upper limit here.
            if (yuzde && indirim > 100)
            {
                MessageBox.Show("Yüzde indirimi 100'den büyük olamaz.", "Geçersiz değer", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            string kapsam = FiltreSecenek.SeciliDeger(_cmbKapsam);
            List<string> secililer = SeciliIdler();
            if (kapsam != "all" && secililer.Count == 0)
            {
                MessageBox.Show(kapsam == "selectedCategories" ? "En az bir kategori işaretle." : "En az bir ürün işaretle.",
                    "Eksik seçim", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            string kosul = FiltreSecenek.SeciliDeger(_cmbKosul);
            bool adetKosulu = kosul == "quantity";
            decimal kosulDegeri;
            // Zero is accepted; only negative or unparsable text is rejected.
            if (!decimal.TryParse(_txtKosulDeger.Text.Trim().Replace(',', '.'), NumberStyles.Any, CultureInfo.InvariantCulture, out kosulDegeri) || kosulDegeri < 0)
            {
                MessageBox.Show("Koşul değeri sıfır veya daha büyük olmalı.", "Geçersiz değer", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            // For an item-count condition the value must be whole: 2.5 is rejected, while 3 or 3.0
            // passes, so the later int cast loses nothing.
            if (adetKosulu && kosulDegeri != Math.Floor(kosulDegeri))
            {
                MessageBox.Show("Ürün adedi tam sayı olmalı.", "Geçersiz değer", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            // Only the date parts are compared, so start and end on the same day are accepted.
            if (_dtBitis.Value.Date < _dtBaslangic.Value.Date)
            {
                MessageBox.Show("Bitiş tarihi başlangıçtan önce olamaz.", "Geçersiz tarih", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            string para = ParaBirimi();
            var govde = new Dictionary<string, object>
            {
                { "title", baslik },
                { "scope", kapsam },
                { "type", tip },
                { "currency", para },
                { "requirement", kosul },
                { "startsAt", _dtBaslangic.Value.Date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) + "+0300" },
                { "expiresAt", _dtBitis.Value.Date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) + "+0300" }
            };
            // Percent uses up to two decimals (10 gives "10", 12.5 gives "12.5"); amount always
            // uses two (10 gives "10.00"). Both are sent as strings.
            if (yuzde) govde["percentOff"] = indirim.ToString("0.##", CultureInfo.InvariantCulture);
            else govde["amountOff"] = indirim.ToString("0.00", CultureInfo.InvariantCulture);

            // An item minimum is sent as an int, while an amount minimum is a two-decimal string,
            // so the default 0 becomes "0.00".
            if (adetKosulu) govde["quantityMinimum"] = (int)kosulDegeri;
            else govde["amountMinimum"] = kosulDegeri.ToString("0.00", CultureInfo.InvariantCulture);

            // The id list is added only under the key matching the scope; "all" sends no ids, and
            // the list itself is stored, not a copy.
            if (kapsam == "selectedCategories") govde["categoryIds"] = secililer;
            else if (kapsam == "selectedProducts") govde["productIds"] = secililer;

            // The public properties are set only here, after every check has passed and just
            // before the dialog closes with OK.
            Govde = govde;
            Baslik = baslik;
            DialogResult = DialogResult.OK;
            Close();
        }
    }
}
