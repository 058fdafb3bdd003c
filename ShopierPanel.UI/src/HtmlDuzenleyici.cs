/*
 * Hosts a WebBrowser with an editable HTML body beside a hidden multiline TextBox, so one HTML
 * fragment can be edited either visually or as source. The constructor builds the strip and both
 * views, loads a fixed page and starts a 250 ms timer. Whichever of DocumentCompleted or the timer
 * first finds a body runs BelgeHazir, which makes the body editable and writes any HTML that was
 * set through Html before then. Strip buttons run page script through Bicimle, and the source
 * button swaps the views. Edits raise IcerikDegisti through Tetikle, and Degisti compares the
 * content with a baseline that each load and TemeliGuncelle reset.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace ShopierPanel.UI
{
    /// <summary>
    /// Dijital ürün açıklaması gibi HTML tutan alanlar için basit biçim düzenleyici.
    ///
    /// Seçili yazıyı kalın/italik/altı çizili yapar, madde ve numaralı liste açar,
    /// ara başlık ve paragraf ekler. Ham HTML düşünmek zorunda değilsiniz. Uzmansanız
    /// HTML kaynağı sekmesinden yapısını doğrudan düzenleyebilirsiniz; her iki sekme de
    /// aynı belgeyi gösterir.
    /// </summary>
    public class HtmlDuzenleyici : UserControl
    {
        private WebBrowser _tarayici;
        private TextBox _kaynak;
        private Panel _seritPanel;
        private Button _btnKaynak;

        // WebBrowser oluşturulduğu anda yüklenmez; boş bir belgeyle başlar.
        // Belge hazır olmadan InnerHtml yazılırsa etiketler okunmaz, düz metin gelir.
        // O yüzden yazılan değeri hazır olana kadar bekletiyoruz, hazır olunca basıyoruz.
        private string _bekleyenHtml;
        /// <summary>
        /// Set only by BelgeHazir and cleared by YazIc when the body is gone; it gates writes,
        /// formatting, link cancelling and the editability toggle.
        /// </summary>
        private bool _hazir;

        /// <summary>
        /// While true the TextBox is the visible view, Html reads from it and the strip buttons do
        /// nothing.
        /// </summary>
        private bool _kaynakKipi;
        /// <summary>
        /// Raised around code that writes _kaynak.Text, so its TextChanged handler does not report
        /// those writes as user edits.
        /// </summary>
        private bool _programAtiyor;
        private Timer _bekci;
        /// <summary>
        /// Counts timer ticks spent waiting for the body and is never reset.
        /// </summary>
        private int _bekciSayaci;

        public event EventHandler IcerikDegisti;

        public HtmlDuzenleyici()
        {
            BackColor = Tema.Kart;
            KurYerlesim();
            Tema.Uygula(this);
        }

        private void KurYerlesim()
        {
            _seritPanel = new Panel();
            _seritPanel.Dock = DockStyle.Top;
            _seritPanel.Height = 30;
            _seritPanel.BackColor = Tema.Kart;

            int x = 0;
            // Each button is 30 px wide and SeritDugme returns x plus 32; the extra 8 px open gaps
            // between groups. K, İ and A sit at 0, 32 and 64, Tx ends up at 248, and x is left at
            // 280.
            x = SeritDugme("K", "Kalın", "bold", x, FontStyle.Bold);
            x = SeritDugme("İ", "İtalik", "italic", x, FontStyle.Italic);
            x = SeritDugme("A", "Altı çizili", "underline", x, FontStyle.Underline);
            x += 8;
            x = SeritDugme("•", "Madde listesi", "insertUnorderedList", x, FontStyle.Regular);
            x = SeritDugme("1.", "Numaralı liste", "insertOrderedList", x, FontStyle.Regular);
            x += 8;
            // Bicimle splits off the part after the colon and passes it to execCommand as the
            // value, here the block tag.
            x = SeritDugme("H3", "Ara başlık", "formatBlock:<h3>", x, FontStyle.Bold);
            x = SeritDugme("P", "Normal paragraf", "formatBlock:<p>", x, FontStyle.Regular);
            x += 8;
            x = SeritDugme("Tx", "Biçimi temizle", "removeFormat", x, FontStyle.Regular);

            _btnKaynak = new Button();
            _btnKaynak.Text = "HTML kaynağı";
            _btnKaynak.Location = new Point(x + 8, 2);
            _btnKaynak.Size = new Size(110, 24);
            _btnKaynak.FlatStyle = FlatStyle.Flat;
            _btnKaynak.BackColor = Tema.Kart;
            _btnKaynak.ForeColor = Tema.YaziSolgun;
            _btnKaynak.Font = Tema.Kucuk;
            _btnKaynak.Cursor = Cursors.Hand;
            _btnKaynak.UseVisualStyleBackColor = false;
            _btnKaynak.TabStop = false;
            // The tag makes Tema.Uygula skip this button and the strip buttons, so the styling set
            // here stays.
            _btnKaynak.Tag = "temaDisi";
            _btnKaynak.FlatAppearance.BorderSize = 1;
            _btnKaynak.FlatAppearance.BorderColor = Tema.Cizgi;
            _btnKaynak.Click += delegate { KaynakKipiDegistir(); };
            _seritPanel.Controls.Add(_btnKaynak);

            _kaynak = new TextBox();
            _kaynak.Multiline = true;
            _kaynak.Dock = DockStyle.Fill;
            _kaynak.ScrollBars = ScrollBars.Both;
            _kaynak.WordWrap = false;
            _kaynak.BorderStyle = BorderStyle.FixedSingle;
            _kaynak.Font = Tema.Tekgenislik;
            _kaynak.Visible = false;
            // Only typing in the source view reaches Tetikle from here.
            _kaynak.TextChanged += delegate { if (!_programAtiyor) Tetikle(); };

            _tarayici = new WebBrowser();
            _tarayici.Dock = DockStyle.Fill;
            _tarayici.ScriptErrorsSuppressed = true;
            _tarayici.AllowWebBrowserDrop = false;
            _tarayici.IsWebBrowserContextMenuEnabled = false;
            _tarayici.WebBrowserShortcutsEnabled = true;
            // Loading the page from BelgeKur navigates before _hazir is set, so it is allowed.
            // After that every navigation, such as a clicked link, is cancelled so the edited body
            // is not replaced.
            _tarayici.Navigating += delegate(object s, WebBrowserNavigatingEventArgs e)
            {
                // Bu boş belge. Bağlantıya tıklanırsa belgenin kendisi yıkılır.
                if (_hazir) e.Cancel = true;
            };
            _tarayici.NewWindow += delegate(object s, System.ComponentModel.CancelEventArgs e)
            {
                // Pop-up windows are always refused.
                e.Cancel = true;
            };
            _tarayici.DocumentCompleted += delegate { BelgeHazir(); };

            _bekci = new Timer();
            _bekci.Interval = 250;
            _bekci.Tick += delegate { Bekcilik(); };
            // The timer is a second way of noticing the body besides DocumentCompleted, and it
            // also limits how long the editor waits.
            _bekci.Start();

            // The strip is added last, so docking lays it out first across the top. The two Fill
            // views share the space below it, and only one of them is visible at a time.
            Controls.Add(_kaynak);
            Controls.Add(_tarayici);
            Controls.Add(_seritPanel);

            // Loading starts here; BelgeHazir runs later, once a body exists.
            BelgeKur();
        }

        /// <summary>
        /// Adds one formatting button at x and returns the x for the next one; ipucu becomes the
        /// tooltip.
        /// </summary>
        private int SeritDugme(string metin, string ipucu, string komut, int x, FontStyle bicim)
        {
            Button d = new Button();
            d.Text = metin;
            d.Location = new Point(x, 2);
            d.Size = new Size(30, 24);
            d.FlatStyle = FlatStyle.Flat;
            d.BackColor = Tema.Kart;
            d.ForeColor = Tema.Yazi;
            d.Font = new Font("Segoe UI", 8.5f, bicim);
            d.Cursor = Cursors.Hand;
            d.UseVisualStyleBackColor = false;
            d.TabStop = false;
            d.Tag = "temaDisi";
            d.FlatAppearance.BorderSize = 1;
            d.FlatAppearance.BorderColor = Tema.Cizgi;
            d.FlatAppearance.MouseOverBackColor = Color.FromArgb(240, 244, 249);
            d.Click += delegate { Bicimle(komut); };

            ToolTip ipucuBalon = new ToolTip();
            ipucuBalon.SetToolTip(d, ipucu);

            _seritPanel.Controls.Add(d);
            return x + 32;
        }

        /// <summary>
        /// nrBicim refocuses the body after execCommand because a click on a strip button takes the
        /// focus away. nrHazirla makes the body editable and turns Enter without Shift into a line
        /// break, trying insertHTML with &lt;br&gt; if insertLineBreak throws.
        /// </summary>
        private void BelgeKur()
        {
            // X-UA-Compatible etiketi şart; yoksa WebBrowser belgeyi eski bir IE kipinde
            // açar. IE=edge sisteme kurulu en yeni IE motorunu kullandırır.
            _tarayici.DocumentText =
                "<!DOCTYPE html>\n" +
                "<html><head>\n" +
                "<meta http-equiv='X-UA-Compatible' content='IE=edge'>\n" +
                "<meta charset='utf-8'>\n" +
                "<style>\n" +
                "  html,body{margin:0;padding:8px;font-family:'Segoe UI',Arial,sans-serif;\n" +
                "            font-size:13px;color:#212936;background:#fff;}\n" +
                "  body{outline:none;}\n" +
                "  h3{font-size:15px;margin:8px 0;}\n" +
                "  p{margin:6px 0;}\n" +
                "  ul,ol{margin:6px 0 6px 22px;padding:0;}\n" +
                "</style>\n" +
                "<script type='text/javascript'>\n" +
                "  function nrBicim(komut, deger) {\n" +
                "    try { document.execCommand(komut, false, deger); } catch (e) {}\n" +
                "    try { document.body.focus(); } catch (e) {}\n" +
                "  }\n" +
                "  function nrHazirla() {\n" +
                "    document.body.contentEditable = 'true';\n" +
                "    // Shopier bu alanlarda Enter'i <br> olarak isliyor; ayni davranis.\n" +
                "    document.body.onkeydown = function (e) {\n" +
                "      var olay = e || window.event;\n" +
                "      if (olay.keyCode === 13 && !olay.shiftKey) {\n" +
                "        try { document.execCommand('insertLineBreak', false, null); }\n" +
                "        catch (x) {\n" +
                "          try { document.execCommand('insertHTML', false, '<br>'); } catch (y) {}\n" +
                "        }\n" +
                "        if (olay.preventDefault) olay.preventDefault();\n" +
                "        return false;\n" +
                "      }\n" +
                "      return true;\n" +
                "    };\n" +
                "  }\n" +
                "</script>\n" +
                "</head><body></body></html>";
        }

        /// <summary>
        /// Ticks every 250 ms until the document is ready. On the 41st tick without a body, about
        /// 10 s in, it gives up.
        /// </summary>
        private void Bekcilik()
        {
            if (_hazir)
            {
                // Stops on the first tick after readiness, including readiness reached through
                // DocumentCompleted.
                _bekci.Stop();
                return;
            }
            _bekciSayaci++;

            if (_tarayici.Document != null && _tarayici.Document.Body != null)
            {
                BelgeHazir();
                return;
            }

            if (_bekciSayaci > 40)
            {
                // Düzenleyici gerçekten açılmadı. Yazıyı kaybetmemek için kaynak kipine dön.
                _bekci.Stop();
                // Pending HTML is shown as source so it can still be edited.
                KaynagaDus(_bekleyenHtml ?? "");
            }
        }

        /// <summary>
        /// Puts html into the source view for good: the source button is disabled, so the browser
        /// view cannot return. The html also becomes the baseline, so the fallback alone is not
        /// counted as a change.
        /// </summary>
        private void KaynagaDus(string html)
        {
            _programAtiyor = true;
            try { _kaynak.Text = html; } finally { _programAtiyor = false; }

            _temelHtml = html;
            if (!_kaynakKipi)
            {
                _kaynakKipi = true;
                _tarayici.Visible = false;
                _kaynak.Visible = true;
                _btnKaynak.ForeColor = Tema.Vurgu;
                _btnKaynak.Enabled = false;
            }
        }

        /// <summary>
        /// Reached from both DocumentCompleted and the timer, so it can run twice; a second run
        /// repeats the script call and finds nothing pending.
        /// </summary>
        private void BelgeHazir()
        {
            if (_tarayici.Document == null || _tarayici.Document.Body == null)
            {
                return;
            }
            try
            {
                _tarayici.Document.InvokeScript("nrHazirla");
            }
            catch (Exception)
            {
                // Betik atılamadı; bari düzenlenebilir işaretle.
                try
                {
                    // Without the script only editability is set, and Enter keeps the browser's
                    // own behaviour.
                    _tarayici.Document.Body.SetAttribute("contentEditable", "true");
                }
                catch (Exception) { }
            }
            _hazir = true;

            if (_bekleyenHtml != null)
            {
                // Written through YazIc so that encoded content is decoded and the baseline is
                // taken from the result.
                bool kaynaktaydi = _kaynakKipi;
                string kaynakMetni = _kaynak.Text;
                YazIc(_bekleyenHtml);
                _bekleyenHtml = null;
                if (kaynaktaydi)
                {
                    _programAtiyor = true;
                    try { _kaynak.Text = kaynakMetni; } finally { _programAtiyor = false; }
                }
            }
        }

        /// <summary>Belgedeki HTML. Sekme nasıl görünürse görünsün gerçek içerik budur.</summary>
        public string Html
        {
            get
            {
                // The source view wins even when the browser is ready, since its edits reach the
                // body only when the views are switched.
                if (_kaynakKipi)
                {
                    return _kaynak.Text;
                }
                if (!_hazir || _tarayici.Document == null || _tarayici.Document.Body == null)
                {
                    // Before readiness the last value set is returned as it was given.
                    return _bekleyenHtml ?? "";
                }
                // After a write this is the browser's own serialisation, which can differ from the
                // string that was set.
                return _tarayici.Document.Body.InnerHtml ?? "";
            }
            set
            {
                // A null value is stored as an empty string.
                string html = value ?? "";
                if (!_hazir)
                {
                    // Belge henüz hazır değil; yazmayı hazır olunca yapacağız.
                    _bekleyenHtml = html;
                    if (_kaynakKipi)
                    {
                        _programAtiyor = true;
                        try { _kaynak.Text = html; } finally { _programAtiyor = false; }
                    }
                    // The count is not reset. If the timer already gave up once, its next tick is
                    // past 40 and sends the new HTML straight to the source view.
                    if (_bekci != null && !_bekci.Enabled)
                    {
                        _bekci.Start();
                    }
                    return;
                }
                YazIc(html);
            }
        }

        /// <summary>
        /// Baseline for Degisti. After each write it is taken from the browser's serialisation, so
        /// the browser's own rewriting of the markup does not count as an edit.
        /// </summary>
        private string _temelHtml = "";

        private void YazIc(string html)
        {
            // A missing body defers the write exactly like a set before readiness, and the timer
            // watches again.
            if (_tarayici.Document == null || _tarayici.Document.Body == null)
            {
                _bekleyenHtml = html;
                _hazir = false;
                if (_bekci != null && !_bekci.Enabled)
                {
                    _bekci.Start();
                }
                return;
            }

            try
            {
                _tarayici.Document.Body.InnerHtml = html;

                // Gelen HTML kodlanmış olarak geldiyse yazıda varlıklar görünür;
                // o durumda çözülmüş hâliyle yeniden yazılır.
                if (KodluGorunuyor(_tarayici.Document.Body.InnerText ?? ""))
                {
                    // For example, the html "A &amp;amp; B" gives the text "A &amp; B", which
                    // matches. Decoding rewrites it as "A &amp; B", shown as "A & B". Only one
                    // level of encoding is removed.
                    string cozulmus = html.Replace("&amp;", "&");
                    if (cozulmus != html)
                    {
                        _tarayici.Document.Body.InnerHtml = cozulmus;
                        html = cozulmus;
                    }
                }
            }
            catch (Exception)
            {
                // Any failure while writing the body moves the editor to the source view with the
                // HTML as given.
                KaynagaDus(html);
                return;
            }

            _temelHtml = _tarayici.Document.Body.InnerHtml ?? "";

            _programAtiyor = true;
            // The TextBox gets the same content as the body, and the guard keeps this copy from
            // raising IcerikDegisti.
            try { _kaynak.Text = _temelHtml; } finally { _programAtiyor = false; }
        }

        /// <summary>İlk yüklenen içerikten bu yana belgede değişiklik var mı.</summary>
        public bool Degisti
        {
            // The comparison is ordinal, so any character difference counts as a change.
            get { return (_hazir || _kaynakKipi) && !string.Equals(Html, _temelHtml, StringComparison.Ordinal); }
        }

        /// <summary>Şu anki içeriği değişiklik karşılaştırmasının temeli yapar.</summary>
        public void TemeliGuncelle()
        {
            // Later Degisti checks measure from whatever Html returns at this moment.
            _temelHtml = Html;
        }

        /// <summary>Denetim kilitlenince şerit ve belgenin düzenlenebilirliği de kapanır.</summary>
        public bool Enabled
        {
            get { return base.Enabled; }
            set
            {
                base.Enabled = value;
                if (_seritPanel != null)
                {
                    _seritPanel.Enabled = value;
                }
                try
                {
                    // The body's editability changes only once the document is ready; before that
                    // only the control and the strip change.
                    if (_hazir && _tarayici.Document != null && _tarayici.Document.Body != null)
                    {
                        _tarayici.Document.Body.SetAttribute("contentEditable", value ? "true" : "false");
                    }
                }
                catch (Exception) { }
            }
        }

        private void Bicimle(string komut)
        {
            if (_kaynakKipi)
            {
                return;
            }
            if (!_hazir || _tarayici.Document == null)
            {
                return;
            }

            string deger = null;
            // The string is split at the first colon. "formatBlock:<h3>" gives the command
            // formatBlock and the value <h3>, while "bold" has no colon and passes a null value.
            int ikiNokta = komut.IndexOf(':');
            if (ikiNokta > 0)
            {
                deger = komut.Substring(ikiNokta + 1);
                komut = komut.Substring(0, ikiNokta);
            }

            try
            {
                _tarayici.Document.InvokeScript("nrBicim", new object[] { komut, deger });
            }
            catch (Exception)
            {
                // Biçim uygulanamadıysa sessiz geçiyoruz, yazı bozulmuyor.
            }
            // Raised even when the command failed or changed nothing.
            Tetikle();
        }

        /// <summary>
        /// Going back to the browser writes the TextBox straight into the body without YazIc, so
        /// nothing is decoded and the baseline stays. Going to source copies Html into the TextBox
        /// under the guard.
        /// </summary>
        private void KaynakKipiDegistir()
        {
            if (_kaynakKipi)
            {
                _kaynakKipi = false;
                string kod = _kaynak.Text;
                _kaynak.Visible = false;
                _tarayici.Visible = true;
                _btnKaynak.ForeColor = Tema.YaziSolgun;
                try
                {
                    if (_hazir && _tarayici.Document != null && _tarayici.Document.Body != null)
                    {
                        _tarayici.Document.Body.InnerHtml = kod;
                    }
                    else if (!_hazir)
                    {
                        _bekleyenHtml = kod;
                    }
                }
                catch (Exception) { }
            }
            else
            {
                _kaynakKipi = true;
                _programAtiyor = true;
                try { _kaynak.Text = Html; } finally { _programAtiyor = false; }
                _tarayici.Visible = false;
                _kaynak.Visible = true;
                _btnKaynak.ForeColor = Tema.Vurgu;
            }
            // Raised on every switch, in either direction.
            Tetikle();
        }

        /// <summary>
        /// Düz yazıda HTML varlıkları ("&amp;", "&#39;", "&quot;" gibi) görünüyorsa
        /// içerik kodlanmış gelmiştir.
        /// </summary>
        private static bool KodluGorunuyor(string duzMetin)
        {
            if (string.IsNullOrEmpty(duzMetin))
            {
                return false;
            }
            // This checks the body's plain text, so an entity shows up here only if the HTML
            // carried it encoded twice, as &amp;amp; does.
            return duzMetin.IndexOf("&#", StringComparison.Ordinal) >= 0
                || duzMetin.IndexOf("&amp;", StringComparison.Ordinal) >= 0
                || duzMetin.IndexOf("&quot;", StringComparison.Ordinal) >= 0
                || duzMetin.IndexOf("&lt;", StringComparison.Ordinal) >= 0
                || duzMetin.IndexOf("&gt;", StringComparison.Ordinal) >= 0
                || duzMetin.IndexOf("&nbsp;", StringComparison.Ordinal) >= 0;
        }

        protected override void Dispose(bool eldenCikar)
        {
            if (eldenCikar && _bekci != null)
            {
                // Stopping the timer first means no tick reaches the control after it has been
                // disposed.
                _bekci.Stop();
                _bekci.Dispose();
                _bekci = null;
            }
            base.Dispose(eldenCikar);
        }

        private void Tetikle()
        {
            // Copying the handler first means an unsubscribe between the null check and the call
            // cannot cause a null call.
            EventHandler h = IcerikDegisti;
            if (h != null)
            {
                h(this, EventArgs.Empty);
            }
        }
    }
}
