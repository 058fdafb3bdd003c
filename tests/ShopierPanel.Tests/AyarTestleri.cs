/*
 * Covers the settings layer: what AyarServisi writes to its file and what it takes back when that
 * file changes on disk, the settings panel's connect, profile and save flows, log folder creation,
 * image cache clearing, and how the placeholder image setting affects product filtering. Every
 * test shares the AyarServisi.Ornek singleton and its file, so tests that change a value put it
 * back before returning. Panel methods and controls are reached by name through FormYardimi. Tests
 * that connect run inside a StubOturumu and call Oturum.Kapat first, because Oturum.Etkin is
 * global.
 */
using System.IO;
using Newtonsoft.Json.Linq;
using ShopierPanel.Api.Modeller;
using System.Windows.Forms;
using ShopierPanel.Ayarlar;
using ShopierPanel.Guvenlik;
using ShopierPanel.UI;
using ShopierPanel.Veri;
using ShopierPanel.Yukleme;
using Xunit;

namespace ShopierPanel.Tests
{
    public class AyarTestleri
    {
        [Fact]
        public void KaydedilenAyarDosyadaKaliyorGizliBolumlerYazilmiyor()
        {
            var servis = AyarServisi.Ornek;
            // The rest of the test relies on the service being in portable mode before the file at
            // DosyaYolu is read back.
            Assert.True(servis.TasinabilirKip);
            servis.Ayar.Api.IsteklerArasiMs = 420;
            servis.Ayar.OtomatikBaglan = false;
            servis.Ayar.Yukleme.UcNokta = "http://127.0.0.1:1/yukle";
            servis.Kaydet();

            var dosya = JObject.Parse(File.ReadAllText(servis.DosyaYolu));
            Assert.Equal(420, (int)dosya["Api"]["IsteklerArasiMs"]);
            Assert.False((bool)dosya["OtomatikBaglan"]);
            // Yukleme was set in memory above and still must not appear in the file; Lisans must
            // be left out as well.
            Assert.Null(dosya["Yukleme"]);
            Assert.Null(dosya["Lisans"]);
            // Clears the endpoint again because the singleton outlives this test.
            servis.Ayar.Yukleme.UcNokta = "";
        }

        [Fact]
        public void DisaridanDegisenDosyaYenidenOkunurLisansNesnesiAyniKalir()
        {
            var servis = AyarServisi.Ornek;
            // The Lisans and Api references are kept so the reload can be shown to update values
            // in place rather than swap these objects.
            var lisans = servis.Ayar.Lisans;
            var api = servis.Ayar.Api;
            servis.Kaydet();
            // Created hidden; the switch to visible further down is the step after which the
            // refreshed values are asserted.
            var panel = new AyarlarPaneli { Visible = false };

            var dosya = JObject.Parse(File.ReadAllText(servis.DosyaYolu));
            dosya["AynaYenilemeDakika"] = 7;
            // A Lisans section written into the file by hand is not taken up: KayitUcu is still
            // empty after the reload.
            dosya["Lisans"] = new JObject { ["KayitUcu"] = "http://127.0.0.1:9/kayit" };
            File.WriteAllText(servis.DosyaYolu, dosya.ToString());
            // Moves the write time 5 seconds ahead so it differs from the time of the save just
            // made.
            File.SetLastWriteTimeUtc(servis.DosyaYolu, System.DateTime.UtcNow.AddSeconds(5));

            panel.Visible = true;
            Assert.Equal("7", FormYardimi.Alan<TextBox>(panel, "_txtYenileme").Text);
            Assert.Equal(7, servis.Ayar.AynaYenilemeDakika);
            Assert.Same(lisans, servis.Ayar.Lisans);
            Assert.Same(api, servis.Ayar.Api);
            Assert.Equal("", servis.Ayar.Lisans.KayitUcu);

            // Elle bozulan dosya okunamaz; profil listesi eldeki gibi kalır.
            servis.Ayar.Profiller.Add("elle-bozulan");
            // The text "7x" is not valid JSON, so this file cannot be read; the in-memory profile
            // list must still hold the entry added just before.
            File.WriteAllText(servis.DosyaYolu, "{ \"AynaYenilemeDakika\": 7x, \"Profiller\": [] }");
            // Ten seconds ahead, later than the earlier 5, so this write also carries a newer
            // time.
            File.SetLastWriteTimeUtc(servis.DosyaYolu, System.DateTime.UtcNow.AddSeconds(10));
            Assert.Contains("elle-bozulan", servis.Ayar.Profiller);
            servis.Ayar.Profiller.Remove("elle-bozulan");
            // Puts AynaYenilemeDakika back to 30 and saves, overwriting the broken file for later
            // tests.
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
            // With an empty placeholder setting no product counts, giving 0; set to that product's
            // media URL, the same filter counts 1.
            Assert.Equal(0, depo.Sayi(new UrunFiltresi { SadeceYerTutuculu = true }));

            yukleme.YerTutucuGorsel = "http://127.0.0.1/a.jpg";
            Assert.Equal(1, depo.Sayi(new UrunFiltresi { SadeceYerTutuculu = true }));
            yukleme.YerTutucuGorsel = "";
        }
    }

    public class AyarlarPaneliTestleri
    {
        /// <summary>
        /// Points SonProfil at the profile, adds it to Profiller only if missing, and builds a
        /// panel on that state.
        /// </summary>
        private static AyarlarPaneli YeniPanel(string profil)
        {
            AyarServisi.Ornek.Ayar.SonProfil = profil;
            if (!AyarServisi.Ornek.Ayar.Profiller.Contains(profil)) AyarServisi.Ornek.Ayar.Profiller.Add(profil);
            return new AyarlarPaneli();
        }

        private static T Kontrol<T>(AyarlarPaneli panel, string ad) where T : Control
        {
            return FormYardimi.Alan<T>(panel, ad);
        }

        [Fact]
        public void BaglanAnahtariSifreliSaklarBaglantiyiKesKapatir()
        {
            using (var s = new StubOturumu())
            {
                Oturum.Kapat();
                string profil = Ortak.YeniProfil();
                using (var panel = YeniPanel(profil))
                {
                    // Yanlış anahtar: sunucunun hata mesajı durum satırında, oturum açılmaz.
                    Kontrol<TextBox>(panel, "_txtPat").Text = "yanlis-anahtar";
                    // With the wrong key no session opens, the status line starts with the failure
                    // prefix, and nothing is stored for the profile.
                    FormYardimi.CagirBekle(panel, "BaglanAsync", true);
                    Assert.Null(Oturum.Etkin);
                    Assert.StartsWith("Bağlanamadı: ", Kontrol<Label>(panel, "_lblDurum").Text);
                    Assert.True(string.IsNullOrEmpty(TokenDepo.Oku(profil)));

                    Kontrol<TextBox>(panel, "_txtPat").Text = Ortak.Token;
                    Kontrol<CheckBox>(panel, "_chkSakla").Checked = true;
                    FormYardimi.CagirBekle(panel, "BaglanAsync", true);

                    Assert.True(Oturum.Etkin.Acik);
                    Assert.Equal(profil, Oturum.Etkin.Profil);
                    Assert.Equal(Ortak.Token, TokenDepo.Oku(profil));
                    // pat.dat in the profile folder holds the key, yet its text must not contain
                    // the key in plain form.
                    string dosya = Path.Combine(AyarServisi.Ornek.ProfillerKlasoru(), profil, "pat.dat");
                    Assert.DoesNotContain(Ortak.Token, File.ReadAllText(dosya));

                    // Clicking disconnect must end the active session.
                    FormYardimi.Tikla(Kontrol<Button>(panel, "_btnKes"));
                    Assert.Null(Oturum.Etkin);
                }
            }
        }

        [Fact]
        public void YenidenBaglanSaklaKutusundakiSecimiUygular()
        {
            using (new StubOturumu())
            {
                Oturum.Kapat();
                string profil = Ortak.YeniProfil();
                AyarServisi.Ornek.Ayar.SonProfil = profil;
                AyarServisi.Ornek.Ayar.Profiller.Add(profil);
                using (var form = new AnaForm())
                {
                    // Panel, programdaki gibi AnaForm'un oturum olayına bağlı.
                    var panel = FormYardimi.Alan<AyarlarPaneli>(form, "_ayarlar");
                    var sakla = Kontrol<CheckBox>(panel, "_chkSakla");
                    // The false, true, false order checks that ticking stores the key, that
                    // unticking after a stored key leaves no stored key, and that the checkbox
                    // keeps each choice after the reconnect.
                    foreach (bool secim in new[] { false, true, false })
                    {
                        Kontrol<TextBox>(panel, "_txtPat").Text = Ortak.Token;
                        sakla.Checked = secim;
                        FormYardimi.CagirBekle(panel, "BaglanAsync", true);
                        Assert.True(Oturum.Etkin.Acik);
                        Assert.Equal(secim, TokenDepo.Oku(profil) == Ortak.Token);
                        Assert.Equal(secim, sakla.Checked);
                    }
                }
            }
        }

        [Fact]
        public void EklenenProfilKaydedilirSeciliProfilinAnahtariGosterilir()
        {
            string profil = Ortak.YeniProfil(), yeni = Ortak.YeniProfil();
            TokenDepo.Kaydet("ilk-anahtar", profil);
            using (var panel = YeniPanel(profil))
            {
                Assert.Equal("ilk-anahtar", Kontrol<TextBox>(panel, "_txtPat").Text);

                Kontrol<TextBox>(panel, "_txtYeniProfil").Text = yeni;
                // Adding a profile writes it to the settings file; the key box is then empty
                // because nothing was saved for the new profile.
                FormYardimi.CagirBekle(panel, "ProfilEkle");
                Assert.Contains(yeni, JObject.Parse(File.ReadAllText(AyarServisi.Ornek.DosyaYolu))["Profiller"].ToObject<string[]>());
                Assert.Equal("", Kontrol<TextBox>(panel, "_txtPat").Text);

                // Selecting the first profile again brings its saved key back into the box.
                Kontrol<ComboBox>(panel, "_cmbProfil").SelectedItem = profil;
                Assert.Equal("ilk-anahtar", Kontrol<TextBox>(panel, "_txtPat").Text);
            }
        }

        [Fact]
        public void UygulamaAyarlariDenetlenipKaydedilirOtomatikBaglanHemenYazilir()
        {
            // Saves first so the file reflects the current settings before the panel's saves are
            // compared with it.
            AyarServisi.Ornek.Kaydet();
            using (var panel = YeniPanel("varsayilan"))
            {
                // "abc" is not a number, so the save is refused and the valid 45 does not reach
                // the file either.
                Kontrol<TextBox>(panel, "_txtBekleme").Text = "abc";
                Kontrol<TextBox>(panel, "_txtYenileme").Text = "45";
                FormYardimi.CagirBekle(panel, "AyarlariKaydet");
                Assert.NotEqual(45, (int)JObject.Parse(File.ReadAllText(AyarServisi.Ornek.DosyaYolu))["AynaYenilemeDakika"]);

                Kontrol<TextBox>(panel, "_txtBekleme").Text = "500";
                // Here 500 is valid but 3 is refused, and 500 still stays out of the file: one
                // rejected field blocks the whole save.
                Kontrol<TextBox>(panel, "_txtYenileme").Text = "3";
                FormYardimi.CagirBekle(panel, "AyarlariKaydet");
                Assert.NotEqual(500, (int)JObject.Parse(File.ReadAllText(AyarServisi.Ornek.DosyaYolu))["Api"]["IsteklerArasiMs"]);

                // With both fields valid, 500 and 45 are written together.
                Kontrol<TextBox>(panel, "_txtYenileme").Text = "45";
                FormYardimi.CagirBekle(panel, "AyarlariKaydet");
                var dosya = JObject.Parse(File.ReadAllText(AyarServisi.Ornek.DosyaYolu));
                Assert.Equal(500, (int)dosya["Api"]["IsteklerArasiMs"]);
                Assert.Equal(45, (int)dosya["AynaYenilemeDakika"]);

                var otomatik = Kontrol<CheckBox>(panel, "_chkOtomatik");
                // Toggling the checkbox alone must update OtomatikBaglan in the file, without
                // calling AyarlariKaydet.
                otomatik.Checked = !otomatik.Checked;
                Assert.Equal(otomatik.Checked, (bool)JObject.Parse(File.ReadAllText(AyarServisi.Ornek.DosyaYolu))["OtomatikBaglan"]);
            }
            // Restores the refresh interval this test changed.
            AyarServisi.Ornek.Ayar.AynaYenilemeDakika = 30;
            AyarServisi.Ornek.Kaydet();
        }

        [Fact]
        public void LoglarKlasoruYoksaAcilirkenOlusturulur()
        {
            string klasor = AyarServisi.Ornek.LoglarKlasoru();
            // Deletes the folder so KlasorAc has to create it.
            if (Directory.Exists(klasor)) Directory.Delete(klasor, true);
            using (var panel = YeniPanel("varsayilan"))
                FormYardimi.CagirBekle(panel, "KlasorAc", klasor);
            Assert.True(Directory.Exists(klasor));
        }

        [Fact]
        public void GorselOnbellegiTemizlenir()
        {
            // Temizle's return value must be at least the 100 bytes written here, and the folder
            // must be empty afterwards.
            File.WriteAllBytes(Path.Combine(GorselOnbellek.Klasor(), "deneme.jpg"), new byte[100]);
            Assert.True(GorselOnbellek.Temizle() >= 100);
            Assert.Empty(Directory.GetFiles(GorselOnbellek.Klasor()));
        }
    }
}
