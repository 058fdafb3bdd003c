/*
 * Round-trips the product Excel export and the import plan. An unchanged export yields no changes,
 * a price edited inside the xlsx shows up as one change on one product, and an unwritable path
 * gives a failed result carrying an error. DoluDepo saves three products whose titles hold the
 * XML-special characters <, & and > and whose descriptions contain line breaks, so the sheet XML
 * has to escape them and read them back unchanged.
 */
using System.IO;
using System.IO.Compression;
using System.Linq;
using ShopierPanel.Api.Modeller;
using ShopierPanel.Excel;
using ShopierPanel.Veri;
using Xunit;

namespace ShopierPanel.Tests
{
    public class ExcelTestleri
    {
        private static UrunDepo DoluDepo()
        {
            var depo = new UrunDepo(Ortak.YeniDb());
            // Prices are built by joining strings: product 2 gets "2" + "49.90" = "249.90", the
            // value the edit test looks for in the sheet.
            foreach (var i in new[] { "1", "2", "3" })
                depo.Kaydet(new Urun
                {
                    Id = "u" + i, Baslik = "Ürün " + i + " <&>", Tip = "physical", Aciklama = "Satır 1\r\nSatır 2",
                    Fiyat = new FiyatBilgisi { ParaBirimi = "TRY", Fiyat = i + "49.90" },
                    StokDurumu = "inStock", StokAdedi = 5, KargoOdeyen = "sellerPays"
                }, "d1");
            return depo;
        }

        [Fact]
        public void DisaAktarilanDosyaDegismedenOkunurDegisiklikBulunmaz()
        {
            var depo = DoluDepo();
            string yol = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName() + ".xlsx");
            var sonuc = new UrunDisaAktarma(depo).Aktar(yol);
            Assert.True(sonuc.Basarili, sonuc.Hata);

            var sayfalar = XlsxOkuyucu.Oku(yol).Select(s => s.Ad).ToList();
            // The export must produce these four sheets in this order.
            Assert.Equal(new[] { "Ürünler", "Varyantlar", "Opsiyonlar", "OKUBENI" }, sayfalar);
            var plan = new UrunIceAktarma(depo).PlanCikar(yol);
            Assert.Null(plan.GenelHata);
            // All three rows read back equal to the stored products, so none of them is
            // applicable.
            Assert.Equal(3, plan.DegisiklikYokSayisi);
            Assert.Equal(0, plan.UygulanabilirSayisi);
        }

        [Fact]
        public void DosyadaDuzenlenenFiyatTekDegisiklikOlarakGorunur()
        {
            var depo = DoluDepo();
            string yol = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName() + ".xlsx");
            Assert.True(new UrunDisaAktarma(depo).Aktar(yol).Basarili);
            // The archive is edited in place: sheet1.xml is read, deleted and then written again
            // under the same name.
            using (var zip = ZipFile.Open(yol, ZipArchiveMode.Update))
            {
                var girdi = zip.Entries.First(e => e.FullName == "xl/worksheets/sheet1.xml");
                string xml;
                using (var r = new StreamReader(girdi.Open())) xml = r.ReadToEnd();
                Assert.Contains(">249.90<", xml);
                girdi.Delete();
                // Excel'in yazdığı gibi: başlık paylaşılan metinde, hemen ardından okunuşu (rPh).
                string baslik = "t=\"inlineStr\"><is><t xml:space=\"preserve\">Ürün 2 &lt;&amp;&gt;</t></is>";
                Assert.Contains(baslik, xml);
                using (var w = new StreamWriter(zip.CreateEntry("xl/worksheets/sheet1.xml").Open()))
                    w.Write(xml.Replace(">249.90<", ">259.90<").Replace(baslik, "t=\"s\"><v>0</v>"));
                using (var w = new StreamWriter(zip.CreateEntry("xl/sharedStrings.xml").Open()))
                    w.Write("<sst xmlns=\"http://schemas.openxmlformats.org/spreadsheetml/2006/main\"><si><t>Ürün 2 &lt;&amp;&gt;</t>"
                        + "<rPh sb=\"0\" eb=\"1\"><t>ウ</t></rPh></si></sst>");
            }

            var plan = new UrunIceAktarma(depo).PlanCikar(yol);
            // Only u2 may come out applicable, with the price as its single change.
            var satir = plan.Satirlar.Single(s => s.Uygulanabilir);
            Assert.Equal("u2", satir.UrunId);
            var degisiklik = satir.Degisiklikler.Single();
            Assert.Equal("fiyat", degisiklik.Alan);
            Assert.Equal("259.90", degisiklik.YeniDeger);
        }

        [Fact]
        public void YazilamayanYolHataOlarakDoner()
        {
            // The random folder in this path does not exist, so the write fails and Aktar reports
            // it through Basarili and Hata rather than throwing.
            var sonuc = new UrunDisaAktarma(DoluDepo()).Aktar(Path.Combine(Path.GetTempPath(), "yok-" + Path.GetRandomFileName(), "a.xlsx"));
            Assert.False(sonuc.Basarili);
            Assert.NotNull(sonuc.Hata);
        }
    }
}
