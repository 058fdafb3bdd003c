/*
 * Lisans, Paketler, Hakkında, Sözleşmeler ve yönetim konsolu. Lisans sunucusunun adresi boş
 * kalır: beklenen sonuç kodun kendi çevrimdışı / "adres tanımlı değil" metinleridir. Konsol
 * formu kapısının arkasından (doğrudan kurularak) başlar; "Tanı" sekmesi yerel veriyle çalışır.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using ShopierPanel.Hakkinda;
using ShopierPanel.Lisans;
using ShopierPanel.Senkron;
using ShopierPanel.UI;
using ShopierPanel.Veri;
using Xunit;

namespace ShopierPanel.Tests
{
    /// <summary>
    /// Tests for the license, packages, about, agreements and console screens with no server
    /// addresses set. Each test asserts the fixed offline texts the code produces. Several read the
    /// static LisansKapisi.Durum, which is shared across tests and updated by every license
    /// refresh.
    /// </summary>
    public class LisansHakkindaTestleri
    {
        // ------------------------------------------------------------------ Lisans

        [Fact]
        public void LisansPaneliCevrimdisiDurumuVeBugunkuKullanimiGosterir()
        {
            using (var s = new StubOturumu())
            using (var panel = new LisansPaneli())
            {
                // A new panel with no license shows these two fixed texts.
                Assert.Equal("Lisans bilgisi yok", FormYardimi.Alan<Label>(panel, "_lblPlan").Text);
                Assert.Equal("Lisans uç noktaları tanımlı değil.", FormYardimi.Alan<Label>(panel, "_lblDurum").Text);
                // Paket yokken limit kartı ve geçmiş boş kalır; sayaçlar yine de günlük tutulur.
                Assert.Empty(FormYardimi.Alan<Panel>(panel, "_limitKart").Controls.Cast<Control>());
                // The history grid stays empty while there is no package.
                Assert.Equal(0, FormYardimi.Alan<DataGridView>(panel, "_gecmis").Rows.Count);

                // Usage calls add up within the same day. Today's totals read 3 writes, 1 new
                // product and 3 uploads.
                s.Oturum.Kullanim.Ekle(yazma: 2, yeniUrun: 1);
                s.Oturum.Kullanim.Ekle(siparis: 1, yukleme: 3, yuklenenBayt: 4096);
                var bugun = s.Oturum.Kullanim.Bugunku();
                Assert.Equal(3, bugun.Yazma);
                Assert.Equal(1, bugun.YeniUrun);
                Assert.Equal(3, bugun.Yukleme);
                // The usage counter keys each row by its UTC date in yyyy-MM-dd form, so one day
                // of activity yields one history row.
                Assert.Equal(DateTime.UtcNow.ToString("yyyy-MM-dd"), s.Oturum.Kullanim.SonGunler(14).Single().Tarih);
            }
        }

        [Fact]
        public void KullanimGecmisiEnYeniOnDortGunuYeniyeGoreVerir()
        {
            // A fresh database starts with an empty usage table.
            using (var db = Ortak.YeniDb())
            {
                // Past days 1 to 20 are inserted, each storing its own day count as its write
                // count.
                for (int gun = 1; gun <= 20; gun++)
                {
                    using (var k = db.Komut("INSERT INTO kullanim(tarih, yazma) VALUES(@t, @y)"))
                    {
                        // The invariant culture keeps the date text in the same form as the
                        // counter's own keys.
                        k.Parameters.AddWithValue("@t", DateTime.UtcNow.AddDays(-gun).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
                        k.Parameters.AddWithValue("@y", gun);
                        k.ExecuteNonQuery();
                    }
                }
                var depo = new KullanimDepo(db);
                // Today's row gets 7 writes.
                depo.Ekle(yazma: 7);

                // Fourteen rows are today plus the 13 most recent past days, newest first: 7, 1,
                // 2, 3 … 13. Days 14 to 20 are dropped.
                var gecmis = depo.SonGunler(14);
                Assert.Equal(14, gecmis.Count);
                Assert.Equal(new long[] { 7, 1, 2, 3 }, gecmis.Take(4).Select(g => g.Yazma));
                Assert.Equal(13, gecmis.Last().Yazma);
            }
        }

        [Fact]
        public void LisansYenilenirkenAdresYoksaCevrimdisiKalirKullanimBildirilmisSayilmaz()
        {
            using (var s = new StubOturumu())
            using (var panel = new LisansPaneli())
            {
                // Four writes wait to be reported to the license server.
                s.Oturum.Kullanim.Ekle(yazma: 4);
                // "Lisansı yenile": LisansPaneli.YenileAsync → Oturum.LisansiYenileAsync → DogrulaAsync.
                FormYardimi.Bekle(FormYardimi.Cagir(panel, "YenileAsync"));

                // The refresh stores its result in the static LisansKapisi.Durum, which is read
                // here instead of the panel.
                var durum = LisansKapisi.Durum;
                Assert.False(durum.Cevrimici);
                Assert.False(durum.PaketVar);
                // Ozet joins the plan text with the offline reason in parentheses.
                Assert.Equal("Lisans bilgisi yok (Lisans uç noktaları tanımlı değil.)", durum.Ozet());
                Assert.Equal("Lisans uç noktaları tanımlı değil.", FormYardimi.Alan<Label>(panel, "_lblDurum").Text);
                // No check succeeded, so the last check time stays unset.
                Assert.Null(s.Oturum.SonLisansKontrolu);
                // Sunucu cevap vermediği için artış onaylanmaz; bir sonraki doğrulamada yine gider.
                Assert.Equal(4L, s.Oturum.Kullanim.BildirilecekArtis()["yazma"]);
            }
        }

        [Fact]
        public void PaketlerLisansYokkenBosSiparisBildirimiAdresYokMesajiVerir()
        {
            using (var s = new StubOturumu())
            using (var form = new PaketlerFormu())
            {
                // Without a license, the list holds a single control that carries the instruction
                // text.
                var liste = FormYardimi.Alan<FlowLayoutPanel>(form, "_liste");
                Assert.Equal("Lisans bilgisi yok. Ayarlar bölümünden bağlan, sonra buraya dön.", liste.Controls[0].Text);
                Assert.False(FormYardimi.Alan<Button>(form, "_btnSiparisBildir").Enabled);

                // "Lisansı yenile" formun içinden: yenilenir, liste yeniden kurulur.
                FormYardimi.Bekle(FormYardimi.Cagir(form, "LisansiYenileAsync"));
                // LisansDegisti is true after a refresh even though the license stays offline, and
                // the list is rebuilt with one control.
                Assert.True(form.LisansDegisti);
                Assert.Single(liste.Controls.Cast<Control>());

                // "Sipariş numaramı gir": SiparisBildirFormu OK → SatinAlmaBildirAsync(profil, no, plan).
                var bildir = new SiparisBildirFormu(new List<SatilanPlan> { new SatilanPlan { Kod = "yillik", Ad = "Yıllık", SureAy = 12 } });
                // Spaces inside and around the order number are dropped, while the letters and
                // hyphen stay, giving "AB12-34".
                FormYardimi.Alan<TextBox>(bildir, "_txtSiparis").Text = " AB 12-34 ";
                FormYardimi.Cagir(bildir, "Gonder");
                Assert.Equal(DialogResult.OK, bildir.DialogResult);
                Assert.Equal("AB12-34", bildir.SiparisNo);

                // The form's values are passed to the service directly. With no purchase address,
                // the call fails without approval and returns a fixed message.
                var sonuc = FormYardimi.Bekle(new LisansServisi().SatinAlmaBildirAsync(s.Oturum.Profil, bildir.SiparisNo, bildir.PlanKodu));
                Assert.False(sonuc.Basarili);
                Assert.False(sonuc.Onaylandi);
                Assert.Equal("Satın alma adresi tanımlı değil.", sonuc.Mesaj);
            }
        }

        // ------------------------------------------------------------------ Hakkında

        [Fact]
        public void HakkindaGomuluMetniGosterirAdresYokkenDeKorur()
        {
            using (var s = new StubOturumu())
            using (var panel = new HakkindaPaneli())
            {
                var servis = new HakkindaServisi(s.Oturum.Db);
                var yerel = servis.Yerel();
                // With nothing stored, Yerel returns the embedded default page marked Varsayilan.
                Assert.True(yerel.Varsayilan);
                Assert.Equal(HakkindaServisi.VarsayilanHtml(), yerel.Html);
                Assert.Contains("<h2>ShopierPanel</h2>", yerel.Html);

                // Fetching with no address keeps the default page and reports the error.
                // TazelemeGerekli stays true, so a failed fetch does not count as fresh.
                var cekilen = FormYardimi.Bekle(servis.CekAsync());
                Assert.True(cekilen.Varsayilan);
                Assert.Equal("Hakkında adresi tanımlı değil.", cekilen.Hata);
                Assert.Equal(yerel.Html, cekilen.Html);
                Assert.True(servis.TazelemeGerekli());

                // Panel: BolumAcildi → yerel içerik → tazeleme gerekli → YenileAsync.
                panel.BolumAcildi();
                // Opening the section starts an asynchronous refresh, so the test waits for its
                // failure text.
                var durum = FormYardimi.Alan<Label>(panel, "_lblDurum");
                FormYardimi.Bekle(() => durum.Text.StartsWith("İçerik alınamadı"));
                Assert.Equal("İçerik alınamadı (Hakkında adresi tanımlı değil.); gömülü varsayılan gösteriliyor.", durum.Text);
                // The refresh button is enabled again after the failure.
                Assert.True(FormYardimi.Alan<Button>(panel, "_btnYenile").Enabled);
            }
        }

        [Fact]
        public void SozlesmelerOnaylaninincaOnayKaydedilirLisansaBilgiGidebilir()
        {
            using (var s = new StubOturumu())
            {
                var db = s.Oturum.Db;
                // A new database needs consent and has no consent time.
                Assert.True(SozlesmeFormu.OnayGerekli(db));
                Assert.Null(SozlesmeFormu.OnayZamani(db));
                // VeriGonderimiKapali is static and shared. The finally block clears it so later
                // tests start with sending allowed.
                LisansServisi.VeriGonderimiKapali = true;
                try
                {
                    // While sending is off, a refresh stops with the consent reason instead of the
                    // address message.
                    FormYardimi.Bekle(s.Oturum.LisansiYenileAsync());
                    Assert.StartsWith("Aydınlatma metni onaylanmadığı için", LisansKapisi.Durum.CevrimdisiSebep);

                    // "Sözleşmeler": HakkindaPaneli.SozlesmeleriGoster formu açar; onaylanınca OnayYaz
                    // yapar ve gönderimi açar. Mono'da tarayıcı bir şey göstermez; onay kutusu
                    // zamanlayıcıyla açılır, pencere içinde onu bekleyip onaylanır.
                    SozlesmeFormu form = null;
                    // These are captured inside the handler, because the form has closed by the
                    // time the assertions run.
                    bool onaylaAcikti = false;
                    using (var panel = new HakkindaPaneli())
                    using (FormYardimi.PencereyiYanitla("Sözleşmeler ve aydınlatma metni", f =>
                    {
                        form = (SozlesmeFormu)f;
                        var kutu = FormYardimi.Alan<CheckBox>(f, "_chkOkudum");
                        // The checkbox is enabled by a timer, so the handler waits for it before
                        // ticking.
                        FormYardimi.Bekle(() => kutu.Enabled);
                        kutu.Checked = true;
                        var onayla = FormYardimi.Alan<Button>(f, "_btnOnayla");
                        // Onayla's enabled state is recorded after ticking, to show that ticking
                        // is what enables it.
                        onaylaAcikti = onayla.Enabled;
                        // PerformClick goes through the button's own click handler, which stores
                        // consent.
                        onayla.PerformClick();
                    }))
                        FormYardimi.Cagir(panel, "SozlesmeleriGoster");
                    Assert.NotNull(form);
                    Assert.True(onaylaAcikti);
                    Assert.True(form.Onaylandi);
                    // Confirming turns sending back on.
                    Assert.False(LisansServisi.VeriGonderimiKapali);

                    Assert.False(SozlesmeFormu.OnayGerekli(db));
                    // Consent is stored as version "1", with a time close to now.
                    Assert.Equal("1", db.AyarOku("kvkk_onay_surum"));
                    Assert.True((DateTime.UtcNow - SozlesmeFormu.OnayZamani(db).Value).TotalMinutes < 1);
                    FormYardimi.Bekle(s.Oturum.LisansiYenileAsync());
                    // With consent given, the offline reason falls back to the missing license
                    // address.
                    Assert.Equal("Lisans uç noktaları tanımlı değil.", LisansKapisi.Durum.CevrimdisiSebep);
                }
                finally
                {
                    LisansServisi.VeriGonderimiKapali = false;
                }
            }
        }

        // ------------------------------------------------------------------ Konsol

        [Fact]
        public void KonsolKisayoluLisansPaketiAcmadikcaCalismaz()
        {
            using (var s = new StubOturumu())
            using (var ana = new AnaForm())
            {
                Assert.False(LisansKapisi.Durum.PaketVar);
                // Ctrl+Alt+A is the console shortcut. KonsolKisayoluMu returns false because no
                // license package is active.
                var tuslar = new KeyEventArgs(Keys.Control | Keys.Alt | Keys.A);
                Assert.False((bool)FormYardimi.Cagir(ana, "KonsolKisayoluMu", tuslar));
            }
        }

        [Fact]
        public void KonsolGirisiAdresYokMesajiVerirSifresizGirilmez()
        {
            using (var s = new StubOturumu())
            using (var konsol = new KonsolFormu())
            {
                var durum = FormYardimi.Alan<Label>(konsol, "_lblGirisDurum");
                // With an empty password the form asks for one and stops there.
                FormYardimi.Bekle(FormYardimi.Cagir(konsol, "GirAsync"));
                Assert.Equal("Şifre gir.", durum.Text);

                FormYardimi.Alan<TextBox>(konsol, "_txtSifre").Text = "gizli";
                FormYardimi.Bekle(FormYardimi.Cagir(konsol, "GirAsync"));
                // With a password but no console address, the content panel stays hidden, the
                // password is kept and the button is enabled again for another try.
                Assert.Equal("Konsol adresi tanımlı değil.", durum.Text);
                Assert.False(FormYardimi.Alan<Panel>(konsol, "_icerik").Visible);
                Assert.Equal("gizli", FormYardimi.Alan<TextBox>(konsol, "_txtSifre").Text);
                Assert.True(FormYardimi.Alan<Button>(konsol, "_btnGir").Enabled);
            }
        }

        [Fact]
        public void KonsolTaniSekmesiYerelVeriyleRaporAynaSayisiVeTemizlemeYapar()
        {
            using (var s = new StubOturumu())
            using (var konsol = new KonsolFormu())
            {
                // Syncing orders first gives the mirror five orders to report.
                var senkron = FormYardimi.Bekle(new SenkronServisi(s.Oturum.Api, s.Oturum.Db).SiparisleriSenkronlaAsync());
                Assert.True(senkron.Basarili, senkron.Hata);
                var tani = FormYardimi.Alan<TextBox>(konsol, "_txtTani");
                var durum = FormYardimi.Alan<Label>(konsol, "_lblDurum");

                FormYardimi.Bekle(FormYardimi.Cagir(konsol, "EylemAsync", "tani"));
                Assert.StartsWith("TANI RAPORU", tani.Text);
                // These are substring checks, so the exact spacing and column alignment of the
                // report are part of what is expected.
                Assert.Contains("  hesap       : 2481357", tani.Text);
                Assert.Contains("  çevrimdışı  : Lisans uç noktaları tanımlı değil.", tani.Text);
                Assert.Contains("  siparis      :     5 kayıt", tani.Text);
                Assert.Equal("Tanı raporu üretildi.", durum.Text);

                // The "ayna" action rewrites the report box with mirror counts.
                FormYardimi.Bekle(FormYardimi.Cagir(konsol, "EylemAsync", "ayna"));
                Assert.Contains("  siparis      : 5", tani.Text);

                // "Sipariş aynasını temizle": onaydan sonra SiparisDepo.Bosalt; sonra ayna boş.
                Assert.Equal(5, new SiparisDepo(s.Oturum.Db).Bosalt());
                // When the order mirror is already empty, this action only reports that and
                // changes nothing.
                FormYardimi.Bekle(FormYardimi.Cagir(konsol, "EylemAsync", "siparisAyna"));
                Assert.Equal("Sipariş aynası zaten boş.", durum.Text);
                FormYardimi.Bekle(FormYardimi.Cagir(konsol, "EylemAsync", "ayna"));
                Assert.Contains("  siparis      : 0", tani.Text);
            }
        }
    }
}
