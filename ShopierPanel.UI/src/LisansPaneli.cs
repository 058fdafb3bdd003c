/*
 * Shows the current licence state from LisansKapisi.Durum in a top strip of labels and four cards,
 * and rebuilds all of them in Tazele. Tazele runs at construction, whenever LisansKapisi.Degisti
 * fires, and after every refresh. A refresh goes through the active Oturum: it shows the cached
 * state first, awaits LisansiYenileAsync, then redraws. Today's counters and the 14-day history
 * come from Oturum.Etkin.Kullanim, so they stay empty when there is no session.
 */
using System;
using System.Drawing;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;
using ShopierPanel.Lisans;
using ShopierPanel.Veri;

namespace ShopierPanel.UI
{
    /// <summary>
    /// Lisans, kullanım limitleri ve sınırlı yetenekleri gösterir.
    /// </summary>
    public class LisansPaneli : UserControl
    {
        private Label _lblPlan, _lblDurum, _lblSure, _lblUyari;
        /// <summary>
        /// These cards are emptied and refilled on every Tazele, so nothing added to them survives
        /// a redraw.
        /// </summary>
        private Panel _limitKart, _ozellikKart;
        private Button _btnPaketler;
        private Label _lblTeknik;
        private DataGridView _gecmis;
        private Label _lblSonKontrol;

        public LisansPaneli()
        {
            Dock = DockStyle.Fill;
            BackColor = Tema.Zemin;
            Font = Tema.Normal;
            KurYerlesim();
            // The handler is attached before the first Tazele so no change is missed.
            LisansKapisi.Degisti += LisansDegisti;
            // LisansKapisi.Degisti is reached through the type, so its subscription would keep
            // this control alive and call Tazele on it after disposal; removing the handler here
            // prevents both.
            Disposed += delegate { LisansKapisi.Degisti -= LisansDegisti; };
            // Must come after KurYerlesim, because Tazele writes to the labels and cards created
            // there.
            Tazele();
        }

        private void LisansDegisti(object gonderen, EventArgs e)
        {
            // Every change notification is routed through UiYardimci.Guvenli with this control
            // rather than calling Tazele directly.
            UiYardimci.Guvenli(this, Tazele);
        }

        private void KurYerlesim()
        {
            // A height of 118 fits the lowest label, which spans 92 to 110. The Paint handler
            // draws a one-pixel bottom border.
            Panel ust = new Panel { Dock = DockStyle.Top, Height = 118, BackColor = Tema.Kart };
            ust.Paint += delegate(object s, PaintEventArgs e)
            {
                using (var kalem = new Pen(Tema.Cizgi)) e.Graphics.DrawLine(kalem, 0, ust.Height - 1, ust.Width, ust.Height - 1);
            };
            _lblPlan = new Label { Text = "—", AutoSize = false, Location = new Point(20, 16), Size = new Size(500, 30), Font = new Font("Segoe UI", 15F, FontStyle.Bold), ForeColor = Tema.Yazi };
            _lblDurum = new Label { Text = "", AutoSize = false, Location = new Point(20, 48), Size = new Size(500, 20), Font = Tema.Normal, ForeColor = Tema.YaziSolgun };
            _lblSure = new Label { Text = "", AutoSize = false, Location = new Point(20, 70), Size = new Size(500, 20), Font = Tema.Kalin, ForeColor = Tema.Yazi };
            _lblUyari = new Label { Text = "", AutoSize = false, Location = new Point(20, 92), Size = new Size(720, 18), Font = Tema.Kucuk, ForeColor = Tema.Uyari };

            Panel buton = new Panel { Dock = DockStyle.Right, Width = 180, BackColor = Tema.Kart, Padding = new Padding(0, 16, 20, 0) };
            Button btnYenile = Tema.BirincilDugme("Lisansı yenile", 150, 30);
            btnYenile.Location = new Point(10, 16);
            // An async handler, so the UI stays responsive while the licence refresh awaits.
            btnYenile.Click += async delegate { await YenileAsync(); };
            _btnPaketler = Tema.IkincilDugme("Paketler", 150, 28);
            _btnPaketler.Location = new Point(10, 52);
            _btnPaketler.Click += delegate { PaketleriGoster(); };
            _lblSonKontrol = new Label { Text = "", AutoSize = false, Location = new Point(10, 86), Size = new Size(160, 34), Font = Tema.Kucuk, ForeColor = Tema.YaziSolgun };
            buton.Controls.Add(btnYenile);
            buton.Controls.Add(_btnPaketler);
            buton.Controls.Add(_lblSonKontrol);

            ust.Controls.AddRange(new Control[] { _lblPlan, _lblDurum, _lblSure, _lblUyari });
            ust.Controls.Add(buton);

            // A 2x2 grid: the left column holds limits and history at 38%, the right holds
            // features and technical details at 62%.
            TableLayoutPanel orta = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 2, BackColor = Tema.Zemin, Padding = new Padding(14) };
            orta.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 38));
            orta.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 62));
            orta.RowStyles.Add(new RowStyle(SizeType.Percent, 62));
            orta.RowStyles.Add(new RowStyle(SizeType.Percent, 38));

            _limitKart = KartPanel();
            _ozellikKart = KartPanel();
            // The margins of 0/7 on the left and 7/0 on the right leave a 14 px gutter between the
            // two columns.
            orta.Controls.Add(SarmalaBaslikli("Limitler ve bugünkü kullanım", _limitKart, 0, 7), 0, 0);
            orta.Controls.Add(SarmalaBaslikli("Özellikler", _ozellikKart, 7, 0), 1, 0);

            _gecmis = new DataGridView
            {
                Dock = DockStyle.Fill, AllowUserToAddRows = false, AllowUserToDeleteRows = false, ReadOnly = true,
                RowHeadersVisible = false, SelectionMode = DataGridViewSelectionMode.FullRowSelect, AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill
            };
            _gecmis.Columns.Add("tarih", "Tarih");
            _gecmis.Columns.Add("yazma", "Yazma");
            _gecmis.Columns.Add("yeni", "Yeni ürün");
            _gecmis.Columns.Add("yukleme", "Görsel");
            Tema.Izgara(_gecmis);

            _lblTeknik = new Label { Text = "", Dock = DockStyle.Fill, Font = Tema.Kucuk, ForeColor = Tema.YaziSolgun, Padding = new Padding(12, 8, 12, 8) };
            Panel gecmisKart = KartPanel();
            gecmisKart.Controls.Add(_gecmis);
            Panel teknikKart = KartPanel();
            teknikKart.Controls.Add(_lblTeknik);
            orta.Controls.Add(SarmalaBaslikli("Son 14 gün", gecmisKart, 0, 7), 0, 1);
            orta.Controls.Add(SarmalaBaslikli("Teknik durum", teknikKart, 7, 0), 1, 1);

            // The Fill control is added before the Top strip on purpose. WinForms docks the
            // last-added control first, so `ust` claims the top and `orta` fills the rest.
            // Reversing the order would put the grid under the strip.
            Controls.Add(orta);
            Controls.Add(ust);
        }

        private static Panel KartPanel()
        {
            // AutoScroll lets a card whose rows run past its height scroll. The border is drawn at
            // Width-1 and Height-1 so the right and bottom edges stay inside the client area.
            Panel k = new Panel { Dock = DockStyle.Fill, BackColor = Tema.Kart, AutoScroll = true };
            k.Paint += delegate(object s, PaintEventArgs e)
            {
                using (var kalem = new Pen(Tema.Cizgi)) e.Graphics.DrawRectangle(kalem, 0, 0, k.Width - 1, k.Height - 1);
            };
            return k;
        }

        /// <summary>
        /// Wraps content in a panel with a 24 px title on top. The content is added before the
        /// title so the Top-docked title is laid out first and the Fill content takes the rest.
        /// </summary>
        private static Control SarmalaBaslikli(string baslik, Control icerik, int sol, int sag)
        {
            Panel kapsayici = new Panel
            {
                Dock = DockStyle.Fill, BackColor = Tema.Zemin,
                Margin = new Padding(sol, 0, sag, 8),
                Controls = { icerik, new Label { Text = baslik, Dock = DockStyle.Top, Height = 24, Font = Tema.BolumBasligi, ForeColor = Tema.Yazi } }
            };
            return kapsayici;
        }

        /// <summary>
        /// Rebuilds the whole panel from LisansKapisi.Durum. It is cheap enough to call after any
        /// change because each card clears its own controls first.
        /// </summary>
        public void Tazele()
        {
            LisansDurumu durum = LisansKapisi.Durum;
            // A null state and a state without a package both fall back to an empty view. With a
            // state present, its CevrimdisiSebep is shown, or a generic message if that is null.
            if (durum == null || !durum.PaketVar)
            {
                _lblPlan.Text = "Lisans bilgisi yok";
                _lblDurum.Text = durum != null ? (durum.CevrimdisiSebep ?? "Sunucuya ulaşılamadı.") : "Bağlantı kurulduğunda alınır.";
                _lblDurum.ForeColor = Tema.YaziSolgun;
                _lblSure.Text = "";
                _lblUyari.Text = "";
                _lblSonKontrol.Text = "";
                _limitKart.Controls.Clear();
                _ozellikKart.Controls.Clear();
                _gecmis.Rows.Clear();
                _lblTeknik.Text = "";
                return;
            }

            LisansPaketi p = durum.Paket;
            _lblPlan.Text = p.PlanAdi;
            _lblDurum.Text = DurumMetni(p, durum);
            // Green only when the package is active and not blocked; anything else is shown in the
            // error colour.
            _lblDurum.ForeColor = p.Aktif && !p.Engelli ? Tema.Basarili : Tema.Hata;
            // Bitis is converted with ToLocalTime before formatting. A package without Bitis shows
            // the unlimited text.
            _lblSure.Text = p.Bitis.HasValue ? "Bitiş: " + p.Bitis.Value.ToLocalTime().ToString("dd.MM.yyyy") + "  ·  " + p.SureMetni() : "Süresiz";
            string uyari = durum.Uyari();
            // When enforcement is off, a notice is appended. If a warning already exists, the two
            // are joined with a dot separator; otherwise the notice stands alone.
            if (!durum.ZorlamaAktif) uyari = (uyari == null ? "" : uyari + "  ·  ") + "Kısıtlamalar şu an uygulanmıyor.";
            _lblUyari.Text = uyari ?? "";
            _lblSonKontrol.Text = durum.Cevrimici ? "Sunucu ile eşitlendi." : "Çevrimdışı " + durum.CevrimdisiGun + " gün";

            LimitleriGoster(p);
            OzellikleriGoster(p);
            GecmisiGoster();
            TeknikGoster(durum);
        }

        private static string DurumMetni(LisansPaketi p, LisansDurumu durum)
        {
            // A blocked account takes precedence over expiry, so an account that is both blocked
            // and expired shows only the blocked text.
            if (p.Engelli) return "Hesap engellenmiş — yazma işlemleri kapalı, listeleme açık";
            if (p.SuresiGecti) return "Süre doldu — yalnızca okuma";
            return "Etkin";
        }

        private void LimitleriGoster(LisansPaketi p)
        {
            _limitKart.Controls.Clear();
            // Without a session or usage store, an empty GunlukKullanim is used so the limit rows
            // still render.
            GunlukKullanim k = Oturum.Etkin != null && Oturum.Etkin.Kullanim != null ? Oturum.Etkin.Kullanim.Bugunku() : new GunlukKullanim();
            // Each tuple holds the key passed to LimitDegeri, the label text and today's usage. A
            // usage of -1 marks a row with no daily counter, so only its limit is shown and no bar
            // is drawn.
            var satirlar = new System.Collections.Generic.List<Tuple<string, string, long>>
            {
                Tuple.Create("gunluk_yazma", "Günlük yazma", (long)k.Yazma),
                Tuple.Create("yeni_urun_gunluk", "Günlük yeni ürün", (long)k.YeniUrun),
                Tuple.Create("toplu_satir", "Toplu işlem satırı", -1L),
                Tuple.Create("gorsel_gunluk", "Günlük görsel", (long)k.Yukleme),
                Tuple.Create("gorsel_toplam_mb", "Toplam görsel (MB)", -1L)
            };
            // Vertical cursor: each row adds 20, a progress bar adds 12 more, and every row ends
            // with a 6 px gap.
            int y = 12;
            foreach (Tuple<string, string, long> satir in satirlar)
            {
                long limit = p.LimitDegeri(satir.Item1);
                long kullanim = satir.Item3;
                _limitKart.Controls.Add(new Label { Text = satir.Item2, AutoSize = false, Location = new Point(14, y), Size = new Size(170, 18), Font = Tema.Normal, ForeColor = Tema.Yazi });
                bool doldu = limit > 0 && kullanim >= limit;
                // The four write-related rows show as closed when YazmaIzni denies writing. The
                // total image size row is never closed.
                bool kapali = (satir.Item1 == "gunluk_yazma" || satir.Item1 == "yeni_urun_gunluk" || satir.Item1 == "toplu_satir" || satir.Item1 == "gorsel_gunluk") && !LisansKapisi.YazmaIzni().Izinli;
                // A limit of 0 means unlimited. For example, usage 12 with limit 0 gives "12 /
                // sınırsız", and usage -1 gives "sınırsız". Usage 50 with limit 50 gives "50 / 50
                // doldu".
                string deger = kapali ? "kapalı" : (limit == 0 ? (kullanim >= 0 ? kullanim + " / sınırsız" : "sınırsız") : (kullanim >= 0 ? kullanim + " / " + limit + (doldu ? "  doldu" : "") : limit.ToString()));
                _limitKart.Controls.Add(new Label
                {
                    Text = deger, AutoSize = false, Location = new Point(190, y), Size = new Size(148, 18),
                    Font = Tema.Kalin, ForeColor = kapali ? Tema.Hata : doldu ? Tema.Hata : Tema.Yazi, TextAlign = ContentAlignment.MiddleRight
                });
                y += 20;
                // A bar only makes sense with a positive limit and a known usage. Closed rows get
                // none.
                if (limit > 0 && kullanim >= 0 && !kapali)
                {
                    // Math.Max guards the division, and the percentage is capped at 100 so
                    // over-limit usage does not overdraw.
                    int yuzde = (int)Math.Min(100, kullanim * 100 / Math.Max(1, limit));
                    Panel cubuk = new Panel { Location = new Point(14, y), Size = new Size(324, 6), BackColor = Color.FromArgb(233, 236, 241) };
                    // At least 2 px are filled so zero usage still shows a sliver. For example,
                    // usage 45 of 50 gives 90%, so 324*90/100 = 291 px in the warning colour.
                    int dolu = Math.Max(2, 324 * yuzde / 100);
                    Color renk = kullanim >= limit ? Tema.Hata : yuzde >= 80 ? Tema.Uyari : Tema.Basarili;
                    // `renk` and `dolu` are declared inside the loop, so each bar's Paint closure
                    // keeps its own values.
                    cubuk.Paint += delegate(object gonderen, PaintEventArgs olay)
                    {
                        using (var firca = new SolidBrush(renk)) olay.Graphics.FillRectangle(firca, 0, 0, dolu, cubuk.Height);
                    };
                    _limitKart.Controls.Add(cubuk);
                    y += 12;
                }
                y += 6;
            }
            // The footnote goes below the last row, however many bars were drawn.
            _limitKart.Controls.Add(new Label
            {
                Text = "Sıfır sınırsız demektir. Sayaçlar her gün UTC'ye göre sıfırlanır.",
                AutoSize = false, Location = new Point(14, y + 4), Size = new Size(324, 32), Font = Tema.Kucuk, ForeColor = Tema.YaziSolgun
            });
        }

        private void PaketleriGoster()
        {
            // The dialog is modal. If it reports a licence change, BolumAcildi both redraws and
            // fetches a fresh licence.
            using (PaketlerFormu f = new PaketlerFormu()) { f.ShowDialog(this); if (f.LisansDegisti) BolumAcildi(); }
        }

        private void OzellikleriGoster(LisansPaketi p)
        {
            _ozellikKart.Controls.Clear();
            string[] tumu = Ozellik.Tumu();
            // Features are split into two columns with the first column taking the extra item. For
            // example, 7 features give 4 on the left (rows 0–3) and 3 on the right (rows 0–2), at
            // x 14 and 264.
            int yariSayi = (tumu.Length + 1) / 2;
            for (int i = 0; i < tumu.Length; i++)
            {
                string o = tumu[i];
                // Bu paketin sürümü henüz bu özelliği tanımıyorsa, "Yok" demek doğru
                // değil — sunucu verseydi açık olacaktı. Böyle bir özellik var
                // sayılır ve yanına bir açıklama eklenir.
                bool tanimsiz = p.OzellikSurumu < Ozellik.GerekenSemaSurumu(o);
                // A feature the package's schema version predates counts as present regardless of
                // OzellikVar.
                bool var = tanimsiz || p.OzellikVar(o);
                int sutun = i < yariSayi ? 0 : 1;
                int satir = i < yariSayi ? i : i - yariSayi;
                int x = 14 + sutun * 250;
                int y = 12 + satir * 22;
                _ozellikKart.Controls.Add(new Label
                {
                    Text = var ? "✓" : "✕", AutoSize = false, Location = new Point(x, y), Size = new Size(18, 18),
                    Font = Tema.Kalin, TextAlign = ContentAlignment.MiddleLeft, ForeColor = var ? Tema.Basarili : Tema.Hata
                });
                _ozellikKart.Controls.Add(new Label
                {
                    Text = Ozellik.GorunenAd(o) + (tanimsiz ? "  (sunucu sürümü eski)" : ""), AutoSize = false, Location = new Point(x + 20, y), Size = new Size(226, 18),
                    Font = Tema.Normal, ForeColor = var ? Tema.Yazi : Tema.YaziSolgun, AutoEllipsis = true
                });
            }
        }

        private void GecmisiGoster()
        {
            _gecmis.Rows.Clear();
            if (Oturum.Etkin == null || Oturum.Etkin.Kullanim == null) return;
            // Adds one row per day returned by SonGunler(14) in the order returned, with date,
            // write count, new-product count and upload count matching the four columns.
            foreach (GunlukKullanim gunluk in Oturum.Etkin.Kullanim.SonGunler(14))
                _gecmis.Rows.Add(gunluk.Tarih, gunluk.Yazma, gunluk.YeniUrun, gunluk.Yukleme);
        }

        private void TeknikGoster(LisansDurumu durum)
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendLine("Bağlantı: " + (durum.Cevrimici ? "çevrimiçi" : "çevrimdışı " + durum.CevrimdisiGun + " gün"));
            if (!durum.Cevrimici && durum.CevrimdisiSebep != null) sb.AppendLine("Sebep: " + durum.CevrimdisiSebep);
            // Three states: verified; not verified because the server sends unsigned data; or
            // verification failed.
            sb.AppendLine("İmza: " + (durum.ImzaDogrulandi ? "doğrulandı" : (durum.SunucuImzasiz ? "sunucu imzasız gönderiyor" : "doğrulanamadı")));
            sb.AppendLine("Kısıtlama: " + (durum.ZorlamaAktif ? "uygulanıyor" : "kapalı"));
            if (durum.SaatOynandi) sb.AppendLine("Saat: geriye alınmış görünüyor");
            // PaketVar is checked before reading Paket so this method does not depend on the
            // caller having done so.
            if (durum.PaketVar && !string.IsNullOrEmpty(durum.Paket.AsgariSurum)) sb.AppendLine("Asgari sürüm: " + durum.Paket.AsgariSurum);
            if (Oturum.Etkin != null && Oturum.Etkin.SonLisansKontrolu.HasValue)
                sb.AppendLine("Son kontrol: " + Oturum.Etkin.SonLisansKontrolu.Value.ToLocalTime().ToString("dd.MM.yyyy HH:mm"));
            _lblTeknik.Text = sb.ToString();
        }

        private async Task YenileAsync()
        {
            Oturum o = Oturum.Etkin;
            // No session or a closed session ends here with a message; no request is made.
            if (o == null || !o.Acik) { _lblSonKontrol.Text = "Bağlantı yok."; return; }
            _lblSonKontrol.Text = "Yenileniyor...";
            // Tazele runs only after a successful refresh. Any exception leaves the previous view
            // and puts its message in the status label.
            try { await o.LisansiYenileAsync(); Tazele(); }
            catch (Exception hata) { _lblSonKontrol.Text = "Hata: " + hata.Message; }
        }

        /// <summary>
        /// Session changes need no work beyond a full redraw.
        /// </summary>
        public void OturumTazele()
        {
            Tazele();
        }

        /// <summary>Bu bölüm ilk kez gösterildiğinde çağrılır; güncel lisansı alır.</summary>
        public async void BolumAcildi()
        {
            // Shows the cached state at once so the section is not blank while the network request
            // runs.
            Tazele();
            Oturum o = Oturum.Etkin;
            if (o == null || !o.Acik) return;
            // A failed refresh is ignored here, and the cached view from the first Tazele stays on
            // screen.
            try { await o.LisansiYenileAsync(); Tazele(); }
            catch (Exception) { }
        }
    }
}
