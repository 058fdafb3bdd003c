using System.IO;
using Newtonsoft.Json.Linq;
using ShopierPanel.Api.Modeller;
using ShopierPanel.Ayarlar;
using ShopierPanel.Veri;
using Xunit;

namespace ShopierPanel.Tests
{
    public class AyarTestleri
    {
        [Fact]
        public void KaydedilenAyarDosyadaKaliyorGizliBolumlerYazilmiyor()
        {
            var servis = AyarServisi.Ornek;
            Assert.True(servis.TasinabilirKip);
            servis.Ayar.Api.IsteklerArasiMs = 420;
            servis.Ayar.OtomatikBaglan = false;
            servis.Ayar.Yukleme.UcNokta = "http://127.0.0.1:1/yukle";
            servis.Kaydet();

            var dosya = JObject.Parse(File.ReadAllText(servis.DosyaYolu));
            Assert.Equal(420, (int)dosya["Api"]["IsteklerArasiMs"]);
            Assert.False((bool)dosya["OtomatikBaglan"]);
            Assert.Null(dosya["Yukleme"]);
            Assert.Null(dosya["Lisans"]);
            servis.Ayar.Yukleme.UcNokta = "";
        }

        [Fact]
        public void DisaridanDegisenDosyaYenidenOkunurLisansNesnesiAyniKalir()
        {
            var servis = AyarServisi.Ornek;
            var lisans = servis.Ayar.Lisans;
            var api = servis.Ayar.Api;
            servis.Kaydet();

            var dosya = JObject.Parse(File.ReadAllText(servis.DosyaYolu));
            dosya["AynaYenilemeDakika"] = 7;
            dosya["Lisans"] = new JObject { ["KayitUcu"] = "http://127.0.0.1:9/kayit" };
            File.WriteAllText(servis.DosyaYolu, dosya.ToString());
            File.SetLastWriteTimeUtc(servis.DosyaYolu, System.DateTime.UtcNow.AddSeconds(5));

            Assert.Equal(7, servis.Ayar.AynaYenilemeDakika);
            Assert.Same(lisans, servis.Ayar.Lisans);
            Assert.Same(api, servis.Ayar.Api);
            Assert.Equal("", servis.Ayar.Lisans.KayitUcu);
            servis.Ayar.AynaYenilemeDakika = 30;
            servis.Kaydet();
        }

        [Fact]
        public void YerTutucuBoskenHicbirUrunYerTutuculuSayilmaz()
        {
            var depo = new UrunDepo(Ortak.YeniDb());
            depo.Kaydet(new Urun { Id = "u1", Baslik = "A", Medyalar = new System.Collections.Generic.List<Medya> { new Medya { Url = "http://127.0.0.1/a.jpg" } } }, "d1");
            var yukleme = AyarServisi.Ornek.Ayar.Yukleme;

            yukleme.YerTutucuGorsel = "";
            Assert.Equal(0, depo.Sayi(new UrunFiltresi { SadeceYerTutuculu = true }));

            yukleme.YerTutucuGorsel = "http://127.0.0.1/a.jpg";
            Assert.Equal(1, depo.Sayi(new UrunFiltresi { SadeceYerTutuculu = true }));
            yukleme.YerTutucuGorsel = "";
        }
    }
}
