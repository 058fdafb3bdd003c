/*
 * İndirimler, Dükkan ve Varyasyonlar bölümleri stub üzerinde. Paneller kendi özel yöntemleriyle
 * (YenileAsync, KodEkleAsync, KaydetAsync, SilAsync...) sürülür; bir MessageBox ya da giriş
 * penceresi açan adımda pencere FormYardimi.PencereyiYanitla ile yanıtlanır.
 * Panel görevleri UI iş parçacığına geri döndüğü için Bekle mesaj kuyruğunu işleterek bekler.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using ShopierPanel.Api.Modeller;
using ShopierPanel.Senkron;
using ShopierPanel.UI;
using ShopierPanel.Veri;
using Xunit;

namespace ShopierPanel.Tests
{
    /// <summary>
    /// Tests for the discount, shop and variation panels, each run inside a StubOturumu so that the
    /// session and the panel are disposed together. Panel members are private, so they are reached
    /// by name through FormYardimi.Cagir. Asynchronous ones are waited on with Bekle or CagirBekle,
    /// because their continuations need the message loop.
    /// </summary>
    public class MagazaTestleri
    {
        /// <summary>Program paneli görünür kılıp öyle açar (AnaForm.BolumSec); burada da öyle.</summary>
        private static Form Goster(Control panel)
        {
            // The caller owns the returned Form and disposes it in a using block, which also takes
            // the docked panel down. Only the variation tests wrap their panel this way; the other
            // panels are driven without being shown.
            var pencere = new Form { ClientSize = new System.Drawing.Size(1100, 700) };
            panel.Dock = DockStyle.Fill;
            pencere.Controls.Add(panel);
            pencere.Show();
            return pencere;
        }

        private static List<string> Sutun(DataGridView tablo, int sutun)
        {
            // Each cell goes through Convert.ToString, so an empty cell compares as an empty
            // string rather than null. The list keeps grid row order, so assertions on it also
            // check the order the panel sorted or appended rows.
            return tablo.Rows.Cast<DataGridViewRow>().Select(r => Convert.ToString(r.Cells[sutun].Value)).ToList();
        }

        /// <summary>Tabloda yalnız verilen satırı seçer (panel seçimi SelectedRows[0]'dan okur).</summary>
        private static void Sec(DataGridView tablo, int satir)
        {
            // Clearing first matters: a grid selects a row by default, and without this the panel
            // could read that stale row as SelectedRows[0] instead of the one the test chose.
            tablo.ClearSelection();
            tablo.Rows[satir].Selected = true;
        }

        /// <summary>Tablo satırlarının Tag'indeki modeller (panel satırı modeliyle doldurur).</summary>
        private static List<T> Modeller<T>(DataGridView tablo)
        {
            // The cast throws if a row's Tag holds a different model type. A row with no Tag
            // yields null rather than being skipped.
            return tablo.Rows.Cast<DataGridViewRow>().Select(r => (T)r.Tag).ToList();
        }

        /// <summary>Panelin açtığı "Yeni indirim kodu" penceresini doldurup "Oluştur"a basar.</summary>
        private static IDisposable KodFormunuYanitla(Action<Form> doldur, Action<IndirimKoduFormu> yakala)
        {
            // The form is handed to yakala before the fields are filled and "Olustur" is invoked,
            // so the test keeps a reference even though the dialog is closed by the time the panel
            // call returns. The returned IDisposable must wrap the panel call so the responder is
            // active while the dialog opens.
            return FormYardimi.PencereyiYanitla("Yeni indirim kodu", form =>
            {
                yakala((IndirimKoduFormu)form);
                doldur(form);
                FormYardimi.Cagir(form, "Olustur");
            });
        }

        // ------------------------------------------------------------------ İndirimler

        [Fact]
        public void IndirimlerYenileninceKodlarVeOtomatikIndirimlerListelenir()
        {
            // The expected rows come from the session's canned data: two codes (one active, one
            // both expired and used up) and one automatic discount with a category scope and a
            // minimum item count.
            using (var s = new StubOturumu())
            using (var panel = new IndirimlerPaneli())
            {
                // Cagir returns the panel's Task, and Bekle pumps the message loop until it
                // finishes, because the continuation resumes on the UI thread.
                FormYardimi.Bekle(FormYardimi.Cagir(panel, "YenileAsync"));

                var kodlar = FormYardimi.Alan<DataGridView>(panel, "_tabloKod");
                Assert.Equal(new[] { "YILBASI10", "HOSGELDIN50" }, Sutun(kodlar, 0));
                Assert.Equal("10%", kodlar.Rows[0].Cells[1].Value);
                // Column 3 shows two counts separated by " / " for a code.
                Assert.Equal("12 / 100", kodlar.Rows[0].Cells[3].Value);
                Assert.Equal("etkin", kodlar.Rows[0].Cells[5].Value);
                // A code with several inactive reasons lists all of them, joined by " · ".
                Assert.Equal("süresi geçti · tükendi", kodlar.Rows[1].Cells[5].Value);
                var oto = FormYardimi.Alan<DataGridView>(panel, "_tabloOtomatik");
                Assert.Equal("1 kategori", oto.Rows[0].Cells[2].Value);
                Assert.Equal("en az 3 ürün", oto.Rows[0].Cells[3].Value);
                // The status label counts the rows of both grids in one line.
                Assert.Equal("2 indirim kodu · 1 otomatik indirim", FormYardimi.Alan<Label>(panel, "_lblDurum").Text);
                // Categories are loaded during the same refresh, so the automatic discount form
                // can offer them later without another fetch.
                Assert.Equal(3, FormYardimi.Alan<List<Kategori>>(panel, "_kategoriler").Count);
            }
        }

        [Fact]
        public void YeniIndirimKoduFormunGovdesiyleOlusturulur()
        {
            using (var s = new StubOturumu())
            using (var panel = new IndirimlerPaneli())
            {
                var postlar = new List<int>();
                // Only requests whose description starts with "POST" (ordinal comparison) are
                // recorded, so the refresh GETs after creation do not show up in the list.
                s.Oturum.Istemci.IstekTamamlandi += (y, c) => { if (y.StartsWith("POST", StringComparison.Ordinal)) lock (postlar) postlar.Add(c.HttpKod); };

                // "Yeni kod": panelin KodEkleAsync'i formu açar; form doldurulup "Oluştur"a basılır.
                IndirimKoduFormu form = null;
                using (KodFormunuYanitla(f =>
                {
                    FormYardimi.Alan<TextBox>(f, "_txtKod").Text = "YAZ20";
                    // Index 1 of the type combo yields a percentage body, as the percentOff
                    // assertion below confirms.
                    FormYardimi.Alan<ComboBox>(f, "_cmbTip").SelectedIndex = 1;
                    // The comma-decimal input "12,5" must reach the body as "12.5". Values are
                    // therefore parsed locally and written with a dot, whatever the UI culture.
                    FormYardimi.Alan<TextBox>(f, "_txtDeger").Text = "12,5";
                    FormYardimi.Alan<TextBox>(f, "_txtAdet").Text = "20";
                }, f => form = f))
                    FormYardimi.CagirBekle(panel, "KodEkleAsync");
                Assert.NotNull(form);
                Assert.Equal(DialogResult.OK, form.DialogResult);
                // For a percentage code only percentOff is sent; amountOff must be absent, not
                // zero.
                Assert.Equal("12.5", form.Govde["percentOff"]);
                Assert.False(form.Govde.ContainsKey("amountOff"));

                // Exactly one create request was made, and it answered 201; the list refresh that
                // follows adds GETs only.
                Assert.Equal(new[] { 201 }, postlar);
                var kodlar = FormYardimi.Alan<DataGridView>(panel, "_tabloKod");
                Assert.Contains("YAZ20", Sutun(kodlar, 0));
                var yeni = Modeller<IndirimKodu>(kodlar).Single(k => k.Kod == "YAZ20");
                Assert.Equal("12.5%", yeni.IndirimMetni);
                // No end date was entered, so the form defaults it to one month from today. Only
                // the date part is compared.
                Assert.Equal(DateTime.Today.AddMonths(1), yeni.BitisTarihi.Value.Date);
                // Today's usage counter rises by one write for the create; reads are not counted
                // here.
                Assert.Equal(1, s.Oturum.Kullanim.Bugunku().Yazma);
            }
        }

        [Fact]
        public void TutarKodundaYalnizAmountOffIkiOndalikliGider()
        {
            using (var s = new StubOturumu())
            using (var panel = new IndirimlerPaneli())
            {
                IndirimKoduFormu form = null;
                using (KodFormunuYanitla(f =>
                {
                    FormYardimi.Alan<TextBox>(f, "_txtKod").Text = "KIS25";
                    FormYardimi.Alan<TextBox>(f, "_txtDeger").Text = "25";
                    FormYardimi.Alan<TextBox>(f, "_txtEnAz").Text = "199,9";
                    // Currency index 1 shows up as "USD" in the created code's text below.
                    FormYardimi.Alan<ComboBox>(f, "_cmbParaBirimi").SelectedIndex = 1;
                }, f => form = f))
                    FormYardimi.CagirBekle(panel, "KodEkleAsync");
                Assert.Equal("25.00", form.Govde["amountOff"]);
                Assert.False(form.Govde.ContainsKey("percentOff"));
                Assert.Equal("199.90", form.Govde["amountMinimum"]);
                Assert.Equal(100, form.Govde["numAvailable"]);

                var yeni = Modeller<IndirimKodu>(FormYardimi.Alan<DataGridView>(panel, "_tabloKod")).Single(k => k.Kod == "KIS25");
                // An amount code's text is the two-decimal value followed by the currency. A new
                // code reports the full quantity as remaining and zero as used.
                Assert.Equal("25.00 USD", yeni.IndirimMetni);
                Assert.Equal(100, yeni.KalanAdet);
                Assert.Equal(0, yeni.KullanilanAdet);
            }
        }

        [Fact]
        public void OtomatikIndirimUcKapsamdaOlusturulur()
        {
            using (var s = new StubOturumu())
            using (var panel = new IndirimlerPaneli())
            {
                // Seçili ürünler listesi yerel aynadan okunur.
                var senkron = FormYardimi.Bekle(new SenkronServisi(s.Oturum.Api, s.Oturum.Db).UrunleriSenkronlaAsync(false));
                Assert.True(senkron.Basarili, senkron.Hata);
                FormYardimi.Bekle(FormYardimi.Cagir(panel, "YenileAsync"));

                var tablo = FormYardimi.Alan<DataGridView>(panel, "_tabloOtomatik");
                var sonuclar = new List<OtomatikIndirim>();
                // Scope 0 applies to all products; scopes 1 and 2 fill _liste with categories and
                // products respectively, as the expected KapsamMetni values show.
                for (int kapsam = 0; kapsam < 3; kapsam++)
                {
                    // "Yeni otomatik indirim": panelin OtomatikEkleAsync'i formu (_kategoriler ile) açar;
                    // form doldurulup "Oluştur"a basılır, panel gövdeyi gönderip listeyi tazeler.
                    Form form = null;
                    int secenekSayisi = -1;
                    using (FormYardimi.PencereyiYanitla("Yeni otomatik indirim", f =>
                    {
                        form = f;
                        FormYardimi.Alan<TextBox>(f, "_txtBaslik").Text = "Kış indirimi " + kapsam;
                        FormYardimi.Alan<TextBox>(f, "_txtDeger").Text = "15";
                        FormYardimi.Alan<ComboBox>(f, "_cmbKapsam").SelectedIndex = kapsam;
                        var liste = FormYardimi.Alan<CheckedListBox>(f, "_liste");
                        secenekSayisi = liste.Items.Count;
                        // Items are checked only for the category and product scopes; the
                        // all-products scope sends no list.
                        if (kapsam > 0 && secenekSayisi >= 3)
                        {
                            liste.SetItemChecked(0, true);
                            liste.SetItemChecked(1, true);
                        }
                        FormYardimi.Cagir(f, "Olustur");
                    }))
                        FormYardimi.CagirBekle(panel, "OtomatikEkleAsync");
                    Assert.NotNull(form);
                    // For the two list scopes the form must have offered at least three options,
                    // so checking the first two really is a partial selection.
                    if (kapsam > 0) Assert.True(secenekSayisi >= 3);
                    Assert.Equal(DialogResult.OK, form.DialogResult);

                    // Single asserts that the refreshed grid contains exactly one row with this
                    // pass's title. The title includes the scope index so the three passes do not
                    // collide.
                    sonuclar.Add(Modeller<OtomatikIndirim>(tablo).Single(o => o.Baslik == "Kış indirimi " + kapsam));
                }

                Assert.Equal(new[] { "tüm ürünler", "2 kategori", "2 ürün" }, sonuclar.Select(o => o.KapsamMetni));
                Assert.Equal("15%", sonuclar[0].IndirimMetni);
                // With no minimum entered, the condition text shows a zero minimum in the default
                // currency.
                Assert.Equal("en az 0.00 TRY", sonuclar[0].KosulMetni);
                // The category scope sends the ids of the two checked items, in list order.
                Assert.Equal(new[] { "3001", "3002" }, sonuclar[1].KategoriIdleri);
                // Four rows: the one already loaded by the refresh plus the three created here.
                Assert.Equal(4, tablo.Rows.Count);
                // Three creates count as three writes; the refreshes after each one add none.
                Assert.Equal(3, s.Oturum.Kullanim.Bugunku().Yazma);
            }
        }

        [Fact]
        public void SeciliKodVeOtomatikIndirimSilinirIkinciSilmeDeBasarili()
        {
            using (var s = new StubOturumu())
            using (var panel = new IndirimlerPaneli())
            {
                FormYardimi.Bekle(FormYardimi.Cagir(panel, "YenileAsync"));
                var kodlar = FormYardimi.Alan<DataGridView>(panel, "_tabloKod");
                var oto = FormYardimi.Alan<DataGridView>(panel, "_tabloOtomatik");

                // "Sil": panelin KodSilAsync / OtomatikSilAsync'i seçili satırı onay kutusu "Evet"lenince siler.
                Sec(kodlar, 1);
                // The model is taken before deleting, because the row and its Tag are gone
                // afterwards and the id is needed for the repeat delete.
                var kod = (IndirimKodu)kodlar.SelectedRows[0].Tag;
                // Answering Yes on the confirmation box lets KodSilAsync go ahead. The grid is
                // then refreshed without the second code.
                using (FormYardimi.PencereyiYanitla("İndirim kodunu sil", p => p.DialogResult = DialogResult.Yes))
                    FormYardimi.CagirBekle(panel, "KodSilAsync");
                Assert.Equal(new[] { "YILBASI10" }, Sutun(kodlar, 0));

                Sec(oto, 0);
                using (FormYardimi.PencereyiYanitla("Otomatik indirimi sil", p => p.DialogResult = DialogResult.Yes))
                    FormYardimi.CagirBekle(panel, "OtomatikSilAsync");
                Assert.Equal(0, oto.Rows.Count);
                // One write per delete, so two in total.
                Assert.Equal(2, s.Oturum.Kullanim.Bugunku().Yazma);
                // Zaten silinmiş kayıt: 404 hedefe uyar.
                var tekrar = FormYardimi.Bekle(s.Oturum.Api.IndirimKoduSilAsync(kod.Id));
                // A delete that hits 404 is still reported as success with Veri true, while the
                // raw 404 code is kept in HttpKod.
                Assert.True(tekrar.Basarili && tekrar.Veri);
                Assert.Equal(404, tekrar.HttpKod);
            }
        }

        // ------------------------------------------------------------------ Dükkan

        private static string KayitKlasoru(string etiket)
        {
            // Each save writes into its own subfolder of "dukkan-ayar" under the test output
            // directory, named with a "-label" suffix. The last name in sorted order is returned.
            // When the root is missing the result is null, and the caller's Path.Combine then
            // throws.
            string kok = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "dukkan-ayar");
            return Directory.Exists(kok)
                ? Directory.GetDirectories(kok, "*-" + etiket).OrderBy(d => d).LastOrDefault()
                : null;
        }

        [Fact]
        public void DukkanAyarlariVeSahibiGosterilirHassasBilgiKutuylaAcilir()
        {
            using (var s = new StubOturumu())
            using (var panel = new DukkanPaneli())
            {
                // After loading, the form fields reflect the saved settings, and the save button
                // stays disabled because nothing differs from the loaded values.
                FormYardimi.Bekle(FormYardimi.Cagir(panel, "GetirAsync"));

                Assert.Equal("Anadolu Atölye", FormYardimi.Alan<TextBox>(panel, "_txtBaslik").Text);
                Assert.Equal("anadoluatolye", FormYardimi.Alan<TextBox>(panel, "_txtKisaAd").Text);
                Assert.Equal("Çift sütunlu (satırda iki ürün)", FormYardimi.Alan<ComboBox>(panel, "_cmbMobil").Text);
                Assert.True(FormYardimi.Alan<CheckBox>(panel, "_chkSepet").Checked);
                Assert.False(FormYardimi.Alan<Button>(panel, "_btnKaydet").Enabled);
                var sahip = FormYardimi.Alan<TextBox>(panel, "_txtSahip");
                Assert.Contains("Ad soyad       : Elif Yılmaz", sahip.Text);
                Assert.Contains("Üyelik tipi    : kurumsal", sahip.Text);
                Assert.Contains("İl / ülke      : Eskişehir / Türkiye", sahip.Text);
                // Sensitive owner fields such as the bank account are left out of the owner text
                // until _chkHassas is checked.
                Assert.DoesNotContain("TR33", sahip.Text);

                // Checking the box re-renders the owner text at once; no reload or request is
                // needed to show the sensitive lines.
                FormYardimi.Alan<CheckBox>(panel, "_chkHassas").Checked = true;
                Assert.Contains("IBAN           : TR330006100519786457841326", sahip.Text);
                Assert.Contains("Vergi          : Eskişehir / 0680123456", sahip.Text);
            }
        }

        [Fact]
        public void DegisenDukkanAyarlariGonderilirIstekVeYanitDosyayaYazilir()
        {
            using (var s = new StubOturumu())
            using (var panel = new DukkanPaneli())
            {
                // OturumTazele loads the form from the session's settings without an awaited call,
                // so the fields can be edited straight away.
                panel.OturumTazele();
                FormYardimi.Alan<TextBox>(panel, "_txtSlogan").Text = "Yeni slogan";
                FormYardimi.Alan<CheckBox>(panel, "_chkSepet").Checked = false;
                // Editing any field compared with the loaded values enables saving.
                Assert.True(FormYardimi.Alan<Button>(panel, "_btnKaydet").Enabled);

                // Gönderilmesi beklenen istek; dosyaya yazılanla karşılaştırılır.
                var govde = (DukkanAyariGuncelleme)FormYardimi.Cagir(panel, "GovdeKur");
                string istek = JsonConvert.SerializeObject(govde, Formatting.Indented);
                Assert.Equal(new[] { "slogan", "cart" }, JObject.Parse(istek).Properties().Select(p => p.Name));

                // "Kaydet": panelin KaydetAsync'i, onay kutusu "Evet"lenir.
                using (FormYardimi.PencereyiYanitla("Dükkan ayarlarını güncelle", p => p.DialogResult = DialogResult.Yes))
                    FormYardimi.CagirBekle(panel, "KaydetAsync");

                // The settings are read back from the API to prove the server kept the change and
                // left the title untouched. The session's cached DukkanAyari is updated as well.
                var sunucuda = FormYardimi.Bekle(s.Oturum.Api.DukkanAyariGetirAsync()).Veri;
                Assert.Equal("Yeni slogan", sunucuda.Slogan);
                Assert.False(sunucuda.SepetAcik);
                Assert.Equal("Anadolu Atölye", sunucuda.Baslik);
                Assert.Equal("Yeni slogan", s.Oturum.DukkanAyari.Slogan);
                // After a successful save the loaded values match the form again, so the save
                // button goes back to disabled.
                Assert.False(FormYardimi.Alan<Button>(panel, "_btnKaydet").Enabled);

                // Within a save folder, 01-istek.json holds the request text and 02-yanit.json
                // holds the HTTP code under "http" and the response body under "yanit".
                string klasor = KayitKlasoru("ayar");
                // The file must match the indented serialization byte for byte, so the panel
                // writes the request with the same settings used here.
                Assert.Equal(istek, File.ReadAllText(Path.Combine(klasor, "01-istek.json")));
                var yanit = JObject.Parse(File.ReadAllText(Path.Combine(klasor, "02-yanit.json")));
                Assert.Equal(200, (int)yanit["http"]);
                Assert.Equal("Yeni slogan", (string)yanit["yanit"]["slogan"]);
            }
        }

        [Fact]
        public void DegisiklikYokkenDukkanAyariIstegiGonderilmez()
        {
            using (var s = new StubOturumu())
            using (var panel = new DukkanPaneli())
            {
                panel.OturumTazele();
                int istekler = 0;
                s.Oturum.Istemci.IstekTamamlandi += (y, c) => istekler++;

                var govde = (DukkanAyariGuncelleme)FormYardimi.Cagir(panel, "GovdeKur");
                // With no edits the body has zero filled fields.
                Assert.Equal(0, govde.DoluAlanSayisi());
                // The API refuses an empty body with error code "bosGovde" before sending
                // anything, so the request counter stays at zero.
                var sonuc = FormYardimi.Bekle(s.Oturum.Api.DukkanAyariGuncelleAsync(govde));

                Assert.False(sonuc.Basarili);
                Assert.Equal("bosGovde", sonuc.Hata.Kod);
                Assert.Equal(0, istekler);
            }
        }

        [Fact]
        public void TatilModuYalnizKendiAlaniylaAcilipKapanir()
        {
            using (var s = new StubOturumu())
            using (var panel = new DukkanPaneli())
            {
                panel.OturumTazele();
                // The first pass turns vacation mode on and the second turns it off. Each pass
                // relies on _yuklenen being updated by the previous one, because TatilAsync asks
                // for the inverse of the loaded value.
                foreach (bool beklenen in new[] { true, false })
                {
                    // "Tatil modu": panelin TatilAsync'i yüklenen değerin tersini sorar; onay "Evet"lenir.
                    Assert.Equal(!beklenen, FormYardimi.Alan<DukkanAyari>(panel, "_yuklenen").TatilModu);
                    using (FormYardimi.PencereyiYanitla("Tatil modu", p => p.DialogResult = DialogResult.Yes))
                        FormYardimi.CagirBekle(panel, "TatilAsync");

                    Assert.Equal(beklenen, FormYardimi.Bekle(s.Oturum.Api.DukkanAyariGetirAsync()).Veri.TatilModu);
                    Assert.Equal(beklenen, FormYardimi.Alan<CheckBox>(panel, "_chkTatil").Checked);
                    Assert.Equal(beklenen, s.Oturum.DukkanAyari.TatilModu);
                    // The vacation button is re-enabled after each toggle, so the second pass can
                    // run.
                    Assert.True(FormYardimi.Alan<Button>(panel, "_btnTatil").Enabled);
                }
                // The last "tatil" folder belongs to the second toggle. Its request carries only
                // vacationMode, leaving all other settings out.
                var istek = JObject.Parse(File.ReadAllText(Path.Combine(KayitKlasoru("tatil"), "01-istek.json")));
                Assert.Equal(new[] { "vacationMode" }, istek.Properties().Select(p => p.Name));
            }
        }

        [Fact]
        public void HtmlDuzenleyiciMonodaKaynakKutusunaDuserIcerikKaybolmaz()
        {
            using (var form = new Form())
            using (var duzenleyici = new HtmlDuzenleyici { Dock = DockStyle.Fill })
            {
                form.Controls.Add(duzenleyici);
                form.Show();
                // Html set from code before the listener is attached is not counted as a user
                // change.
                duzenleyici.Html = "<p>Yılbaşı <b>kargo</b></p>";
                Assert.False(duzenleyici.Degisti);
                int degisti = 0;
                duzenleyici.IcerikDegisti += (g, e) => degisti++;

                var kaynak = FormYardimi.Alan<TextBox>(duzenleyici, "_kaynak");
                // The source text box becomes visible asynchronously, so Bekle polls the condition
                // until it holds instead of checking once.
                FormYardimi.Bekle(() => kaynak.Visible);

                Assert.Equal("<p>Yılbaşı <b>kargo</b></p>", kaynak.Text);
                Assert.Equal(kaynak.Text, duzenleyici.Html);
                Assert.False(duzenleyici.Degisti);
                // In source-box mode the toggle button is disabled, since there is no rendered
                // view to switch back to.
                Assert.False(FormYardimi.Alan<Button>(duzenleyici, "_btnKaynak").Enabled);
                Assert.Equal(0, degisti);

                // Editing the source box counts as a change, fires IcerikDegisti exactly once and
                // is reflected in Html.
                kaynak.Text = "<p>Yeni metin</p>";
                Assert.True(duzenleyici.Degisti);
                Assert.Equal("<p>Yeni metin</p>", duzenleyici.Html);
                Assert.Equal(1, degisti);
            }
        }

        // ------------------------------------------------------------------ Varyasyonlar

        [Fact]
        public void VaryasyonlarIlkAcilistaApidenSonraAynadanYuklenir()
        {
            // Both panels share one session and its database, so whatever the first panel writes
            // to the mirror is there when the second one opens.
            using (var s = new StubOturumu())
            {
                using (var panel = new VaryasyonlarPaneli())
                using (Goster(panel))
                {
                    // BolumAcildi: ayna boş → YenileAsync.
                    Assert.False((bool)FormYardimi.Cagir(panel, "AynadanYukle"));
                    FormYardimi.Bekle(FormYardimi.Cagir(panel, "YenileAsync"));
                    var izgara = FormYardimi.Alan<DataGridView>(panel, "_izgara");
                    Assert.Equal(new[] { "Renk", "Boy" }, Sutun(izgara, 1));
                    // The option grid fills after the variation grid, so its three rows are
                    // awaited by polling.
                    FormYardimi.Bekle(() => FormYardimi.Alan<DataGridView>(panel, "_secimIzgara").Rows.Count == 3);
                    Assert.Equal(new[] { "Beyaz", "Lacivert", "Yeşil" }, Sutun(FormYardimi.Alan<DataGridView>(panel, "_secimIzgara"), 1));
                    Assert.Equal("2 varyasyon listelendi.", FormYardimi.Alan<Label>(panel, "_lblDurum").Text);
                }
                using (var panel = new VaryasyonlarPaneli())
                using (Goster(panel))
                {
                    // The second panel finds the mirror filled by the first one's refresh and
                    // loads from it. The status label then names the mirror instead of reporting a
                    // fresh listing.
                    Assert.True((bool)FormYardimi.Cagir(panel, "AynadanYukle"));
                    Assert.Equal(new[] { "Renk", "Boy" }, Sutun(FormYardimi.Alan<DataGridView>(panel, "_izgara"), 1));
                    Assert.StartsWith("2 varyasyon  ·  ayna ", FormYardimi.Alan<Label>(panel, "_lblDurum").Text);
                    FormYardimi.Bekle(() => FormYardimi.Alan<DataGridView>(panel, "_secimIzgara").Rows.Count == 3);
                }
            }
        }

        [Fact]
        public void VaryasyonEklenirAdiDegisirSilinirAynaDaIzler()
        {
            using (var s = new StubOturumu())
            using (var panel = new VaryasyonlarPaneli())
            using (Goster(panel))
            {
                FormYardimi.Bekle(FormYardimi.Cagir(panel, "YenileAsync"));
                var izgara = FormYardimi.Alan<DataGridView>(panel, "_izgara");

                // The surrounding spaces are trimmed, so the new variation is titled "Beden". The
                // input box is cleared after a successful add.
                FormYardimi.Alan<TextBox>(panel, "_txtYeniAd").Text = "  Beden ";
                FormYardimi.Bekle(FormYardimi.Cagir(panel, "EkleAsync"));
                Assert.Equal(new[] { "Renk", "Boy", "Beden" }, Sutun(izgara, 1));
                Assert.Equal("", FormYardimi.Alan<TextBox>(panel, "_txtYeniAd").Text);
                // With three variations the limit label shows a notice; after the delete brings
                // the count back to two it is empty.
                Assert.StartsWith("Dükkanda 3 varyasyon var", FormYardimi.Alan<Label>(panel, "_lblSinir").Text);

                // "Adını değiştir": AdDegistirAsync'in ad sorusuna yeni ad yazılır.
                Sec(izgara, 2);
                // SeciliKayit reads the model behind the single selected row, confirming that Sec
                // picked the new variation before renaming.
                Assert.Equal("Beden", ((Varyasyon)FormYardimi.Cagir(panel, "SeciliKayit")).Baslik);
                using (FormYardimi.MetinYanitla("Varyasyon adını değiştir", "Ölçü"))
                    FormYardimi.CagirBekle(panel, "AdDegistirAsync");
                Assert.Equal("Ölçü", Sutun(izgara, 1)[2]);

                // "Sil": SilAsync'in onay kutusu "Evet"lenir, ad sorusuna varyasyonun adı yazılır.
                Sec(izgara, 2);
                // Deleting needs two answers in sequence: Yes on the confirmation box, then the
                // variation's current name typed into the confirmation prompt.
                using (FormYardimi.PencereyiYanitla("Varyasyon sil", p => p.DialogResult = DialogResult.Yes))
                using (FormYardimi.MetinYanitla("Silmeyi onayla", "Ölçü"))
                    FormYardimi.CagirBekle(panel, "SilAsync");
                Assert.Equal(new[] { "Renk", "Boy" }, Sutun(izgara, 1));
                // The delete is mirrored into the local database too, so a later mirror load will
                // not bring the variation back.
                Assert.Equal(new[] { "Renk", "Boy" }, new AynaDepo(s.Oturum.Db).VaryasyonlariOku().Select(v => v.Baslik));
                Assert.Equal("", FormYardimi.Alan<Label>(panel, "_lblSinir").Text);
            }
        }

        [Fact]
        public void SecenekEklenirAdiDegisirSilinir()
        {
            using (var s = new StubOturumu())
            using (var panel = new VaryasyonlarPaneli())
            using (Goster(panel))
            {
                FormYardimi.Bekle(FormYardimi.Cagir(panel, "YenileAsync"));
                var secimler = FormYardimi.Alan<DataGridView>(panel, "_secimIzgara");
                // The option grid fills asynchronously after the refresh, so its rows are awaited
                // before adding.
                FormYardimi.Bekle(() => secimler.Rows.Count == 3);

                FormYardimi.Alan<TextBox>(panel, "_txtSecimAd").Text = "Kırmızı";
                FormYardimi.Bekle(FormYardimi.Cagir(panel, "SecimEkleAsync"));
                // A new option is appended after the existing ones, not sorted into place.
                Assert.Equal(new[] { "Beyaz", "Lacivert", "Yeşil", "Kırmızı" }, Sutun(secimler, 1));

                // "Adını değiştir": SecimAdDegistirAsync'in ad sorusuna yeni ad yazılır.
                Sec(secimler, 3);
                var secim = (VaryasyonSecimi)FormYardimi.Cagir(panel, "SeciliSecim");
                // The new option carries the id of the variation whose options the grid lists.
                Assert.Equal("5001", secim.VaryasyonId);
                using (FormYardimi.MetinYanitla("Seçenek adını değiştir", "Bordo"))
                    FormYardimi.CagirBekle(panel, "SecimAdDegistirAsync");
                Assert.Equal("Bordo", Sutun(secimler, 1)[3]);

                // "Sil": SecimSilAsync'in onay kutusu "Evet"lenir.
                Sec(secimler, 3);
                using (FormYardimi.PencereyiYanitla("Seçenek sil", p => p.DialogResult = DialogResult.Yes))
                    FormYardimi.CagirBekle(panel, "SecimSilAsync");
                Assert.Equal(new[] { "Beyaz", "Lacivert", "Yeşil" }, Sutun(secimler, 1));
                // The options note counts the remaining rows after the delete.
                Assert.Equal("3 seçenek", FormYardimi.Alan<Label>(panel, "_lblSecimNot").Text);
            }
        }

        [Fact]
        public void BosAdliVaryasyonVeSecenekIstekGondermedenReddedilir()
        {
            using (var s = new StubOturumu())
            {
                int istekler = 0;
                s.Oturum.Istemci.IstekTamamlandi += (y, c) => istekler++;
                var api = s.Oturum.Api;

                // Whitespace-only and empty titles are rejected locally with "bosBaslik".
                Assert.Equal("bosBaslik", FormYardimi.Bekle(api.VaryasyonOlusturAsync("  ")).Hata.Kod);
                Assert.Equal("bosBaslik", FormYardimi.Bekle(api.VaryasyonGuncelleAsync("5001", "")).Hata.Kod);
                // For options, a blank variation id is checked before the title, so it reports
                // "varyasyonYok" even though the title is also empty.
                Assert.Equal("varyasyonYok", FormYardimi.Bekle(api.SecimOlusturAsync(" ", "")).Hata.Kod);
                Assert.Equal("bosBaslik", FormYardimi.Bekle(api.SecimOlusturAsync("5001", "\t")).Hata.Kod);
                // A null title on an option update is rejected too, and its message is available
                // through HataMetni.
                var sonuc = FormYardimi.Bekle(api.SecimGuncelleAsync("5101", null));
                Assert.Equal("Seçenek adı boş olamaz.", sonuc.HataMetni);
                // None of these validations reaches the HTTP client, so the counter stays at zero.
                Assert.Equal(0, istekler);
            }
        }
    }
}
