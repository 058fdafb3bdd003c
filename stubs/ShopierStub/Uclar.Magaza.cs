/*
 * ShopierStub — platform REST API'sinin yerel yedeği (stand-in). Bu depodaki çağıranlardan
 * (ShopierServisi, ShopierIstemci, formlar) okunan davranışla yazıldı; gerçek API'nin kodu ya da
 * yayımlanmış bir sürümü kullanılmadı.
 *
 * Bu dosya: indirimler, varyasyonlar ve seçenekleri, webhooklar, dükkan ayarları ve sahibi.
 *  - İndirim kodu gövdesi IndirimKoduFormu'ndan, otomatik indirim gövdesi
 *    OtomatikIndirimFormu'ndan; POST gövdeyi id ve dateCreated ile saklar, PUT üst düzey alanları
 *    yazar.
 *  - Varyasyon gövdesi {title}, seçenek gövdesi {variationId, title} (PUT'ta yalnız title).
 *    Varyasyon silinince seçenekleri de silinir.
 *  - PUT v1/shop/settings yalnızca gönderilen alanları yazar (DukkanAyariGuncelleme) ve ayarların
 *    tamamını döner; shortName ve url salt okunurdur.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace ShopierStub
{
    internal partial class Uclar
    {
        private static readonly HashSet<string> KayitSaltOkunur = new HashSet<string>(StringComparer.Ordinal)
        {
            "id", "dateCreated", "numUsed"
        };

        /// <summary>İndirim kodu ve otomatik indirim POST'u: gövde yeni kimlik ve tarihle saklanır.</summary>
        private JObject IndirimEkle(JArray liste, string tur, JObject govde)
        {
            JObject kayit = new JObject { { "id", _depo.YeniKimlik(tur, liste) } };
            foreach (JProperty p in govde.Properties())
                if (!KayitSaltOkunur.Contains(p.Name)) kayit[p.Name] = p.Value.DeepClone();
            kayit["dateCreated"] = Depo.Simdi();
            liste.Add(kayit);
            return kayit;
        }

        private static Yanit IndirimGuncelle(JObject kayit, JObject govde)
        {
            Birlestir(kayit, govde, KayitSaltOkunur);
            return Yanit.Tamam(kayit.DeepClone());
        }

        // ------------------------------------------------------------------ indirim kodları

        public Yanit IndirimKodlariListele(Istek istek)
        {
            return Sayfala(istek, _depo.IndirimKodlari);
        }

        public Yanit IndirimKoduOlustur(Istek istek)
        {
            JObject govde = istek.GovdeNesnesi();
            IndirimKoduDenetle(govde, null);
            JObject kod = IndirimEkle(_depo.IndirimKodlari, "indirimKodlari", govde);
            kod["numUsed"] = 0;
            return Yanit.Tamam(kod.DeepClone(), 201);
        }

        public Yanit IndirimKoduGuncelle(Istek istek)
        {
            JObject kod = Gerekli(_depo.IndirimKodlari, istek.Degisken("id"), "İndirim kodu");
            JObject govde = istek.GovdeNesnesi();
            IndirimKoduDenetle(govde, kod);
            return IndirimGuncelle(kod, govde);
        }

        public Yanit IndirimKoduSil(Istek istek)
        {
            return Sil(_depo.IndirimKodlari, istek.Degisken("id"), "İndirim kodu");
        }

        private void IndirimKoduDenetle(JObject govde, JObject mevcut)
        {
            bool yeni = mevcut == null;
            if (yeni || govde["code"] != null)
            {
                string metin = GerekliMetin(govde, "code");
                bool kullaniliyor = _depo.IndirimKodlari.OfType<JObject>().Any(k => k != mevcut
                    && string.Equals(Depo.Metin(k["code"]), metin, StringComparison.OrdinalIgnoreCase));
                if (kullaniliyor) throw new UcHatasi(409, "kodKullaniliyor", "Bu indirim kodu zaten var: " + metin);
            }
            KumedenOlmali(govde, "type", yeni, "amount", "percent");
            string tip = Depo.Metin(govde["type"]) ?? (mevcut != null ? Depo.Metin(mevcut["type"]) : null);
            if (yeni) TutarOlmali(govde, tip == "percent" ? "percentOff" : "amountOff", true);
            TutarOlmali(govde, "percentOff", false);
            TutarOlmali(govde, "amountOff", false);
            TutarOlmali(govde, "amountMinimum", false);
            AdetOlmali(govde, "numAvailable");
            TarihOlmali(govde, "expiresAt");
        }

        // ------------------------------------------------------------------ otomatik indirimler

        public Yanit OtomatikIndirimleriListele(Istek istek)
        {
            return Sayfala(istek, _depo.OtomatikIndirimler);
        }

        public Yanit OtomatikIndirimOlustur(Istek istek)
        {
            JObject govde = istek.GovdeNesnesi();
            OtomatikIndirimDenetle(govde, null);
            return Yanit.Tamam(IndirimEkle(_depo.OtomatikIndirimler, "otomatikIndirimler", govde).DeepClone(), 201);
        }

        public Yanit OtomatikIndirimGuncelle(Istek istek)
        {
            JObject indirim = Gerekli(_depo.OtomatikIndirimler, istek.Degisken("id"), "Otomatik indirim");
            JObject govde = istek.GovdeNesnesi();
            OtomatikIndirimDenetle(govde, indirim);
            return IndirimGuncelle(indirim, govde);
        }

        public Yanit OtomatikIndirimSil(Istek istek)
        {
            return Sil(_depo.OtomatikIndirimler, istek.Degisken("id"), "Otomatik indirim");
        }

        private void OtomatikIndirimDenetle(JObject govde, JObject mevcut)
        {
            bool yeni = mevcut == null;
            if (yeni || govde["title"] != null) GerekliMetin(govde, "title", "bosBaslik");
            KumedenOlmali(govde, "scope", yeni, "all", "selectedProducts", "selectedCategories");
            KumedenOlmali(govde, "type", yeni, "amount", "percent");
            KumedenOlmali(govde, "requirement", false, "amount", "quantity");
            string tip = Depo.Metin(govde["type"]) ?? (mevcut != null ? Depo.Metin(mevcut["type"]) : null);
            if (yeni) TutarOlmali(govde, tip == "percent" ? "percentOff" : "amountOff", true);
            TutarOlmali(govde, "percentOff", false);
            TutarOlmali(govde, "amountOff", false);
            TutarOlmali(govde, "amountMinimum", false);
            AdetOlmali(govde, "quantityMinimum");
            TarihOlmali(govde, "startsAt");
            TarihOlmali(govde, "expiresAt");

            DateTimeOffset? bas = Depo.TarihCoz(Depo.Metin(govde["startsAt"]) ?? (mevcut != null ? Depo.Metin(mevcut["startsAt"]) : null));
            DateTimeOffset? bit = Depo.TarihCoz(Depo.Metin(govde["expiresAt"]) ?? (mevcut != null ? Depo.Metin(mevcut["expiresAt"]) : null));
            if (bas.HasValue && bit.HasValue && bit.Value < bas.Value)
                throw new UcHatasi(400, "gecersizTarih", "Bitiş tarihi başlangıçtan önce olamaz.");

            // Seçili kapsamda kimlikler dolu olmalı ve depoda bulunmalı.
            string kapsam = Depo.Metin(govde["scope"]) ?? (mevcut != null ? Depo.Metin(mevcut["scope"]) : null);
            KimlikleriDenetle(govde, "productIds", _depo.Urunler, "Ürün", kapsam == "selectedProducts" && govde["scope"] != null);
            KimlikleriDenetle(govde, "categoryIds", _depo.Kategoriler, "Kategori", kapsam == "selectedCategories" && govde["scope"] != null);
        }

        private static void KimlikleriDenetle(JObject govde, string alan, JArray depo, string ad, bool zorunlu)
        {
            JToken t = govde[alan];
            if (t == null)
            {
                if (zorunlu) throw new UcHatasi(400, "eksikAlan", "Seçili kapsam için \"" + alan + "\" gerekli.");
                return;
            }
            List<string> idler = KimlikListesi(t, alan);
            if (zorunlu && idler.Count == 0)
                throw new UcHatasi(400, "eksikAlan", "Seçili kapsam için \"" + alan + "\" boş olamaz.");
            foreach (string id in idler)
                if (Depo.Bul(depo, "id", id) == null) throw new UcHatasi(400, "bulunamadi", ad + " bulunamadı: " + id);
        }

        // ------------------------------------------------------------------ varyasyonlar

        public Yanit VaryasyonlariListele(Istek istek)
        {
            return Sayfala(istek, _depo.Varyasyonlar);
        }

        public Yanit VaryasyonGetir(Istek istek)
        {
            return Yanit.Tamam(Gerekli(_depo.Varyasyonlar, istek.Degisken("id"), "Varyasyon").DeepClone());
        }

        public Yanit VaryasyonOlustur(Istek istek)
        {
            return BaslikliEkle(istek, _depo.Varyasyonlar, "varyasyonlar");
        }

        public Yanit VaryasyonGuncelle(Istek istek)
        {
            return BaslikGuncelle(istek, _depo.Varyasyonlar, "Varyasyon");
        }

        public Yanit VaryasyonSil(Istek istek)
        {
            string id = istek.Degisken("id");
            Yanit y = Sil(_depo.Varyasyonlar, id, "Varyasyon");
            foreach (JObject s in _depo.Secimler.OfType<JObject>().Where(s => Depo.Metin(s["variationId"]) == id).ToList())
                s.Remove();
            return y;
        }

        // ------------------------------------------------------------------ seçenekler

        public Yanit SecimleriListele(Istek istek)
        {
            return Sayfala(istek, Suz(_depo.Secimler, istek, "variationId", "variationId"));
        }

        public Yanit SecimGetir(Istek istek)
        {
            return Yanit.Tamam(Gerekli(_depo.Secimler, istek.Degisken("id"), "Seçenek").DeepClone());
        }

        public Yanit SecimOlustur(Istek istek)
        {
            JObject govde = istek.GovdeNesnesi();
            string varyasyonId = GerekliMetin(govde, "variationId", "varyasyonYok");
            if (Depo.Bul(_depo.Varyasyonlar, "id", varyasyonId) == null)
                throw new UcHatasi(400, "varyasyonYok", "Varyasyon bulunamadı: " + varyasyonId);
            string baslik = GerekliMetin(govde, "title", "bosBaslik").Trim();
            JObject secim = new JObject
            {
                { "id", _depo.YeniKimlik("secimler", _depo.Secimler) },
                { "title", baslik },
                { "variationId", varyasyonId },
                { "placement", SonrakiYerlesim(_depo.Secimler, s => Depo.Metin(s["variationId"]) == varyasyonId) }
            };
            _depo.Secimler.Add(secim);
            return Yanit.Tamam(secim.DeepClone(), 201);
        }

        public Yanit SecimGuncelle(Istek istek)
        {
            JObject secim = Gerekli(_depo.Secimler, istek.Degisken("id"), "Seçenek");
            secim["title"] = GerekliMetin(istek.GovdeNesnesi(), "title", "bosBaslik").Trim();
            return Yanit.Tamam(secim.DeepClone());
        }

        public Yanit SecimSil(Istek istek)
        {
            return Sil(_depo.Secimler, istek.Degisken("id"), "Seçenek");
        }

        // ------------------------------------------------------------------ webhooklar ve dükkan

        public Yanit WebhooklariListele(Istek istek)
        {
            return Sayfala(istek, _depo.Webhooklar);
        }

        public Yanit DukkanSahibiGetir(Istek istek)
        {
            return Yanit.Tamam(_depo.DukkanSahibi.DeepClone());
        }

        public Yanit DukkanAyariGetir(Istek istek)
        {
            return Yanit.Tamam(_depo.DukkanAyari.DeepClone());
        }

        /// <summary>DukkanAyariGuncelleme'nin alanları ve türleri.</summary>
        private static readonly Dictionary<string, JTokenType> AyarAlanlari = new Dictionary<string, JTokenType>(StringComparer.Ordinal)
        {
            { "title", JTokenType.String },
            { "slogan", JTokenType.String },
            { "announcement", JTokenType.String },
            { "orderConfirmationText", JTokenType.String },
            { "email", JTokenType.String },
            { "phone", JTokenType.String },
            { "public", JTokenType.Boolean },
            { "cart", JTokenType.Boolean },
            { "filter", JTokenType.Boolean },
            { "mobileList", JTokenType.String },
            { "showOutOfStock", JTokenType.Boolean },
            { "language", JTokenType.String },
            { "vacationMode", JTokenType.Boolean }
        };

        public Yanit DukkanAyariGuncelle(Istek istek)
        {
            JObject govde = istek.GovdeNesnesi();
            if (!govde.Properties().Any())
                throw new UcHatasi(400, "bosGovde", "Güncellenecek alan gönderilmedi.");
            foreach (JProperty p in govde.Properties())
            {
                JTokenType tur;
                if (!AyarAlanlari.TryGetValue(p.Name, out tur))
                    throw new UcHatasi(400, "desteklenmeyenAlan", "Bu ayar değiştirilemez: " + p.Name);
                if (p.Value.Type != tur)
                    throw new UcHatasi(400, "gecersizDeger", "\"" + p.Name + "\" " + (tur == JTokenType.Boolean ? "true ya da false" : "bir metin") + " olmalı.");
            }
            KumedenOlmali(govde, "mobileList", false, "singleColumn", "doubleColumn");
            KumedenOlmali(govde, "language", false, "TR", "EN");

            foreach (JProperty p in govde.Properties())
                _depo.DukkanAyari[p.Name] = p.Value.DeepClone();
            return Yanit.Tamam(_depo.DukkanAyari.DeepClone());
        }
    }
}
