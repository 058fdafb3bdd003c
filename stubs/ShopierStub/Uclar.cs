/*
 * ShopierStub — platform REST API'sinin yerel yedeği (stand-in). Bu depodaki çağıranlardan
 * (ShopierServisi, ShopierIstemci, formlar) okunan davranışla yazıldı; gerçek API'nin kodu ya da
 * yayımlanmış bir sürümü kullanılmadı.
 *
 * Bu dosya: uç işleyicilerinin ortak parçaları. Listeler çıplak JSON dizisi olarak döner;
 * "limit" (1-50) ve "page" (1'den başlar) ile sayfalanır, sort=dateDesc en yeniyi öne alır ve her
 * liste yanıtına SayfaBilgisi.BasliklardanOku'nun okuduğu X-Total-Pages / X-Total-Count
 * başlıkları eklenir. Limit verilmeyen listeler (kategoriler, webhooklar gibi istemcinin
 * sayfalamadığı uçlar) tek sayfada tamamı olarak döner. İşleyiciler depo kilidi altında çağrılır.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace ShopierStub
{
    internal partial class Uclar
    {
        private readonly Depo _depo;

        public Uclar(Depo depo)
        {
            _depo = depo;
        }

        // ------------------------------------------------------------------ sayfalama

        /// <summary>
        /// Kayıtları sorgudaki sort/limit/page ile keser, dizi ve sayfalama başlıklarıyla döner.
        /// Geçersiz limit, sayfa ya da sıralama 400 alır.
        /// </summary>
        private static Yanit Sayfala(Istek istek, IEnumerable<JToken> kayitlar)
        {
            List<JToken> liste = kayitlar.ToList();

            string siralama = istek.SorguDegeri("sort");
            if (!string.IsNullOrEmpty(siralama))
            {
                if (siralama != "dateDesc")
                    throw new UcHatasi(400, "gecersizSiralama", "Desteklenen sıralama: dateDesc.");
                // OrderByDescending kararlıdır; aynı tarihli kayıtlar depodaki sırayı korur.
                liste = liste.OrderByDescending(Depo.OlusturmaTarihi).ToList();
            }

            int toplam = liste.Count;
            string limitMetni = istek.SorguDegeri("limit");
            string sayfaMetni = istek.SorguDegeri("page");
            int limit, sayfa = 1;
            if (limitMetni == null)
            {
                limit = Math.Max(1, toplam);
            }
            else if (!int.TryParse(limitMetni, NumberStyles.None, CultureInfo.InvariantCulture, out limit) || limit < 1 || limit > 50)
            {
                throw new UcHatasi(400, "gecersizLimit", "limit 1 ile 50 arasında bir tam sayı olmalı.");
            }
            if (sayfaMetni != null
                && (!int.TryParse(sayfaMetni, NumberStyles.None, CultureInfo.InvariantCulture, out sayfa) || sayfa < 1))
            {
                throw new UcHatasi(400, "gecersizSayfa", "page 1 ya da daha büyük bir tam sayı olmalı.");
            }

            int toplamSayfa = (toplam + limit - 1) / limit;
            JArray dizi = new JArray();
            long bas = (long)(sayfa - 1) * limit;
            for (long i = bas; i < toplam && i < bas + limit; i++)
                dizi.Add(liste[(int)i].DeepClone());

            Yanit y = Yanit.Tamam(dizi);
            y.Basliklar["X-Total-Count"] = toplam.ToString(CultureInfo.InvariantCulture);
            y.Basliklar["X-Total-Pages"] = toplamSayfa.ToString(CultureInfo.InvariantCulture);
            return y;
        }

        /// <summary>Sorgudaki alanı verilmişse kayıtları o değere göre süzer.</summary>
        private static IEnumerable<JToken> Suz(IEnumerable<JToken> kayitlar, Istek istek, string parametre, string alan)
        {
            string deger = istek.SorguDegeri(parametre);
            if (string.IsNullOrEmpty(deger)) return kayitlar;
            return kayitlar.Where(k => string.Equals(Depo.Metin(k[alan]), deger, StringComparison.Ordinal));
        }

        // ------------------------------------------------------------------ kayıt yardımcıları

        /// <summary>Kimliği verilen kaydı bulur; yoksa 404.</summary>
        private static JObject Gerekli(JArray dizi, string id, string ad, string alan = "id")
        {
            JObject kayit = Depo.Bul(dizi, alan, id);
            if (kayit == null) throw new UcHatasi(404, "bulunamadi", ad + " bulunamadı: " + id);
            return kayit;
        }

        /// <summary>Kaydı diziden siler: 204; yoksa 404.</summary>
        private static Yanit Sil(JArray dizi, string id, string ad, string alan = "id")
        {
            Gerekli(dizi, id, ad, alan).Remove();
            return Yanit.Bos(204);
        }

        /// <summary>
        /// Gövdedeki üst düzey alanları kayda yazar (gönderilmeyenler kalır); salt okunur alanlar
        /// atlanır. Boş gövde 400 alır.
        /// </summary>
        private static void Birlestir(JObject kayit, JObject govde, ICollection<string> saltOkunur)
        {
            if (!govde.Properties().Any(p => !saltOkunur.Contains(p.Name)))
                throw new UcHatasi(400, "bosGovde", "Güncellenecek alan gönderilmedi.");
            foreach (JProperty p in govde.Properties())
            {
                if (saltOkunur.Contains(p.Name)) continue;
                kayit[p.Name] = p.Value.DeepClone();
            }
        }

        /// <summary>Gövdeden dolu bir metin alanı ister; yoksa 400.</summary>
        private static string GerekliMetin(JObject govde, string alan, string hataKodu = "eksikAlan")
        {
            JToken t = govde[alan];
            string deger = t != null && t.Type == JTokenType.String ? (string)t : null;
            if (string.IsNullOrWhiteSpace(deger))
                throw new UcHatasi(400, hataKodu, "\"" + alan + "\" alanı dolu bir metin olmalı.");
            return deger;
        }

        /// <summary>Alan varsa değerinin verilen kümeden olmasını ister; yoksa 400.</summary>
        private static void KumedenOlmali(JObject govde, string alan, bool zorunlu, params string[] gecerliler)
        {
            JToken t = govde[alan];
            if (t == null || t.Type == JTokenType.Null)
            {
                if (zorunlu) throw new UcHatasi(400, "eksikAlan", "\"" + alan + "\" alanı gerekli.");
                return;
            }
            string deger = t.Type == JTokenType.String ? (string)t : null;
            if (deger == null || !gecerliler.Contains(deger))
                throw new UcHatasi(400, "gecersizDeger",
                    "\"" + alan + "\" şunlardan biri olmalı: " + string.Join(", ", gecerliler) + ".");
        }

        /// <summary>Alan varsa tutar olarak okunabilir ve sıfır ya da büyük olmalı; yoksa 400.</summary>
        private static void TutarOlmali(JObject govde, string alan, bool zorunlu)
        {
            JToken t = govde[alan];
            if (t == null || t.Type == JTokenType.Null)
            {
                if (zorunlu) throw new UcHatasi(400, "eksikAlan", "\"" + alan + "\" alanı gerekli.");
                return;
            }
            decimal tutar;
            if (!Depo.TutarCoz(t, out tutar) || tutar < 0)
                throw new UcHatasi(400, "gecersizTutar", "\"" + alan + "\" sıfır ya da daha büyük bir tutar olmalı.");
        }

        /// <summary>Alan varsa sıfır ya da büyük bir tam sayı olmalı; yoksa 400.</summary>
        private static void AdetOlmali(JObject govde, string alan)
        {
            JToken t = govde[alan];
            if (t == null) return;
            if (t.Type != JTokenType.Integer || (long)t < 0)
                throw new UcHatasi(400, "gecersizAdet", "\"" + alan + "\" sıfır ya da daha büyük bir tam sayı olmalı.");
        }

        /// <summary>Alan varsa okunabilir bir tarih olmalı; yoksa 400.</summary>
        private static void TarihOlmali(JObject govde, string alan)
        {
            JToken t = govde[alan];
            if (t == null || t.Type == JTokenType.Null) return;
            if (t.Type != JTokenType.String || Depo.TarihCoz((string)t) == null)
                throw new UcHatasi(400, "gecersizTarih", "\"" + alan + "\" okunabilir bir tarih olmalı (ör. 2026-12-31+0300).");
        }

        /// <summary>Metin dizisi olarak verilmiş kimlik listesini okur; biçim bozuksa 400.</summary>
        private static List<string> KimlikListesi(JToken t, string alan)
        {
            JArray dizi = t as JArray;
            if (dizi == null || dizi.Any(x => Depo.Metin(x) == null))
                throw new UcHatasi(400, "gecersizDeger", "\"" + alan + "\" bir kimlik dizisi olmalı.");
            return dizi.Select(Depo.Metin).ToList();
        }

        /// <summary>Kategori ve varyasyon POST'u: {title} → kimlik, başlık ve sıradaki yerleşim.</summary>
        private Yanit BaslikliEkle(Istek istek, JArray liste, string tur)
        {
            string baslik = GerekliMetin(istek.GovdeNesnesi(), "title", "bosBaslik").Trim();
            JObject kayit = new JObject
            {
                { "id", _depo.YeniKimlik(tur, liste) },
                { "title", baslik },
                { "placement", SonrakiYerlesim(liste) }
            };
            liste.Add(kayit);
            return Yanit.Tamam(kayit.DeepClone(), 201);
        }

        /// <summary>Kategori ve varyasyon PUT'u: yalnız başlık değişir.</summary>
        private static Yanit BaslikGuncelle(Istek istek, JArray liste, string ad)
        {
            JObject kayit = Gerekli(liste, istek.Degisken("id"), ad);
            kayit["title"] = GerekliMetin(istek.GovdeNesnesi(), "title", "bosBaslik").Trim();
            return Yanit.Tamam(kayit.DeepClone());
        }

        /// <summary>Dizideki en büyük placement'ın bir fazlası.</summary>
        private static int SonrakiYerlesim(JArray dizi, Func<JObject, bool> kosul = null)
        {
            int enBuyuk = 0;
            foreach (JObject o in dizi.OfType<JObject>())
            {
                if (kosul != null && !kosul(o)) continue;
                JToken t = o["placement"];
                if (t != null && t.Type == JTokenType.Integer && (int)t > enBuyuk) enBuyuk = (int)t;
            }
            return enBuyuk + 1;
        }
    }
}
