/*
 * Drives a read-only probe of the shop interface from a Windows Forms panel, using the connection
 * of the active session. A run starts from either button: Hazirla resets the grid and progress bar
 * and locks the start buttons, a fresh service instance runs with a cancellation source, and each
 * result row comes back through a Progress callback into SatirEkle. When the run returns, Bitir
 * records the output folder and unlocks the output buttons, and Serbest always restores button
 * state and disposes the cancellation source. Later actions read the folder and summary file of
 * the last result, stored in _sonSonuc.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using ShopierPanel.Kesif;

namespace ShopierPanel.UI
{
    /// <summary>
    /// Sadece okuyan uç nokta keşif aracı. Ayarlar bölümünde kurulan bağlantıyı kullanır,
    /// yalnızca GET ve OPTIONS atar; hiçbir şeyi değiştirmez.
    /// </summary>
    public class KesifPaneli : UserControl
    {
        private Button _btnBaslat, _btnUrun;
        private TextBox _txtUrunId;
        private Button _btnIptal, _btnKlasor, _btnPaket, _btnOzet;
        private ProgressBar _cubuk;
        private DataGridView _tablo;
        private Label _lblDurum, _lblYuzde;
        /// <summary>
        /// Holds the source for the running operation only; it is created per run and set back to
        /// null in Serbest, so the cancel button does nothing between runs.
        /// </summary>
        private CancellationTokenSource _iptalKaynak;
        /// <summary>
        /// The last finished result; the folder, summary, packaging and double-click actions all
        /// read from it and return early while it is null.
        /// </summary>
        private KesifSonucu _sonSonuc;

        public KesifPaneli()
        {
            KurYerlesim();
        }

        private void KurYerlesim()
        {
            var ust = new Panel { Dock = DockStyle.Top, Height = 124, Padding = new Padding(12, 12, 12, 6) };

            var bilgi = new Label
            {
                Text = "Araç yalnızca okuma (GET) ve OPTIONS isteği atar. Hiçbir ürün veya sipariş oluşturulmaz, güncellenmez, silinmez.\r\nBağlantı Ayarlar bölümünde kurulur; bu ekran açık oturumu kullanır.",
                AutoSize = false, Location = new Point(14, 10), Size = new Size(700, 40),
                ForeColor = Tema.YaziSolgun, Font = Tema.Normal
            };

            // Stays disabled until DugmeDurumu sees an open session, which happens on typing in
            // the product box or on a call to OturumTazele.
            _btnBaslat = new Button { Text = "Keşfi Başlat", Location = new Point(770, 32), Size = new Size(120, 30), Enabled = false };
            _btnBaslat.Click += async (s, e) => await BaslatAsync();

            _btnIptal = new Button { Text = "İptal", Location = new Point(770, 66), Size = new Size(120, 26), Enabled = false };
            _btnIptal.Click += (s, e) => { if (_iptalKaynak != null) _iptalKaynak.Cancel(); _lblDurum.Text = "İptal ediliyor..."; };

            var lblUrun = new Label { Text = "Tek ürün incele (kimlik)", AutoSize = true, Location = new Point(14, 64) };
            _txtUrunId = new TextBox { Location = new Point(170, 61), Width = 130, Font = new Font("Consolas", 9.5f) };
            _txtUrunId.TextChanged += (s, e) => { if (_iptalKaynak == null) DugmeDurumu(); };
            _btnUrun = new Button { Text = "Ürünü incele", Location = new Point(310, 60), Size = new Size(120, 24), Enabled = false };
            _btnUrun.Click += async (s, e) => await UrunIncelemeAsync();

            ust.Controls.AddRange(new Control[] { bilgi, lblUrun, _txtUrunId, _btnUrun, _btnBaslat, _btnIptal });

            _tablo = new DataGridView
            {
                Dock = DockStyle.Fill, AllowUserToAddRows = false, AllowUserToDeleteRows = false,
                ReadOnly = true, SelectionMode = DataGridViewSelectionMode.FullRowSelect, MultiSelect = false,
                RowHeadersVisible = false, AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill,
                BackgroundColor = Color.White, BorderStyle = BorderStyle.None, EnableHeadersVisualStyles = false
            };
            _tablo.ColumnHeadersDefaultCellStyle.BackColor = Color.FromArgb(245, 245, 245);
            _tablo.ColumnHeadersDefaultCellStyle.Font = new Font("Segoe UI", 9f, FontStyle.Bold);
            _tablo.Columns.Add(new DataGridViewTextBoxColumn { Name = "metot", HeaderText = "Metot", FillWeight = 8 });
            _tablo.Columns.Add(new DataGridViewTextBoxColumn { Name = "yol", HeaderText = "Uç nokta", FillWeight = 30 });
            _tablo.Columns.Add(new DataGridViewTextBoxColumn { Name = "http", HeaderText = "HTTP", FillWeight = 7 });
            _tablo.Columns.Add(new DataGridViewTextBoxColumn { Name = "sure", HeaderText = "Süre", FillWeight = 8 });
            _tablo.Columns.Add(new DataGridViewTextBoxColumn { Name = "not", HeaderText = "Not", FillWeight = 47 });
            // Clicking a header raises this with RowIndex -1, which SatirDosyasiniAc ignores.
            _tablo.CellDoubleClick += (s, e) => SatirDosyasiniAc(e.RowIndex);

            var pnlTablo = new Panel { Dock = DockStyle.Fill, Padding = new Padding(12, 0, 12, 0) };
            pnlTablo.Controls.Add(_tablo);

            var alt = new Panel { Dock = DockStyle.Bottom, Height = 92, Padding = new Padding(12, 6, 12, 12) };
            // The maximum starts at the service's estimated step count; Hazirla resets it for each
            // run type.
            _cubuk = new ProgressBar { Location = new Point(14, 10), Size = new Size(700, 16), Maximum = KesifServisi.TahminiAdim };
            _lblYuzde = new Label { Text = "", AutoSize = true, Location = new Point(722, 10) };
            _lblDurum = new Label
            {
                Text = "PAT girip Keşfi Başlat düğmesine bas.", AutoSize = false,
                Location = new Point(14, 32), Size = new Size(700, 18), ForeColor = Color.FromArgb(90, 90, 90)
            };

            _btnKlasor = new Button { Text = "Çıktı klasörünü aç", Location = new Point(14, 56), Size = new Size(150, 28), Enabled = false };
            _btnKlasor.Click += (s, e) => { if (_sonSonuc != null && Directory.Exists(_sonSonuc.Klasor)) Process.Start("explorer.exe", "\"" + _sonSonuc.Klasor + "\""); };

            _btnPaket = new Button { Text = "Paylaşım paketi oluştur", Location = new Point(172, 56), Size = new Size(180, 28), Enabled = false };
            _btnPaket.Click += (s, e) => PaketOlustur();

            _btnOzet = new Button { Text = "Özeti kopyala", Location = new Point(360, 56), Size = new Size(130, 28), Enabled = false };
            _btnOzet.Click += (s, e) =>
            {
                if (_sonSonuc != null && File.Exists(_sonSonuc.OzetDosyasi))
                {
                    Clipboard.SetText(File.ReadAllText(_sonSonuc.OzetDosyasi));
                    _lblDurum.Text = "Özet panoya kopyalandı.";
                }
            };

            alt.Controls.AddRange(new Control[] { _cubuk, _lblYuzde, _lblDurum, _btnKlasor, _btnPaket, _btnOzet });

            // The fill panel is added before the top and bottom panels so that it is docked last
            // and takes only the space they leave.
            Controls.Add(pnlTablo);
            Controls.Add(ust);
            Controls.Add(alt);
        }

        private async Task UrunIncelemeAsync()
        {
            var oturum = Oturum.Etkin;
            var urunId = _txtUrunId.Text.Trim();
            // An empty or whitespace-only id stops here without touching the UI, in the same way
            // as a missing or closed session.
            if (oturum == null || !oturum.Acik || urunId.Length == 0) return;

            Hazirla(KesifServisi.UrunIncelemeAdimi, "Ürün " + urunId + " inceleniyor — yalnızca okuma yapılıyor.");
            _iptalKaynak = new CancellationTokenSource();
            // Progress captures the UI synchronization context when it is created here on the UI
            // thread, so SatirEkle can update controls directly.
            var ilerleme = new Progress<KesifSatiri>(SatirEkle);

            try
            {
                _sonSonuc = await new KesifServisi(oturum.Istemci).UrunIncelemeAsync(urunId, ilerleme, _iptalKaynak.Token);
                // If the service returns normally after a cancel request, Bitir reports the output
                // as partial; if it throws instead, the catch block shows the message.
                Bitir();
            }
            catch (Exception ex)
            {
                _lblDurum.Text = "Hata: " + ex.Message;
                MessageBox.Show(ex.Message, "Ürün inceleme hatası", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
            finally { Serbest(); }
        }


        /// <summary>Oturum durumu değiştiğinde butonları yeniden hesaplar.</summary>
        public void OturumTazele()
        {
            DugmeDurumu();
        }

        /// <summary>
        /// Every control is checked for null because the TextChanged handler or OturumTazele can
        /// run before all buttons exist. The product button needs both an open session and a
        /// non-blank id.
        /// </summary>
        private void DugmeDurumu()
        {
            var acik = Oturum.Etkin != null && Oturum.Etkin.Acik;
            var kimlikVar = _txtUrunId != null && _txtUrunId.Text.Trim().Length > 0;
            if (_btnBaslat != null) _btnBaslat.Enabled = acik;
            if (_btnUrun != null) _btnUrun.Enabled = acik && kimlikVar;
        }

        /// <summary>
        /// Disabling both start buttons here stops a second run from starting while one is in
        /// progress, since each run overwrites _iptalKaynak and _sonSonuc.
        /// </summary>
        private void Hazirla(int adimSayisi, string durum)
        {
            _tablo.Rows.Clear();
            _cubuk.Maximum = adimSayisi;
            _cubuk.Value = 0;
            _btnBaslat.Enabled = false;
            _btnUrun.Enabled = false;
            _btnIptal.Enabled = true;
            _btnKlasor.Enabled = false;
            _btnPaket.Enabled = false;
            _btnOzet.Enabled = false;
            _lblDurum.Text = durum;
        }

        /// <summary>
        /// Relies on _sonSonuc having just been set by a successful await; it reads the cancel flag
        /// before Serbest disposes the source.
        /// </summary>
        private void Bitir()
        {
            _lblDurum.Text = (_iptalKaynak != null && _iptalKaynak.IsCancellationRequested)
                ? "İptal edildi. Kısmi çıktı kaydedildi: " + _sonSonuc.Klasor
                : "Bitti. Çıktı: " + _sonSonuc.Klasor;
            _btnKlasor.Enabled = true;
            _btnPaket.Enabled = true;
            _btnOzet.Enabled = true;
        }

        private void Serbest()
        {
            // Re-enables the start buttons from the current session state rather than forcing them
            // on, so a session closed during the run keeps them off.
            DugmeDurumu();
            _btnIptal.Enabled = false;
            if (_iptalKaynak != null) { _iptalKaynak.Dispose(); _iptalKaynak = null; }
        }

        private async Task BaslatAsync()
        {
            var oturum = Oturum.Etkin;
            if (oturum == null || !oturum.Acik)
            {
                _lblDurum.Text = "Bağlı değil. Ayarlar bölümünden bağlan.";
                return;
            }

            Hazirla(KesifServisi.TahminiAdim, "Keşif başladı — istekler arası bekleme uygulanıyor, acele etmiyoruz.");
            _iptalKaynak = new CancellationTokenSource();
            var ilerleme = new Progress<KesifSatiri>(SatirEkle);

            try
            {
                _sonSonuc = await new KesifServisi(oturum.Istemci).CalistirAsync(ilerleme, _iptalKaynak.Token);
                Bitir();
            }
            catch (Exception ex)
            {
                _lblDurum.Text = "Hata: " + ex.Message;
                MessageBox.Show(ex.Message, "Keşif hatası", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
            finally { Serbest(); }
        }

        private void SatirEkle(KesifSatiri s)
        {
            // A status code of 0 is shown as a dash, and the duration is written in milliseconds.
            var satirNo = _tablo.Rows.Add(s.Metot, s.Yol, s.HttpKod != 0 ? s.HttpKod.ToString() : "—",
                s.SureMs + " ms", s.Not);
            var satir = _tablo.Rows[satirNo];
            // The file name is stored in the row's Tag so that a double-click can find the raw
            // reply later.
            satir.Tag = s.DosyaAdi;

            // Any status other than the two known values is painted red, so unknown or failed
            // outcomes stand out.
            switch (s.Durum)
            {
                case "basarili":
                    satir.DefaultCellStyle.BackColor = Color.FromArgb(238, 249, 238); break;
                case "bos":
                    satir.DefaultCellStyle.ForeColor = Color.FromArgb(130, 130, 130); break;
                default:
                    satir.DefaultCellStyle.BackColor = Color.FromArgb(253, 240, 240); break;
            }

            // A note beginning with "Allow:" and mentioning PUT or PATCH turns the row yellow and
            // bold, replacing the status colour. For example, "Allow: GET, PATCH" is highlighted
            // but "Allow: GET, HEAD" is not. The match is on a substring, so any word containing
            // those letters also counts.
            if (s.Not != null && s.Not.StartsWith("Allow:", StringComparison.OrdinalIgnoreCase))
            {
                if (s.Not.IndexOf("PUT", StringComparison.OrdinalIgnoreCase) >= 0
                    || s.Not.IndexOf("PATCH", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    satir.DefaultCellStyle.BackColor = Color.FromArgb(255, 248, 214);
                    satir.DefaultCellStyle.Font = new Font(_tablo.Font, FontStyle.Bold);
                }
            }

            _tablo.FirstDisplayedScrollingRowIndex = satirNo;

            // The maximum is only an estimate, so the bar is capped to avoid setting Value above
            // Maximum, which throws. With a maximum of 40 and 43 rows, the label stays at "40 /
            // 40".
            if (_cubuk.Value < _cubuk.Maximum) _cubuk.Value = _cubuk.Value + 1;
            _lblYuzde.Text = _cubuk.Value + " / " + _cubuk.Maximum;
        }

        private void SatirDosyasiniAc(int satirNo)
        {
            if (satirNo < 0 || _sonSonuc == null) return;
            var ad = _tablo.Rows[satirNo].Tag as string;
            if (ad == null) return;
            // Raw replies are expected as "<Tag>.ham.json" in the result folder; if that file is
            // missing, nothing happens.
            var yol = Path.Combine(_sonSonuc.Klasor, ad + ".ham.json");
            if (File.Exists(yol))
                Process.Start(new ProcessStartInfo(yol) { UseShellExecute = true });
        }

        private void PaketOlustur()
        {
            if (_sonSonuc == null) return;
            string gecici = null;
            try
            {
                // Paylaşıma YALNIZ maskeli dosyalar ve özet gider; ham içerik eklenmez.
                gecici = Path.Combine(Path.GetTempPath(), "shopier-kesif-" + Guid.NewGuid().ToString("N"));
                Directory.CreateDirectory(gecici);

                var eklenen = new List<string>();
                // Earlier zip files in the same folder do not match either filter, so they are
                // never packed again.
                foreach (var dosya in Directory.GetFiles(_sonSonuc.Klasor))
                {
                    var ad = Path.GetFileName(dosya);
                    if (ad.EndsWith(".maskeli.json", StringComparison.OrdinalIgnoreCase)
                        || ad.Equals("00-OZET.txt", StringComparison.OrdinalIgnoreCase))
                    {
                        File.Copy(dosya, Path.Combine(gecici, ad), true);
                        eklenen.Add(ad);
                    }
                }

                // The name has minute precision, so two packages made in the same minute share a
                // name; the older one is deleted first because CreateFromDirectory throws if the
                // target exists.
                var zip = Path.Combine(_sonSonuc.Klasor, "paylasim-" + DateTime.Now.ToString("yyyyMMdd-HHmm") + ".zip");
                if (File.Exists(zip)) File.Delete(zip);
                // Passing false puts the files at the root of the archive instead of inside a
                // folder named after the staging folder.
                ZipFile.CreateFromDirectory(gecici, zip, CompressionLevel.Optimal, false);
                Directory.Delete(gecici, true);

                _lblDurum.Text = eklenen.Count + " dosya paketlendi: " + Path.GetFileName(zip);
                // The "/select," argument opens Explorer with the new zip highlighted.
                Process.Start("explorer.exe", "/select,\"" + zip + "\"");
            }
            catch (Exception ex)
            {
                // Errors only update the status label, with no dialog as the run methods show.
                _lblDurum.Text = "Paketleme hatası: " + ex.Message;
                try { if (gecici != null && Directory.Exists(gecici)) Directory.Delete(gecici, true); }
                catch { }
            }
        }
    }
}
