/*
 * Toplu kural ve Excel içe aktarma işleri: önizleme, görsel atama, kuyruğa yazma, uygulama ve geri
 * alma. Kuyruk satırları KuralFormu.UygulaAsync ve IceAktarmaFormu.UygulaAsync'in onaydan sonra
 * yazdığı gibi yazılır; servis çağrıları formların yaptığıyla aynıdır.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using ShopierPanel.Ayarlar;
using ShopierPanel.Excel;
using ShopierPanel.Islem;
using ShopierPanel.Lisans;
using ShopierPanel.UI;
using ShopierPanel.Veri;
using Xunit;

namespace ShopierPanel.Tests
{
    /// <summary>
    /// Tests for the bulk rule and spreadsheet import flows. Each test creates a StubOturumu. Most
    /// fill the local mirror with FormYardimi.Aynala before previewing, because previews compare
    /// file or rule values against mirrored products. Apply and undo go through the forms' own
    /// async methods, with the confirmation windows answered Yes.
    /// </summary>
    public class KuyrukTestleri
    {
        // ------------------------------------------------------------------ yardımcılar

        /// <summary>Panelin "Toplu kural"ı: süzgece uyan bütün ürünlerle KuralFormu, sonra "Önizle".</summary>
        private static KuralFormu KuralOnizle(Oturum oturum, string fiyatIslemi, string deger, string yuvarlama, string listeleme)
        {
            // Every mirrored product goes in, because an empty UrunFiltresi is used. Options are
            // picked by their codes through FiltreSecenek.Sec, and Onizle builds the plan read
            // later from _plan. The mirror must already be filled, or the form has no products to
            // plan.
            var f = new KuralFormu(new UrunDepo(oturum.Db).HepsiniOku(new UrunFiltresi()).ToList());
            FiltreSecenek.Sec(FormYardimi.Alan<ComboBox>(f, "_cmbFiyat"), fiyatIslemi);
            FormYardimi.Alan<TextBox>(f, "_txtFiyatDeger").Text = deger;
            FiltreSecenek.Sec(FormYardimi.Alan<ComboBox>(f, "_cmbYuvarlama"), yuvarlama);
            FiltreSecenek.Sec(FormYardimi.Alan<ComboBox>(f, "_cmbListeleme"), listeleme);
            FormYardimi.Cagir(f, "Onizle");
            return f;
        }

        /// <summary>Formun "Uygula"sı; onay penceresi "Evet"lenir. Dönen: kuyruk grubunun kimliği.</summary>
        private static string FormlaUygula(Form f, string onayBasligi)
        {
            // The answer is registered before UygulaAsync starts, so it is in place when the
            // confirmation window with this title opens. Disposing the registration after the wait
            // keeps it from answering later windows.
            using (FormYardimi.PencereyiYanitla(onayBasligi, p => p.DialogResult = DialogResult.Yes))
                FormYardimi.CagirBekle(f, "UygulaAsync");
            // UygulaAsync stores the queue group it wrote in _grupId. Callers use it to find the
            // group's counts in KuyrukDepo.
            return FormYardimi.Alan<string>(f, "_grupId");
        }

        /// <summary>Formun "Bu işlemi geri al"ı; onay penceresi "Evet"lenir.</summary>
        private static void FormlaGeriAl(Form f)
        {
            // Same pattern as FormlaUygula. The form undoes the group it last applied, so this
            // must follow FormlaUygula on the same form.
            using (FormYardimi.PencereyiYanitla("Geri al", p => p.DialogResult = DialogResult.Yes))
                FormYardimi.CagirBekle(f, "GeriAlAsync");
        }

        private static GrupOzeti Grup(Oturum oturum, string grupId)
        {
            // Single throws if the id matches no group, which also fails the test when apply wrote
            // nothing.
            return new KuyrukDepo(oturum.Db).Gruplar().Single(g => g.GrupId == grupId);
        }

        private static KuyrukServisi Servis(Oturum oturum)
        {
            // Built from the same session pieces the forms use (API, queue, product mirror, usage
            // counter), so direct calls record usage and mirror changes the same way.
            return new KuyrukServisi(oturum.Api, new KuyrukDepo(oturum.Db), new UrunDepo(oturum.Db), oturum.Kullanim);
        }

        /// <summary>İlk satırı başlık olan "Ürünler" sayfalı bir çalışma kitabı yazar.</summary>
        private static string Dosya(params string[][] satirlar)
        {
            // The first row passed is the header. Every cell, including prices and stock, is
            // written as text, so the importer must parse strings such as "139,90" itself.
            var kitap = new XlsxYazici();
            var sayfa = kitap.Sayfa("Ürünler");
            foreach (var satir in satirlar)
            {
                var yeni = sayfa.Satir();
                foreach (var hucre in satir) yeni.Metin(hucre);
            }
            // A random file name in the temp folder keeps concurrent tests from sharing a file.
            string yol = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName() + ".xlsx");
            kitap.Kaydet(yol);
            return yol;
        }

        /// <summary>IceAktarmaFormu: dosya seçilmiş, "Önizle"ye basılmış.</summary>
        private static IceAktarmaFormu IceAktarmaOnizle(string yol)
        {
            // Okunamayan dosyada Onizle mesaj kutusu açardı; önce okunduğu denetlenir.
            Assert.True(new UrunIceAktarma(new UrunDepo(Oturum.Etkin.Db)).PlanCikar(yol).Basarili);
            // The earlier PlanCikar check uses Oturum.Etkin's database, so a StubOturumu must be
            // live before this helper is called.
            var f = new IceAktarmaFormu();
            FormYardimi.Alan<TextBox>(f, "_txtDosya").Text = yol;
            // Onizle reads the path from the text box, so it must be set first.
            FormYardimi.Cagir(f, "Onizle");
            return f;
        }

        /// <summary>Dolar fiyatlı bir ürün açar (para birimi yalnız oluştururken seçilir).</summary>
        private static string DolarliUrunAc(Oturum oturum)
        {
            // The product is created directly through the API with currency USD, price "12.50",
            // stock 3 and one image. A 10 percent increase with whole-number rounding later gives
            // 12.50 × 1.10 = 13.75, which rounds to "14.00".
            var yanit = oturum.Api.UrunOlusturAsync(new Dictionary<string, object>
            {
                { "title", "Seyahat Kupası" },
                { "priceData", new Dictionary<string, object> { { "currency", "USD" }, { "price", "12.50" } } },
                { "stockQuantity", 3 },
                { "media", new[] { new Dictionary<string, object> { { "url", "https://gorsel.example/seyahat.jpg" } } } }
            }).Result;
            Assert.True(yanit.Basarili, yanit.HataMetni);
            return yanit.Veri.Id;
        }

        /// <summary>
        /// Only the first page of up to 50 products is read, so all test products must fit on it.
        /// ToDictionary throws if the server returns an id twice.
        /// </summary>
        private static Dictionary<string, Api.Modeller.Urun> SunucudakiUrunler(Oturum oturum)
        {
            var yanit = oturum.Api.UrunleriListeleAsync(1, 50).Result;
            Assert.True(yanit.Basarili, yanit.HataMetni);
            return yanit.Veri.ToDictionary(u => u.Id);
        }

        // ------------------------------------------------------------------ önizleme

        [Fact]
        public void OnizlemeYeniUrunuDegisecekSatirSayar()
        {
            using (var s = new StubOturumu())
            {
                // The mirror must hold the server products before previewing, so file values can
                // be compared with current values.
                FormYardimi.Aynala(s.Oturum);
                // Row one changes a price. Row two names a product but gives no values, so nothing
                // changes. Row three has no id and becomes a new product.
                using (var f = IceAktarmaOnizle(Dosya(
                    new[] { "Kimlik", "Başlık", "Fiyat", "Stok", "Görsel" },
                    new[] { "41027732", "", "139,90", "", "" },
                    new[] { "41027733", "", "", "", "" },
                    new[] { "", "Bambu Kaşık", "45", "10", "https://gorsel.example/kasik.jpg" })))
                {
                    // The price change and the new product make 2 to apply, of which 1 is new; the
                    // row without values counts as 1 no change.
                    Assert.Contains("2 uygulanacak  ·  1 yeni ürün  ·  1 değişiklik yok", FormYardimi.Alan<Label>(f, "_lblOzet").Text);
                    // "Yalnızca değişecek ve hatalı satırları göster" işaretliyken yeni ürün yeşil görünür.
                    var satirlar = FormYardimi.Alan<DataGridView>(f, "_tablo").Rows.Cast<DataGridViewRow>().ToList();
                    // The filter option starts ticked, so the unchanged row is hidden and only two
                    // rows remain.
                    Assert.Equal(2, satirlar.Count);
                    var yeni = satirlar.Single(r => ((IceAktarmaSatiri)r.Tag).YeniMi);
                    // Each grid row carries its IceAktarmaSatiri in Tag, which is how the
                    // new-product row is picked. Its background is the light green checked here.
                    Assert.Equal(System.Drawing.Color.FromArgb(240, 249, 243), yeni.DefaultCellStyle.BackColor);
                }
            }
        }

        // ------------------------------------------------------------------ görsel atama

        [Fact]
        public void YeniSatirlaraAdresVeYerTutucuGorselAtanir()
        {
            // The settings object is shared by every test in the process. The finally block puts
            // the placeholder back to empty so later tests do not inherit it.
            var yukleme = AyarServisi.Ornek.Ayar.Yukleme;
            yukleme.YerTutucuGorsel = "https://gorsel.example/yer-tutucu.jpg";
            try
            {
                using (var s = new StubOturumu())
                using (var f = IceAktarmaOnizle(Dosya(
                    new[] { "Kimlik", "Başlık", "Fiyat", "Stok", "Görsel" },
                    new[] { "", "Bambu Kaşık", "45", "10", "https://gorsel.example/kasik.jpg" },
                    new[] { "", "Ahşap Tabak", "120,5", "3", "" })))
                {
                    // Of the two new rows, only the second has no image address, so one image is
                    // missing.
                    var plan = FormYardimi.Alan<IceAktarmaPlani>(f, "_plan");
                    Assert.Equal(1, plan.GorselEksikSayisi);

                    // "Görselleri ata": yer tutucu kutusu işaretlenir, "Tamam" (eksik kalırsa
                    // Onayla soru sorardı; o durumda "Vazgeç").
                    using (FormYardimi.PencereyiYanitla("Görsel atama", pencere =>
                    {
                        // Ticking the placeholder box fills the missing image. Onayla is called
                        // only when nothing is missing; otherwise the window closes with Cancel,
                        // because Onayla would open another question.
                        FormYardimi.Alan<CheckBox>(pencere, "_chkYerTutucu").Checked = true;
                        if (plan.GorselEksikSayisi == 0) FormYardimi.Cagir(pencere, "Onayla");
                        else pencere.DialogResult = DialogResult.Cancel;
                    }))
                        FormYardimi.Cagir(f, "GorselAta");
                    // After assignment no row lacks an image, and both new rows can be applied.
                    Assert.Equal(0, plan.GorselEksikSayisi);
                    Assert.Equal(2, plan.UygulanabilirSayisi);

                    // Uploading completes each row's request body. The assertions below read the
                    // media list and the listing flag from those bodies.
                    FormYardimi.CagirBekle(f, "GorselleriYukleAsync");
                    var adresli = plan.Satirlar[0].Govde;
                    var tutuculu = plan.Satirlar[1].Govde;
                    // The row with its own address keeps that address and gets customListing
                    // false. The placeholder row gets the configured placeholder address and
                    // customListing true.
                    Assert.Equal("https://gorsel.example/kasik.jpg", ((Dictionary<string, object>)((List<object>)adresli["media"]).Single())["url"]);
                    Assert.False((bool)adresli["customListing"]);
                    Assert.Equal(yukleme.YerTutucuGorsel, ((Dictionary<string, object>)((List<object>)tutuculu["media"]).Single())["url"]);
                    Assert.True((bool)tutuculu["customListing"]);
                }
            }
            finally
            {
                // Restoring the shared setting here, in finally, also runs when an assertion above
                // fails.
                yukleme.YerTutucuGorsel = "";
            }
        }

        // ------------------------------------------------------------------ içe aktarma

        [Fact]
        public void IceAktarmaGuncellerOlustururYeniUrunuSayar()
        {
            using (var s = new StubOturumu())
            {
                FormYardimi.Aynala(s.Oturum);
                using (var f = IceAktarmaOnizle(Dosya(
                    new[] { "Kimlik", "Başlık", "Fiyat", "Stok", "Görsel" },
                    new[] { "41027732", "", "139,90", "", "" },
                    new[] { "", "Bambu Kaşık", "45", "10", "https://gorsel.example/kasik.jpg" })))
                {
                    // Both the price update and the new product were sent without error.
                    var grup = Grup(s.Oturum, FormlaUygula(f, "Toplu güncelleme"));
                    Assert.Equal(2, grup.Basarili);
                    Assert.Equal(0, grup.Hatali);
                    // Aynı önizleme ikinci kez uygulanamaz; yeni ürün iki kez açılmasın.
                    Assert.False(FormYardimi.Alan<Button>(f, "_btnUygula").Enabled);
                }

                // The server now has the price typed as "139,90" stored as "139.90", and holds one
                // product with the new title and stock 10.
                var sunucu = SunucudakiUrunler(s.Oturum);
                Assert.Equal("139.90", sunucu["41027732"].Fiyat.Fiyat);
                var yeni = sunucu.Values.Single(u => u.Baslik == "Bambu Kaşık");
                Assert.Equal(10, yeni.StokAdedi);
                var depo = new UrunDepo(s.Oturum.Db);
                // Apply also writes the results back to the mirror, including the new product
                // under the id the server gave it.
                Assert.Equal("139.90", depo.Getir("41027732").Fiyat.Fiyat);
                Assert.Equal("Bambu Kaşık", depo.Getir(yeni.Id).Baslik);
                var bugun = s.Oturum.Kullanim.Bugunku();
                // Each of the two operations counts one write, and only the creation counts a new
                // product.
                Assert.Equal(2, bugun.Yazma);
                Assert.Equal(1, bugun.YeniUrun);
            }
        }

        [Fact]
        public void IceAktarmaGeriAlinincaEskiDegerlerSunucuyaDoner()
        {
            using (var s = new StubOturumu())
            {
                // The dollar product is created before Aynala, so the mirror and the snapshot
                // below both include it.
                string dolarli = DolarliUrunAc(s.Oturum);
                FormYardimi.Aynala(s.Oturum);
                // The snapshot taken before applying is what undo must restore, field by field.
                var once = SunucudakiUrunler(s.Oturum);
                string grupId;
                using (var f = IceAktarmaOnizle(Dosya(
                    new[] { "Kimlik", "Başlık", "Fiyat", "Stok", "Kargo ödeyen", "Listeleme", "Özel not", "Açıklama" },
                    new[] { "41027735", "Keten Peçete (6'lı)", "259,90", "20", "Satıcı", "Açık", "Yeni not", "<p>Yeni açıklama</p>" },
                    new[] { "41027736", "", "", "70", "", "", "", "" },
                    new[] { dolarli, "", "14", "", "", "", "", "" })))
                {
                    grupId = FormlaUygula(f, "Toplu güncelleme");
                    // All three rows were sent, and each can be undone.
                    Assert.Equal(3, Grup(s.Oturum, grupId).Basarili);
                    Assert.Equal(3, new KuyrukDepo(s.Oturum.Db).GeriAlinabilirSayisi(grupId));
                    Assert.Equal("259.90", SunucudakiUrunler(s.Oturum)["41027735"].Fiyat.Fiyat);

                    // "Bu işlemi geri al"
                    FormlaGeriAl(f);
                    // After undo the same preview cannot be applied again.
                    Assert.False(FormYardimi.Alan<Button>(f, "_btnUygula").Enabled);
                }

                var sonra = SunucudakiUrunler(s.Oturum);
                // Every field the file could change must be back to its earlier server value,
                // including the dollar product's price in its own currency.
                foreach (var id in new[] { "41027735", "41027736", dolarli })
                {
                    Assert.Equal(once[id].Baslik, sonra[id].Baslik);
                    Assert.Equal(once[id].Fiyat.Fiyat, sonra[id].Fiyat.Fiyat);
                    Assert.Equal(once[id].StokAdedi, sonra[id].StokAdedi);
                    Assert.Equal(once[id].KargoOdeyen, sonra[id].KargoOdeyen);
                    Assert.Equal(once[id].OzelListeleme, sonra[id].OzelListeleme);
                    Assert.Equal(once[id].OzelNot, sonra[id].OzelNot);
                    Assert.Equal(once[id].Aciklama, sonra[id].Aciklama);
                }
                // The mirror is restored too: the stock the file set to 20 reads 12 again.
                Assert.Equal(12, new UrunDepo(s.Oturum.Db).Getir("41027735").StokAdedi);
                // Undone rows no longer count as undoable, so a second undo has nothing to do.
                Assert.Equal(0, new KuyrukDepo(s.Oturum.Db).GeriAlinabilirSayisi(grupId));
            }
        }

        // ------------------------------------------------------------------ toplu kural

        [Fact]
        public void TopluKuralOnizlemesiYeniFiyatVeListelemeyiGosterir()
        {
            using (var s = new StubOturumu())
            {
                FormYardimi.Aynala(s.Oturum);
                // The rule codes are a 10 percent increase, whole-number rounding and hiding the
                // listing.
                using (var f = KuralOnizle(s.Oturum, "yuzde_artir", "10", "tam_sayi", "gizle"))
                {
                    var plan = FormYardimi.Alan<KuralPlani>(f, "_plan");
                    Assert.Equal(6, plan.UygulanabilirSayisi);
                    Assert.Equal(0, plan.HataliSayisi);
                    var satirlar = plan.Satirlar.ToDictionary(r => r.UrunId);
                    // For 41027731 the price is 249.90 × 1.10 = 274.89, which rounds to 275 and is
                    // stored as "275.00".
                    Assert.Equal("275.00", satirlar["41027731"].YeniFiyat);
                    Assert.Equal("66.00", satirlar["41027736"].YeniFiyat);
                    // Only the fields the rule changes go in the body. Ordinal sorting makes the
                    // comparison independent of insertion order.
                    Assert.Equal(new[] { "customListing", "priceData" }, satirlar["41027731"].Govde.Keys.OrderBy(k => k, StringComparer.Ordinal));
                    // Zaten gizli olan ürünün listelemesi gönderilmez.
                    Assert.Equal("priceData", satirlar["41027735"].Govde.Keys.Single());
                    // This row still applies but carries a warning that mentions variants.
                    Assert.Contains("varyantlı", satirlar["41027731"].Uyari);
                }
            }
        }

        [Fact]
        public void SinirDisiFiyatHataOlurStokSifirinAltinaInmez()
        {
            using (var s = new StubOturumu())
            {
                FormYardimi.Aynala(s.Oturum);
                // The plan is built straight from KuralMotoru, with no form, from every mirrored
                // product (null filter).
                var plan = KuralMotoru.PlanCikar(new UrunDepo(s.Oturum.Db).HepsiniOku(null), new TopluKural
                {
                    FiyatIslemi = "tutar_azalt", FiyatDegeri = 100, EnAzFiyat = 50,
                    StokIslemi = "azalt", StokDegeri = 20
                });
                var satirlar = plan.Satirlar.ToDictionary(r => r.UrunId);

                // Subtracting 100 drives 41027736 below zero, which is an error.
                Assert.StartsWith("Hesaplanan fiyat negatif", satirlar["41027736"].Hata);
                // 41027732 lands under the 50 floor. An error row also drops its stock change and
                // cannot be applied.
                Assert.Contains("alt sınır", satirlar["41027732"].Hata);
                Assert.Null(satirlar["41027732"].YeniStok);
                Assert.False(satirlar["41027732"].Uygulanabilir);

                // 41027731: 249.90 − 100 = 149.90, which is at least 50, so the price is accepted.
                // Its stock would fall below zero, so it is clamped to 0 with a warning.
                Assert.Equal("149.90", satirlar["41027731"].YeniFiyat);
                Assert.Equal(0, satirlar["41027731"].Govde["stockQuantity"]);
                Assert.Contains("sıfıra çekildi", satirlar["41027731"].Uyari);
                // Stoğu zaten 0 olanın stoğu gönderilmez.
                Assert.False(satirlar["41027733"].Govde.ContainsKey("stockQuantity"));
            }
        }

        [Fact]
        public void TopluKuralKuyruktanUygulanirSunucuVeAynaGuncellenir()
        {
            using (var s = new StubOturumu())
            {
                FormYardimi.Aynala(s.Oturum);
                using (var f = KuralOnizle(s.Oturum, "yuzde_artir", "10", "tam_sayi", "gizle"))
                {
                    var kuyruk = new KuyrukDepo(s.Oturum.Db);
                    // The rule form's confirmation title differs from the import form's, and
                    // FormlaUygula answers by title.
                    string grupId = FormlaUygula(f, "Toplu kural uygula");
                    Assert.Equal(6, kuyruk.Gruplar().Single(g => g.GrupId == grupId).Basarili);
                    Assert.Equal(6, kuyruk.GeriAlinabilirSayisi(grupId));
                }

                var sunucu = SunucudakiUrunler(s.Oturum);
                Assert.Equal("275.00", sunucu["41027731"].Fiyat.Fiyat);
                // The hide option leaves OzelListeleme true on the server.
                Assert.True(sunucu["41027731"].OzelListeleme);
                Assert.Equal("505.00", new UrunDepo(s.Oturum.Db).Getir("41027733").Fiyat.Fiyat);
                var bugun = s.Oturum.Kullanim.Bugunku();
                // Six updates count six writes and no new products.
                Assert.Equal(6, bugun.Yazma);
                Assert.Equal(0, bugun.YeniUrun);
            }
        }

        [Fact]
        public void TopluKuralGeriAlinincaEskiFiyatlarDoner()
        {
            using (var s = new StubOturumu())
            {
                string dolarli = DolarliUrunAc(s.Oturum);
                FormYardimi.Aynala(s.Oturum);
                var once = SunucudakiUrunler(s.Oturum);
                string grupId;
                using (var f = KuralOnizle(s.Oturum, "yuzde_artir", "10", "tam_sayi", "gizle"))
                {
                    grupId = FormlaUygula(f, "Toplu kural uygula");
                    // The 6 mirrored products plus the dollar product give 7 successes. The dollar
                    // price becomes 14.00 by the rounding traced in DolarliUrunAc.
                    Assert.Equal(7, Grup(s.Oturum, grupId).Basarili);
                    Assert.Equal("14.00", SunucudakiUrunler(s.Oturum)[dolarli].Fiyat.Fiyat);

                    // "Bu işlemi geri al"; dolarlı ürün de kendi para birimiyle geri döner.
                    FormlaGeriAl(f);
                }

                var sonra = SunucudakiUrunler(s.Oturum);
                // Every product in the snapshot must be back to its old price and listing flag.
                foreach (var id in once.Keys)
                {
                    Assert.Equal(once[id].Fiyat.Fiyat, sonra[id].Fiyat.Fiyat);
                    Assert.Equal(once[id].OzelListeleme, sonra[id].OzelListeleme);
                }
                // The mirror is restored to 249.90, the price the rule had raised to 275.00.
                Assert.Equal("249.90", new UrunDepo(s.Oturum.Db).Getir("41027731").Fiyat.Fiyat);
                Assert.Equal(0, new KuyrukDepo(s.Oturum.Db).GeriAlinabilirSayisi(grupId));
            }
        }

        // ------------------------------------------------------------------ geri alma sayısı

        [Fact]
        public void GeriAlinabilirSayisiYalnizBasariylaGonderilenleriSayar()
        {
            using (var s = new StubOturumu())
            {
                var kuyruk = new KuyrukDepo(s.Oturum.Db);
                // Each helper call adds one update that sets stock to 1. The undo pair holds the
                // old value "65" first, and undo restores it.
                Func<string, string, long> ekle = (grup, id) => kuyruk.Ekle(grup, "urun_guncelle", id,
                    new Dictionary<string, object> { { "stockQuantity", 1 } },
                    new[] { new KeyValuePair<string, string[]>("stok", new[] { "65", "1" }) });

                // Each test group gets a fresh id, so its counts are not mixed with other groups.
                string grupId = KuyrukDepo.YeniGrupId();
                ekle(grupId, "41027736");
                ekle(grupId, "99999999");
                // Of the two rows, the first is sent successfully and the second fails at the
                // server. Only the successful row counts as undoable.
                var sonuc = Servis(s.Oturum).UygulaAsync(grupId, null, CancellationToken.None).Result;
                Assert.Equal(1, sonuc.Basarili);
                Assert.Equal(1, sonuc.Hatali);
                Assert.Equal(1, kuyruk.GeriAlinabilirSayisi(grupId));

                // İptal edilen grup da geri alınacak bir şey bırakmaz.
                string iptalGrubu = KuyrukDepo.YeniGrupId();
                ekle(iptalGrubu, "41027732");
                using (var iptal = new CancellationTokenSource())
                {
                    // The token is cancelled before apply starts, so the group reports IptalEdildi
                    // and sends nothing.
                    iptal.Cancel();
                    Assert.True(Servis(s.Oturum).UygulaAsync(iptalGrubu, null, iptal.Token).Result.IptalEdildi);
                    // İptal, grubun hata almış işini de bekleyenlerden çıkarır.
                    Servis(s.Oturum).UygulaAsync(grupId, null, iptal.Token).Wait();
                }
                // The cancelled group has nothing to undo.
                Assert.Equal(0, kuyruk.GeriAlinabilirSayisi(iptalGrubu));
                // The later cancelled run on the first group has removed its failed row from the
                // pending rows.
                Assert.Empty(kuyruk.BekleyenleriAl(grupId));

                // Undo covers only the one successful row and puts its stock back to 65 on the
                // server.
                var geri = Servis(s.Oturum).GeriAlAsync(grupId, null, CancellationToken.None).Result;
                Assert.Equal(1, geri.Basarili);
                Assert.Equal(0, geri.Hatali);
                Assert.Equal(65, FormYardimi.Sunucudan(s.Oturum, "41027736").StokAdedi);
            }
        }
    }
}
