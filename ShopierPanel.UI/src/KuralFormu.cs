/*
 * Builds a dialog that turns the chosen price, stock and listing operations into a TopluKural,
 * passes it with the product list to KuralMotoru.PlanCikar, and shows the resulting plan row by
 * row in a grid. Applying writes one queue entry per applicable row, each carrying its old and new
 * values, under a fresh group id, then runs that group through KuyrukServisi with progress
 * reporting and a cancellation token. Undo works on the same group id. The plan, the group id and
 * the cancellation source are shared form state: any operation change discards the plan, and a
 * non-null cancellation source marks a running apply or undo.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using System.Linq;
using ShopierPanel.Api;
using ShopierPanel.Api.Modeller;
using ShopierPanel.Islem;
using ShopierPanel.Veri;
using ShopierPanel.Lisans;

namespace ShopierPanel.UI
{
    // ----------------------------------------------------------------------
    // Toplu kural formu.
    //
    // Birden çok ürüne tek hamlede kural uygular:
    //   - Fiyat      : sabit / tutar / yüzde artır / azalt + yuvarlama + alt-üst sınır
    //   - Stok       : sabit / miktar kadar artır-azalt / sıfırla
    //   - Listeleme  : mağazada göster / gizle
    //
    // ÖNCE ÖNİZLEME. "Ne olacak" okunur biçimde ekranda gösterilir.
    // Sınır dışına taşan satır hatalı sayılır ve uygulanmaz.
    // Uygulanan değişiklikler grup halinde kuyruğa yazılır ve geri alınabilir.
    // ----------------------------------------------------------------------
    public class KuralFormu : Form
    {
        /// <summary>
        /// Fixed for the dialog's lifetime; every preview plans over this same list.
        /// </summary>
        private readonly List<Urun> _urunler;
        private ComboBox _cmbFiyat, _cmbYuvarlama, _cmbStok, _cmbListeleme;
        private TextBox  _txtFiyatDeger, _txtEnAz, _txtEnFazla, _txtStokDeger;
        private Button   _btnOnizle, _btnUygula, _btnIptal, _btnGeriAl, _btnKapat;
        private CheckBox _chkSadeceDegisen;
        private DataGridView _tablo;
        private ProgressBar  _cubuk;
        private Label    _lblDurum, _lblOzet;

        /// <summary>
        /// Current preview; null means there is no usable preview, which keeps Uygula disabled.
        /// Onizle sets it, and PlaniBosalt clears it on any operation change.
        /// </summary>
        private KuralPlani _plan;
        /// <summary>
        /// Stays null until an apply has queued entries, and GeriAlAsync returns early while it is
        /// null. Each new apply replaces it with a new group.
        /// </summary>
        private string     _grupId;      // kuyruk grubu (geri alma için)
        /// <summary>
        /// Non-null only while an apply or undo runs. DugmeDurumu reads it to block Önizle and
        /// Uygula, and the İptal handler cancels through it.
        /// </summary>
        private System.Threading.CancellationTokenSource _iptalKaynak;

        /// <summary>
        /// True after an apply with at least one success or after any undo, so whoever opened the
        /// dialog can tell whether product data changed.
        /// </summary>
        public bool DegisiklikYapildi { get; private set; }

        public KuralFormu(List<Urun> urunler)
        {
            // A null list becomes an empty one, so the title, labels and planning can use Count
            // without checks.
            _urunler = urunler ?? new List<Urun>();

            Text = "Toplu kural — " + _urunler.Count + " ürün";
            StartPosition   = FormStartPosition.CenterParent;
            ClientSize      = new Size(1000, 640);
            MinimumSize     = new Size(940, 560);
            MaximizeBox     = false;
            BackColor       = Tema.Zemin;
            Font            = Tema.Normal;

            // The controls must exist before the theme is applied and before DugmeDurumu reads the
            // combo boxes and buttons.
            KurYerlesim();
            Tema.Uygula(this);
            DugmeDurumu();
        }

        // ---------- Yerleşim ---------------------------------------------

        private void KurYerlesim()
        {
            // ÜST: kural paneli
            var ust = new Panel { Dock = DockStyle.Top, Height = 176, BackColor = Tema.Kart };
            // Draws a one-pixel divider along the panel's bottom edge; the pen is disposed after
            // each paint.
            ust.Paint += (s, e) =>
            {
                using (var kalem = new Pen(Tema.Cizgi)) e.Graphics.DrawLine(kalem, 0, ust.Height - 1, ust.Width, ust.Height - 1);
            };

            ust.Controls.Add(new Label
            {
                Text = "Kural " + _urunler.Count + " ürüne uygulanacak. Listeyi Ürünler ekranındaki filtre belirliyor.",
                AutoSize = false, Location = new Point(16, 10), Size = new Size(960, 18),
                ForeColor = Tema.YaziSolgun
            });

            // ---- Fiyat satırı
            int y = 36;
            ust.Controls.Add(Etiket("Fiyat işlemi", 16, y));
            // The first string of each option is the key that KuralKur and DugmeDurumu compare,
            // such as "dokunma"; the second string is only what the user sees.
            _cmbFiyat = Acilir(16, y + 18, 190, new[]
            {
                new FiltreSecenek("dokunma",     "Dokunma"),
                new FiltreSecenek("yuzde_artir", "Yüzde artır"),
                new FiltreSecenek("yuzde_azalt", "Yüzde azalt"),
                new FiltreSecenek("tutar_artir", "Tutar ekle"),
                new FiltreSecenek("tutar_azalt", "Tutar çıkar"),
                new FiltreSecenek("sabit_yap",   "Sabit fiyat yap"),
            });
            // Changing an operation throws away the preview, so a plan built for a different rule
            // can't be applied.
            _cmbFiyat.SelectedIndexChanged += (s, e) => { PlaniBosalt(); DugmeDurumu(); };

            ust.Controls.Add(Etiket("Değer", 216, y));
            _txtFiyatDeger = Kutu(216, y + 18, 90);

            ust.Controls.Add(Etiket("Yuvarlama", 316, y));
            _cmbYuvarlama = Acilir(316, y + 18, 170, new[]
            {
                new FiltreSecenek("yok",        "Yok (kuruşlu)"),
                new FiltreSecenek("tam_sayi",   "Tam sayı"),
                new FiltreSecenek("kurus_99",   "99 kuruş"),
                new FiltreSecenek("kurus_95",   "95 kuruş"),
                new FiltreSecenek("en_yakin_5", "En yakın 5"),
                new FiltreSecenek("en_yakin_10","En yakın 10"),
            });
            // Rounding shapes every new price, so changing it also clears the preview.
            _cmbYuvarlama.SelectedIndexChanged += (s, e) => PlaniBosalt();

            ust.Controls.Add(Etiket("Alt sınır", 496, y));
            _txtEnAz = Kutu(496, y + 18, 80);
            ust.Controls.Add(Etiket("Üst sınır", 586, y));
            _txtEnFazla = Kutu(586, y + 18, 80);

            ust.Controls.Add(new Label
            {
                Text = "Sınırlar boş veya 0 ise uygulanmaz. Sınır aşılırsa satır hata olarak işaretlenir; sessizce kırpılmaz.",
                AutoSize = false, Location = new Point(680, y + 20), Size = new Size(300, 30),
                Font = Tema.Kucuk, ForeColor = Tema.YaziSolgun
            });

            // ---- Stok + listeleme satırı
            y = 96;
            ust.Controls.Add(Etiket("Stok işlemi", 16, y));
            _cmbStok = Acilir(16, y + 18, 190, new[]
            {
                new FiltreSecenek("dokunma",  "Dokunma"),
                new FiltreSecenek("sabit_yap","Sabit değer yap"),
                new FiltreSecenek("artir",    "Artır"),
                new FiltreSecenek("azalt",    "Azalt"),
                new FiltreSecenek("sifirla",  "Sıfırla"),
            });
            _cmbStok.SelectedIndexChanged += (s, e) => { PlaniBosalt(); DugmeDurumu(); };

            ust.Controls.Add(Etiket("Değer", 216, y));
            _txtStokDeger = Kutu(216, y + 18, 90);

            ust.Controls.Add(Etiket("Listeleme", 316, y));
            _cmbListeleme = Acilir(316, y + 18, 170, new[]
            {
                new FiltreSecenek("dokunma","Dokunma"),
                new FiltreSecenek("ac",     "Mağazada göster"),
                new FiltreSecenek("gizle",  "Mağazada gizle"),
            });
            _cmbListeleme.SelectedIndexChanged += (s, e) => { PlaniBosalt(); DugmeDurumu(); };

            _btnOnizle = Tema.IkincilDugme("Önizle", 110, 28);
            _btnOnizle.Location = new Point(496, y + 17);
            _btnOnizle.Click   += (s, e) => Onizle();

            _chkSadeceDegisen = new CheckBox
            {
                Text = "Yalnızca değişecek ve hatalı satırları göster",
                AutoSize = true, Location = new Point(618, y + 21), Checked = true
            };
            // Only re-filters the rows of the existing plan; nothing is recalculated.
            _chkSadeceDegisen.CheckedChanged += (s, e) => TabloyuDoldur();

            // Özet şeridi
            _lblOzet = new Label
            {
                Text = "", AutoSize = false,
                Location = new Point(16, y + 52), Size = new Size(960, 20),
                Font = Tema.Kalin, ForeColor = Tema.Yazi
            };

            ust.Controls.AddRange(new Control[]
            {
                _cmbFiyat, _txtFiyatDeger, _cmbYuvarlama, _txtEnAz, _txtEnFazla,
                _cmbStok, _txtStokDeger, _cmbListeleme, _btnOnizle, _chkSadeceDegisen, _lblOzet
            });

            // ALT: çubuk + düğmeler
            var alt = new Panel { Dock = DockStyle.Bottom, Height = 84, BackColor = Tema.Kart };
            alt.Paint += (s, e) =>
            {
                using (var kalem = new Pen(Tema.Cizgi)) e.Graphics.DrawLine(kalem, 0, 0, alt.Width, 0);
            };

            _cubuk = new ProgressBar
            {
                Location = new Point(16, 12), Size = new Size(700, 16), Maximum = 100
            };

            _lblDurum = new Label
            {
                Text = "Kural tanımla, sonra Önizle.", AutoSize = false,
                Location = new Point(16, 34), Size = new Size(700, 18),
                ForeColor = Tema.YaziSolgun
            };

            _btnUygula = Tema.BirincilDugme("Uygula", 130, 32);
            _btnUygula.Location = new Point(16, 46);
            _btnUygula.Click   += async (s, e) => await UygulaAsync();

            _btnIptal = Tema.IkincilDugme("İptal", 90, 32);
            _btnIptal.Location = new Point(154, 46);
            _btnIptal.Enabled  = false;
            _btnIptal.Click   += (s, e) =>
            {
                // Only requests cancellation; the running service decides when to stop and reports
                // it through IptalEdildi. The null check covers a click when nothing is running.
                if (_iptalKaynak != null) _iptalKaynak.Cancel();
                Durum("İptal ediliyor...");
            };

            _btnGeriAl = Tema.TehlikeDugme("Bu işlemi geri al", 160, 32);
            _btnGeriAl.Location = new Point(252, 46);
            _btnGeriAl.Enabled  = false;
            _btnGeriAl.Click   += async (s, e) => await GeriAlAsync();

            _btnKapat = Tema.IkincilDugme("Kapat", 100, 32);
            _btnKapat.Location = new Point(430, 46);
            _btnKapat.Click   += (s, e) => Close();

            alt.Controls.AddRange(new Control[] { _cubuk, _lblDurum, _btnUygula, _btnIptal, _btnGeriAl, _btnKapat });
            // The status label spans y 34 to 52 and the buttons start at y 46, so the label is
            // raised above them to keep its text visible.
            _lblDurum.BringToFront();

            // ORTA: önizleme tablosu.
            var orta = new Panel { Dock = DockStyle.Fill, Padding = new Padding(12) };
            // Read-only preview grid; each row's Tag holds its KuralSatiri.
            _tablo = new DataGridView
            {
                Dock = DockStyle.Fill,
                AllowUserToAddRows = false, AllowUserToDeleteRows = false,
                ReadOnly = true, RowHeadersVisible = false,
                SelectionMode = DataGridViewSelectionMode.FullRowSelect,
                MultiSelect = false,
                AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill
            };
            _tablo.Columns.Add("id",         "Kimlik");
            _tablo.Columns.Add("baslik",     "Ürün");
            _tablo.Columns.Add("degisiklik", "Ne değişecek");
            _tablo.Columns.Add("not",        "Not");
            // Fill weights are relative: 12, 30, 32 and 26 add up to 100, so each number reads as
            // a rough percentage of the width.
            _tablo.Columns["id"].FillWeight         = 12;
            _tablo.Columns["baslik"].FillWeight     = 30;
            _tablo.Columns["degisiklik"].FillWeight = 32;
            _tablo.Columns["not"].FillWeight        = 26;
            Tema.Izgara(_tablo);
            orta.Controls.Add(_tablo);

            // The Fill panel is added first because WinForms docks controls from the last added
            // backwards, so the top and bottom panels claim their edges and the grid gets the
            // rest.
            Controls.Add(orta);
            Controls.Add(ust);
            Controls.Add(alt);
            CancelButton = _btnKapat;
        }

        private static Label Etiket(string metin, int x, int y)
        {
            return new Label { Text = metin, AutoSize = true, Location = new Point(x, y),
                               Font = Tema.Kucuk, ForeColor = Tema.YaziSolgun };
        }

        /// <summary>
        /// Selects the first option, which is the no-op or "Yok" choice in every list here. This
        /// runs before the caller subscribes to SelectedIndexChanged, so PlaniBosalt never fires
        /// before _tablo and _lblOzet exist.
        /// </summary>
        private ComboBox Acilir(int x, int y, int genislik, FiltreSecenek[] ogeler)
        {
            var c = new ComboBox
            {
                Location = new Point(x, y), Width = genislik,
                DropDownStyle = ComboBoxStyle.DropDownList,
                FlatStyle = FlatStyle.Standard
            };
            c.Items.AddRange(ogeler);
            c.SelectedIndex = 0;
            return c;
        }

        private static TextBox Kutu(int x, int y, int genislik)
        {
            return new TextBox
            {
                Location = new Point(x, y), Width = genislik,
                BorderStyle = BorderStyle.FixedSingle
            };
        }

        /// <summary>
        /// Resets the dialog to the no-preview state. Undo is also disabled here, and nothing but a
        /// finished apply or undo re-enables it, so after any rule change the last batch can no
        /// longer be undone from this dialog.
        /// </summary>
        private void PlaniBosalt()
        {
            _plan = null;
            _tablo.Rows.Clear();
            _lblOzet.Text = "";
            _btnGeriAl.Enabled = false;
            DugmeDurumu();
        }

        // ---------- Kural ------------------------------------------------

        private TopluKural KuralKur(out string hata)
        {
            // Returns null with a message at the first failed check; on success hata stays null.
            hata = null;
            var k = new TopluKural
            {
                FiyatIslemi      = FiltreSecenek.SeciliDeger(_cmbFiyat),
                YuvarlamaBicimi  = FiltreSecenek.SeciliDeger(_cmbYuvarlama),
                StokIslemi       = FiltreSecenek.SeciliDeger(_cmbStok),
                ListelemeIslemi  = FiltreSecenek.SeciliDeger(_cmbListeleme)
            };

            // Değer alanları: "dokunma" değilse zorunlu
            if (k.FiyatIslemi != "dokunma")
            {
                decimal fiyatDegeri;
                // Every price operation other than dokunma needs a value, whether it is a percent
                // or an amount.
                if (!Sayi(_txtFiyatDeger.Text, out fiyatDegeri))
                { hata = "Fiyat değeri geçerli bir sayı olmalı."; return null; }
                if (fiyatDegeri < 0) { hata = "Fiyat değeri negatif olamaz."; return null; }
                // A decrease of exactly 100 percent passes, while 100.5 is rejected.
                if (k.FiyatIslemi == "yuzde_azalt" && fiyatDegeri > 100)
                { hata = "Yüzde azaltma 100'den büyük olamaz."; return null; }
                k.FiyatDegeri = fiyatDegeri;
            }

            // sifirla needs no value, so its text box is ignored along with dokunma.
            if (k.StokIslemi != "dokunma" && k.StokIslemi != "sifirla")
            {
                int adet;
                // Accepts whole numbers only, parsed with invariant culture: "25" passes, while
                // "2,5", "1.000" and "-3" all fail.
                if (!int.TryParse(_txtStokDeger.Text.Trim(), System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out adet) || adet < 0)
                { hata = "Stok değeri geçerli bir sayı olmalı."; return null; }
                k.StokDegeri = adet;
            }

            decimal sinir;
            // Empty or unparseable limits are silently left unset rather than reported as errors.
            if (Sayi(_txtEnAz.Text, out sinir))    k.EnAzFiyat    = sinir;
            if (Sayi(_txtEnFazla.Text, out sinir)) k.EnFazlaFiyat = sinir;

            // The order is checked only when both limits are positive: 50 and 40 is an error, but
            // 0 and 40 is not, which matches the on-screen note that empty or zero limits are
            // ignored.
            if (k.EnAzFiyat > 0 && k.EnFazlaFiyat > 0 && k.EnAzFiyat > k.EnFazlaFiyat)
            { hata = "Alt sınır üst sınırdan büyük olamaz."; return null; }

            if (!k.BirSeyYapiyor())
            { hata = "Fiyat veya stok işlemi seç."; return null; }

            return k;
        }

        // Ondalık ayırıcı olarak virgül de kabul edilir
        private static bool Sayi(string ham, out decimal sonuc)
        {
            // Commas become dots before invariant parsing, so "12,5" becomes "12.5" and parses as
            // 12.5, but "1.234,50" becomes "1.234.50" and fails. NumberStyles.Any also accepts
            // signs and parentheses, so "(5)" parses as -5, which KuralKur's negative check
            // rejects for the price value.
            sonuc = 0;
            // Blank input returns false and leaves sonuc at 0.
            if (string.IsNullOrWhiteSpace(ham)) return false;
            return decimal.TryParse(ham.Trim().Replace(',', '.'), System.Globalization.NumberStyles.Any,
                                    System.Globalization.CultureInfo.InvariantCulture, out sonuc);
        }

        // ---------- Önizleme ---------------------------------------------

        private void Onizle()
        {
            string hata;
            TopluKural k = KuralKur(out hata);
            // When the rule is invalid, the previous plan and grid stay as they were.
            if (k == null) { Durum(hata, "hata"); return; }

            Cursor = Cursors.WaitCursor;
            try
            {
                // PlanCikar decides every row; the form only displays the plan and its counts.
                _plan = KuralMotoru.PlanCikar(_urunler, k);
                TabloyuDoldur();

                _lblOzet.Text = string.Format("{0} ürün  ·  {1} değişecek  ·  {2} değişiklik yok  ·  {3} hatalı",
                    _plan.Satirlar.Count, _plan.UygulanabilirSayisi, _plan.DegisiklikYokSayisi, _plan.HataliSayisi);

                // Zero applicable rows is shown as a warning; otherwise the status colour is
                // neutral.
                Durum(_plan.UygulanabilirSayisi == 0
                    ? "Uygulanacak değişiklik yok."
                    : _plan.UygulanabilirSayisi + " ürün güncellenecek.",
                    _plan.UygulanabilirSayisi == 0 ? "uyari" : "");
            }
            finally
            {
                // The finally restores the cursor and button states even if planning throws.
                Cursor = Cursors.Default;
                DugmeDurumu();
            }
        }

        private void TabloyuDoldur()
        {
            _tablo.Rows.Clear();
            if (_plan == null) return;
            bool filtrele = _chkSadeceDegisen.Checked;

            foreach (KuralSatiri s in _plan.Satirlar)
            {
                // A row is worth showing when it has an error or a non-empty update body; rows
                // with neither are hidden while the checkbox is ticked.
                bool degisecek = s.Hata != null || s.Govde.Count > 0;
                if (filtrele && !degisecek) continue;

                // Ozet() supplies the readable change text, and a null warning shows as an empty
                // cell.
                int i = _tablo.Rows.Add(s.UrunId, s.Baslik, s.Ozet(), s.Uyari ?? "");
                DataGridViewRow satir = _tablo.Rows[i];
                satir.Tag = s;

                // Colour priority goes error, then unchanged (grey text), then warned, then plain
                // change. A row with both an error and a warning is shown as an error.
                if (s.Hata != null)
                {
                    satir.DefaultCellStyle.BackColor = Color.FromArgb(253, 240, 240);
                    satir.DefaultCellStyle.ForeColor = Tema.Hata;
                }
                else if (s.Govde.Count == 0)
                {
                    satir.DefaultCellStyle.ForeColor = Color.FromArgb(150, 156, 166);
                }
                else if (s.Uyari != null)
                {
                    satir.DefaultCellStyle.BackColor = Color.FromArgb(255, 250, 232);
                }
                else
                {
                    satir.DefaultCellStyle.BackColor = Color.FromArgb(240, 249, 243);
                }
            }
        }

        private void DugmeDurumu()
        {
            // Any choice other than dokunma, listing included, enables Önizle; KuralKur decides
            // afterwards whether the rule is acceptable.
            bool varKural = FiltreSecenek.SeciliDeger(_cmbFiyat) != "dokunma"
                         || FiltreSecenek.SeciliDeger(_cmbStok)  != "dokunma"
                         || FiltreSecenek.SeciliDeger(_cmbListeleme) != "dokunma";
            // Both actions stay off while a cancellation source exists, meaning while an apply or
            // undo runs.
            _btnOnizle.Enabled = varKural && _iptalKaynak == null;
            _btnUygula.Enabled = _plan != null && _plan.UygulanabilirSayisi > 0 && _iptalKaynak == null;
        }

        // ---------- Uygula -----------------------------------------------

        private async System.Threading.Tasks.Task UygulaAsync()
        {
            Oturum o = Oturum.Etkin;
            // Without an open session, nothing is queued.
            if (o == null || !o.Acik) { Durum("Bağlantı yok.", "hata"); return; }
            if (_plan == null || _plan.UygulanabilirSayisi == 0) return;

            int sayi = _plan.UygulanabilirSayisi;

            // Lisans kapısı: toplu işlem plana göre sınırlı.
            var idziIzin = LisansKapisi.TopluIzni(sayi, "toplu_kural");
            // The gate is checked with the row count before anything is written, so a refused
            // batch leaves the queue untouched.
            if (!idziIzin.Izinli)
            {
                Durum(idziIzin.Sebep, "uyari");
                MessageBox.Show(idziIzin.Sebep, "Bu işlem planında kapalı", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            // Declining here also leaves the queue empty, because entries are added only after
            // this confirmation.
            if (MessageBox.Show(
                    sayi + " ürün güncellenecek.\r\n\r\n"
                  + "Eski değerler kaydedilir; işlem sonrasında \"Bu işlemi geri al\" düğmesiyle tümünü geri alabilirsin.\r\n\r\n"
                  + "Devam edilsin mi?",
                    "Toplu kural uygula", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
                return;

            KuyrukDepo kuyruk = new KuyrukDepo(o.Db);
            UrunDepo   urunDepo = new UrunDepo(o.Db);

            // A fresh group id ties all entries of this batch together, and undo later works on
            // this id alone.
            _grupId = KuyrukDepo.YeniGrupId();
            kuyruk.GrupAciklamasi(_grupId, "Toplu kural · " + sayi + " ürün");

            foreach (KuralSatiri s in _plan.Satirlar)
            {
                // Rows with errors and rows with no change are never queued.
                if (!s.Uygulanabilir) continue;
                // Geri alma kaydı: alan adı -> { eski, yeni }
                var geriAlGovde = new List<KeyValuePair<string, string[]>>();
                // The price is recorded only when it actually changes, and a missing old price is
                // stored as an empty string.
                if (s.YeniFiyat != null && s.YeniFiyat != s.EskiFiyat)
                {
                    geriAlGovde.Add(new KeyValuePair<string, string[]>("fiyat", new[] { s.EskiFiyat ?? "", s.YeniFiyat }));
                    // Para birimi de yazılır; geri alma fiyatı ürünün kendi para birimiyle gönderir.
                    string para = (string)((Dictionary<string, object>)s.Govde["priceData"])["currency"];
                    geriAlGovde.Add(new KeyValuePair<string, string[]>("currency", new[] { para, para }));
                }
                // Listing is recorded only when both states are known and differ, stored as Gizli
                // or Açık.
                if (s.YeniGizli != null && s.EskiGizli != null && s.EskiGizli != s.YeniGizli)
                    geriAlGovde.Add(new KeyValuePair<string, string[]>("listeleme",
                        new[] { s.EskiGizli.Value ? "Gizli" : "Açık", s.YeniGizli.Value ? "Gizli" : "Açık" }));
                // Stock is recorded whenever a new value exists, even if it equals the old one.
                // Numbers use invariant culture, and an unknown old stock becomes an empty string;
                // for example, old null and new 0 gives { "", "0" }.
                if (s.YeniStok != null)
                    geriAlGovde.Add(new KeyValuePair<string, string[]>("stok",
                        new[] { s.EskiStok == null ? "" : s.EskiStok.Value.ToString(System.Globalization.CultureInfo.InvariantCulture), s.YeniStok.Value.ToString(System.Globalization.CultureInfo.InvariantCulture) }));
                // s.Govde carries the update itself, while geriAlGovde carries the per-field old
                // and new values kept for undo.
                kuyruk.Ekle(_grupId, "urun_guncelle", s.UrunId, s.Govde, geriAlGovde);
            }

            // The shared busy flag is raised before the run and always lowered in finally.
            AnaForm.IslemSuruyor = true;
            _iptalKaynak = new System.Threading.CancellationTokenSource();
            KipDegistir(true);
            _cubuk.Value = 0;
            // Value is zeroed before Maximum is set, and Math.Max keeps Maximum at least 1.
            _cubuk.Maximum = Math.Max(1, sayi);

            // A Progress<T> created on the UI thread posts each report back to that thread, so the
            // bar and label are updated directly. Math.Min keeps Value within Maximum, because
            // ProgressBar throws for values above it.
            var ilet = new Progress<KuyrukDurumu>(d =>
            {
                _cubuk.Value = Math.Min(_cubuk.Maximum, d.Islenen);
                Durum(string.Format("{0} / {1} işlendi  ·  {2} başarılı  ·  {3} hata",
                    d.Islenen, d.Toplam, d.Basarili, d.Hatali));
            });

            try
            {
                KuyrukServisi servis = new KuyrukServisi(o.Api, kuyruk, urunDepo, o.Kullanim);
                KuyrukSonucu sonuc = await servis.UygulaAsync(_grupId, ilet, _iptalKaynak.Token);

                // A partial success still counts as a change.
                if (sonuc.Basarili > 0) DegisiklikYapildi = true;
                o.GerekirseYenile(TimeSpan.Zero);

                string ozet = string.Format("{0} başarılı, {1} hata{2}.",
                    sonuc.Basarili, sonuc.Hatali, sonuc.IptalEdildi ? " (iptal edildi)" : "");
                Durum(ozet, sonuc.Hatali > 0 ? "uyari" : "basarili");

                if (sonuc.HataOrnekleri.Count > 0)
                {
                    MessageBox.Show(ozet + "\r\n\r\nHata örnekleri:\r\n" + string.Join("\r\n", sonuc.HataOrnekleri.ToArray()),
                        "Toplu kural sonucu", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }

                // Undo is offered only if at least one update went through.
                _btnGeriAl.Enabled = sonuc.Basarili > 0;
            }
            catch (Exception ex)
            {
                // A failure during the run is shown in the status line instead of escaping the
                // click handler.
                Durum("Hata: " + ex.Message, "hata");
            }
            finally
            {
                AnaForm.IslemSuruyor = false;
                KipDegistir(false);
                // Disposing and nulling the source returns DugmeDurumu to its idle checks.
                if (_iptalKaynak != null) { _iptalKaynak.Dispose(); _iptalKaynak = null; }
            }
        }

        // ---------- Geri alma --------------------------------------------

        private async System.Threading.Tasks.Task GeriAlAsync()
        {
            // Lisans kapısı: geri alma plana bağlı bir özellik
            var geriIzin = LisansKapisi.OzellikIzni("geri_alma", "İşlemi geri alma");
            // This check comes before the session and group id checks, so a plan without undo is
            // told so even when there is nothing to undo.
            if (!geriIzin.Izinli)
            {
                Durum(geriIzin.Sebep, "uyari");
                MessageBox.Show(geriIzin.Sebep, "Geri alma kapalı", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            Oturum o = Oturum.Etkin;
            // _grupId is null until an apply in this dialog has queued entries.
            if (o == null || !o.Acik || _grupId == null) return;

            KuyrukDepo kuyruk = new KuyrukDepo(o.Db);
            // Counts the entries of this group that can still be reverted; at zero the method
            // stops with a warning.
            int geriAlinacak = kuyruk.GeriAlinabilirSayisi(_grupId);
            if (geriAlinacak == 0)
            {
                Durum("Geri alınacak kayıt yok.", "uyari");
                return;
            }

            // MessageBoxDefaultButton.Button2 makes No the default, so pressing Enter does not
            // start the revert.
            if (MessageBox.Show(
                    geriAlinacak + " ürün eski değerlerine döndürülecek.\r\n\r\n"
                  + "Bu işlem yeni bir güncelleme gönderir; kendisi de geri alınamaz. Devam edilsin mi?",
                    "Geri al", MessageBoxButtons.YesNo, MessageBoxIcon.Warning,
                    MessageBoxDefaultButton.Button2) != DialogResult.Yes)
                return;

            AnaForm.IslemSuruyor = true;
            _iptalKaynak = new System.Threading.CancellationTokenSource();
            KipDegistir(true);
            _cubuk.Value = 0;
            _cubuk.Maximum = Math.Max(1, geriAlinacak);

            // Handles progress the same way as apply, with a revert prefix in the status text.
            var ilet = new Progress<KuyrukDurumu>(d =>
            {
                _cubuk.Value = Math.Min(_cubuk.Maximum, d.Islenen);
                Durum(string.Format("Geri alınıyor: {0} / {1}  ·  {2} başarılı  ·  {3} hata",
                    d.Islenen, d.Toplam, d.Basarili, d.Hatali));
            });

            try
            {
                // Creates a new service and product store for this run, sharing the group's queue
                // store.
                KuyrukServisi servis = new KuyrukServisi(o.Api, kuyruk, new UrunDepo(o.Db), o.Kullanim);
                KuyrukSonucu sonuc = await servis.GeriAlAsync(_grupId, ilet, _iptalKaynak.Token);

                // Set whatever the outcome, since even a partial revert may have changed products.
                DegisiklikYapildi = true;
                Durum(string.Format("Geri alma bitti: {0} başarılı, {1} hata.", sonuc.Basarili, sonuc.Hatali),
                      sonuc.Hatali > 0 ? "uyari" : "basarili");
                // Re-enabled only while entries of the group remain revertible, for example after
                // a cancelled or partly failed revert.
                _btnGeriAl.Enabled = kuyruk.GeriAlinabilirSayisi(_grupId) > 0;
            }
            catch (Exception ex)
            {
                Durum("Geri alma hatası: " + ex.Message, "hata");
            }
            finally
            {
                AnaForm.IslemSuruyor = false;
                KipDegistir(false);
                if (_iptalKaynak != null) { _iptalKaynak.Dispose(); _iptalKaynak = null; }
            }
        }

        /// <summary>
        /// Switches controls between running and idle. Ending a run re-enables Uygula only if a
        /// plan with applicable rows remains, and undo is only ever switched off here; the callers
        /// decide when it returns.
        /// </summary>
        private void KipDegistir(bool calisiyor)
        {
            _btnOnizle.Enabled = !calisiyor;
            _btnUygula.Enabled = !calisiyor && _plan != null && _plan.UygulanabilirSayisi > 0;
            _btnIptal.Enabled  = calisiyor;
            _btnKapat.Enabled  = !calisiyor;
            _cmbFiyat.Enabled = _cmbStok.Enabled = _cmbListeleme.Enabled = !calisiyor;
            if (calisiyor) _btnGeriAl.Enabled = false;
        }

        /// <summary>
        /// tur selects the label colour through Tema.DurumRengi; the values used in this form are
        /// "", "hata", "uyari" and "basarili".
        /// </summary>
        private void Durum(string mesaj, string tur = "")
        {
            // Every status write goes through UiYardimci.Guvenli with this form, including writes
            // made after an await.
            UiYardimci.Guvenli(this, () =>
            {
                _lblDurum.Text = mesaj;
                _lblDurum.ForeColor = Tema.DurumRengi(tur);
            });
        }
    }
}
