/*
 * Tests against the live API whether a product update whose body holds only priceData leaves the
 * product's other fields intact. CalistirAsync reads the product and saves it as a backup in a
 * folder made for this run. It then sends the partial PUT with a test price, reads the product
 * again, diffs the two JSON snapshots with Karsilastir, and lets DogrulaVeGeriAlAsync write the
 * old price back and read it once more to confirm. Every request, response and snapshot is written
 * to the folder as a numbered file, and every step goes through Adim, which numbers it from the
 * shared _sira counter and reports it. YedektenFiyatiGeriAlAsync is a separate way out that
 * restores the price from the backup file alone.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using ShopierPanel.Api;
using ShopierPanel.Api.Modeller;

namespace ShopierPanel.Test
{
    /// <summary>
    /// Shopier ürün API'sinin PUT davranışını canlı ölçer.
    ///
    /// Soru şu: yalnızca fiyat alanını içeren kısmi bir gövde, ürünün diğer alanlarını
    /// korur mu, yoksa siler mi?
    ///
    /// Her adım diske yazılır — test yarıda çöküp internet giderse bile elde ölçüm kalır.
    ///
    ///   0. Ürünü OKU ve tam JSON'unu yedekle                 → 01-once-YEDEK.json
    ///   1. Sadece priceData PUT et                           → 02-kismi-istek.json
    ///   2. Sonra kontrol
    ///   3. Geri al — fiyatı eski haline getir
    ///
    /// Ürünü gizli (ozelListeleme) olan bir test için öneriyoruz: mağazaya çıkan liste
    /// sürekli fiyat değiştirilmesin diye, ve iş bitince fiyat geri alındığı sürece
    /// müşteri hiçbir şey görmez.
    /// </summary>
    public class YazmaTestiServisi
    {
        private readonly ShopierServisi _api;
        /// <summary>
        /// Folder of the current run. CalistirAsync sets it before any file is written, and
        /// DogrulaVeGeriAlAsync and RaporYaz write into it, so they rely on that having happened
        /// first.
        /// </summary>
        private string _klasor;
        /// <summary>
        /// Step counter used by Adim. Each run resets it, so the first recorded step gets number 1.
        /// </summary>
        private int _sira;

        public YazmaTestiServisi(ShopierServisi api)
        {
            if (api == null) throw new ArgumentNullException("api");
            _api = api;
        }

        /// <summary>Ölçümü çalıştırır. Ürünün fiyatı geçici olarak değiştirilip geri alınır.</summary>
        public async Task<YazmaTestiSonucu> CalistirAsync(
            string urunId,
            IProgress<TestAdimi> ilerleme = null,
            CancellationToken iptal = default(CancellationToken))
        {
            var sonuc = new YazmaTestiSonucu();
            // Resetting here keeps step numbers from running on from an earlier run on the same
            // instance.
            _sira = 0;

            // An empty or blank id returns before any folder is created, with Tamamlandi still
            // false and Klasor left unset.
            if (string.IsNullOrWhiteSpace(urunId))
            {
                sonuc.Hata = "Test için bir ürün kimliği gerekli.";
                return sonuc;
            }

            // The folder name joins the local time, down to the second, with the product id. Two
            // runs for the same product within one second therefore share a folder and overwrite
            // each other's files.
            _klasor = Path.Combine(
                AppDomain.CurrentDomain.BaseDirectory,
                "yazma-testi",
                DateTime.Now.ToString("yyyyMMdd-HHmmss") + "-" + urunId);
            // This runs outside the try below, so a failure to create the folder reaches the
            // caller as an exception instead of ending up in sonuc.Hata.
            Directory.CreateDirectory(_klasor);
            sonuc.Klasor = _klasor;

            try
            {
                // ---------------------------------------------------------------
                // ADIM 0 — ürünün şu anki halini AYNEN oku ve yedekle.
                // Bu dosya olmadan geri alamadan test yapmak anlamsız.
                // ---------------------------------------------------------------
                var once = await _api.UrunGetirAsync(urunId, iptal).ConfigureAwait(false);
                // Nothing has been changed yet, so this path returns without attempting a restore.
                if (!once.Basarili || once.Veri == null)
                {
                    Adim(sonuc, ilerleme, "Ürün okunuyor", false, "Okunamadı: " + (once.HataMetni ?? "boş yanıt"));
                    sonuc.Hata = "Test ürünü okunamadı. Kimliği doğru mu?";
                    return sonuc;
                }

                // The same serialization is used for 04-sonra.json, so Karsilastir compares two
                // snapshots written the same way.
                string onceJson = JsonConvert.SerializeObject(once.Veri, Formatting.Indented);
                string yedekYolu = Path.Combine(_klasor, "01-once-YEDEK.json");
                // UTF8Encoding(true) writes a byte order mark. Every file of the run is written
                // this way.
                File.WriteAllText(yedekYolu, onceJson, new UTF8Encoding(true));
                Adim(sonuc, ilerleme, "Ürün okundu ve yedeklendi", true,
                    string.Format("{0} — fiyat {1} {2}, stok {3}. Yedek: {4}",
                        once.Veri.Baslik,
                        once.Veri.Fiyat != null ? once.Veri.Fiyat.Fiyat : "?",
                        once.Veri.Fiyat != null ? once.Veri.Fiyat.ParaBirimi : "",
                        once.Veri.StokAdedi,
                        Path.GetFileName(yedekYolu)));

                // The warning is recorded as a successful step, so it informs the user without
                // marking the run as failed.
                if (!once.Veri.OzelListeleme)
                {
                    Adim(sonuc, ilerleme, "Uyarı: ürün mağazada açık görünüyor", true,
                        "Test sırasında fiyat kısa süre değişecek. Gizli listeleme önerilir.");
                }

                // A product without price data is treated as costing zero. That value picks the
                // fallback test price below.
                decimal mevcutFiyat = once.Veri.Fiyat != null ? once.Veri.Fiyat.FiyatSayi : 0m;
                // Test fiyatı kasıtlı olarak belli belirsiz fark ettirilir: 1,00 TL artış.
                decimal testFiyat = mevcutFiyat > 0 ? mevcutFiyat + 1.00m : 9.99m;

                // KISMİ GÖVDE: sadece fiyat alanı. Başka hiçbir şey.
                var kismiGovde = new
                {
                    priceData = new
                    {
                        currency = once.Veri.Fiyat != null ? once.Veri.Fiyat.ParaBirimi : "TRY",
                        price = FiyatBilgisi.Metne(testFiyat)
                    }
                };
                // The request body goes to disk before it is sent, so it is kept even if the PUT
                // throws.
                File.WriteAllText(Path.Combine(_klasor, "02-kismi-istek.json"),
                    JsonConvert.SerializeObject(kismiGovde, Formatting.Indented),
                    new UTF8Encoding(true));

                // The anonymous object is passed as it is. Only the properties declared above are
                // in the body.
                var put = await _api.UrunGuncelleAsync(urunId, kismiGovde, iptal).ConfigureAwait(false);
                // The HTTP code, error text and response data are saved whether the PUT succeeded
                // or not.
                File.WriteAllText(Path.Combine(_klasor, "03-kismi-yanit.json"),
                    JsonConvert.SerializeObject(new { http = put.HttpKod, hata = put.HataMetni, veri = put.Veri }, Formatting.Indented),
                    new UTF8Encoding(true));

                // A rejected PUT still goes through the restore and sets Tamamlandi, so a
                // rejection counts as a finished measurement with KismiGovdeKabulEdiliyor false.
                // No report file is written on this path.
                if (!put.Basarili)
                {
                    Adim(sonuc, ilerleme, "Kısmi gövde ile PUT", false,
                        "HTTP " + put.HttpKod + " — " + put.HataMetni);
                    sonuc.KismiGovdeKabulEdiliyor = false;
                    await DogrulaVeGeriAlAsync(sonuc, ilerleme, urunId, once.Veri, iptal).ConfigureAwait(false);
                    sonuc.Tamamlandi = true;
                    return sonuc;
                }

                Adim(sonuc, ilerleme, "Kısmi gövde ile PUT kabul edildi", true,
                    "HTTP " + put.HttpKod + " — fiyat " + FiyatBilgisi.Metne(testFiyat) + " gönderildi");

                // ---------------------------------------------------------------
                // ADIM 2 — şimdi asıl soru: diğer alanlar durdu mu?
                // ---------------------------------------------------------------
                var sonra = await _api.UrunGetirAsync(urunId, iptal).ConfigureAwait(false);
                // This path returns without running the restore, so the product may still carry
                // the test price. The message gives the backup path to use with
                // YedektenFiyatiGeriAlAsync.
                if (!sonra.Basarili || sonra.Veri == null)
                {
                    Adim(sonuc, ilerleme, "Güncelleme sonrası okuma", false, sonra.HataMetni ?? "boş yanıt");
                    sonuc.Hata = "Güncelleme sonrası ürün okunamadı. Yedek: " + yedekYolu;
                    return sonuc;
                }

                string sonraJson = JsonConvert.SerializeObject(sonra.Veri, Formatting.Indented);
                File.WriteAllText(Path.Combine(_klasor, "04-sonra.json"), sonraJson, new UTF8Encoding(true));

                // Fills KaybolanAlanlar and DegisenAlanlar on sonuc. The verdict below reads
                // KaybolanAlanlar.
                Karsilastir(onceJson, sonraJson, sonuc, testFiyat);

                // Prices that differ by less than 0.005 count as equal, so a value read back with
                // rounding such as 150.9 against 150.90 still matches.
                bool fiyatUygulandi = sonra.Veri.Fiyat != null
                    && Math.Abs(sonra.Veri.Fiyat.FiyatSayi - testFiyat) < 0.005m;

                // Ölçülen sonuç:
                //   kaybolan yok + fiyat uygulandı  → kısmi gövde yöntemi işe yarıyor
                //   kaybolan var                     → alan kaybı
                sonuc.KismiGovdeKabulEdiliyor = fiyatUygulandi && sonuc.KaybolanAlanlar.Count == 0;

                // This step is always recorded as successful. The actual outcome is in
                // KismiGovdeKabulEdiliyor and in the counts in the detail text.
                Adim(sonuc, ilerleme, "Alanlar karşılaştırıldı", true,
                    string.Format("Fiyat uygulandı: {0}. Kaybolan alan: {1}. Beklenmedik değişen: {2}",
                        fiyatUygulandi ? "evet" : "hayır",
                        sonuc.KaybolanAlanlar.Count,
                        sonuc.DegisenAlanlar.Count));

                // ---------------------------------------------------------------
                // ADIM 3 — eski haline getir. Her zaman.
                // Yalnızca fiyatı geri yazıyoruz.
                // ---------------------------------------------------------------
                await DogrulaVeGeriAlAsync(sonuc, ilerleme, urunId, once.Veri, iptal).ConfigureAwait(false);

                // The report is written after the restore, so it includes the restore step and
                // EskiHalineDondu.
                RaporYaz(sonuc);
                sonuc.Tamamlandi = true;
            }
            catch (OperationCanceledException)
            {
                // Cancellation skips the restore entirely. If it came after the partial PUT, the
                // test price stays until it is restored from the backup file.
                sonuc.Hata = "Test iptal edildi. Ürünün eski hali " + _klasor + " klasöründeki yedek dosyada duruyor.";
            }
            catch (Exception ex)
            {
                sonuc.Hata = ex.Message + " — yedek: " + _klasor;
            }

            return sonuc;
        }

        /// <summary>
        /// Sends a body holding only the price and currency from the first read, then reads the
        /// product back to confirm. It sets EskiHalineDondu and records one step in every case.
        /// </summary>
        private async Task DogrulaVeGeriAlAsync(
            YazmaTestiSonucu sonuc,
            IProgress<TestAdimi> ilerleme,
            string urunId,
            Urun onceki,
            CancellationToken iptal)
        {
            // With no price in the earlier snapshot there is nothing to send back, so the restore
            // is reported as failed.
            if (onceki == null || onceki.Fiyat == null)
            {
                Adim(sonuc, ilerleme, "Eski haline döndürme", false, "Yedek okunamadı — 01-once-YEDEK.json dosyasına bak.");
                sonuc.EskiHalineDondu = false;
                return;
            }

            // The body is built from the price text as it was read, not from the parsed FiyatSayi.
            // The original formatting is sent back unchanged.
            var geriAlma = YazilabilirAlanlar.SadeceFiyat(onceki.Fiyat.ParaBirimi, onceki.Fiyat.Fiyat);
            File.WriteAllText(Path.Combine(_klasor, "05-geri-alma-istegi.json"),
                JsonConvert.SerializeObject(geriAlma, Formatting.Indented),
                new UTF8Encoding(true));

            // If this PUT fails, the product keeps whatever price the test left, and the backup
            // file is the only record of the old one.
            var put = await _api.UrunGuncelleAsync(urunId, geriAlma, iptal).ConfigureAwait(false);
            if (!put.Basarili)
            {
                Adim(sonuc, ilerleme, "Eski haline döndürme", false,
                    "BAŞARISIZ — " + put.HataMetni + " Yedek dosya: 01-once-YEDEK.json");
                sonuc.EskiHalineDondu = false;
                return;
            }

            // A successful PUT alone is not taken as proof. The price is read back and compared
            // with the same 0.005 tolerance.
            var kontrol = await _api.UrunGetirAsync(urunId, iptal).ConfigureAwait(false);
            bool dondu = kontrol.Basarili && kontrol.Veri != null && kontrol.Veri.Fiyat != null
                && Math.Abs(kontrol.Veri.Fiyat.FiyatSayi - onceki.Fiyat.FiyatSayi) < 0.005m;
            sonuc.EskiHalineDondu = dondu;

            // The snapshot is saved whenever any data came back, even if the comparison failed, so
            // the two can be compared by hand.
            if (kontrol.Veri != null)
            {
                File.WriteAllText(Path.Combine(_klasor, "06-geri-alma-sonrasi.json"),
                    JsonConvert.SerializeObject(kontrol.Veri, Formatting.Indented),
                    new UTF8Encoding(true));
            }

            Adim(sonuc, ilerleme, "Eski haline döndürüldü", dondu,
                dondu
                    ? "Fiyat " + onceki.Fiyat.Fiyat + " değerine geri alındı ve doğrulandı."
                    : "Doğrulanamadı — 01-once-YEDEK.json dosyasıyla elle karşılaştır.");
        }

        /// <summary>
        /// Test yarıda kalıp fiyat değiştiyse elle çıkış yolu: 01 yedek dosyasını oku
        /// ve o fiyatı geri gönder.
        /// </summary>
        public async Task<string> YedektenFiyatiGeriAlAsync(string yedekDosyasi, CancellationToken iptal = default(CancellationToken))
        {
            // Returns null on success and a message otherwise. The product id comes from the
            // backup file itself, not from a parameter.
            if (string.IsNullOrWhiteSpace(yedekDosyasi) || !File.Exists(yedekDosyasi))
                return "Yedek dosya bulunamadı: " + (yedekDosyasi ?? "(bos)");

            Urun yedek;
            try
            {
                // Only JSON errors are turned into a message here. Errors while reading the file
                // reach the caller as exceptions.
                yedek = JsonConvert.DeserializeObject<Urun>(File.ReadAllText(yedekDosyasi));
            }
            catch (JsonException ex)
            {
                return "Yedek dosya okunamadı: " + ex.Message;
            }

            // The id is required because the target product is taken from the file.
            if (yedek == null || string.IsNullOrEmpty(yedek.Id) || yedek.Fiyat == null)
                return "Yedek dosyada ürün kimliği veya fiyat yok.";

            var geriAlma = YazilabilirAlanlar.SadeceFiyat(yedek.Fiyat.ParaBirimi, yedek.Fiyat.Fiyat);
            var put = await _api.UrunGuncelleAsync(yedek.Id, geriAlma, iptal).ConfigureAwait(false);
            if (!put.Basarili)
                return "Geri alma başarısız: " + (put.HataMetni ?? "bilinmeyen hata");

            var oku = await _api.UrunGetirAsync(yedek.Id, iptal).ConfigureAwait(false);
            bool dondu = oku.Basarili && oku.Veri != null && oku.Veri.Fiyat != null
                && Math.Abs(oku.Veri.Fiyat.FiyatSayi - yedek.Fiyat.FiyatSayi) < 0.005m;
            // A null result means the price was sent and also matched on read-back.
            return dondu ? null : "Gönderildi ama doğrulanamadı; ürünü Shopier panelinden kontrol et.";
        }

        /// <summary>
        /// These fields are skipped entirely, matching names without regard to case. A change to
        /// them, or their loss, is never reported.
        /// </summary>
        private static readonly HashSet<string> YokSayilan = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            // Bunların değişmesi beklenir ve alarm üretmez.
            "dateUpdated", "placementScore"
        };

        /// <summary>
        /// Walks only the top-level properties of the earlier snapshot. Fields that appear only
        /// afterwards are not reported, and any nested difference counts as a change of the whole
        /// top-level field. If either text fails to parse, it returns and leaves both lists as they
        /// were.
        /// </summary>
        private static void Karsilastir(string onceJson, string sonraJson, YazmaTestiSonucu sonuc, decimal beklenenFiyat)
        {
            JObject once, sonra;
            try
            {
                once = JObject.Parse(onceJson);
                sonra = JObject.Parse(sonraJson);
            }
            catch (JsonException)
            {
                return;
            }

            foreach (JProperty alan in once.Properties())
            {
                if (YokSayilan.Contains(alan.Name)) continue;

                JToken sonraDegeri = sonra[alan.Name];

                // A key that is missing afterwards is a loss, whatever its earlier value was,
                // including null.
                if (sonraDegeri == null)
                {
                    sonuc.KaybolanAlanlar.Add(alan.Name + " (alan tamamen yok)");
                    continue;
                }

                bool eskiDoluydu = Dolu(alan.Value);
                bool yeniDolu = Dolu(sonraDegeri);

                // A field that held something and is now null, an empty string, an empty array or
                // an empty object counts as lost. For example, a list of tags that came back as []
                // is a loss.
                if (eskiDoluydu && !yeniDolu)
                {
                    sonuc.KaybolanAlanlar.Add(alan.Name);
                    continue;
                }

                // Fiyat bilerek değiştirildi — bu hata değil.
                if (!string.Equals(alan.Name, "priceData", StringComparison.OrdinalIgnoreCase)
                    && !JToken.DeepEquals(alan.Value, sonraDegeri))
                {
                    // priceData is left out because the test changed it on purpose. Any other deep
                    // difference, such as a number changing from 5 to 4, is listed as an
                    // unexpected change.
                    sonuc.DegisenAlanlar.Add(alan.Name);
                }
            }
        }

        /// <summary>
        /// Null, an empty string, and an array or object with no children count as empty. Numbers
        /// and booleans always count as filled, so 0 and false are never a loss.
        /// </summary>
        private static bool Dolu(JToken t)
        {
            if (t == null || t.Type == JTokenType.Null) return false;
            if (t.Type == JTokenType.String) return !string.IsNullOrEmpty(t.Value<string>());
            if (t.Type == JTokenType.Array || t.Type == JTokenType.Object) return t.HasValues;
            return true;
        }

        /// <summary>
        /// Writes a summary of the recorded steps and both field lists to 00-RAPOR.txt in the run
        /// folder. It is called only on the path where the product was read again after the PUT.
        /// </summary>
        private void RaporYaz(YazmaTestiSonucu sonuc)
        {
            var sb = new StringBuilder();
            sb.AppendLine("ShopierPanel — PUT davranış testi");
            sb.AppendLine("Tarih: " + DateTime.Now.ToString("dd.MM.yyyy HH:mm"));
            sb.AppendLine(new string('-', 70));
            foreach (var a in sonuc.Adimlar)
                sb.AppendLine(string.Format("{0}. [{1}] {2} — {3}", a.Sira, a.Basarili ? "ok" : "hata", a.Ad, a.Ayrinti));
            sb.AppendLine(new string('-', 70));
            sb.AppendLine("KARAR: " + sonuc.Karar);
            sb.AppendLine("Eski haline döndü: " + (sonuc.EskiHalineDondu ? "evet" : "HAYIR"));

            if (sonuc.KaybolanAlanlar.Count > 0)
            {
                sb.AppendLine();
                sb.AppendLine("Kısmi PUT sonrası kaybolan alanlar:");
                foreach (string k in sonuc.KaybolanAlanlar) sb.AppendLine("  - " + k);
            }
            if (sonuc.DegisenAlanlar.Count > 0)
            {
                sb.AppendLine();
                sb.AppendLine("Beklenmedik şekilde değişen alanlar:");
                foreach (string k in sonuc.DegisenAlanlar) sb.AppendLine("  - " + k);
            }

            File.WriteAllText(Path.Combine(_klasor, "00-RAPOR.txt"), sb.ToString(), new UTF8Encoding(true));
        }

        private void Adim(YazmaTestiSonucu sonuc, IProgress<TestAdimi> ilerleme, string ad, bool basarili, string ayrinti)
        {
            // The pre-increment gives the first step number 1 after the reset in CalistirAsync.
            var a = new TestAdimi { Sira = ++_sira, Ad = ad, Basarili = basarili, Ayrinti = ayrinti };
            sonuc.Adimlar.Add(a);
            if (ilerleme != null) ilerleme.Report(a);
        }
    }
}
