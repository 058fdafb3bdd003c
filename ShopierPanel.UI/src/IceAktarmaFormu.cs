/*
 * Reads an edited .xlsx into a preview plan, checked against the local product store, and shows
 * its rows in a grid. It can let the user assign images to new-product rows, and on apply it
 * uploads local images, writes them into each row's request body, queues create and update jobs
 * under one group id, and runs that group with progress and cancellation. _plan is the shared
 * state: Onizle creates it, GorselAta and GorselleriYukleAsync change its rows in place, and
 * UygulaAsync queues them. The group id set by UygulaAsync is what GeriAlAsync reverses, so undo
 * needs an apply in the same form instance first. Licence checks gate new products, batch size,
 * image upload and undo.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using ShopierPanel.Api.Modeller;
using ShopierPanel.Excel;
using ShopierPanel.Islem;
using ShopierPanel.Lisans;
using ShopierPanel.Veri;

namespace ShopierPanel.UI
{
    /// <summary>
    /// Dışa aktarılan dosyanın düzenlenmiş halini geri yükler: ID'si doluysa mevcut ürünü günceller, boşsa
    /// yeni ürün açar. Değişen her alan kuyruğa eski değeriyle yazılır; uygulama sonrasında "geri al" düğmesi
    /// aynı grubu tersleyerek işlemi geri alır.
    ///
    /// Yeni ürünün görseli Shopier'in zorunlu media alanıdır; hem yerel dosya hem adres kabul edilir.
    /// Görseli yüklenemeyen yeni ürün, yer tutucu istenmediyse oluşturulmaz.
    /// </summary>
    public class IceAktarmaFormu : Form
    {
        private TextBox _txtDosya;
        private Button _btnSec, _btnOnizle, _btnGorsel, _btnUygula, _btnGeriAl, _btnIptal, _btnKapat;
        private DataGridView _tablo;
        private ProgressBar _cubuk;
        private Label _lblOzet, _lblDurum;
        private CheckBox _chkSadeceDegisen;
        /// <summary>
        /// Null until a preview runs and cleared when another file is chosen. Its row objects are
        /// changed in place by image assignment and upload, so the bodies queued on apply include
        /// those changes.
        /// </summary>
        private IceAktarmaPlani _plan;
        /// <summary>
        /// Set anew on every apply, so undo always targets the most recent batch run from this
        /// form; null before any apply, which makes GeriAlAsync return without doing anything.
        /// </summary>
        private string _grupId;
        /// <summary>
        /// Exists only while an apply or undo is running and is disposed and nulled in their
        /// finally blocks; the Cancel button only signals it when it is non-null.
        /// </summary>
        private CancellationTokenSource _iptalKaynak;
        /// <summary>
        /// Licence refusal reason from the last preview. When non-null, new-product rows are not
        /// queued and the image button stays disabled; null means new products are allowed or there
        /// are none.
        /// </summary>
        private string _yeniUrunKapali;
        /// <summary>
        /// Collects the URL of every successful upload made from this form; after an apply, entries
        /// that no product's media uses are deleted from the server.
        /// </summary>
        private readonly List<string> _yuklenenAdresler = new List<string>();

        /// <summary>Uygulama başarıyla çalıştıysa liste tazelenmelidir.</summary>
        public bool DegisiklikYapildi { get; private set; }

        public IceAktarmaFormu()
        {
            Text = "Excel ile toplu güncelleme";
            StartPosition = FormStartPosition.CenterParent;
            ClientSize = new Size(1000, 620);
            MinimumSize = new Size(900, 540);
            MaximizeBox = false;
            Font = Tema.Normal;
            BackColor = Tema.Zemin;

            // The layout must be built first because DugmeDurumu reads _txtDosya and sets button
            // states; with the empty path at start it disables Preview and Apply.
            KurYerlesim();
            Tema.Uygula(this);
            DugmeDurumu();
        }

        private void KurYerlesim()
        {
            // Three docked panels: a header with file controls and summary, a footer with progress
            // and actions, and a fill panel holding the grid.
            Panel ust = new Panel { Dock = DockStyle.Top, Height = 128, BackColor = Tema.Kart };
            ust.Paint += (s, e) => { using (Pen p = new Pen(Tema.Cizgi)) e.Graphics.DrawLine(p, 0, ust.Height - 1, ust.Width, ust.Height - 1); };
            ust.Controls.Add(new Label
            {
                Text = "Dışa aktarma ile ürettiğin dosyayı düzenleyip geri yükle. " +
                       "Kimlik kolonu dolu satırlar güncellenir, boş satırlar yeni ürün olarak oluşturulur.",
                AutoSize = false, Location = new Point(16, 12), Size = new Size(950, 18), Font = Tema.Normal, ForeColor = Tema.YaziSolgun
            });
            ust.Controls.Add(new Label
            {
                Text = "Güncellenebilir kolonlar: Başlık, Fiyat, Para birimi, Stok, Kargo ödeyen, Listeleme, Özel not.  " +
                       "Boş hücre \"değiştirmedim\" demektir.",
                AutoSize = false, Location = new Point(16, 32), Size = new Size(950, 18), Font = Tema.Kucuk, ForeColor = Tema.YaziSolgun
            });

            _txtDosya = new TextBox { Location = new Point(16, 60), Width = 600, ReadOnly = true, BorderStyle = BorderStyle.FixedSingle,
                                      BackColor = Color.FromArgb(250, 251, 253), Font = Tema.Normal };
            _btnSec = Tema.IkincilDugme("Dosya seç", 110, 26); _btnSec.Location = new Point(624, 59);
            _btnSec.Click += (s, e) => DosyaSec();
            _btnOnizle = Tema.IkincilDugme("Önizle", 100, 26); _btnOnizle.Location = new Point(742, 59);
            _btnOnizle.Click += (s, e) => Onizle();
            _btnGorsel = Tema.IkincilDugme("Görselleri ata", 130, 26); _btnGorsel.Location = new Point(850, 59);
            // Stays disabled until a preview finds new-product rows that the licence allows.
            _btnGorsel.Enabled = false;
            _btnGorsel.Click += (s, e) => GorselAta();

            _chkSadeceDegisen = new CheckBox { Text = "Yalnızca değişecek ve hatalı satırları göster",
                                               AutoSize = true, Location = new Point(16, 94), Checked = true, Font = Tema.Normal };
            // Only rebuilds the grid from the existing plan; the file is not read again.
            _chkSadeceDegisen.CheckedChanged += (s, e) => TabloyuDoldur();

            _lblOzet = new Label { Text = "", AutoSize = false, Location = new Point(400, 94), Size = new Size(570, 20),
                                   TextAlign = ContentAlignment.MiddleRight, Font = Tema.Kalin, ForeColor = Tema.Yazi };

            ust.Controls.AddRange(new Control[] { _txtDosya, _btnSec, _btnOnizle, _btnGorsel, _chkSadeceDegisen, _lblOzet });

            Panel alt = new Panel { Dock = DockStyle.Bottom, Height = 84, BackColor = Tema.Kart };
            alt.Paint += (s, e) => { using (Pen p = new Pen(Tema.Cizgi)) e.Graphics.DrawLine(p, 0, 0, alt.Width, 0); };
            _cubuk = new ProgressBar { Location = new Point(16, 12), Size = new Size(700, 16), Maximum = 100, Visible = false };
            _lblDurum = new Label { Text = "Dosya seçip Önizle düğmesine bas.", AutoSize = false, Location = new Point(16, 34),
                                    Size = new Size(700, 18), Font = Tema.Normal, ForeColor = Tema.YaziSolgun };
            _btnUygula = Tema.BirincilDugme("Uygula", 130, 32); _btnUygula.Location = new Point(16, 46);
            _btnUygula.Click += async (s, e) => await UygulaAsync();
            _btnIptal = Tema.IkincilDugme("İptal", 90, 32); _btnIptal.Location = new Point(154, 46); _btnIptal.Enabled = false;
            // This only signals the token; the queue service decides when work actually stops.
            _btnIptal.Click += (s, e) => { if (_iptalKaynak != null) _iptalKaynak.Cancel(); Durum("İptal ediliyor...", ""); };
            _btnGeriAl = Tema.TehlikeDugme("Bu işlemi geri al", 160, 32); _btnGeriAl.Location = new Point(252, 46); _btnGeriAl.Enabled = false;
            _btnGeriAl.Click += async (s, e) => await GeriAlAsync();
            _btnKapat = Tema.IkincilDugme("Kapat", 100, 32); _btnKapat.Location = new Point(430, 46);
            _btnKapat.Click += (s, e) => Close();
            alt.Controls.AddRange(new Control[] { _cubuk, _lblDurum, _btnUygula, _btnIptal, _btnGeriAl, _btnKapat });
            // The label spans y 34 to 52 while the buttons start at y 46, so it is brought to the
            // front to keep its text above the buttons' top edge.
            _lblDurum.BringToFront();

            Panel orta = new Panel { Dock = DockStyle.Fill, Padding = new Padding(12) };
            _tablo = new DataGridView
            {
                Dock = DockStyle.Fill, AllowUserToAddRows = false, AllowUserToDeleteRows = false, ReadOnly = true,
                SelectionMode = DataGridViewSelectionMode.FullRowSelect, MultiSelect = false, AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill
            };
            // TabloyuDoldur adds cell values by position, so this column order must match the
            // argument order of its Rows.Add call.
            _tablo.Columns.Add(new DataGridViewTextBoxColumn { Name = "satir", HeaderText = "Satır", FillWeight = 6f });
            _tablo.Columns.Add(new DataGridViewTextBoxColumn { Name = "tur", HeaderText = "İşlem", FillWeight = 9f });
            _tablo.Columns.Add(new DataGridViewTextBoxColumn { Name = "id", HeaderText = "Kimlik", FillWeight = 12f });
            _tablo.Columns.Add(new DataGridViewTextBoxColumn { Name = "baslik", HeaderText = "Ürün", FillWeight = 28f });
            _tablo.Columns.Add(new DataGridViewTextBoxColumn { Name = "degisiklik", HeaderText = "Ne değişecek", FillWeight = 40f });
            _tablo.Columns.Add(new DataGridViewTextBoxColumn { Name = "not", HeaderText = "Not", FillWeight = 14f });
            Tema.Izgara(_tablo);
            orta.Controls.Add(_tablo);
            // The fill panel is added before the top and bottom panels; WinForms docks in reverse
            // z-order, so the top and bottom panels take their space first and the grid fills what
            // remains.
            Controls.Add(orta);
            Controls.Add(ust);
            Controls.Add(alt);
            CancelButton = _btnKapat;
        }

        private void DosyaSec()
        {
            using (OpenFileDialog d = new OpenFileDialog())
            {
                d.Title = "Güncelleme dosyasını seç";
                d.Filter = "Excel çalışma kitabı (*.xlsx)|*.xlsx";
                d.InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
                // A cancelled dialog leaves the current file, plan and grid untouched.
                if (d.ShowDialog(this) != DialogResult.OK) return;
                _txtDosya.Text = d.FileName;
                // A new file discards the old plan and grid, so Apply cannot run rows from the
                // previous file; DugmeDurumu below disables it.
                _plan = null;
                _tablo.Rows.Clear();
                _lblOzet.Text = "";
                Durum("Dosya seçildi. Önizle düğmesine bas.");
                DugmeDurumu();
            }
        }

        private void Onizle()
        {
            var oturum = Oturum.Etkin;
            if (oturum == null || !oturum.Acik) { Durum("Bağlantı yok.", "hata"); return; }
            string yol = _txtDosya.Text.Trim();
            if (yol.Length == 0 || !File.Exists(yol)) { Durum("Dosya bulunamadı.", "hata"); return; }

            Cursor = Cursors.WaitCursor;
            try
            {
                var depo = new UrunDepo(oturum.Db);
                // The plan compares the sheet with products in the local store, which supplies the
                // old values shown as changes.
                _plan = new UrunIceAktarma(depo).PlanCikar(yol);
                if (!_plan.Basarili)
                {
                    // A failed read clears the grid and summary so no rows from an earlier preview
                    // remain visible; the finally block still resets the cursor and buttons.
                    _tablo.Rows.Clear();
                    _lblOzet.Text = "";
                    Durum(_plan.GenelHata, "hata");
                    MessageBox.Show(_plan.GenelHata, "Dosya okunamadı", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }

                TabloyuDoldur();
                // Summary counts come straight from the plan and are shown again in the same
                // format after image assignment.
                _lblOzet.Text = string.Format("{0} satır  ·  {1} uygulanacak  ·  {2} yeni ürün  ·  {3} değişiklik yok  ·  {4} hatalı",
                    _plan.Satirlar.Count, _plan.UygulanabilirSayisi, _plan.YeniSayisi, _plan.DegisiklikYokSayisi, _plan.HataliSayisi);

                // Yeni ürün açılacaksa: önce özelliğin varlığı, sonra kota.
                if (_plan.YeniSayisi > 0)
                {
                    // The feature check runs first, and the quota check for the new-row count runs
                    // only if it passes. Whichever check refuses supplies the reason: for example,
                    // with the feature allowed and 12 new rows over quota, the reason comes from
                    // YeniUrunIzni.
                    var ozellik = LisansKapisi.OzellikIzni("excel_yeni_urun", "Excel ile yeni ürün oluşturma");
                    if (ozellik.Izinli) ozellik = LisansKapisi.YeniUrunIzni(_plan.YeniSayisi);
                    if (!ozellik.Izinli)
                    {
                        // Refusal only blocks new products; update rows stay applicable and are
                        // queued on apply.
                        _yeniUrunKapali = ozellik.Sebep;
                        Durum(_plan.YeniSayisi + " yeni ürün satırı var ama " + ozellik.Sebep + " Güncelleme satırları uygulanabilir.", "uyari");
                    }
                    else _yeniUrunKapali = null;
                }
                else _yeniUrunKapali = null;

                // Images can be assigned only when there are new rows and new products are
                // allowed.
                _btnGorsel.Enabled = _plan.YeniSayisi > 0 && _yeniUrunKapali == null;
                if (_plan.GorselEksikSayisi > 0)
                    Durum(_plan.GorselEksikSayisi + " yeni ürünün görseli yok. \"Görselleri ata\" düğmesiyle görsel seç; Shopier görselsiz ürün kabul etmiyor.", "uyari");
                else
                    Durum(_plan.UygulanabilirSayisi == 0 ? "Uygulanacak değişiklik yok." : _plan.UygulanabilirSayisi + " ürün işlenecek.",
                          _plan.UygulanabilirSayisi == 0 ? "uyari" : "");
            }
            catch (Exception ex)
            {
                // Any exception while reading or planning ends up in the status line; the finally
                // block still runs after the early return on a failed plan.
                Durum("Önizleme hatası: " + ex.Message, "hata");
            }
            finally { Cursor = Cursors.Default; DugmeDurumu(); }
        }

        /// <summary>
        /// Yeni ürün satırlarının görseli eksik; rastgele bir görsel tahmin edilemez. Kullanıcı kendi
        /// görsellerini seçer.
        /// </summary>
        private void GorselAta()
        {
            if (_plan == null) return;
            var yeni = new List<IceAktarmaSatiri>();
            // Only new rows without an error are offered. The dialog gets these same row objects,
            // and after OK the counts are re-read from the plan, so any change it makes to them
            // shows up here.
            foreach (var s in _plan.Satirlar) if (s.YeniMi && s.Hata == null) yeni.Add(s);
            if (yeni.Count == 0) { Durum("Dosyada yeni ürün satırı yok.", "uyari"); return; }

            using (var f = new GorselAtamaFormu(yeni))
            {
                // Closing the dialog without OK leaves the grid, counts and status unchanged.
                if (f.ShowDialog(this) != DialogResult.OK) return;
            }
            TabloyuDoldur();
            _lblOzet.Text = string.Format("{0} satır  ·  {1} uygulanacak  ·  {2} yeni ürün  ·  {3} değişiklik yok  ·  {4} hatalı",
                _plan.Satirlar.Count, _plan.UygulanabilirSayisi, _plan.YeniSayisi, _plan.DegisiklikYokSayisi, _plan.HataliSayisi);
            DugmeDurumu();
            Durum(_plan.GorselEksikSayisi > 0 ? _plan.GorselEksikSayisi + " ürünün görseli hâlâ eksik; o ürünler oluşturulmayacak." : "Görseller atandı. Uygula düğmesi hazır.",
                  _plan.GorselEksikSayisi > 0 ? "uyari" : "basarili");
        }

        private void TabloyuDoldur()
        {
            _tablo.Rows.Clear();
            if (_plan == null) return;
            bool sadeceDegisen = _chkSadeceDegisen.Checked;
            foreach (var s in _plan.Satirlar)
            {
                // A row counts as worth showing if it has an error, is a new product or has at
                // least one change, so new rows appear when the filter is on.
                bool degisken = s.Hata != null || s.YeniMi || s.Degisiklikler.Count > 0;
                if (sadeceDegisen && !degisken) continue;

                // Values follow the column order set in KurYerlesim; a null warning is shown as an
                // empty cell.
                int i = _tablo.Rows.Add(s.ExcelSatirNo, s.YeniMi ? "Yeni ürün" : "Güncelle", s.UrunId,
                    s.Baslik, s.DegisiklikOzeti(), s.Uyari ?? "");
                DataGridViewRow row = _tablo.Rows[i];
                row.Tag = s;
                // Colours follow a fixed priority and the first matching branch wins: error red,
                // existing row with no change grey, warning yellow, otherwise green. A row with
                // both an error and changes is therefore red.
                if (s.Hata != null)
                {
                    row.DefaultCellStyle.BackColor = Color.FromArgb(253, 240, 240);
                    row.DefaultCellStyle.ForeColor = Tema.Hata;
                }
                else if (!degisken)
                {
                    row.DefaultCellStyle.ForeColor = Color.FromArgb(150, 156, 166);
                }
                else if (s.Uyari != null)
                {
                    row.DefaultCellStyle.BackColor = Color.FromArgb(255, 250, 232);
                }
                else
                {
                    row.DefaultCellStyle.BackColor = Color.FromArgb(240, 249, 243);
                }
            }
        }

        private async Task UygulaAsync()
        {
            var oturum = Oturum.Etkin;
            if (oturum == null || !oturum.Acik) { Durum("Bağlantı yok.", "hata"); return; }
            // Returns without a message when there is no plan or nothing to apply; the button
            // state normally prevents this case.
            if (_plan == null || _plan.UygulanabilirSayisi == 0) return;

            int adet = _plan.UygulanabilirSayisi;
            // The batch quota is checked against every applicable row, new and updated together,
            // before anything is uploaded or queued.
            var kota = LisansKapisi.TopluIzni(adet, null);
            if (!kota.Izinli)
            {
                Durum(kota.Sebep, "uyari");
                MessageBox.Show(kota.Sebep, "Bu işlem planında kapalı", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            if (MessageBox.Show(
                    adet + " ürün güncellenecek.\r\n\r\n" +
                    "Her ürün için yalnızca değişen alanlar gönderilir. Eski değerler kaydedilir; " +
                    "işlem sonrasında \"Bu işlemi geri al\" düğmesiyle tümünü geri alabilirsin.\r\n\r\n" +
                    "Devam edilsin mi?", "Toplu güncelleme", MessageBoxButtons.YesNo, MessageBoxIcon.Question)
                != DialogResult.Yes) return;

            var kuyruk = new KuyrukDepo(oturum.Db);
            var depo = new UrunDepo(oturum.Db);
            // Each apply gets a fresh group id, and its description names the file and the row
            // count.
            _grupId = KuyrukDepo.YeniGrupId();
            kuyruk.GrupAciklamasi(_grupId, "Excel toplu güncelleme · " + Path.GetFileName(_plan.DosyaYolu) + " · " + adet + " ürün");

            // Yeni ürünlerin görselleri bu aşamada yüklenir ve adresleri ürün gövdesine yazılır.
            if (_plan.YeniSayisi > 0)
            {
                // Images are uploaded before any job is queued so that each new row's body already
                // carries its media when it is queued. A false result (no permission, bad setup,
                // cancellation or no session) stops the apply before any job is added.
                _iptalKaynak = new CancellationTokenSource();
                _btnIptal.Enabled = true;
                bool tamam = false;
                try { tamam = await GorselleriYukleAsync(); }
                catch (OperationCanceledException) { Durum("İptal edildi; hiçbir ürün oluşturulmadı.", "uyari"); }
                finally
                {
                    _btnIptal.Enabled = false;
                    if (!tamam) { _iptalKaynak.Dispose(); _iptalKaynak = null; }
                }
                if (!tamam) return;
            }

            foreach (IceAktarmaSatiri s in _plan.Satirlar)
            {
                if (!s.Uygulanabilir) continue;
                if (s.YeniMi)
                {
                    // A create has nothing to restore, so no old values are passed; a missing id
                    // is passed as an empty string.
                    if (_yeniUrunKapali == null) kuyruk.Ekle(_grupId, "urun_olustur", s.UrunId ?? "", s.Govde, null);
                }
                else
                {
                    // Eski değerler yalnızca değişen alanlar içindir.
                    var eski = new List<KeyValuePair<string, string[]>>();
                    // Each changed field is stored with its old and new value. For example, a
                    // price going from 100 to 120 is stored under that field as {"100", "120"},
                    // which is what lets undo send the old value back.
                    foreach (var d in s.Degisiklikler) eski.Add(new KeyValuePair<string, string[]>(d.Alan, new[] { d.EskiDeger, d.YeniDeger }));
                    // Fiyat değiştiyse para birimi de yazılır; geri alma fiyatı ürünün kendi para birimiyle gönderir.
                    if (s.Govde.ContainsKey("priceData"))
                    {
                        string para = (string)((Dictionary<string, object>)s.Govde["priceData"])["currency"];
                        eski.Add(new KeyValuePair<string, string[]>("currency", new[] { para, para }));
                    }
                    kuyruk.Ekle(_grupId, "urun_guncelle", s.UrunId, s.Govde, eski);
                }
            }

            // Global flag for the main form while the run lasts; it is reset in finally whatever
            // the outcome.
            AnaForm.IslemSuruyor = true;
            if (_iptalKaynak == null) _iptalKaynak = new CancellationTokenSource();
            KipDegistir(true);
            _cubuk.Value = 0;
            // Math.Max keeps the maximum at least 1, and the Min clamp in the callback keeps Value
            // within range, because ProgressBar throws when Value exceeds Maximum.
            _cubuk.Maximum = Math.Max(1, adet);

            // Progress<T> is created on the UI thread, so its callback runs there and can touch
            // the bar directly.
            var ilerleme = new Progress<KuyrukDurumu>(d =>
            {
                _cubuk.Value = Math.Min(_cubuk.Maximum, d.Islenen);
                Durum(string.Format("{0} / {1} işlendi  ·  {2} başarılı  ·  {3} hata", d.Islenen, d.Toplam, d.Basarili, d.Hatali));
            });

            try
            {
                var servis = new KuyrukServisi(oturum.Api, kuyruk, depo, oturum.Kullanim);
                KuyrukSonucu sonuc = await servis.UygulaAsync(_grupId, ilerleme, _iptalKaynak.Token);
                // The caller refreshes its list only if at least one job succeeded.
                if (sonuc.Basarili > 0) DegisiklikYapildi = true;
                oturum.GerekirseYenile(TimeSpan.Zero);

                string ozet = string.Format("{0} başarılı, {1} hata{2}.", sonuc.Basarili, sonuc.Hatali, sonuc.IptalEdildi ? " (iptal edildi)" : "");
                Durum(ozet, sonuc.Hatali > 0 ? "uyari" : "basarili");
                if (sonuc.HataOrnekleri.Count > 0)
                    MessageBox.Show(ozet + "\r\n\r\nHata örnekleri:\r\n" + string.Join("\r\n", sonuc.HataOrnekleri.ToArray()),
                                    "Toplu güncelleme sonucu", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                // KipDegistir(false) in finally does not touch the undo button, so the value set
                // here remains: enabled only when something succeeded.
                _btnGeriAl.Enabled = sonuc.Basarili > 0;

                // Bu işlemde yüklenip artık kullanılmayan geçici görseller sunucudan silinir.
                if (_yuklenenAdresler.Count > 0 && sonuc.Basarili > 0)
                    await KopyalananlariSilAsync();
            }
            catch (Exception ex)
            {
                Durum("Hata: " + ex.Message, "hata");
            }
            finally
            {
                AnaForm.IslemSuruyor = false;
                KipDegistir(false);
                _btnGorsel.Enabled = false;
                if (_iptalKaynak != null) { _iptalKaynak.Dispose(); _iptalKaynak = null; }
            }
        }

        /// <summary>
        /// Yüklenen geçici görsellerden, yerel depodaki hiçbir ürünün medyasında geçmeyenleri sunucudan siler.
        /// Ürünlerde kullanılanlar korunur.
        /// </summary>
        private async Task KopyalananlariSilAsync()
        {
            var oturum = Oturum.Etkin;
            if (oturum == null || !oturum.Acik) return;
            try
            {
                // Depodaki ürünlerin kullandığı adresler derlenir; yalnızca bunlar arasında olmayan yüklemeler silinir.
                var depo = new UrunDepo(oturum.Db);
                // URLs are compared without regard to case, so an upload listed in a product's
                // media with different casing is kept.
                var kullanilanlar = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                // An empty filter reads every product in the local store, so an image used by any
                // product, not just this batch, is kept.
                foreach (Urun u in depo.HepsiniOku(new UrunFiltresi()))
                    if (u.Medyalar != null)
                        foreach (Medya m in u.Medyalar)
                            if (!string.IsNullOrWhiteSpace(m.Url)) kullanilanlar.Add(m.Url);

                var kullanilmayanlar = new List<string>();
                // For example, with 3 uploads of which 2 appear in some product's media, only 1 is
                // sent for deletion.
                foreach (string yuklenen in _yuklenenAdresler)
                    if (!kullanilanlar.Contains(yuklenen)) kullanilmayanlar.Add(yuklenen);

                if (kullanilmayanlar.Count == 0)
                {
                    // The status is appended to the existing text so the apply summary stays
                    // visible.
                    Durum(_lblDurum.Text + "  ·  Görseller Shopier tarafından kullanılıyor, sunucuda tutuluyor.", "");
                    return;
                }

                var bakim = new ShopierPanel.Yukleme.BakimServisi(null);
                ShopierPanel.Yukleme.BakimSonucu r = await bakim.DosyalariSilAsync(kullanilmayanlar, default(CancellationToken));
                if (!r.Basarili) { Durum(_lblDurum.Text + "  ·  Geçici görseller silinemedi (" + r.Hata + "); 30 gün içinde otomatik temizlenir.", "uyari"); return; }
                // 1048576 is 1024 × 1024, so for example 3145728 freed bytes are shown as 3 MB.
                Durum(_lblDurum.Text + "  ·  " + r.Silinen + " geçici görsel sunucudan silindi (" + Math.Round(r.BosalanBayt / 1048576.0, 2) + " MB).", "basarili");
            }
            catch (Exception ex)
            {
                Durum(_lblDurum.Text + "  ·  Geçici görsel temizliği yapılamadı: " + ex.Message, "uyari");
            }
        }

        /// <summary>
        /// Yeni ürün satırlarındaki yerel görsel dosyalarını yükler; elde edilen adresler, satırdaki diğer
        /// adreslerle birlikte ürün gövdesinin <c>media</c> dizisine yazılır (en çok 5).
        /// </summary>
        private async Task<bool> GorselleriYukleAsync()
        {
            var oturum = Oturum.Etkin;
            if (oturum == null || !oturum.Acik) return false;

            var isler = new List<KeyValuePair<IceAktarmaSatiri, List<string>>>();
            int toplamDosya = 0;
            foreach (var s in _plan.Satirlar)
            {
                // Only new, applicable rows are considered. Any entry not starting with "http"
                // (which also covers "https") is treated as a local file path to upload.
                if (!s.YeniMi || !s.Uygulanabilir) continue;
                var dosyalar = new List<string>();
                foreach (string g in s.Gorseller)
                    if (!g.StartsWith("http", StringComparison.OrdinalIgnoreCase)) dosyalar.Add(g);
                // Rows with only URLs are skipped here; their media is written in the last loop.
                if (dosyalar.Count == 0) continue;
                isler.Add(new KeyValuePair<IceAktarmaSatiri, List<string>>(s, dosyalar));
                toplamDosya += dosyalar.Count;
            }

            // Upload permission is checked only when there are local files, so a batch that uses
            // only URLs needs no upload permission.
            if (toplamDosya > 0)
            {
                var izin = LisansKapisi.OzellikIzni("gorsel_yukleme", "Görsel yükleme");
                if (!izin.Izinli)
                {
                    Durum(izin.Sebep, "hata");
                    MessageBox.Show(izin.Sebep + "\r\n\r\nYerel dosyalar yüklenemez; görsel olarak adres kullanabilirsin.",
                                    "Görsel yükleme kapalı", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return false;
                }
            }

            var yukleyici = new ShopierPanel.Yukleme.GorselYukleyici(null, null, null);
            if (toplamDosya > 0)
            {
                // Non-null means the upload setup is unusable; the text is shown to the user and
                // the apply is stopped.
                string eksik = yukleyici.YapilandirmaSorunu();
                if (eksik != null)
                {
                    Durum(eksik, "hata");
                    MessageBox.Show(eksik + "\r\n\r\nYerel dosyalar yüklenemez; görsel olarak yalnızca adres kullanabilirsin.",
                                    "Görsel yüklenemedi", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return false;
                }
            }
            _cubuk.Value = 0;
            // Progress here counts files rather than rows, and the maximum is kept at least 1.
            _cubuk.Maximum = Math.Max(1, toplamDosya);
            int yuklenen = 0, basarisiz = 0;

            foreach (var satirIsi in isler)
            {
                if (_iptalKaynak != null && _iptalKaynak.IsCancellationRequested)
                {
                    Durum("İptal edildi; hiçbir ürün oluşturulmadı.", "uyari");
                    return false; // iptal: yeni ürün açmayalım
                }
                var satir = satirIsi.Key;

                // Satırdaki adresler aynen alınır; yüklenen yerel dosyaların adresleri arkasına eklenir.
                var adresler = new List<string>();
                foreach (string g in satir.Gorseller) if (g.StartsWith("http", StringComparison.OrdinalIgnoreCase)) adresler.Add(g);

                // Every result, successful or not, advances the file counter, so the bar reaches
                // toplamDosya even when uploads fail.
                foreach (var sonuc in await yukleyici.YukleAsync(satirIsi.Value, null, _iptalKaynak != null ? _iptalKaynak.Token : default(CancellationToken)))
                {
                    _cubuk.Value = Math.Min(_cubuk.Maximum, ++yuklenen);
                    if (sonuc.Basarili)
                    {
                        adresler.Add(sonuc.Url);
                        _yuklenenAdresler.Add(sonuc.Url);
                    }
                    else basarisiz++;
                }
                Durum(yuklenen + " / " + toplamDosya + " görsel yüklendi" + (basarisiz > 0 ? ", " + basarisiz + " başarısız" : ""));

                // With no URL and every upload failed, the row gets the placeholder if it asked
                // for one; otherwise it gets an error, and the final loop then skips it.
                if (adresler.Count == 0)
                {
                    if (satir.YerTutucuKullan) YerTutucuKoy(satir);
                    else satir.Hata = "Görselleri yüklenemedi; ürün oluşturulmadı.";
                    continue;
                }
                // The row's image list is replaced by the final URLs, so local paths no longer
                // appear in it.
                satir.Gorseller.Clear();
                satir.Gorseller.AddRange(adresler);
                MedyaYaz(satir); // her adres ayrı media satırı olarak gider
            }

            // Gövdesine henüz media yazılmamış yeni satırlara da aynı media alanını yaz.
            foreach (var s in _plan.Satirlar)
            {
                // Rows processed above already have a "media" key and are not rewritten. URL-only
                // rows get their media here, and image-less rows that asked for a placeholder get
                // the placeholder.
                if (!s.YeniMi || s.Hata != null) continue;
                if (s.Gorseller.Count == 0 && s.YerTutucuKullan) { YerTutucuKoy(s); continue; }
                if (s.Gorseller.Count > 0 && !s.Govde.ContainsKey("media")) MedyaYaz(s);
            }

            // yuklenen counts processed files including failures, so the difference is the number
            // of successes. For example, 5 processed with 2 failed records 3.
            if (oturum.Kullanim != null && yuklenen > basarisiz) oturum.Kullanim.Ekle(0, 0, yuklenen - basarisiz, 0);

            if (basarisiz > 0)
                MessageBox.Show(basarisiz + " görsel yüklenemedi. Görselsiz kalan ürünler oluşturulmayacak.\r\n\r\n" +
                                "Yüklenen görseller sunucuda kaldı; kullanılmazlarsa görsel bakımı 30 gün sonra temizliyor.",
                                "Bazı görseller yüklenemedi", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            // Returns true even when some uploads failed; the affected rows already carry an error
            // or a placeholder.
            return true;
        }

        private static void YerTutucuKoy(IceAktarmaSatiri satir)
        {
            // Any previous images are dropped, so the placeholder becomes the only media entry,
            // and the body also gets customListing set to true.
            satir.Gorseller.Clear();
            satir.Gorseller.Add(ShopierPanel.Ayarlar.AyarServisi.Ornek.Ayar.Yukleme.YerTutucuGorsel);
            MedyaYaz(satir);
            satir.Govde["customListing"] = true;
        }

        /// <summary>Bir satırın görsellerini ürün gövdesindeki <c>media</c> dizisine yazar (en çok 5).</summary>
        private static void MedyaYaz(IceAktarmaSatiri satir)
        {
            // Placement numbers start at 1 and anything past the fifth image is dropped; for
            // example, 7 images give placements 1 to 5. Any existing "media" value in the body is
            // overwritten.
            var media = new List<object>();
            for (int i = 0; i < satir.Gorseller.Count && i < 5; i++)
                media.Add(new Dictionary<string, object> { { "type", "image" }, { "url", satir.Gorseller[i] }, { "placement", i + 1 } });
            satir.Govde["media"] = media;
        }

        private async Task GeriAlAsync()
        {
            // The licence is checked before the session and group id, so a refused plan always
            // sees its reason, even when there is nothing to undo.
            var izin = LisansKapisi.OzellikIzni("geri_alma", "İşlemi geri alma");
            if (!izin.Izinli)
            {
                Durum(izin.Sebep, "uyari");
                MessageBox.Show(izin.Sebep, "Geri alma kapalı", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            var oturum = Oturum.Etkin;
            if (oturum == null || !oturum.Acik || _grupId == null) return;
            var kuyruk = new KuyrukDepo(oturum.Db);
            // The count comes from the queue store for this group, not from the plan, so it
            // reflects what was actually applied.
            int adet = kuyruk.GeriAlinabilirSayisi(_grupId);
            if (adet == 0) { Durum("Geri alınacak kayıt yok.", "uyari"); return; }

            // No is the default button, because this sends a new update that cannot itself be
            // undone.
            if (MessageBox.Show(adet + " ürün eski değerlerine döndürülecek.\r\n\r\n" +
                                "Bu işlem yeni bir güncelleme gönderir; kendisi de geri alınamaz. Devam edilsin mi?",
                                "Geri al", MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2)
                != DialogResult.Yes) return;

            AnaForm.IslemSuruyor = true;
            _iptalKaynak = new CancellationTokenSource();
            KipDegistir(true);
            _cubuk.Value = 0;
            _cubuk.Maximum = Math.Max(1, adet);

            var ilerleme = new Progress<KuyrukDurumu>(d =>
            {
                _cubuk.Value = Math.Min(_cubuk.Maximum, d.Islenen);
                Durum(string.Format("Geri alınıyor: {0} / {1}  ·  {2} başarılı  ·  {3} hata", d.Islenen, d.Toplam, d.Basarili, d.Hatali));
            });
            try
            {
                var servis = new KuyrukServisi(oturum.Api, kuyruk, new UrunDepo(oturum.Db), oturum.Kullanim);
                KuyrukSonucu sonuc = await servis.GeriAlAsync(_grupId, ilerleme, _iptalKaynak.Token);
                // The list is marked for refresh whatever the counts, since the undo may have
                // changed products even when some entries failed.
                DegisiklikYapildi = true;
                Durum(string.Format("Geri alma bitti: {0} başarılı, {1} hata.", sonuc.Basarili, sonuc.Hatali), sonuc.Hatali > 0 ? "uyari" : "basarili");
                // Undo stays available only if the store still reports undoable entries, for
                // example after some entries failed.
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

        private void KipDegistir(bool calisiyor)
        {
            _cubuk.Visible = calisiyor;
            _btnSec.Enabled = !calisiyor;
            _btnOnizle.Enabled = !calisiyor;
            // Apply stays off after a run too, so the same preview is not queued twice; a new
            // preview turns it on again. Undo is switched off while running, and the caller sets
            // it afterwards.
            _btnUygula.Enabled = false;
            _btnIptal.Enabled = calisiyor;
            _btnKapat.Enabled = !calisiyor;
            if (calisiyor) _btnGeriAl.Enabled = false;
        }

        private void DugmeDurumu()
        {
            // Only Preview and Apply are updated here; the image and undo buttons keep whatever
            // state their own steps gave them.
            _btnOnizle.Enabled = _txtDosya.Text.Trim().Length > 0;
            _btnUygula.Enabled = _plan != null && _plan.UygulanabilirSayisi > 0;
        }

        private void Durum(string mesaj, string tur = "")
        {
            // The update goes through UiYardimci.Guvenli with this form instead of setting the
            // label directly. tur selects the colour through Tema.DurumRengi, and this form uses
            // "", "hata", "uyari" and "basarili".
            UiYardimci.Guvenli(this, () =>
            {
                _lblDurum.Text = mesaj;
                _lblDurum.ForeColor = Tema.DurumRengi(tur);
            });
        }
    }
}
