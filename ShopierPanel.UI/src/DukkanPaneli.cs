/*
 * Builds a two-column store settings panel, fills it from the active session or from the API, and
 * sends back only the settings the user edited. The last values received from the server are kept
 * in _yuklenen as the baseline. Every edit event calls Kirlendi, which compares the form with that
 * baseline through GovdeKur and enables Save only when something differs. Saving passes a licence
 * check and a confirmation that lists the changed fields; GonderAsync then sends the update, logs
 * the request and response to disk, and refills the form from the server's reply. The _yukleniyor
 * flag must be set whenever fields are filled by code, so those changes are not counted as user
 * edits.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Net;
using System.Text;
using System.Windows.Forms;
using Newtonsoft.Json;
using ShopierPanel.Api;
using ShopierPanel.Api.Modeller;
using ShopierPanel.Lisans;

namespace ShopierPanel.UI
{
    /// <summary>
    /// Dükkan ayarları: kimlik, iletişim, görünüm/davranış anahtarları ve sayfa
    /// metinleri (başlık, slogan, duyuru, sipariş onay metni).
    /// Dükkan sahibi bilgileri salt okunur olarak gösterilir.
    /// </summary>
    public class DukkanPaneli : UserControl
    {
        /// <summary>
        /// Save starts disabled and is enabled only when Kirlendi finds at least one changed field;
        /// Holiday is enabled only once settings have been loaded.
        /// </summary>
        private Button _btnGetir, _btnKaydet, _btnTatil;
        /// <summary>
        /// Toggling this only re-renders the owner text through SahipDoldur and makes no request,
        /// so the address, tax and bank lines come from the owner data already held.
        /// </summary>
        private CheckBox _chkHassas;
        private Label _lblDurum;

        // Dükkan sahibi (salt okunur)
        private TextBox _txtSahip;

        // Kimlik
        private TextBox _txtKisaAd, _txtAdres, _txtBaslik, _txtSlogan;
        // İletişim
        private TextBox _txtEposta, _txtTelefon;
        // Zengin metin
        private HtmlDuzenleyici _duyuru, _onay;
        // Anahtarlar
        private CheckBox _chkErisim, _chkSepet, _chkFiltre, _chkStoksuz, _chkTatil;
        /// <summary>
        /// Each list holds Secenek items: Deger is the API value and the ToString label is what the
        /// list shows.
        /// </summary>
        private ComboBox _cmbMobil, _cmbDil;

        /// <summary>
        /// Baseline of the last settings received from the server. GovdeKur compares the form
        /// against it. Null means nothing is loaded, which makes Kirlendi and TatilAsync return
        /// without doing anything.
        /// </summary>
        private DukkanAyari _yuklenen;
        /// <summary>
        /// Owner data for the read-only text box; a later owner fetch that fails leaves the earlier
        /// value in place.
        /// </summary>
        private DukkanSahibi _sahip;
        /// <summary>
        /// True while AlanlariDoldur writes server values into the controls, so the change events
        /// those writes raise are not treated as user edits.
        /// </summary>
        private bool _yukleniyor;

        public DukkanPaneli()
        {
            // Layout has to run first because AlanlariAcKapat and the event wiring use the
            // controls it creates; all editable fields then start disabled until settings are
            // loaded.
            KurYerlesim();
            AlanlariAcKapat(false);
        }

        private void KurYerlesim()
        {
            // Toolbar strip holding the three action buttons, the sensitive-data checkbox and a
            // two-line hint label below them.
            var ust = new Panel { Dock = DockStyle.Top, Height = 86, Padding = new Padding(0, 6, 0, 6) };
            _btnGetir = new Button { Text = "Yenile", Location = new Point(0, 6), Size = new Size(130, 28) };
            // The click handlers await the work, so the UI keeps processing messages during the
            // network calls.
            _btnGetir.Click += async (s, e) => await GetirAsync();
            _btnKaydet = new Button { Text = "Değişiklikleri kaydet", Location = new Point(138, 6), Size = new Size(170, 28), Enabled = false };
            _btnKaydet.Click += async (s, e) => await KaydetAsync();
            _btnTatil = new Button { Text = "Tatil modunu değiştir", Location = new Point(316, 6), Size = new Size(170, 28), Enabled = false };
            _btnTatil.Click += async (s, e) => await TatilAsync();
            _chkHassas = new CheckBox
            {
                Text = "Hassas bilgileri göster (IBAN, vergi)",
                AutoSize = true,
                Location = new Point(500, 14)
            };
            _chkHassas.CheckedChanged += delegate { SahipDoldur(); };

            var ipucu = new Label
            {
                Text = "Dükkan sahibi bilgileri salt okunurdur. Ayarlarda yalnızca değiştirdiğin alanlar gönderilir; kaydetmeden önce neyin değişeceği gösterilir.",
                AutoSize = false,
                Location = new Point(0, 40),
                Size = new Size(490, 34),
                ForeColor = Color.FromArgb(90, 90, 90)
            };
            ust.Controls.AddRange(new Control[] { _btnGetir, _btnKaydet, _btnTatil, _chkHassas, ipucu });

            var govde = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 2,
                RowCount = 1,
                BackColor = Tema.Zemin
            };
            // The left column takes 42% of the width and the right, text-heavy column takes 58%.
            govde.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 42f));
            govde.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 58f));
            govde.Controls.Add(SolKolon(), 0, 0);
            govde.Controls.Add(SagKolon(), 1, 0);

            // Bottom status strip whose label Durum rewrites after every action.
            var durum = new Panel { Dock = DockStyle.Bottom, Height = 28 };
            _lblDurum = new Label
            {
                Text = "Bağlanıldığında bilgiler otomatik yüklenir.",
                AutoSize = false,
                Dock = DockStyle.Fill,
                TextAlign = ContentAlignment.MiddleLeft,
                Font = Tema.Normal,
                ForeColor = Tema.YaziSolgun
            };
            durum.Controls.Add(_lblDurum);

            // Order matters for docking: WinForms docks controls from the last added back to the
            // first, so the status bar and the toolbar claim their edges before govde fills the
            // space left over.
            Controls.Add(govde);
            Controls.Add(ust);
            Controls.Add(durum);
            Padding = new Padding(12, 6, 12, 6);

            // This wiring must come after SolKolon and SagKolon have created these controls. Kısa
            // ad and Adres are not wired because they are read-only and never sent.
            foreach (var kutu in new[] { _txtBaslik, _txtSlogan, _txtEposta, _txtTelefon })
                kutu.TextChanged += delegate { Kirlendi(); };
            // The HTML editors report changes through IcerikDegisti; whether their content
            // actually counts as changed is read later from their Degisti property.
            _duyuru.IcerikDegisti += delegate { Kirlendi(); };
            _onay.IcerikDegisti += delegate { Kirlendi(); };
            foreach (var chk in new[] { _chkErisim, _chkSepet, _chkFiltre, _chkStoksuz, _chkTatil })
                chk.CheckedChanged += delegate { Kirlendi(); };
            foreach (var combo in new[] { _cmbMobil, _cmbDil })
                combo.SelectedIndexChanged += delegate { Kirlendi(); };
        }

        private Control SolKolon()
        {
            var kart = new Panel { Dock = DockStyle.Fill, BackColor = Tema.Kart, Padding = new Padding(16), Margin = new Padding(0, 0, 8, 0) };
            // Draws a one-pixel border just inside the panel; subtracting 1 keeps the right and
            // bottom lines inside the visible area.
            kart.Paint += delegate (object s, PaintEventArgs e) { using (var pen = new Pen(Tema.Cizgi)) e.Graphics.DrawRectangle(pen, 0, 0, kart.Width - 1, kart.Height - 1); };

            // y is a running vertical position. Each helper places its controls at y and returns
            // the next free position; for example, starting at 8, the first heading sits at 8 and
            // returns 34 for the owner box.
            int y = 8;
            y = Baslik(kart, "Dükkan sahibi", y);
            _txtSahip = new TextBox
            {
                Location = new Point(16, y), Size = new Size(400, 104), Multiline = true, ReadOnly = true,
                ScrollBars = ScrollBars.Vertical, BackColor = Color.FromArgb(250, 251, 253),
                BorderStyle = BorderStyle.FixedSingle, Font = Tema.Tekgenislik,
                Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right
            };
            kart.Controls.Add(_txtSahip);
            // Moves past the 104-pixel owner box plus an 8-pixel gap, so from 34 the Kimlik
            // heading lands at 146.
            y += 112;

            y = Baslik(kart, "Kimlik", y);
            // Short name and address are created read-only; they are displayed but never compared
            // or sent by GovdeKur.
            y = Alan(kart, "Kısa ad", out _txtKisaAd, y, 240, true);
            y = Alan(kart, "Adres", out _txtAdres, y, 240, true);
            y += 4;
            y = Baslik(kart, "İletişim", y);
            y = Alan(kart, "E-posta", out _txtEposta, y, 240);
            y = Alan(kart, "Telefon", out _txtTelefon, y, 180);
            y += 4;
            y = Baslik(kart, "Görünüm ve davranış", y);
            // Checkboxes are laid out in two columns at x 16 and x 210, two per 24-pixel row.
            _chkErisim = Kutu(kart, "Dükkan herkese açık", 16, y);
            _chkSepet = Kutu(kart, "Sepet kullanılıyor", 210, y);
            y += 24;
            _chkFiltre = Kutu(kart, "Ürün filtresi açık", 16, y);
            _chkStoksuz = Kutu(kart, "Stoksuzlar görünsün", 210, y);
            y += 24;
            _chkTatil = Kutu(kart, "Tatil modu (sipariş almaz)", 16, y);
            _chkTatil.ForeColor = Tema.Uyari;
            y += 30;
            y = Secim(kart, "Mobil görünüm", out _cmbMobil, y, new[] { new Secenek("singleColumn", "Tek sütunlu (satırda bir ürün)"), new Secenek("doubleColumn", "Çift sütunlu (satırda iki ürün)") }, 250);
            // The returned position is not needed because Dil is the last row of the column.
            Secim(kart, "Dil", out _cmbDil, y, new[] { new Secenek("TR", "Türkçe"), new Secenek("EN", "İngilizce") }, 150);
            return kart;
        }

        private Control SagKolon()
        {
            var kart = new Panel { Dock = DockStyle.Fill, BackColor = Tema.Kart, Padding = new Padding(16), Margin = new Padding(8, 0, 0, 0) };
            // Same one-pixel border as the left card.
            kart.Paint += delegate (object s, PaintEventArgs e) { using (var pen = new Pen(Tema.Cizgi)) e.Graphics.DrawRectangle(pen, 0, 0, kart.Width - 1, kart.Height - 1); };

            var duzen = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 1,
                RowCount = 6,
                BackColor = Tema.Kart
            };
            // Row heights: 28 px for the title, 48 px each for the title and slogan boxes (an 18
            // px label plus a 26 px box), the remaining height split 58/42 between the two HTML
            // editors, and 24 px for the hint.
            duzen.RowStyles.Add(new RowStyle(SizeType.Absolute, 28));
            duzen.RowStyles.Add(new RowStyle(SizeType.Absolute, 48));
            duzen.RowStyles.Add(new RowStyle(SizeType.Absolute, 48));
            duzen.RowStyles.Add(new RowStyle(SizeType.Percent, 58));
            duzen.RowStyles.Add(new RowStyle(SizeType.Percent, 42));
            duzen.RowStyles.Add(new RowStyle(SizeType.Absolute, 24));
            duzen.Controls.Add(new Label
            {
                Text = "Dükkan sayfası metinleri",
                Dock = DockStyle.Fill,
                Font = Tema.BolumBasligi,
                ForeColor = Tema.Yazi
            }, 0, 0);

            // The title and slogan boxes get their final docking and height inside EtiketliKutu.
            _txtBaslik = new TextBox { Dock = DockStyle.Top, BorderStyle = BorderStyle.FixedSingle, Font = Tema.Normal };
            duzen.Controls.Add(EtiketliKutu("Başlık", _txtBaslik, 26), 0, 1);
            _txtSlogan = new TextBox { Dock = DockStyle.Top, BorderStyle = BorderStyle.FixedSingle, Font = Tema.Normal };
            duzen.Controls.Add(EtiketliKutu("Slogan", _txtSlogan, 26), 0, 2);
            _duyuru = new HtmlDuzenleyici { Dock = DockStyle.Fill };
            duzen.Controls.Add(EtiketliDuzenleyici("Dükkan bildirisi", _duyuru), 0, 3);
            _onay = new HtmlDuzenleyici { Dock = DockStyle.Fill };
            duzen.Controls.Add(EtiketliDuzenleyici("Sipariş onay metni", _onay), 0, 4);
            duzen.Controls.Add(new Label
            {
                Text = "Biçimlendirme düğmeleri Shopier tarafından desteklenen etiketleri üretir. Ham HTML için HTML kaynağı düğmesini kullan.",
                Dock = DockStyle.Fill,
                Font = Tema.Kucuk,
                ForeColor = Tema.YaziSolgun
            }, 0, 5);
            kart.Controls.Add(duzen);
            return kart;
        }

        private static Control EtiketliDuzenleyici(string etiket, HtmlDuzenleyici duzenleyici)
        {
            // The editor is added before the label. Because WinForms docks from the last added
            // control backwards, the label takes the top 18 px first and the editor fills what is
            // left.
            return new Panel
            {
                Dock = DockStyle.Fill,
                BackColor = Tema.Kart,
                Controls =
                {
                    duzenleyici,
                    new Label { Text = etiket, Dock = DockStyle.Top, Height = 18, Font = Tema.Kucuk, ForeColor = Tema.YaziSolgun }
                }
            };
        }

        private static Control EtiketliKutu(string etiket, TextBox kutu, int kutuYuksekligi)
        {
            var paket = new Panel { Dock = DockStyle.Fill, BackColor = Tema.Kart };
            var lbl = new Label { Text = etiket, Dock = DockStyle.Top, Height = 18, Font = Tema.Kucuk, ForeColor = Tema.YaziSolgun };
            // A positive height docks the box to the top with that height, directly beneath the
            // label, which docks first. Zero or less leaves the box's own docking and size
            // unchanged.
            if (kutuYuksekligi > 0) { kutu.Dock = DockStyle.Top; kutu.Height = kutuYuksekligi; }
            paket.Controls.Add(kutu);
            paket.Controls.Add(lbl);
            return paket;
        }

        /// <summary>
        /// Returns y advanced by 26 pixels, the vertical space given to a section heading.
        /// </summary>
        private static int Baslik(Control ana, string metin, int y)
        {
            ana.Controls.Add(new Label { Text = metin, AutoSize = true, Location = new Point(16, y), Font = Tema.BolumBasligi, ForeColor = Tema.Yazi });
            return y + 26;
        }

        /// <summary>
        /// Places a label at x 16 and a text box at x 130 with the given width, and returns y
        /// advanced by 28. Read-only boxes get the same light background as the owner box.
        /// </summary>
        private static int Alan(Control ana, string etiket, out TextBox kutu, int y, int genislik, bool saltOkunur = false)
        {
            ana.Controls.Add(new Label { Text = etiket, AutoSize = true, Location = new Point(16, y + 4), Font = Tema.Normal, ForeColor = Tema.YaziSolgun });
            kutu = new TextBox { Location = new Point(130, y), Width = genislik, ReadOnly = saltOkunur, BorderStyle = BorderStyle.FixedSingle, Font = Tema.Normal, BackColor = saltOkunur ? Color.FromArgb(250, 251, 253) : Tema.Kart };
            ana.Controls.Add(kutu);
            return y + 28;
        }

        private static CheckBox Kutu(Control ana, string metin, int x, int y)
        {
            var chk = new CheckBox { Text = metin, AutoSize = true, Location = new Point(x, y) };
            ana.Controls.Add(chk);
            return chk;
        }

        /// <summary>
        /// Same row layout as Alan but with a fixed drop-down list, returning y advanced by 30. No
        /// item is selected until SeceneginiSec runs.
        /// </summary>
        private static int Secim(Control ana, string etiket, out ComboBox kutu, int y, Secenek[] ogeler, int genislik)
        {
            ana.Controls.Add(new Label { Text = etiket, AutoSize = true, Location = new Point(16, y + 4), Font = Tema.Normal, ForeColor = Tema.YaziSolgun });
            kutu = new ComboBox { Location = new Point(130, y), Width = genislik, DropDownStyle = ComboBoxStyle.DropDownList, FlatStyle = FlatStyle.Standard, Font = Tema.Normal };
            kutu.Items.AddRange(ogeler);
            ana.Controls.Add(kutu);
            return y + 30;
        }

        /// <summary>
        /// Selects the item whose Deger matches deger, ignoring case. A null or unknown value
        /// clears the selection to -1; SeciliDeger then returns an empty string, which GovdeKur
        /// treats as no change.
        /// </summary>
        private static void SeceneginiSec(ComboBox kutu, string deger)
        {
            if (kutu == null) return;
            for (int i = 0; i < kutu.Items.Count; i++)
            {
                var oge = kutu.Items[i] as Secenek;
                if (oge != null && string.Equals(oge.Deger, deger, StringComparison.OrdinalIgnoreCase))
                {
                    kutu.SelectedIndex = i;
                    return;
                }
            }
            kutu.SelectedIndex = -1;
        }

        /// <summary>
        /// Returns the selected item's Deger, or an empty string when the box is null or nothing is
        /// selected.
        /// </summary>
        private static string SeciliDeger(ComboBox kutu)
        {
            var oge = kutu == null ? null : kutu.SelectedItem as Secenek;
            return oge == null ? "" : oge.Deger;
        }

        /// <summary>
        /// Syncs the panel with the active session without any network call. When disconnected it
        /// drops the baseline and disables everything; when connected it uses the settings and
        /// owner data already cached on the session.
        /// </summary>
        public void OturumTazele()
        {
            var o = Oturum.Etkin;
            bool bagli = o != null && o.Acik;
            _btnGetir.Enabled = bagli;
            if (!bagli)
            {
                _yuklenen = null;
                _sahip = null;
                _btnKaydet.Enabled = false;
                _btnTatil.Enabled = false;
                AlanlariAcKapat(false);
                Durum("Bağlı değil. Ayarlar bölümünden bağlanabilirsin.");
                return;
            }
            if (o.DukkanAyari != null)
            {
                _yuklenen = o.DukkanAyari;
                _sahip = o.DukkanSahibi;
                SahipDoldur();
                AlanlariDoldur();
                AlanlariAcKapat(true);
                _btnTatil.Enabled = true;
                // Freshly loaded values match the baseline, so there is nothing to save yet.
                _btnKaydet.Enabled = false;
                Durum("Bilgiler yüklendi: " + (_yuklenen.KisaAd ?? "-"), "basarili");
            }
            else
            {
                // Connected but with no cached settings: the current fields and buttons are left
                // as they are, and only the Yenile button can fetch the settings.
                Durum("Dükkan bilgisi alınamadı. Yenile düğmesiyle tekrar dene.", "uyari");
            }
        }

        /// <summary>
        /// tur picks the label colour through Tema.DurumRengi, and the empty default is used for
        /// neutral messages. Both the text and the colour are set inside UiYardimci.Guvenli.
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
        /// Kısa ad and Adres are left out because they are always read-only; the null checks let
        /// this run even for controls that do not exist yet.
        /// </summary>
        private void AlanlariAcKapat(bool acik)
        {
            foreach (var kutu in new[] { _txtBaslik, _txtSlogan, _txtEposta, _txtTelefon })
                if (kutu != null) kutu.Enabled = acik;
            if (_duyuru != null) _duyuru.Enabled = acik;
            if (_onay != null) _onay.Enabled = acik;
            foreach (var chk in new[] { _chkErisim, _chkSepet, _chkFiltre, _chkStoksuz, _chkTatil })
                if (chk != null) chk.Enabled = acik;
            foreach (var combo in new[] { _cmbMobil, _cmbDil })
                if (combo != null) combo.Enabled = acik;
        }

        private void Kirlendi()
        {
            // Rebuilds the full diff on every edit instead of tracking single fields, so reverting
            // a field to its loaded value drops it from the count again. For example, changing the
            // slogan and then typing the old text back gives 0 and disables Save.
            if (_yukleniyor || _yuklenen == null) return;
            var govde = GovdeKur();
            int sayi = govde.DoluAlanSayisi();
            _btnKaydet.Enabled = sayi > 0;
            Durum(sayi == 0 ? "Değişiklik yok." : (sayi + " alan değişti. Kaydet düğmesine basınca onay için liste gösterilir."));
        }

        /// <summary>
        /// Fetches the owner data and then the settings, one after the other. An owner failure only
        /// warns and keeps any earlier owner data; a settings failure returns before the baseline
        /// or the form is touched.
        /// </summary>
        private async System.Threading.Tasks.Task GetirAsync()
        {
            var o = Oturum.Etkin;
            if (o == null || !o.Acik) { Durum("Bağlantı yok."); return; }
            _btnGetir.Enabled = false;
            Durum("Dükkan bilgileri alınıyor...");
            try
            {
                var sahipSonuc = await o.Api.DukkanSahibiGetirAsync();
                var sonuc = await o.Api.DukkanAyariGetirAsync();
                if (!sahipSonuc.Basarili)
                    Durum("Sahip bilgisi alınamadı: " + sahipSonuc.HataMetni, "uyari");
                else
                    _sahip = sahipSonuc.Veri;
                // A successful settings load replaces the owner warning just shown with the loaded
                // message.
                if (!sonuc.Basarili)
                {
                    Durum("Ayarlar alınamadı: " + sonuc.HataMetni, "hata");
                    return;
                }
                _yuklenen = sonuc.Veri;
                // Hands the fresh settings and owner data to the session, the same object
                // OturumTazele reads them from.
                o.DukkanBilgisiniTazele(sonuc.Veri, _sahip);
                SahipDoldur();
                AlanlariDoldur();
                AlanlariAcKapat(true);
                _btnTatil.Enabled = true;
                _btnKaydet.Enabled = false;
                Durum("Bilgiler yüklendi. Dükkan: " + (_yuklenen.KisaAd ?? "-"));
            }
            catch (Exception ex)
            {
                Durum("Hata: " + ex.Message, "hata");
            }
            finally
            {
                // Re-enabled on every outcome, including errors, so the user can retry.
                _btnGetir.Enabled = true;
            }
        }

        /// <summary>
        /// Builds the owner text from _sahip, printing missing strings as "-". Address, company/tax
        /// and bank lines appear only while the sensitive checkbox is ticked, and the company lines
        /// also need a non-empty Unvan.
        /// </summary>
        private void SahipDoldur()
        {
            if (_txtSahip == null) return;
            // Shown when no owner data is held, for example after the first owner fetch has
            // failed.
            if (_sahip == null) { _txtSahip.Text = "(alınamadı)"; return; }
            var metin = new StringBuilder();
            metin.AppendLine("Dükkan kimliği : " + (_sahip.DukkanId ?? "-"));
            metin.AppendLine("Üyelik tipi    : " + (_sahip.Kurumsal ? "kurumsal" : "bireysel"));
            metin.AppendLine("Ad soyad       : " + _sahip.AdSoyad);
            if (_sahip.Iletisim != null)
            {
                metin.AppendLine("E-posta        : " + (_sahip.Iletisim.Eposta ?? "-"));
                metin.AppendLine("Telefon        : " + (_sahip.Iletisim.Telefon ?? "-"));
                metin.AppendLine("İl / ülke      : " + (_sahip.Iletisim.Il ?? "-") + " / " + (_sahip.Iletisim.Ulke ?? "-"));
            }
            if (_chkHassas.Checked)
            {
                if (_sahip.Iletisim != null) metin.AppendLine("Adres          : " + (_sahip.Iletisim.Adres ?? "-"));
                if (_sahip.Sirket != null && !string.IsNullOrEmpty(_sahip.Sirket.Unvan))
                {
                    metin.AppendLine("Şirket         : " + _sahip.Sirket.Unvan);
                    metin.AppendLine("Vergi          : " + (_sahip.Sirket.VergiDairesi ?? "-") + " / " + (_sahip.Sirket.VergiNumarasi ?? "-"));
                }
                if (_sahip.BankaHesabi != null)
                {
                    metin.AppendLine("Hesap sahibi   : " + (_sahip.BankaHesabi.HesapSahibi ?? "-"));
                    metin.AppendLine("IBAN           : " + (_sahip.BankaHesabi.Iban ?? "-"));
                }
            }
            else
            {
                metin.AppendLine();
                metin.AppendLine("(Adres, vergi ve banka bilgileri gizli — üstteki kutuyla açılır.)");
            }
            _txtSahip.Text = metin.ToString();
        }

        private void AlanlariDoldur()
        {
            if (_yuklenen == null) return;
            // Every control is filled with _yukleniyor set, so the change events raised here are
            // ignored by Kirlendi. The finally clears the flag even if a control throws.
            _yukleniyor = true;
            try
            {
                _txtKisaAd.Text = _yuklenen.KisaAd ?? "";
                _txtAdres.Text = _yuklenen.Adres ?? "";
                // Title, slogan, e-mail and phone are shown HTML-decoded through Goster, the same
                // form GovdeKur compares against.
                _txtBaslik.Text = Goster(_yuklenen.Baslik);
                _txtSlogan.Text = Goster(_yuklenen.Slogan);
                _duyuru.Html = _yuklenen.Duyuru ?? "";
                _onay.Html = _yuklenen.SiparisOnayMetni ?? "";
                _txtEposta.Text = Goster(_yuklenen.Eposta);
                _txtTelefon.Text = Goster(_yuklenen.Telefon);
                _chkErisim.Checked = _yuklenen.HerkeseAcik;
                _chkSepet.Checked = _yuklenen.SepetAcik;
                _chkFiltre.Checked = _yuklenen.FiltreAcik;
                _chkStoksuz.Checked = _yuklenen.StoksuzlariGoster;
                _chkTatil.Checked = _yuklenen.TatilModu;
                SeceneginiSec(_cmbMobil, _yuklenen.MobilGorunum);
                SeceneginiSec(_cmbDil, _yuklenen.Dil);
            }
            finally
            {
                _yukleniyor = false;
            }
            // The form now equals the baseline, so Save is disabled regardless of any earlier
            // edits.
            _btnKaydet.Enabled = false;
        }

        // Sunucu HTML varlıklarını kodlanmış döndürebilir; kutularda çözümlenmiş hali gösterilir.
        private static string Goster(string sunucuDegeri)
        {
            // A null server value becomes empty so it compares equal to an empty box. For example,
            // a stored "A &amp; B" is shown and compared as "A & B".
            return sunucuDegeri == null ? "" : WebUtility.HtmlDecode(sunucuDegeri);
        }

        // Yalnız değişmiş alanlar.
        private DukkanAyariGuncelleme GovdeKur()
        {
            // Starts with every field left null. A field is assigned only when the form differs
            // from _yuklenen, and null is the state GovdeAlanAdlari reads as not changing.
            var g = new DukkanAyariGuncelleme();
            if (_yuklenen == null) return g;
            // Text fields are compared with the decoded server value, so an untouched box whose
            // server value contained entities is not sent. An edited box is sent exactly as typed,
            // without re-encoding.
            if (_txtBaslik.Text != Goster(_yuklenen.Baslik)) g.Baslik = _txtBaslik.Text;
            if (_txtSlogan.Text != Goster(_yuklenen.Slogan)) g.Slogan = _txtSlogan.Text;
            // The HTML editors decide whether they changed through their own Degisti flag rather
            // than by comparing text.
            if (_duyuru.Degisti) g.Duyuru = _duyuru.Html;
            if (_onay.Degisti) g.SiparisOnayMetni = _onay.Html;
            if (_txtEposta.Text != Goster(_yuklenen.Eposta)) g.Eposta = _txtEposta.Text;
            if (_txtTelefon.Text != Goster(_yuklenen.Telefon)) g.Telefon = _txtTelefon.Text;
            if (_chkErisim.Checked != _yuklenen.HerkeseAcik) g.HerkeseAcik = _chkErisim.Checked;
            if (_chkSepet.Checked != _yuklenen.SepetAcik) g.SepetAcik = _chkSepet.Checked;
            if (_chkFiltre.Checked != _yuklenen.FiltreAcik) g.FiltreAcik = _chkFiltre.Checked;
            if (_chkStoksuz.Checked != _yuklenen.StoksuzlariGoster) g.StoksuzlariGoster = _chkStoksuz.Checked;
            if (_chkTatil.Checked != _yuklenen.TatilModu) g.TatilModu = _chkTatil.Checked;
            // An empty selection, which comes from an unknown or missing server value, is never
            // sent.
            string mobil = SeciliDeger(_cmbMobil);
            if (!string.IsNullOrEmpty(mobil) && !string.Equals(mobil, _yuklenen.MobilGorunum, StringComparison.OrdinalIgnoreCase)) g.MobilGorunum = mobil;
            string dil = SeciliDeger(_cmbDil);
            if (!string.IsNullOrEmpty(dil) && !string.Equals(dil, _yuklenen.Dil, StringComparison.OrdinalIgnoreCase)) g.Dil = dil;
            return g;
        }

        /// <summary>
        /// Maps each set field to a user-facing name for the confirmation dialog. String fields
        /// count when non-null and boolean fields when they have a value.
        /// </summary>
        private static List<string> GovdeAlanAdlari(DukkanAyariGuncelleme govde)
        {
            var liste = new List<string>();
            if (govde == null) return liste;
            if (govde.Baslik != null) liste.Add("Dükkan adı");
            if (govde.Slogan != null) liste.Add("Slogan");
            if (govde.Eposta != null) liste.Add("E-posta");
            if (govde.Telefon != null) liste.Add("Telefon");
            if (govde.Duyuru != null) liste.Add("Dükkan bildirisi");
            if (govde.SiparisOnayMetni != null) liste.Add("Sipariş onay metni");
            if (govde.HerkeseAcik.HasValue) liste.Add("Dükkan erişimi");
            if (govde.SepetAcik.HasValue) liste.Add("Sepet");
            if (govde.FiltreAcik.HasValue) liste.Add("Filtreleme");
            if (govde.MobilGorunum != null) liste.Add("Mobil dizilim");
            if (govde.StoksuzlariGoster.HasValue) liste.Add("Stoğu tükenen ürünler");
            if (govde.Dil != null) liste.Add("Dükkan dili");
            if (govde.TatilModu.HasValue) liste.Add("Tatil modu");
            // Keeps the dialog list from being empty when no field here is set.
            if (liste.Count == 0) liste.Add("(alan adı çözülemedi)");
            return liste;
        }

        private async System.Threading.Tasks.Task KaydetAsync()
        {
            // The order is licence check, diff, serialize, confirm, send. Nothing is sent if the
            // licence denies the feature, if there are no changes, or if the user answers anything
            // but Yes.
            var izin = LisansKapisi.OzellikIzni("dukkan_ayarlari", "Dükkan ayarları");
            if (!izin.Izinli)
            {
                Durum(izin.Sebep, "uyari");
                MessageBox.Show(izin.Sebep, "Dükkan ayarları kapalı", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            var govde = GovdeKur();
            int alanSayisi = govde.DoluAlanSayisi();
            if (alanSayisi == 0) { Durum("Değişiklik yok."); return; }

            // Serialized before the dialog; this exact text is what KayitYaz later stores as the
            // request file.
            string istekJson = JsonConvert.SerializeObject(govde, Formatting.Indented);

            var liste = new StringBuilder();
            liste.AppendLine("Şu dükkan ayarları güncellenecek:");
            liste.AppendLine();
            foreach (string ad in GovdeAlanAdlari(govde))
                liste.AppendLine("  • " + ad);
            liste.AppendLine();
            liste.AppendLine("Diğer ayarlara dokunulmayacak.");
            liste.AppendLine();
            liste.Append("Devam edilsin mi?");
            if (MessageBox.Show(liste.ToString(), "Dükkan ayarlarını güncelle", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
                return;

            await GonderAsync(govde, istekJson, "ayar");
        }

        private async System.Threading.Tasks.Task TatilAsync()
        {
            // Flips the holiday flag based on the loaded baseline, not on the Tatil checkbox, and
            // sends a body built by SadeceTatilModu. After a successful send the form is refilled
            // from the server, so any unsaved edits to other fields are discarded.
            if (_yuklenen == null) return;
            // For example, a baseline TatilModu of false asks to enter holiday mode and sends
            // true.
            bool yeni = !_yuklenen.TatilModu;
            string soru = yeni
                ? "Dükkan TATİL MODUNA alınacak. Bu süre içinde sipariş alınmaz. Devam?"
                : "Tatil modu kapatılacak ve dükkan sipariş almaya açılacak.\r\n\r\nDevam edilsin mi?";
            if (MessageBox.Show(soru, "Tatil modu", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes) return;

            var govde = DukkanAyariGuncelleme.SadeceTatilModu(yeni);
            string json = JsonConvert.SerializeObject(govde, Formatting.Indented);
            await GonderAsync(govde, json, "tatil");
        }

        /// <summary>
        /// Shared sender for the settings path and the holiday path; etiket only names the log
        /// folder.
        /// </summary>
        private async System.Threading.Tasks.Task GonderAsync(DukkanAyariGuncelleme govde, string json, string etiket)
        {
            var o = Oturum.Etkin;
            if (o == null || !o.Acik) { Durum("Bağlantı yok."); return; }
            // Both action buttons and the editable fields stay disabled during the request, so a
            // second update cannot start in the meantime.
            _btnKaydet.Enabled = false;
            _btnTatil.Enabled = false;
            AlanlariAcKapat(false);
            Durum("Gönderiliyor...");
            try
            {
                var sonuc = await o.Api.DukkanAyariGuncelleAsync(govde);
                // Logged before the success check, so failed requests and their error text are
                // recorded too.
                KayitYaz(etiket, json, sonuc.Veri, sonuc.HataMetni, sonuc.HttpKod);
                if (!sonuc.Basarili)
                {
                    Durum("Güncelleme başarısız: " + sonuc.HataMetni, "hata");
                    MessageBox.Show(sonuc.HataMetni ?? "Bilinmeyen hata", "Dükkan ayarları", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    _btnKaydet.Enabled = _yuklenen != null && GovdeKur().DoluAlanSayisi() > 0;
                    return;
                }
                // On success the server's reply becomes the new baseline and the form is refilled
                // from it, which also disables Save.
                _yuklenen = sonuc.Veri;
                if (o != null) o.DukkanBilgisiniTazele(sonuc.Veri, null);
                AlanlariDoldur();
                Durum("Güncellendi. Sunucudan dönen değerler ekrana yansıtıldı.", "basarili");
            }
            catch (Exception ex)
            {
                Durum("Hata: " + ex.Message, "hata");
            }
            finally
            {
                // Holiday stays available whenever a baseline exists; Save stays off unless a
                // rejected update left edits on the form or Kirlendi sees a new change.
                _btnTatil.Enabled = _yuklenen != null;
                AlanlariAcKapat(_yuklenen != null);
            }
        }

        /// <summary>
        /// Writes one folder per request under the application directory: dukkan-ayar, then a local
        /// timestamp to the second joined with etiket. The folder holds the request JSON and a
        /// second JSON with the HTTP code, the error text and the parsed reply.
        /// </summary>
        private void KayitYaz(string etiket, string istekJson, DukkanAyari yanit, string hata, int httpKod)
        {
            // Only I/O and access errors are swallowed here, so a failed log never hides the
            // update result; other exceptions reach the catch in GonderAsync.
            try
            {
                string kok = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "dukkan-ayar");
                string dizin = Path.Combine(kok, DateTime.Now.ToString("yyyyMMdd-HHmmss") + "-" + etiket);
                Directory.CreateDirectory(dizin);
                // UTF-8 written with a byte order mark.
                var kodla = new UTF8Encoding(true);
                File.WriteAllText(Path.Combine(dizin, "01-istek.json"), istekJson, kodla);
                var dokum = new { http = httpKod, hata = hata, yanit = yanit };
                File.WriteAllText(Path.Combine(dizin, "02-yanit.json"), JsonConvert.SerializeObject(dokum, Formatting.Indented), kodla);
            }
            catch (IOException)
            {
                // Kayıt bozmaz.
            }
            catch (UnauthorizedAccessException)
            {
                // Kayıt bozmaz.
            }
        }

        /// <summary>
        /// Combo box item: Deger is the value compared with and sent to the server, and Etiket is
        /// the text the list shows through ToString.
        /// </summary>
        private class Secenek
        {
            public string Deger, Etiket;
            public Secenek(string deger, string etiket) { Deger = deger; Etiket = etiket; }
            public override string ToString() { return Etiket; }
        }
    }
}
