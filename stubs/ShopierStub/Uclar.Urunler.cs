/*
 * ShopierStub — platform REST API'sinin yerel yedeği (stand-in). Bu depodaki çağıranlardan
 * (ShopierServisi, ShopierIstemci, formlar) okunan davranışla yazıldı; gerçek API'nin kodu ya da
 * yayımlanmış bir sürümü kullanılmadı.
 *
 * Bu dosya: ürün ve kategori uçları.
 *  - GET v1/products: sayfalı liste ve ETag. Etiket bütün ürünlerin yanıttaki halinden ve sayfa
 *    parametrelerinden hesaplanır, böylece herhangi bir ürün (ya da ürünlerde görünen bir
 *    kategori) değişince değişir. If-None-Match eşleşirse 304, gövdesiz; sayfalama başlıkları
 *    yine gönderilir (SenkronServisi toplam sayfayı 304'ten de okuyor).
 *  - POST v1/products: UrunFormu / içe aktarma gövdesi; id, dateCreated, dateUpdated, url ve
 *    stockQuantity'den stockStatus eklenir. Başlık, fiyat ve 1-5 görsel gerekli (formlar da bunu
 *    söylüyor).
 *  - PUT v1/products/{id}: gönderilen üst düzey alanlar yazılır, gönderilmeyenler kalır
 *    (YazmaTestiServisi tam bunu ölçüyor). Salt okunur alanlar (YazilabilirAlanlar.SaltOkunur)
 *    atlanır; priceData'nın gönderilen alt alanları yazılır, indirim ve kargo fiyatı kalır; para
 *    birimi değiştirilemez. "variants" VaryantFormu'nun gövdesidir: her varyant
 *    selectionId kümesiyle mevcut varyanta eşlenip gönderilen alanlar onun üstüne yazılır.
 *  - Kategoriler ürünlerde {categoryId} olarak gönderilir, {id,title,placement} olarak okunur;
 *    başlık ve sıra okunurken kategori deposundan alınır.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ShopierStub
{
    internal partial class Uclar
    {
        /// <summary>İstemcinin YazilabilirAlanlar.SaltOkunur listesiyle aynı.</summary>
        private static readonly HashSet<string> UrunSaltOkunur = new HashSet<string>(StringComparer.Ordinal)
        {
            "id", "url", "dateCreated", "dateUpdated", "stockStatus", "placementScore"
        };

        // ------------------------------------------------------------------ ürünler

        public Yanit UrunleriListele(Istek istek)
        {
            List<JObject> gorunum = _depo.Urunler.OfType<JObject>().Select(UrunGorunumu).ToList();
            Yanit y = Sayfala(istek, gorunum);

            string etiket = UrunEtiketi(gorunum, istek);
            y.Basliklar["ETag"] = etiket;
            if (EtiketUyar(istek.IfNoneMatch, etiket))
            {
                y.Kod = 304;
                y.Govde = null;
            }
            return y;
        }

        public Yanit UrunGetir(Istek istek)
        {
            return Yanit.Tamam(UrunGorunumu(Gerekli(_depo.Urunler, istek.Degisken("id"), "Ürün")));
        }

        public Yanit UrunOlustur(Istek istek)
        {
            JObject govde = istek.GovdeNesnesi();
            UrunGovdesiniDenetle(govde, null);

            string id = _depo.YeniKimlik("urunler", _depo.Urunler);
            string simdi = Depo.Simdi();
            JObject urun = new JObject { { "id", id } };
            foreach (JProperty p in govde.Properties())
            {
                if (!UrunSaltOkunur.Contains(p.Name)) AlaniYaz(urun, p);
            }
            JObject fiyat = (JObject)urun["priceData"];
            if (fiyat["currency"] == null) fiyat["currency"] = "TRY";
            if (urun["stockQuantity"] == null) urun["stockQuantity"] = 0;
            urun["stockStatus"] = StokDurumu(urun["stockQuantity"]);
            urun["dateCreated"] = simdi;
            urun["dateUpdated"] = simdi;
            string kok = Depo.Metin(_depo.DukkanAyari["url"]);
            if (!string.IsNullOrEmpty(kok)) urun["url"] = kok.TrimEnd('/') + "/" + id;

            _depo.Urunler.Add(urun);
            return Yanit.Tamam(UrunGorunumu(urun), 201);
        }

        public Yanit UrunGuncelle(Istek istek)
        {
            JObject urun = Gerekli(_depo.Urunler, istek.Degisken("id"), "Ürün");
            JObject govde = istek.GovdeNesnesi();
            if (!govde.Properties().Any(p => !UrunSaltOkunur.Contains(p.Name)))
                throw new UcHatasi(400, "bosGovde", "Güncellenecek alan gönderilmedi.");
            UrunGovdesiniDenetle(govde, urun);

            // Değişiklik bir kopyada yapılır; varyantlarda geç fark edilen bir hata ürünü yarım
            // güncellenmiş bırakmasın.
            JObject yeni = (JObject)urun.DeepClone();
            foreach (JProperty p in govde.Properties())
            {
                if (!UrunSaltOkunur.Contains(p.Name)) AlaniYaz(yeni, p);
            }
            if (govde["stockQuantity"] != null) yeni["stockStatus"] = StokDurumu(yeni["stockQuantity"]);
            yeni["dateUpdated"] = Depo.Simdi();
            urun.Replace(yeni);
            return Yanit.Tamam(UrunGorunumu(yeni));
        }

        public Yanit UrunSil(Istek istek)
        {
            return Sil(_depo.Urunler, istek.Degisken("id"), "Ürün");
        }

        /// <summary>Bir gövde alanını ürüne yazar; medya, kategori, fiyat ve varyantları düzenler.</summary>
        private void AlaniYaz(JObject urun, JProperty p)
        {
            switch (p.Name)
            {
                case "media":
                    urun["media"] = MedyaKur(urun["media"] as JArray, (JArray)p.Value);
                    break;
                case "categories":
                    // Yalnızca kimlik saklanır; başlık ve sıra okunurken kategoriden gelir.
                    urun["categories"] = new JArray(((JArray)p.Value).OfType<JObject>()
                        .Select(k => new JObject { { "id", KategoriKimligi(k) } }));
                    break;
                case "priceData":
                    // Fiyat bloğunun gönderilen alt alanları yazılır, ötekiler (indirim, kargo
                    // fiyatı) kalır: istemci fiyat değişiminde yalnız currency ve price gönderiyor
                    // (YazilabilirAlanlar.FiyatAltAlanlari).
                    JObject fiyat = urun["priceData"] as JObject;
                    if (fiyat == null)
                    {
                        fiyat = new JObject();
                        urun["priceData"] = fiyat;
                    }
                    foreach (JProperty alt in ((JObject)p.Value).Properties()) fiyat[alt.Name] = alt.Value.DeepClone();
                    break;
                case "variants":
                    urun["variants"] = VaryantlariKur(urun["variants"] as JArray, (JArray)p.Value);
                    break;
                default:
                    urun[p.Name] = p.Value.DeepClone();
                    break;
            }
        }

        /// <summary>
        /// Ürün gövdesini denetler. <paramref name="mevcut"/> null ise oluşturmadır ve başlık,
        /// fiyat ve görseller zorunludur.
        /// </summary>
        private void UrunGovdesiniDenetle(JObject govde, JObject mevcut)
        {
            bool yeni = mevcut == null;
            if (yeni || govde["title"] != null) GerekliMetin(govde, "title", "bosBaslik");
            KumedenOlmali(govde, "type", false, "physical", "digital");
            KumedenOlmali(govde, "shippingPayer", false, "buyerPays", "sellerPays");
            AdetOlmali(govde, "stockQuantity");
            AdetOlmali(govde, "dispatchDuration");
            foreach (string alan in new[] { "customListing", "singleOption" })
            {
                JToken t = govde[alan];
                if (t != null && t.Type != JTokenType.Boolean)
                    throw new UcHatasi(400, "gecersizDeger", "\"" + alan + "\" true ya da false olmalı.");
            }

            JToken fiyatT = govde["priceData"];
            if (yeni && fiyatT == null)
                throw new UcHatasi(400, "eksikAlan", "\"priceData\" alanı gerekli.");
            if (fiyatT != null)
            {
                JObject fiyat = fiyatT as JObject;
                if (fiyat == null) throw new UcHatasi(400, "gecersizDeger", "\"priceData\" bir nesne olmalı.");
                TutarOlmali(fiyat, "price", true);
                TutarOlmali(fiyat, "discountedPrice", false);
                TutarOlmali(fiyat, "shippingPrice", false);
                string yeniPara = Depo.Metin(fiyat["currency"]);
                string eskiPara = mevcut != null && mevcut["priceData"] != null ? Depo.Metin(mevcut["priceData"]["currency"]) : null;
                if (yeniPara != null && eskiPara != null && yeniPara != eskiPara)
                    throw new UcHatasi(400, "paraBirimiDegismez", "Ürünün para birimi yalnızca oluştururken seçilir (" + eskiPara + ").");
            }

            JToken medyaT = govde["media"];
            if (yeni && medyaT == null)
                throw new UcHatasi(400, "gorselGerekli", "Ürün en az bir görselle oluşturulur.");
            if (medyaT != null)
            {
                JArray medya = medyaT as JArray;
                if (medya == null || medya.Count == 0)
                    throw new UcHatasi(400, "gorselGerekli", "Ürünün en az bir görseli olmalı.");
                if (medya.Count > 5)
                    throw new UcHatasi(400, "gorselSiniri", "Ürün başına en fazla 5 görsel olabilir; " + medya.Count + " gönderildi.");
                foreach (JToken m in medya)
                {
                    JObject mo = m as JObject;
                    if (mo == null || string.IsNullOrWhiteSpace(Depo.Metin(mo["url"])))
                        throw new UcHatasi(400, "gecersizDeger", "Her görselin bir \"url\" alanı olmalı.");
                }
            }

            JToken kategoriT = govde["categories"];
            if (kategoriT != null)
            {
                JArray kategoriler = kategoriT as JArray;
                if (kategoriler == null) throw new UcHatasi(400, "gecersizDeger", "\"categories\" bir dizi olmalı.");
                foreach (JToken k in kategoriler)
                {
                    string kid = k is JObject ? KategoriKimligi((JObject)k) : null;
                    if (kid == null) throw new UcHatasi(400, "gecersizDeger", "Her kategori {\"categoryId\": \"...\"} biçiminde olmalı.");
                    if (Depo.Bul(_depo.Kategoriler, "id", kid) == null)
                        throw new UcHatasi(400, "kategoriYok", "Kategori bulunamadı: " + kid);
                }
            }

            JToken varyantT = govde["variants"];
            if (varyantT != null && !(varyantT is JArray))
                throw new UcHatasi(400, "gecersizDeger", "\"variants\" bir dizi olmalı.");
        }

        private static string KategoriKimligi(JObject k)
        {
            return Depo.Metin(k["categoryId"]) ?? Depo.Metin(k["id"]);
        }

        private static string StokDurumu(JToken adet)
        {
            return adet != null && adet.Type == JTokenType.Integer && (long)adet > 0 ? "inStock" : "outOfStock";
        }

        /// <summary>
        /// Görsel listesini kurar: aynı adresli eski görselin kimliği korunur, yenilere kimlik
        /// verilir, eksik tür "image", eksik sıra listedeki konum olur.
        /// </summary>
        private JArray MedyaKur(JArray eski, JArray gelen)
        {
            JArray sonuc = new JArray();
            int sira = 0;
            foreach (JObject g in gelen.OfType<JObject>())
            {
                sira++;
                JObject m = (JObject)g.DeepClone();
                string url = Depo.Metin(m["url"]);
                if (m["id"] == null)
                {
                    JObject ayni = eski != null ? Depo.Bul(eski, "url", url) : null;
                    m["id"] = ayni != null && ayni["id"] != null ? ayni["id"].DeepClone() : YeniMedyaKimligi();
                }
                if (m["type"] == null) m["type"] = "image";
                if (m["placement"] == null) m["placement"] = sira;
                sonuc.Add(m);
            }
            return sonuc;
        }

        private string YeniMedyaKimligi()
        {
            // İlk çağrıda bütün ürün ve varyant görselleri taranır; sonra sayaç ilerler.
            JArray hepsi = new JArray();
            foreach (JObject u in _depo.Urunler.OfType<JObject>())
            {
                foreach (JToken m in (u["media"] as JArray ?? new JArray())) hepsi.Add(m);
                foreach (JToken v in (u["variants"] as JArray ?? new JArray()))
                    foreach (JToken m in (v["media"] as JArray ?? new JArray())) hepsi.Add(m);
            }
            return _depo.YeniKimlik("medya", hepsi);
        }

        /// <summary>
        /// VaryantFormu gövdesindeki varyant listesini kurar. Her varyant selectionId kümesiyle
        /// (sırasız) eski varyanta eşlenir ve gönderilen alanlar onun üstüne yazılır; gönderilmeyen
        /// varyant listeden çıkar. Varyasyon ve seçenek adları seçenek deposundan doldurulur.
        /// Bir varyant "primary": true ile gelirse ötekilerin işareti kalkar.
        /// </summary>
        private JArray VaryantlariKur(JArray eski, JArray gelen)
        {
            bool birincilGeldi = gelen.OfType<JObject>().Any(v => v["primary"] != null && v["primary"].Type == JTokenType.Boolean && (bool)v["primary"]);
            HashSet<string> gorulen = new HashSet<string>(StringComparer.Ordinal);
            JArray sonuc = new JArray();
            foreach (JToken t in gelen)
            {
                JObject g = t as JObject;
                if (g == null) throw new UcHatasi(400, "gecersizDeger", "Her varyant bir nesne olmalı.");
                List<string> secimIdleri = KimlikListesi(g["selectionId"], "variants[].selectionId");
                if (secimIdleri.Count == 0)
                    throw new UcHatasi(400, "gecersizDeger", "Her varyantın en az bir selectionId'si olmalı.");
                string anahtar = Anahtar(secimIdleri);
                if (!gorulen.Add(anahtar))
                    throw new UcHatasi(400, "tekrarlananVaryant", "Aynı kombinasyon iki kez gönderildi: " + anahtar);
                if (g["priceData"] != null)
                {
                    JObject fiyat = g["priceData"] as JObject;
                    if (fiyat == null) throw new UcHatasi(400, "gecersizDeger", "Varyantın \"priceData\" alanı bir nesne olmalı.");
                    TutarOlmali(fiyat, "price", true);
                }
                AdetOlmali(g, "stockQuantity");

                JObject onceki = eski == null ? null : eski.OfType<JObject>().FirstOrDefault(v =>
                    v["selectionId"] is JArray && Anahtar(((JArray)v["selectionId"]).Select(Depo.Metin)) == anahtar);
                JObject varyant = onceki != null ? (JObject)onceki.DeepClone() : new JObject();
                foreach (JProperty p in g.Properties())
                {
                    // Fiyat bloğu üründeki gibi alt alan alan yazılır.
                    if (p.Name == "priceData" && varyant["priceData"] is JObject)
                        foreach (JProperty alt in ((JObject)p.Value).Properties()) varyant["priceData"][alt.Name] = alt.Value.DeepClone();
                    else
                        varyant[p.Name] = p.Value.DeepClone();
                }

                AdlariDoldur(varyant, secimIdleri, onceki == null);
                if (g["stockQuantity"] != null || varyant["stockStatus"] == null)
                    varyant["stockStatus"] = StokDurumu(varyant["stockQuantity"]);
                if (birincilGeldi && g["primary"] == null) varyant["primary"] = false;
                sonuc.Add(varyant);
            }
            return sonuc;
        }

        /// <summary>Varyantın variationId / variationTitle / selectionTitle listelerini doldurur.</summary>
        private void AdlariDoldur(JObject varyant, List<string> secimIdleri, bool yeniVaryant)
        {
            JArray varyasyonIdleri = new JArray(), varyasyonAdlari = new JArray(), secimAdlari = new JArray();
            foreach (string sid in secimIdleri)
            {
                JObject secim = Depo.Bul(_depo.Secimler, "id", sid);
                if (secim == null)
                {
                    // Eski varyantın bilinmeyen seçeneği olduğu gibi kalır; yenisi reddedilir.
                    if (yeniVaryant) throw new UcHatasi(400, "secimYok", "Seçenek bulunamadı: " + sid);
                    return;
                }
                string vid = Depo.Metin(secim["variationId"]);
                JObject varyasyon = Depo.Bul(_depo.Varyasyonlar, "id", vid);
                varyasyonIdleri.Add(vid);
                varyasyonAdlari.Add(varyasyon != null ? varyasyon["title"].DeepClone() : JValue.CreateNull());
                secimAdlari.Add(secim["title"].DeepClone());
            }
            varyant["variationId"] = varyasyonIdleri;
            varyant["variationTitle"] = varyasyonAdlari;
            varyant["selectionTitle"] = secimAdlari;
        }

        private static string Anahtar(IEnumerable<string> secimIdleri)
        {
            List<string> kopya = secimIdleri.ToList();
            kopya.Sort(StringComparer.Ordinal);
            return string.Join("+", kopya);
        }

        /// <summary>Ürünün yanıttaki hali: kategoriler depodan çözülür, bilinmeyenler düşer.</summary>
        private JObject UrunGorunumu(JObject urun)
        {
            JObject kopya = (JObject)urun.DeepClone();
            JArray kategoriler = kopya["categories"] as JArray;
            if (kategoriler != null)
            {
                JArray cozulmus = new JArray();
                foreach (JObject k in kategoriler.OfType<JObject>())
                {
                    JObject kategori = Depo.Bul(_depo.Kategoriler, "id", KategoriKimligi(k));
                    if (kategori != null) cozulmus.Add(kategori.DeepClone());
                }
                kopya["categories"] = cozulmus;
            }
            return kopya;
        }

        /// <summary>Bütün ürünlerin yanıttaki hali ve sayfa parametrelerinden SHA-1 etiketi.</summary>
        private static string UrunEtiketi(List<JObject> gorunum, Istek istek)
        {
            StringBuilder sb = new StringBuilder();
            foreach (JObject u in gorunum) sb.Append(u.ToString(Formatting.None)).Append('\n');
            sb.Append(istek.SorguDegeri("limit")).Append('|').Append(istek.SorguDegeri("page")).Append('|').Append(istek.SorguDegeri("sort"));
            using (SHA1 sha = SHA1.Create())
            {
                byte[] ozet = sha.ComputeHash(Encoding.UTF8.GetBytes(sb.ToString()));
                return "\"" + BitConverter.ToString(ozet).Replace("-", "").ToLowerInvariant() + "\"";
            }
        }

        /// <summary>If-None-Match başlığındaki etiketlerden biri (ya da *) eşleşiyor mu; W/ öneki yok sayılır.</summary>
        private static bool EtiketUyar(string ifNoneMatch, string etiket)
        {
            if (string.IsNullOrWhiteSpace(ifNoneMatch)) return false;
            foreach (string parca in ifNoneMatch.Split(','))
            {
                string e = parca.Trim();
                if (e == "*") return true;
                if (e.StartsWith("W/", StringComparison.Ordinal)) e = e.Substring(2);
                if (e == etiket) return true;
            }
            return false;
        }

        // ------------------------------------------------------------------ kategoriler

        public Yanit KategorileriListele(Istek istek)
        {
            return Sayfala(istek, _depo.Kategoriler);
        }

        public Yanit KategoriOlustur(Istek istek)
        {
            return BaslikliEkle(istek, _depo.Kategoriler, "kategoriler");
        }

        public Yanit KategoriGuncelle(Istek istek)
        {
            return BaslikGuncelle(istek, _depo.Kategoriler, "Kategori");
        }

        public Yanit KategoriSil(Istek istek)
        {
            string id = istek.Degisken("id");
            Yanit y = Sil(_depo.Kategoriler, id, "Kategori");
            // Ürünlerdeki bağlar da kalkar.
            foreach (JObject urun in _depo.Urunler.OfType<JObject>())
            {
                JArray kategoriler = urun["categories"] as JArray;
                if (kategoriler == null) continue;
                foreach (JObject k in kategoriler.OfType<JObject>().Where(k => KategoriKimligi(k) == id).ToList()) k.Remove();
            }
            return y;
        }
    }
}
