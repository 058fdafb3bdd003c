/*
 * Tests the image uploader and the maintenance service against a YerelDinleyici on the loopback
 * address. Ayarla points the shared upload settings of AyarServisi.Ornek at that listener, and the
 * service call is run to completion. Sifirla then blanks the endpoint, public prefix and key again
 * before the asserts, so other tests see no upload configured. The listener's handler records what
 * arrived and answers with the JSON the service parses.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using ShopierPanel.Ayarlar;
using ShopierPanel.Yukleme;
using Xunit;

namespace ShopierPanel.Tests
{
    public class YuklemeTestleri
    {
        private static YuklemeAyari Ayarla(string adres)
        {
            var y = AyarServisi.Ornek.Ayar.Yukleme;
            y.UcNokta = adres + "yukle.php";
            y.GenelOnEk = "http://127.0.0.1/g/";
            y.GizliAnahtar = "anahtar";
            return y;
        }

        private static void Sifirla()
        {
            var y = AyarServisi.Ornek.Ayar.Yukleme;
            y.UcNokta = ""; y.GenelOnEk = ""; y.GizliAnahtar = "";
        }

        [Fact]
        public void AdresTanimsizkenYuklemeVeBakimGonderilmez()
        {
            // With the settings blanked, the upload returns a failed result, and maintenance
            // reports the same missing-endpoint message.
            Sifirla();
            var yukleyici = new GorselYukleyici(null, null, "hesap1");
            Assert.Equal("Yükleme uç noktası tanımlı değil.", yukleyici.YapilandirmaSorunu());
            var sonuclar = yukleyici.YukleAsync(new[] { "a.jpg" }, null, CancellationToken.None).Result;
            Assert.False(sonuclar.Single().Basarili);
            var bakim = new BakimServisi("hesap1").CalistirAsync(new List<string>(), false).Result;
            Assert.Equal("Yükleme uç noktası tanımlı değil.", bakim.Hata);
        }

        [Fact]
        public void IkiDosyaYuklenirBuyukOlaniKucultulur()
        {
            var gelenler = new List<byte[]>();
            using (var sunucu = new YerelDinleyici(istek =>
            {
                var bellek = new MemoryStream();
                istek.InputStream.CopyTo(bellek);
                // A wrong or missing X-Upload-Key gets 403. Accepted bodies are named by arrival
                // order, d1 and then d2.
                if (istek.Headers["X-Upload-Key"] != "anahtar") return Tuple.Create(403, "{\"ok\":false,\"hata\":\"anahtar\"}");
                lock (gelenler) gelenler.Add(bellek.ToArray());
                return Tuple.Create(200, "{\"ok\":true,\"ad\":\"d" + gelenler.Count + ".jpg\"}");
            }))
            {
                Ayarla(sunucu.Adres);
                string klasor = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
                Directory.CreateDirectory(klasor);
                string buyuk = Path.Combine(klasor, "buyuk.png"), kucuk = Path.Combine(klasor, "kucuk.png");
                using (var b = new Bitmap(3000, 2000)) b.Save(buyuk, System.Drawing.Imaging.ImageFormat.Png);
                using (var b = new Bitmap(200, 100)) b.Save(kucuk, System.Drawing.Imaging.ImageFormat.Png);

                var sonuclar = new GorselYukleyici(null, null, "hesap1")
                    .YukleAsync(new[] { buyuk, kucuk }, null, CancellationToken.None).Result;
                Sifirla();

                Assert.All(sonuclar, s => Assert.True(s.Basarili, s.Hata));
                Assert.Equal("http://127.0.0.1/g/hesap1/d1.jpg", sonuclar[0].Url);
                Assert.Equal("http://127.0.0.1/g/hesap1/d2.jpg", sonuclar[1].Url);
                // Büyük görsel JPEG'e çevrilip 1600 piksele indi; küçüğü olduğu gibi gitti.
                int jpeg = Encoding.GetEncoding("ISO-8859-1").GetString(gelenler[0]).IndexOf("\r\n\r\n\xFF\xD8") + 4;
                using (var resim = Image.FromStream(new MemoryStream(gelenler[0], jpeg, gelenler[0].Length - jpeg)))
                    Assert.Equal(1600, resim.Width);
                // The small file was sent unchanged, so the size reported for it equals its length
                // on disk.
                Assert.Equal(new FileInfo(kucuk).Length, sonuclar[1].Boyut);
            }
        }

        [Fact]
        public void BakimRaporuSunucuYanitindanOkunur()
        {
            string gelen = null;
            using (var sunucu = new YerelDinleyici(istek =>
            {
                gelen = istek.Url.AbsolutePath + " " + new StreamReader(istek.InputStream).ReadToEnd();
                return Tuple.Create(200, "{\"ok\":true,\"toplam\":5,\"kullanimda\":3,\"sahipsiz\":2,\"silmeyeHazir\":1," +
                    "\"beklemeGun\":7,\"bosalanBayt\":0,\"ornekler\":[{\"ad\":\"x.jpg\",\"isaretTarihi\":\"2026-12-01\",\"kalanGun\":2}]}");
            }))
            {
                Ayarla(sunucu.Adres);
                var sonuc = new BakimServisi("hesap1").CalistirAsync(new List<string> { "http://127.0.0.1/g/hesap1/a.jpg" }, false).Result;
                Sifirla();

                Assert.True(sonuc.Basarili, sonuc.Hata);
                // The maintenance request goes to bakim.php beside yukle.php, and the false
                // argument arrives as "sil":false.
                Assert.StartsWith("/bakim.php ", gelen);
                Assert.Contains("\"sil\":false", gelen);
                Assert.Equal(2, sonuc.Sahipsiz);
                Assert.Equal("x.jpg", sonuc.Ornekler.Single().Ad);
            }
        }
    }
}
