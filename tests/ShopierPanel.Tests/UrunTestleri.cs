/*
 * Ürünler bölümünün işleri: ayna listesi, senkron, ürün formu (oluşturma, düzenleme, görseller,
 * kategoriler), varyant formu ve silme. Formlar Xvfb altında kurulur; formun ya da panelin gerçek
 * metodu çağrılır, açtığı onay kutusu (MessageBox) ve giriş pencereleri FormYardimi.PencereyiYanitla
 * ile yanıtlanır. Formların özel üyelerine FormYardimi ile yansımayla erişilir.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using ShopierPanel.Api.Modeller;
using ShopierPanel.Senkron;
using ShopierPanel.UI;
using ShopierPanel.Veri;
using Xunit;

namespace ShopierPanel.Tests
{
    internal static partial class FormYardimi
    {
        /// <summary>Panelin "Tam senkron"u: önce kategoriler, sonra bütün ürün sayfaları.</summary>
        public static SenkronSonucu Aynala(Oturum oturum, bool etagKullan = false,
            IProgress<SenkronDurumu> ilerleme = null, CancellationToken iptal = default(CancellationToken))
        {
            // Each sync is awaited with .Result, so the test thread blocks until it ends. A failed
            // category sync stops the test at the assert before any product page is requested, and
            // the product result is returned unchecked so the caller can assert on it.
            var servis = new SenkronServisi(oturum.Api, oturum.Db);
            Assert.True(servis.KategorileriSenkronlaAsync(iptal).Result.Basarili);
            return servis.UrunleriSenkronlaAsync(etagKullan, ilerleme, iptal).Result;
        }

        /// <summary>
        /// Panel formu OK ile kapanınca kendi AynayaYaz'ını çağırır; formun döndürdüğü ürün gerçek
        /// panelin bu metoduyla aynaya yazılır.
        /// </summary>
        public static void AynayaYaz(Urun urun)
        {
            // The panel is created only to reach its private AynayaYaz through Cagir and is
            // disposed right after. The null assert turns a save that produced no Sonuc into a
            // clear test failure, instead of passing null into the panel.
            Assert.NotNull(urun);
            using (var panel = new UrunlerPaneli())
                Cagir(panel, "AynayaYaz", urun);
        }

        /// <summary>
        /// Reads the product from the API rather than from the local mirror, so tests can compare
        /// what the server holds. When the call fails, the assert message carries the API's error
        /// text.
        /// </summary>
        public static Urun Sunucudan(Oturum oturum, string id)
        {
            var yanit = oturum.Api.UrunGetirAsync(id).Result;
            Assert.True(yanit.Basarili, yanit.HataMetni);
            return yanit.Veri;
        }
    }

    /// <summary>
    /// Tests that touch data open their own StubOturumu and, where the mirror is needed, fill it
    /// with Aynala first. The counts and ids asserted below, such as six products, three categories
    /// and 41027731, are the values this StubOturumu serves.
    /// </summary>
    public class UrunTestleri
    {
        /// <summary>
        /// A reflective call copies the out value back into the argument array, so argumanlar[0]
        /// holds the error text afterwards. The tests expect a null body with an error on invalid
        /// input, and an empty dictionary when nothing has changed.
        /// </summary>
        private static Dictionary<string, object> GovdeKur(UrunFormu f, out string hata)
        {
            var argumanlar = new object[] { null };
            var govde = (Dictionary<string, object>)FormYardimi.Cagir(f, "GovdeKur", argumanlar);
            hata = (string)argumanlar[0];
            return govde;
        }

        /// <summary>
        /// Polls until the form has set _kategoriIlkDurum, which the tests take as the category
        /// list being loaded. Category checks and GovdeKur then run against the loaded list.
        /// </summary>
        private static void KategorileriBekle(UrunFormu f)
        {
            FormYardimi.Bekle(() => FormYardimi.Alan<List<string>>(f, "_kategoriIlkDurum") != null);
        }

        /// <summary>
        /// Returns the category labels in list order, so the indexes the tests use, 0 for the first
        /// category and 3 for one added later, match positions in _kategoriListe.
        /// </summary>
        private static List<string> KategoriAdlari(UrunFormu f)
        {
            return FormYardimi.Alan<CheckedListBox>(f, "_kategoriListe").Items.Cast<FiltreSecenek>().Select(k => k.Etiket).ToList();
        }

        // ------------------------------------------------------------------ liste

        [Fact]
        public void AynaListesiAranirSuzulurSayfalanir()
        {
            // The mirror holds the six synced products plus 200 digital filler rows, 206 in all;
            // with 200 rows per page that gives "Sayfa 1 / 2", with 200 rows on the first page and
            // 206 - 200 = 6 on the second.
            using (var s = new StubOturumu())
            using (var panel = new UrunlerPaneli())
            {
                FormYardimi.Aynala(s.Oturum);
                var depo = new UrunDepo(s.Oturum.Db);
                for (int i = 0; i < 200; i++)
                    depo.Kaydet(new Urun { Id = "d" + i, Baslik = "Dolgu " + i, Tip = "digital" }, "d");
                // Both lambdas re-read the grid and the page label on every call, so each assert
                // sees the state after the latest refresh rather than a captured snapshot.
                Func<DataRow[]> satirlar = () => ((DataTable)FormYardimi.Alan<DataGridView>(panel, "_tablo").DataSource).Rows.Cast<DataRow>().ToArray();
                Func<string> sayfa = () => FormYardimi.Alan<Label>(panel, "_lblSayfa").Text;

                // The filler rows were written straight to the database after Aynala, so this
                // reload is what brings them into the grid.
                panel.OturumTazele();
                Assert.Equal("Sayfa 1 / 2", sayfa());
                Assert.Equal(200, satirlar().Length);
                FormYardimi.Alan<Button>(panel, "_btnSonraki").PerformClick();
                Assert.Equal("Sayfa 2 / 2", sayfa());
                Assert.Equal(6, satirlar().Length);

                // Süzgeç değişince 1. sayfaya dönülür.
                FiltreSecenek.Sec(FormYardimi.Alan<ComboBox>(panel, "_cmbTip"), "physical");
                // The filler rows are digital, so only the synced physical products remain: 5 of
                // the 6, which fit on one page.
                Assert.Equal("Sayfa 1 / 1", sayfa());
                Assert.Equal(5, satirlar().Length);
                // The tip column holds the display label, not the raw "physical" value chosen in
                // the filter.
                Assert.All(satirlar(), r => Assert.Equal("Fiziksel", r["tip"]));

                FormYardimi.Alan<TextBox>(panel, "_txtArama").Text = "lavanta";
                // Tazele is called explicitly after the text is set; with the physical filter
                // still on, "lavanta" matches exactly one product, which Single() enforces.
                panel.Tazele();
                Assert.Equal("41027736", satirlar().Single()["id"]);

                FiltreSecenek.Sec(FormYardimi.Alan<ComboBox>(panel, "_cmbTip"), null);
                FormYardimi.Alan<TextBox>(panel, "_txtArama").Text = "";
                // Selecting the image filter triggers the refresh that sees both the cleared type
                // filter and the empty search text. "yok" matches the filler products, which carry
                // no media, so the first page is full at 200 rows.
                FiltreSecenek.Sec(FormYardimi.Alan<ComboBox>(panel, "_cmbGorsel"), "yok");
                Assert.Equal(200, satirlar().Length);
            }
        }

        // ------------------------------------------------------------------ senkron

        [Fact]
        public void TamSenkronHepsiniYazarHizliSenkronDegismeyenSayfayiAtlar()
        {
            // A full sync without ETags processes and changes all six products, writes three
            // categories and records the son_tam_senkron setting.
            using (var s = new StubOturumu())
            {
                var tam = FormYardimi.Aynala(s.Oturum, false);
                Assert.True(tam.Basarili, tam.Hata);
                Assert.Equal(6, tam.Islenen);
                Assert.Equal(6, tam.Degisen);
                Assert.Equal(3, Convert.ToInt32(s.Oturum.Db.TekDeger("SELECT COUNT(*) FROM kategori")));
                Assert.NotNull(s.Oturum.Db.AyarOku("son_tam_senkron"));

                var servis = new SenkronServisi(s.Oturum.Api, s.Oturum.Db);
                // The first ETag run skips no page and changes nothing, because the mirror already
                // matches. The second, identical run skips the one page the six products fit on.
                var ilk = servis.UrunleriSenkronlaAsync(true).Result;
                Assert.Equal(0, ilk.AtlananSayfa);
                Assert.Equal(0, ilk.Degisen);
                var ikinci = servis.UrunleriSenkronlaAsync(true).Result;
                Assert.True(ikinci.Basarili, ikinci.Hata);
                Assert.Equal(1, ikinci.AtlananSayfa);

                // Shopier'de değişen ürün sayfayı da değiştirir; hızlı senkron onu indirir.
                Assert.True(s.Oturum.Api.UrunGuncelleAsync("41027736", new Dictionary<string, object> { { "stockQuantity", 64 } }).Result.Basarili);
                // After the stock change the page is downloaded again: nothing is skipped, one
                // product changes, and the mirror now shows 64.
                var ucuncu = servis.UrunleriSenkronlaAsync(true).Result;
                Assert.Equal(0, ucuncu.AtlananSayfa);
                Assert.Equal(1, ucuncu.Degisen);
                Assert.Equal(64, new UrunDepo(s.Oturum.Db).Getir("41027736").StokAdedi);
            }
        }

        /// <summary>
        /// The token is cancelled from inside Report itself, so cancellation is already in effect
        /// when the first progress report returns to the sync.
        /// </summary>
        private sealed class IptalEdenIlerleme : IProgress<SenkronDurumu>
        {
            private readonly CancellationTokenSource _kaynak;
            public IptalEdenIlerleme(CancellationTokenSource kaynak) { _kaynak = kaynak; }
            public void Report(SenkronDurumu durum) { _kaynak.Cancel(); }
        }

        [Fact]
        public void IptalEdilenSenkronTamSenkronSayilmazSilineniSaymaz()
        {
            using (var s = new StubOturumu())
            {
                Assert.True(FormYardimi.Aynala(s.Oturum).Basarili);
                // The timestamp of the completed sync is kept, to prove that the cancelled run
                // below leaves it unchanged. 41027735 is then deleted only on the server, so the
                // mirror still holds it.
                string tamDamga = s.Oturum.Db.AyarOku("son_tam_senkron");
                Assert.True(s.Oturum.Api.UrunSilAsync("41027735").Result.Basarili);

                // "İptal" ilk ilerleme bildiriminde basılır.
                using (var kaynak = new CancellationTokenSource())
                {
                    var iptal = new SenkronServisi(s.Oturum.Api, s.Oturum.Db)
                        .UrunleriSenkronlaAsync(false, new IptalEdenIlerleme(kaynak), kaynak.Token).Result;
                    // Even though 41027735 is gone from the server, the cancelled run reports no
                    // vanished product and leaves son_tam_senkron as it was.
                    Assert.True(iptal.IptalEdildi);
                    Assert.Equal(0, iptal.Kaybolan);
                    Assert.Equal(tamDamga, s.Oturum.Db.AyarOku("son_tam_senkron"));
                }

                // The next full sync, which is not cancelled, counts exactly the one deleted
                // product as vanished.
                var tam = FormYardimi.Aynala(s.Oturum);
                Assert.Equal(1, tam.Kaybolan);
            }
        }

        // ------------------------------------------------------------------ yeni ürün

        [Fact]
        public void YeniUrunFormdanOlusturulurAynayaVeGunlukSayacaYazilir()
        {
            // A null product puts the form in new-product mode. The session is opened first,
            // because saving goes through its API and its usage counter.
            using (var s = new StubOturumu())
            using (var f = new UrunFormu(null))
            {
                KategorileriBekle(f);
                // The padded title checks trimming, asserted below as "Zeytin Ağacı Kaşık", and
                // "149,5", written with a comma decimal, comes back as "149.50".
                FormYardimi.Alan<TextBox>(f, "_txtBaslik").Text = "  Zeytin Ağacı Kaşık ";
                FormYardimi.Alan<TextBox>(f, "_txtFiyat").Text = "149,5";
                FormYardimi.Alan<TextBox>(f, "_txtStok").Text = "7";
                // The image URL goes straight into the private list, skipping AdresEkle and its
                // dialog. A new product needs at least one image, as
                // YeniUrunFormuEksikBilgiyleGovdeKurmaz shows.
                FormYardimi.Alan<List<string>>(f, "_gorseller").Add("https://gorsel.example/kasik.jpg");
                // Checking index 0 selects the first category in list order, which is saved as id
                // 3001.
                FormYardimi.Alan<CheckedListBox>(f, "_kategoriListe").SetItemChecked(0, true);

                // "Kaydet": KaydetAsync onay penceresi "Evet"lenerek çalışır; panel sonucu aynaya yazar.
                using (FormYardimi.PencereyiYanitla("Ürün oluştur", p => p.DialogResult = DialogResult.Yes))
                    FormYardimi.CagirBekle(f, "KaydetAsync");
                // OK means KaydetAsync finished. Sonuc carries the created product with the Id the
                // server gave it, and the mirror lookup below uses that Id.
                Assert.Equal(DialogResult.OK, f.DialogResult);
                var yeni = f.Sonuc;
                FormYardimi.AynayaYaz(yeni);

                var ayna = new UrunDepo(s.Oturum.Db).Getir(yeni.Id);
                Assert.Equal("Zeytin Ağacı Kaşık", ayna.Baslik);
                Assert.Equal("149.50", ayna.Fiyat.Fiyat);
                Assert.Equal(7, ayna.StokAdedi);
                Assert.Equal("3001", ayna.Kategoriler.Single().Id);
                // The image is checked on the server copy, and the daily usage counter must record
                // exactly one new product.
                Assert.Equal("https://gorsel.example/kasik.jpg", FormYardimi.Sunucudan(s.Oturum, yeni.Id).Medyalar.Single().Url);
                Assert.Equal(1, s.Oturum.Kullanim.Bugunku().YeniUrun);
            }
        }

        [Fact]
        public void YeniUrunFormuEksikBilgiyleGovdeKurmaz()
        {
            // No StubOturumu is opened, because only GovdeKur's local validation runs. Each step
            // leaves exactly one field invalid so its error text can be matched: first a
            // whitespace-only title, then a negative price, then an empty image list.
            using (var f = new UrunFormu(null))
            {
                string hata;
                FormYardimi.Alan<TextBox>(f, "_txtFiyat").Text = "10";
                FormYardimi.Alan<List<string>>(f, "_gorseller").Add("https://gorsel.example/a.jpg");
                FormYardimi.Alan<TextBox>(f, "_txtBaslik").Text = "   ";
                Assert.Null(GovdeKur(f, out hata));
                Assert.Equal("Başlık boş olamaz.", hata);

                FormYardimi.Alan<TextBox>(f, "_txtBaslik").Text = "Ürün";
                FormYardimi.Alan<TextBox>(f, "_txtFiyat").Text = "-5";
                Assert.Null(GovdeKur(f, out hata));
                Assert.Equal("Fiyat geçerli bir sayı olmalı.", hata);

                FormYardimi.Alan<TextBox>(f, "_txtFiyat").Text = "10";
                FormYardimi.Alan<List<string>>(f, "_gorseller").Clear();
                Assert.Null(GovdeKur(f, out hata));
                // Only the opening of this message is fixed by the test.
                Assert.StartsWith("Shopier görsel adresi olmadan", hata);
            }
        }

        // ------------------------------------------------------------------ düzenleme

        [Fact]
        public void DuzenlemeYalnizDegisenAlanlariGonderirAynayaYazar()
        {
            using (var s = new StubOturumu())
            {
                FormYardimi.Aynala(s.Oturum);
                var depo = new UrunDepo(s.Oturum.Db);
                // Product 41027732 is edited from its mirrored copy. The negative price check
                // repeats the new-product rule in edit mode.
                using (var f = new UrunFormu(depo.Getir("41027732")))
                {
                    KategorileriBekle(f);
                    string hata;
                    FormYardimi.Alan<TextBox>(f, "_txtFiyat").Text = "-5";
                    Assert.Null(GovdeKur(f, out hata));
                    Assert.Equal("Fiyat geçerli bir sayı olmalı.", hata);

                    FormYardimi.Alan<TextBox>(f, "_txtFiyat").Text = "134,5";
                    FormYardimi.Alan<TextBox>(f, "_txtStok").Text = "35";
                    var govde = GovdeKur(f, out hata);
                    // Only the two edited fields appear in the body. Ordinal sorting makes the key
                    // comparison independent of dictionary order.
                    Assert.Equal(new[] { "priceData", "stockQuantity" }, govde.Keys.OrderBy(k => k, StringComparer.Ordinal));
                    using (FormYardimi.PencereyiYanitla("Ürünü güncelle", p => p.DialogResult = DialogResult.Yes))
                        FormYardimi.CagirBekle(f, "KaydetAsync");
                    Assert.Equal(DialogResult.OK, f.DialogResult);
                    FormYardimi.AynayaYaz(f.Sonuc);
                }

                // After the round trip, price and stock hold the new values. The shipping price
                // and the title, which were not edited, keep their mirrored values.
                var ayna = depo.Getir("41027732");
                Assert.Equal("134.50", ayna.Fiyat.Fiyat);
                Assert.Equal("29.90", ayna.Fiyat.KargoFiyati);
                Assert.Equal(35, ayna.StokAdedi);
                Assert.Equal("Zeytinyağlı Doğal Sabun (3'lü)", ayna.Baslik);
            }
        }

        [Fact]
        public void DokunulmayanUrunFormuBosGovdeKurar()
        {
            using (var s = new StubOturumu())
            {
                FormYardimi.Aynala(s.Oturum);
                // Every mirrored product is opened without changes. GovdeKur must then return no
                // error and an empty body, and the failure message names the product id and any
                // keys that were built anyway.
                foreach (var urun in new UrunDepo(s.Oturum.Db).HepsiniOku(null))
                {
                    using (var f = new UrunFormu(urun))
                    {
                        KategorileriBekle(f);
                        string hata;
                        var govde = GovdeKur(f, out hata);
                        Assert.Null(hata);
                        Assert.True(govde.Count == 0, urun.Id + ": " + string.Join(", ", govde.Keys));
                    }
                }
            }
        }

        // ------------------------------------------------------------------ görseller

        [Fact]
        public void GorselAdresleriEklenirOneAlinirKaldirilir()
        {
            using (var s = new StubOturumu())
            {
                FormYardimi.Aynala(s.Oturum);
                // Product 41027731 starts with two images, so adding one gives three list entries.
                using (var f = new UrunFormu(new UrunDepo(s.Oturum.Db).Getir("41027731")))
                {
                    f.Show();
                    var liste = FormYardimi.Alan<ListView>(f, "_gorselListe");
                    var gorseller = FormYardimi.Alan<List<string>>(f, "_gorseller");
                    // The padded address is trimmed before it is stored, as the list assert below
                    // shows.
                    using (FormYardimi.MetinYanitla("Görsel adresi ekle", " https://gorsel.example/yeni.jpg "))
                        FormYardimi.Cagir(f, "AdresEkle");
                    Assert.Equal(3, liste.Items.Count);

                    liste.Items[2].Selected = true;
                    FormYardimi.Cagir(f, "OneAl");
                    liste.Items[0].Selected = true;
                    FormYardimi.Cagir(f, "Kaldir");
                    // The order asserted here is the one the form keeps in _gorseller. The same
                    // order must reach the body, the save result and the server copy below.
                    Assert.Equal(new[] { "https://gorsel.example/yeni.jpg", "https://gorsel.example/anadoluatolye/kupa-2.jpg" }, gorseller);

                    string hata;
                    var govde = GovdeKur(f, out hata);
                    // With the images only reordered and one removed, the body carries just the
                    // media key.
                    Assert.Equal("media", govde.Keys.Single());
                    using (FormYardimi.PencereyiYanitla("Ürünü güncelle", p => p.DialogResult = DialogResult.Yes))
                        FormYardimi.CagirBekle(f, "KaydetAsync");
                    Assert.NotNull(f.Sonuc);
                    Assert.Equal(gorseller, f.Sonuc.Medyalar.Select(m => m.Url));
                    Assert.Equal(gorseller, FormYardimi.Sunucudan(s.Oturum, "41027731").Medyalar.Select(m => m.Url));

                    // "Dosyadan yükle" yükleme yapılandırılmadan bu iletide durur.
                    Assert.True(Lisans.LisansKapisi.OzellikIzni("gorsel_yukleme", "Görsel yükleme").Izinli);
                    // This passes only while the shared upload settings are empty. YuklemeTestleri
                    // sets them through AyarServisi.Ornek and clears them again with Sifirla.
                    Assert.Equal("Yükleme uç noktası tanımlı değil.", new Yukleme.GorselYukleyici(null, null, null).YapilandirmaSorunu());
                }
            }
        }

        [Fact]
        public void GecersizVeTekrarlananGorselAdresiEklenmez()
        {
            // No session is opened, because AdresEkle here only validates and edits the local
            // list. Each attempt gets its own MetinYanitla.
            using (var f = new UrunFormu(null))
            {
                f.Show();
                var gorseller = FormYardimi.Alan<List<string>>(f, "_gorseller");
                using (FormYardimi.MetinYanitla("Görsel adresi ekle", "ftp://gorsel.example/a.jpg"))
                    FormYardimi.Cagir(f, "AdresEkle");
                Assert.Empty(gorseller);
                // A non-http scheme is rejected with a status message, and nothing is added.
                Assert.Equal("Adres http veya https ile başlamalı.", FormYardimi.Alan<Label>(f, "_lblDurum").Text);

                for (int i = 0; i < 2; i++)
                    using (FormYardimi.MetinYanitla("Görsel adresi ekle", "https://gorsel.example/a.jpg"))
                        FormYardimi.Cagir(f, "AdresEkle");
                // The second, identical address is refused, so one entry remains and the status
                // shows the duplicate message.
                Assert.Single(gorseller);
                Assert.Equal("Bu adres zaten listede.", FormYardimi.Alan<Label>(f, "_lblDurum").Text);
            }
        }

        // ------------------------------------------------------------------ kategoriler

        [Fact]
        public void UrunFormundaKategoriEklenirAdiDegisirSilinir()
        {
            using (var s = new StubOturumu())
            {
                FormYardimi.Aynala(s.Oturum);
                using (var f = new UrunFormu(new UrunDepo(s.Oturum.Db).Getir("41027731")))
                {
                    f.Show();
                    // The category list is waited for before reading it. Product 41027731 has only
                    // the first category checked.
                    KategorileriBekle(f);
                    var liste = FormYardimi.Alan<CheckedListBox>(f, "_kategoriListe");
                    Assert.Equal(new[] { "Mutfak ve Sofra", "Doğal Bakım", "Dijital Ürünler" }, KategoriAdlari(f));
                    Assert.Equal(new[] { 0 }, liste.CheckedIndices.Cast<int>());

                    // The padded name is trimmed and appended as the fourth entry. The list
                    // reloads after the call, so its count is polled.
                    using (FormYardimi.MetinYanitla("Yeni kategori", " Hediyelik "))
                        FormYardimi.CagirBekle(f, "KategoriEkleAsync");
                    FormYardimi.Bekle(() => KategoriAdlari(f).Count == 4);
                    Assert.Equal("Hediyelik", KategoriAdlari(f)[3]);

                    // Rename and delete act on the selected entry, so index 3 is selected before
                    // each call.
                    liste.SelectedIndex = 3;
                    using (FormYardimi.MetinYanitla("Kategori adını değiştir", "Hediye"))
                        FormYardimi.CagirBekle(f, "KategoriAdDegistirAsync");
                    FormYardimi.Bekle(() => KategoriAdlari(f)[3] == "Hediye");

                    // "Sil": KategoriSilAsync onay penceresi "Evet"lenerek çalışır, listeyi kendisi yeniden yükler.
                    liste.SelectedIndex = 3;
                    Assert.Equal("Hediye", ((FiltreSecenek)liste.SelectedItem).Etiket);
                    using (FormYardimi.PencereyiYanitla("Kategoriyi sil", p => p.DialogResult = DialogResult.Yes))
                        FormYardimi.CagirBekle(f, "KategoriSilAsync");
                    FormYardimi.Bekle(() => KategoriAdlari(f).Count == 3);
                    Assert.DoesNotContain("Hediye", KategoriAdlari(f));
                    // After the delete, the server is back to its original three categories.
                    Assert.Equal(3, s.Oturum.Api.KategorileriListeleAsync().Result.Veri.Count);
                }
            }
        }

        [Fact]
        public void KategoriIsaretiDegisinceTumIsaretlilerGonderilir()
        {
            using (var s = new StubOturumu())
            {
                FormYardimi.Aynala(s.Oturum);
                using (var f = new UrunFormu(new UrunDepo(s.Oturum.Db).Getir("41027731")))
                {
                    KategorileriBekle(f);
                    var liste = FormYardimi.Alan<CheckedListBox>(f, "_kategoriListe");
                    // Product 41027731 starts with only index 0 checked; checking index 1 as well
                    // puts the categories key in the body.
                    liste.SetItemChecked(1, true);
                    string hata;
                    var govde = GovdeKur(f, out hata);
                    Assert.Equal("categories", govde.Keys.Single());

                    // İşaret geri alınınca gövde boşalır (kayıt formu kapattığı için önce bakılır).
                    liste.SetItemChecked(1, false);
                    Assert.Empty(GovdeKur(f, out hata));

                    liste.SetItemChecked(1, true);
                    using (FormYardimi.PencereyiYanitla("Ürünü güncelle", p => p.DialogResult = DialogResult.Yes))
                        FormYardimi.CagirBekle(f, "KaydetAsync");
                    Assert.NotNull(f.Sonuc);
                    // The saved product carries both checked categories, 3001 and 3002, in list
                    // order.
                    Assert.Equal(new[] { "3001", "3002" }, f.Sonuc.Kategoriler.Select(k => k.Id));
                }
            }
        }

        // ------------------------------------------------------------------ varyantlar

        [Fact]
        public void VaryantFiyatVeStokuGuncellenir()
        {
            using (var s = new StubOturumu())
            {
                FormYardimi.Aynala(s.Oturum);
                var urun = new UrunDepo(s.Oturum.Db).Getir("41027731");
                using (var f = new VaryantFormu(urun))
                {
                    // The grid has one row per variant, four for 41027731. Values are typed as
                    // text with a comma decimal, and "279,90" is stored as "279.90".
                    var izgara = FormYardimi.Alan<DataGridView>(f, "_izgara");
                    Assert.Equal(4, izgara.Rows.Count);
                    izgara.Rows[1].Cells["fiyat"].Value = "279,90";
                    izgara.Rows[2].Cells["stok"].Value = "6";

                    var argumanlar = new object[] { null, null };
                    FormYardimi.Cagir(f, "GovdeKur", argumanlar);
                    // The second out value holds two entries, matching the two edits made above.
                    Assert.Equal(2, ((List<string>)argumanlar[1]).Count);

                    // "Gönder": GonderAsync onay penceresi "Evet"lenerek çalışır; panel sonucu aynaya yazar.
                    using (FormYardimi.PencereyiYanitla("Varyantları güncelle", p => p.DialogResult = DialogResult.Yes))
                        FormYardimi.CagirBekle(f, "GonderAsync");
                    Assert.Equal(DialogResult.OK, f.DialogResult);
                    FormYardimi.AynayaYaz(f.Sonuc);
                }

                var varyantlar = FormYardimi.Sunucudan(s.Oturum, "41027731").Varyantlar;
                // Row 1 now has the price 279.90 and row 2 the stock 6, which the server reports
                // as inStock. The mirror shows the new price once AynayaYaz has run.
                Assert.Equal(new[] { "249.90", "279.90", "249.90", "269.90" }, varyantlar.Select(v => v.Fiyat.Fiyat));
                Assert.Equal(new int?[] { 5, 4, 6, 9 }, varyantlar.Select(v => v.StokAdedi));
                Assert.Equal("inStock", varyantlar[2].StokDurumu);
                Assert.Equal("279.90", new UrunDepo(s.Oturum.Db).Getir("41027731").Varyantlar[1].Fiyat.Fiyat);
            }
        }

        // ------------------------------------------------------------------ silme

        [Fact]
        public void SilinenUrunSunucudanVeAynadanKalkar()
        {
            using (var s = new StubOturumu())
            using (var panel = new UrunlerPaneli())
            {
                FormYardimi.Aynala(s.Oturum);
                var depo = new UrunDepo(s.Oturum.Db);
                panel.OturumTazele();
                var tablo = FormYardimi.Alan<DataGridView>(panel, "_tablo");
                tablo.ClearSelection();
                // The grid is loaded from the mirror, and exactly one row, 41027733, is selected
                // because SilAsync acts on the selection.
                tablo.Rows.Cast<DataGridViewRow>().Single(r => Convert.ToString(r.Cells["id"].Value) == "41027733").Selected = true;

                // "Sil": SilAsync'in onay kutusu "Evet"lenir, kimlik sorusuna ürün kimliği yazılır.
                using (FormYardimi.PencereyiYanitla("Ürünü sil", p => p.DialogResult = DialogResult.Yes))
                using (FormYardimi.MetinYanitla("Silmeyi onayla", " 41027733 "))
                    FormYardimi.CagirBekle(panel, "SilAsync");
                // The deletion counts as one write in the daily usage counter.
                Assert.Equal(1, s.Oturum.Kullanim.Bugunku().Yazma);

                // The product is gone on both sides: the API answers 404, and the mirror drops
                // from 6 products to 5.
                Assert.Equal(404, s.Oturum.Api.UrunGetirAsync("41027733").Result.HttpKod);
                Assert.Null(depo.Getir("41027733"));
                Assert.Equal(5, depo.Sayi());
            }
        }
    }
}
