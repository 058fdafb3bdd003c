/*
 * Probes the shop API with GET and OPTIONS requests only, either as a broad sweep (CalistirAsync)
 * or focused on one product's variation paths (UrunIncelemeAsync). Each public run creates a
 * time-stamped folder under the program directory's kesif folder and stores it in _klasor. It then
 * sends every request through Yokla, which records a summary row, reports progress and writes a
 * raw and a masked JSON file into that folder. Bodies returned by Yokla feed KimlikBul, and the
 * first id it finds decides which follow-up paths are tried. After the requests, rate-limit
 * headers are copied from the client and OzetYaz writes the summary file into the same folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using ShopierPanel.Api;

namespace ShopierPanel.Kesif
{
    /// <summary>
    /// API'yi kesfeden servis. Belgelenmis ve belgelenmemis uclari yoklar,
    /// sonuclari diske kaydeder.
    ///
    /// SADECE GET ve OPTIONS ISTEGI ATAR. Hicbir kaynagi degistirmez.
    /// </summary>
    public class KesifServisi
    {
        /// <summary>
        /// Set only by the string constructor; a fresh client is built from it for each run.
        /// </summary>
        private readonly string _pat;
        /// <summary>
        /// Set only by the client constructor; when present it is used for every run and is never
        /// disposed here.
        /// </summary>
        private readonly ShopierIstemci _disIstemci;
        /// <summary>
        /// Output folder of the current run, set at the start of each public run and read by Yokla
        /// and OzetYaz, so those only write to the right place after it is set.
        /// </summary>
        private string _klasor;

        /// <summary>Kendi istemcisini acip kapatir.</summary>
        public KesifServisi(string pat)
        {
            if (string.IsNullOrWhiteSpace(pat)) { throw new ArgumentException("PAT bos olamaz.", nameof(pat)); }
            _pat = pat.Trim();
        }

        /// <summary>Disaridan verilmis istemciyi kullanir — hiz sayaci paylasilir.</summary>
        public KesifServisi(ShopierIstemci istemci)
        {
            if (istemci == null) { throw new ArgumentNullException(nameof(istemci)); }
            _disIstemci = istemci;
        }

        /// <summary>
        /// Returns the shared client with bizimki false, or a new client built from _pat with
        /// bizimki true; callers dispose it only in the true case, as both finally blocks do.
        /// </summary>
        private ShopierIstemci IstemciAl(out bool bizimki)
        {
            if (_disIstemci != null) { bizimki = false; return _disIstemci; }
            bizimki = true;
            return new ShopierIstemci(_pat, null);
        }

        /// <summary>Beklenen istek sayisi (ilerleme cubugu icin).</summary>
        public static int TahminiAdim { get { return 26; } }


        /// <summary>
        /// Tek bir urunun TAM yanitini ve varyasyon uclarini inceler.
        /// Sonuc panele degil diske yazilir.
        /// </summary>
        public async Task<KesifSonucu> UrunIncelemeAsync(string urunId,
            IProgress<KesifSatiri> ilerleme = null, CancellationToken iptal = default)
        {
            if (string.IsNullOrWhiteSpace(urunId)) { throw new ArgumentException("Ürün kimliği boş olamaz.", nameof(urunId)); }
            // Trimmed once here so the folder name and every request path use the same id.
            urunId = urunId.Trim();

            var sonuc = new KesifSonucu { OrnekUrunId = urunId };
            // The folder name is the trimmed id plus local time to the second, e.g. id 42 gives
            // urun-42- followed by the date and time as yyyyMMdd-HHmmss.
            _klasor = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "kesif",
                "urun-" + urunId + "-" + DateTime.Now.ToString("yyyyMMdd-HHmmss"));
            Directory.CreateDirectory(_klasor);
            sonuc.Klasor = _klasor;

            bool bizimki;
            ShopierIstemci istemci = IstemciAl(out bizimki);
            try
            {
                // Ana urun yaniti — varyasyonlar burada olabilir.
                await Yokla(istemci, "GET", "v1/products/" + urunId, "01-urun-detay", sonuc, ilerleme, iptal);
                await Yokla(istemci, "OPTIONS", "v1/products/" + urunId, "02-urun-OPTIONS", sonuc, ilerleme, iptal);

                // Belgelenmemis yollar — 404 ya da 405/Allow basligi yol VARLIGINI gosterebilir.
                string[] denemeYollari = new[] { "variants", "variations", "options", "variant-options", "option-groups" };
                // File numbers continue from 03 after the two fixed requests; each sub-path uses
                // two numbers, so the five sub-paths take 03 to 12 and the six top-level paths
                // take 13 to 18, which matches UrunIncelemeAdimi of 18.
                int no = 3;
                foreach (string alt in denemeYollari)
                {
                    // On cancellation the loop ends early, and the summary then covers only the
                    // requests actually made.
                    if (iptal.IsCancellationRequested) { break; }
                    string yol = "v1/products/" + urunId + "/" + alt;
                    await Yokla(istemci, "GET", yol, no.ToString("00") + "-" + alt + "-GET", sonuc, ilerleme, iptal);
                    no++;
                    await Yokla(istemci, "OPTIONS", yol, no.ToString("00") + "-" + alt + "-OPTIONS", sonuc, ilerleme, iptal);
                    no++;
                }
                // Belgelenmemis ust-duzey uclar.
                foreach (string yol in new[] { "v1/shop/variants", "v1/shop/variations", "v1/shop/options",
                    "v1/variants", "v1/variations", "v1/options" })
                {
                    if (iptal.IsCancellationRequested) { break; }
                    // Slashes become underscores so the path fits in one file name, e.g.
                    // v1/shop/variants becomes 13-v1_shop_variants.
                    await Yokla(istemci, "GET", yol, no.ToString("00") + "-" + yol.Replace('/', '_'), sonuc, ilerleme, iptal);
                    no++;
                }

                // Copied while the client is still alive, before the finally block may dispose it;
                // the indexer overwrites any earlier value under the same key.
                foreach (var kv in istemci.SonLimitBasliklari) { sonuc.LimitBasliklari[kv.Key] = kv.Value; }
            }
            finally
            {
                if (bizimki) { istemci.Dispose(); }
            }

            // Written after the client is released, from the rows gathered so far.
            sonuc.OzetDosyasi = OzetYaz(sonuc);
            return sonuc;
        }


        /// <summary>UrunIncelemeAsync icin tahmini toplam istek (ilerleme cubugu).</summary>
        public static int UrunIncelemeAdimi { get { return 18; } }

        /// <summary>
        /// Tum kesfi yapar. Ilerleme her istek tamamlandikca bildirilir.
        /// </summary>
        public async Task<KesifSonucu> CalistirAsync(IProgress<KesifSatiri> ilerleme = null,
            CancellationToken iptal = default)
        {
            var sonuc = new KesifSonucu();
            // Named only by local time to the second, under the same kesif folder that product
            // inspections use.
            _klasor = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "kesif",
                DateTime.Now.ToString("yyyyMMdd-HHmmss"));
            Directory.CreateDirectory(_klasor);
            sonuc.Klasor = _klasor;

            // Same ownership rule as in UrunIncelemeAsync: only a client created here is disposed
            // in the finally block.
            bool bizimki; ShopierIstemci istemci = IstemciAl(out bizimki); try {

            // 1) Urun listesi — once ilk urun kimligini almak icin.
            string govdeUrunler = await Yokla(istemci, "GET", "v1/products?limit=5&page=1&sort=dateDesc",
                "01-urun-listesi", sonuc, ilerleme, iptal);
            // The first id from the newest-first list picks the product for step 2; it is null
            // when the body is empty, is not JSON or has no recognised list, and then step 2 is
            // skipped.
            sonuc.OrnekUrunId = KimlikBul(govdeUrunler);

            await Yokla(istemci, "GET", "v1/products?limit=5&page=2&sort=dateDesc",
                "02-urun-listesi-sayfa2", sonuc, ilerleme, iptal);
            await Yokla(istemci, "GET", "v1/products?limit=50&page=1&sort=dateDesc",
                "03-urun-listesi-limit50", sonuc, ilerleme, iptal);

            // 2) Tek urun — listedeki ilk kimlik.
            if (sonuc.OrnekUrunId != null)
            {
                string uid = sonuc.OrnekUrunId;
                await Yokla(istemci, "GET", "v1/products/" + uid, "04-urun-detay", sonuc, ilerleme, iptal);
                await Yokla(istemci, "OPTIONS", "v1/products/" + uid, "05-urun-OPTIONS", sonuc, ilerleme, iptal);
                await Yokla(istemci, "OPTIONS", "v1/products", "06-urunler-OPTIONS", sonuc, ilerleme, iptal);

                // Varyasyonlar icin iki olasi yol denenir.
                await Yokla(istemci, "GET", "v1/products/" + uid + "/variants", "07-varyasyonlar", sonuc, ilerleme, iptal);
                await Yokla(istemci, "GET", "v1/products/" + uid + "/variations", "08-varyasyonlar-alt", sonuc, ilerleme, iptal);
            }

            // 3) Siparis listesi — listedeki ilk kimlik.
            string govdeSiparisler = await Yokla(istemci, "GET",
                "v1/orders?limit=5&page=1&sort=dateDesc", "09-siparis-listesi", sonuc, ilerleme, iptal);
            // Same extraction for orders; a null id skips the two single-order requests, so files
            // 10 and 11 are then absent while numbering still restarts at 12.
            sonuc.OrnekSiparisId = KimlikBul(govdeSiparisler);

            // 4) Tek siparis.
            if (sonuc.OrnekSiparisId != null)
            {
                await Yokla(istemci, "GET", "v1/orders/" + sonuc.OrnekSiparisId, "10-siparis-detay", sonuc, ilerleme, iptal);
                await Yokla(istemci, "OPTIONS", "v1/orders/" + sonuc.OrnekSiparisId, "11-siparis-OPTIONS", sonuc, ilerleme, iptal);
            }

            // 5) Magaza uclari — sahip/ayarlar bir endpoint'te mi?
            int sno = 12;
            // Post-increment numbers files in call order: owner 12, settings 13, settings OPTIONS
            // 14, owner OPTIONS 15, variations 16; every later number shifts with the optional
            // variation block.
            await Yokla(istemci, "GET", "v1/shop/owner", (sno++).ToString("00") + "-dukkan-sahibi", sonuc, ilerleme, iptal);
            await Yokla(istemci, "GET", "v1/shop/settings", (sno++).ToString("00") + "-dukkan-ayarlari", sonuc, ilerleme, iptal);
            await Yokla(istemci, "OPTIONS", "v1/shop/settings", (sno++).ToString("00") + "-dukkan-ayarlari-OPTIONS", sonuc, ilerleme, iptal);
            await Yokla(istemci, "OPTIONS", "v1/shop/owner", (sno++).ToString("00") + "-dukkan-sahibi-OPTIONS", sonuc, ilerleme, iptal);
            string govdeVaryasyonlar = await Yokla(istemci, "GET", "v1/variations?limit=50&page=1",
                (sno++).ToString("00") + "-varyasyonlar", sonuc, ilerleme, iptal);

            // 6) Varyasyonun alt uclari.
            string varyasyonId = KimlikBul(govdeVaryasyonlar);
            // With a variation id the next three requests take 17 to 19, the other paths 20 to 22
            // and webhooks 23; without it the other paths take 17 to 19 and webhooks 20.
            if (varyasyonId != null)
            {
                await Yokla(istemci, "OPTIONS", "v1/variations/" + varyasyonId,
                    (sno++).ToString("00") + "-varyasyon-OPTIONS", sonuc, ilerleme, iptal);
                // The variation id is passed as a query parameter to list its selections.
                await Yokla(istemci, "GET", "v1/selections?limit=50&page=1&variationId=" + varyasyonId,
                    (sno++).ToString("00") + "-secenekler", sonuc, ilerleme, iptal);
                await Yokla(istemci, "OPTIONS", "v1/selections",
                    (sno++).ToString("00") + "-secenekler-OPTIONS", sonuc, ilerleme, iptal);
            }

            // 7) Diger olasi yollar.
            foreach (string yol in new[] { "v1/categories", "v1/product-categories", "v1/shipping-companies" })
            {
                if (iptal.IsCancellationRequested) { break; }
                await Yokla(istemci, "GET", yol, (sno++).ToString("00") + "-" + yol.Replace('/', '_'),
                    sonuc, ilerleme, iptal);
            }

            // 8) Var-yok kesfi: belgelenmemis ama akla yatkin endpoint'ler.
            //    404 bunlari SORUN yapmaz; ogrenmek icin kullanilir.
            if (!iptal.IsCancellationRequested)
            {
                await Yokla(istemci, "GET", "v1/webhooks", (sno++).ToString("00") + "-webhooks",
                    sonuc, ilerleme, iptal);
            }

            // 9) Olmayan bir kimlik — 404 biciminin ne dondugunu gormek icin.
            if (!iptal.IsCancellationRequested)
            {
                // A fixed, very large id expected not to exist; its file number is fixed at 90, so
                // it sorts after every numbered probe however many ran.
                await Yokla(istemci, "GET", "v1/products/999999999999",
                    "90-hata-404-bicimi", sonuc, ilerleme, iptal);
            }

            foreach (var kv in istemci.SonLimitBasliklari) { sonuc.LimitBasliklari[kv.Key] = kv.Value; }

            }
            finally
            {
                if (bizimki) { istemci.Dispose(); }
            }

            sonuc.OzetDosyasi = OzetYaz(sonuc);
            return sonuc;
        }

        /// <summary>
        /// Performs one request and records it; when cancellation was already requested it returns
        /// null with no request, row or file, otherwise it returns yanit.Govde unchanged for id
        /// extraction.
        /// </summary>
        private async Task<string> Yokla(ShopierIstemci istemci, string metot, string yol, string dosyaAdi,
            KesifSonucu sonuc, IProgress<KesifSatiri> ilerleme, CancellationToken iptal)
        {
            if (iptal.IsCancellationRequested) { return null; }

            // Any method string other than exactly OPTIONS is sent as GET.
            ApiYanit yanit = metot == "OPTIONS" ? await istemci.OptionsAsync(yol, iptal).ConfigureAwait(false) : await istemci.GetAsync(yol, iptal).ConfigureAwait(false);

            // The note prefers the allowed-methods header, then the error text, then a shape
            // summary of the body, so a response carrying allowed methods shows them even if it
            // also has an error.
            string kisa = yanit.IzinliMetotlar != null ? "Allow: " + yanit.IzinliMetotlar : (yanit.Hata != null ? yanit.Hata : KisaOzet(yanit.Govde));
            var satir = new KesifSatiri { Metot = metot, Yol = yol, HttpKod = yanit.HttpKod, SureMs = yanit.SureMs, Not = kisa, DosyaAdi = dosyaAdi };
            sonuc.Satirlar.Add(satir);
            // Reported after the row is stored, once per completed request, so a progress bar
            // sized from the step estimates advances one step here.
            if (ilerleme != null) { ilerleme.Report(satir); }

            // Tam govde — panele degil diske. Iki surum: hamisi yerel, maskelisi paylasimlik.
            string ham = JsonConvert.SerializeObject(new
            {
                istek = metot + " " + yol,
                http = yanit.HttpKod,
                sureMs = yanit.SureMs,
                hata = yanit.Hata,
                basliklar = yanit.Basliklar,
                govde = GovdeyiAyristir(yanit.Govde)
            }, Formatting.Indented);

            // The true flag writes a UTF-8 byte order mark at the start of each file.
            var utf8 = new UTF8Encoding(true);
            File.WriteAllText(Path.Combine(_klasor, dosyaAdi + ".ham.json"), ham, utf8);
            // Masking runs on the whole serialised text, headers included, so the masked file
            // differs from the raw one only where Maskele's patterns match.
            File.WriteAllText(Path.Combine(_klasor, dosyaAdi + ".maskeli.json"), Maskele(ham), utf8);

            return yanit.Govde;
        }

        /// <summary>Yanitin ne oldugunu bir bakista anlatan kisa ozet.</summary>
        private static string KisaOzet(string govde)
        {
            // A blank body gets a fixed marker instead of an empty note.
            if (string.IsNullOrWhiteSpace(govde)) { return "(bos govde)"; }
            try
            {
                var t = Newtonsoft.Json.Linq.JToken.Parse(govde);
                // For a top-level array only its element count is shown.
                if (t is Newtonsoft.Json.Linq.JArray d) { return d.Count + " kayit (duz dizi)"; }
                if (t is Newtonsoft.Json.Linq.JObject o)
                {
                    var anahtarlar = new List<string>();
                    foreach (var p in o.Properties()) { anahtarlar.Add(p.Name); }
                    string sonuc = "anahtarlar: " + string.Join(", ", anahtarlar.ToArray(), 0, Math.Min(6, anahtarlar.Count));
                    if (anahtarlar.Count > 6) { sonuc += ", ..."; }
                    return sonuc;
                }
                // Skaler deger (tirnakli dize vb.) — ToString ile neyi dondurdugunu goster.
                return t.ToString();
            }
            catch
            {
                // Non-JSON text is flattened to one line and cut to 90 characters plus ..., so a
                // long HTML page stays a short note.
                string tekSatir = govde.Replace("\r", " ").Replace("\n", " ").Trim();
                return tekSatir.Length > 90 ? tekSatir.Substring(0, 90) + "..." : tekSatir;
            }
        }

        /// <summary>
        /// Builds the plain-text summary from the rows in request order and writes it as
        /// 00-OZET.txt, which sorts before every response file; returns its full path.
        /// </summary>
        private string OzetYaz(KesifSonucu sonuc)
        {
            var sb = new StringBuilder();
            sb.AppendLine("ShopierPanel — API kesif ozeti");
            sb.AppendLine("Tarih: " + DateTime.Now.ToString("dd.MM.yyyy HH:mm"));
            sb.AppendLine("Not: yalnizca GET ve OPTIONS istegi atildi, hicbir kayit degistirilmedi.");
            sb.AppendLine(new string('-', 78));
            foreach (var s in sonuc.Satirlar)
            {
                // Pads the method to 7 and the path to 44 characters left-aligned, and the code to
                // 4 and the time to 6 right-aligned; longer values are kept whole and push later
                // columns right.
                sb.AppendLine(string.Format("{0,-7} {1,-44} HTTP {2,-4} {3,6} ms  {4}",
                    s.Metot, s.Yol, s.HttpKod, s.SureMs, s.Not));
            }
            sb.AppendLine(new string('-', 78));
            // An empty header map leads to the fixed line saying no rate-limit header was seen.
            if (sonuc.LimitBasliklari.Count > 0)
            {
                sb.AppendLine("Hiz limiti basliklari:");
                foreach (var kv in sonuc.LimitBasliklari) { sb.AppendLine("  " + kv.Key + ": " + kv.Value); }
            }
            else
            {
                sb.AppendLine("Hiz limiti basligi gorulmedi — limit belgelenmemis, olcerek bulmak gerekecek.");
            }
            sb.AppendLine();
            // A null id prints as bulunamadi.
            sb.AppendLine("Ornek urun kimligi  : " + (sonuc.OrnekUrunId ?? "bulunamadi"));
            sb.AppendLine("Ornek siparis kimligi: " + (sonuc.OrnekSiparisId ?? "bulunamadi"));

            string yol = Path.Combine(_klasor, "00-OZET.txt");
            File.WriteAllText(yol, sb.ToString(), new UTF8Encoding(true));
            return yol;
        }

        /// <summary>Yaniti disk icin parse eder; JSON degilse metni kirpip dondurur.</summary>
        private static object GovdeyiAyristir(string govde)
        {
            // Blank bodies serialise as JSON null in the govde field.
            if (string.IsNullOrWhiteSpace(govde)) { return null; }
            // A parsed token is stored as nested JSON rather than an escaped string; text that
            // fails to parse stays a string, cut after 4000 characters with a marker.
            try { return Newtonsoft.Json.Linq.JToken.Parse(govde); }
            catch { return govde.Length > 4000 ? govde.Substring(0, 4000) + "...(kirpildi)" : govde; }
        }

        /// <summary>Listeden ilk kimligi cikarir.</summary>
        private static string KimlikBul(string govde)
        {
            if (string.IsNullOrWhiteSpace(govde)) { return null; }
            try
            {
                // Accepts a top-level array, or an object holding the array under one of the
                // listed keys, checked in order with the first array winning, or under similar
                // keys inside a data object.
                var t = Newtonsoft.Json.Linq.JToken.Parse(govde);
                Newtonsoft.Json.Linq.JArray kayitlar = t as Newtonsoft.Json.Linq.JArray;
                if (kayitlar == null && t is Newtonsoft.Json.Linq.JObject ko)
                {
                    foreach (string alan in new[] { "data", "products", "orders", "items", "results", "content" })
                    {
                        if (ko[alan] is Newtonsoft.Json.Linq.JArray d) { kayitlar = d; break; }
                    }
                    if (kayitlar == null && ko["data"] is Newtonsoft.Json.Linq.JObject o)
                    {
                        foreach (string alan in new[] { "items", "results", "products", "orders" })
                        {
                            if (o[alan] is Newtonsoft.Json.Linq.JArray d2) { kayitlar = d2; break; }
                        }
                    }
                }
                // An empty list, or a first element that is not an object, gives null; only the
                // first record is examined.
                if (kayitlar == null || kayitlar.Count == 0) { return null; }
                var ilkKayit = kayitlar[0] as Newtonsoft.Json.Linq.JObject;
                if (ilkKayit == null) { return null; }
                // The first present non-null field among the id names wins and is returned as its
                // text, e.g. {"data":{"items":[{"id":42}]}} gives 42.
                foreach (string alan in new[] { "id", "productId", "product_id", "orderId", "order_id" })
                {
                    var v = ilkKayit[alan];
                    if (v != null && v.Type != Newtonsoft.Json.Linq.JTokenType.Null) { return v.ToString(); }
                }
            }
            catch { }
            // Also reached on parse errors, since the empty catch swallows them, so a malformed
            // body only skips the requests that depend on the id.
            return null;
        }

        /// <summary>
        /// Yaniti paylasilabilir hale getirir: e-posta, telefon, kimlik numarasi, IBAN
        /// ve kisisel alanlarin metin degerleri maskelenir; alan yapisi korunur.
        /// </summary>
        public static string Maskele(string metin)
        {
            // Null or empty input is returned as is.
            if (string.IsNullOrEmpty(metin)) { return metin; }

            // E-posta.
            metin = System.Text.RegularExpressions.Regex.Replace(metin, @"[\w\.\-\+]+@[\w\-]+\.[\w\.\-]+", "eposta@ornek.com");

            // Cep telefonu numaralari.
            metin = System.Text.RegularExpressions.Regex.Replace(metin, @"(\+?9?0?[\s\-]?5\d{2}[\s\-]?\d{3}[\s\-]?\d{2}[\s\-]?\d{2})", "5000000000");

            // 11 haneli sayilar (TC kimlik numarasi).
            metin = System.Text.RegularExpressions.Regex.Replace(metin, @"\b\d{11}\b", "00000000000");

            // IBAN.
            metin = System.Text.RegularExpressions.Regex.Replace(metin, @"\bTR\d{24}\b", "TR000000000000000000000000");

            // Kisisel alanlarin metin degerleri anahtarlarina gore maskelenir.
            string[] kalemler = { "firstName", "lastName", "fullName", "surname", "buyerName", "accountHolder",
                "address", "addressLine", "billingAddress", "shippingAddress", "district", "city", "state",
                "postcode", "phone", "phoneNumber", "email", "tcId", "identityNumber", "nationalId",
                "note", "comment", "iban", "taxNumber", "taxOffice" };
            // Replacements run in order: emails, mobile numbers such as +90 555 123 45 67 (which
            // becomes 5000000000), 11-digit numbers, TR IBANs, then string values under the listed
            // keys. Key patterns match only quoted string values, so numbers and objects stay and
            // the JSON shape is unchanged.
            foreach (string kalem in kalemler)
            {
                metin = System.Text.RegularExpressions.Regex.Replace(metin,
                    "\"" + kalem + "\"\\s*:\\s*\"[^\"]*\"", "\"" + kalem + "\": \"(maskeli)\"",
                    System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            }

            return metin;
        }
    }
}
