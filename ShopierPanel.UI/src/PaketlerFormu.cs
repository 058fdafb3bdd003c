/*
 * Shows the plans on sale from the current licence status as cards, each with a buy button that
 * opens the plan's http or https link in the default browser, followed by the past purchases with
 * coloured statuses. The order button opens the modal SiparisBildirFormu, which checks the chosen
 * plan and the typed order number before returning them. The window then sends both through
 * LisansServisi; a confirmed result refreshes the session's licence, and Doldur rebuilds the list
 * from it. _planlar is rebuilt by Doldur and feeds both the dialog and the order button's guard,
 * while LisansDegisti tells the caller afterwards whether the licence changed.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.Threading.Tasks;
using System.Windows.Forms;
using ShopierPanel.Lisans;

namespace ShopierPanel.UI
{
    /// <summary>
    /// Satıştaki lisans paketlerini listeler; ödeme tarayıcıda açılır.
    /// Ödemeden sonra sipariş numarası sunucuya bildirilir; onaylanınca lisans yenilenir.
    /// </summary>
    public class PaketlerFormu : Form
    {
        /// <summary>
        /// Holds the plan cards, the purchase rows and the notes; Doldur clears and refills it each
        /// time.
        /// </summary>
        private FlowLayoutPanel _liste;
        /// <summary>
        /// Footer status line, written only through Durum so the text and its colour always change
        /// together.
        /// </summary>
        private Label _lblDurum;
        private Button _btnSiparisBildir, _btnYenile;

        /// <summary>Lisans yenilendiyse ya da satın alma onaylandıysa true.</summary>
        public bool LisansDegisti { get; private set; }

        /// <summary>
        /// The plans currently on sale, copied from the licence status by Doldur; an empty list
        /// disables ordering and makes SiparisBildirAsync return early.
        /// </summary>
        private readonly List<SatilanPlan> _planlar = new List<SatilanPlan>();

        public PaketlerFormu()
        {
            Text = "Paketler";
            FormBorderStyle = FormBorderStyle.Sizable;
            StartPosition = FormStartPosition.CenterParent;
            MinimizeBox = false;
            ClientSize = new Size(760, 560);
            MinimumSize = new Size(620, 440);
            BackColor = Tema.Zemin;
            Font = Tema.Normal;

            // The layout must be built before Doldur runs, because Doldur writes into _liste and
            // toggles _btnSiparisBildir.
            KurYerlesim();
            Tema.Uygula(this);
            Doldur();
        }

        // -------------------- Yerleşim --------------------
        private void KurYerlesim()
        {
            var ust = new Panel { Dock = DockStyle.Top, Height = 62 };
            ust.Controls.Add(new Label
            {
                Text = "Lisans paketleri",
                AutoSize = false,
                Location = new Point(2, 4),
                Size = new Size(400, 24),
                Font = Tema.BolumBasligi,
                ForeColor = Tema.Yazi,
            });
            ust.Controls.Add(new Label
            {
                Text = "Satın alma tarayıcında açılır. Ödemeden sonra sipariş numaranı bu ekrandan bildir.",
                AutoSize = false,
                Location = new Point(2, 30),
                Size = new Size(520, 28),
                Font = Tema.Kucuk,
                ForeColor = Tema.YaziSolgun,
            });

            _btnYenile = Tema.IkincilDugme("Lisansı yenile", 130, 28);
            _btnYenile.Location = new Point(2, 2);
            // Right docking overrides the Location set above, so the button sits at the right edge
            // of the top bar.
            _btnYenile.Dock = DockStyle.Right;
            // Exceptions from the refresh are caught inside LisansiYenileAsync, so this async void
            // handler does not let them escape.
            _btnYenile.Click += async (s, e) => await LisansiYenileAsync();
            ust.Controls.Add(_btnYenile);

            _liste = new FlowLayoutPanel
            {
                Dock = DockStyle.Fill,
                FlowDirection = FlowDirection.TopDown,
                WrapContents = false,
                AutoScroll = true,
                BackColor = Tema.Zemin,
                Padding = new Padding(0, 4, 0, 4),
            };

            var alt = new Panel { Dock = DockStyle.Bottom, Height = 62, BackColor = Tema.Kart };
            // Draws a one-pixel separator along the footer's top edge on every repaint.
            alt.Paint += (s, e) => { using (var p = new Pen(Tema.Cizgi)) e.Graphics.DrawLine(p, 0, 0, alt.Width, 0); };

            _btnSiparisBildir = Tema.BirincilDugme("Sipariş numaramı gir", 190, 32);
            _btnSiparisBildir.Location = new Point(14, 10);
            _btnSiparisBildir.Click += async (s, e) => await SiparisBildirAsync();

            var btnKapat = Tema.IkincilDugme("Kapat", 100, 32);
            btnKapat.Location = new Point(214, 10);
            // Pressing this button closes the modal window with Cancel; it is also the
            // CancelButton, so Escape does the same.
            btnKapat.DialogResult = DialogResult.Cancel;

            _lblDurum = new Label
            {
                Text = "",
                AutoSize = false,
                Location = new Point(14, 44),
                Size = new Size(700, 16),
                Font = Tema.Kucuk,
                ForeColor = Tema.YaziSolgun,
            };

            alt.Controls.AddRange(new Control[] { _btnSiparisBildir, btnKapat, _lblDurum });

            // WinForms lays out docked controls from the last added to the first, so the fill list
            // added first takes whatever space the top and bottom bars leave.
            Controls.Add(_liste);
            Controls.Add(ust);
            Controls.Add(alt);
            CancelButton = btnKapat;
        }

        // -------------------- Veri --------------------
        private void Doldur()
        {
            // Clearing both collections first lets this method be called again after a licence
            // refresh without duplicating cards or rows.
            var eskiKontroller = new List<Control>();
            foreach (Control c in _liste.Controls) eskiKontroller.Add(c);
            _liste.Controls.Clear();
            foreach (var c in eskiKontroller) c.Dispose();
            _planlar.Clear();

            // Either the status or its Paket may be null when no licence information is present;
            // the null-conditionals turn both cases into an empty plan list.
            var paket = LisansKapisi.Durum?.Paket;
            if (paket?.SatistakiPlanlar != null) _planlar.AddRange(paket.SatistakiPlanlar);

            if (_planlar.Count == 0)
            {
                // A null package means there is no licence information at all, while a package
                // without plans means nothing is on sale right now.
                string mesaj = paket == null
                    ? "Lisans bilgisi yok. Ayarlar bölümünden bağlan, sonra buraya dön."
                    : "Şu anda satışta paket yok. Daha sonra tekrar dene.";

                _liste.Controls.Add(new Label
                {
                    Text = mesaj,
                    AutoSize = false,
                    Size = new Size(680, 40),
                    Font = Tema.Normal,
                    ForeColor = Tema.YaziSolgun,
                });
                // Inside this branch the count is zero, so the order button always ends up
                // disabled here.
                _btnSiparisBildir.Enabled = _planlar.Count > 0;
                return;
            }

            _btnSiparisBildir.Enabled = true;
            foreach (var plan in _planlar) _liste.Controls.Add(Kart(plan));

            // Purchase history is shown only when at least one plan is on sale, because the empty
            // branch returns before this line.
            SiparisleriGoster();
            // The text reads, for example, "3 paket listelendi." followed by the licence note,
            // which starts with two spaces of its own.
            Durum(_planlar.Count + " paket listelendi." + MevcutLisansNotu(), "");
        }

        /// <summary>Mevcut lisansın bitiş durumunu anlatan kısa not.</summary>
        private static string MevcutLisansNotu()
        {
            // Three cases are possible: no expiry date means an unlimited licence, an expired
            // licence means a new purchase starts today, and otherwise the end date is shown in
            // local time and the purchase is added on top of it.
            var paket = LisansKapisi.Durum?.Paket;
            if (paket == null) return "";
            if (paket.Bitis == null) return "  Mevcut lisansın süresiz.";
            if (paket.SuresiGecti) return "  Mevcut lisansın süresi dolmuş; satın alma bugünden başlar.";
            return "  Mevcut lisansın " + paket.Bitis.Value.ToLocalTime().ToString("dd.MM.yyyy") + " tarihinde doluyor; satın alma üzerine eklenir.";
        }

        /// <summary>
        /// Lisans bilgisindeki satın alma geçmişini durumlarıyla (onaylandı / bekliyor / iade / reddedildi) gösterir.
        /// </summary>
        private void SiparisleriGoster()
        {
            var paket = LisansKapisi.Durum?.Paket;
            var liste = paket?.SatinAlmalar;
            // With no purchases, nothing is added, not even the heading.
            if (liste == null || liste.Count == 0) return;

            _liste.Controls.Add(new Label
            {
                Text = "Siparişlerin",
                AutoSize = false,
                Size = new Size(_liste.ClientSize.Width - 28, 24),
                Font = Tema.Kalin,
                ForeColor = Tema.Yazi,
                Margin = new Padding(0, 10, 0, 2),
            });

            // Each row is 28 px narrower than the list's client width, matching the plan cards.
            foreach (var satinAlma in liste)
            {
                var satir = new Panel
                {
                    Width = _liste.ClientSize.Width - 28,
                    Height = 46,
                    BackColor = Tema.Kart,
                    Margin = new Padding(0, 0, 0, 4),
                };
                satir.Paint += (s, e) => { using (var p = new Pen(Tema.Cizgi)) e.Graphics.DrawRectangle(p, 0, 0, satir.Width - 1, satir.Height - 1); };

                satir.Controls.Add(new Label
                {
                    Text = "Sipariş " + (satinAlma.SiparisNo ?? "-") + (string.IsNullOrEmpty(satinAlma.Plan) ? "" : "  ·  " + satinAlma.Plan),
                    AutoSize = false,
                    Location = new Point(14, 6),
                    Size = new Size(330, 18),
                    Font = Tema.Normal,
                    ForeColor = Tema.Yazi,
                });
                satir.Controls.Add(new Label
                {
                    Text = Tarih(satinAlma.Bildirim),
                    AutoSize = false,
                    Location = new Point(14, 24),
                    Size = new Size(330, 16),
                    Font = Tema.Kucuk,
                    ForeColor = Tema.YaziSolgun,
                });

                // Only "onaylandi" is shown in the success colour, and "bekliyor" and "iade" use
                // the warning colour; any other value, including null, falls through to the error
                // colour.
                var renk = satinAlma.Durum == "onaylandi" ? Tema.Basarili
                    : satinAlma.Durum == "bekliyor" ? Tema.Uyari
                    : satinAlma.Durum == "iade" ? Tema.Uyari
                    : Tema.Hata;
                var lblDurum = new Label
                {
                    Text = satinAlma.DurumMetni,
                    AutoSize = false,
                    Location = new Point(satir.Width - 214, 14),
                    Size = new Size(200, 18),
                    Font = Tema.Kalin,
                    ForeColor = renk,
                    TextAlign = ContentAlignment.MiddleRight,
                };
                satir.Controls.Add(lblDurum);
                // When the list is resized, the row is stretched again and the status label is
                // moved again with the same 28 and 214 offsets used above.
                EventHandler satirBoyut = (s, e) =>
                {
                    satir.Width = _liste.ClientSize.Width - 28;
                    lblDurum.Location = new Point(satir.Width - 214, 14);
                };
                _liste.ClientSizeChanged += satirBoyut;
                satir.Disposed += (s, e) => _liste.ClientSizeChanged -= satirBoyut;

                _liste.Controls.Add(satir);
            }

            // If any purchase is still pending, a note tells the user not to report it again and
            // to use the refresh button once it is approved.
            bool bekleyen = false;
            foreach (var m in liste) if (m.Durum == "bekliyor") bekleyen = true;
            if (bekleyen)
            {
                _liste.Controls.Add(new Label
                {
                    Text = "Onay bekleyen siparişin var. Tekrar bildirmene gerek yok; onaylandığında Lisansı yenile düğmesiyle görebilirsin.",
                    AutoSize = false,
                    Size = new Size(_liste.ClientSize.Width - 28, 34),
                    Font = Tema.Kucuk,
                    ForeColor = Tema.Uyari,
                    Margin = new Padding(2, 4, 0, 0),
                });
            }
        }

        /// <summary>
        /// Parses with the invariant culture and shows the result in local time; empty input gives
        /// an empty string, and unparseable input is returned unchanged.
        /// </summary>
        private static string Tarih(string ham)
        {
            if (string.IsNullOrWhiteSpace(ham)) return "";
            DateTimeOffset deger;
            if (!DateTimeOffset.TryParse(ham, CultureInfo.InvariantCulture, DateTimeStyles.None, out deger)) return ham;
            return deger.ToLocalTime().ToString("dd.MM.yyyy HH:mm");
        }

        private Control Kart(SatilanPlan plan)
        {
            // Card geometry assumes a fixed height of 118 px with the price and the buy button
            // positioned from the right edge.
            var kart = new Panel
            {
                Width = _liste.ClientSize.Width - 28,
                Height = 118,
                BackColor = Tema.Kart,
                Margin = new Padding(0, 0, 0, 8),
            };
            kart.Paint += (s, e) => { using (var p = new Pen(Tema.Cizgi)) e.Graphics.DrawRectangle(p, 0, 0, kart.Width - 1, kart.Height - 1); };

            kart.Controls.Add(new Label
            {
                Text = plan.Ad,
                AutoSize = false,
                Location = new Point(16, 12),
                Size = new Size(340, 22),
                Font = Tema.Kalin,
                ForeColor = Tema.Yazi,
            });
            kart.Controls.Add(new Label
            {
                Text = plan.Aciklama ?? "",
                AutoSize = false,
                Location = new Point(16, 36),
                Size = new Size(400, 34),
                Font = Tema.Kucuk,
                ForeColor = Tema.YaziSolgun,
            });

            int ozellikSayisi = plan.Ozellikler != null ? plan.Ozellikler.Count : 0;
            kart.Controls.Add(new Label
            {
                Text = plan.SureMetni + (ozellikSayisi > 0 ? "  ·  " + ozellikSayisi + " özellik" : ""),
                AutoSize = false,
                Location = new Point(16, 76),
                Size = new Size(300, 18),
                Font = Tema.Kucuk,
                ForeColor = Tema.YaziSolgun,
            });

            // The price ends 170 px from the card's right edge, just left of the button at 166;
            // with a 716 px card the price spans 386 to 546 and the button spans 550 to 700.
            var lblFiyat = new Label
            {
                Text = plan.Fiyat ?? "",
                AutoSize = false,
                Location = new Point(kart.Width - 330, 14),
                Size = new Size(160, 28),
                Font = new Font("Segoe UI", 14f, FontStyle.Bold),
                ForeColor = Tema.Yazi,
                TextAlign = ContentAlignment.MiddleRight,
            };
            kart.Controls.Add(lblFiyat);
            lblFiyat.Disposed += (s, e) => lblFiyat.Font.Dispose();

            var btnAl = Tema.BirincilDugme("Satın al", 150, 32);
            btnAl.Location = new Point(kart.Width - 166, 60);
            // The lambda captures this card's plan, so each button buys its own plan.
            btnAl.Click += (s, e) => SatinAl(plan);
            kart.Controls.Add(btnAl);

            // Repeats the width and right-anchored positions whenever the list is resized, so the
            // price and the button follow the card's right edge.
            EventHandler kartBoyut = (s, e) =>
            {
                kart.Width = _liste.ClientSize.Width - 28;
                lblFiyat.Location = new Point(kart.Width - 330, 14);
                btnAl.Location = new Point(kart.Width - 166, 60);
            };
            _liste.ClientSizeChanged += kartBoyut;
            kart.Disposed += (s, e) => _liste.ClientSizeChanged -= kartBoyut;

            return kart;
        }

        // -------------------- Tarayıcıda açılan ödeme bağlantısı --------------------
        private void SatinAl(SatilanPlan plan)
        {
            // A missing plan or a blank link stops here with an error status, before any URI
            // parsing.
            if (plan == null || string.IsNullOrWhiteSpace(plan.Baglanti))
            {
                Durum("Bu paketin satın alma adresi yok.", "hata");
                return;
            }

            Uri adres;
            // Only absolute http and https addresses pass, so the shell below is never asked to
            // open a file path or some other protocol.
            if (!Uri.TryCreate(plan.Baglanti, UriKind.Absolute, out adres) || (adres.Scheme != Uri.UriSchemeHttps && adres.Scheme != Uri.UriSchemeHttp))
            {
                Durum("Satın alma adresi geçersiz görünüyor.", "hata");
                return;
            }

            try
            {
                // UseShellExecute makes the operating system open the address in the default
                // browser; any failure to launch is reported in the status line instead of being
                // thrown.
                Process.Start(new ProcessStartInfo(adres.ToString()) { UseShellExecute = true });
                Durum("Tarayıcıda açıldı. Ödemeden sonra sipariş numaranı gir.", "basarili");
            }
            catch (Exception ex)
            {
                Durum("Tarayıcı açılamadı: " + ex.Message, "hata");
            }
        }

        // -------------------- Sipariş numarasını sunucuya bildirme --------------------
        private async Task SiparisBildirAsync()
        {
            var oturum = Oturum.Etkin;
            // An order can only be reported with an open session, because the request below needs
            // the session's Profil.
            if (oturum == null || !oturum.Acik)
            {
                Durum("Bağlantı yok. Ayarlar bölümünden bağlan.", "hata");
                return;
            }
            // Without plans the dialog would have nothing to choose from, so the method returns
            // without a message; the button is disabled in that case anyway.
            if (_planlar.Count == 0) return;

            using (var form = new SiparisBildirFormu(_planlar))
            {
                // The order number and plan code are read from the dialog inside this using block,
                // before it is disposed.
                if (form.ShowDialog(this) != DialogResult.OK) return;

                // Disabling the button stops a second report while the request is awaited; the
                // finally block turns it back on in every case.
                _btnSiparisBildir.Enabled = false;
                Durum("Sipariş doğrulanıyor...", "");
                try
                {
                    var sonuc = await new LisansServisi().SatinAlmaBildirAsync(oturum.Profil, form.SiparisNo, form.PlanKodu);
                    // A failed request is shown both in the status line and in a message box, with
                    // default texts when the server gives no message.
                    if (!sonuc.Basarili)
                    {
                        Durum(sonuc.Mesaj ?? "Bildirilemedi.", "hata");
                        MessageBox.Show(sonuc.Mesaj ?? "Bilinmeyen hata", "Sipariş bildirilemedi", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                        return;
                    }

                    // A successful request is either confirmed at once, which extends the licence,
                    // or only recorded and left pending; the pending case leaves LisansDegisti
                    // unchanged.
                    if (sonuc.Onaylandi)
                    {
                        LisansDegisti = true;
                        // A missing new end date is shown as "?" rather than failing.
                        string bitis = sonuc.YeniBitis.HasValue ? sonuc.YeniBitis.Value.ToLocalTime().ToString("dd.MM.yyyy") : "?";
                        MessageBox.Show(
                            (sonuc.Mesaj ?? "Lisansın uzatıldı.") + "\r\n\r\nPlan  : " + (sonuc.Plan ?? form.PlanKodu) + "\r\nBitiş : " + bitis,
                            "Lisans uzatıldı",
                            MessageBoxButtons.OK,
                            MessageBoxIcon.Information);
                        // The refresh rebuilds the list and writes its own status, so the success
                        // status is set after it and is the one that remains visible.
                        await LisansiYenileAsync();
                        Durum("Lisans uzatıldı. Bitiş: " + bitis, "basarili");
                    }
                    else
                    {
                        // A pending order only gets an information box and a warning status; the
                        // list is not rebuilt, so the new purchase appears after the next refresh.
                        MessageBox.Show(sonuc.Mesaj ?? "Siparişin onay bekliyor.", "Onay bekliyor", MessageBoxButtons.OK, MessageBoxIcon.Information);
                        Durum("Siparişin kaydedildi ve onay bekliyor.", "uyari");
                    }
                }
                catch (Exception ex)
                {
                    Durum("Hata: " + ex.Message, "hata");
                }
                finally
                {
                    _btnSiparisBildir.Enabled = true;
                }
            }
        }

        /// <summary>
        /// Does nothing without an open session; otherwise it reloads the licence through the
        /// session and then rebuilds the whole list from the new status.
        /// </summary>
        private async Task LisansiYenileAsync()
        {
            var oturum = Oturum.Etkin;
            if (oturum == null || !oturum.Acik) return;
            _btnYenile.Enabled = false;
            try
            {
                await oturum.LisansiYenileAsync();
                Doldur();
                // Set only after the reload and the rebuild both succeed, so a failed refresh does
                // not report a changed licence.
                LisansDegisti = true;
            }
            catch (Exception ex) { Durum("Lisans yenilenemedi: " + ex.Message, "hata"); }
            finally { _btnYenile.Enabled = true; }
        }

        /// <summary>
        /// The type string picks the colour through Tema.DurumRengi; this window uses "", "hata",
        /// "basarili" and "uyari".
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

    /// <summary>
    /// Ödemeden sonra gelen sipariş numarasını ve satın alınan paketi kullanıcıdan alır.
    /// </summary>
    public class SiparisBildirFormu : Form
    {
        private ComboBox _cmbPlan;
        private TextBox _txtSiparis;

        /// <summary>Girilen sipariş numarası (boşlukları ayıklanmış).</summary>
        public string SiparisNo { get; private set; }
        public string PlanKodu { get; private set; }

        /// <summary>
        /// A null plan list is replaced with an empty one, which leaves the combo box empty so that
        /// Gonder asks for a plan.
        /// </summary>
        public SiparisBildirFormu(List<SatilanPlan> planlar)
        {
            Text = "Sipariş numarasını bildir";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterParent;
            MaximizeBox = false;
            MinimizeBox = false;
            ClientSize = new Size(480, 300);
            BackColor = Tema.Zemin;
            Font = Tema.Normal;
            KurYerlesim(planlar ?? new List<SatilanPlan>());
            Tema.Uygula(this);
        }

        // -------------------- Yerleşim --------------------
        private void KurYerlesim(List<SatilanPlan> planlar)
        {
            var icerik = new Panel { Dock = DockStyle.Fill, BackColor = Tema.Kart, Padding = new Padding(16) };
            // A running vertical offset places the controls one below another: text at 12, plan
            // label at 68, combo box at 86, order label at 120, text box at 138 and hint at 168.
            int y = 12;
            icerik.Controls.Add(new Label
            {
                Text = "Ödemeden sonra Shopier sana bir sipariş numarası gönderir. Numarayı buraya gir; doğrulanınca lisansın kendiliğinden uzar.",
                AutoSize = false,
                Location = new Point(16, y),
                Size = new Size(440, 48),
                Font = Tema.Kucuk,
                ForeColor = Tema.YaziSolgun,
            });
            y += 56;
            icerik.Controls.Add(Etiket("Satın aldığın paket", y));
            y += 18;
            _cmbPlan = new ComboBox
            {
                Location = new Point(16, y),
                Width = 300,
                DropDownStyle = ComboBoxStyle.DropDownList,
                FlatStyle = FlatStyle.Standard,
            };
            // Each item is built from the plan's Kod and a display text made of its name and, if
            // present, its duration in parentheses.
            foreach (var plan in planlar) _cmbPlan.Items.Add(new FiltreSecenek(plan.Kod, plan.Ad + (string.IsNullOrEmpty(plan.SureMetni) ? "" : "  (" + plan.SureMetni + ")")));
            // Preselecting the first plan means the selected code is empty only when no plans were
            // passed in.
            if (_cmbPlan.Items.Count > 0) _cmbPlan.SelectedIndex = 0;
            icerik.Controls.Add(_cmbPlan);
            y += 34;
            icerik.Controls.Add(Etiket("Sipariş numarası", y));
            y += 18;
            _txtSiparis = new TextBox
            {
                Location = new Point(16, y),
                Width = 220,
                BorderStyle = BorderStyle.FixedSingle,
            };
            icerik.Controls.Add(_txtSiparis);
            y += 30;
            icerik.Controls.Add(new Label
            {
                Text = "Yalnızca rakam ve harf; boşluk ve noktalama olmadan.",
                AutoSize = false,
                Location = new Point(16, y),
                Size = new Size(440, 16),
                Font = Tema.Kucuk,
                ForeColor = Tema.YaziSolgun,
            });

            var alt = new Panel { Dock = DockStyle.Bottom, Height = 52, BackColor = Tema.Kart };
            alt.Paint += (s, e) => { using (var p = new Pen(Tema.Cizgi)) e.Graphics.DrawLine(p, 0, 0, alt.Width, 0); };
            var btnTamam = Tema.BirincilDugme("Doğrula", 130, 30);
            btnTamam.Location = new Point(16, 11);
            // Closing goes through Gonder so that the dialog returns OK only after both fields
            // pass validation.
            btnTamam.Click += (s, e) => Gonder();
            var btnVazgec = Tema.IkincilDugme("Vazgeç", 100, 30);
            btnVazgec.Location = new Point(156, 11);
            btnVazgec.DialogResult = DialogResult.Cancel;
            alt.Controls.AddRange(new Control[] { btnTamam, btnVazgec });

            Controls.Add(icerik);
            Controls.Add(alt);
            // Enter runs the same validation as the verify button, and Escape cancels the dialog.
            AcceptButton = btnTamam;
            CancelButton = btnVazgec;
        }

        private static Label Etiket(string metin, int y)
        {
            return new Label
            {
                Text = metin,
                AutoSize = true,
                Location = new Point(16, y),
                Font = Tema.Kucuk,
                ForeColor = Tema.YaziSolgun,
            };
        }

        // -------------------- Gönderme --------------------
        private void Gonder()
        {
            // The code comes from the selected combo item; an empty code keeps the dialog open
            // with a warning.
            string kod = FiltreSecenek.SeciliDeger(_cmbPlan);
            if (string.IsNullOrEmpty(kod))
            {
                MessageBox.Show("Paket seç.", "Eksik bilgi", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            // Trims the input and then removes inner spaces and tabs, so " AB 12-34 " becomes
            // "AB12-34", which has seven characters and passes the check below.
            string siparisNo = (_txtSiparis.Text ?? "").Trim().Replace(" ", "").Replace("\t", "");
            // Accepts 4 to 40 ASCII digits, letters or hyphens; "12 3" becomes "123" after
            // cleaning and is rejected as too short.
            if (!System.Text.RegularExpressions.Regex.IsMatch(siparisNo, @"^[0-9A-Za-z-]{4,40}$"))
            {
                MessageBox.Show("Sipariş numarası 4-40 karakter olmalı ve yalnızca rakam, harf veya tire içerebilir.", "Geçersiz numara", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            // The properties are set before DialogResult, so the caller never reads an OK result
            // without both values.
            SiparisNo = siparisNo;
            PlanKodu = kod;
            DialogResult = DialogResult.OK;
            Close();
        }
    }
}
