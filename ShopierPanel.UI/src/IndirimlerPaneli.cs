/*
 * Shows a store's discount codes and automatic discounts in two tabbed read-only grids and lets
 * the user refresh, create and delete them through the active session's API. YenileAsync fetches
 * codes, automatic discounts and categories, keeps each successful result in a backing list and
 * rebuilds the matching grid from it, storing each model in its row's Tag for the delete handlers
 * to read back. Every create and delete first passes the same licence feature check that
 * BolumAcildi uses. It then calls the API, bumps the session's usage counter, refreshes, and only
 * after that writes its own status line. OturumTazele gates every button on the session and wipes
 * the cached data when the session closes.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using ShopierPanel.Api.Modeller;

namespace ShopierPanel.UI
{
    /// <summary>
    /// İndirimler bölümü: indirim kodları ve otomatik indirimler.
    /// Üstte işlem düğmeleri, ortada sekmeli tablolar, altta sonuç bandı.
    /// </summary>
    public class IndirimlerPaneli : UserControl
    {
        /// <summary>
        /// The grids, buttons and status label are all created in KurYerlesim, which the
        /// constructor runs first, so every other method relies on that having happened.
        /// </summary>
        private TabControl _sekmeler = null!;
        private DataGridView _tabloKod = null!;
        private DataGridView _tabloOtomatik = null!;

        private Button _btnYenile = null!;
        private Button _btnKodEkle = null!;
        private Button _btnOtoEkle = null!;
        private Button _btnKodSil = null!;
        private Button _btnOtoSil = null!;
        private Label _lblDurum = null!;

        /// <summary>
        /// Set by any completed refresh, even one where part of the data failed, and cleared only
        /// by OturumTazele when the session closes; BolumAcildi uses it to load once per session
        /// instead of on every visit.
        /// </summary>
        private bool _yuklendi;

        /// <summary>
        /// Backing lists that the fill methods copy into the grids; each is replaced only when its
        /// own fetch succeeds, so a failed fetch leaves the previous rows on screen.
        /// </summary>
        private readonly List<IndirimKodu> _kodlar = new List<IndirimKodu>();
        private readonly List<OtomatikIndirim> _otomatikler = new List<OtomatikIndirim>();
        /// <summary>
        /// Filled only by a successful category fetch and handed to the automatic discount dialog,
        /// so it stays empty until the first refresh that gets categories.
        /// </summary>
        private readonly List<Kategori> _kategoriler = new List<Kategori>();   // otomatik indirim formuna

        public IndirimlerPaneli()
        {
            Dock = DockStyle.Fill;
            BackColor = Tema.Zemin;
            Font = Tema.Normal;
            KurYerlesim();
        }

        private void KurYerlesim()
        {
            // Top toolbar; it wraps and resizes itself so the buttons drop to a second row on a
            // narrow panel instead of being clipped.
            var cubuk = new FlowLayoutPanel
            {
                Dock = DockStyle.Top,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                WrapContents = true,
                Padding = new Padding(0, 2, 0, 4),
            };

            _btnYenile = Tema.IkincilDugme("Yenile", 100, 28);
            // The handlers are async lambdas that await the task methods, and each of those
            // catches its own exceptions and writes them to the status label.
            _btnYenile.Click += async (_, _) => await YenileAsync();

            _btnKodEkle = Tema.BirincilDugme("Yeni indirim kodu", 150, 28);
            _btnKodEkle.Click += async (_, _) => await KodEkleAsync();

            _btnOtoEkle = Tema.BirincilDugme("Yeni otomatik indirim", 180, 28);
            _btnOtoEkle.Click += async (_, _) => await OtomatikEkleAsync();

            _btnKodSil = Tema.TehlikeDugme("Kodu sil", 100, 28);
            _btnKodSil.Click += async (_, _) => await KodSilAsync();

            _btnOtoSil = Tema.TehlikeDugme("Otomatiği sil", 120, 28);
            _btnOtoSil.Click += async (_, _) => await OtomatikSilAsync();

            foreach (var d in new Control[] { _btnYenile, _btnKodEkle, _btnOtoEkle, _btnKodSil, _btnOtoSil })
            {
                d.Margin = new Padding(0, 2, 6, 2);
                cubuk.Controls.Add(d);
            }

            _sekmeler = new TabControl { Dock = DockStyle.Fill };
            _sekmeler.TabPages.Add(KodSekmesi());
            _sekmeler.TabPages.Add(OtomatikSekmesi());

            var alt = new Panel { Dock = DockStyle.Bottom, Height = 26 };
            _lblDurum = new Label { Text = "", Dock = DockStyle.Fill, Font = Tema.Kucuk, ForeColor = Tema.YaziSolgun };
            alt.Controls.Add(_lblDurum);

            // Docking works through the collection in reverse, so the bottom band and top toolbar
            // take their space first and the Fill tab control gets what is left between them.
            Controls.Add(_sekmeler);
            Controls.Add(cubuk);
            Controls.Add(alt);
        }

        private TabPage KodSekmesi()
        {
            var sayfa = new TabPage("İndirim kodları") { BackColor = Tema.Zemin };

            _tabloKod = Izgara();
            // The fill weights on this tab add up to 100 (18 + 14 × 4 + 26), so each one is the
            // column's percentage of the grid width.
            _tabloKod.Columns.Add(new DataGridViewTextBoxColumn { Name = "kod", HeaderText = "Kod", FillWeight = 18 });
            _tabloKod.Columns.Add(new DataGridViewTextBoxColumn { Name = "indirim", HeaderText = "İndirim", FillWeight = 14 });
            _tabloKod.Columns.Add(new DataGridViewTextBoxColumn { Name = "enaz", HeaderText = "En az sepet", FillWeight = 14 });
            _tabloKod.Columns.Add(new DataGridViewTextBoxColumn { Name = "kullanim", HeaderText = "Kullanım", FillWeight = 14 });
            _tabloKod.Columns.Add(new DataGridViewTextBoxColumn { Name = "bitis", HeaderText = "Bitiş", FillWeight = 14 });
            _tabloKod.Columns.Add(new DataGridViewTextBoxColumn { Name = "durum", HeaderText = "Durum", FillWeight = 26 });
            // The grid is added before the Top label for the same docking reason, so the hint sits
            // above the grid and the grid fills the rest of the page.
            sayfa.Controls.Add(_tabloKod);

            sayfa.Controls.Add(new Label
            {
                Text = "Alıcı ödeme adımında bu kodu yazar. Kullanım adedi ve son geçerlilik tarihi vardır.",
                Dock = DockStyle.Top,
                Height = 32,
                Padding = new Padding(4, 8, 4, 4),
                Font = Tema.Kucuk,
                ForeColor = Tema.YaziSolgun,
            });

            return sayfa;
        }

        private TabPage OtomatikSekmesi()
        {
            var sayfa = new TabPage("Otomatik indirimler") { BackColor = Tema.Zemin };

            _tabloOtomatik = Izgara();
            // These weights also add up to 100 (24 + 12 + 16 + 18 + 18 + 12).
            _tabloOtomatik.Columns.Add(new DataGridViewTextBoxColumn { Name = "baslik", HeaderText = "Başlık", FillWeight = 24 });
            _tabloOtomatik.Columns.Add(new DataGridViewTextBoxColumn { Name = "indirim", HeaderText = "İndirim", FillWeight = 12 });
            _tabloOtomatik.Columns.Add(new DataGridViewTextBoxColumn { Name = "kapsam", HeaderText = "Kapsam", FillWeight = 16 });
            _tabloOtomatik.Columns.Add(new DataGridViewTextBoxColumn { Name = "kosul", HeaderText = "Koşul", FillWeight = 18 });
            _tabloOtomatik.Columns.Add(new DataGridViewTextBoxColumn { Name = "tarih", HeaderText = "Tarih aralığı", FillWeight = 18 });
            _tabloOtomatik.Columns.Add(new DataGridViewTextBoxColumn { Name = "durum", HeaderText = "Durum", FillWeight = 12 });
            sayfa.Controls.Add(_tabloOtomatik);

            sayfa.Controls.Add(new Label
            {
                Text = "Kod yoktur; koşul sağlanınca kendiliğinden uygulanır. Kapsam (tüm ürünler, seçili ürün veya kategori) ve koşul (en az tutar veya adet) seçilir.",
                Dock = DockStyle.Top,
                Height = 32,
                Padding = new Padding(4, 8, 4, 4),
                Font = Tema.Kucuk,
                ForeColor = Tema.YaziSolgun,
            });

            return sayfa;
        }

        /// <summary>
        /// Builds a read-only grid that allows only one full-row selection, so SelectedRows holds
        /// at most one row, and that row is what the delete handlers act on. With
        /// AutoGenerateColumns off, only the explicitly added columns appear; shared styling is
        /// then applied through Tema.Izgara.
        /// </summary>
        private static DataGridView Izgara()
        {
            var g = new DataGridView
            {
                Dock = DockStyle.Fill,
                AllowUserToAddRows = false,
                AllowUserToDeleteRows = false,
                ReadOnly = true,
                RowHeadersVisible = false,
                SelectionMode = DataGridViewSelectionMode.FullRowSelect,
                MultiSelect = false,
                AutoGenerateColumns = false,
                AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill,
            };
            Tema.Izgara(g);
            return g;
        }

        // ------------------------------------------------------------------
        // Genel yaşam döngüsü
        // ------------------------------------------------------------------
        public void OturumTazele()
        {
            // A session counts as usable only when one exists and reports itself open; the same
            // test is repeated before every API call.
            bool acik = Oturum.Etkin != null && Oturum.Etkin.Acik;
            _btnYenile.Enabled = acik;
            _btnKodEkle.Enabled = acik;
            _btnOtoEkle.Enabled = acik;
            _btnKodSil.Enabled = acik;
            _btnOtoSil.Enabled = acik;

            // When the session closes, the rows, lists and loaded flag are all wiped, so the next
            // BolumAcildi on a new session fetches fresh data instead of showing the previous
            // store's discounts.
            if (!acik)
            {
                _tabloKod.Rows.Clear();
                _tabloOtomatik.Rows.Clear();
                _kodlar.Clear();
                _otomatikler.Clear();
                _kategoriler.Clear();
                _yuklendi = false;
            }
        }

        /// <summary>Gezinti sekmesi buraya girince çalışır.</summary>
        public async void BolumAcildi()
        {
            // Runs as async void because it is called like an event; YenileAsync catches its own
            // exceptions, so none escape from here.
            if (Oturum.Etkin == null || !Oturum.Etkin.Acik) return;

            // The licence is rechecked on every visit, before the loaded flag, so losing the
            // feature hides data that was already loaded. Only the grid rows are cleared here; the
            // lists and _yuklendi stay as they were.
            var izin = Lisans.LisansKapisi.OzellikIzni("indirim_yonetimi", "İndirim yönetimi");
            if (!izin.Izinli)
            {
                _tabloKod.Rows.Clear();
                _tabloOtomatik.Rows.Clear();
                _btnYenile.Enabled = _btnKodEkle.Enabled = _btnOtoEkle.Enabled = false;
                _btnKodSil.Enabled = _btnOtoSil.Enabled = false;
                Durum(izin.Sebep, "uyari");
                return;
            }

            // After one completed load, later visits keep the current rows; the Yenile button is
            // the way to fetch again.
            if (_yuklendi) return;
            await YenileAsync();
        }

        // ------------------------------------------------------------------
        // Listele
        // ------------------------------------------------------------------
        private async System.Threading.Tasks.Task YenileAsync()
        {
            var oturum = Oturum.Etkin;
            if (oturum == null || !oturum.Acik) { Durum("Bağlantı yok.", "hata"); return; }

            // The button is disabled for the duration so a second click cannot start an
            // overlapping refresh; finally turns it back on even after an exception.
            _btnYenile.Enabled = false;
            Durum("İndirimler alınıyor...");

            try
            {
                // The three requests run one after another. A thrown exception skips everything
                // after it, including setting _yuklendi, while a non-successful result is only
                // recorded.
                var kod = await oturum.Api.IndirimKodlariAsync(1, 50);
                var oto = await oturum.Api.OtomatikIndirimlerAsync(1, 50);
                var kat = await oturum.Api.KategorileriListeleAsync();

                // Kategoriler yalnız otomatik indirim formundaki kategori seçimi için.
                if (kat.Basarili)
                {
                    _kategoriler.Clear();
                    // A successful result with null data is treated as an empty list rather than
                    // leaving the old items in place.
                    _kategoriler.AddRange(kat.Veri ?? new List<Kategori>());
                }

                var eksik = new List<string>();

                if (kod.Basarili)
                {
                    _kodlar.Clear();
                    _kodlar.AddRange(kod.Veri ?? new List<IndirimKodu>());
                    KodTablosunuDoldur();
                }
                else eksik.Add("kodlar: " + kod.HataMetni);

                if (oto.Basarili)
                {
                    _otomatikler.Clear();
                    _otomatikler.AddRange(oto.Veri ?? new List<OtomatikIndirim>());
                    OtomatikTablosunuDoldur();
                }
                else eksik.Add("otomatik: " + oto.HataMetni);

                _yuklendi = true;

                // With no failures the message is a count, for example 4 codes and 2 automatic
                // discounts give "4 indirim kodu · 2 otomatik indirim". If the code fetch fails,
                // its error text is listed after the dash instead, and several failures are joined
                // with " · ".
                Durum(eksik.Count > 0
                        ? "Bazı bilgiler alınamadı — " + string.Join(" · ", eksik.ToArray())
                        : _kodlar.Count + " indirim kodu · " + _otomatikler.Count + " otomatik indirim",
                      eksik.Count > 0 ? "uyari" : "basarili");
            }
            catch (Exception ex)
            {
                Durum("Hata: " + ex.Message, "hata");
            }
            finally
            {
                _btnYenile.Enabled = true;
            }
        }

        private void KodTablosunuDoldur()
        {
            // The grid is rebuilt from scratch from _kodlar, so row order follows the order the
            // API returned.
            _tabloKod.Rows.Clear();
            foreach (var k in _kodlar)
            {
                var sorunlar = new List<string>();
                if (k.SuresiGecti) sorunlar.Add("süresi geçti");
                if (k.Tukendi) sorunlar.Add("tükendi");
                // A code that is both expired and used up shows "süresi geçti · tükendi"; one with
                // no problems shows "etkin".
                var durum = sorunlar.Count == 0 ? "etkin" : string.Join(" · ", sorunlar.ToArray());

                // Usage is shown as used / total, where the total is used plus remaining. For
                // example, 3 used and 7 remaining gives "3 / 10". An unknown remaining count gives
                // "3 / ?", and a null used count with 5 remaining gives "0 / 5".
                int i = _tabloKod.Rows.Add(
                    k.Kod ?? "-",
                    k.IndirimMetni,
                    Tutar(k.EnAzTutar, k.ParaBirimi),
                    (k.KullanilanAdet ?? 0) + " / " + (k.KalanAdet.HasValue ? (k.KullanilanAdet.GetValueOrDefault() + k.KalanAdet.Value).ToString() : "?"),
                    Tarih(k.BitisTarihi),
                    durum);
                // The model goes in the row's Tag so KodSilAsync can read its Id and counts back
                // from the selected row.
                _tabloKod.Rows[i].Tag = k;

                // Rows with any problem are greyed so expired or used-up codes stand apart from
                // active ones.
                if (sorunlar.Count > 0)
                {
                    _tabloKod.Rows[i].DefaultCellStyle.ForeColor = Tema.YaziSolgun;
                    _tabloKod.Rows[i].DefaultCellStyle.BackColor = Color.FromArgb(250, 250, 251);
                }
            }
        }

        private void OtomatikTablosunuDoldur()
        {
            _tabloOtomatik.Rows.Clear();
            foreach (var o in _otomatikler)
            {
                // Expired wins over not yet started; only a discount that is neither counts as
                // "etkin", and every other row is greyed below.
                var durum = o.SuresiGecti ? "süresi geçti" : o.Baslamadi ? "başlamadı" : "etkin";
                var tarih = Tarih(o.BaslangicTarihi) + " — " + Tarih(o.BitisTarihi);

                int i = _tabloOtomatik.Rows.Add(o.Baslik ?? "-", o.IndirimMetni, o.KapsamMetni, o.KosulMetni, tarih, durum);
                _tabloOtomatik.Rows[i].Tag = o;

                if (durum != "etkin")
                {
                    _tabloOtomatik.Rows[i].DefaultCellStyle.ForeColor = Tema.YaziSolgun;
                    _tabloOtomatik.Rows[i].DefaultCellStyle.BackColor = Color.FromArgb(250, 250, 251);
                }
            }
        }

        // ------------------------------------------------------------------
        // Ekle
        // ------------------------------------------------------------------
        /// <summary>Yazma işlemlerinden önce kapı bekçisi. Oluştur ve sil buradan geçer.</summary>
        private bool YazmaIzni(out string sebep)
        {
            // Uses the same feature key as BolumAcildi. Because it is checked on every create and
            // delete, a licence lost after the data loaded still blocks changes.
            var izin = Lisans.LisansKapisi.OzellikIzni("indirim_yonetimi", "İndirim yönetimi");
            sebep = izin.Sebep;
            return izin.Izinli;
        }

        private async System.Threading.Tasks.Task KodEkleAsync()
        {
            string sebep;
            if (!YazmaIzni(out sebep)) { Durum(sebep, "uyari"); return; }

            var oturum = Oturum.Etkin;
            if (oturum == null || !oturum.Acik) { Durum("Bağlantı yok.", "hata"); return; }

            // The dialog is disposed by the using block only after the awaited work finishes, so
            // form.Govde and form.Kod are still readable after the request returns.
            using (var form = new IndirimKoduFormu())
            {
                // Cancelling the dialog returns before any button is disabled or any request is
                // sent.
                if (form.ShowDialog(this) != DialogResult.OK) return;

                _btnKodEkle.Enabled = false;
                Durum("İndirim kodu oluşturuluyor...");

                try
                {
                    var sonuc = await oturum.Api.IndirimKoduOlusturAsync(form.Govde);
                    if (!sonuc.Basarili)
                    {
                        Durum("Oluşturulamadı: " + sonuc.HataMetni, "hata");
                        // A failure is shown both in the status line and in a warning box, which
                        // falls back to a fixed text when the API gave no error message.
                        MessageBox.Show(sonuc.HataMetni ?? "Bilinmeyen hata", "İndirim kodu oluşturulamadı",
                            MessageBoxButtons.OK, MessageBoxIcon.Warning);
                        return;
                    }

                    if (oturum.Kullanim != null) oturum.Kullanim.Ekle(1);
                    // The refresh writes its own count status, so the success message is set after
                    // it; in the other order the count would overwrite the message.
                    await YenileAsync();
                    // Switches to the codes tab so the new code is visible even if the user
                    // started from the other tab.
                    _sekmeler.SelectedIndex = 0;
                    Durum("İndirim kodu oluşturuldu: " + form.Kod, "basarili");
                }
                catch (Exception ex)
                {
                    Durum("Hata: " + ex.Message, "hata");
                }
                finally
                {
                    _btnKodEkle.Enabled = true;
                }
            }
        }

        private async System.Threading.Tasks.Task OtomatikEkleAsync()
        {
            string sebep;
            if (!YazmaIzni(out sebep)) { Durum(sebep, "uyari"); return; }

            var oturum = Oturum.Etkin;
            if (oturum == null || !oturum.Acik) { Durum("Bağlantı yok.", "hata"); return; }

            // The dialog receives whatever categories the last successful refresh loaded, possibly
            // none.
            using (var form = new OtomatikIndirimFormu(_kategoriler))
            {
                if (form.ShowDialog(this) != DialogResult.OK) return;

                _btnOtoEkle.Enabled = false;
                Durum("Otomatik indirim oluşturuluyor...");

                try
                {
                    var sonuc = await oturum.Api.OtomatikIndirimOlusturAsync(form.Govde);
                    if (!sonuc.Basarili)
                    {
                        Durum("Oluşturulamadı: " + sonuc.HataMetni, "hata");
                        MessageBox.Show(sonuc.HataMetni ?? "Bilinmeyen hata", "Otomatik indirim oluşturulamadı",
                            MessageBoxButtons.OK, MessageBoxIcon.Warning);
                        return;
                    }

                    if (oturum.Kullanim != null) oturum.Kullanim.Ekle(1);
                    await YenileAsync();
                    // Switches to the automatic discounts tab, index 1, so the new entry is in
                    // view.
                    _sekmeler.SelectedIndex = 1;
                    Durum("Otomatik indirim oluşturuldu: " + form.Baslik, "basarili");
                }
                catch (Exception ex)
                {
                    Durum("Hata: " + ex.Message, "hata");
                }
                finally
                {
                    _btnOtoEkle.Enabled = true;
                }
            }
        }

        // ------------------------------------------------------------------
        // Sil
        // ------------------------------------------------------------------
        private async System.Threading.Tasks.Task KodSilAsync()
        {
            string sebep;
            if (!YazmaIzni(out sebep)) { Durum(sebep, "uyari"); return; }

            var oturum = Oturum.Etkin;
            // Unlike the create handlers, a missing session returns here without writing any
            // status.
            if (oturum == null || !oturum.Acik) return;

            if (_tabloKod.SelectedRows.Count == 0)
            {
                Durum("Silmek için bir indirim kodu seç.", "uyari");
                _sekmeler.SelectedIndex = 0;
                return;
            }

            // The row's Tag holds the model set by KodTablosunuDoldur; a row without a model or an
            // Id ends the delete silently.
            var kod = _tabloKod.SelectedRows[0].Tag as IndirimKodu;
            if (kod == null || string.IsNullOrEmpty(kod.Id)) return;

            // The confirmation mentions past usage only when the code was used at least once; for
            // example, 3 uses adds "Bu kod 3 kez kullanılmış…", while 0 or null adds nothing.
            var ek = (kod.KullanilanAdet ?? 0) > 0
                ? "\r\n\r\nBu kod " + kod.KullanilanAdet.Value + " kez kullanılmış. Geçmiş siparişler etkilenmez."
                : "";

            var onay = MessageBox.Show(
                "\"" + kod.Kod + "\" indirim kodu silinecek." + ek + "\r\n\r\nDevam edilsin mi?",
                "İndirim kodunu sil", MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2);
            if (onay != DialogResult.Yes) return;

            _btnKodSil.Enabled = false;

            try
            {
                var sonuc = await oturum.Api.IndirimKoduSilAsync(kod.Id);
                // A failed delete is reported only in the status line, with no message box, and
                // leaves the grid as it was.
                if (!sonuc.Basarili)
                {
                    Durum("Silinemedi: " + sonuc.HataMetni, "hata");
                    return;
                }

                if (oturum.Kullanim != null) oturum.Kullanim.Ekle(1);
                await YenileAsync();
                Durum("İndirim kodu silindi: " + kod.Kod, "basarili");
            }
            catch (Exception ex)
            {
                Durum("Hata: " + ex.Message, "hata");
            }
            finally
            {
                _btnKodSil.Enabled = true;
            }
        }

        private async System.Threading.Tasks.Task OtomatikSilAsync()
        {
            string sebep;
            if (!YazmaIzni(out sebep)) { Durum(sebep, "uyari"); return; }

            var oturum = Oturum.Etkin;
            if (oturum == null || !oturum.Acik) return;

            if (_tabloOtomatik.SelectedRows.Count == 0)
            {
                Durum("Silmek için bir otomatik indirim seç.", "uyari");
                _sekmeler.SelectedIndex = 1;
                return;
            }

            var oto = _tabloOtomatik.SelectedRows[0].Tag as OtomatikIndirim;
            if (oto == null || string.IsNullOrEmpty(oto.Id)) return;

            // The prompt repeats the discount's scope text so the user sees which products stop
            // receiving it.
            var onay = MessageBox.Show(
                "\"" + oto.Baslik + "\" otomatik indirimi silinecek." +
                "\r\n\r\nİndirim hemen durur; " + oto.KapsamMetni + " için uygulanmaz." +
                "\r\n\r\nDevam edilsin mi?",
                "Otomatik indirimi sil", MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2);
            if (onay != DialogResult.Yes) return;

            _btnOtoSil.Enabled = false;

            try
            {
                var sonuc = await oturum.Api.OtomatikIndirimSilAsync(oto.Id);
                if (!sonuc.Basarili)
                {
                    Durum("Silinemedi: " + sonuc.HataMetni, "hata");
                    return;
                }

                if (oturum.Kullanim != null) oturum.Kullanim.Ekle(1);
                await YenileAsync();
                Durum("Otomatik indirim silindi: " + oto.Baslik, "basarili");
            }
            catch (Exception ex)
            {
                Durum("Hata: " + ex.Message, "hata");
            }
            finally
            {
                _btnOtoSil.Enabled = true;
            }
        }

        // ------------------------------------------------------------------
        // Ortak yardımcılar
        // ------------------------------------------------------------------
        private static string Tarih(DateTimeOffset? t)
        {
            // A missing date shows a dash. A present one is converted to the machine's local time
            // before formatting, so a value near midnight UTC can show the adjacent day.
            if (!t.HasValue) return "—";
            return t.Value.ToLocalTime().ToString("dd.MM.yyyy");
        }

        private static string Tutar(string? tutar, string paraBirimi)
        {
            if (string.IsNullOrWhiteSpace(tutar)) return "—";
            // Commas become dots and the text is parsed with the invariant culture, then printed
            // in Turkish format. For example, "99,9" becomes 99.9 and is shown as "99,90" followed
            // by the currency. Text that still fails to parse, such as "1.250,5" after the swap,
            // is shown unchanged with the currency.
            if (decimal.TryParse(tutar.Replace(',', '.'), System.Globalization.NumberStyles.Any,
                                 System.Globalization.CultureInfo.InvariantCulture, out var t))
                return t.ToString("N2", new System.Globalization.CultureInfo("tr-TR")) + " " + paraBirimi;
            return tutar + " " + paraBirimi;
        }

        /// <summary>
        /// The kind string ("hata", "uyari", "basarili" or empty) is passed to Tema.DurumRengi to
        /// choose the label colour; both the text and the colour are set through
        /// UiYardimci.Guvenli.
        /// </summary>
        private void Durum(string mesaj, string tur = "")
        {
            UiYardimci.Guvenli(this, () => { _lblDurum.Text = mesaj; _lblDurum.ForeColor = Tema.DurumRengi(tur); });
        }
    }
}
