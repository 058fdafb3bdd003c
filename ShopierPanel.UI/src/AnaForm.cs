/*
 * Builds the main window and drives it: a left menu whose buttons each switch one content panel, a
 * top strip with the section title and account, an announcement strip, and a status bar. The
 * constructor lays out the controls, subscribes to session and licence events, and starts two
 * timers: one checks the local mirror data every minute, the other renews the licence every ten
 * minutes. When the window is first shown it tries to connect, then asks for agreement consent and
 * shows any announcement. Every session change passes through OturumDurumunuYansit, which updates
 * the labels and tells each section panel to refresh.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Forms;
using ShopierPanel.Ayarlar;
using ShopierPanel.Lisans;
using ShopierPanel.Senkron;

namespace ShopierPanel.UI
{
    /// <summary>Uygulamanın ana penceresi. Solda bölüm menüsü, sağda içerik, altta durum çubuğu.</summary>
    public class AnaForm : Form
    {
        /// <summary>Aynı anda birden fazla kez çalışmaması gereken uzun bir işlem sürerken
        /// true olur; otomatik ayna yenilemesi bu sırada atlanır.</summary>
        public static bool IslemSuruyor { get; set; }

        /// <summary>
        /// Sections in the order BolumEkle added them, which is also the menu order. BolumEkle uses
        /// the current Count to place each new button, and other methods pick sections by index.
        /// </summary>
        private readonly List<Bolum> _bolumler = new List<Bolum>();
        private Label _lblHesap;

        /// <summary>Hesap etiketinin üzerine gelindiğinde hesap kimliğini gösterir.</summary>
        private readonly ToolTip _ipucu = new ToolTip();
        private Label _lblNokta;
        private Label _lblDurum;
        private Panel _kenar;
        private Panel _icerik;
        private Panel _ustSerit;
        private Label _lblBolumBasligi;
        private Label _lblBolumAlt;
        private Label _lblKenarDurum;
        private System.Windows.Forms.Timer _lisansZamanlayici;
        /// <summary>
        /// Set on the first account-closed warning and never cleared, so repeated HesapKapatildi
        /// events show at most one message box per window.
        /// </summary>
        private bool _kapatmaBildirildi;
        private YukleniyorKatmani _yukleniyor;
        private System.Windows.Forms.Timer _aynaZamanlayici;
        private Panel _duyuruSerit;
        private Label _duyuruMetin;
        private Button _duyuruKapat;

        private KontrolPaneli _kontrol;
        private UrunlerPaneli _urunler;
        private DukkanPaneli _dukkan;
        private SiparislerPaneli _siparisler;
        private FinansPaneli _finans;
        private IndirimlerPaneli _indirimler;
        private VaryasyonlarPaneli _varyasyonlar;
        private LisansPaneli _lisans;
        private HakkindaPaneli _hakkinda;
        private AyarlarPaneli _ayarlar;
        private KesifPaneli _kesif;
        /// <summary>
        /// Kept in a field so OnFormClosed can remove the same delegate from the static
        /// Oturum.DurumDegisti event. A newly written lambda would not match the one that was
        /// added.
        /// </summary>
        private EventHandler _oturumDinleyici;

        public AnaForm()
        {
            Text = "ShopierPanel";
            StartPosition = FormStartPosition.CenterScreen;
            ClientSize = new Size(1180, 740);
            MinimumSize = new Size(1060, 680);
            Tema.SimgeUygula(this);
            // Lisans paketinde tanımlı kısayol (varsayılan Ctrl+Alt+A) konsolu açar.
            KeyPreview = true;
            // KeyPreview lets the form see the key before the focused control does. Handled and
            // SuppressKeyPress then stop the matched key from also reaching that control, for
            // example typing a character into a text box.
            KeyDown += (s, e) =>
            {
                if (!KonsolKisayoluMu(e)) return;
                e.Handled = true;
                e.SuppressKeyPress = true;
                KonsoluAc();
            };
            MaximizeBox = false;
            FormBorderStyle = FormBorderStyle.Sizable;
            Font = Tema.Normal;
            BackColor = Tema.Zemin;
            DoubleBuffered = true;   // yeniden çizimdeki titremeyi azaltır

            // Büyük ekranlarda pencereyi makul bir boyutta tut (Anlamsız bir boşluk bırakmayı engeller).
            Rectangle calisma = Screen.PrimaryScreen.WorkingArea;
            // Caps the window at 1600x1000 or the primary working area minus 40 px, whichever is
            // smaller. A 1920x1040 area gives 1600x1000; a 1366x728 area gives 1326x688.
            MaximumSize = new Size(Math.Min(1600, calisma.Width - 40), Math.Min(1000, calisma.Height - 40));

            // Sıra önemli: önce sabit alt/üst şeritler, sonra içerik alanı iki uca oturur.
            KurYerlesim();
            // The session event is handled through UiYardimci.Guvenli with this form before any
            // control is touched.
            _oturumDinleyici = (s, e) => UiYardimci.Guvenli(this, OturumDurumunuYansit);
            Oturum.DurumDegisti += _oturumDinleyici;
            // Called once directly so the labels and panels reflect a session that already exists
            // before any change event fires.
            OturumDurumunuYansit();
            // This needs KurYerlesim to have filled _bolumler and created the header labels first.
            BolumSec(_bolumler[0]);

            // Lisans durumu değişince duyuru şeridi güncellenir; hesap kapatılırsa kullanıcı uyarılır.
            LisansKapisi.Degisti += (s, e) => UiYardimci.Guvenli(this, DuyuruyuGoster);
            Oturum.HesapKapatildi += (s, e) => UiYardimci.Guvenli(this, HesapKapatildiUyarisi);

            // Yerel aynayı dakikada bir denetler; veri yeterince tazeyse atlanır
            _aynaZamanlayici = new System.Windows.Forms.Timer { Interval = 60000 };
            // The WinForms timer ticks on the UI thread and calls the async method without
            // awaiting it. 60000 ms is one minute.
            _aynaZamanlayici.Tick += (s, e) => AynayiGerekirseYenile();
            _aynaZamanlayici.Start();

            // Panel açık kaldığı sürece lisansı on dakikada bir yenile.
            _lisansZamanlayici = new System.Windows.Forms.Timer { Interval = 600000 };
            // Runs every 600000 ms (ten minutes), but only while a session is open. Any exception
            // is discarded, so a failed renewal just waits for the next tick.
            _lisansZamanlayici.Tick += async (s, e) =>
            {
                Oturum o = Oturum.Etkin;
                if (o == null || !o.Acik) return;
                try { await o.LisansiYenileAsync(); }
                catch (Exception) { }
            };
            _lisansZamanlayici.Start();

            // Bağlantı kurulunca ilk bölüme dön
            _ayarlar.BaglantiKuruldu += (s, e) => UiYardimci.Guvenli(this, () => BolumSec(_bolumler[0]));

            // Shown fires once, after the window first appears. The connection overlay and the
            // consent dialog therefore run with a visible window as their owner.
            Shown += async (s, e) => await AcilistaBaglanAsync();
        }

        // ------------------------------------------------------------------
        // Alt bileşenlerin yerleşimi
        // ------------------------------------------------------------------

        private void KurYerlesim()
        {
            // İçerik alanını, duyuru, üst ve alt şeritleri taşıyan panel
            Panel icOrtu = new Panel { Dock = DockStyle.Fill, BackColor = Tema.Zemin };
            _icerik = new Panel { Dock = DockStyle.Fill, BackColor = Tema.Zemin };

            // İçerik alanına "Yükleniyor" katmanı ekleniyor
            _yukleniyor = new YukleniyorKatmani();
            _icerik.Controls.Add(_yukleniyor);

            // Docking is applied from the last-added control back to the first. The bottom strip
            // docks first, then the top strip, then the announcement strip just under it, and
            // _icerik fills what remains.
            icOrtu.Controls.Add(_icerik); 
            icOrtu.Controls.Add(KurDuyuruSerit());
            icOrtu.Controls.Add(KurUstSerit());
            icOrtu.Controls.Add(KurAltSerit());

            Controls.Add(icOrtu);
            // Must run before the BolumEkle calls below, because they add their buttons to _kenar.
            KurKenar();

            // Tüm bölüm panelleri baştan oluşturulur; yalnızca seçilen bölüm görünür.
            _kontrol = new KontrolPaneli { Dock = DockStyle.Fill, Visible = false };
            _urunler = new UrunlerPaneli { Dock = DockStyle.Fill, Visible = false };
            _dukkan = new DukkanPaneli { Dock = DockStyle.Fill, Visible = false };
            _siparisler = new SiparislerPaneli { Dock = DockStyle.Fill, Visible = false };
            _finans = new FinansPaneli { Dock = DockStyle.Fill, Visible = false };
            _indirimler = new IndirimlerPaneli { Dock = DockStyle.Fill, Visible = false };
            _varyasyonlar = new VaryasyonlarPaneli { Dock = DockStyle.Fill, Visible = false };
            _lisans = new LisansPaneli { Dock = DockStyle.Fill, Visible = false };
            _hakkinda = new HakkindaPaneli { Dock = DockStyle.Fill, Visible = false };
            _ayarlar = new AyarlarPaneli { Dock = DockStyle.Fill, Visible = false };
            _kesif = new KesifPaneli { Dock = DockStyle.Fill, Visible = false };

            // The call order sets each button's vertical position and its index in _bolumler.
            // Index 0 is the section shown at startup and after each successful connection.
            BolumEkle("Panel", "Özet ve veri tazeliği", _kontrol);
            BolumEkle("Ürünler", "Senkron, filtre ve Excel aktarımı", _urunler);
            BolumEkle("Siparişler", "Sipariş listesi ve kargo bilgisi", _siparisler);
            BolumEkle("Finans", "Bakiye, ödemeler ve iadeler", _finans);
            BolumEkle("İndirimler", "İndirim kodları ve otomatik indirimler", _indirimler);
            BolumEkle("Dükkan", "Dükkan bilgisi ve ayarlar", _dukkan);
            BolumEkle("Varyasyonlar", "Ana varyasyon tanımları", _varyasyonlar);
            BolumEkle("Lisans", "Plan, limitler ve kullanım", _lisans);
            BolumEkle("Keşif", "Salt okunur uç nokta keşfi", _kesif);
            BolumEkle("Ayarlar", "Bağlantı, profil ve uygulama tercihleri", _ayarlar);
            BolumEkle("Hakkında", "Sürüm, projeler ve iletişim", _hakkinda);

            Tema.Uygula(_siparisler);
            Tema.Uygula(_finans);
            Tema.Uygula(_indirimler);
            Tema.Uygula(_lisans);
            Tema.Uygula(_hakkinda);
            Tema.Uygula(_kontrol);
            Tema.Uygula(_urunler);
            Tema.Uygula(_dukkan);
        }

        private void KurKenar()
        {
            _kenar = new Panel { Dock = DockStyle.Left, Width = 212, BackColor = Tema.Kenar, Tag = "temaDisi" };

            _kenar.Controls.Add(new Label
            {
                Text = "ShopierPanel", AutoSize = false,
                Location = new Point(20, 22), Size = new Size(180, 26),
                Font = new Font("Segoe UI", 13f, FontStyle.Bold),
                ForeColor = Color.White, Tag = "temaDisi"
            });
            _kenar.Controls.Add(new Label
            {
                Text = "Shopier yönetim paneli", AutoSize = false,
                Location = new Point(21, 48), Size = new Size(180, 18),
                Font = Tema.Kucuk, ForeColor = Tema.KenarYaziSolgun, Tag = "temaDisi"
            });

            // Kenarın altında bağlantı durumu
            Panel altKenar = new Panel { Dock = DockStyle.Bottom, Height = 60, BackColor = Tema.Kenar, Tag = "temaDisi" };
            // Sized for two lines, because OturumDurumunuYansit writes the display name and the
            // profile on separate lines.
            _lblKenarDurum = new Label
            {
                Text = "Bağlı değil", AutoSize = false,
                Location = new Point(20, 16), Size = new Size(178, 36),
                Font = Tema.Kucuk, ForeColor = Tema.KenarYaziSolgun, Tag = "temaDisi"
            };
            altKenar.Controls.Add(_lblKenarDurum);
            _kenar.Controls.Add(altKenar);

            // Kenar, icOrtu'dan sonra doğrudan forma eklenir; böylece
            // doldurma alanı kenarın sağında kalır.
            Controls.Add(_kenar);
        }

        private void BolumEkle(string ad, string altMetin, Control panel)
        {
            // Buttons stack down from y=88 in 42 px steps, 38 px tall with a 4 px gap. The first
            // is at 88, the second at 130, and the tenth at 88 + 9*42 = 466.
            int y = 88 + _bolumler.Count * 42;
            Button dugme = new Button
            {
                Text = "     " + ad,   // öğe metninin solunda boşluk bırak
                TextAlign = ContentAlignment.MiddleLeft,
                Location = new Point(0, y), Size = new Size(212, 38),
                FlatStyle = FlatStyle.Flat, BackColor = Tema.Kenar, ForeColor = Tema.KenarYazi,
                Font = Tema.Normal, Cursor = Cursors.Hand, UseVisualStyleBackColor = false, TabStop = false,
                Tag = "temaDisi"
            };
            dugme.FlatAppearance.BorderSize = 0;
            dugme.FlatAppearance.MouseOverBackColor = Tema.KenarUzerinde;
            dugme.FlatAppearance.MouseDownBackColor = Tema.KenarSecili;

            Bolum bolum = new Bolum { Ad = ad, AltMetin = altMetin, Panel = panel, Dugme = dugme };
            // The lambda captures this call's own Bolum, so each button selects its own section.
            dugme.Click += (s, e) => BolumSec(bolum);

            _kenar.Controls.Add(dugme);
            dugme.BringToFront();
            // The panel joins _icerik hidden. Only BolumSec makes it visible.
            _icerik.Controls.Add(panel);
            _bolumler.Add(bolum);
        }

        private Control KurDuyuruSerit()
        {
            // Starts hidden with zero height so it takes no space. DuyuruyuGoster and
            // DuyuruyuKapat always change Visible and Height together.
            _duyuruSerit = new Panel
            {
                Dock = DockStyle.Top, Height = 0, Visible = false,
                Padding = new Padding(16, 0, 8, 0)
            };
            _duyuruMetin = new Label
            {
                Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft,
                Font = Tema.Normal, AutoEllipsis = true
            };
            _duyuruMetin.Click += (s, e) => DuyuruAyrintisi();
            _duyuruMetin.Cursor = Cursors.Hand;
            _duyuruKapat = new Button
            {
                Text = "✕", Dock = DockStyle.Right, Width = 34,
                FlatStyle = FlatStyle.Flat, Font = Tema.Normal, Cursor = Cursors.Hand,
                TabStop = false, Tag = "temaDisi"
            };
            _duyuruKapat.FlatAppearance.BorderSize = 0;
            _duyuruKapat.Click += (s, e) => DuyuruyuKapat();
            _duyuruSerit.Controls.Add(_duyuruMetin);
            // The close button is added after the fill label, so it docks first and takes the
            // right 34 px. The label fills the rest.
            _duyuruSerit.Controls.Add(_duyuruKapat);
            return _duyuruSerit;
        }

        /// <summary>İlk kurulumda sözleşmeyi sorar. Onay verilmezse lisans sunucusuna
        /// veri gönderilmez.</summary>
        private void SozlesmeOnayiniSor()
        {
            Oturum o = Oturum.Etkin;
            // With no open session or no database, the method returns without touching
            // VeriGonderimiKapali, so the flag keeps its current value.
            if (o == null || !o.Acik || o.Db == null) return;

            // If consent is not needed, sending is switched on without showing the dialog.
            if (!SozlesmeFormu.OnayGerekli(o.Db))
            {
                LisansServisi.VeriGonderimiKapali = false;
                return;
            }

            using (SozlesmeFormu form = new SozlesmeFormu())
            {
                form.ShowDialog(this);
                // Only an explicit approval writes the consent and enables sending. Closing the
                // dialog any other way counts as refusal.
                if (form.Onaylandi)
                {
                    SozlesmeFormu.OnayYaz(o.Db);
                    LisansServisi.VeriGonderimiKapali = false;
                    Durum("Sözleşmeler onaylandı.");
                }
                else
                {
                    // onay yoksa lisans sunucusuna veri gönderilmez
                    LisansServisi.VeriGonderimiKapali = true;
                    Durum("Sözleşmeler onaylanmadı; lisans sunucusuna bilgi gönderilmiyor. Hakkında bölümünden onaylayabilirsin.");
                }
            }
        }

        /// <summary>Basılan tuşların lisans paketindeki konsol kısayoluna (varsayılan Ctrl+Alt+A)
        /// uyup uymadığını denetler. Konsol kapalıysa veya tuş çözümlenemezse false döner.</summary>
        private bool KonsolKisayoluMu(KeyEventArgs e)
        {
            LisansPaketi pkt = LisansKapisi.Durum?.Paket;
            KonsolAyari k = pkt?.Konsol;
            // A missing licence state, a missing package or a missing console setting all end with
            // k null. A console that is present but not enabled also returns false.
            if (k == null || !k.Acik) return false;
            string kisayol = k.Kisayol ?? "Ctrl+Alt+A";
            bool ctrl = kisayol.IndexOf("Ctrl", StringComparison.OrdinalIgnoreCase) >= 0;
            bool alt = kisayol.IndexOf("Alt", StringComparison.OrdinalIgnoreCase) >= 0;
            bool shift = kisayol.IndexOf("Shift", StringComparison.OrdinalIgnoreCase) >= 0;
            // Modifiers must match exactly. For "Ctrl+Alt+A", pressing Ctrl+Alt+Shift+A fails
            // because Shift is down but not requested.
            if (e.Control != ctrl || e.Alt != alt || e.Shift != shift) return false;
            // son '+' işaretinden sonrası tuştur
            int artiSon = kisayol.LastIndexOf('+');
            // "Ctrl+Shift+F5" yields "F5", which parses case-insensitively to Keys.F5. A string
            // with no '+' is treated as the key name alone. "Ctrl++" yields an empty name, which
            // fails to parse and returns false.
            string tus = artiSon >= 0 ? kisayol.Substring(artiSon + 1).Trim() : kisayol.Trim();
            if (!Enum.TryParse<Keys>(tus, true, out Keys hedef)) return false;
            return e.KeyCode == hedef;
        }

        private void KonsoluAc()
        {
            // Shown modally, so the main window blocks until the console closes. The using block
            // disposes the form afterwards.
            using (KonsolFormu form = new KonsolFormu())
            {
                form.ShowDialog(this);
            }
        }

        private void DuyuruyuGoster()
        {
            if (_duyuruSerit == null) return;
            LisansDurumu d = LisansKapisi.Durum;
            // An announcement exists only when the licence state has a package. No state, no
            // package, or blank text collapses the strip.
            Duyuru dy = d != null && d.PaketVar ? d.Paket.Duyuru : null;
            if (dy == null || string.IsNullOrWhiteSpace(dy.Metin))
            {
                _duyuruSerit.Visible = false;
                _duyuruSerit.Height = 0;
                return;
            }
            // A dismissible announcement stays hidden while its Imza equals the stored signature.
            // An announcement with a new Imza appears again. A non-dismissible one is shown even
            // if a signature is stored.
            if (dy.Kapatilabilir && KapatilmisDuyuru() == dy.Imza)
            {
                _duyuruSerit.Visible = false;
                _duyuruSerit.Height = 0;
                return;
            }
            Color zemin, yazi;
            // "kritik" and "uyari" get their own colour pairs. Any other value, including null,
            // falls to the default pair.
            switch (dy.Tur)
            {
                case "kritik": zemin = Color.FromArgb(253, 232, 232); yazi = Color.FromArgb(155, 28, 28); break;
                case "uyari": zemin = Color.FromArgb(255, 247, 227); yazi = Color.FromArgb(133, 92, 10); break;
                default: zemin = Color.FromArgb(232, 242, 254); yazi = Color.FromArgb(23, 78, 150); break;
            }
            _duyuruSerit.BackColor = zemin;
            _duyuruMetin.BackColor = zemin; _duyuruMetin.ForeColor = yazi;
            _duyuruKapat.BackColor = zemin; _duyuruKapat.ForeColor = yazi;
            _duyuruKapat.Visible = dy.Kapatilabilir;
            string basligi = string.IsNullOrWhiteSpace(dy.Baslik) ? "" : dy.Baslik + "  ·  ";
            // Line breaks become spaces so the text fits one line, and AutoEllipsis trims any
            // overflow. For example, title "Bakım" and text "a\r\nb" give "Bakım  ·  a  b".
            _duyuruMetin.Text = basligi + dy.Metin.Replace("\r", " ").Replace("\n", " ");
            _duyuruSerit.Height = 38;
            _duyuruSerit.Visible = true;
        }

        /// <summary>
        /// Reads the licence state at click time and shows the full text with its original line
        /// breaks, titled "Duyuru" when there is no title.
        /// </summary>
        private void DuyuruAyrintisi()
        {
            LisansDurumu d = LisansKapisi.Durum;
            Duyuru dy = d != null && d.PaketVar ? d.Paket.Duyuru : null;
            if (dy == null) return;
            MessageBox.Show(dy.Metin, string.IsNullOrWhiteSpace(dy.Baslik) ? "Duyuru" : dy.Baslik,
                MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        private void DuyuruyuKapat()
        {
            LisansDurumu d = LisansKapisi.Durum;
            Duyuru dy = d != null && d.PaketVar ? d.Paket.Duyuru : null;
            if (dy == null) return;
            Oturum o = Oturum.Etkin;
            // Only one signature is kept under "kapatilan_duyuru", so dismissing a newer
            // announcement replaces the older one. Without an open session nothing is stored, and
            // the strip reappears the next time DuyuruyuGoster runs.
            if (o != null && o.Acik) o.Db.AyarYaz("kapatilan_duyuru", dy.Imza);
            _duyuruSerit.Visible = false;
            _duyuruSerit.Height = 0;
        }

        /// <summary>
        /// Reads the same setting key that DuyuruyuKapat writes, and returns null when no session
        /// is open.
        /// </summary>
        private static string KapatilmisDuyuru()
        {
            Oturum o = Oturum.Etkin;
            if (o == null || !o.Acik) return null;
            return o.Db.AyarOku("kapatilan_duyuru");
        }

        private void BolumSec(Bolum secilen)
        {
            // Highlights only the selected button and shows only its panel. BringToFront lifts
            // that panel above the other children of _icerik.
            foreach (Bolum b in _bolumler)
            {
                bool etkin = b == secilen;
                b.Dugme.BackColor = etkin ? Tema.KenarSecili : Tema.Kenar;
                b.Dugme.ForeColor = etkin ? Color.White : Tema.KenarYazi;
                b.Dugme.Font = etkin ? Tema.Kalin : Tema.Normal;
                b.Panel.Visible = etkin;
                if (etkin) b.Panel.BringToFront();
            }
            _lblBolumBasligi.Text = secilen.Ad;
            _lblBolumAlt.Text = secilen.AltMetin;
            // Runs on every section switch. The 10-second interval passed to GerekirseYenile keeps
            // rapid menu clicks from renewing the licence each time.
            LisansiGerekirseYenile();
            BolumeHaberVer(secilen);
        }

        /// <summary>Tam ekran "Yükleniyor" katmanı; paneller uzun işlemlerde göstermek ve saklamak için kullanır.</summary>
        public YukleniyorKatmani Ortu => _yukleniyor;

        /// <summary>Seçilen bölümün paneline bölümün açıldığını bildirir.</summary>
        private void BolumeHaberVer(Bolum secilen)
        {
            // The chain stops at the first match. Only these seven panels are told a section
            // opened; the products, shop and settings panels get no call here.
            if (secilen.Panel == _kontrol) { _kontrol.BolumAcildi(); return; }
            if (secilen.Panel == _hakkinda) { _hakkinda.BolumAcildi(); return; }
            if (secilen.Panel == _varyasyonlar) { _varyasyonlar.BolumAcildi(); return; }
            if (secilen.Panel == _siparisler) { _siparisler.BolumAcildi(); return; }
            if (secilen.Panel == _finans) { _finans.BolumAcildi(); return; }
            if (secilen.Panel == _indirimler) { _indirimler.BolumAcildi(); return; }
            if (secilen.Panel == _lisans) { _lisans.BolumAcildi(); }
        }

        /// <summary>Otomatik yenileme açıksa yerel aynanın eskimiş bölümlerinden ilkini tazeler;
        /// uzun bir işlem sürerken hiçbir şey yapmaz.</summary> 
        private async void AynayiGerekirseYenile()
        {
            // Uzun bir işlem sürerken veriye ayrıca dokunulmaz
            if (IslemSuruyor) return;
            Oturum o = Oturum.Etkin;
            if (o == null || !o.Acik) return;
            int dakika = AyarServisi.Ornek.Ayar.AynaYenilemeDakika;
            // A value of zero or less turns automatic refresh off. A value of 15 makes 15 minutes
            // the age limit passed to each check.
            if (dakika <= 0) return;
            TimeSpan yas = TimeSpan.FromMinutes(dakika);
            try
            {
                // A new service is built on each tick, so it always uses the current session's Api
                // and Db.
                AynaSenkronServisi servis = new AynaSenkronServisi(o.Api, o.Db);
                // her turda en fazla bir bölüm gerçekten yenilenir
                foreach (string bolum in new[] { "bakiye", "odeme", "iade", "varyasyon" })
                {
                    // The loop stops at the first section whose result is not marked Atlandi. If
                    // bakiye is fresh but odeme is stale, odeme is refreshed and iade and
                    // varyasyon wait for a later tick. An exception ends the round silently.
                    if (!(await servis.GerekirseAsync(bolum, yas)).Atlandi) break;
                }
            }
            catch (Exception) { }
        }

        private void LisansiGerekirseYenile()
        {
            Oturum o = Oturum.Etkin;
            if (o != null && o.Acik)
            {
                // Son yenilemeden bu yana 10 saniyeden fazla geçtiyse lisansı yenile
                o.GerekirseYenile(TimeSpan.FromSeconds(10));
            }
        }

        private void HesapKapatildiUyarisi()
        {
            if (_kapatmaBildirildi) return;
            _kapatmaBildirildi = true;
            MessageBox.Show("Bu hesap kapatılmış.\r\n\r\nUygulama kapatılacak. Erişim için bizimle iletişime geç.",
                "Hesap kapalı", MessageBoxButtons.OK, MessageBoxIcon.Error);
            // Closing runs OnFormClosed, which closes the session.
            Close();
        }

        private Panel KurUstSerit()
        {
            Panel serit = new Panel
            {
                Dock = DockStyle.Top,
                Height = 64,
                BackColor = Tema.Kart
            };
            // Draws a 1 px separator along the strip's bottom edge in Tema.Cizgi. The pen is
            // disposed after each paint.
            serit.Paint += (s, e) =>
            {
                using (Pen kalem = new Pen(Tema.Cizgi))
                    e.Graphics.DrawLine(kalem, 0, serit.Height - 1, serit.Width, serit.Height - 1);
            };

            _lblBolumBasligi = new Label
            {
                Text = "Ürünler",
                AutoSize = true,
                Location = new Point(20, 10),
                Font = Tema.SayfaBasligi,
                ForeColor = Tema.Yazi
            };
            _lblBolumAlt = new Label
            {
                Text = "",
                AutoSize = true,
                Location = new Point(22, 38),
                Font = Tema.Kucuk,
                ForeColor = Tema.YaziSolgun
            };

            // Hesap bilgisi sağa hizalanır; şerit boyutu veya metin değişince yeniden hizalanır.
            _lblNokta = new Label { Text = "●", AutoSize = true, Location = new Point(20, 18), Font = new Font("Segoe UI", 11f), ForeColor = Tema.YaziSolgun };
            _lblHesap = new Label
            {
                Text = "Bağlı değil", AutoSize = true,
                Location = new Point(40, 20),
                Font = Tema.Kalin, ForeColor = Tema.YaziSolgun
            };

            _ustSerit = serit;
            serit.Resize += (s, e) => SagaHizala();
            // The account label auto-sizes, so both a strip resize and new text change where it
            // must sit.
            _lblHesap.TextChanged += (s, e) => SagaHizala();

            serit.Controls.Add(_lblNokta);
            serit.Controls.Add(_lblHesap);
            serit.Controls.Add(_lblBolumBasligi);
            serit.Controls.Add(_lblBolumAlt);

            return serit;
        }

        private void SagaHizala()
        {
            // Returns early when an event arrives before all three controls exist, since the
            // label's TextChanged handler and the strip's Resize handler can fire while the layout
            // is still being built.
            if (_ustSerit == null || _lblHesap == null || _lblNokta == null) return;
            int sag = _ustSerit.ClientSize.Width - 20;
            // Right-aligns the label 20 px from the edge but never left of x=320, where the title
            // and subtitle sit. With a client width of 968 and a 180 px label, sag is 948 and Left
            // is 768. In a narrow strip the label stays at 320 and can run past the right edge.
            _lblHesap.Left = Math.Max(320, sag - _lblHesap.Width);
            // Keeps the dot 18 px left of the label and 2 px higher, for example at 750 and 18
            // when the label is at 768 and 20.
            _lblNokta.Left = _lblHesap.Left - 18;
            _lblNokta.Top = _lblHesap.Top - 2;
        }

        private Panel KurAltSerit()
        {
            Panel alt = new Panel
            {
                Dock = DockStyle.Bottom,
                Height = 30,
                BackColor = Tema.Kart,
                Padding = new Padding(20, 0, 20, 0)
            };
            // Draws the separator along the status bar's top edge.
            alt.Paint += (s, e) =>
            {
                using (Pen kalem = new Pen(Tema.Cizgi))
                    e.Graphics.DrawLine(kalem, 0, 0, alt.Width, 0);
            };

            _lblDurum = new Label
            {
                Text = "Hazır.",
                Dock = DockStyle.Fill,
                TextAlign = ContentAlignment.MiddleLeft,
                Font = Tema.Kucuk,
                ForeColor = Tema.YaziSolgun
            };
            alt.Controls.Add(_lblDurum);
            return alt;
        }

        private async Task AcilistaBaglanAsync()
        {
            // The settings panel decides whether a connection will be attempted. The loading
            // overlay is shown, and later hidden, only in that case.
            bool denenecek = _ayarlar.AcilistaBaglanacakMi();
            if (denenecek)
            {
                _yukleniyor.Goster("Shopier'e bağlanılıyor", "Dükkan bilgileri ve ürünler alınıyor.");
            }
            try
            {
                await _ayarlar.AcilistaBaglanAsync();
            }
            catch (Exception ex)
            {
                Durum("Otomatik bağlanma başarısız: " + ex.Message);
            }
            finally
            {
                if (denenecek) _yukleniyor.Gizle();
                // Consent and the announcement run whether the connection succeeded, failed or was
                // never attempted. SozlesmeOnayiniSor returns by itself when no session opened.
                SozlesmeOnayiniSor();
                DuyuruyuGoster();
            }

            // Oturum açılamadıysa Ayarlar bölümüne geç
            if (Oturum.Etkin == null || !Oturum.Etkin.Acik)
            {
                Bolum ayar = _bolumler.Find(b => b.Panel == _ayarlar);
                BolumSec(ayar);
                Durum(denenecek
                    ? "Bağlanılamadı. Erişim anahtarını kontrol edip yeniden dene."
                    : "Başlamak için Shopier kişisel erişim anahtarını gir ve Yeniden bağlan düğmesine bas.");
            }
        }

        private void OturumDurumunuYansit()
        {
            bool acik = Oturum.Etkin != null && Oturum.Etkin.Acik;
            _lblHesap.Text = acik ? Oturum.Etkin.GosterimAdi : "Bağlı değil";
            _lblHesap.ForeColor = acik ? Tema.Basarili : Tema.YaziSolgun;
            // The tooltip shows the account ID, and adds a short-name line only when one exists.
            // When disconnected the tooltip is empty.
            _ipucu.SetToolTip(_lblHesap, acik
                ? "Hesap kimliği: " + Oturum.Etkin.HesapKimligi +
                  (string.IsNullOrEmpty(Oturum.Etkin.DukkanKisaAdi) ? "" : "\r\nKısa ad: " + Oturum.Etkin.DukkanKisaAdi)
                : "");
            _lblNokta.ForeColor = acik ? Tema.Basarili : Color.FromArgb(190, 196, 205);
            _lblKenarDurum.Text = acik
                ? Oturum.Etkin.GosterimAdi + "\r\nprofil: " + Oturum.Etkin.Profil
                : "Bağlı değil";
            _lblKenarDurum.ForeColor = acik ? Color.FromArgb(120, 205, 160) : Tema.KenarYaziSolgun;
            // Called explicitly because setting the same text again does not raise TextChanged, so
            // alignment would not otherwise rerun.
            SagaHizala();
            Durum(acik
                ? "Bağlı: " + Oturum.Etkin.GosterimAdi +
                  "  ·  profil: " + Oturum.Etkin.Profil +
                  "  ·  hesap: " + Oturum.Etkin.HesapKimligi
                : "Bağlı değil. Ayarlar bölümünden bağlanabilirsin.");

            // Bölümler geçerli oturuma göre yenilenir.
            _urunler.OturumTazele();
            _kontrol.OturumTazele();
            _hakkinda.OturumTazele();
            _siparisler.OturumTazele();
            _finans.OturumTazele();
            _indirimler.OturumTazele();
            _dukkan.OturumTazele();
            _varyasyonlar.OturumTazele();
            _lisans.OturumTazele();
            _ayarlar.OturumTazele();
            _kesif.OturumTazele();
        }

        public void Durum(string mesaj)
        {
            // A public entry point the panels can call. The write goes through UiYardimci.Guvenli
            // with this form.
            UiYardimci.Guvenli(this, () => _lblDurum.Text = mesaj);
        }

        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            // Removes the handler from the static event, then closes the session before the base
            // close runs. After that, a later session change no longer calls into this form.
            if (_oturumDinleyici != null)
            {
                Oturum.DurumDegisti -= _oturumDinleyici;
                _oturumDinleyici = null;
            }
            Oturum.Kapat();
            base.OnFormClosed(e);
        }

        /// <summary>
        /// Pairs a menu button with its panel and the title and subtitle shown in the top strip.
        /// Instances are created only in BolumEkle.
        /// </summary>
        private class Bolum
        {
            public string Ad;
            public string AltMetin;
            public Control Panel;
            public Button Dugme;
        }
    }
}
