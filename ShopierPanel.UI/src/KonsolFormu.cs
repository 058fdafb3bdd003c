/*
 * Provides a Windows Forms admin console that stays locked behind a password card until the server
 * authorizes the password and returns a token. After that, a tabbed panel uses the token for every
 * server action: listing and approving or rejecting pending sales, listing and blocking or
 * unblocking shop accounts, and reading the audit trail. Every server call goes through
 * CagirAsync. If the server asks for a new login there, the token is dropped and the password card
 * comes back. The diagnostics tab needs only the local open session, not the token. It writes
 * reports into one shared text box and reads counts from the local mirror. Status messages from
 * all paths land in one bottom label.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using ShopierPanel.Lisans;

namespace ShopierPanel.UI
{
    // Sahibin yönetim konsolu. Giriş şifresi sunucuda doğrulanır; satış, hesap
    // ve denetim verileri sunucudan, tanı bilgileri yerel aynadan okunur.
    public class KonsolFormu : Form
    {
        /// <summary>
        /// Login card. It is visible until authorization succeeds, and again whenever the server
        /// forces a new login. It and _icerik are never both visible after a swap.
        /// </summary>
        Panel _girisKarti;
        TextBox _txtSifre;
        Button _btnGir;
        Label _lblGirisDurum;

        /// <summary>
        /// Tabbed content panel. It starts hidden and is shown only after a successful GirAsync.
        /// </summary>
        Panel _icerik;
        /// <summary>
        /// Shared diagnostics text box. Login writes account info here, each diagnostic report
        /// replaces its text, and Ekle appends to it.
        /// </summary>
        TextBox _txtTani;
        Label _lblDurum;

        /// <summary>
        /// Key/value account details from the authorization result, printed by HesapBilgisiYaz.
        /// </summary>
        Dictionary<string, string> _hesap;
        /// <summary>
        /// Console token sent with every server action. Null or empty means not logged in, and
        /// CagirAsync refuses to call in that state.
        /// </summary>
        string _jeton;

        TabControl _sekmeler;
        DataGridView _tabloSatis;
        DataGridView _tabloHesap;
        DataGridView _tabloOlay;
        TextBox _txtHesapAra;

        public KonsolFormu()
        {
            Text = "Yönetim konsolu";
            FormBorderStyle = FormBorderStyle.Sizable;
            StartPosition = FormStartPosition.CenterParent;
            MinimizeBox = false;
            ClientSize = new Size(720, 560);
            MinimumSize = new Size(560, 420);
            BackColor = Tema.Zemin;
            Font = Tema.Normal;

            // The theme is applied after the layout is built, so Tema.Uygula receives the complete
            // control tree.
            KurYerlesim();

            Tema.Uygula(this);
        }

        void KurYerlesim()
        {
            _girisKarti = new Panel { Dock = DockStyle.Fill, BackColor = Tema.Zemin, Padding = new Padding(40) };
            var kutu = new Panel { Width = 420, Height = 200, BackColor = Tema.Kart };
            // Draws a one-pixel border inside the card. The minus 1 keeps the right and bottom
            // edges within the client area.
            kutu.Paint += (s, e) =>
            {
                using (var p = new Pen(Tema.Cizgi)) e.Graphics.DrawRectangle(p, 0, 0, kutu.Width - 1, kutu.Height - 1);
            };
            kutu.Controls.Add(new Label
            {
                Text = "Yönetim konsolu", AutoSize = false, Location = new Point(20, 18), Size = new Size(380, 24),
                Font = Tema.BolumBasligi, ForeColor = Tema.Yazi,
            });
            kutu.Controls.Add(new Label
            {
                Text = "Şifre sunucuda doğrulanır. Beş başarısız denemeden sonra beş dakika kilitlenir.",
                AutoSize = false, Location = new Point(20, 44), Size = new Size(380, 32),
                Font = Tema.Kucuk, ForeColor = Tema.YaziSolgun,
            });

            _txtSifre = new TextBox { Location = new Point(20, 86), Width = 250, UseSystemPasswordChar = true, BorderStyle = BorderStyle.FixedSingle };
            kutu.Controls.Add(_txtSifre);
            _btnGir = Tema.BirincilDugme("Gir", 110, 28);
            _btnGir.Location = new Point(280, 85);
            _btnGir.Click += async (s, e) => await GirAsync();
            kutu.Controls.Add(_btnGir);
            _lblGirisDurum = new Label { Text = "", AutoSize = false, Location = new Point(20, 124), Size = new Size(380, 50), Font = Tema.Kucuk, ForeColor = Tema.Hata };
            kutu.Controls.Add(_lblGirisDurum);
            _girisKarti.Controls.Add(kutu);
            // Keeps the card centred horizontally and at one third of the height. With the default
            // 720x560 client area minus the 28-pixel status bar, the panel is 720x532, giving Left
            // (720-420)/2=150 and Top (532-200)/3=110. Math.Max stops negative coordinates when
            // the window is smaller than the card.
            _girisKarti.Resize += (s, e) =>
            {
                kutu.Left = Math.Max(0, (_girisKarti.ClientSize.Width - kutu.Width) / 2);
                kutu.Top = Math.Max(0, (_girisKarti.ClientSize.Height - kutu.Height) / 3);
            };

            _icerik = new Panel { Dock = DockStyle.Fill, BackColor = Tema.Zemin, Visible = false, Padding = new Padding(8) };
            _sekmeler = new TabControl { Dock = DockStyle.Fill };
            _sekmeler.TabPages.Add(SatisSekmesi());
            _sekmeler.TabPages.Add(HesapSekmesi());
            _sekmeler.TabPages.Add(OlaySekmesi());
            _sekmeler.TabPages.Add(TaniSekmesi());
            // Each tab change reloads that tab's data from the server, see SekmeAcildiAsync.
            _sekmeler.SelectedIndexChanged += async (s, e) => await SekmeAcildiAsync();
            _icerik.Controls.Add(_sekmeler);

            // Status bar that stays visible under both the login card and the content panel.
            var alt = new Panel { Dock = DockStyle.Bottom, Height = 28 };
            _lblDurum = new Label { Text = "", Dock = DockStyle.Fill, Font = Tema.Kucuk, ForeColor = Tema.YaziSolgun };
            alt.Controls.Add(_lblDurum);

            // Order matters. WinForms docks the last-added control first, so the bottom bar claims
            // its 28 pixels before the two Fill panels share the rest.
            Controls.Add(_icerik);
            Controls.Add(_girisKarti);
            Controls.Add(alt);
            // Enter in the password box triggers the login button.
            AcceptButton = _btnGir;
        }

        static DataGridView Izgara()
        {
            var g = new DataGridView
            {
                Dock = DockStyle.Fill, AllowUserToAddRows = false, AllowUserToDeleteRows = false,
                ReadOnly = true, RowHeadersVisible = false, SelectionMode = DataGridViewSelectionMode.FullRowSelect,
                MultiSelect = false, AutoGenerateColumns = false, AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill,
            };
            Tema.Izgara(g);
            return g;
        }

        /// <summary>
        /// With Fill sizing, pay is a relative width share. Each tab's weights add up to 100, so
        /// the sales tab's Sebep column at 34 gets about a third of the width.
        /// </summary>
        static void Kolon(DataGridView g, string ad, string baslik, int pay)
        {
            g.Columns.Add(new DataGridViewTextBoxColumn { Name = ad, HeaderText = baslik, FillWeight = pay });
        }

        // ---------------- sekmeler ----------------

        TabPage SatisSekmesi()
        {
            // The column Names matter: SatisKarariAsync reads the order number back through the
            // "siparis" column, and each row's Tag holds the server id.
            var p = new TabPage("Bekleyen satışlar") { BackColor = Tema.Zemin };
            _tabloSatis = Izgara();
            Kolon(_tabloSatis, "siparis", "Sipariş", 16);
            Kolon(_tabloSatis, "hesap", "Hesap", 22);
            Kolon(_tabloSatis, "plan", "Plan", 12);
            Kolon(_tabloSatis, "bildirim", "Bildirim", 16);
            Kolon(_tabloSatis, "sebep", "Sebep", 34);

            var gen = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, WrapContents = true };
            var btnYenile = Tema.IkincilDugme("Yenile", 100, 28);
            btnYenile.Click += async (s, e) => await SatislariYukleAsync();
            var btnOnay = Tema.BirincilDugme("Onayla ve uzat", 150, 28);
            // The action name strings go to the server unchanged, so they must match the names the
            // server accepts.
            btnOnay.Click += async (s, e) => await SatisKarariAsync("satis_onayla");
            var btnRed = Tema.TehlikeDugme("Reddet", 110, 28);
            btnRed.Click += async (s, e) => await SatisKarariAsync("satis_reddet");
            foreach (Control c in new Control[] { btnYenile, btnOnay, btnRed })
            {
                c.Margin = new Padding(0, 2, 6, 4);
                gen.Controls.Add(c);
            }

            // The grid is added before the top button bar so the bar docks first and the grid
            // fills what remains. The same order is used on every tab.
            p.Controls.Add(_tabloSatis);
            p.Controls.Add(gen);
            return p;
        }

        TabPage HesapSekmesi()
        {
            var p = new TabPage("Hesaplar") { BackColor = Tema.Zemin };
            _tabloHesap = Izgara();
            Kolon(_tabloHesap, "ad", "Dükkan", 26);
            Kolon(_tabloHesap, "kimlik", "Kimlik", 16);
            Kolon(_tabloHesap, "durum", "Durum", 12);
            Kolon(_tabloHesap, "plan", "Plan", 14);
            Kolon(_tabloHesap, "bitis", "Bitiş", 14);
            // Row Tag will hold dukkanId for HesapDurumAsync, and the "ad" column name supplies
            // the shop name in its confirmation text.
            Kolon(_tabloHesap, "gorulme", "Son görülme", 18);

            var gen = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, WrapContents = true };
            _txtHesapAra = new TextBox { Width = 200, BorderStyle = BorderStyle.FixedSingle };
            var btnAra = Tema.IkincilDugme("Ara", 90, 28);
            btnAra.Click += async (s, e) => await HesaplariYukleAsync();
            var btnEngelle = Tema.TehlikeDugme("Engelle", 110, 28);
            // The status strings "engelli" and "aktif" are sent to the server as the new account
            // status. "engelli" also drives red row styling in HesaplariYukleAsync.
            btnEngelle.Click += async (s, e) => await HesapDurumAsync("engelli");
            var btnAc = Tema.IkincilDugme("Engeli kaldır", 130, 28);
            btnAc.Click += async (s, e) => await HesapDurumAsync("aktif");
            foreach (Control c in new Control[] { _txtHesapAra, btnAra, btnEngelle, btnAc })
            {
                c.Margin = new Padding(0, 2, 6, 4);
                gen.Controls.Add(c);
            }

            p.Controls.Add(_tabloHesap);
            p.Controls.Add(gen);
            return p;
        }

        TabPage OlaySekmesi()
        {
            var p = new TabPage("Denetim izi") { BackColor = Tema.Zemin };
            _tabloOlay = Izgara();
            Kolon(_tabloOlay, "tarih", "Tarih", 18);
            Kolon(_tabloOlay, "tur", "Tür", 12);
            Kolon(_tabloOlay, "hesap", "Hesap", 16);
            Kolon(_tabloOlay, "aciklama", "Açıklama", 40);
            Kolon(_tabloOlay, "aktor", "Aktör", 14);

            var gen = new Panel { Dock = DockStyle.Top, Height = 36 };
            var btn = Tema.IkincilDugme("Yenile", 100, 28);
            btn.Location = new Point(0, 2);
            btn.Click += async (s, e) => await OlaylariYukleAsync();
            gen.Controls.Add(btn);

            p.Controls.Add(_tabloOlay);
            p.Controls.Add(gen);
            return p;
        }

        TabPage TaniSekmesi()
        {
            var p = new TabPage("Tanı") { BackColor = Tema.Zemin };
            var gen = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, WrapContents = true };
            // Each Is code must match a case label in EylemAsync. A code with no matching label
            // does nothing.
            var eylemler = new[]
            {
                new { Ad = "Lisansı yenile", Is = "lisans" },
                new { Ad = "Tanı raporu", Is = "tani" },
                new { Ad = "Ayna durumu", Is = "ayna" },
                new { Ad = "Sipariş aynasını temizle", Is = "siparisAyna" },
                new { Ad = "Kayıt klasörünü aç", Is = "klasor" },
            };
            foreach (var item in eylemler)
            {
                var b = Tema.IkincilDugme(item.Ad, 180, 28);
                b.Margin = new Padding(0, 2, 6, 4);
                // Each button's handler captures its own code string, so every button runs its own
                // diagnostic.
                string isKodu = item.Is;
                b.Click += async (s, e) => await EylemAsync(isKodu);
                gen.Controls.Add(b);
            }

            _txtTani = new TextBox
            {
                Dock = DockStyle.Fill, Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Both,
                WordWrap = false, BorderStyle = BorderStyle.FixedSingle, BackColor = Color.FromArgb(250, 251, 253),
                Font = Tema.Tekgenislik,
            };

            p.Controls.Add(_txtTani);
            p.Controls.Add(gen);
            return p;
        }

        // ---------------- giriş ----------------

        async Task GirAsync()
        {
            // Login needs an open local session, because its profile is what the server checks the
            // password against.
            Oturum o = Oturum.Etkin;
            if (o == null || !o.Acik)
            {
                _lblGirisDurum.Text = "Bağlantı yok. Konsol sunucu doğrulaması gerektiriyor.";
                return;
            }
            string sifre = _txtSifre.Text;
            if (sifre.Length == 0)
            {
                _lblGirisDurum.Text = "Şifre gir.";
                return;
            }
            // The button stays disabled during the server round trip so a second click cannot
            // start a parallel check. The finally block re-enables it on every path.
            _btnGir.Enabled = false;
            _lblGirisDurum.ForeColor = Tema.YaziSolgun;
            _lblGirisDurum.Text = "Doğrulanıyor...";
            try
            {
                var sonuc = await new LisansServisi().KonsolYetkiAsync(o.Profil, sifre, default(CancellationToken));
                if (!sonuc.Izinli)
                {
                    _lblGirisDurum.ForeColor = Tema.Hata;
                    // Uses the server's error text when there is one, otherwise a generic message.
                    _lblGirisDurum.Text = sonuc.Hata ?? "Yetkilendirilemedi.";
                    return;
                }
                _hesap = sonuc.Hesap;
                _jeton = sonuc.Jeton;
                // The password is cleared only on success, so after a failure the user can retry
                // without retyping.
                _txtSifre.Text = "";
                _girisKarti.Visible = false;
                _icerik.Visible = true;
                HesapBilgisiYaz();
                Durum("Yetkilendirildi.", "basarili");
                // The selected tab (sales by default) has its data loaded right after login
                // because no tab-change event will fire for it.
                await SekmeAcildiAsync();
            }
            catch (Exception ex)
            {
                _lblGirisDurum.ForeColor = Tema.Hata;
                _lblGirisDurum.Text = "Hata: " + ex.Message;
            }
            finally
            {
                _btnGir.Enabled = true;
            }
        }

        /// <summary>
        /// Prints each account field as a 16-character padded key, a colon and the value. A null
        /// _hesap leaves only the header.
        /// </summary>
        void HesapBilgisiYaz()
        {
            var sb = new StringBuilder();
            sb.AppendLine("HESAP");
            sb.AppendLine(new string('-', 52));
            if (_hesap != null)
            {
                foreach (var kv in _hesap) sb.AppendLine("  " + kv.Key.PadRight(16) + " : " + kv.Value);
            }
            _txtTani.Text = sb.ToString();
        }

        /// <summary>
        /// Indexes follow the TabPages.Add order in KurYerlesim: sales, accounts, audit. The
        /// diagnostics tab at index 3 loads nothing.
        /// </summary>
        async Task SekmeAcildiAsync()
        {
            // Sekme seçimine göre ilgili veri istenir.
            switch (_sekmeler.SelectedIndex)
            {
                case 0: await SatislariYukleAsync(); break;
                case 1: await HesaplariYukleAsync(); break;
                case 2: await OlaylariYukleAsync(); break;
            }
        }

        /// <summary>
        /// Returns null in two cases: there is no token, or the server demands a new login. Every
        /// caller treats null as "already reported, stop". Any other result is returned so the
        /// caller can check Basarili itself.
        /// </summary>
        async Task<LisansServisi.KonsolEylemSonucu> CagirAsync(string eylem, Dictionary<string, object> ek = null)
        {
            if (string.IsNullOrEmpty(_jeton))
            {
                Durum("Oturum yok.", "hata");
                return null;
            }
            var sonuc = await new LisansServisi().KonsolEylemAsync(_jeton, eylem, ek, default(CancellationToken));
            // A forced new login discards the token and swaps back to the password card, showing
            // the server's reason in warning colour. Later calls then stop at the token check.
            if (sonuc.YenidenGiris)
            {
                _jeton = null;
                _icerik.Visible = false;
                _girisKarti.Visible = true;
                _lblGirisDurum.ForeColor = Tema.Uyari;
                _lblGirisDurum.Text = sonuc.Hata;
                return null;
            }
            return sonuc;
        }

        // ---------------- satışlar ----------------

        async Task SatislariYukleAsync()
        {
            Durum("Bekleyen satışlar alınıyor...", "");
            var sonuc = await CagirAsync("bekleyen_satislar");
            if (sonuc == null) return;
            if (!sonuc.Basarili)
            {
                Durum(sonuc.Hata, "hata");
                return;
            }
            // Rows are cleared only after a successful response, so a failed refresh leaves the
            // previous list on screen.
            _tabloSatis.Rows.Clear();
            foreach (var r in sonuc.Liste ?? new List<Dictionary<string, string>>())
            {
                // The displayed order number and the row Tag come from different fields. Tag keeps
                // the server "id", which is what the approve and reject actions send.
                int i = _tabloSatis.Rows.Add(Al(r, "siparisNo"), Al(r, "hesap"), Al(r, "plan"), Tarih(Al(r, "bildirim")), Al(r, "sebep"));
                _tabloSatis.Rows[i].Tag = Al(r, "id");
            }
            // An empty list is reported as success, and any pending sale as a warning because it
            // needs a decision. Three rows give "3 satış onay bekliyor." in warning colour.
            Durum(_tabloSatis.Rows.Count == 0 ? "Onay bekleyen satış yok." : _tabloSatis.Rows.Count + " satış onay bekliyor.", _tabloSatis.Rows.Count == 0 ? "basarili" : "uyari");
        }

        async Task SatisKarariAsync(string eylem)
        {
            if (_tabloSatis.SelectedRows.Count == 0)
            {
                Durum("Listeden bir satış seç.", "uyari");
                return;
            }
            string id = _tabloSatis.SelectedRows[0].Tag as string;
            // A row without an id is skipped silently, because there is nothing the server could
            // act on.
            if (string.IsNullOrEmpty(id)) return;
            string siparis = Convert.ToString(_tabloSatis.SelectedRows[0].Cells["siparis"].Value);
            bool onay = eylem == "satis_onayla";
            // The approve text also asks the user to confirm the order was really paid. Both
            // dialogs default to No, so pressing Enter does not confirm.
            var soru = MessageBox.Show(
                onay ? "Sipariş " + siparis + " onaylanacak ve lisans uzatılacak.\r\n\r\nSiparişin gerçekten ödendiğinden emin ol." + "\r\n\r\nDevam edilsin mi?" : "Sipariş " + siparis + " reddedilecek." + "\r\n\r\nDevam edilsin mi?",
                onay ? "Onayla" : "Reddet", MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2);
            if (soru != DialogResult.Yes) return;

            Durum("İşleniyor...", "");
            var sonuc = await CagirAsync(eylem, new Dictionary<string, object> { { "id", id } });
            if (sonuc == null) return;
            if (!sonuc.Basarili)
            {
                Durum(sonuc.Hata, "hata");
                MessageBox.Show(sonuc.Hata ?? "İşlem başarısız.", "İşlem yapılamadı", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            // The list is reloaded first and the server message set afterwards. The reload writes
            // its own status, which would otherwise overwrite the result message.
            await SatislariYukleAsync();
            Durum(sonuc.Mesaj ?? "Tamamlandı.", "basarili");
        }

        // ---------------- hesaplar ----------------

        async Task HesaplariYukleAsync()
        {
            Durum("Hesaplar alınıyor...", "");
            // The search text is trimmed and sent under "ara". An empty box sends an empty string.
            var ek = new Dictionary<string, object> { { "ara", _txtHesapAra != null ? _txtHesapAra.Text.Trim() : "" } };
            var sonuc = await CagirAsync("hesaplar", ek);
            if (sonuc == null) return;
            if (!sonuc.Basarili)
            {
                Durum(sonuc.Hata, "hata");
                return;
            }
            _tabloHesap.Rows.Clear();
            foreach (var r in sonuc.Liste ?? new List<Dictionary<string, string>>())
            {
                int i = _tabloHesap.Rows.Add(Al(r, "dukkanAdi"), Al(r, "dukkanId"), Al(r, "durum"), Al(r, "plan"), Tarih(Al(r, "bitis")), Tarih(Al(r, "sonGorulme")));
                // Tag duplicates the visible Kimlik value, so HesapDurumAsync does not depend on
                // column order.
                _tabloHesap.Rows[i].Tag = Al(r, "dukkanId");
                // Blocked accounts are shown in the error colour on a pale red background. Only
                // the exact status "engelli" triggers this.
                if (Al(r, "durum") == "engelli")
                {
                    _tabloHesap.Rows[i].DefaultCellStyle.ForeColor = Tema.Hata;
                    _tabloHesap.Rows[i].DefaultCellStyle.BackColor = Color.FromArgb(253, 240, 240);
                }
            }
            Durum(_tabloHesap.Rows.Count + " hesap listelendi.", "basarili");
        }

        async Task HesapDurumAsync(string yeniDurum)
        {
            if (_tabloHesap.SelectedRows.Count == 0)
            {
                Durum("Listeden bir hesap seç.", "uyari");
                return;
            }
            string id = _tabloHesap.SelectedRows[0].Tag as string;
            if (string.IsNullOrEmpty(id)) return;
            string ad = Convert.ToString(_tabloHesap.SelectedRows[0].Cells["ad"].Value);
            var soru = MessageBox.Show(
                yeniDurum == "engelli" ? "\"" + ad + "\" engellenecek. Uygulaması yazma yapamaz." + "\r\n\r\nDevam edilsin mi?" : "\"" + ad + "\" engeli kaldırılacak." + "\r\n\r\nDevam edilsin mi?",
                "Hesap durumu", MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2);
            if (soru != DialogResult.Yes) return;

            // Sends the shop id and the chosen status. On success the list is reloaded, then the
            // server message is shown, in the same order and for the same reason as the sales
            // decision.
            var sonuc = await CagirAsync("hesap_durum", new Dictionary<string, object> { { "dukkanId", id }, { "durum", yeniDurum } });
            if (sonuc == null) return;
            if (!sonuc.Basarili)
            {
                Durum(sonuc.Hata, "hata");
                MessageBox.Show(sonuc.Hata ?? "İşlem başarısız.", "Değiştirilemedi", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            await HesaplariYukleAsync();
            Durum(sonuc.Mesaj ?? "Tamamlandı.", "basarili");
        }

        // ---------------- denetim izi ----------------

        async Task OlaylariYukleAsync()
        {
            Durum("Denetim izi alınıyor...", "");
            var sonuc = await CagirAsync("olaylar");
            if (sonuc == null) return;
            if (!sonuc.Basarili)
            {
                Durum(sonuc.Hata, "hata");
                return;
            }
            _tabloOlay.Rows.Clear();
            foreach (var r in sonuc.Liste ?? new List<Dictionary<string, string>>())
            {
                // Audit rows get no Tag because no action works on a selected event.
                _tabloOlay.Rows.Add(Tarih(Al(r, "tarih")), Al(r, "tur"), Al(r, "hesap"), Al(r, "aciklama"), Al(r, "aktor"));
            }
            Durum(_tabloOlay.Rows.Count + " kayıt.", "basarili");
        }

        /// <summary>
        /// A null row or a missing key gives an empty string, so fields absent from the server
        /// response show as blank cells instead of throwing.
        /// </summary>
        static string Al(Dictionary<string, string> r, string ad)
        {
            string v;
            return r != null && r.TryGetValue(ad, out v) ? v : "";
        }

        /// <summary>
        /// Blank input gives an empty cell, and text that does not parse is shown unchanged. A
        /// parsed value is converted to local time as dd.MM.yyyy HH:mm. A value with no offset is
        /// read as local time, so the conversion leaves it as it is.
        /// </summary>
        static string Tarih(string ham)
        {
            if (string.IsNullOrWhiteSpace(ham)) return "";
            DateTimeOffset d;
            if (!DateTimeOffset.TryParse(ham, CultureInfo.InvariantCulture, DateTimeStyles.None, out d)) return ham;
            return d.ToLocalTime().ToString("dd.MM.yyyy HH:mm");
        }

        // ---------------- tanı ----------------

        async Task EylemAsync(string kod)
        {
            // Diagnostics depend on the local session, not on the console token, so they still
            // work after a forced new login.
            Oturum o = Oturum.Etkin;
            if (o == null || !o.Acik)
            {
                Durum("Bağlantı yok.", "hata");
                return;
            }
            try
            {
                switch (kod)
                {
                    case "lisans":
                        Durum("Lisans yenileniyor...", "");
                        await o.LisansiYenileAsync(default(CancellationToken));
                        Durum("Lisans yenilendi.", "basarili");
                        // Appends a timestamped line to whatever report is already in the text box
                        // instead of replacing it.
                        Ekle("Lisans yenilendi: " + DateTime.Now.ToString("HH:mm:ss"));
                        break;
                    case "tani":
                        TaniYaz(o);
                        Durum("Tanı raporu üretildi.", "basarili");
                        break;
                    case "klasor":
                        KlasorAc();
                        break;
                    case "ayna":
                        AynaDurumu(o);
                        break;
                    case "siparisAyna":
                        SiparisAynasiniTemizle(o);
                        break;
                }
            }
            catch (Exception ex)
            {
                // Any failure from a diagnostic ends up as a status message, so a button click
                // never leaves an unhandled exception from these paths.
                Durum("Hata: " + ex.Message, "hata");
            }
        }

        void TaniYaz(Oturum oturum)
        {
            var t = new StringBuilder();
            t.AppendLine("TANI RAPORU  ·  " + DateTime.Now.ToString("dd.MM.yyyy HH:mm:ss"));
            t.AppendLine(new string('=', 52));
            t.AppendLine();
            t.AppendLine("UYGULAMA");
            t.AppendLine("  sürüm       : " + Surum());
            t.AppendLine("  profil      : " + oturum.Profil);
            t.AppendLine("  hesap       : " + oturum.HesapKimligi);
            t.AppendLine();
            // The licence state may be null. Each flag then falls back to its negative wording,
            // and the plan lines are left out.
            LisansDurumu d = LisansKapisi.Durum;
            t.AppendLine("LİSANS");
            t.AppendLine("  çevrimiçi   : " + ((d != null && d.Cevrimici) ? "evet" : "hayır"));
            t.AppendLine("  imza        : " + ((d != null && d.ImzaDogrulandi) ? "doğrulandı" : "doğrulanmadı"));
            t.AppendLine("  zorlama     : " + ((d != null && d.ZorlamaAktif) ? "açık" : "kapalı"));
            if (d != null && d.Paket != null)
            {
                t.AppendLine("  plan        : " + d.Paket.PlanAdi);
                // A package with no end date is shown as "süresiz".
                t.AppendLine("  bitiş       : " + (d.Paket.Bitis.HasValue ? d.Paket.Bitis.Value.ToLocalTime().ToString("dd.MM.yyyy") : "süresiz"));
            }
            if (d != null && !string.IsNullOrEmpty(d.CevrimdisiSebep)) t.AppendLine("  çevrimdışı  : " + d.CevrimdisiSebep);
            t.AppendLine();
            // The mirror section has its own try block, so a mirror failure adds one error line
            // but still lets the folder section be written.
            try
            {
                var depo = new Veri.AynaDepo(oturum.Db);
                t.AppendLine("AYNA");
                foreach (string kind in new[] { "urun", "siparis", "varyasyon", "bakiye", "odeme", "iade" })
                {
                    var z = depo.ZamanOku(kind);
                    // Each line shows the record count padded to five characters, the age text and
                    // an error only when one was recorded for that kind.
                    t.AppendLine("  " + kind.PadRight(12) + " : " + z.Kayit.ToString().PadLeft(5) + " kayıt  ·  " + z.YasMetni() + (z.Hata != null ? "  ·  HATA: " + z.Hata : ""));
                }
            }
            catch (Exception ex)
            {
                t.AppendLine("  ayna okunamadı: " + ex.Message);
            }
            t.AppendLine();
            t.AppendLine("KLASÖRLER");
            t.AppendLine("  veri        : " + Ayarlar.AyarServisi.Ornek.KokKlasor);
            // TasinabilirKip selects the wording: true means data lives beside the exe, false
            // means under the user profile.
            t.AppendLine("  kip         : " + (Ayarlar.AyarServisi.Ornek.TasinabilirKip ? "taşınabilir (exe klasörü)" : "kurulu (kullanıcı profili)"));
            _txtTani.Text = t.ToString();
        }

        void AynaDurumu(Oturum oturum)
        {
            var t = new StringBuilder();
            t.AppendLine("AYNA SAYILARI");
            t.AppendLine(new string('-', 52));
            // If one count fails, the lines already written stay and a single error line is added
            // after them.
            try
            {
                var depo = new Veri.AynaDepo(oturum.Db);
                foreach (string kind in new[] { "urun", "siparis", "varyasyon", "secim", "odeme", "iade", "kategori" })
                {
                    t.AppendLine("  " + kind.PadRight(12) + " : " + depo.Sayi(kind));
                }
            }
            catch (Exception ex)
            {
                t.AppendLine("  okunamadı: " + ex.Message);
            }
            _txtTani.Text = t.ToString();
            Durum("Ayna sayıları okundu.", "basarili");
        }

        void SiparisAynasiniTemizle(Oturum oturum)
        {
            int sayi;
            try
            {
                // The count is read first so an empty mirror is reported without asking anything,
                // and the dialog can state how many records will go.
                sayi = new Veri.SiparisDepo(oturum.Db).Sayi();
            }
            catch (Exception ex)
            {
                Durum("Hata: " + ex.Message, "hata");
                return;
            }
            if (sayi == 0)
            {
                Durum("Sipariş aynası zaten boş.", "uyari");
                return;
            }
            var cevap = MessageBox.Show(
                "Aynadaki " + sayi + " sipariş kaydı silinecek." + "\r\n" + "\r\n" + "Siparişler Shopier'de duruyor; yeniden çekilebilir." + "\r\n" + "\r\n" + "Devam edilsin mi?",
                "Sipariş aynasını temizle", MessageBoxButtons.YesNo, MessageBoxIcon.Question);
            if (cevap != DialogResult.Yes) return;
            try
            {
                // The message reports the number that Bosalt returns, which is the number actually
                // deleted, rather than the earlier count.
                int silinen = new Veri.SiparisDepo(oturum.Db).Bosalt();
                Ekle(silinen + " sipariş kaydı silindi.");
                Durum(silinen + " kayıt silindi.", "basarili");
            }
            catch (Exception ex)
            {
                Durum("Temizlenemedi: " + ex.Message, "hata");
            }
        }

        void KlasorAc()
        {
            string yol = Ayarlar.AyarServisi.Ornek.KokKlasor;
            try
            {
                // UseShellExecute makes the shell open the path with its default handler instead
                // of trying to run it as a program. A missing folder ends in the catch.
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(yol) { UseShellExecute = true });
                Durum("Klasör açıldı.", "basarili");
            }
            catch (Exception ex)
            {
                Durum("Klasör açılamadı: " + ex.Message, "hata");
            }
        }

        static string Surum()
        {
            try
            {
                var a = System.Reflection.Assembly.GetEntryAssembly();
                return a != null ? a.GetName().Version.ToString(3) : "?";
            }
            catch (Exception) { return "?"; }
        }

        void Ekle(string satir)
        {
            // The newline goes first so the added text starts on its own line after the existing
            // report.
            _txtTani.AppendText(Environment.NewLine + satir);
        }

        /// <summary>
        /// tur picks the label colour through Tema.DurumRengi. The values used here are "",
        /// "basarili", "uyari" and "hata". The update runs through UiYardimci.Guvenli with this
        /// form.
        /// </summary>
        void Durum(string mesaj, string tur = "")
        {
            UiYardimci.Guvenli(this, () =>
            {
                _lblDurum.Text = mesaj;
                _lblDurum.ForeColor = Tema.DurumRengi(tur);
            });
        }
    }
}
