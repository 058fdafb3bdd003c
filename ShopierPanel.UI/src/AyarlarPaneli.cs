/*
 * Builds and runs a settings panel with two side-by-side cards and a bottom status line: one card
 * for connection profiles, the per-profile access key and data folders, the other for request
 * pacing, auto-refresh and server image maintenance. The constructor lays out the controls, fills
 * them from AyarServisi.Ornek.Ayar, and then reflects the state of Oturum.Etkin. Profile changes,
 * key storage and connecting all go through the selected profile name, so TokenDepo, the profile
 * list in the settings and the profile folder stay keyed by the same string. The
 * _profilDolduruluyor flag stops programmatic combo and checkbox changes from re-entering
 * ProfilDegisti or writing settings back while they are being filled. Long-running work
 * (connecting, image maintenance) is async and disables its buttons until it finishes.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Forms;
using ShopierPanel.Ayarlar;
using ShopierPanel.Guvenlik;
using ShopierPanel.Veri;
using ShopierPanel.Yukleme;

namespace ShopierPanel.UI
{
    /// <summary>
    /// Bağlantı profili, uygulama ayarları ve veri klasörleri.
    ///
    /// Profil anahtarı <see cref="TokenDepo"/>'ya profil adıyla yazılır; farklı
    /// mağazalar arasında karışmaz.
    /// </summary>
    public class AyarlarPaneli : UserControl
    {
        ComboBox _cmbProfil;
        TextBox _txtYeniProfil;
        Button _btnProfilEkle, _btnProfilSil;

        TextBox _txtPat;
        CheckBox _chkGoster, _chkSakla, _chkOtomatik;
        Button _btnBaglan, _btnKes, _btnTokenSil;
        Label _lblBaglantiDurum;

        TextBox _txtBekleme, _txtYenileme;
        Button _btnAyarKaydet;

        Button _btnBakimRapor, _btnBakimSil;
        Label _lblBakim;

        /// <summary>
        /// Set to true around every programmatic change of _cmbProfil or _chkOtomatik. While it is
        /// set, their change handlers return early, so loading values neither triggers
        /// ProfilDegisti repeatedly nor saves OtomatikBaglan back to disk.
        /// </summary>
        bool _profilDolduruluyor;

        Label _lblDurum;

        /// <summary>
        /// Raised only after Oturum.AcAsync succeeds and the key and profile choice have been
        /// written, never on a failed attempt.
        /// </summary>
        public event EventHandler BaglantiKuruldu;

        public AyarlarPaneli()
        {
            BackColor = Tema.Zemin;
            Padding = new Padding(16);
            // Layout must come first because AyarlariDoldur and OturumTazele write into the
            // controls it creates. OturumTazele runs last so that, when a session is already open,
            // its connected text replaces the stored-key text that ProfilDegisti just wrote.
            KurYerlesim();
            AyarlariDoldur();
            OturumTazele();
            // Bölüm her açıldığında alanlar ayarlardan yeniden dolar; ayarlar.json elle
            // değiştirildiyse yeni değerler burada görünür.
            VisibleChanged += (s, e) => { if (Visible) { AyarlariDoldur(); OturumTazele(); } };
        }

        // ---------- yerleşim ----------

        void KurYerlesim()
        {
            // Durum çubuğu alta, kartlar doldurur.
            var alt = new Panel { Dock = DockStyle.Bottom, Height = 30,
                                  BackColor = Tema.Zemin };
            _lblDurum = new Label { Text = "", Dock = DockStyle.Fill,
                                    TextAlign = System.Drawing.ContentAlignment.MiddleLeft,
                                    Font = Tema.Normal, ForeColor = Tema.YaziSolgun };
            alt.Controls.Add(_lblDurum);

            var satir = new TableLayoutPanel { Dock = DockStyle.Fill,
                                                ColumnCount = 2, RowCount = 1,
                                                BackColor = Tema.Zemin };
            satir.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50f));
            satir.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50f));
            satir.Controls.Add(BaglantiKarti(), 0, 0);
            satir.Controls.Add(UygulamaKarti(), 1, 0);

            // Docking follows z-order, and later-added controls are docked first, so adding the
            // Fill table before the Bottom bar lets the bar take its 30 px first and the table
            // fill what remains.
            Controls.Add(satir);
            Controls.Add(alt);
        }

        /// <summary>
        /// Kart: <b>Dock ile hücreyi tamamen doldurur</b>; kenar çizgisi Paint ile
        /// çizilir, kartlar arasındaki boşluk Margin ile bırakılır.
        /// </summary>
        Panel Kart(int kenarBosluguSol, int kenarBosluguSag)
        {
            // The left and right margins let the caller leave an 8 px gap on the inner side only,
            // for example Kart(0, 8) for the left card and Kart(8, 0) for the right.
            var k = new Panel { Dock = DockStyle.Fill, BackColor = Tema.Kart,
                                Padding = new Padding(18),
                                Margin = new Padding(kenarBosluguSol, 0, kenarBosluguSag, 0) };
            k.Paint += (s, e) =>
            {
                // The rectangle is drawn to Width-1 and Height-1 because a one-pixel outline
                // covers one more pixel than its size, and the right and bottom edges would
                // otherwise fall outside the panel.
                using (var kalem = new Pen(Tema.Cizgi))
                    e.Graphics.DrawRectangle(kalem, 0, 0, k.Width - 1, k.Height - 1);
            };
            return k;
        }

        Control BaglantiKarti()
        {
            var g = Kart(0, 8);
            // Vertical layout cursor: each helper and block places its controls at y and advances
            // it, so inserting a row shifts everything below it.
            int y = 8;

            y = Baslik(g, "Bağlantı", y);

            y = Etiket(g, "Profil", y);
            _cmbProfil = new ComboBox { Location = new Point(16, y), Width = 240,
                                         DropDownStyle = ComboBoxStyle.DropDownList,
                                         FlatStyle = FlatStyle.Standard, Font = Tema.Normal };
            _cmbProfil.SelectedIndexChanged += (s, e) =>
            {
                // Ignores selection changes made while the list is being filled; user selections
                // reload the key for the newly chosen profile.
                if (_profilDolduruluyor) return;
                ProfilDegisti();
            };
            g.Controls.Add(_cmbProfil);
            y += 32;

            _txtYeniProfil = new TextBox { Location = new Point(16, y), Width = 160,
                                            Font = Tema.Normal,
                                            BorderStyle = BorderStyle.FixedSingle };
            g.Controls.Add(_txtYeniProfil);
            _btnProfilEkle = Tema.IkincilDugme("Profil ekle", 110, 24);
            _btnProfilEkle.Location = new Point(184, y - 1);
            _btnProfilEkle.Click += (s, e) => ProfilEkle();
            g.Controls.Add(_btnProfilEkle);
            _btnProfilSil = Tema.IkincilDugme("Profili sil", 100, 24);
            _btnProfilSil.Location = new Point(300, y - 1);
            _btnProfilSil.Click += (s, e) => ProfilSil();
            g.Controls.Add(_btnProfilSil);
            y += 38;

            y = Etiket(g, "Shopier kişisel erişim anahtarı", y);
            _txtPat = new TextBox { Location = new Point(16, y), Width = 340,
                                     UseSystemPasswordChar = true, ShortcutsEnabled = true,
                                     Font = Tema.Tekgenislik, BorderStyle = BorderStyle.FixedSingle };
            g.Controls.Add(_txtPat);
            y += 28;

            _chkGoster = new CheckBox { Text = "Göster", AutoSize = true,
                                         Location = new Point(16, y), Font = Tema.Normal };
            // Only toggles masking of the key field; the stored key is unaffected.
            _chkGoster.CheckedChanged += (s, e) => _txtPat.UseSystemPasswordChar = !_chkGoster.Checked;
            g.Controls.Add(_chkGoster);

            // Its state is read when Bağlan is pressed and applied only at a successful connect:
            // checked stores the typed key for the profile, unchecked deletes any stored key.
            // ProfilDegisti sets it to match whether a key is stored.
            _chkSakla = new CheckBox { Text = "Bu bilgisayarda şifreli sakla", AutoSize = true,
                                        Location = new Point(96, y), Font = Tema.Normal };
            g.Controls.Add(_chkSakla);
            y += 26;

            _chkOtomatik = new CheckBox { Text = "Uygulama açılırken kendiliğinden bağlan",
                                           AutoSize = true, Location = new Point(16, y),
                                           Font = Tema.Normal };
            _chkOtomatik.CheckedChanged += (s, e) =>
            {
                // Prevents the load in AyarlariDoldur from saving the value it has just read; a
                // user click saves OtomatikBaglan at once, without the save button.
                if (_profilDolduruluyor) return;
                OtomatikKaydet();
            };
            g.Controls.Add(_chkOtomatik);
            y += 34;

            _btnBaglan = Tema.BirincilDugme("Bağlan", 120, 30);
            _btnBaglan.Location = new Point(16, y);
            _btnBaglan.Click += async (s, e) => await BaglanAsync();
            g.Controls.Add(_btnBaglan);

            _btnKes = Tema.IkincilDugme("Bağlantıyı kes", 130, 30);
            _btnKes.Location = new Point(144, y);
            // Closes the session and updates the status line only; the connection label and button
            // text change the next time OturumTazele is called.
            _btnKes.Click += (s, e) => { Oturum.Kapat(); Durum("Bağlantı kesildi.", ""); };
            g.Controls.Add(_btnKes);

            _btnTokenSil = Tema.TehlikeDugme("Saklanan anahtarı sil", 170, 30);
            _btnTokenSil.Location = new Point(282, y);
            _btnTokenSil.Click += (s, e) => TokenSil();
            g.Controls.Add(_btnTokenSil);
            y += 40;

            _lblBaglantiDurum = new Label { Text = "", AutoSize = false,
                                             Location = new Point(16, y), Size = new System.Drawing.Size(400, 40),
                                             Font = Tema.Normal, ForeColor = Tema.YaziSolgun };
            g.Controls.Add(_lblBaglantiDurum);
            y += 48;

            g.Controls.Add(new Label
            {
                Text = "Anahtar yalnızca bu bilgisayarda, Windows kullanıcı hesabına " +
                        "bağlı şifrelemeyle saklanır. Hiçbir sunucuya gönderilmez.",
                AutoSize = false, Location = new Point(16, y), Size = new System.Drawing.Size(400, 36),
                Font = Tema.Kucuk, ForeColor = Tema.YaziSolgun
            });
            y += 52;

            y = Baslik(g, "Veri klasörleri", y);
            var btnProfil = Tema.IkincilDugme("Profiller", 110, 26);
            btnProfil.Location = new Point(16, y);
            // The profiles folder is created if missing before it is opened, while the settings
            // file is opened only if it already exists (see KlasorAc and DosyaAc).
            btnProfil.Click += (s, e) => KlasorAc(AyarServisi.Ornek.ProfillerKlasoru());
            g.Controls.Add(btnProfil);
            var btnAyar = Tema.IkincilDugme("ayarlar.json", 120, 26);
            btnAyar.Location = new Point(134, y);
            btnAyar.Click += (s, e) => DosyaAc(AyarServisi.Ornek.DosyaYolu);
            g.Controls.Add(btnAyar);
            var btnLog = Tema.IkincilDugme("Loglar", 100, 26);
            btnLog.Location = new Point(262, y);
            btnLog.Click += (s, e) => KlasorAc(AyarServisi.Ornek.LoglarKlasoru());
            g.Controls.Add(btnLog);
            y += 34;

            g.Controls.Add(new Label
            {
                Text = "ayarlar.json elle de düzenlenebilir; dosya değişince uygulama kendiliğinden yeniden okur.",
                AutoSize = false, Location = new Point(16, y), Size = new System.Drawing.Size(400, 36),
                Font = Tema.Kucuk, ForeColor = Tema.YaziSolgun
            });

            return g;
        }

        Control UygulamaKarti()
        {
            var g = Kart(8, 0);
            int y = 8;

            y = Baslik(g, "Uygulama", y);

            // The value is saved only through the save button and is range-checked there. The
            // hint's 200 requests per minute is one request per 300 ms; 330 ms gives about 60000 /
            // 330 ≈ 181 requests per minute.
            y = Etiket(g, "İstekler arası bekleme (ms)", y);
            _txtBekleme = new TextBox { Location = new Point(16, y), Width = 100,
                                         Font = Tema.Normal, BorderStyle = BorderStyle.FixedSingle };
            g.Controls.Add(_txtBekleme);
            g.Controls.Add(new Label { Text = "Shopier sınırı dakikada 200 istek; 330 ms bu sınırın hemen altında.",
                                        AutoSize = false, Location = new Point(124, y + 3), Size = new System.Drawing.Size(330, 18),
                                        Font = Tema.Kucuk, ForeColor = Tema.YaziSolgun });
            y += 38;

            y = Etiket(g, "Otomatik yenileme (dakika, 0 = kapalı)", y);
            _txtYenileme = new TextBox { Location = new Point(16, y), Width = 100,
                                          Font = Tema.Normal, BorderStyle = BorderStyle.FixedSingle };
            g.Controls.Add(_txtYenileme);
            g.Controls.Add(new Label { Text = "Varyasyon ve finansal veriler bu aralıkta tazeleniyor. Toplu işlem sırasında tetiklenmez.",
                                        AutoSize = false, Location = new Point(124, y + 3), Size = new System.Drawing.Size(330, 32),
                                        Font = Tema.Kucuk, ForeColor = Tema.YaziSolgun });
            y += 42;

            _btnAyarKaydet = Tema.BirincilDugme("Ayarları kaydet", 150, 30);
            _btnAyarKaydet.Location = new Point(16, y);
            _btnAyarKaydet.Click += (s, e) => AyarlariKaydet();
            g.Controls.Add(_btnAyarKaydet);
            y += 44;

            y = Baslik(g, "Görsel bakımı", y);
            g.Controls.Add(new Label
            {
                Text = "Sunucudaki görsellerden hiçbir ürün tarafından kullanılmayanları bulur. " +
                        "Silme hemen yapılmaz: sahipsiz görülen dosya işaretlenir ve bekleme " +
                        "süresi geçtikten sonra silinebilir.",
                AutoSize = false, Location = new Point(16, y), Size = new System.Drawing.Size(400, 48),
                Font = Tema.Kucuk, ForeColor = Tema.YaziSolgun
            });
            y += 52;

            _btnBakimRapor = Tema.IkincilDugme("Durumu görüntüle", 150, 28);
            _btnBakimRapor.Location = new Point(16, y);
            _btnBakimRapor.Click += async (s, e) => await BakimAsync(false);
            g.Controls.Add(_btnBakimRapor);

            _btnBakimSil = Tema.TehlikeDugme("Süresi geçenleri sil", 170, 28);
            _btnBakimSil.Location = new Point(174, y);
            // Stays disabled until a report scan without a warning finds at least one file ready
            // for deletion (see BakimAsync).
            _btnBakimSil.Enabled = false;
            _btnBakimSil.Click += async (s, e) => await BakimAsync(true);
            g.Controls.Add(_btnBakimSil);

            var btnOnbellek = Tema.IkincilDugme("Görsel önbelleğini temizle", 200, 28);
            btnOnbellek.Location = new Point(16, y + 34);
            btnOnbellek.Click += (s, e) =>
            {
                // The returned byte count is shown in MB: 1,572,864 / 1,048,576 rounds to 1.5.
                long silinen = GorselOnbellek.Temizle();
                Durum("Yerel görsel önbelleği temizlendi: " + Math.Round(silinen / 1048576.0, 1) + " MB",
                      "basarili");
            };
            g.Controls.Add(btnOnbellek);
            y += 70;

            _lblBakim = new Label { Text = "", AutoSize = false, Location = new Point(16, y), Size = new System.Drawing.Size(400, 34),
                                     Font = Tema.Normal, ForeColor = Tema.YaziSolgun };
            g.Controls.Add(_lblBakim);
            y += 42;

            return g;
        }

        /// <summary>
        /// Adds a section heading at the left margin and returns the y for the next row, 28 px
        /// lower.
        /// </summary>
        static int Baslik(Control ana, string metin, int y)
        {
            ana.Controls.Add(new Label { Text = metin, AutoSize = true, Location = new Point(16, y),
                                          Font = Tema.BolumBasligi, ForeColor = Tema.Yazi });
            return y + 28;
        }

        /// <summary>
        /// Adds a small caption above a field and returns the y for the field itself, 18 px lower.
        /// </summary>
        static int Etiket(Control ana, string metin, int y)
        {
            ana.Controls.Add(new Label { Text = metin, AutoSize = true, Location = new Point(16, y),
                                          Font = Tema.Kucuk, ForeColor = Tema.YaziSolgun });
            return y + 18;
        }

        // ---------- veri ----------

        void AyarlariDoldur()
        {
            var ayar = AyarServisi.Ornek.Ayar;

            // Works on a copy, so inserting "varsayilan" for display never adds it to the saved
            // Profiller list.
            var profiller = new List<string>(ayar.Profiller);
            if (!profiller.Contains("varsayilan"))
                profiller.Insert(0, "varsayilan");

            _profilDolduruluyor = true;
            try
            {
                _cmbProfil.Items.Clear();
                foreach (var p in profiller) _cmbProfil.Items.Add(p);

                // Example: SonProfil "magaza2" not in the list gives IndexOf -1, so index 0 is
                // selected, which is "varsayilan" whenever it had to be inserted at the front.
                string secim = string.IsNullOrWhiteSpace(ayar.SonProfil)
                    ? "varsayilan" : ayar.SonProfil;
                int dizin = _cmbProfil.Items.IndexOf(secim);
                _cmbProfil.SelectedIndex = dizin >= 0 ? dizin : 0;
            }
            finally { _profilDolduruluyor = false; }

            _profilDolduruluyor = true;
            // Guarded as well, so setting the checkbox from settings does not call OtomatikKaydet.
            try { _chkOtomatik.Checked = ayar.OtomatikBaglan; }
            finally { _profilDolduruluyor = false; }

            _txtBekleme.Text = ayar.Api.IsteklerArasiMs.ToString();
            _txtYenileme.Text = ayar.AynaYenilemeDakika.ToString();

            // Called explicitly because the guarded selection above suppressed the handler; this
            // loads the key and labels for the chosen profile exactly once.
            ProfilDegisti();
        }

        /// <summary>Profil değişince o profilin kayıtlı anahtarını göster.</summary>
        void ProfilDegisti()
        {
            // A null result means no stored key; it is treated as empty, which clears the field,
            // unchecks saving, disables the delete-key button and shows the "no key" text.
            // Otherwise the label shows only the Koruma.Maskele form of the key.
            var pat = TokenDepo.Oku(SeciliProfil());
            _txtPat.Text = pat ?? "";
            _chkSakla.Checked = !string.IsNullOrEmpty(pat);
            _btnTokenSil.Enabled = !string.IsNullOrEmpty(pat);
            _lblBaglantiDurum.Text = string.IsNullOrEmpty(pat)
                ? "Bu profil için saklanan anahtar yok."
                : "Saklanan anahtar: " + Koruma.Maskele(pat);
            _lblBaglantiDurum.ForeColor = Tema.YaziSolgun;
        }

        string SeciliProfil()
        {
            // Convert.ToString returns an empty string for a null SelectedItem, so an empty combo
            // still resolves to "varsayilan"; the name is trimmed before use as a TokenDepo key
            // and folder name.
            var s = Convert.ToString(_cmbProfil.SelectedItem);
            return string.IsNullOrWhiteSpace(s) ? "varsayilan" : s.Trim();
        }

        void ProfilEkle()
        {
            string ad = _txtYeniProfil.Text.Trim();
            if (ad.Length == 0) return;
            // Items.IndexOf compares strings exactly, so names differing only in letter case count
            // as different profiles.
            if (_cmbProfil.Items.IndexOf(ad) >= 0)
            {
                Durum("Bu profil zaten var.", "uyari");
                return;
            }
            _cmbProfil.Items.Add(ad);
            // Selecting the new item with the guard flag off fires ProfilDegisti, so the key field
            // switches to whatever TokenDepo holds for the new name, normally nothing.
            _cmbProfil.SelectedItem = ad;
            _txtYeniProfil.Clear();

            var servis = AyarServisi.Ornek;
            // The profile is persisted immediately, even before any successful connect, so it
            // survives a restart.
            if (!servis.Ayar.Profiller.Contains(ad)) servis.Ayar.Profiller.Add(ad);
            servis.Kaydet();
            Durum("Profil eklendi: " + ad, "basarili");
        }

        /// <summary>
        /// Profili <b>dosyayla birlikte</b> siler.
        ///
        /// Silme geri alınamaz ve o profilin İÇİNDEKİ AYNA + SİPARİŞ GEÇMİŞİ de gider.
        /// Bunu kullanıcı bilmeden yapmaz: açıkça sorar.
        /// </summary>
        void ProfilSil()
        {
            string profil = SeciliProfil();
            // "varsayilan" is always present in the list (AyarlariDoldur inserts it), so it is
            // never removed.
            if (profil == "varsayilan")
            {
                Durum("Varsayılan profil silinemez.", "uyari");
                return;
            }

            var oturum = Oturum.Etkin;
            // Refuses while this profile's session is open, since its folder would be deleted
            // underneath it; another profile's open session does not block.
            if (oturum != null && oturum.Acik && oturum.Profil == profil)
            {
                Durum("Bu profil şu anda açık. Önce bağlantıyı kes.", "uyari");
                return;
            }

            // The profile name is used directly as the folder name under the profiles folder.
            string yol = Path.Combine(AyarServisi.Ornek.ProfillerKlasoru(), profil);
            bool dosyaVar = Directory.Exists(yol);

            var cevap = MessageBox.Show(
                "\"" + profil + "\" profili silinecek.\r\n\r\n" +
                (dosyaVar
                    ? "Bu profilin TÜM yerel verisi silinir: ürün ve sipariş aynası, " +
                      "saklanan erişim anahtarı, işlem kayıtları.\r\n\r\n" +
                      "Shopier'deki verilere dokunulmaz."
                    : "Bu profil için kayıtlı veri bulunamadı.") +
                "\r\n\r\nGeri alınamaz. Devam edilsin mi?",
                "Profili sil", MessageBoxButtons.YesNo, MessageBoxIcon.Warning,
                MessageBoxDefaultButton.Button2);
            if (cevap != DialogResult.Yes) return;

            if (dosyaVar)
            {
                // Recursive delete. On failure the method returns before the key, settings or list
                // are touched, so the profile stays fully listed and usable rather than
                // half-removed.
                try { Directory.Delete(yol, true); }
                catch (Exception ex)
                {
                    Durum("Profil klasörü silinemedi: " + ex.Message, "hata");
                    MessageBox.Show("Klasör silinemedi:\r\n" + yol + "\r\n\r\n" + ex.Message +
                        "\r\n\r\nDosya başka bir program tarafından kullanılıyor olabilir. " +
                        "Profil listeden KALDIRILMADI.",
                        "Silinemedi", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }
            }

            // Anahtarı da sil: yalnız veritabanı gitse de kimlik kasada kalırdı.
            try { TokenDepo.Sil(profil); } catch (Exception) { }

            var servis = AyarServisi.Ornek;
            servis.Ayar.Profiller.Remove(profil);
            // A removed last-used profile falls back to "varsayilan" for the next start.
            if (servis.Ayar.SonProfil == profil) servis.Ayar.SonProfil = "varsayilan";
            servis.Kaydet();

            // The combo is rebuilt under the guard, then ProfilDegisti is called once for the new
            // selection at index 0.
            _profilDolduruluyor = true;
            try
            {
                _cmbProfil.Items.Remove(profil);
                if (_cmbProfil.Items.Count == 0) _cmbProfil.Items.Add("varsayilan");
                _cmbProfil.SelectedIndex = 0;
            }
            finally { _profilDolduruluyor = false; }

            ProfilDegisti();
            Durum("Profil silindi: " + profil, "basarili");
        }

        void OtomatikKaydet()
        {
            var servis = AyarServisi.Ornek;
            servis.Ayar.OtomatikBaglan = _chkOtomatik.Checked;
            servis.Kaydet();
        }

        void AyarlariKaydet()
        {
            var servis = AyarServisi.Ornek;

            int bekleme;
            // Both fields are validated before anything is written, so an invalid second value
            // leaves the first unsaved as well. Example: waiting "abc", "-1" or "10001" is
            // rejected; "330" passes.
            if (!int.TryParse(_txtBekleme.Text.Trim(), out bekleme) || bekleme < 0 || bekleme > 10000)
            {
                Durum("Bekleme değeri 0 ile 10000 arasında bir sayı olmalı.", "hata");
                return;
            }
            int yenileme;
            if (!int.TryParse(_txtYenileme.Text.Trim(), out yenileme) || yenileme < 0 || yenileme > 1440)
            {
                Durum("Otomatik yenileme 0 ile 1440 arasında bir sayı olmalı (0 = kapalı).", "hata");
                return;
            }
            // 5 dakikadan sık yenileme istek sınırını boşa harcar.
            if (yenileme > 0 && yenileme < 5)
            {
                Durum("Otomatik yenileme en az 5 dakika olmalı; daha sık yenilemek istek sınırını boşa harcar.",
                      "hata");
                return;
            }

            servis.Ayar.Api.IsteklerArasiMs = bekleme;
            servis.Ayar.AynaYenilemeDakika = yenileme;
            servis.Kaydet();
            // The message states that the new waiting value applies from the next connect; the
            // panel itself does not push it into an open session.
            Durum("Ayarlar kaydedildi. Bekleme değeri sonraki bağlantıda geçerli olur.", "basarili");
        }

        void TokenSil()
        {
            string profil = SeciliProfil();
            // No default button is set, so Yes is the default here, unlike profile deletion.
            if (MessageBox.Show("\"" + profil + "\" profili için saklanan anahtar silinecek. Devam?",
                                "Anahtarı sil", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
                return;
            TokenDepo.Sil(profil);
            _txtPat.Clear();
            _chkSakla.Checked = false;
            // Clearing the field and checkbox first, then re-reading through ProfilDegisti, resets
            // the label and disables the delete-key button when nothing is stored.
            ProfilDegisti();
            Durum("Saklanan anahtar silindi.", "basarili");
        }

        /// <summary>
        /// Açılışta kendiliğinden bağlanılacak mı: otomatik bağlan açık ve seçili
        /// profil için saklanan anahtar varsa evet.
        /// </summary>
        public bool AcilistaBaglanacakMi()
        {
            // Uses the same two checks as AcilistaBaglanAsync, so a caller can ask before
            // attempting the connect.
            if (!AyarServisi.Ornek.Ayar.OtomatikBaglan) return false;
            return TokenDepo.Var(SeciliProfil());
        }

        public async Task AcilistaBaglanAsync()
        {
            if (!AyarServisi.Ornek.Ayar.OtomatikBaglan) return;
            if (!TokenDepo.Var(SeciliProfil())) return;
            // Connects with the key that ProfilDegisti loaded into the text box. Silent mode means
            // a failure appears only in the status line, without a message box.
            await BaglanAsync(true);
        }

        async Task BaglanAsync(bool sessiz = false)
        {
            // The text box is the only source of the key: a typed key is used even if it differs
            // from the stored one.
            string pat = _txtPat.Text.Trim();
            if (pat.Length == 0)
            {
                Durum("Erişim anahtarı girilmedi.", "uyari");
                return;
            }
            string profil = SeciliProfil();
            // Read before AcAsync: closing an open session refills the box from the stored key.
            bool sakla = _chkSakla.Checked;

            _btnBaglan.Enabled = false;
            Durum("Bağlanılıyor...", "");
            try
            {
                // A null result means success; any other string is the error text shown to the
                // user.
                string hata = await Oturum.AcAsync(pat, profil);
                if (hata != null)
                {
                    Durum("Bağlanamadı: " + hata, "hata");
                    if (!sessiz)
                        MessageBox.Show(hata, "Bağlantı hatası", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }

                // Storing or deleting happens only after authentication succeeded, so a rejected
                // key is never saved, and a successful connect with saving unchecked removes any
                // previously stored key.
                _chkSakla.Checked = sakla;
                if (sakla) TokenDepo.Kaydet(pat, profil);
                else TokenDepo.Sil(profil);

                // Profil, kimlik doğrulanınca (yani çalıştığı biliniyorken) saklanır.
                var servis = AyarServisi.Ornek;
                // "varsayilan" is never added to the saved list because AyarlariDoldur adds it for
                // display.
                if (!servis.Ayar.Profiller.Contains(profil) && profil != "varsayilan")
                    servis.Ayar.Profiller.Add(profil);
                servis.Kaydet();

                Durum("Bağlandı: " + Oturum.Etkin.GosterimAdi, "basarili");
                BaglantiKuruldu?.Invoke(this, EventArgs.Empty);
            }
            finally { _btnBaglan.Enabled = true; }
        }

        /// <summary>
        /// Public so that the state can be refreshed from outside this panel. When no session is
        /// open, the label falls back to the selected profile's stored-key text and the button
        /// reads "Bağlan".
        /// </summary>
        public void OturumTazele()
        {
            bool acik = Oturum.Etkin != null && Oturum.Etkin.Acik;
            _btnKes.Enabled = acik;
            _btnBaglan.Text = acik ? "Yeniden bağlan" : "Bağlan";
            if (acik)
            {
                _lblBaglantiDurum.Text = "Bağlı: " + Oturum.Etkin.GosterimAdi +
                                          "\r\nhesap kimliği: " + Oturum.Etkin.HesapKimligi;
                _lblBaglantiDurum.ForeColor = Tema.Basarili;
            }
            else ProfilDegisti();
        }

        // ---------- görsel bakımı ----------

        async Task BakimAsync(bool sil)
        {
            var oturum = Oturum.Etkin;
            if (oturum == null || !oturum.Acik)
            {
                Durum("Bağlantı yok.", "hata");
                return;
            }
            // A non-null YapilandirmaSorunu result is a message explaining why maintenance cannot
            // run; it is shown and nothing is scanned.
            var servis = new BakimServisi(null);
            string sorun = servis.YapilandirmaSorunu();
            if (sorun != null)
            {
                Durum(sorun, "hata");
                return;
            }

            // Only the delete run asks for confirmation, with No as the default; the report run
            // changes nothing on the server.
            if (sil)
            {
                var cevap = MessageBox.Show(
                    "Süresi geçmiş sahipsiz görseller sunucudan SİLİNECEK.\r\n\r\n" +
                    "Silme geri alınamaz. Listenin doğru olması için ürün aynasının " +
                    "güncel olması gerekir — son senkrondan sonra Shopier panelinden " +
                    "ürün eklediysen önce Ürünler bölümünde tam senkron yap.\r\n\r\n" +
                    "Devam edilsin mi?",
                    "Görselleri sil", MessageBoxButtons.YesNo, MessageBoxIcon.Warning,
                    MessageBoxDefaultButton.Button2);
                if (cevap != DialogResult.Yes) return;
            }

            _btnBakimRapor.Enabled = false;
            // Both buttons are disabled for the run. Only the report button is re-enabled in
            // finally; the delete button is re-enabled only when a warning-free run reports files
            // ready for deletion.
            _btnBakimSil.Enabled = false;
            Durum(sil ? "Siliniyor..." : "Sunucu taranıyor...", "");
            try
            {
                // Kullanımda olan adresleri YEREL aynadan — ürün listesini baştan çekmeye gerek yok.
                var depo = new UrunDepo(oturum.Db);
                // The in-use addresses come from the product copy stored in the open session's
                // database, so no products are fetched from the server here.
                var kullanimda = BakimServisi.KullanimdakiAdresler(depo);
                var sonuc = await servis.CalistirAsync(kullanimda, sil);

                if (!sonuc.Basarili)
                {
                    Durum("Bakım başarısız: " + sonuc.Hata, "hata");
                    _lblBakim.Text = "";
                    return;
                }

                // Example: Toplam 120, Kullanimda 100, Sahipsiz 20, SilmeyeHazir 5, Silinen 0
                // gives "120 dosya · 100 kullanımda · 20 sahipsiz · 5 silmeye hazır", then the
                // waiting-period line because nothing was deleted and orphans exist.
                var satir = new System.Text.StringBuilder();
                satir.Append(sonuc.Toplam).Append(" dosya  ·  ")
                     .Append(sonuc.Kullanimda).Append(" kullanımda  ·  ")
                     .Append(sonuc.Sahipsiz).Append(" sahipsiz");
                if (sonuc.SilmeyeHazir > 0) satir.Append("  ·  ").Append(sonuc.SilmeyeHazir).Append(" silmeye hazır");
                if (sonuc.Silinen > 0)
                    satir.Append("\r\n").Append(sonuc.Silinen).Append(" dosya silindi, ")
                         .Append(Math.Round(sonuc.BosalanBayt / 1048576.0, 1)).Append(" MB boşaldı.");
                else if (sonuc.Sahipsiz > 0)
                    satir.Append("\r\nBekleme süresi ").Append(sonuc.BeklemeGun)
                         .Append(" gün; süresi gelmeyenler silinmiyor.");
                if (!string.IsNullOrEmpty(sonuc.Not)) satir.Append("\r\n").Append(sonuc.Not);

                // Uyarı hem etikette hem açılır pencerede gösterilir.
                if (!string.IsNullOrEmpty(sonuc.Uyari))
                {
                    // On a warning the method returns before enabling the delete button, so
                    // deletion requires a warning-free scan.
                    _lblBakim.Text = satir + "\r\n" + sonuc.Uyari;
                    _lblBakim.ForeColor = Tema.Uyari;
                    MessageBox.Show(sonuc.Uyari, "Görsel bakımı",
                        MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    Durum("Bakım tamamlandı, dikkat edilmesi gereken durum var.", "uyari");
                    return;
                }

                _lblBakim.Text = satir.ToString();
                // Any orphaned files turn the result amber even when nothing is ready for deletion
                // yet; zero orphans shows success colour.
                _lblBakim.ForeColor = sonuc.Sahipsiz > 0 ? Tema.Uyari : Tema.Basarili;
                _btnBakimSil.Enabled = sonuc.SilmeyeHazir > 0;
                Durum(sil ? "Bakım tamamlandı." : "Tarama tamamlandı (" + sonuc.BildirilenAdres + " kullanımda adres bildirildi).", "basarili");
            }
            catch (Exception ex)
            {
                // An exception leaves the maintenance label unchanged and the delete button
                // disabled.
                Durum("Bakım hatası: " + ex.Message, "hata");
            }
            finally
            {
                _btnBakimRapor.Enabled = true;
            }
        }

        void Durum(string mesaj, string tur = "")
        {
            // Every status update goes through UiYardimci.Guvenli with this control. The kind
            // string chooses the colour through Tema.DurumRengi; the kinds used here are "",
            // "uyari", "hata" and "basarili".
            UiYardimci.Guvenli(this, () =>
            {
                _lblDurum.Text = mesaj;
                _lblDurum.ForeColor = Tema.DurumRengi(tur);
            });
        }

        void KlasorAc(string yol)
        {
            try
            {
                // Creating the folder first means a folder that does not exist yet still opens,
                // empty, instead of failing; the path is quoted so spaces do not split it.
                Directory.CreateDirectory(yol);
                System.Diagnostics.Process.Start("explorer.exe", "\"" + yol + "\"");
            }
            catch (Exception ex) { Durum("Klasör açılamadı: " + ex.Message, "hata"); }
        }

        void DosyaAc(string yol)
        {
            try
            {
                // A missing file is reported as a warning rather than created; UseShellExecute
                // opens it with the program associated with its extension.
                if (!File.Exists(yol)) { Durum("Dosya henüz oluşmadı: " + yol, "uyari"); return; }
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                { FileName = yol, UseShellExecute = true });
            }
            catch (Exception ex) { Durum("Dosya açılamadı: " + ex.Message, "hata"); }
        }
    }
}
