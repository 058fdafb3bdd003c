/*
 * Finans bölümünün işleri (açılış, Yenile, ödeme ayrıntısı, iade süzgeci, yeni iade) ve
 * dayandıkları kurallar. Panelin kendi yöntemleri çağrılır; iade onay pencereleri yerine panelin
 * pencereden sonra yaptığı çağrılar aynı sırayla yapılır.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using ShopierPanel.Api.Modeller;
using ShopierPanel.Senkron;
using ShopierPanel.UI;
using ShopierPanel.Veri;
using Xunit;

namespace ShopierPanel.Tests
{
    /// <summary>
    /// Tests for FinansPaneli. Each test creates a StubOturumu and the panel in nested using blocks
    /// so both are disposed when the test ends. The panel's private members are reached by name
    /// through FormYardimi. Every test that uses the panel calls OturumTazele before any other
    /// panel method.
    /// </summary>
    public class FinansTestleri
    {

        /// <summary>Başlığı verilen özet kartındaki yazılar.</summary>
        private static List<string> Kart(FinansPaneli panel, string baslik)
        {
            // Takes each direct child of the private _ozetSerit table, flattens it to its label
            // texts, and keeps the one child whose texts contain the title. List.Contains compares
            // whole strings, so the title and every expected amount must equal a label's full
            // text. Single throws if no card or more than one card carries the title, so a
            // duplicated card title fails the test.
            return FormYardimi.Alan<TableLayoutPanel>(panel, "_ozetSerit").Controls.Cast<Control>()
                .Select(Yazilar).Single(y => y.Contains(baslik));
        }

        /// <summary>
        /// Collects label texts depth first, with a control's own text before its children's.
        /// Containers that are not labels add nothing themselves, so nested panels inside a card
        /// still yield only their labels.
        /// </summary>
        private static List<string> Yazilar(Control c)
        {
            var liste = new List<string>();
            if (c is Label) liste.Add(c.Text);
            foreach (Control alt in c.Controls) liste.AddRange(Yazilar(alt));
            return liste;
        }

        private static List<string> Sutun(DataGridView tablo, string ad)
        {
            // Reads one named column in the grid's row order. The cast throws if a cell holds a
            // non-string value; an empty cell gives null.
            return tablo.Rows.Cast<DataGridViewRow>().Select(r => (string)r.Cells[ad].Value).ToList();
        }

        /// <summary>
        /// The mirror is filled the way the background refresh fills it, and opening the section
        /// must then show the movements, payments, refunds, balance and all four summary cards from
        /// that mirror.
        /// </summary>
        [Fact]
        public void AcilistaKartlarVeSekmelerAynadanHareketlerCanliGelir()
        {
            using (var s = new StubOturumu())
            using (var panel = new FinansPaneli())
            {
                // Ayna arka plan yenilemesinin yoluyla dolar; bölüm açılınca oradan okunur.
                var ayna = new AynaSenkronServisi(s.Oturum.Api, s.Oturum.Db);
                // Each fetch is awaited with .Result, so the three kinds are stored one after
                // another. A null Hata means the fetch succeeded, and the test stops at the first
                // kind that failed.
                foreach (var tur in new[] { "bakiye", "odeme", "iade" })
                    Assert.Null(ayna.CekAsync(tur).Result.Hata);

                panel.OturumTazele();
                panel.BolumAcildi();
                var hareket = FormYardimi.Alan<DataGridView>(panel, "_tabloHareket");
                // The movement grid fills asynchronously after BolumAcildi. Counting right away
                // could see an empty grid, so the test waits for the first row.
                FormYardimi.Bekle(() => hareket.Rows.Count > 0);

                Assert.Equal(6, hareket.Rows.Count);
                // Aynadan okunan ödemeler en yeni önde.
                Assert.Equal(new[] { "66000002", "66000001" }, Sutun(FormYardimi.Alan<DataGridView>(panel, "_tabloOdeme"), "id"));
                Assert.Equal(2, FormYardimi.Alan<DataGridView>(panel, "_tabloIade").Rows.Count);
                // Amounts are shown with Turkish separators: the mirror stores the balance as
                // "576.88" (see the Yenile test), and the label shows "576,88 TRY". StartsWith
                // allows more text after the amount.
                Assert.StartsWith("Güncel bakiye:  576,88 TRY", FormYardimi.Alan<Label>(panel, "_lblBakiye").Text);
                Assert.Contains("1.013,22 TRY", Kart(panel, "Toplam ödenen"));
                // Because Kart matches whole label texts, the pending-payment card must have a
                // label whose text is exactly "0,00".
                Assert.Contains("0,00", Kart(panel, "Bekleyen ödeme"));
                Assert.Contains("89,90 TRY", Kart(panel, "Bekleyen iade"));
                Assert.Contains("59,90 TRY", Kart(panel, "Toplam iade"));
            }
        }

        /// <summary>
        /// Only balance and payment are in the mirror here, so opening the section must also fetch
        /// refunds. Otherwise the refund grid would stay empty and the pending-refund card would
        /// show no 89,90 TRY.
        /// </summary>
        [Fact]
        public void ArkaPlanIadeleriHenuzCekmemisseAcilistaHepsiYenilenir()
        {
            using (var s = new StubOturumu())
            using (var panel = new FinansPaneli())
            {
                // Arka plan yenilemesi dakikada bir tür çeker: iki turdan sonra iade henüz yok.
                var ayna = new AynaSenkronServisi(s.Oturum.Api, s.Oturum.Db);
                Assert.Null(ayna.CekAsync("bakiye").Result.Hata);
                Assert.Null(ayna.CekAsync("odeme").Result.Hata);

                panel.OturumTazele();
                panel.BolumAcildi();
                // The status label turning to "Güncellendi" marks the end of the refresh. The
                // grids and cards are read only after that.
                FormYardimi.Bekle(() => FormYardimi.Alan<Label>(panel, "_lblDurum").Text.StartsWith("Güncellendi"));

                Assert.Equal(2, FormYardimi.Alan<DataGridView>(panel, "_tabloIade").Rows.Count);
                Assert.Contains("89,90 TRY", Kart(panel, "Bekleyen iade"));
            }
        }

        [Fact]
        public void YenileBakiyeOdemeVeIadeleriAynayaYazar()
        {
            using (var s = new StubOturumu())
            using (var panel = new FinansPaneli())
            {
                panel.OturumTazele();
                // CagirBekle invokes the private method by name and waits for its task, so
                // everything below runs after the refresh has finished.
                FormYardimi.CagirBekle(panel, "YenileAsync");

                Assert.StartsWith("Güncellendi", FormYardimi.Alan<Label>(panel, "_lblDurum").Text);
                var depo = new AynaDepo(s.Oturum.Db);
                // The mirror keeps amounts as dot-decimal strings, so "576.88" here is the same
                // value the label shows as 576,88 TRY.
                Assert.Equal("576.88", depo.BakiyeOku().Single(b => b.ParaBirimi == "TRY").Tutar);
                // Both the mirror and the payment grid list the newer payment id first.
                Assert.Equal(new[] { "66000002", "66000001" }, depo.OdemeleriOku().Select(o => o.Id));
                Assert.Equal(new[] { "77000002", "77000001" }, depo.IadeleriOku().Select(i => i.Id));
                // Each of the three kinds must have its own fetch time stored. The opening test
                // relies on these times to tell which kinds the mirror already holds.
                foreach (var tur in new[] { "bakiye", "odeme", "iade" })
                    Assert.NotNull(depo.ZamanOku(tur).Zaman);
                Assert.Equal(6, FormYardimi.Alan<DataGridView>(panel, "_tabloHareket").Rows.Count);
                Assert.Contains("1.013,22 TRY", Kart(panel, "Toplam ödenen"));
            }
        }

        [Fact]
        public void SecilenOdemeninIcindekiSiparislerGosterilir()
        {
            using (var s = new StubOturumu())
            using (var panel = new FinansPaneli())
            {
                panel.OturumTazele();
                FormYardimi.CagirBekle(panel, "YenileAsync");
                var tablo = FormYardimi.Alan<DataGridView>(panel, "_tabloOdeme");
                // Clearing first means the selected row is only the chosen payment, not whatever
                // row the grid selected when it was filled. The detail is built from that row.
                tablo.ClearSelection();
                tablo.Rows.Cast<DataGridViewRow>().Single(r => (string)r.Cells["id"].Value == "66000001").Selected = true;
                FormYardimi.CagirBekle(panel, "OdemeAyrintisiAsync");

                string ayrinti = FormYardimi.Alan<TextBox>(panel, "_txtOdemeAyrinti").Text;
                Assert.Contains("ÖDEME 66000001", ayrinti);
                // The count in parentheses equals the number of orders listed below it; this
                // payment holds the two orders checked next.
                Assert.Contains("İÇİNDEKİ SİPARİŞLER (2)", ayrinti);
                Assert.Contains("sipariş 90000101", ayrinti);
                Assert.Contains("sipariş 90000102", ayrinti);
                Assert.Contains("381,93 TRY", ayrinti);
            }
        }

        [Fact]
        public void IadeDurumSuzgeciAynadanOkurKartlarSuzgectenBagimsiz()
        {
            using (var s = new StubOturumu())
            using (var panel = new FinansPaneli())
            {
                panel.OturumTazele();
                FormYardimi.CagirBekle(panel, "YenileAsync");
                var durum = FormYardimi.Alan<ComboBox>(panel, "_cmbIadeDurum");
                var tablo = FormYardimi.Alan<DataGridView>(panel, "_tabloIade");

                // Index 0 shows all, 1 pending, 2 completed and 3 failed. The grid is checked
                // right after each change without waiting, so the filter applies synchronously
                // from the mirror.
                durum.SelectedIndex = 1; // Bekleyen
                Assert.Equal(new[] { "90000104" }, Sutun(tablo, "siparis"));
                durum.SelectedIndex = 2; // Tamamlanan
                Assert.Equal(new[] { "90000103" }, Sutun(tablo, "siparis"));
                // The grid now shows only completed refunds, yet the pending-refund card still
                // reads 89,90 TRY. This shows the cards are computed from all refunds, not from
                // the filtered rows.
                Assert.Contains("89,90 TRY", Kart(panel, "Bekleyen iade"));
                durum.SelectedIndex = 3; // Başarısız
                Assert.Empty(Sutun(tablo, "siparis"));
                // Returning to index 0 must restore both refunds.
                durum.SelectedIndex = 0;
                Assert.Equal(2, tablo.Rows.Count);
            }
        }

        [Fact]
        public void YeniIadeBekleyenOlarakAcilirAynayaVeKullanimaYazilir()
        {
            using (var s = new StubOturumu())
            using (var panel = new FinansPaneli())
            {
                var oturum = s.Oturum;
                panel.OturumTazele();
                // "Yeni iade başlat": form doldurulur, kutu işaretlenir, "İadeyi onayla"ya Evet.
                using (FormYardimi.PencereyiYanitla("İadeyi onayla", p => p.DialogResult = DialogResult.Yes))
                using (FormYardimi.PencereyiYanitla("Yeni iade başlat", form =>
                {
                    // This handler runs when the "Yeni iade başlat" form opens. It fills the
                    // order, amount and note, ticks the acknowledgement box and calls Gonder
                    // directly. The outer registration answers the "İadeyi onayla" question with
                    // Yes, so both answers are registered before IadeOlusturAsync starts.
                    FormYardimi.Alan<TextBox>(form, "_txtSiparis").Text = "90000105";
                    FormYardimi.Alan<TextBox>(form, "_txtTutar").Text = "100";
                    FormYardimi.Alan<TextBox>(form, "_txtNot").Text = "Kupa kırık geldi.";
                    FormYardimi.Alan<CheckBox>(form, "_chkAnladim").Checked = true;
                    FormYardimi.Cagir(form, "Gonder");
                }))
                    FormYardimi.CagirBekle(panel, "IadeOlusturAsync");

                // The mirror already holds other refunds, so the new one is found among pending
                // refunds by its unique note.
                var yeni = new AynaDepo(oturum.Db).IadeleriOku("pending").Single(i => i.Not == "Kupa kırık geldi.");
                Assert.Equal("90000105", yeni.SiparisId);
                // The amount typed as "100" is stored as "100.00", with two decimals and a dot.
                Assert.Equal("100.00", yeni.Toplam);
                Assert.Equal("Kupa kırık geldi.", yeni.Not);
                Assert.Contains("90000105", Sutun(FormYardimi.Alan<DataGridView>(panel, "_tabloIade"), "siparis"));
                // The pending-refund card adds the new refund to the existing one: 89,90 + 100,00
                // = 189,90 TRY.
                Assert.Contains("189,90 TRY", Kart(panel, "Bekleyen iade"));
                // Creating the refund counts as exactly one write in today's usage.
                Assert.Equal(1, oturum.Kullanim.Bugunku().Yazma);
            }
        }

        [Fact]
        public void OnaylanmamisIadeFormuHicbirSeyVermez()
        {
            using (var form = new IadeFormu())
            {
                FormYardimi.Alan<TextBox>(form, "_txtSiparis").Text = "90000105";
                // The amount uses a comma decimal, as a user would type it.
                FormYardimi.Alan<TextBox>(form, "_txtTutar").Text = "150,5";
                var onay = FormYardimi.Alan<CheckBox>(form, "_chkAnladim");
                var gonder = FormYardimi.Alan<Button>(form, "_btnGonder");

                // The send button follows the acknowledgement box in both directions: off, on
                // after ticking, and off again after unticking.
                Assert.False(gonder.Enabled);
                onay.Checked = true;
                Assert.True(gonder.Enabled);
                onay.Checked = false;
                Assert.False(gonder.Enabled);
                // Onay verilmedikçe panelin okuyacağı alanlar boş, sonuç OK değil.
                Assert.NotEqual(DialogResult.OK, form.DialogResult);
                // Gonder never ran, so the properties the panel would read stay null. With
                // DialogResult not OK, the panel has nothing to send.
                Assert.Null(form.SiparisId);
                Assert.Null(form.Tutar);
                Assert.Null(form.Not);
            }
        }
    }
}
