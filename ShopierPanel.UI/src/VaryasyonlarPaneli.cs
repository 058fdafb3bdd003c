/*
 * Runs an admin panel with two linked grids: variations on the left and the options of the
 * selected variation on the right. Variations come either from the local mirror (AynaDepo) on
 * first open or from the API through YenileAsync, which also rewrites the mirror. Doldur then
 * rebuilds the left grid and starts loading options for the selected row. Every add, rename and
 * delete calls the API through the active Oturum, reports through Durum, and reloads the affected
 * list on success. DugmeDurumu is the one place that recomputes which buttons and inputs are
 * enabled, and it runs after nearly every change of session, selection, text or request.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Forms;
using ShopierPanel.Api.Modeller;
using ShopierPanel.Lisans;
using ShopierPanel.Veri;

namespace ShopierPanel.UI
{
    public class VaryasyonlarPaneli : UserControl
    {
        private DataGridView _izgara;
        private Button _btnYenile;
        private Button _btnEkle;
        private Button _btnAdDegistir;
        private Button _btnSil;
        private TextBox _txtYeniAd;
        private Label _lblDurum;
        private Label _lblSinir;
        /// <summary>
        /// Set while Doldur rebuilds the left grid, so the SelectionChanged handler ignores the
        /// events that clearing and adding rows raise.
        /// </summary>
        private bool _dolduruluyor;

        /// <summary>
        /// Holds the variations currently shown, in grid order; BolumAcildi treats an empty list as
        /// nothing loaded yet.
        /// </summary>
        private readonly List<Varyasyon> _kayitlar = new List<Varyasyon>();
        /// <summary>
        /// Holds the options of the variation selected on the left; it is cleared before every
        /// load, so it never mixes options of two variations.
        /// </summary>
        private readonly List<VaryasyonSecimi> _secimler = new List<VaryasyonSecimi>();
        /// <summary>
        /// Counts option loads; a load whose number is no longer current drops its response.
        /// </summary>
        private int _secimIstek;
        private DataGridView _secimIzgara;
        private Button _btnSecimEkle;
        private Button _btnSecimAd;
        private Button _btnSecimSil;
        private TextBox _txtSecimAd;
        private Label _lblSecimBaslik;
        private Label _lblSecimNot;

        public VaryasyonlarPaneli()
        {
            BackColor = Tema.Zemin;
            Padding = new Padding(16);
            KurYerlesim();
            // Runs after KurYerlesim because it sets _btnYenile.Enabled without a null check; with
            // no open session it also clears the lists and shows the disconnected status.
            OturumTazele();
        }

        private void KurYerlesim()
        {
            Panel ust = new Panel { Dock = DockStyle.Top, Height = 84, BackColor = Tema.Zemin };
            ust.Controls.Add(new Label
            {
                Text = "Solda ana varyasyonlar (Beden, Renk), sağda seçilenin altındaki seçenekler (S, M, L, XL).",
                AutoSize = true,
                Location = new Point(2, 0),
                Font = Tema.Kucuk,
                ForeColor = Tema.YaziSolgun
            });

            _btnYenile = Tema.IkincilDugme("Yenile", 100, 30);
            _btnYenile.Location = new Point(0, 22);
            // The lambda awaits YenileAsync, which catches API errors itself and reports them in
            // the status bar.
            _btnYenile.Click += async (s, e) => await YenileAsync();

            Label lbl = new Label
            {
                Text = "Varyasyon adı",
                AutoSize = true,
                Location = new Point(0, 60),
                Font = Tema.Normal,
                ForeColor = Tema.YaziSolgun
            };
            _txtYeniAd = new TextBox
            {
                Location = new Point(96, 57),
                Width = 220,
                Font = Tema.Normal,
                BorderStyle = BorderStyle.FixedSingle
            };
            // Recomputes button states on each keystroke, so Ekle is enabled only while the
            // trimmed name is non-empty and a session is open.
            _txtYeniAd.TextChanged += (s, e) => DugmeDurumu();

            _btnEkle = Tema.BirincilDugme("Ekle", 90, 26);
            _btnEkle.Location = new Point(324, 56);
            _btnEkle.Click += async (s, e) => await EkleAsync();

            _btnAdDegistir = Tema.IkincilDugme("Seçilinin adını değiştir", 180, 26);
            _btnAdDegistir.Location = new Point(422, 56);
            _btnAdDegistir.Click += async (s, e) => await AdDegistirAsync();

            _btnSil = Tema.TehlikeDugme("Seçiliyi sil", 120, 26);
            _btnSil.Location = new Point(610, 56);
            _btnSil.Click += async (s, e) => await SilAsync();

            // Stays empty unless Doldur finds more than two variations.
            _lblSinir = new Label
            {
                Text = "",
                AutoSize = true,
                Location = new Point(112, 28),
                Font = Tema.Normal,
                ForeColor = Tema.Uyari
            };

            ust.Controls.AddRange(new Control[] { _btnYenile, _lblSinir, lbl, _txtYeniAd, _btnEkle, _btnAdDegistir, _btnSil });

            TableLayoutPanel govde = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 2,
                RowCount = 1,
                BackColor = Tema.Zemin
            };
            // The body is split 48/52 per cent between the variation grid and the options card.
            govde.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 48f));
            govde.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 52f));

            Panel sol = new Panel
            {
                Dock = DockStyle.Fill,
                BackColor = Tema.Kart,
                Padding = new Padding(1),
                Margin = new Padding(0, 0, 8, 0)
            };
            _izgara = new DataGridView
            {
                Dock = DockStyle.Fill,
                AllowUserToAddRows = false,
                AllowUserToDeleteRows = false,
                ReadOnly = true,
                SelectionMode = DataGridViewSelectionMode.FullRowSelect,
                MultiSelect = false,
                AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill
            };
            // FillWeight values are relative: 26, 50 and 24 give the columns roughly a quarter, a
            // half and a quarter of the width.
            _izgara.Columns.Add(new DataGridViewTextBoxColumn { Name = "id", HeaderText = "Kimlik", FillWeight = 26 });
            _izgara.Columns.Add(new DataGridViewTextBoxColumn { Name = "baslik", HeaderText = "Varyasyon adı", FillWeight = 50 });
            _izgara.Columns.Add(new DataGridViewTextBoxColumn { Name = "yerlesim", HeaderText = "Sıra", FillWeight = 24 });
            Tema.Izgara(_izgara);
            // Selection changes on the left reload the options; the _dolduruluyor guard skips the
            // burst of events raised while Doldur clears and re-adds rows, and Doldur starts the
            // load itself afterwards.
            _izgara.SelectionChanged += async (s, e) =>
            {
                if (_dolduruluyor) return;
                DugmeDurumu();
                await SecimleriYukleAsync();
            };
            // Double-clicking a row opens the same rename flow as the button, including the
            // licence check.
            _izgara.CellDoubleClick += async (s, e) => await AdDegistirAsync();
            sol.Controls.Add(_izgara);

            govde.Controls.Add(sol, 0, 0);
            govde.Controls.Add(SecimKarti(), 1, 0);

            Panel alt = new Panel { Dock = DockStyle.Bottom, Height = 30, BackColor = Tema.Zemin };
            _lblDurum = new Label
            {
                Text = "Bağlı değil.",
                Dock = DockStyle.Fill,
                Font = Tema.Normal,
                ForeColor = Tema.YaziSolgun
            };
            alt.Controls.Add(_lblDurum);

            // Docking is laid out in reverse order of addition, so ust takes the top, alt the
            // bottom, and govde, added first, fills what is left.
            Controls.Add(govde);
            Controls.Add(alt);
            Controls.Add(ust);
        }

        /// <summary>
        /// Builds the right-hand card for the options of the selected variation, stores its inputs
        /// in the _secim fields, and returns the card for KurYerlesim to place in the second
        /// column.
        /// </summary>
        private Control SecimKarti()
        {
            Panel kart = new Panel
            {
                Dock = DockStyle.Fill,
                BackColor = Tema.Kart,
                Padding = new Padding(14),
                Margin = new Padding(8, 0, 0, 0)
            };
            kart.Paint += (s, e) =>
            {
                using (Pen kalem = new Pen(Tema.Cizgi))
                {
                    // DrawRectangle covers width + 1 pixels, so subtracting 1 keeps the right and
                    // bottom border lines inside the panel.
                    e.Graphics.DrawRectangle(kalem, 0, 0, kart.Width - 1, kart.Height - 1);
                }
            };

            Panel ust = new Panel { Dock = DockStyle.Top, Height = 96, BackColor = Tema.Kart };
            _lblSecimBaslik = new Label
            {
                Text = "Seçenekler",
                AutoSize = true,
                Location = new Point(2, 0),
                Font = Tema.BolumBasligi,
                ForeColor = Tema.Yazi
            };
            _lblSecimNot = new Label
            {
                Text = "Soldan bir varyasyon seç.",
                AutoSize = false,
                Location = new Point(3, 24),
                Size = new Size(460, 18),
                Font = Tema.Kucuk,
                ForeColor = Tema.YaziSolgun
            };

            _txtSecimAd = new TextBox
            {
                Location = new Point(2, 50),
                Width = 140,
                Font = Tema.Normal,
                BorderStyle = BorderStyle.FixedSingle
            };
            // Same re-check as the variation name box; the option inputs also need a variation
            // selected on the left.
            _txtSecimAd.TextChanged += (s, e) => DugmeDurumu();

            _btnSecimEkle = Tema.BirincilDugme("Seçenek ekle", 112, 26);
            _btnSecimEkle.Location = new Point(148, 49);
            _btnSecimEkle.Click += async (s, e) => await SecimEkleAsync();

            _btnSecimAd = Tema.IkincilDugme("Adını değiştir", 116, 26);
            _btnSecimAd.Location = new Point(266, 49);
            _btnSecimAd.Click += async (s, e) => await SecimAdDegistirAsync();

            _btnSecimSil = Tema.TehlikeDugme("Sil", 60, 26);
            _btnSecimSil.Location = new Point(388, 49);
            _btnSecimSil.Click += async (s, e) => await SecimSilAsync();

            ust.Controls.AddRange(new Control[] { _lblSecimBaslik, _lblSecimNot, _txtSecimAd, _btnSecimEkle, _btnSecimAd, _btnSecimSil });

            _secimIzgara = new DataGridView
            {
                Dock = DockStyle.Fill,
                AllowUserToAddRows = false,
                AllowUserToDeleteRows = false,
                ReadOnly = true,
                SelectionMode = DataGridViewSelectionMode.FullRowSelect,
                MultiSelect = false,
                AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill
            };
            _secimIzgara.Columns.Add(new DataGridViewTextBoxColumn { Name = "id", HeaderText = "Kimlik", FillWeight = 40 });
            _secimIzgara.Columns.Add(new DataGridViewTextBoxColumn { Name = "baslik", HeaderText = "Seçenek", FillWeight = 60 });
            Tema.Izgara(_secimIzgara);
            // Option selection only changes button states; it loads nothing.
            _secimIzgara.SelectionChanged += (s, e) => DugmeDurumu();
            _secimIzgara.CellDoubleClick += async (s, e) => await SecimAdDegistirAsync();

            kart.Controls.Add(_secimIzgara);
            // The grid is added before the header panel so that, with reverse-order docking, the
            // header claims the top first and the grid fills the rest.
            kart.Controls.Add(ust);
            return kart;
        }

        /// <summary>
        /// Returns the option object stored in the selected row's Tag, or null when the grid is not
        /// built yet or nothing is selected.
        /// </summary>
        private VaryasyonSecimi SeciliSecim()
        {
            if (_secimIzgara == null || _secimIzgara.SelectedRows.Count == 0) return null;
            return _secimIzgara.SelectedRows[0].Tag as VaryasyonSecimi;
        }

        /// <summary>
        /// Reloads the right grid for the variation selected on the left, reading the selection at
        /// call time rather than taking it as a parameter.
        /// </summary>
        private async Task SecimleriYukleAsync()
        {
            Oturum o = Oturum.Etkin;
            Varyasyon secili = SeciliKayit();
            int istek = ++_secimIstek;
            // Both lists are emptied before any check, so a closed session or missing selection
            // leaves the right side blank instead of showing the previous variation's options.
            _secimler.Clear();
            _secimIzgara.Rows.Clear();

            if (o == null || !o.Acik || secili == null)
            {
                _lblSecimBaslik.Text = "Seçenekler";
                _lblSecimNot.Text = "Soldan bir varyasyon seç.";
                _lblSecimNot.ForeColor = Tema.YaziSolgun;
                DugmeDurumu();
                return;
            }

            _lblSecimBaslik.Text = "Seçenekler — " + secili.Baslik;
            _lblSecimNot.Text = "Yükleniyor...";
            _lblSecimNot.ForeColor = Tema.YaziSolgun;

            try
            {
                // Requests page 1 with 50 items per page; options beyond the first 50 are not
                // fetched.
                Sonuc<List<VaryasyonSecimi>> sonuc = await o.Api.SecimleriListeleAsync(secili.Id, 1, 50);
                if (istek != _secimIstek) return;
                if (!sonuc.Basarili)
                {
                    _lblSecimNot.Text = "Alınamadı: " + sonuc.HataMetni;
                    _lblSecimNot.ForeColor = Tema.Hata;
                    DugmeDurumu();
                    return;
                }
                // A successful result with null data is treated as no options.
                if (sonuc.Veri != null) _secimler.AddRange(sonuc.Veri);

                foreach (VaryasyonSecimi secim in _secimler)
                {
                    // Each row's Tag keeps the option object, so SeciliSecim can read it back
                    // without a lookup by id.
                    int i = _secimIzgara.Rows.Add(secim.Id, secim.Baslik);
                    _secimIzgara.Rows[i].Tag = secim;
                }
                _lblSecimNot.Text = _secimler.Count == 0
                    ? "Seçenek yok. Aşağıdan ekleyebilirsin."
                    : _secimler.Count + " seçenek";
                _lblSecimNot.ForeColor = Tema.YaziSolgun;
            }
            catch (Exception ex)
            {
                // Errors go to the card's note label, not the bottom status bar, so they stay next
                // to the list they concern.
                if (istek != _secimIstek) return;
                _lblSecimNot.Text = "Hata: " + ex.Message;
                _lblSecimNot.ForeColor = Tema.Hata;
            }
            finally
            {
                DugmeDurumu();
            }
        }

        /// <summary>
        /// Creates an option under the selected variation from the trimmed text box value; a closed
        /// session, missing selection or empty name returns without any message.
        /// </summary>
        private async Task SecimEkleAsync()
        {
            Oturum o = Oturum.Etkin;
            Varyasyon varyasyon = SeciliKayit();
            if (o == null || !o.Acik || varyasyon == null) return;
            string ad = _txtSecimAd.Text.Trim();
            if (ad.Length == 0) return;

            // Only this button is disabled during the call; the finally block hands the final
            // state back to DugmeDurumu.
            _btnSecimEkle.Enabled = false;
            Durum("Seçenek ekleniyor...");
            try
            {
                Sonuc<VaryasyonSecimi> sonuc = await o.Api.SecimOlusturAsync(varyasyon.Id, ad);
                if (!sonuc.Basarili)
                {
                    Durum("Seçenek eklenemedi: " + sonuc.HataMetni, "hata");
                    return;
                }
                // The box is cleared only on success, so a failed name stays for another try;
                // clearing also disables the button again through TextChanged.
                _txtSecimAd.Clear();
                Durum("Seçenek eklendi: " + varyasyon.Baslik + " → " + ad, "basarili");
                // Only the option list is reloaded; the variation list and the mirror are left
                // untouched.
                await SecimleriYukleAsync();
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

        private async Task SecimAdDegistirAsync()
        {
            Oturum o = Oturum.Etkin;
            Varyasyon varyasyon = SeciliKayit();
            VaryasyonSecimi secim = SeciliSecim();
            if (o == null || !o.Acik || varyasyon == null || secim == null) return;

            // Asks for a new name seeded with the current one; a cancelled dialog gives null and
            // ends the flow.
            string yeni = MetinSor("Seçenek adını değiştir", "Yeni ad:", secim.Baslik);
            if (yeni == null) return;
            yeni = yeni.Trim();
            // A trimmed empty or unchanged name sends nothing: for an option named "M", entering "
            // M " trims to "M", equals the current name and returns.
            if (yeni.Length == 0 || yeni == secim.Baslik) return;

            _btnSecimAd.Enabled = false;
            Durum("Güncelleniyor...");
            try
            {
                Sonuc<VaryasyonSecimi> sonuc = await o.Api.SecimGuncelleAsync(secim.Id, yeni);
                if (!sonuc.Basarili)
                {
                    Durum("Güncellenemedi: " + sonuc.HataMetni, "hata");
                    return;
                }
                // secim still holds the old name here, which the message shows on the left of the
                // arrow.
                Durum("Güncellendi: " + secim.Baslik + " → " + yeni, "basarili");
                await SecimleriYukleAsync();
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

        private async Task SecimSilAsync()
        {
            Oturum o = Oturum.Etkin;
            Varyasyon varyasyon = SeciliKayit();
            VaryasyonSecimi secim = SeciliSecim();
            if (o == null || !o.Acik || varyasyon == null || secim == null) return;

            // The No button is the default, so pressing Enter cancels; unlike variation deletion
            // there is no licence check and no second name check.
            DialogResult yanit = MessageBox.Show(
                "\"" + secim.Baslik + "\" seçeneği silinecek.\r\n\r\nDİKKAT: " +
                "Bu seçimi kullanan ürün varyantlarının ne olacağı test edilmedi ve geri alma yolu yok.\r\n\r\nDevam?",
                "Seçenek sil", MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2);
            if (yanit != DialogResult.Yes) return;

            _btnSecimSil.Enabled = false;
            Durum("Siliniyor...");
            try
            {
                Sonuc<bool> sonuc = await o.Api.SecimSilAsync(secim.Id);
                if (!sonuc.Basarili)
                {
                    Durum("Silinemedi: " + sonuc.HataMetni, "hata");
                    return;
                }
                Durum("Silindi: " + secim.Baslik, "basarili");
                await SecimleriYukleAsync();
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

        /// <summary>
        /// Fills the panel from the local mirror without a network call; returns false when the
        /// session is closed or the mirror has no variations, which tells BolumAcildi to fetch from
        /// the API instead.
        /// </summary>
        private bool AynadanYukle()
        {
            Oturum o = Oturum.Etkin;
            if (o == null || !o.Acik) return false;
            AynaDepo ayna = new AynaDepo(o.Db);
            List<Varyasyon> yerel = ayna.VaryasyonlariOku();
            if (yerel.Count == 0) return false;

            _kayitlar.Clear();
            _kayitlar.AddRange(yerel);
            Doldur();
            // Reads the sync record under the same key YenileAsync writes, so the status can show
            // how old the mirrored list is; with 12 mirrored variations it starts "12 varyasyon ·
            // ayna".
            SenkronKaydi zaman = ayna.ZamanOku("varyasyon");
            Durum(_kayitlar.Count + " varyasyon  ·  ayna " + zaman.YasMetni() + ". Güncellemek için Yenile.");
            return true;
        }

        /// <summary>
        /// Called when the section opens; it is async void, so every await sits inside the try and
        /// failures end up in the status bar.
        /// </summary>
        public async void BolumAcildi()
        {
            Oturum o = Oturum.Etkin;
            if (o == null || !o.Acik) return;
            try
            {
                // On first open the mirror is tried before the network, and only an empty mirror
                // leads to YenileAsync.
                if (_kayitlar.Count == 0 && AynadanYukle()) return;
                if (_kayitlar.Count == 0) { await YenileAsync(); return; }
                // With variations already loaded, an empty option list under a selected row (after
                // a failed load, or for a variation with no options) triggers only an option
                // reload.
                if (_secimler.Count == 0 && _izgara.SelectedRows.Count > 0)
                {
                    await SecimleriYukleAsync();
                }
            }
            catch (Exception ex)
            {
                Durum("Hata: " + ex.Message, "hata");
            }
        }

        /// <summary>
        /// Handles session changes: a closed session wipes both lists and grids, while an open one
        /// only re-enables controls and fetches nothing, leaving loading to BolumAcildi or Yenile.
        /// </summary>
        public void OturumTazele()
        {
            bool acik = Oturum.Etkin != null && Oturum.Etkin.Acik;
            _btnYenile.Enabled = acik;
            if (!acik)
            {
                _kayitlar.Clear();
                _secimler.Clear();
                if (_izgara != null) _izgara.Rows.Clear();
                if (_secimIzgara != null) _secimIzgara.Rows.Clear();
                Durum("Bağlı değil. Ayarlar bölümünden bağlanabilirsin.");
            }
            DugmeDurumu();
        }

        /// <summary>
        /// Derives every enabled state from an open session, a selected variation and non-blank
        /// name boxes; option rename and delete also need a selected option. The null checks let it
        /// run while KurYerlesim is still building controls.
        /// </summary>
        private void DugmeDurumu()
        {
            bool acik = Oturum.Etkin != null && Oturum.Etkin.Acik;
            bool secili = _izgara != null && _izgara.SelectedRows.Count > 0;
            bool adVar = _txtYeniAd != null && _txtYeniAd.Text.Trim().Length > 0;
            // The licence check is not part of these states; denied variation actions stay enabled
            // and are stopped on click with a warning.
            if (_btnEkle != null) _btnEkle.Enabled = acik && adVar;
            if (_btnAdDegistir != null) _btnAdDegistir.Enabled = acik && secili;
            if (_btnSil != null) _btnSil.Enabled = acik && secili;

            bool secimSecili = _secimIzgara != null && _secimIzgara.SelectedRows.Count > 0;
            bool secimAdVar = _txtSecimAd != null && _txtSecimAd.Text.Trim().Length > 0;
            // With a session open, a variation selected and the option box holding only spaces,
            // the box is enabled but Seçenek ekle stays disabled.
            if (_txtSecimAd != null) _txtSecimAd.Enabled = acik && secili;
            if (_btnSecimEkle != null) _btnSecimEkle.Enabled = acik && secili && secimAdVar;
            if (_btnSecimAd != null) _btnSecimAd.Enabled = acik && secili && secimSecili;
            if (_btnSecimSil != null) _btnSecimSil.Enabled = acik && secili && secimSecili;
        }

        /// <summary>
        /// Writes the status text and colour through UiYardimci.Guvenli; tur is a key for
        /// Tema.DurumRengi, and the values used here are "", "hata", "basarili" and "uyari".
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
        /// Returns the variation stored in the selected row's Tag, or null with no selection;
        /// unlike SeciliSecim it does not check that _izgara exists.
        /// </summary>
        private Varyasyon SeciliKayit()
        {
            if (_izgara.SelectedRows.Count == 0) return null;
            return _izgara.SelectedRows[0].Tag as Varyasyon;
        }

        /// <summary>
        /// Fetches the first page of variations, replaces the in-memory list, rewrites the mirror
        /// and redraws; it is also the reload step after every variation add, rename and delete.
        /// </summary>
        private async Task YenileAsync()
        {
            Oturum oturum = Oturum.Etkin;
            if (oturum == null || !oturum.Acik)
            {
                Durum("Bağlantı yok.", "hata");
                return;
            }

            _btnYenile.Enabled = false;
            Durum("Varyasyonlar alınıyor...");
            try
            {
                // Page 1 with 50 per page, so only the first 50 variations are listed and
                // mirrored.
                Sonuc<List<Varyasyon>> sonuc = await oturum.Api.VaryasyonlariListeleAsync(1, 50);
                if (!sonuc.Basarili)
                {
                    Durum("Alınamadı: " + sonuc.HataMetni, "hata");
                    return;
                }
                // The old list is cleared only after a successful response, so a failure keeps the
                // previous rows on screen.
                _kayitlar.Clear();
                if (sonuc.Veri != null) _kayitlar.AddRange(sonuc.Veri);

                AynaDepo ayna = new AynaDepo(oturum.Db);
                // A single round-trip ("o") UTC timestamp is passed to both VaryasyonlariYaz and
                // VaryasyonTemizle, so both calls refer to the same marker.
                string goruldu = DateTime.UtcNow.ToString("o");
                ayna.VaryasyonlariYaz(_kayitlar, goruldu);
                ayna.VaryasyonTemizle(goruldu);
                // Records the sync under the key "varyasyon", which AynadanYukle reads back.
                ayna.ZamanYaz("varyasyon", _kayitlar.Count, null);

                Doldur();

                // Notes the server total when it exceeds what was loaded: a total of 73 with 50
                // loaded appends " (sunucuda toplam 73)".
                string gosterim = (sonuc.Sayfa != null && sonuc.Sayfa.ToplamKayit > _kayitlar.Count)
                    ? " (sunucuda toplam " + sonuc.Sayfa.ToplamKayit + ")"
                    : "";
                Durum(_kayitlar.Count + " varyasyon listelendi" + gosterim + ".", "basarili");
            }
            catch (Exception ex)
            {
                Durum("Hata: " + ex.Message, "hata");
            }
            finally
            {
                // Re-enabled in every case, because the session was confirmed open at the top
                // before the button was disabled.
                _btnYenile.Enabled = true;
                DugmeDurumu();
            }
        }

        /// <summary>
        /// Rebuilds the left grid from _kayitlar, updates the limit warning, then loads options for
        /// the selected row, or clears the options when there are no rows.
        /// </summary>
        private void Doldur()
        {
            _dolduruluyor = true;
            try
            {
                _izgara.Rows.Clear();
                foreach (Varyasyon v in _kayitlar)
                {
                    int i = _izgara.Rows.Add(v.Id, v.Baslik, v.Yerlesim);
                    _izgara.Rows[i].Tag = v;
                }
            }
            finally
            {
                // Reset in finally; if it stayed true, later selection changes would never load
                // options.
                _dolduruluyor = false;
            }

            // Shown only above two: 3 variations give "Dükkanda 3 varyasyon var; …", while 0 to 2
            // leave the label empty.
            _lblSinir.Text = _kayitlar.Count > 2
                ? "Dükkanda " + _kayitlar.Count + " varyasyon var; bir ürüne en fazla 2 tanesi bağlanabilir."
                : "";
            DugmeDurumu();

            if (_izgara.Rows.Count > 0)
            {
                // Clearing and re-adding rows can leave nothing selected, so the first row is
                // selected to give the options card a variation to show.
                _dolduruluyor = true;
                try { if (_izgara.SelectedRows.Count == 0) _izgara.Rows[0].Selected = true; }
                finally { _dolduruluyor = false; }
                // The load is started here because the selection events raised during the rebuild
                // were skipped.
                SecimleriYukleBaslat();
            }
            else
            {
                // With no variations, stale options are cleared directly because
                // SecimleriYukleAsync is not called.
                _secimler.Clear();
                if (_secimIzgara != null) _secimIzgara.Rows.Clear();
            }
        }

        /// <summary>
        /// Lets the synchronous Doldur start the options load; exceptions are caught here because
        /// nothing awaits this method.
        /// </summary>
        private async void SecimleriYukleBaslat()
        {
            try { await SecimleriYukleAsync(); }
            catch (Exception ex) { Durum("Seçenekler yüklenemedi: " + ex.Message, "hata"); }
        }

        private async Task EkleAsync()
        {
            // The licence gate runs before the session check, so a denied feature shows its reason
            // even when disconnected.
            IzinSonucu izin = LisansKapisi.OzellikIzni("varyasyon_yonetimi", "Varyasyon yönetimi");
            if (!izin.Izinli) { Durum(izin.Sebep, "uyari"); return; }
            Oturum o = Oturum.Etkin;
            if (o == null || !o.Acik) return;

            string ad = _txtYeniAd.Text.Trim();
            if (ad.Length == 0) return;

            _btnEkle.Enabled = false;
            Durum("Oluşturuluyor...");
            try
            {
                Sonuc<Varyasyon> sonuc = await o.Api.VaryasyonOlusturAsync(ad);
                if (!sonuc.Basarili)
                {
                    Durum("Oluşturulamadı: " + sonuc.HataMetni, "hata");
                    return;
                }
                _txtYeniAd.Clear();
                Durum("Oluşturuldu: " + ad, "basarili");
                // Reloads the whole list, so the new variation appears with the id and order the
                // server returns and the mirror is updated too.
                await YenileAsync();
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

        /// <summary>
        /// Follows the same prompt-and-update flow as the option rename, but behind the licence
        /// gate and with a full YenileAsync reload afterwards.
        /// </summary>
        private async Task AdDegistirAsync()
        {
            IzinSonucu izin = LisansKapisi.OzellikIzni("varyasyon_yonetimi", "Varyasyon yönetimi");
            if (!izin.Izinli) { Durum(izin.Sebep, "uyari"); return; }
            Oturum o = Oturum.Etkin;
            Varyasyon secili = SeciliKayit();
            if (o == null || !o.Acik || secili == null) return;

            string yeni = MetinSor("Varyasyon adını değiştir", "Yeni ad:", secili.Baslik);
            if (yeni == null) return;
            yeni = yeni.Trim();
            if (yeni.Length == 0 || yeni == secili.Baslik) return;

            _btnAdDegistir.Enabled = false;
            Durum("Güncelleniyor...");
            try
            {
                Sonuc<Varyasyon> sonuc = await o.Api.VaryasyonGuncelleAsync(secili.Id, yeni);
                if (!sonuc.Basarili)
                {
                    Durum("Güncellenemedi: " + sonuc.HataMetni, "hata");
                    return;
                }
                // secili still has the old name here; the grid shows the new one once YenileAsync
                // replaces the objects.
                Durum("Güncellendi: " + secili.Baslik + " → " + yeni, "basarili");
                await YenileAsync();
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

        /// <summary>
        /// A delete needs three passes: the licence gate, a Yes/No warning that defaults to No, and
        /// typing the name exactly.
        /// </summary>
        private async Task SilAsync()
        {
            IzinSonucu izin = LisansKapisi.OzellikIzni("varyasyon_yonetimi", "Varyasyon yönetimi");
            if (!izin.Izinli) { Durum(izin.Sebep, "uyari"); return; }
            Oturum o = Oturum.Etkin;
            Varyasyon secili = SeciliKayit();
            if (o == null || !o.Acik || secili == null) return;

            DialogResult yanit = MessageBox.Show(
                "\"" + secili.Baslik + "\" varyasyonu silinecek.\r\n\r\n" +
                "DİKKAT: Bu varyasyona bağlı ürün varyantlarının ne olacağı test edilmedi. " +
                "Ürünlerdeki beden veya renk seçenekleri kaybolabilir ve bu işlemin geri alma yolu yok.\r\n\r\n" +
                "Devam etmek istediğinden emin misin?",
                "Varyasyon sil", MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2);
            if (yanit != DialogResult.Yes) return;

            // Isim eslesme onayi: yanlislikla silinmesin diye gosterilen adi birebir yazdirir.
            string onay = MetinSor("Silmeyi onayla", "Onaylamak için varyasyon adını birebir yaz:", "");
            // The input alone is trimmed and then compared exactly and case-sensitively: for
            // "Beden", " Beden " passes but "beden" fails, and a cancelled dialog gives the same
            // cancel message.
            if (onay == null || onay.Trim() != secili.Baslik)
            {
                Durum("Ad eşleşmedi, silme iptal edildi.", "uyari");
                return;
            }

            _btnSil.Enabled = false;
            Durum("Siliniyor...");
            try
            {
                Sonuc<bool> sonuc = await o.Api.VaryasyonSilAsync(secili.Id);
                if (!sonuc.Basarili)
                {
                    Durum("Silinemedi: " + sonuc.HataMetni, "hata");
                    return;
                }
                Durum("Silindi: " + secili.Baslik, "basarili");
                // Reloading also rewrites the mirror, so the deleted variation is not read back
                // from it on the next open.
                await YenileAsync();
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

        /// <summary>
        /// Shows a modal input dialog owned by this control and returns the text on Tamam, or null
        /// on Vazgeç, Esc or closing the window; the text is read before the using block disposes
        /// the form.
        /// </summary>
        private string MetinSor(string baslik, string etiket, string baslangic)
        {
            using (Form f = new Form())
            {
                f.Text = baslik;
                f.FormBorderStyle = FormBorderStyle.FixedDialog;
                f.StartPosition = FormStartPosition.CenterParent;
                f.MaximizeBox = false;
                f.MinimizeBox = false;
                f.ClientSize = new Size(420, 128);
                f.BackColor = Tema.Kart;
                f.Font = Tema.Normal;

                Label lbl = new Label { Text = etiket, AutoSize = true, Location = new Point(16, 16), ForeColor = Tema.Yazi };
                TextBox txt = new TextBox
                {
                    Location = new Point(16, 42),
                    Width = 388,
                    Text = baslangic ?? "",
                    BorderStyle = BorderStyle.FixedSingle
                };
                Button tamam = Tema.BirincilDugme("Tamam", 100, 28);
                tamam.Location = new Point(196, 82);
                tamam.DialogResult = DialogResult.OK;
                Button vazgec = Tema.IkincilDugme("Vazgeç", 100, 28);
                vazgec.Location = new Point(304, 82);
                vazgec.DialogResult = DialogResult.Cancel;

                f.Controls.AddRange(new Control[] { lbl, txt, tamam, vazgec });
                // Enter presses Tamam and Esc presses Vazgeç.
                f.AcceptButton = tamam;
                f.CancelButton = vazgec;
                // The seed text is selected so typing replaces it outright; a null seed gives an
                // empty box.
                txt.SelectAll();
                return f.ShowDialog(this) == DialogResult.OK ? txt.Text : null;
            }
        }
    }
}
