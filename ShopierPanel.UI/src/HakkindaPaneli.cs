/*
 * Shows the shop's "about" content: an HTML body from the local cache or a built-in default is
 * wrapped in a styled page and loaded into an embedded browser, under a version label and above a
 * status line. The first call to OturumTazele or BolumAcildi shows the local copy at once, then
 * fetches from the server only when the service says a refresh is due; the refresh button always
 * fetches. Each step builds a fresh HakkindaServisi from the active session's database, or from
 * null when no session is open. Link clicks inside the page are cancelled and passed to the system
 * shell. The agreements button opens SozlesmeFormu and records acceptance in the session database.
 */
using System;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;
using ShopierPanel.Veri;

namespace ShopierPanel.UI
{
    /// <summary>
    /// Yönetim panelinde "Hakkında" bölümü.
    ///
    /// İçerik (metin ve versiyon) uzak sunucudan alınıp yerelde önbelleklenir;
    /// panel günde en fazla bir kez tazeler. Bkz. Hakkinda.HakkindaServisi.
    /// </summary>
    public class HakkindaPaneli : UserControl
    {
        private WebBrowser _tarayici;
        private Label _lblDurum;
        private Label _lblSurum;
        private Button _btnYenile;

        public HakkindaPaneli()
        {
            Dock = DockStyle.Fill;
            BackColor = Tema.Zemin;
            Font = Tema.Normal;
            KurYerlesim();
        }

        private void KurYerlesim()
        {
            // ÜST çubuk
            var ust = new Panel { Dock = DockStyle.Top, Height = 40 };
            // Fills whatever width the two right-docked buttons leave free.
            _lblSurum = new Label
            {
                Text = SurumMetni(),
                Dock = DockStyle.Fill,
                Font = Tema.Kalin,
                ForeColor = Tema.Yazi,
                TextAlign = ContentAlignment.MiddleLeft,
            };
            _btnYenile = Tema.IkincilDugme("İçeriği yenile", 130, 28);
            _btnYenile.Dock = DockStyle.Right;
            // elle: true makes YenileAsync show the "fetching" and "up to date" messages, which an
            // automatic refresh suppresses; errors are caught inside YenileAsync.
            _btnYenile.Click += async (s, e) => await YenileAsync(elle: true);
            var btnSozlesme = Tema.IkincilDugme("Sözleşmeler", 130, 28);
            btnSozlesme.Dock = DockStyle.Right;
            btnSozlesme.Margin = new Padding(0, 0, 6, 0);
            btnSozlesme.Click += (s, e) => SozlesmeleriGoster();
            // WinForms docks the last-added control first, so _btnYenile takes the far right,
            // btnSozlesme sits to its left and the Fill label gets the rest.
            ust.Controls.Add(_lblSurum);
            ust.Controls.Add(btnSozlesme);
            ust.Controls.Add(_btnYenile);

            // KART içindeki içerik alanı
            var kart = new Panel
            {
                Dock = DockStyle.Fill,
                BackColor = Tema.Kart,
                Padding = new Padding(1),
            };
            // Width - 1 and Height - 1 keep the 1 px border inside the panel, and Padding(1) stops
            // the docked browser from covering it.
            kart.Paint += (s, e) =>
            {
                using (var kalem = new Pen(Tema.Cizgi))
                {
                    e.Graphics.DrawRectangle(kalem, 0, 0, kart.Width - 1, kart.Height - 1);
                }
            };

            _tarayici = new WebBrowser
            {
                Dock = DockStyle.Fill,
                IsWebBrowserContextMenuEnabled = false,
                WebBrowserShortcutsEnabled = false,
                ScriptErrorsSuppressed = true,
                AllowWebBrowserDrop = false,
            };
            // İçerikteki bağlantılar istemi içeride açmamalı; dış tarayıcıya devret.
            _tarayici.Navigating += (s, e) =>
            {
                // A null Url becomes an empty string, so it fails the "about:" test, is cancelled
                // and is then dropped by the null check below.
                var url = e.Url != null ? e.Url.ToString() : "";
                // Setting DocumentText navigates to about:blank, so this exception lets Goster's
                // own content load.
                if (url.StartsWith("about:", StringComparison.OrdinalIgnoreCase))
                {
                    return; // gömülü içerik kendi içinde kalsın
                }
                // Cancelled before the scheme test, so any other scheme, such as file: or
                // javascript:, is blocked and not opened anywhere.
                e.Cancel = true;
                if (e.Url == null
                    || (e.Url.Scheme != Uri.UriSchemeHttp
                        && e.Url.Scheme != Uri.UriSchemeHttps
                        && e.Url.Scheme != Uri.UriSchemeMailto))
                {
                    return; // yalnızca web ve e-posta bağlantıları dışarıda açılır
                }
                try
                {
                    // Hands the address to the shell, which opens it in the user's default browser
                    // or mail client.
                    System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(url)
                    {
                        UseShellExecute = true,
                    });
                }
                catch (Exception ex)
                {
                    Durum("Bağlantı açılamadı: " + ex.Message, "hata");
                }
            };
            kart.Controls.Add(_tarayici);

            // ALT durum çubuğu
            var alt = new Panel { Dock = DockStyle.Bottom, Height = 26 };
            _lblDurum = new Label
            {
                Text = "",
                Dock = DockStyle.Fill,
                Font = Tema.Kucuk,
                ForeColor = Tema.YaziSolgun,
            };
            alt.Controls.Add(_lblDurum);

            Controls.Add(kart);          // Fill — en son eklenen Fill kalanı doldurur
            Controls.Add(ust);
            Controls.Add(alt);
        }

        /// <summary>
        /// Daha önce kurulmuş kullanıcılar ya da ilk onay penceresi kapatılmış
        /// olanlar, menüden Sözleşmeler'e bakıp oradan onaylayabilir.
        /// </summary>
        private void SozlesmeleriGoster()
        {
            // The database is resolved before the dialog opens; without an open session the
            // agreements can still be read, but no acceptance is stored.
            var oturum = Oturum.Etkin;
            Veritabani db = oturum != null && oturum.Acik ? oturum.Db : null;

            using (var f = new SozlesmeFormu())
            {
                f.ShowDialog(this);
                if (db == null)
                {
                    return;
                }
                if (f.Onaylandi)
                {
                    // Acceptance writes the record and also sets LisansServisi.VeriGonderimiKapali
                    // to false.
                    SozlesmeFormu.OnayYaz(db);
                    ShopierPanel.Lisans.LisansServisi.VeriGonderimiKapali = false;
                    Durum("Sözleşmeler onaylandı.", "basarili");
                }
                else
                {
                    // When not accepted, the status shows the stored acceptance time, if any, in
                    // local "dd.MM.yyyy HH:mm" form.
                    var zaman = SozlesmeFormu.OnayZamani(db);
                    Durum(zaman.HasValue
                        ? "Onay tarihi: " + zaman.Value.ToLocalTime().ToString("dd.MM.yyyy HH:mm")
                        : "Sözleşmeler henüz onaylanmadı.", "");
                }
            }
        }

        private static string SurumMetni()
        {
            try
            {
                var v = System.Reflection.Assembly.GetEntryAssembly()?.GetName().Version
                        ?? System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;
                return "ShopierPanel  ·  sürüm " + (v == null ? "?" : v.ToString(3));
            }
            catch (Exception)
            {
                return "ShopierPanel";
            }
        }

        /// <summary>Menüden seçilince çağrılır; ilk açılışta içerik gösterilir.</summary>
        public void OturumTazele()
        {
            // Only the first menu visit loads content; later visits leave the current page and
            // status untouched.
            if (!_ilkYuklemeYapildi)
            {
                BolumAcildi();
            }
        }

        /// <summary>
        /// Diğer paneller gibi: bölüm her gösterildiğinde sunucu denetlenir.
        /// </summary>
        private bool _ilkYuklemeYapildi;

        public async void BolumAcildi()
        {
            // Set before anything else so that a second OturumTazele call during the awaited fetch
            // does not start another load.
            _ilkYuklemeYapildi = true;
            Goster(YerelIcerik());
            var servis = Servis();
            // The cached copy is already on screen; the server is contacted only when
            // TazelemeGerekli reports it, which keeps automatic refreshes to the service's
            // schedule.
            if (servis != null && servis.TazelemeGerekli())
            {
                await YenileAsync(elle: false);
            }
        }

        private Hakkinda.HakkindaServisi Servis()
        {
            var oturum = Oturum.Etkin;
            return new Hakkinda.HakkindaServisi(oturum != null && oturum.Acik ? oturum.Db : null);
        }

        private Hakkinda.HakkindaIcerik YerelIcerik()
        {
            var servis = Servis();
            return servis == null ? Hakkinda.HakkindaServisi.VarsayilanIcerik() : servis.Yerel();
        }

        private async System.Threading.Tasks.Task YenileAsync(bool elle)
        {
            var servis = Servis();
            if (servis == null)
            {
                return;
            }
            // Disabled for the whole fetch so a second click cannot start an overlapping request;
            // the finally block always re-enables it.
            _btnYenile.Enabled = false;
            if (elle)
            {
                Durum("İçerik alınıyor...");
            }
            try
            {
                // Passes CancellationToken.None, so a started fetch cannot be cancelled from this
                // panel.
                var icerik = await servis.CekAsync(System.Threading.CancellationToken.None);
                Goster(icerik);

                // A failed fetch still returns displayable content with Hata set; Varsayilan tells
                // whether that content is the built-in default or the last cached copy. Goster
                // runs first and skips its own status when Hata is set, so this warning stays
                // visible.
                if (icerik.Hata != null)
                {
                    Durum(icerik.Varsayilan
                        ? "İçerik alınamadı (" + icerik.Hata + "); gömülü varsayılan gösteriliyor."
                        : "İçerik alınamadı (" + icerik.Hata + "); son alınan içerik gösteriliyor.", "uyari");
                }
                else if (elle)
                {
                    Durum("İçerik güncel.", "basarili");
                }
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

        private void Goster(Hakkinda.HakkindaIcerik icerik)
        {
            if (icerik == null)
            {
                // A null argument falls back to the built-in default, so the browser never shows
                // an empty page.
                icerik = Hakkinda.HakkindaServisi.VarsayilanIcerik();
            }

            try
            {
                // On failure the status shows the error and the method returns before the
                // fetch-time message.
                _tarayici.DocumentText = Sarmala(icerik.Html);
            }
            catch (Exception ex)
            {
                Durum("İçerik gösterilemedi: " + ex.Message, "hata");
                return;
            }

            if (icerik.Hata != null)
            {
                return; // hata mesajı zaten YenileAsync() tarafından yazıldı
            }
            if (icerik.Varsayilan)
            {
                Durum("Gömülü varsayılan içerik. Sunucudan hiç alınmadı.");
            }
            else
            {
                // A missing fetch time shows as "?" instead of a date.
                var zaman = icerik.CekimZamani.HasValue
                    ? icerik.CekimZamani.Value.ToLocalTime().ToString("dd.MM.yyyy HH:mm")
                    : "?";
                Durum((icerik.DuyuruMu ? "Duyuru  ·  " : "")
                      + "İçerik " + zaman + " tarihinde alındı. Günde bir kez tazelenir.");
            }
        }

        /// <summary>İçeriği biçimli bir HTML dokümanına gömer. Renkler temayla aynı tonda.</summary>
        private static string Sarmala(string govde)
        {
            // The body is inserted as is, without escaping, so the content's own markup is
            // rendered. The X-UA-Compatible meta tag makes the WebBrowser control use its newest
            // rendering mode instead of its older default.
            return "<!DOCTYPE html>\n" +
                   "<html lang=\"tr\"><head><meta charset=\"utf-8\">\n" +
                   "<meta http-equiv=\"X-UA-Compatible\" content=\"IE=edge\">\n" +
                   "<style>\n" +
                   "  body { font-family: 'Segoe UI', Tahoma, sans-serif; font-size: 14px;\n" +
                   "         color: #212936; background: #ffffff; margin: 0; padding: 18px 22px;\n" +
                   "         line-height: 1.6; }\n" +
                   "  h2 { font-size: 19px; margin: 0 0 8px; color: #212936; }\n" +
                   "  h3 { font-size: 15px; margin: 20px 0 8px; color: #212936; }\n" +
                   "  p  { margin: 0 0 10px; }\n" +
                   "  ul { margin: 0 0 10px; padding-left: 20px; }\n" +
                   "  li { margin-bottom: 5px; }\n" +
                   "  a  { color: #0071c5; text-decoration: none; }\n" +
                   "  a:hover { text-decoration: underline; }\n" +
                   "  img { max-width: 100%; height: auto; }\n" +
                   "  table { border-collapse: collapse; margin: 10px 0; }\n" +
                   "  th, td { border: 1px solid #e0e4eb; padding: 6px 10px; text-align: left; }\n" +
                   "  th { background: #f5f7fa; }\n" +
                   "  code { background: #f5f7fa; padding: 1px 5px; border-radius: 3px; }\n" +
                   "  hr { border: 0; border-top: 1px solid #e0e4eb; margin: 16px 0; }\n" +
                   "</style></head><body>" + govde + "</body></html>";
        }

        /// <summary>
        /// tur is "hata", "uyari", "basarili" or empty, and Tema.DurumRengi turns it into the label
        /// colour; both label updates run inside a single UiYardimci.Guvenli call.
        /// </summary>
        private void Durum(string mesaj, string tur = "")
        {
            UiYardimci.Guvenli(this, () =>
            {
                _lblDurum.Text = mesaj;
                _lblDurum.ForeColor = Tema.DurumRengi(tur);
            });
        }
    }
}
