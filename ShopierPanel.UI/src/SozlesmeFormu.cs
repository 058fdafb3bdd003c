/*
 * Shows the user agreement and the privacy notice in two browser tabs and enables approval only
 * after each has been scrolled to its end, or after an 8-second timer stops waiting. Scroll events
 * from each loaded page, tab switches and the timer all lead to KaydirmaKontrol. It marks the
 * visible tab as read and lets Tazele unlock the checkbox; ticking that enables the approve
 * button. The static methods keep acceptance in Veritabani settings as a version number per
 * document. OnayGerekli decides whether the form is needed, OnayYaz records version 1 with a UTC
 * time, and OnayZamani reads that time back.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.Windows.Forms;
using ShopierPanel.Hakkinda;
using ShopierPanel.Veri;

namespace ShopierPanel.UI
{
    // Kullanici sozlesmesi ve KVKK aydinlatma metnini ilk acilista gosterir.
    // Onay, metnin kendisiyle degil surum numarasiyla tutulur; kayitli surum
    // eskiyse form yeniden acilir.
    public class SozlesmeFormu : Form
    {
        private TabControl _sekmeler;
        private WebBrowser _tarayiciSozlesme;
        private WebBrowser _tarayiciKvkk;
        /// <summary>
        /// Both read flags only ever go from false to true; nothing in the form resets them.
        /// </summary>
        private bool _sozlesmeOkundu;
        private bool _kvkkOkundu;
        private CheckBox _chkOkudum;
        private Button _btnOnayla;
        private Label _lblIpucu;
        private Timer _subap;

        /// <summary>
        /// Stays false unless Onaylıyorum is clicked; closing by Esc, Şimdi değil or the window's
        /// close box leaves it false.
        /// </summary>
        public bool Onaylandi { get; private set; }

        public SozlesmeFormu()
        {
            Text = "Sözleşmeler ve aydınlatma metni";
            FormBorderStyle = FormBorderStyle.Sizable;
            StartPosition = FormStartPosition.CenterParent;
            MinimizeBox = false;
            MaximizeBox = true;
            ClientSize = new Size(720, 620);
            MinimumSize = new Size(560, 460);
            BackColor = Tema.Zemin;
            Font = Tema.Normal;

            KurYerlesim();
            Tema.Uygula(this);
            // The timer starts while the form is being built, so its 8 seconds count from
            // construction rather than from display.
            SubapKur();
        }

        private void KurYerlesim()
        {
            _sekmeler = new TabControl { Dock = DockStyle.Fill };
            _sekmeler.TabPages.Add(BelgeSekmesi("Kullanıcı Sözleşmesi", SozlesmeMetni.Html(), out _tarayiciSozlesme));
            _sekmeler.TabPages.Add(BelgeSekmesi("Kişisel Verilerin Korunması Hakkında Aydınlatma", KvkkMetni.Html(), out _tarayiciKvkk));
            // Switching tabs rechecks at once, so a document short enough to need no scrolling is
            // marked read just by opening its tab.
            _sekmeler.SelectedIndexChanged += (_, __) => KaydirmaKontrol();

            var alt = new Panel { Dock = DockStyle.Bottom, Height = 92, BackColor = Tema.Kart };
            alt.Paint += (_, e) =>
            {
                using (var kalem = new Pen(Tema.Cizgi))
                    e.Graphics.DrawLine(kalem, 0, 0, alt.Width, 0);
            };
            _chkOkudum = new CheckBox
            {
                Text = "Aydınlatma metnini okudum ve anladım",
                AutoSize = true,
                Location = new Point(16, 12),
                Enabled = false,
                FlatStyle = FlatStyle.System
            };
            // The approve button mirrors the checkbox, so unticking disables it again.
            _chkOkudum.CheckedChanged += (_, __) => _btnOnayla.Enabled = _chkOkudum.Checked;

            _lblIpucu = new Label
            {
                Text = "Onaylamak için metnin sonuna kadar kaydır.",
                AutoSize = false,
                Location = new Point(16, 34),
                Size = new Size(420, 16),
                Font = Tema.Kucuk,
                ForeColor = Tema.YaziSolgun
            };

            _btnOnayla = Tema.BirincilDugme("Onaylıyorum", 150, 30);
            _btnOnayla.Location = new Point(16, 54);
            _btnOnayla.Enabled = false;
            _btnOnayla.Click += (_, __) =>
            {
                Onaylandi = true;
                DialogResult = DialogResult.OK;
                Close();
            };
            var btnKapat = Tema.IkincilDugme("Şimdi değil", 130, 30);
            btnKapat.Location = new Point(176, 54);
            btnKapat.Click += (_, __) =>
            {
                Onaylandi = false;
                DialogResult = DialogResult.Cancel;
                Close();
            };
            var lblBilgi = new Label
            {
                Text = "Onaylamazsan uygulama çalışmaya devam eder ama lisans sunucusuna bilgi gönderilmez.",
                AutoSize = false,
                Location = new Point(316, 60),
                Size = new Size(380, 30),
                Font = Tema.Kucuk,
                ForeColor = Tema.YaziSolgun
            };

            alt.Controls.AddRange(new Control[] { _chkOkudum, _lblIpucu, _btnOnayla, btnKapat, lblBilgi });

            Controls.Add(_sekmeler);
            Controls.Add(alt);
            CancelButton = btnKapat;
        }

        /// <summary>
        /// Hands the browser back through the out parameter so KaydirmaKontrol can measure the
        /// scroll position of that tab later.
        /// </summary>
        private TabPage BelgeSekmesi(string baslik, string html, out WebBrowser tarayici)
        {
            var sekme = new TabPage(baslik) { BackColor = Tema.Kart };
            var wb = new WebBrowser
            {
                Dock = DockStyle.Fill,
                IsWebBrowserContextMenuEnabled = false,
                WebBrowserShortcutsEnabled = false,
                ScriptErrorsSuppressed = true,
                AllowWebBrowserDrop = false
            };

            // Metindeki baglantilar panelin icinde degil, varsayilan tarayicida acilir.
            wb.Navigating += (_, e) =>
            {
                // Setting DocumentText loads through an about: address, so those navigations must
                // pass or the text would never appear; every other link is cancelled and handed to
                // the shell.
                string url = e.Url != null ? e.Url.ToString() : "";
                if (url.StartsWith("about:", StringComparison.OrdinalIgnoreCase))
                    return;
                e.Cancel = true;
                // If the shell cannot open the address, the exception is swallowed and the click
                // simply does nothing.
                try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); }
                catch (Exception) { /* baglanti acilamazsa sessiz gec */ }
            };

            wb.DocumentCompleted += (_, e) =>
            {
                if (wb.Document == null) return;
                // Handlers go on both the window and the body to catch onscroll from whichever
                // element raises it; separate try blocks keep one failure from skipping the other.
                try { wb.Document.Window.AttachEventHandler("onscroll", (o, a) => KaydirmaKontrol()); } catch (Exception) { }
                try
                {
                    if (wb.Document.Body != null)
                        wb.Document.Body.AttachEventHandler("onscroll", (o, a) => KaydirmaKontrol());
                }
                catch (Exception) { }
                // Checked once right after loading so a page that fits without scrolling counts as
                // read with no scroll event.
                KaydirmaKontrol();
            };

            // Assigned after both handlers are attached so the DocumentCompleted of this load is
            // not missed.
            wb.DocumentText = Sarmala(html);
            sekme.Controls.Add(wb);
            tarayici = wb;
            return sekme;
        }

        private void KaydirmaKontrol()
        {
            // Only the selected tab is measured; index 1 is the privacy notice because of the
            // order the tabs are added.
            WebBrowser aktif = _sekmeler != null && _sekmeler.SelectedIndex == 1 ? _tarayiciKvkk : _tarayiciSozlesme;
            if (SonaGeldiMi(aktif))
            {
                if (_sekmeler != null && _sekmeler.SelectedIndex == 1) _kvkkOkundu = true;
                else _sozlesmeOkundu = true;
            }
            Tazele();
        }

        // Metnin tamami gorunuyorsa (kaydirma cubugu yok) sonuna gelinmis sayilir.
        private static bool SonaGeldiMi(WebBrowser t)
        {
            if (t == null) return false;
            try
            {
                HtmlDocument d = t.Document;
                if (d == null) return false;
                // Takes the larger height and offset of html and body, since either element may be
                // the one that scrolls.
                HtmlElement html = d.GetElementsByTagName("html").Count > 0 ? d.GetElementsByTagName("html")[0] : null;
                HtmlElement body = d.Body;
                int toplam = 0, gorunen = 0, yukari = 0;
                if (html != null)
                {
                    toplam = Math.Max(html.ScrollRectangle.Height, body != null ? body.ScrollRectangle.Height : 0);
                    gorunen = html.ClientRectangle.Height;
                    yukari = Math.Max(html.ScrollTop, body != null ? body.ScrollTop : 0);
                }
                else if (body != null)
                {
                    toplam = body.ScrollRectangle.Height;
                    gorunen = body.ClientRectangle.Height;
                    yukari = body.ScrollTop;
                }
                // Zero sizes mean the page is not laid out yet, so the check waits for a later
                // event instead of passing.
                if (toplam <= 0 || gorunen <= 0) return false;
                // Within 4 pixels counts as no scroll bar: a total of 600 with 598 visible returns
                // true.
                if (toplam <= gorunen + 4) return true;
                // A 40-pixel tolerance before the end: total 2000 and visible 500 pass once the
                // offset reaches 1460, since 1460 + 500 >= 1960. Any exception while reading the
                // page counts as reaching the end.
                return yukari + gorunen >= toplam - 40;
            }
            catch (Exception) { return true; }
        }

        private void Tazele()
        {
            // Stops the fallback timer once both documents are read so it cannot tick later.
            if (_subap != null && _sozlesmeOkundu && _kvkkOkundu) _subap.Stop();
            bool aktif = _sozlesmeOkundu && _kvkkOkundu;
            // The checkbox and hint are touched only when the combined state flips, not on every
            // scroll event.
            if (_chkOkudum.Enabled != aktif)
            {
                _chkOkudum.Enabled = aktif;
                _lblIpucu.Text = aktif
                    ? "İki belgenin de sonuna geldin. Onay kutusunu işaretleyebilirsin."
                    : (_sozlesmeOkundu ? "Aydınlatma metnini de sonuna kadar kaydır." : "Her iki belgeyi de sonuna kadar kaydır.");
            }
        }

        // Kaydirma olculemezse onay sonsuza kadar bekletilmez; 8 saniye sonra engel kalkar.
        private void SubapKur()
        {
            // One tick after 8000 ms marks both documents read.
            _subap = new Timer { Interval = 8000 };
            _subap.Tick += (_, __) =>
            {
                // Stopped first so the fallback fires only once.
                _subap.Stop();
                _sozlesmeOkundu = true;
                _kvkkOkundu = true;
                Tazele();
            };
            _subap.Start();
        }

        private static string Sarmala(string govde)
        {
            // Wraps the document body in a full page with its own styles; X-UA-Compatible IE=edge
            // asks the browser control for its newest document mode.
            return "<!DOCTYPE html>\n<html lang=\"tr\"><head><meta charset=\"utf-8\">\n" +
                   "<meta http-equiv=\"X-UA-Compatible\" content=\"IE=edge\">\n" +
                   "<style>\n" +
                   "  body { font-family: 'Segoe UI', Tahoma, sans-serif; font-size: 14px;\n" +
                   "         color: #212936; background: #ffffff; margin: 0; padding: 18px 22px;\n" +
                   "         line-height: 1.65; }\n" +
                   "  h2 { font-size: 18px; margin: 0 0 10px; }\n" +
                   "  h3 { font-size: 14.5px; margin: 20px 0 8px; }\n" +
                   "  p  { margin: 0 0 10px; }\n" +
                   "  ul { margin: 0 0 10px; padding-left: 20px; }\n" +
                   "  li { margin-bottom: 6px; }\n" +
                   "  a  { color: #0071c5; text-decoration: none; }\n" +
                   "  strong { color: #16202e; }\n" +
                   "  hr { border: 0; border-top: 1px solid #e0e4eb; margin: 16px 0; }\n" +
                   "</style></head><body>" + govde + "</body></html>";
        }

        /// <summary>
        /// No database means no approval is asked; otherwise the form is needed if either
        /// document's stored version is missing, unreadable or below 1.
        /// </summary>
        public static bool OnayGerekli(Veritabani db)
        {
            if (db == null) return false;
            return Gerekli(db, "sozlesme_onay_surum", 1)
                || Gerekli(db, "kvkk_onay_surum", 1);
        }

        private static bool Gerekli(Veritabani db, string anahtar, int surum)
        {
            // A read that throws counts as not required, so a failing settings store never forces
            // the form.
            try
            {
                int kayitli;
                // An empty or non-numeric value requires approval; "0" requires it, "1" does not.
                if (!int.TryParse(db.AyarOku(anahtar), out kayitli)) return true;
                return kayitli < surum;
            }
            catch (Exception) { return false; }
        }

        public static void OnayYaz(Veritabani db)
        {
            if (db == null) return;
            // One timestamp in round-trip "o" format is shared by both documents' records.
            string su = DateTime.UtcNow.ToString("o");
            // An exception in any write is swallowed and earlier writes remain; OnayGerekli checks
            // each version on its own.
            try
            {
                // Sozlesme ve aydinlatma ayri izlenir; OnayGerekli ikisine ayri bakar.
                db.AyarYaz("sozlesme_onay_surum", 1.ToString(CultureInfo.InvariantCulture));
                db.AyarYaz("sozlesme_onay_zaman", su);
                db.AyarYaz("kvkk_onay_surum", 1.ToString(CultureInfo.InvariantCulture));
                db.AyarYaz("kvkk_onay_zaman", su);
            }
            catch (Exception) { /* onay kaydedilemezse sessiz gec */ }
        }

        public static DateTime? OnayZamani(Veritabani db)
        {
            if (db == null) return null;
            try
            {
                DateTime su;
                // Only the agreement's time is read; RoundtripKind keeps the stored UTC kind, so
                // ToUniversalTime returns it unchanged, and unparseable text gives null.
                if (DateTime.TryParse(db.AyarOku("sozlesme_onay_zaman"), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out su))
                    return su.ToUniversalTime();
            }
            catch (Exception) { /* kayit okunamazsa sessiz gec */ }
            return null;
        }
    }
}
