/*
 * İndirimler, Dükkan ve Varyasyonlar bölümleri stub üzerinde. Paneller kendi özel yöntemleriyle
 * (YenileAsync, GovdeKur, GonderAsync, EkleAsync...) sürülür; bir MessageBox ya da giriş
 * penceresi açan adımda panelin o pencereden sonra yaptığı çağrı aynı sırayla yapılır.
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
    public class MagazaTestleri
    {
        /// <summary>Program paneli görünür kılıp öyle açar (AnaForm.BolumSec); burada da öyle.</summary>
        private static Form Goster(Control panel)
        {
            var pencere = new Form { ClientSize = new System.Drawing.Size(1100, 700) };
            panel.Dock = DockStyle.Fill;
            pencere.Controls.Add(panel);
            pencere.Show();
            return pencere;
        }

        private static List<string> Sutun(DataGridView tablo, int sutun)
        {
            return tablo.Rows.Cast<DataGridViewRow>().Select(r => Convert.ToString(r.Cells[sutun].Value)).ToList();
        }

        // ------------------------------------------------------------------ İndirimler

        [Fact]
        public void IndirimlerYenileninceKodlarVeOtomatikIndirimlerListelenir()
        {
            using (var s = new StubOturumu())
            using (var panel = new IndirimlerPaneli())
            {
                FormYardimi.Bekle(FormYardimi.Cagir(panel, "YenileAsync"));

                var kodlar = FormYardimi.Alan<DataGridView>(panel, "_tabloKod");
                Assert.Equal(new[] { "YILBASI10", "HOSGELDIN50" }, Sutun(kodlar, 0));
                Assert.Equal("10%", kodlar.Rows[0].Cells[1].Value);
                Assert.Equal("12 / 100", kodlar.Rows[0].Cells[3].Value);
                Assert.Equal("etkin", kodlar.Rows[0].Cells[5].Value);
                Assert.Equal("süresi geçti · tükendi", kodlar.Rows[1].Cells[5].Value);
                var oto = FormYardimi.Alan<DataGridView>(panel, "_tabloOtomatik");
                Assert.Equal("1 kategori", oto.Rows[0].Cells[2].Value);
                Assert.Equal("en az 3 ürün", oto.Rows[0].Cells[3].Value);
                Assert.Equal("2 indirim kodu · 1 otomatik indirim", FormYardimi.Alan<Label>(panel, "_lblDurum").Text);
                Assert.Equal(3, FormYardimi.Alan<List<Kategori>>(panel, "_kategoriler").Count);
            }
        }

        [Fact]
        public void YeniIndirimKoduFormunGovdesiyleOlusturulur()
        {
            using (var s = new StubOturumu())
            using (var panel = new IndirimlerPaneli())
            {
                // Panelin KodEkleAsync'i: form OK → IndirimKoduOlusturAsync(form.Govde) → sayaç → Yenile.
                var form = new IndirimKoduFormu();
                FormYardimi.Alan<TextBox>(form, "_txtKod").Text = "YAZ20";
                FormYardimi.Alan<ComboBox>(form, "_cmbTip").SelectedIndex = 1;
                FormYardimi.Alan<TextBox>(form, "_txtDeger").Text = "12,5";
                FormYardimi.Alan<TextBox>(form, "_txtAdet").Text = "20";
                FormYardimi.Cagir(form, "Olustur");
                Assert.Equal(DialogResult.OK, form.DialogResult);
                Assert.Equal("12.5", form.Govde["percentOff"]);
                Assert.False(form.Govde.ContainsKey("amountOff"));

                var sonuc = FormYardimi.Bekle(s.Oturum.Api.IndirimKoduOlusturAsync(form.Govde));
                Assert.True(sonuc.Basarili, sonuc.HataMetni);
                Assert.Equal(201, sonuc.HttpKod);
                Assert.Equal("12.5%", sonuc.Veri.IndirimMetni);
                Assert.Equal(DateTime.Today.AddMonths(1), sonuc.Veri.BitisTarihi.Value.Date);
                s.Oturum.Kullanim.Ekle(1);
                FormYardimi.Bekle(FormYardimi.Cagir(panel, "YenileAsync"));

                Assert.Contains("YAZ20", Sutun(FormYardimi.Alan<DataGridView>(panel, "_tabloKod"), 0));
                Assert.Equal(1, s.Oturum.Kullanim.Bugunku().Yazma);
            }
        }

        [Fact]
        public void TutarKodundaYalnizAmountOffIkiOndalikliGider()
        {
            using (var s = new StubOturumu())
            {
                var form = new IndirimKoduFormu();
                FormYardimi.Alan<TextBox>(form, "_txtKod").Text = "KIS25";
                FormYardimi.Alan<TextBox>(form, "_txtDeger").Text = "25";
                FormYardimi.Alan<TextBox>(form, "_txtEnAz").Text = "199,9";
                FormYardimi.Alan<ComboBox>(form, "_cmbParaBirimi").SelectedIndex = 1;
                FormYardimi.Cagir(form, "Olustur");
                Assert.Equal("25.00", form.Govde["amountOff"]);
                Assert.False(form.Govde.ContainsKey("percentOff"));
                Assert.Equal("199.90", form.Govde["amountMinimum"]);
                Assert.Equal(100, form.Govde["numAvailable"]);

                var sonuc = FormYardimi.Bekle(s.Oturum.Api.IndirimKoduOlusturAsync(form.Govde));
                Assert.True(sonuc.Basarili, sonuc.HataMetni);
                Assert.Equal("25.00 USD", sonuc.Veri.IndirimMetni);
                Assert.Equal(100, sonuc.Veri.KalanAdet);
                Assert.Equal(0, sonuc.Veri.KullanilanAdet);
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

                var sonuclar = new List<OtomatikIndirim>();
                for (int kapsam = 0; kapsam < 3; kapsam++)
                {
                    // Panelin OtomatikEkleAsync'i: form(_kategoriler) OK → OtomatikIndirimOlusturAsync(form.Govde).
                    var form = new OtomatikIndirimFormu(FormYardimi.Alan<List<Kategori>>(panel, "_kategoriler"));
                    FormYardimi.Alan<TextBox>(form, "_txtBaslik").Text = "Kış indirimi " + kapsam;
                    FormYardimi.Alan<TextBox>(form, "_txtDeger").Text = "15";
                    FormYardimi.Alan<ComboBox>(form, "_cmbKapsam").SelectedIndex = kapsam;
                    var liste = FormYardimi.Alan<CheckedListBox>(form, "_liste");
                    if (kapsam > 0)
                    {
                        Assert.True(liste.Items.Count >= 3);
                        liste.SetItemChecked(0, true);
                        liste.SetItemChecked(1, true);
                    }
                    FormYardimi.Cagir(form, "Olustur");
                    Assert.Equal(DialogResult.OK, form.DialogResult);

                    var sonuc = FormYardimi.Bekle(s.Oturum.Api.OtomatikIndirimOlusturAsync(form.Govde));
                    Assert.True(sonuc.Basarili, sonuc.HataMetni);
                    sonuclar.Add(sonuc.Veri);
                }

                Assert.Equal(new[] { "tüm ürünler", "2 kategori", "2 ürün" }, sonuclar.Select(o => o.KapsamMetni));
                Assert.Equal("15%", sonuclar[0].IndirimMetni);
                Assert.Equal("en az 0.00 TRY", sonuclar[0].KosulMetni);
                Assert.Equal(new[] { "3001", "3002" }, sonuclar[1].KategoriIdleri);
                FormYardimi.Bekle(FormYardimi.Cagir(panel, "YenileAsync"));
                Assert.Equal(4, FormYardimi.Alan<DataGridView>(panel, "_tabloOtomatik").Rows.Count);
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

                // Panelin KodSilAsync / OtomatikSilAsync'i: seçili satırın Tag'i → onay → Sil → Yenile.
                kodlar.Rows[1].Selected = true;
                var kod = (IndirimKodu)kodlar.SelectedRows[0].Tag;
                oto.Rows[0].Selected = true;
                var otomatik = (OtomatikIndirim)oto.SelectedRows[0].Tag;
                Assert.True(FormYardimi.Bekle(s.Oturum.Api.IndirimKoduSilAsync(kod.Id)).Veri);
                Assert.True(FormYardimi.Bekle(s.Oturum.Api.OtomatikIndirimSilAsync(otomatik.Id)).Veri);
                FormYardimi.Bekle(FormYardimi.Cagir(panel, "YenileAsync"));

                Assert.Equal(new[] { "YILBASI10" }, Sutun(kodlar, 0));
                Assert.Equal(0, oto.Rows.Count);
                // Zaten silinmiş kayıt: 404 hedefe uyar.
                var tekrar = FormYardimi.Bekle(s.Oturum.Api.IndirimKoduSilAsync(kod.Id));
                Assert.True(tekrar.Basarili && tekrar.Veri);
                Assert.Equal(404, tekrar.HttpKod);
            }
        }

        // ------------------------------------------------------------------ Dükkan

        private static string KayitKlasoru(string etiket)
        {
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
                Assert.DoesNotContain("TR33", sahip.Text);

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
                panel.OturumTazele();
                FormYardimi.Alan<TextBox>(panel, "_txtSlogan").Text = "Yeni slogan";
                FormYardimi.Alan<CheckBox>(panel, "_chkSepet").Checked = false;
                Assert.True(FormYardimi.Alan<Button>(panel, "_btnKaydet").Enabled);

                // Panelin KaydetAsync'i: GovdeKur → onay → GonderAsync(govde, istekJson, "ayar").
                var govde = (DukkanAyariGuncelleme)FormYardimi.Cagir(panel, "GovdeKur");
                string istek = JsonConvert.SerializeObject(govde, Formatting.Indented);
                Assert.Equal(new[] { "slogan", "cart" }, JObject.Parse(istek).Properties().Select(p => p.Name));
                FormYardimi.Bekle(FormYardimi.Cagir(panel, "GonderAsync", govde, istek, "ayar"));

                var sunucuda = FormYardimi.Bekle(s.Oturum.Api.DukkanAyariGetirAsync()).Veri;
                Assert.Equal("Yeni slogan", sunucuda.Slogan);
                Assert.False(sunucuda.SepetAcik);
                Assert.Equal("Anadolu Atölye", sunucuda.Baslik);
                Assert.Equal("Yeni slogan", s.Oturum.DukkanAyari.Slogan);
                Assert.False(FormYardimi.Alan<Button>(panel, "_btnKaydet").Enabled);

                string klasor = KayitKlasoru("ayar");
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
                Assert.Equal(0, govde.DoluAlanSayisi());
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
                foreach (bool beklenen in new[] { true, false })
                {
                    // Panelin TatilAsync'i: yüklenen değerin tersi → onay → SadeceTatilModu → GonderAsync(..., "tatil").
                    var govde = DukkanAyariGuncelleme.SadeceTatilModu(!FormYardimi.Alan<DukkanAyari>(panel, "_yuklenen").TatilModu);
                    string json = JsonConvert.SerializeObject(govde, Formatting.Indented);
                    FormYardimi.Bekle(FormYardimi.Cagir(panel, "GonderAsync", govde, json, "tatil"));

                    Assert.Equal(beklenen, FormYardimi.Bekle(s.Oturum.Api.DukkanAyariGetirAsync()).Veri.TatilModu);
                    Assert.Equal(beklenen, FormYardimi.Alan<CheckBox>(panel, "_chkTatil").Checked);
                    Assert.Equal(beklenen, s.Oturum.DukkanAyari.TatilModu);
                    Assert.True(FormYardimi.Alan<Button>(panel, "_btnTatil").Enabled);
                }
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
                duzenleyici.Html = "<p>Yılbaşı <b>kargo</b></p>";
                Assert.False(duzenleyici.Degisti);
                int degisti = 0;
                duzenleyici.IcerikDegisti += (g, e) => degisti++;

                var kaynak = FormYardimi.Alan<TextBox>(duzenleyici, "_kaynak");
                FormYardimi.Bekle(() => kaynak.Visible);

                Assert.Equal("<p>Yılbaşı <b>kargo</b></p>", kaynak.Text);
                Assert.Equal(kaynak.Text, duzenleyici.Html);
                Assert.False(duzenleyici.Degisti);
                Assert.False(FormYardimi.Alan<Button>(duzenleyici, "_btnKaynak").Enabled);
                Assert.Equal(0, degisti);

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
                    FormYardimi.Bekle(() => FormYardimi.Alan<DataGridView>(panel, "_secimIzgara").Rows.Count == 3);
                    Assert.Equal(new[] { "Beyaz", "Lacivert", "Yeşil" }, Sutun(FormYardimi.Alan<DataGridView>(panel, "_secimIzgara"), 1));
                    Assert.Equal("2 varyasyon listelendi.", FormYardimi.Alan<Label>(panel, "_lblDurum").Text);
                }
                using (var panel = new VaryasyonlarPaneli())
                using (Goster(panel))
                {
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

                FormYardimi.Alan<TextBox>(panel, "_txtYeniAd").Text = "  Beden ";
                FormYardimi.Bekle(FormYardimi.Cagir(panel, "EkleAsync"));
                Assert.Equal(new[] { "Renk", "Boy", "Beden" }, Sutun(izgara, 1));
                Assert.Equal("", FormYardimi.Alan<TextBox>(panel, "_txtYeniAd").Text);
                Assert.StartsWith("Dükkanda 3 varyasyon var", FormYardimi.Alan<Label>(panel, "_lblSinir").Text);

                // AdDegistirAsync / SilAsync: pencereden sonra Guncelle / Sil → YenileAsync.
                izgara.Rows[2].Selected = true;
                var secili = (Varyasyon)FormYardimi.Cagir(panel, "SeciliKayit");
                Assert.True(FormYardimi.Bekle(s.Oturum.Api.VaryasyonGuncelleAsync(secili.Id, "Ölçü")).Basarili);
                FormYardimi.Bekle(FormYardimi.Cagir(panel, "YenileAsync"));
                Assert.Equal("Ölçü", Sutun(izgara, 1)[2]);

                Assert.True(FormYardimi.Bekle(s.Oturum.Api.VaryasyonSilAsync(secili.Id)).Veri);
                FormYardimi.Bekle(FormYardimi.Cagir(panel, "YenileAsync"));
                Assert.Equal(new[] { "Renk", "Boy" }, Sutun(izgara, 1));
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
                FormYardimi.Bekle(() => secimler.Rows.Count == 3);

                FormYardimi.Alan<TextBox>(panel, "_txtSecimAd").Text = "Kırmızı";
                FormYardimi.Bekle(FormYardimi.Cagir(panel, "SecimEkleAsync"));
                Assert.Equal(new[] { "Beyaz", "Lacivert", "Yeşil", "Kırmızı" }, Sutun(secimler, 1));

                // SecimAdDegistirAsync / SecimSilAsync: pencereden sonra Guncelle / Sil → SecimleriYukleAsync.
                secimler.Rows[3].Selected = true;
                var secim = (VaryasyonSecimi)FormYardimi.Cagir(panel, "SeciliSecim");
                Assert.Equal("5001", secim.VaryasyonId);
                Assert.True(FormYardimi.Bekle(s.Oturum.Api.SecimGuncelleAsync(secim.Id, "Bordo")).Basarili);
                FormYardimi.Bekle(FormYardimi.Cagir(panel, "SecimleriYukleAsync"));
                Assert.Equal("Bordo", Sutun(secimler, 1)[3]);

                Assert.True(FormYardimi.Bekle(s.Oturum.Api.SecimSilAsync(secim.Id)).Veri);
                FormYardimi.Bekle(FormYardimi.Cagir(panel, "SecimleriYukleAsync"));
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

                Assert.Equal("bosBaslik", FormYardimi.Bekle(api.VaryasyonOlusturAsync("  ")).Hata.Kod);
                Assert.Equal("bosBaslik", FormYardimi.Bekle(api.VaryasyonGuncelleAsync("5001", "")).Hata.Kod);
                Assert.Equal("varyasyonYok", FormYardimi.Bekle(api.SecimOlusturAsync(" ", "")).Hata.Kod);
                Assert.Equal("bosBaslik", FormYardimi.Bekle(api.SecimOlusturAsync("5001", "\t")).Hata.Kod);
                var sonuc = FormYardimi.Bekle(api.SecimGuncelleAsync("5101", null));
                Assert.Equal("Seçenek adı boş olamaz.", sonuc.HataMetni);
                Assert.Equal(0, istekler);
            }
        }
    }
}
