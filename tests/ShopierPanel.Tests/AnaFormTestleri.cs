/*
 * Exercises the main window's startup and background services inside a StubOturumu session. It
 * checks which section opens after the automatic connect with a bad or a good stored key, the
 * section list and its theming, the skipping of a mirror refresh that is still fresh, and the
 * discovery run with its masked share files. AcilistaSecilenBolum prepares a fresh profile in the
 * shared AyarServisi.Ornek settings, optionally writes the agreement approval to that profile's
 * database, builds AnaForm, awaits its startup connect and reads back the section title. Tests
 * that expect no session call Oturum.Kapat first, because Oturum.Etkin is process-wide state they
 * then assert on.
 */
using System;
using System.Collections;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using ShopierPanel.Ayarlar;
using ShopierPanel.Guvenlik;
using ShopierPanel.Kesif;
using ShopierPanel.Senkron;
using ShopierPanel.UI;
using ShopierPanel.Veri;
using Xunit;

namespace ShopierPanel.Tests
{
    public class AnaFormTestleri
    {
        /// <summary>
        /// Returns the section title shown after startup, so the caller learns which section
        /// AnaForm chose for this stored key and approval state.
        /// </summary>
        private static string AcilistaSecilenBolum(string anahtar, bool sozlesmeOnayli)
        {
            string profil = Ortak.YeniProfil();
            // The key is saved under the new profile before the form is built, so it is already
            // stored when the startup connect runs.
            TokenDepo.Kaydet(anahtar, profil);
            if (sozlesmeOnayli) SozlesmeFormu.OnayYaz(new Veritabani(profil));
            // These settings point startup at the new profile and turn automatic connection on.
            var ayar = AyarServisi.Ornek.Ayar;
            ayar.SonProfil = profil;
            ayar.Profiller.Add(profil);
            ayar.OtomatikBaglan = true;
            using (var form = new AnaForm())
            {
                // Runs the form's startup connect by name and waits for it to finish before the
                // label is read.
                FormYardimi.CagirBekle(form, "AcilistaBaglanAsync");
                return FormYardimi.Alan<Label>(form, "_lblBolumBasligi").Text;
            }
        }

        [Fact]
        public void AnaPencereKesifDahilOnBirBolumleAcilir()
        {
            using (var form = new AnaForm())
            {
                // Collects each section's Ad in the order held in _bolumler; the expected array
                // fixes both the count of eleven and the order.
                var adlar = FormYardimi.Alan<IEnumerable>(form, "_bolumler").Cast<object>().Select(b => FormYardimi.Alan<string>(b, "Ad")).ToList();
                Assert.Equal(new[] { "Panel", "Ürünler", "Siparişler", "Finans", "İndirimler", "Dükkan",
                    "Varyasyonlar", "Lisans", "Keşif", "Ayarlar", "Hakkında" }, adlar);
                Assert.Equal("Panel", FormYardimi.Alan<Label>(form, "_lblBolumBasligi").Text);
                // Tema uygulanınca tehlike düğmesi kırmızı yazısını korur.
                var sil = FormYardimi.Alan<Button>(FormYardimi.Alan<UrunlerPaneli>(form, "_urunler"), "_btnSil");
                // Enabled is set first so the colour is checked in the enabled state.
                sil.Enabled = true;
                Assert.Equal(Tema.Hata, sil.ForeColor);
            }
        }

        [Fact]
        public void AcilistaBaglanilamazsaAyarlarAcilir()
        {
            using (new StubOturumu())
            {
                // Clears any session left by an earlier test, so the Assert.Null below reflects
                // this startup alone.
                Oturum.Kapat();
                Assert.Equal("Ayarlar", AcilistaSecilenBolum("yanlis-anahtar", false));
                Assert.Null(Oturum.Etkin);
            }
        }

        [Fact]
        public void AcilistaSaklananAnahtarlaBaglanirHesapGorunur()
        {
            using (var s = new StubOturumu())
            {
                Oturum.Kapat();
                // With a valid key and the agreement approved, startup stays on Panel and the
                // active session carries the account id of the StubOturumu server.
                Assert.Equal("Panel", AcilistaSecilenBolum(Ortak.Token, true));
                Assert.True(Oturum.Etkin.Acik);
                Assert.Equal(s.Sunucu.HesapKimligi, Oturum.Etkin.HesapKimligi);
            }
        }

        [Fact]
        public void ArkaPlanYenilemesiEskiBolumuCekerTazeyiAtlar()
        {
            using (var s = new StubOturumu())
            {
                var servis = new AynaSenkronServisi(s.Oturum.Api, s.Oturum.Db);
                // The first call, with a 30-minute window, is not skipped and fills the balance
                // mirror; the identical call made right after is expected to report Atlandi.
                Assert.False(servis.GerekirseAsync("bakiye", TimeSpan.FromMinutes(30)).Result.Atlandi);
                Assert.NotEmpty(new AynaDepo(s.Oturum.Db).BakiyeOku());
                Assert.True(servis.GerekirseAsync("bakiye", TimeSpan.FromMinutes(30)).Result.Atlandi);
            }
        }

        [Fact]
        public void KesifUclariYoklarVeUrunuInceler()
        {
            using (var s = new StubOturumu())
            {
                var genel = new KesifServisi(s.Oturum.Istemci).CalistirAsync().Result;
                Assert.Contains(genel.Satirlar, r => r.Yol.StartsWith("v1/products") && r.HttpKod == 200);
                Assert.True(File.Exists(genel.OzetDosyasi));

                // The product id sampled during the general run feeds the per-product inspection.
                var urun = new KesifServisi(s.Oturum.Istemci).UrunIncelemeAsync(genel.OrnekUrunId).Result;
                Assert.NotEmpty(urun.Satirlar);
                Assert.True(Directory.Exists(urun.Klasor));
            }
        }

        [Fact]
        public void KesifPaylasimDosyalarindaAliciVeSahipAdlariMaskelenir()
        {
            using (var s = new StubOturumu())
            {
                var genel = new KesifServisi(s.Oturum.Istemci).CalistirAsync().Result;
                // Paylaşım paketine giden dosyalar: maskeli yanıtlar ve özet.
                var dosyalar = Directory.GetFiles(genel.Klasor, "*.maskeli.json").Concat(new[] { genel.OzetDosyasi });
                string paylasim = string.Concat(dosyalar.Select(File.ReadAllText));
                Assert.Contains("\"accountHolder\": \"(maskeli)\"", paylasim);
                // Each listed name must be absent from the joined text, while accountHolder must
                // carry the mask value.
                foreach (string ad in new[] { "Ayşe Demir", "Mehmet Kaya", "Zeynep Arslan", "Can Öztürk", "Selin Aydın", "Elif" })
                    Assert.DoesNotContain(ad, paylasim);
            }
        }
    }
}
