/*
 * Siparişler bölümünün işleri (çekme, liste/süzgeç/sayfa/ayrıntı, kargo bilgisi, kesinti kırılımı,
 * anlaşmalı kargo kodu, aynayı temizleme) ve dayandıkları kurallar. Panelin kendi yöntemleri
 * çağrılır; onay penceresi olan yollarda panelin pencereden sonra yaptığı çağrılar aynı sırayla
 * yapılır.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Newtonsoft.Json.Linq;
using ShopierPanel.Api.Modeller;
using ShopierPanel.Ayarlar;
using ShopierPanel.Senkron;
using ShopierPanel.UI;
using ShopierPanel.Veri;
using ShopierStub;
using Xunit;

namespace ShopierPanel.Tests
{
    /// <summary>
    /// Exercise the orders section through SiparislerPaneli and SiparisDepo on top of a StubOturumu
    /// session. The panel is built with no arguments yet shows the session's mirror, and its
    /// private fields and methods are reached by name through FormYardimi, so renaming one breaks
    /// these tests at run time, not at compile time. Paths that open dialogs arm PencereyiYanitla
    /// timers before calling the panel method with CagirBekle, whose message pumping lets the
    /// timers find and answer each window. HepsiniCek fills the mirror with every order; the last
    /// test starts its own stub with 120 generated orders to check paging.
    /// </summary>
    public class SiparisTestleri
    {


        private static List<string> Kimlikler(SiparisDepo depo, SiparisFiltresi filtre = null)
        {
            // Ids of the mirror's first page of up to 100 rows, in list order; a null filter lists
            // everything, which is enough for the five sample orders.
            return depo.Listele(filtre, 1, 100).Rows.Cast<System.Data.DataRow>().Select(r => (string)r["id"]).ToList();
        }

        /// <summary>Panelin çektiği gibi (kapsamsız) tüm siparişleri aynaya çeker.</summary>
        private static void HepsiniCek(Oturum oturum)
        {
            // Blocks on Result directly since no window is involved; a non-null Hata fails the
            // test right here.
            var sonuc = new SenkronServisi(oturum.Api, oturum.Db)
                .SiparisleriSenkronlaAsync(0, null, CancellationToken.None, null, null, null).Result;
            Assert.Null(sonuc.Hata);
        }

        [Fact]
        public void IlkAcilistaKargolanmamislarCekilirHerKapsamKendiSiparisleriniCeker()
        {
            using (var s = new StubOturumu())
            using (var panel = new SiparislerPaneli())
            {
                var depo = new SiparisDepo(s.Oturum.Db);
                // The server's own list, one page of 50, is the expected set for every scope; it
                // covers all five sample orders.
                var tum = s.Oturum.Api.SiparisleriListeleAsync(1, 50).Result.Veri;

                // Ayna boşken bölüm açılınca varsayılan kapsamla (kargolanmamışlar) çekilir.
                panel.BolumAcildi();
                // BolumAcildi returns while the pull still runs; the test treats _iptalKaynak
                // going back to null as the pull having finished and pumps messages until then,
                // for at most 30 seconds.
                FormYardimi.Bekle(() => FormYardimi.Alan<CancellationTokenSource>(panel, "_iptalKaynak") == null);
                // With an empty mirror the first pull brings exactly the unfulfilled orders.
                Assert.Equal(tum.Where(x => x.Durum == "unfulfilled").Select(x => x.Id).OrderBy(x => x),
                             Kimlikler(depo).OrderBy(x => x));

                var kapsam = FormYardimi.Alan<ComboBox>(panel, "_cmbKapsam");
                // Expected filters keyed by each scope item's Deger, with a null Deger stored
                // under the empty key; son90 and son12ay compare against the current time, so
                // which sample orders they expect depends on the day the test runs.
                var beklenen = new Dictionary<string, Func<Siparis, bool>>
                {
                    { "son90", x => x.OlusturmaTarihi >= DateTimeOffset.UtcNow.AddDays(-90) },
                    { "son12ay", x => x.OlusturmaTarihi >= DateTimeOffset.UtcNow.AddMonths(-12) },
                    { "", x => true },
                    // Bitiş günü dahil: 28.11 akşamındaki sipariş de gelir.
                    { "aralik", x => x.OlusturmaTarihi.Value.LocalDateTime.Date >= new DateTime(2026, 8, 30)
                                  && x.OlusturmaTarihi.Value.LocalDateTime.Date <= new DateTime(2026, 11, 28) }
                };
                // Index 0 is skipped; each other item is checked on an emptied mirror, so the rows
                // left are only what that scope pulled, and an item whose Deger is missing from
                // beklenen throws KeyNotFoundException.
                for (int i = 1; i < kapsam.Items.Count; i++)
                {
                    depo.Bosalt();
                    kapsam.SelectedIndex = i;
                    string deger = ((FiltreSecenek)kapsam.SelectedItem).Deger ?? "";
                    if (deger == "aralik")
                    {
                        // The date pickers are set after the scope is chosen and before
                        // SenkronlaAsync runs the pull.
                        FormYardimi.Alan<DateTimePicker>(panel, "_dtBaslangic").Value = new DateTime(2026, 8, 30);
                        FormYardimi.Alan<DateTimePicker>(panel, "_dtBitis").Value = new DateTime(2026, 11, 28);
                    }
                    FormYardimi.CagirBekle(panel, "SenkronlaAsync");
                    // The scope's Deger is the assert message, so an empty pull names the scope
                    // that produced it.
                    Assert.True(depo.Sayi() > 0, deger);
                    Assert.Equal(tum.Where(beklenen[deger]).Select(x => x.Id).OrderBy(x => x), Kimlikler(depo).OrderBy(x => x));
                }
            }
        }

        [Fact]
        public void SiparisListesiSuzulurAyrintiAynadanOkunurPanelKartlariSayar()
        {
            using (var s = new StubOturumu())
            using (var panel = new SiparislerPaneli())
            {
                HepsiniCek(s.Oturum);
                var tablo = FormYardimi.Alan<DataGridView>(panel, "_tablo");
                var sayac = FormYardimi.Alan<Label>(panel, "_lblSayac");
                panel.Tazele();
                // All five sample orders are in the mirror after HepsiniCek, and Tazele loads them
                // into the grid.
                Assert.Equal(5, tablo.Rows.Count);
                // En yeni önde; tutar Türkçe biçimde, durum etiketle.
                Assert.Equal("90000105", tablo.Rows[0].Cells["id"].Value);
                // Amounts show with a decimal comma, so 539.80 becomes 539,80.
                Assert.Equal("539,80", tablo.Rows[0].Cells["toplam"].Value);
                Assert.Equal("Kargolanmadı", tablo.Rows[0].Cells["durum"].Value);
                Assert.Equal("5 sipariş (aynada)", sayac.Text);

                // Arama, durum, ödeme ve takip süzgeçleri.
                FormYardimi.Alan<TextBox>(panel, "_txtArama").Text = "kaya";
                // The search box takes effect only on Tazele; kaya matches only order 90000102 and
                // the counter switches to the filtered over mirrored form.
                panel.Tazele();
                Assert.Equal(new[] { "90000102" }, tablo.Rows.Cast<DataGridViewRow>().Select(r => r.Cells["id"].Value));
                Assert.Equal("1 / 5 sipariş (filtreli / aynada)", sayac.Text);
                FormYardimi.Alan<TextBox>(panel, "_txtArama").Text = "";
                // The combo boxes refilter as soon as their selection changes, with no Tazele;
                // each is reset to index 0 before the next is tried, so only one filter applies at
                // a time.
                FormYardimi.Alan<ComboBox>(panel, "_cmbDurum").SelectedIndex = 1;
                Assert.Equal(2, tablo.Rows.Count);
                FormYardimi.Alan<ComboBox>(panel, "_cmbDurum").SelectedIndex = 0;
                FormYardimi.Alan<ComboBox>(panel, "_cmbOdeme").SelectedIndex = 2;
                Assert.Equal(0, tablo.Rows.Count);
                FormYardimi.Alan<ComboBox>(panel, "_cmbOdeme").SelectedIndex = 0;
                FormYardimi.Alan<ComboBox>(panel, "_cmbTakip").SelectedIndex = 2;
                Assert.Equal(3, tablo.Rows.Count);
                FormYardimi.Alan<ComboBox>(panel, "_cmbTakip").SelectedIndex = 0;

                // Seçilen siparişin ayrıntısı aynadaki tam kayıttan.
                tablo.Rows.Cast<DataGridViewRow>().First(r => (string)r.Cells["id"].Value == "90000103").Selected = true;
                // Selecting a row fills the detail box from the stored full order of 90000103: two
                // items, the tracking number YK20261129001 and one refund.
                string ayrinti = FormYardimi.Alan<TextBox>(panel, "_txtAyrinti").Text;
                Assert.Contains("KALEMLER (2)", ayrinti);
                Assert.Contains("YK20261129001", ayrinti);
                Assert.Contains("İADELER (1)", ayrinti);

                var depo = new SiparisDepo(s.Oturum.Db);
                // Durumlar gives each status once, in this order for the sample data.
                Assert.Equal(new[] { "fulfilled", "unfulfilled" }, depo.Durumlar());
                // Panel bölümünün sipariş kartları.
                Assert.Equal(5, depo.Sayi());
                Assert.Equal(2, depo.FiltreliSayi(new SiparisFiltresi { Durum = "unfulfilled" }));
                // DateTime equality compares ticks only, so DateTimeKind.Utc here is not itself
                // checked; EnYeniTarih must match the newest order's 11:22:10 time.
                Assert.Equal(new DateTime(2026, 12, 15, 11, 22, 10, DateTimeKind.Utc), depo.EnYeniTarih());
            }
        }

        [Fact]
        public void KargoBilgisiGirilinceSiparisKargolanirAynayaVeKullanimaYazilir()
        {
            using (var s = new StubOturumu())
            {
                var oturum = s.Oturum;
                HepsiniCek(oturum);
                var depo = new SiparisDepo(oturum.Db);
                const string id = "90000105";
                // Order 90000105 starts with no shipments in the mirror.
                var mevcut = depo.Getir(id);
                Assert.Empty(mevcut.Sevkiyatlar);

                // "Kargo bilgisi gir": takip numarası yazılıp Gönder, onaya Evet.
                using (var panel = new SiparislerPaneli())
                {
                    panel.Tazele();
                    FormYardimi.Alan<DataGridView>(panel, "_tablo").Rows.Cast<DataGridViewRow>()
                        .First(r => (string)r.Cells["id"].Value == id).Selected = true;
                    // Each responder polls every 30 ms and acts once on the first visible window
                    // whose title starts with its prefix; neither prefix starts the other, so the
                    // confirmation gets Yes and the form gets YK555 and Gonder, whichever opens
                    // first.
                    using (FormYardimi.PencereyiYanitla("Kargo bilgisi gönder", p => p.DialogResult = DialogResult.Yes))
                    using (FormYardimi.PencereyiYanitla("Kargo bilgisi — sipariş", form =>
                    {
                        FormYardimi.Alan<TextBox>(form, "_txtTakip").Text = "YK555";
                        FormYardimi.Cagir(form, "Gonder");
                    }))
                        FormYardimi.CagirBekle(panel, "KargoGirAsync");
                }

                // Only the tracking number was typed, so the yurtici company on the new shipment
                // is the form's preselected choice.
                var sunucuda = oturum.Api.SiparisGetirAsync(id).Result.Veri;
                Assert.Equal("fulfilled", sunucuda.Durum);
                Assert.Equal("yurtici", sunucuda.Sevkiyatlar.Last().Firma);
                // The mirror is updated without a new pull: a search for YK555 among fulfilled
                // orders finds the order.
                Assert.Equal(new[] { id }, Kimlikler(depo, new SiparisFiltresi { Arama = "YK555", Durum = "fulfilled" }));
                // The one write is counted in today's usage.
                Assert.Equal(1, oturum.Kullanim.Bugunku().Yazma);
            }
        }

        [Fact]
        public void KargoFormuDijitaldeNotIsterFizikseldeAynadakiKargoyuOnerir()
        {
            using (var s = new StubOturumu())
            {
                // Dijital sipariş: not yazılmadan gövde boş (Gönder reddeder), yazılınca yalnız not gider.
                using (var form = new KargoFormu("90000104", "", "", true))
                {
                    // A digital order with no note yet has an empty Govde.
                    Assert.Empty(form.Govde);
                    FormYardimi.Alan<TextBox>(form, "_txtNot").Text = "İndirme bağlantısı e-postayla gönderildi.";
                    // Once the note is set, fulfillments holds productType digital and no
                    // shippingCompany.
                    var f = (Dictionary<string, object>)form.Govde["fulfillments"];
                    Assert.Equal("digital", f["productType"]);
                    Assert.False(f.ContainsKey("shippingCompany"));
                    // The body is sent straight to the server, which accepts it and records a
                    // digital shipment.
                    var sonuc = s.Oturum.Api.SiparisGuncelleAsync("90000104", form.Govde).Result;
                    Assert.True(sonuc.Basarili, sonuc.HataMetni);
                    Assert.Equal("digital", sonuc.Veri.Sevkiyatlar.Last().Tip);
                }
                // Kargolanmış siparişte aynadaki firma ve takip numarası hazır gelir.
                using (var form = new KargoFormu("90000102", "mng", "MNG7788123", false))
                {
                    // Company and tracking number passed in from the mirror appear in the body
                    // without any typing.
                    var f = (Dictionary<string, object>)form.Govde["fulfillments"];
                    Assert.Equal("mng", f["shippingCompany"]);
                    Assert.Equal("MNG7788123", f["trackingNumber"]);
                }
            }
        }

        [Fact]
        public void KesintiKirilimiSiparisinFinansalKaydiniGosterir()
        {
            using (var s = new StubOturumu())
            {
                var sonuc = s.Oturum.Api.SiparisIslemiAsync("90000103").Result;
                Assert.True(sonuc.Basarili, sonuc.HataMetni);
                // FinansMetni is private and static, so it is invoked by reflection with the
                // transaction and the order id.
                string metin = (string)typeof(SiparislerPaneli)
                    .GetMethod("FinansMetni", BindingFlags.NonPublic | BindingFlags.Static)
                    .Invoke(null, new object[] { sonuc.Veri, "90000103" });
                // For order 90000103, gross 520.92 minus net 435.23 leaves 85.69 in deductions, of
                // which the 42.00 line is one.
                Assert.Contains("520.92 TRY", metin);
                Assert.Contains("KESİNTİLER", metin);
                Assert.Contains("42.00 TRY", metin);
                Assert.Contains("vade        : 3 ay", metin);
                // The net heading is followed on the next line by the amount indented by two
                // spaces.
                Assert.Contains("SANA KALAN (NET)" + Environment.NewLine + "  435.23 TRY", metin);
            }
        }

        [Fact]
        public void AnlasmaliKargoKoduSecilenFirmaVeTipleUretilir()
        {
            using (var s = new StubOturumu())
            using (var panel = new SiparislerPaneli())
            {
                HepsiniCek(s.Oturum);
                panel.Tazele();
                FormYardimi.Alan<DataGridView>(panel, "_tablo").Rows.Cast<DataGridViewRow>()
                    .First(r => (string)r.Cells["id"].Value == "90000105").Selected = true;
                // Menüden "Anlaşmalı kargo kodu üret": firma ve tip seçilip Üret; sonuç kutusu kapatılır.
                using (FormYardimi.PencereyiYanitla("Kargo kodu", p => p.DialogResult = DialogResult.OK))
                using (FormYardimi.PencereyiYanitla("Anlaşmalı kargo kodu — sipariş", form =>
                {
                    // Firm index 1 and type index 2 are the choices that produce mng and
                    // returnShipment, as asserted below.
                    FormYardimi.Alan<ComboBox>(form, "_cmbFirma").SelectedIndex = 1;
                    FormYardimi.Alan<ComboBox>(form, "_cmbTip").SelectedIndex = 2;
                    FormYardimi.Cagir(form, "Uret");
                }))
                    FormYardimi.CagirBekle(panel, "KargoKoduAsync");

                string durum = FormYardimi.Alan<Label>(panel, "_lblDurum").Text;
                Assert.StartsWith("Kargo kodu üretildi: ", durum);
                // The status prefix Kargo kodu üretildi: is 21 characters, so Substring(21) leaves
                // just the new code; changing that text breaks the lookup.
                var kod = s.Oturum.Api.KargolariListeleAsync().Result.Veri.Single(k => k.Kod == durum.Substring(21));
                Assert.Equal("mng", kod.Firma);
                Assert.Equal("returnShipment", (string)kod.Ek["type"]);
                // Generating a code counts as one write.
                Assert.Equal(1, s.Oturum.Kullanim.Bugunku().Yazma);
            }
        }

        [Fact]
        public void SiparisAynasiTemizleninceKalemleriyleBosalir()
        {
            using (var s = new StubOturumu())
            {
                HepsiniCek(s.Oturum);
                var depo = new SiparisDepo(s.Oturum.Db);
                // Bosalt returns the number of orders removed, all five, and their item rows go
                // with them.
                Assert.Equal(5, depo.Bosalt());
                Assert.Equal(0, depo.Sayi());
                // COUNT(*) comes back as a long, hence 0L.
                Assert.Equal(0L, s.Oturum.Db.TekDeger("SELECT COUNT(*) FROM siparis_kalem"));
                // Getir returns null for an order not in the mirror.
                Assert.Null(depo.Getir("90000101"));
            }
        }

        [Fact]
        public void YenidenKaydedilenSiparisinKalemleriYeniHalineUyar()
        {
            using (var db = Ortak.YeniDb())
            {
                var depo = new SiparisDepo(db);
                // Builds order 1 with the given number of items, titled kalem adet.i, so each
                // save's items can be told apart.
                Func<int, Siparis> siparis = adet => new Siparis
                {
                    Id = "1", Durum = "unfulfilled", OlusturmaTarihi = DateTimeOffset.UtcNow,
                    Kalemler = Enumerable.Range(1, adet).Select(i => new SiparisKalemi { Baslik = "kalem " + adet + "." + i, Adet = 1 }).ToList()
                };
                depo.Kaydet(siparis(3), "d1");
                // Saving the same id again with one item instead of three replaces the order and
                // its items rather than adding to them.
                depo.Kaydet(siparis(1), "d2");

                Assert.Equal(1, depo.Sayi());
                // The kalem column holds the item count as a long; only the second save's item,
                // kalem 1.1, remains in siparis_kalem.
                Assert.Equal(1L, depo.Listele(null, 1, 10).Rows[0]["kalem"]);
                Assert.Equal("kalem 1.1", db.TekDeger("SELECT group_concat(baslik) FROM siparis_kalem WHERE siparis_id='1'"));
                Assert.Single(depo.Getir("1").Kalemler);
            }
        }

        /// <summary>Örnek verinin son siparişini <paramref name="adet"/> kez çoğaltan bir veri dosyası yazar.</summary>
        private static string CokSiparisliVeri(int adet)
        {
            string kaynak = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ornek-veri.json");
            var kok = JObject.Parse(File.ReadAllText(kaynak));
            // The last order of the sample data is the template; each copy gets id 80000000 + i
            // and creation day 2026-01-01 + i at 10:00 +03:00, so copy 119 is 80000119 on
            // 2026-04-30, the newest.
            var ornek = (JObject)kok["siparisler"].Last;
            var dizi = new JArray();
            for (int i = 0; i < adet; i++)
            {
                var k = (JObject)ornek.DeepClone();
                k["id"] = (80000000 + i).ToString();
                k["dateCreated"] = new DateTime(2026, 1, 1).AddDays(i).ToString("yyyy-MM-dd") + "T10:00:00+03:00";
                dizi.Add(k);
            }
            kok["siparisler"] = dizi;
            // Written under a unique temp name so no two runs share the file.
            string yol = Path.Combine(Path.GetTempPath(), "siparis-" + Guid.NewGuid().ToString("N") + ".json");
            File.WriteAllText(yol, kok.ToString());
            return yol;
        }

        [Fact]
        public void YuzYirmiSiparisUcSayfadaCekilirListeIkinciSayfadaKalaniGosterir()
        {
            string veri = CokSiparisliVeri(120);
            // A separate stub on its own port serves the 120 orders; the session is opened by hand
            // as StubOturumu does, and the finally closes it.
            using (var sunucu = StubSunucu.Baslat(YerelDinleyici.BosPort(), Ortak.Token, veri))
            {
                // The data file is deleted as soon as the server is up, so the test expects Baslat
                // to have loaded it already.
                File.Delete(veri);
                var api = AyarServisi.Ornek.Ayar.Api;
                api.TemelAdres = sunucu.Adres;
                api.IsteklerArasiMs = 0;
                api.EnFazlaTekrar = 0;
                Assert.Null(Oturum.AcAsync(Ortak.Token, Ortak.YeniProfil()).Result);
                try
                {
                    var sonuc = new SenkronServisi(Oturum.Etkin.Api, Oturum.Etkin.Db)
                        .SiparisleriSenkronlaAsync(0, null, CancellationToken.None, null, null, null).Result;
                    // All 120 orders arrive over three pages of the API.
                    Assert.Equal(120, sonuc.Islenen);
                    Assert.Equal(3, sonuc.GezilenSayfa);
                    Assert.Equal(120, new SiparisDepo(Oturum.Etkin.Db).Sayi());

                    using (var panel = new SiparislerPaneli())
                    {
                        var tablo = FormYardimi.Alan<DataGridView>(panel, "_tablo");
                        // The grid shows 100 rows per page, newest first, so page 1 starts at
                        // 80000119.
                        Assert.Equal(100, tablo.Rows.Count);
                        Assert.Equal("80000119", tablo.Rows[0].Cells["id"].Value);
                        // Tikla raises the Next button's click; the second page holds the
                        // remaining 120 − 100 = 20 orders, from 80000019 down to 80000000.
                        FormYardimi.Tikla(FormYardimi.Alan<Button>(panel, "_btnSonraki"));
                        Assert.Equal("Sayfa 2 / 2", FormYardimi.Alan<Label>(panel, "_lblSayfa").Text);
                        Assert.Equal(20, tablo.Rows.Count);
                        Assert.Equal("80000019", tablo.Rows[0].Cells["id"].Value);
                    }
                }
                finally { Oturum.Kapat(); }
            }
        }
    }
}
