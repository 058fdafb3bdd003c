/*
 * Ekranı olmayan kütüphane çağrıları stub üzerinde: yazma testi (YazmaTestiServisi), hiçbir
 * ekranın kullanmadığı ShopierServisi çağrıları, cüzdan modellerinin stub biçimindeki yanıttan
 * okunması ve Sonuc'un yolları (HTTP hatası, ağ hatası, 304, ayrıştırılamayan gövde).
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using ShopierPanel.Api;
using ShopierPanel.Api.Modeller;
using ShopierPanel.Ayarlar;
using ShopierPanel.Test;
using Xunit;

namespace ShopierPanel.Tests
{
    /// <summary>
    /// Calls to the library with no screen behind them, made against the stub server or a bare
    /// YerelDinleyici, with each returned task passed to FormYardimi.Bekle, which pumps the message
    /// loop until the task finishes and rethrows its exception. Most tests borrow the active
    /// session's Api from StubOturumu, so any change they make lives only in that stub instance and
    /// ends with its Dispose. Servis builds a separate client for a given address and token. That
    /// lets the error-path tests use a wrong token, a closed port or a scripted listener without
    /// changing the settings or the session. The Sonuc assertions pin which of HttpKod, Hata,
    /// AgHatasi, Veri and HataMetni is filled on each path.
    /// </summary>
    public class ServisTestleri
    {
        /// <summary>
        /// Product from the stub's sample data that the write and ETag tests change; the asserts
        /// below show it starts at price 129.00 and stock 40.
        /// </summary>
        private const string UrunId = "41027732";


        /// <summary>
        /// Builds its own ShopierIstemci with IsteklerArasiMs and EnFazlaTekrar at zero, so nothing
        /// from AyarServisi or Oturum.Etkin is used. The scripted listener test at the end counts
        /// requests, so each call there must reach the server just once.
        /// </summary>
        private static ShopierServisi Servis(string adres, string token)
        {
            return new ShopierServisi(new ShopierIstemci(token,
                new ApiAyari { TemelAdres = adres, IsteklerArasiMs = 0, EnFazlaTekrar = 0 }));
        }

        // ------------------------------------------------------------------ 64: yazma testi

        [Fact]
        public void YazmaTestiKismiPutunDigerAlanlariKoruduguRaporunuKlasoreYazar()
        {
            using (var s = new StubOturumu())
            {
                // CalistirAsync runs the whole write test on UrunId and leaves its evidence in the
                // folder named by sonuc.Klasor; Bekle returns the task's result.
                var sonuc = FormYardimi.Bekle(new YazmaTestiServisi(s.Oturum.Api).CalistirAsync(UrunId));

                // Hata is passed as the assert message, so a failed run reports the service's own
                // reason.
                Assert.True(sonuc.Tamamlandi, sonuc.Hata);
                Assert.True(sonuc.KismiGovdeKabulEdiliyor);
                Assert.Empty(sonuc.KaybolanAlanlar);
                Assert.Empty(sonuc.DegisenAlanlar);
                Assert.True(sonuc.EskiHalineDondu);
                // Reading the product back from the server shows the restore really reached it,
                // not only that the report says so.
                Assert.Equal("129.00", FormYardimi.Bekle(s.Oturum.Api.UrunGetirAsync(UrunId)).Veri.Fiyat.Fiyat);
                // Directory.GetFiles returns names in no fixed order, so they are sorted; the
                // two-digit prefixes make that order follow the steps, and the equality also fails
                // if any extra file appears.
                Assert.Equal(new[] { "00-RAPOR.txt", "01-once-YEDEK.json", "02-kismi-istek.json", "03-kismi-yanit.json",
                    "04-sonra.json", "05-geri-alma-istegi.json", "06-geri-alma-sonrasi.json" },
                    Directory.GetFiles(sonuc.Klasor).Select(Path.GetFileName).OrderBy(a => a));
                string rapor = File.ReadAllText(Path.Combine(sonuc.Klasor, "00-RAPOR.txt"));
                Assert.Contains("KARAR: PUT kısmi gövde kabul ediyor", rapor);
                Assert.Contains("Eski haline döndü: evet", rapor);
                // The partial request carries a price of 130.00, different from the starting
                // 129.00, so a change is visible before the rollback.
                Assert.Contains("\"price\": \"130.00\"", File.ReadAllText(Path.Combine(sonuc.Klasor, "02-kismi-istek.json")));
            }
        }

        [Fact]
        public void YedektenFiyatGeriAlinirYedekYoksaMesajDoner()
        {
            using (var s = new StubOturumu())
            {
                // The first run is made only to get a backup file, 01-once-YEDEK.json, holding the
                // product as it was before the test.
                var servis = new YazmaTestiServisi(s.Oturum.Api);
                var ilk = FormYardimi.Bekle(servis.CalistirAsync(UrunId));
                string yedek = Path.Combine(ilk.Klasor, "01-once-YEDEK.json");
                // Test yarıda kalmış gibi: fiyat değişmiş durumda.
                Assert.True(FormYardimi.Bekle(s.Oturum.Api.UrunGuncelleAsync(UrunId, YazilabilirAlanlar.SadeceFiyat("TRY", "555.00"))).Basarili);

                // A null result means the restore worked; it puts the price back to 129.00 from
                // the backup, and stock 40, which the 555.00 write never touched, stays as it was.
                Assert.Null(FormYardimi.Bekle(servis.YedektenFiyatiGeriAlAsync(yedek)));
                var urun = FormYardimi.Bekle(s.Oturum.Api.UrunGetirAsync(UrunId)).Veri;
                Assert.Equal("129.00", urun.Fiyat.Fiyat);
                Assert.Equal(40, urun.StokAdedi);

                // Failures come back as message strings rather than exceptions: a missing backup
                // path gives a message starting with this text.
                Assert.StartsWith("Yedek dosya bulunamadı", FormYardimi.Bekle(servis.YedektenFiyatiGeriAlAsync(yedek + ".yok")));
                // A blank id is refused before anything is written, so no folder is made and
                // Klasor stays null.
                var bos = FormYardimi.Bekle(servis.CalistirAsync(" "));
                Assert.Null(bos.Klasor);
                Assert.Equal("Test için bir ürün kimliği gerekli.", bos.Hata);
                // An id the stub doesn't have stops at reading the test product, with Karar set to
                // Ölçülemedi and Tamamlandi false.
                var yok = FormYardimi.Bekle(servis.CalistirAsync("99999999"));
                Assert.False(yok.Tamamlandi);
                Assert.Equal("Ölçülemedi", yok.Karar);
                Assert.Equal("Test ürünü okunamadı. Kimliği doğru mu?", yok.Hata);
            }
        }

        // ------------------------------------------------------------------ 65: ekransız çağrılar

        [Fact]
        public void EkransizOkumaCagrilariStubYanitiniModellereOkur()
        {
            using (var s = new StubOturumu())
            {
                var api = s.Oturum.Api;

                // Single fails unless the stub holds exactly one webhook.
                var webhook = FormYardimi.Bekle(api.WebhooklariListeleAsync()).Veri.Single();
                Assert.Equal("order.created", webhook.Olay);
                Assert.Equal("https://otomasyon.example/hook/siparis", webhook.Url);

                var kargolar = FormYardimi.Bekle(api.KargolariListeleAsync());
                Assert.Equal(1, kargolar.Sayfa.ToplamKayit);
                Assert.Equal("KK100001", kargolar.Veri[0].Kod);
                Assert.Equal("YK20261129001", kargolar.Veri[0].TakipNo);
                // orderId is read through Ek, keyed by the JSON field name, and cast to string.
                Assert.Equal("90000103", (string)kargolar.Veri[0].Ek["orderId"]);

                var siparis = FormYardimi.Bekle(api.SiparisGetirAsync("90000102")).Veri;
                Assert.Equal("fulfilled", siparis.Durum);
                // DateTimeOffset equality compares the instant, so the model may hold this time in
                // any offset as long as it is 08:12:55 UTC.
                Assert.Equal(new DateTimeOffset(2026, 8, 30, 11, 12, 55, TimeSpan.FromHours(3)), siparis.OlusturmaTarihi);
                Assert.Equal("279.40", siparis.Toplamlar.Toplam);
                Assert.Equal("Hediye paketi", (string)siparis.Kalemler.Single().Opsiyonlar.Single()["title"]);
                Assert.Equal("İzmir", siparis.TeslimatBilgisi.Il);
                Assert.Equal("MNG7788123", siparis.Sevkiyatlar.Single().TakipNo);
                // Order 90000103 is the one with a refund; the same order is the cargo code's
                // orderId above.
                Assert.Equal("77000001", FormYardimi.Bekle(api.SiparisGetirAsync("90000103")).Veri.ParaIadeleri.Single().Id);

                Assert.Equal("Renk", FormYardimi.Bekle(api.VaryasyonGetirAsync("5001")).Veri.Baslik);
                // A selection carries the id of its variation, here linking Lacivert back to Renk
                // (5001).
                var secim = FormYardimi.Bekle(api.SecimGetirAsync("5102")).Veri;
                Assert.Equal("Lacivert", secim.Baslik);
                Assert.Equal("5001", secim.VaryasyonId);

                // A missing record is a normal Sonuc with HttpKod 404 and the server's error code
                // in Hata, not an exception.
                var yok = FormYardimi.Bekle(api.SecimGetirAsync("0"));
                Assert.Equal(404, yok.HttpKod);
                Assert.Equal("bulunamadi", yok.Hata.Kod);
            }
        }

        [Fact]
        public void EkransizYazmaCagrilariKargoKoduSilerIndirimleriGunceller()
        {
            using (var s = new StubOturumu())
            {
                var api = s.Oturum.Api;

                // Deleting KK100001, the stub's only cargo code, leaves the list empty.
                Assert.True(FormYardimi.Bekle(api.KargoKoduSilAsync("KK100001")).Veri);
                Assert.Empty(FormYardimi.Bekle(api.KargolariListeleAsync()).Veri);
                // A second delete of the same code still yields Veri true; only HttpKod shows the
                // 404.
                var tekrar = FormYardimi.Bekle(api.KargoKoduSilAsync("KK100001"));
                Assert.True(tekrar.Veri);
                Assert.Equal(404, tekrar.HttpKod);

                // Yalnız gönderilen alan değişir.
                var kod = FormYardimi.Bekle(api.IndirimKoduGuncelleAsync("84000001", new { numAvailable = 5, expiresAt = "2027-02-01+0300" }));
                // Only numAvailable and expiresAt are sent; KullanilanAdet 12 and Kod YILBASI10
                // come back from the existing record, so the update merges into it rather than
                // replacing it.
                Assert.True(kod.Basarili, kod.HataMetni);
                Assert.Equal(5, kod.Veri.KalanAdet);
                Assert.Equal(12, kod.Veri.KullanilanAdet);
                Assert.Equal("YILBASI10", kod.Veri.Kod);
                // Only the date part is compared, since the time of day BitisTarihi holds after
                // parsing the +0300 value isn't pinned here.
                Assert.Equal(new DateTime(2027, 2, 1), kod.Veri.BitisTarihi.Value.Date);

                // percentOff 20 comes back formatted as 20%, KapsamMetni reflects the scope
                // already stored on the discount, and the new title shows in the list too.
                var oto = FormYardimi.Bekle(api.OtomatikIndirimGuncelleAsync("85000001", new { title = "Mutfakta 3 al %20", percentOff = "20" }));
                Assert.True(oto.Basarili, oto.HataMetni);
                Assert.Equal("20%", oto.Veri.IndirimMetni);
                Assert.Equal("1 kategori", oto.Veri.KapsamMetni);
                Assert.Equal("Mutfakta 3 al %20", FormYardimi.Bekle(api.OtomatikIndirimlerAsync()).Veri.Single().Baslik);

                // The stub refuses this expiresAt with 400 and code gecersizTarih, and the Sonuc
                // carries both.
                var gecersiz = FormYardimi.Bekle(api.OtomatikIndirimGuncelleAsync("85000001", new { expiresAt = "2026-11-01+0300" }));
                Assert.Equal(400, gecersiz.HttpKod);
                Assert.Equal("gecersizTarih", gecersiz.Hata.Kod);
            }
        }

        // ------------------------------------------------------------------ Issue 4: cüzdan modelleri

        [Fact]
        public void CuzdanModelleriStubYanitindanOkunur()
        {
            using (var s = new StubOturumu())
            {
                var api = s.Oturum.Api;

                // The stub holds a single balance, in TRY.
                var bakiye = FormYardimi.Bekle(api.BakiyeGetirAsync()).Veri.Single();
                Assert.Equal("TRY", bakiye.ParaBirimi);
                Assert.Equal("576.88", bakiye.Tutar);

                // For order 90000101 the deductions between gross and net add up to 416.90 −
                // 381.93 = 34.97; only their types are checked, and Assert.Equal on the sequence
                // also fixes their order as serviceFee then vat.
                var islem = FormYardimi.Bekle(api.SiparisIslemiAsync("90000101")).Veri;
                Assert.Equal("charge", islem.Tip);
                Assert.Equal("416.90", islem.Brut.KaynakTutar);
                Assert.Equal("1.0000", islem.Brut.DovizKuru);
                Assert.Equal(new[] { "serviceFee", "vat" }, islem.KesintiKirilimi.Select(k => k.Tip));
                Assert.Equal("381.93", islem.Net.Single().Tutar);
                // payoutId is read through Ek and names the payout checked below.
                Assert.Equal("66000001", (string)islem.Ek["payoutId"]);

                var odemeler = FormYardimi.Bekle(api.OdemeleriListeleAsync()).Veri;
                Assert.Equal(2, odemeler.Count);
                var odeme = odemeler.Single(o => o.Id == "66000001");
                Assert.Equal("paid", odeme.Durum);
                Assert.Equal("TR330006100519786457841326", odeme.Hedef.Iban);
                Assert.Equal(new DateTimeOffset(2026, 9, 5, 10, 0, 0, TimeSpan.FromHours(3)), odeme.Tarih);
                // Payout transactions are sorted first because only the set of ids matters.
                Assert.Equal(new[] { "88000001", "88000002" }, FormYardimi.Bekle(api.OdemeIslemleriAsync("66000001")).Veri.Select(i => i.Id).OrderBy(i => i));

                var iadeler = FormYardimi.Bekle(api.IadeleriListeleAsync()).Veri;
                var kismi = iadeler.Single(i => i.Id == "77000001");
                Assert.Equal("59.90", kismi.Toplam);
                Assert.Equal("90000103", kismi.SiparisId);
                Assert.Equal(new DateTimeOffset(2026, 12, 4, 15, 30, 0, TimeSpan.FromHours(3)), kismi.IadeTarihi);
                // A refund with no date reads as a null IadeTarihi rather than a default date.
                Assert.Null(iadeler.Single(i => i.Id == "77000002").IadeTarihi);
            }
        }

        // ------------------------------------------------------------------ Sonuc yolları

        [Fact]
        public void YanlisTokenHataGovdesiyleDonerHataMetniMesajdir()
        {
            using (var s = new StubOturumu())
            {
                // The stub is used only for its address; the client from Servis sends a wrong
                // token.
                var sonuc = FormYardimi.Bekle(Servis(s.Sunucu.Adres, "yanlis-token").UrunleriListeleAsync());

                Assert.False(sonuc.Basarili);
                Assert.Equal(401, sonuc.HttpKod);
                // The server did answer, so AgHatasi is null; with an error body present,
                // HataMetni is its Mesaj.
                Assert.Null(sonuc.AgHatasi);
                Assert.Null(sonuc.Veri);
                Assert.Equal("yetkisiz", sonuc.Hata.Kod);
                Assert.Equal(sonuc.Hata.Mesaj, sonuc.HataMetni);
                Assert.StartsWith("Geçerli bir erişim anahtarı gerekli", sonuc.HataMetni);
            }
        }

        [Fact]
        public void KapaliPortaIstekAgHatasiOlarakDoner()
        {
            // Nothing is started on the port BosPort hands out, so the connection fails before any
            // HTTP status exists.
            var sonuc = FormYardimi.Bekle(Servis("http://127.0.0.1:" + YerelDinleyici.BosPort() + "/", Ortak.Token).UrunGetirAsync(UrunId));

            Assert.False(sonuc.Basarili);
            // With no response HttpKod is 0 and Hata null, and HataMetni falls back to AgHatasi,
            // unlike the 401 case where it takes Hata.Mesaj.
            Assert.Equal(0, sonuc.HttpKod);
            Assert.Null(sonuc.Hata);
            Assert.StartsWith("Baglanti hatasi: ", sonuc.AgHatasi);
            Assert.Equal(sonuc.AgHatasi, sonuc.HataMetni);
        }

        [Fact]
        public void AyniEtagIleUrunListesiDegismediDonerUrunDegisinceYeniListeGelir()
        {
            using (var s = new StubOturumu())
            {
                var api = s.Oturum.Api;
                var ilk = FormYardimi.Bekle(api.UrunleriListeleAsync());
                Assert.False(string.IsNullOrEmpty(ilk.ETag));

                // Sending the first response's ETag for the same page 1 of 50 yields 304: counted
                // as success, Degismedi set, no Veri and no HataMetni.
                var ayni = FormYardimi.Bekle(api.UrunleriListeleAsync(1, 50, ilk.ETag));
                Assert.True(ayni.Basarili);
                Assert.True(ayni.Degismedi);
                Assert.Equal(304, ayni.HttpKod);
                Assert.Null(ayni.Veri);
                Assert.Null(ayni.HataMetni);
                // Sayfa is still filled on a 304 and matches the first response's total.
                Assert.Equal(ilk.Sayfa.ToplamKayit, ayni.Sayfa.ToplamKayit);

                // Setting the product's stock to 39 changes the list, so the old ETag no longer
                // matches and a full page with a new ETag comes back.
                FormYardimi.Bekle(api.UrunGuncelleAsync(UrunId, new { stockQuantity = 39 }));
                var yeni = FormYardimi.Bekle(api.UrunleriListeleAsync(1, 50, ilk.ETag));
                Assert.False(yeni.Degismedi);
                Assert.NotEqual(ilk.ETag, yeni.ETag);
                Assert.Equal(39, yeni.Veri.Single(u => u.Id == UrunId).StokAdedi);
            }
        }

        [Fact]
        public void AyristirilamayanGovdelerKodVeKisaMetinVerir()
        {
            string[] govdeler = { "<html>bakim</html>", "tamam degil" };
            int sira = 0;
            // The handler answers by call count: first 502 with an HTML body, then 200 with text
            // that isn't JSON; sira is shared across calls, so each UrunGetirAsync below must
            // cause exactly one request.
            using (var sunucu = new YerelDinleyici(istek => Tuple.Create(sira == 0 ? 502 : 200, govdeler[sira++])))
            {
                var api = Servis(sunucu.Adres, Ortak.Token);

                var hata = FormYardimi.Bekle(api.UrunGetirAsync(UrunId));
                // A non-JSON error body gives the code http plus the status, here http502, and the
                // raw body as HataMetni.
                Assert.Equal("http502", hata.Hata.Kod);
                Assert.Equal("<html>bakim</html>", hata.HataMetni);

                var bozuk = FormYardimi.Bekle(api.UrunGetirAsync(UrunId));
                Assert.False(bozuk.Basarili);
                Assert.Equal(200, bozuk.HttpKod);
                // A 200 whose body can't be parsed is still a failure, with code ayristirma, while
                // HttpKod keeps the real 200.
                Assert.Equal("ayristirma", bozuk.Hata.Kod);
            }
        }
    }
}
