/*
 * Collects the fields of a new discount code in a fixed-size modal dialog and checks them when
 * Oluştur is pressed. Only when every field passes does it build the request body as a
 * string-keyed dictionary. The constructor lays out the controls, applies the theme, then fills
 * the unit label once; after that, changes to either combo box refresh that label. Olustur stops
 * at the first invalid field with a warning and leaves Govde and Kod null. On success it sets both
 * and closes with OK, so callers should read Govde only after an OK result.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Windows.Forms;

namespace ShopierPanel.UI
{
    // Kupon olustururken acilan ufak pencere; istek govdesini Govde olarak dondurur.
    public class IndirimKoduFormu : Form
    {
        private TextBox _txtKod;
        private ComboBox _cmbTip;
        private TextBox _txtDeger;
        private Label _lblDegerBirim;
        private TextBox _txtEnAz;
        private ComboBox _cmbParaBirimi;
        private TextBox _txtAdet;
        private DateTimePicker _dtBitis;

        /// <summary>
        /// Null until Olustur succeeds; holds either percentOff or amountOff next to the common
        /// keys, depending on the chosen type.
        /// </summary>
        public Dictionary<string, object> Govde { get; private set; }
        public string Kod { get; private set; }

        public IndirimKoduFormu()
        {
            Text = "Yeni indirim kodu";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterParent;
            MaximizeBox = false;
            MinimizeBox = false;
            ClientSize = new Size(480, 420);
            BackColor = Tema.Zemin;
            Font = Tema.Normal;
            KurYerlesim();
            Tema.Uygula(this);
            // Called directly because both SelectedIndexChanged handlers are attached after the
            // initial selections are made, so they never fire for the defaults.
            TipDegisti();
        }

        private void KurYerlesim()
        {
            var kart = new Panel { Dock = DockStyle.Fill, BackColor = Tema.Kart, Padding = new Padding(16) };
            // Running top coordinate: each caption adds 18 and each input row 30 to 32, so a new
            // row inserted here shifts every later control down.
            int y = 12;
            kart.Controls.Add(Etiket("Kod (alıcının gireceği)", y)); y += 18;
            // Upper casing is applied to the text as it is typed, so the value Olustur trims and
            // stores is already upper case.
            _txtKod = new TextBox { Location = new Point(16, y), Width = 200, CharacterCasing = CharacterCasing.Upper, BorderStyle = BorderStyle.FixedSingle };
            kart.Controls.Add(_txtKod);
            y += 30;
            kart.Controls.Add(new Label
            {
                Text = "Büyük harfe çevriliyor; alıcılar küçük yazsa da çalışır.",
                AutoSize = false, Location = new Point(16, y), Size = new Size(430, 16),
                Font = Tema.Kucuk, ForeColor = Tema.YaziSolgun
            });
            y += 24;

            kart.Controls.Add(Etiket("İndirim tipi", y)); y += 18;
            _cmbTip = new ComboBox { Location = new Point(16, y), Width = 200, DropDownStyle = ComboBoxStyle.DropDownList, FlatStyle = FlatStyle.Standard };
            // Each item keeps the request value apart from the shown text; the code compares the
            // value, not the caption, with "percent".
            _cmbTip.Items.AddRange(new object[] { new FiltreSecenek("amount", "Tutar indirimi"), new FiltreSecenek("percent", "Yüzde indirimi") });
            _cmbTip.SelectedIndex = 0;
            _cmbTip.SelectedIndexChanged += (_, __) => TipDegisti();
            kart.Controls.Add(_cmbTip);
            y += 32;

            kart.Controls.Add(Etiket("İndirim değeri", y)); y += 18;
            _txtDeger = new TextBox { Location = new Point(16, y), Width = 120, BorderStyle = BorderStyle.FixedSingle };
            kart.Controls.Add(_txtDeger);
            _lblDegerBirim = new Label { Text = "", AutoSize = false, Location = new Point(144, y + 3), Size = new Size(120, 18), Font = Tema.Normal, ForeColor = Tema.YaziSolgun };
            kart.Controls.Add(_lblDegerBirim);
            y += 32;

            kart.Controls.Add(Etiket("En az sepet tutarı", y)); y += 18;
            _txtEnAz = new TextBox { Location = new Point(16, y), Width = 120, Text = "0", BorderStyle = BorderStyle.FixedSingle };
            kart.Controls.Add(_txtEnAz);
            _cmbParaBirimi = new ComboBox { Location = new Point(144, y), Width = 90, DropDownStyle = ComboBoxStyle.DropDownList, FlatStyle = FlatStyle.Standard };
            _cmbParaBirimi.Items.AddRange(new object[] { "TRY", "USD", "EUR" });
            _cmbParaBirimi.SelectedIndex = 0;
            // Currency changes also go through TipDegisti because the unit label shows the
            // selected currency for amount discounts.
            _cmbParaBirimi.SelectedIndexChanged += (_, __) => TipDegisti();
            kart.Controls.Add(_cmbParaBirimi);
            y += 32;

            kart.Controls.Add(Etiket("Toplam kullanım adedi", y)); y += 18;
            _txtAdet = new TextBox { Location = new Point(16, y), Width = 120, Text = "100", BorderStyle = BorderStyle.FixedSingle };
            kart.Controls.Add(_txtAdet);
            y += 32;

            kart.Controls.Add(Etiket("Son geçerlilik tarihi", y)); y += 18;
            _dtBitis = new DateTimePicker { Location = new Point(16, y), Width = 150, Format = DateTimePickerFormat.Short, Value = DateTime.Today.AddMonths(1) };
            kart.Controls.Add(_dtBitis);

            var alt = new Panel { Dock = DockStyle.Bottom, Height = 52, BackColor = Tema.Kart };
            // Draws a one-pixel separator along the top edge of the button bar; the pen is created
            // and disposed on every paint.
            alt.Paint += (_, e) =>
            {
                using (var kalem = new Pen(Tema.Cizgi))
                    e.Graphics.DrawLine(kalem, 0, 0, alt.Width, 0);
            };
            var btnOlustur = Tema.BirincilDugme("Oluştur", 130, 30);
            btnOlustur.Location = new Point(16, 11);
            btnOlustur.Click += (_, __) => Olustur();
            var btnVazgec = Tema.IkincilDugme("Vazgeç", 100, 30);
            btnVazgec.Location = new Point(156, 11);
            // A Cancel DialogResult on the button closes the modal form by itself, and
            // CancelButton below maps Esc to the same button.
            btnVazgec.DialogResult = DialogResult.Cancel;
            alt.Controls.AddRange(new Control[] { btnOlustur, btnVazgec });

            // Fill is added before Bottom, so layout places the bottom bar first and the card
            // takes only the remaining space; swapping these would let the card run under the
            // buttons.
            Controls.Add(kart);
            Controls.Add(alt);
            CancelButton = btnVazgec;
        }

        private static Label Etiket(string metin, int y)
        {
            return new Label { Text = metin, AutoSize = true, Location = new Point(16, y), Font = Tema.Kucuk, ForeColor = Tema.YaziSolgun };
        }

        private void TipDegisti()
        {
            bool yuzde = FiltreSecenek.SeciliDeger(_cmbTip) == "percent";
            // Percent shows "yüzde (örnek: 10)"; amount with USD selected shows "tutar (USD)"; TRY
            // is the fallback while the currency box is not built or has no selection.
            _lblDegerBirim.Text = yuzde ? "yüzde (örnek: 10)" : "tutar (" + (_cmbParaBirimi != null && _cmbParaBirimi.SelectedItem != null ? _cmbParaBirimi.SelectedItem.ToString() : "TRY") + ")";
        }

        private void Olustur()
        {
            string kod = _txtKod.Text.Trim();
            // The length is counted after Trim, so "  AB " is rejected even though it spans five
            // characters.
            if (kod.Length < 3)
            {
                MessageBox.Show("Kod en az 3 karakter olmalı.", "Eksik bilgi", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            string tip = FiltreSecenek.SeciliDeger(_cmbTip);
            bool yuzde = tip == "percent";

            decimal deger;
            // Commas become dots and parsing uses the invariant culture, so "12,5" and "12.5" both
            // give 12.5; zero, negatives and non-numbers are rejected.
            if (!decimal.TryParse(_txtDeger.Text.Trim().Replace(',', '.'), NumberStyles.Any, CultureInfo.InvariantCulture, out deger) || deger <= 0)
            {
                MessageBox.Show("İndirim değeri sıfırdan büyük bir sayı olmalı.", "Geçersiz değer", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            // Only percentages get an upper cap; an amount discount is not bounded here.
            if (yuzde && deger > 100)
            {
                MessageBox.Show("Yüzde indirimi 100'den büyük olamaz.", "Geçersiz değer", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            decimal enAz;
            // Unlike the discount value, zero passes here, and it is also the field's default.
            if (!decimal.TryParse(_txtEnAz.Text.Trim().Replace(',', '.'), NumberStyles.Any, CultureInfo.InvariantCulture, out enAz) || enAz < 0)
            {
                MessageBox.Show("En az sepet tutarı sıfır veya daha büyük olmalı.", "Geçersiz değer", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            int adet;
            // Parsed as a whole number, so "0", "2.5" or empty text all fail; the default is 100.
            if (!int.TryParse(_txtAdet.Text.Trim(), out adet) || adet < 1)
            {
                MessageBox.Show("Kullanım adedi en az 1 olmalı.", "Geçersiz değer", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            // Only the date part is compared, so today's date passes whatever time the picker
            // holds.
            if (_dtBitis.Value.Date < DateTime.Today)
            {
                MessageBox.Show("Son geçerlilik tarihi bugünden önce olamaz.", "Geçersiz tarih", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            string para = _cmbParaBirimi.SelectedItem != null ? _cmbParaBirimi.SelectedItem.ToString() : "TRY";

            // Numbers are sent as invariant-culture strings: amountMinimum always has two decimals
            // (50 becomes "50.00"). Below, percentOff uses 0.## (12.5 gives "12.5", 10 gives "10")
            // and amountOff uses 0.00 (25 gives "25.00"). numAvailable stays an int.
            var govde = new Dictionary<string, object>
            {
                { "code", kod },
                { "type", tip },
                { "amountMinimum", enAz.ToString("0.00", CultureInfo.InvariantCulture) },
                { "currency", para },
                { "numAvailable", adet }
            };
            // The picker's time of day is dropped: the value is the date as yyyy-MM-dd followed by
            // the literal text "+0300".
            govde.Add("expiresAt", _dtBitis.Value.Date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) + "+0300");
            // Tutar kuponunda amountOff, yuzde kuponunda percentOff gonderilir.
            if (yuzde)
                govde["percentOff"] = deger.ToString("0.##", CultureInfo.InvariantCulture);
            else
                govde["amountOff"] = deger.ToString("0.00", CultureInfo.InvariantCulture);

            // Set only here, after every check has passed, so a cancelled or failed dialog leaves
            // both properties null.
            Govde = govde;
            Kod = kod;
            DialogResult = DialogResult.OK;
            Close();
        }
    }
}
