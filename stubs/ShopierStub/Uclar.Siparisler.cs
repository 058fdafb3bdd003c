/*
 * ShopierStub — platform REST API'sinin yerel yedeği (stand-in). Bu depodaki çağıranlardan
 * (ShopierServisi, ShopierIstemci, formlar) okunan davranışla yazıldı; gerçek API'nin kodu ya da
 * yayımlanmış bir sürümü kullanılmadı.
 *
 * Bu dosya: sipariş, iade ve kargo kodu uçları.
 *  - GET v1/orders: fulfillmentStatus, dateStart, dateEnd (ISO, UTC) süzgeçleri ve sort=dateDesc.
 *  - PUT v1/orders/{id}: KargoFormu'nun {"fulfillments": {productType, shippingCompany?,
 *    trackingNumber?, note?}} gövdesi; siparişe "shipped" durumlu bir sevkiyat eklenir,
 *    fulfillmentStatus "fulfilled" olur ve siparişin tamamı döner.
 *  - GET v1/orders/transactions/{orderId}: siparişin bakiye hareketlerindeki tahsilat kaydı.
 *  - POST v1/refunds: {orderId, amount, note?} → "pending" iade; siparişin "refunds" listesinde de
 *    görünür (iadeler tek yerde tutulur, sipariş okunurken eklenir). Tutar siparişin iade
 *    edilmemiş kalanını aşamaz.
 *  - POST v1/shippings: {orderId, company, type?} → yeni kodlu kargo kaydı; GET v1/shippings'te
 *    status süzgeciyle listelenir, DELETE v1/shippings/{kod} siler.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace ShopierStub
{
    internal partial class Uclar
    {
        // ------------------------------------------------------------------ siparişler

        public Yanit SiparisleriListele(Istek istek)
        {
            IEnumerable<JToken> kayitlar = _depo.Siparisler.OfType<JObject>().Select(SiparisGorunumu).ToList();
            kayitlar = Suz(kayitlar, istek, "fulfillmentStatus", "fulfillmentStatus");
            DateTimeOffset? baslangic = SorguTarihi(istek, "dateStart", false);
            DateTimeOffset? bitis = SorguTarihi(istek, "dateEnd", true);
            if (baslangic.HasValue) kayitlar = kayitlar.Where(s => Depo.OlusturmaTarihi(s) >= baslangic.Value);
            if (bitis.HasValue) kayitlar = kayitlar.Where(s => Depo.OlusturmaTarihi(s) <= bitis.Value);
            return Sayfala(istek, kayitlar);
        }

        public Yanit SiparisGetir(Istek istek)
        {
            return Yanit.Tamam(SiparisGorunumu(Gerekli(_depo.Siparisler, istek.Degisken("id"), "Sipariş")));
        }

        public Yanit SiparisGuncelle(Istek istek)
        {
            JObject siparis = Gerekli(_depo.Siparisler, istek.Degisken("id"), "Sipariş");
            JObject govde = istek.GovdeNesnesi();
            JToken gelen = govde["fulfillments"];
            if (gelen == null)
                throw new UcHatasi(400, "eksikAlan", "\"fulfillments\" alanı gerekli.");
            string fazla = govde.Properties().Select(p => p.Name).FirstOrDefault(ad => ad != "fulfillments");
            if (fazla != null)
                throw new UcHatasi(400, "desteklenmeyenAlan", "Siparişte yalnızca \"fulfillments\" güncellenebilir (\"" + fazla + "\" gönderildi).");

            List<JObject> girdiler = gelen is JObject ? new List<JObject> { (JObject)gelen }
                : gelen is JArray ? ((JArray)gelen).OfType<JObject>().ToList() : null;
            if (girdiler == null || girdiler.Count == 0 || (gelen is JArray && girdiler.Count != ((JArray)gelen).Count))
                throw new UcHatasi(400, "gecersizDeger", "\"fulfillments\" bir nesne (ya da nesne dizisi) olmalı.");

            List<JObject> sevkiyatlar = new List<JObject>();
            foreach (JObject f in girdiler)
            {
                KumedenOlmali(f, "productType", true, "physical", "digital");
                foreach (string alan in new[] { "shippingCompany", "trackingNumber", "note" })
                {
                    JToken t = f[alan];
                    if (t != null && t.Type != JTokenType.String)
                        throw new UcHatasi(400, "gecersizDeger", "\"" + alan + "\" bir metin olmalı.");
                }
                string tip = (string)f["productType"];
                string firma = (string)f["shippingCompany"];
                string takip = (string)f["trackingNumber"];
                string not = (string)f["note"];
                if (tip == "physical" && string.IsNullOrWhiteSpace(firma) && string.IsNullOrWhiteSpace(takip))
                    throw new UcHatasi(400, "eksikAlan", "Fiziksel gönderide kargo firması ya da takip numarası gerekli.");
                if (tip == "digital" && string.IsNullOrWhiteSpace(not))
                    throw new UcHatasi(400, "eksikAlan", "Dijital teslimatta alıcıya gidecek not gerekli.");

                JObject sevkiyat = new JObject();
                if (!string.IsNullOrWhiteSpace(firma)) sevkiyat["shippingCompany"] = firma;
                if (!string.IsNullOrWhiteSpace(takip)) sevkiyat["trackingNumber"] = takip;
                sevkiyat["status"] = "shipped";
                sevkiyat["type"] = tip;
                sevkiyat["method"] = "standard";
                if (!string.IsNullOrWhiteSpace(not)) sevkiyat["note"] = not;
                sevkiyat["dateCreated"] = Depo.Simdi();
                sevkiyatlar.Add(sevkiyat);
            }

            JArray liste = siparis["fulfillments"] as JArray;
            if (liste == null)
            {
                liste = new JArray();
                siparis["fulfillments"] = liste;
            }
            foreach (JObject s in sevkiyatlar) liste.Add(s);
            siparis["fulfillmentStatus"] = "fulfilled";
            return Yanit.Tamam(SiparisGorunumu(siparis));
        }

        public Yanit SiparisIslemi(Istek istek)
        {
            string id = istek.Degisken("id");
            Gerekli(_depo.Siparisler, id, "Sipariş");
            JObject islem = _depo.BakiyeHareketleri.OfType<JObject>()
                .Where(h => Depo.Metin(h["orderId"]) == id)
                .OrderBy(h => Depo.Metin(h["type"]) == "charge" ? 0 : 1)
                .FirstOrDefault();
            if (islem == null) throw new UcHatasi(404, "bulunamadi", "Siparişin finansal kaydı yok: " + id);
            return Yanit.Tamam(islem.DeepClone());
        }

        /// <summary>Siparişin yanıttaki hali: iadeleri iade deposundan eklenir.</summary>
        private JObject SiparisGorunumu(JObject siparis)
        {
            JObject kopya = (JObject)siparis.DeepClone();
            string id = Depo.Metin(siparis["id"]);
            kopya["refunds"] = new JArray(_depo.Iadeler.OfType<JObject>()
                .Where(i => Depo.Metin(i["orderId"]) == id)
                .Select(i => i.DeepClone()));
            return kopya;
        }

        /// <summary>
        /// Sorgudaki tarihi okur; okunamazsa 400. Saatsiz bitiş tarihi günün sonuna kadar sayılır.
        /// </summary>
        private static DateTimeOffset? SorguTarihi(Istek istek, string ad, bool gunSonu)
        {
            string metin = istek.SorguDegeri(ad);
            if (string.IsNullOrEmpty(metin)) return null;
            DateTimeOffset? tarih = Depo.TarihCoz(metin);
            if (!tarih.HasValue)
                throw new UcHatasi(400, "gecersizTarih", ad + " okunabilir bir tarih olmalı (ör. 2026-12-01T00:00:00Z).");
            if (gunSonu && metin.Trim().Length == 10) tarih = tarih.Value.AddDays(1).AddTicks(-1);
            return tarih;
        }

        // ------------------------------------------------------------------ iadeler

        public Yanit IadeleriListele(Istek istek)
        {
            return Sayfala(istek, Suz(_depo.Iadeler, istek, "status", "status"));
        }

        public Yanit IadeOlustur(Istek istek)
        {
            JObject govde = istek.GovdeNesnesi();
            string siparisId = GerekliMetin(govde, "orderId");
            JObject siparis = Gerekli(_depo.Siparisler, siparisId, "Sipariş");

            decimal tutar;
            if (govde["amount"] == null || !Depo.TutarCoz(govde["amount"], out tutar) || tutar <= 0)
                throw new UcHatasi(400, "gecersizTutar", "\"amount\" sıfırdan büyük bir tutar olmalı (ör. \"149.90\").");
            JToken notT = govde["note"];
            if (notT != null && notT.Type != JTokenType.String && notT.Type != JTokenType.Null)
                throw new UcHatasi(400, "gecersizDeger", "\"note\" bir metin olmalı.");
            if (Depo.Metin(siparis["paymentStatus"]) == "unpaid")
                throw new UcHatasi(400, "odenmemisSiparis", "Ödenmemiş siparişe iade açılamaz.");

            decimal siparisToplami;
            if (!Depo.TutarCoz(siparis["totals"] != null ? siparis["totals"]["total"] : null, out siparisToplami))
                throw new UcHatasi(400, "toplamYok", "Siparişin toplam tutarı okunamadı.");
            decimal iadeEdilen = 0m;
            foreach (JObject i in _depo.Iadeler.OfType<JObject>())
            {
                decimal t;
                if (Depo.Metin(i["orderId"]) == siparisId && Depo.Metin(i["status"]) != "failed" && Depo.TutarCoz(i["total"], out t))
                    iadeEdilen += t;
            }
            decimal kalan = siparisToplami - iadeEdilen;
            if (tutar > kalan)
                throw new UcHatasi(400, "tutarAsimi", "İade tutarı siparişin kalanını aşıyor; en fazla " + Depo.TutarYaz(kalan) + ".");

            JObject iade = new JObject
            {
                { "id", _depo.YeniKimlik("iadeler", _depo.Iadeler) },
                { "type", tutar == siparisToplami ? "full" : "partial" },
                { "status", "pending" },
                { "dateCreated", Depo.Simdi() },
                { "total", Depo.TutarYaz(tutar) },
                { "currency", siparis["currency"] != null ? siparis["currency"].DeepClone() : "TRY" },
                { "orderId", siparisId }
            };
            string not = (string)notT;
            if (!string.IsNullOrWhiteSpace(not)) iade["note"] = not;
            _depo.Iadeler.Add(iade);
            return Yanit.Tamam(iade.DeepClone(), 201);
        }

        // ------------------------------------------------------------------ kargo kodları

        public Yanit KargolariListele(Istek istek)
        {
            return Sayfala(istek, Suz(_depo.Kargolar, istek, "status", "status"));
        }

        public Yanit KargoOlustur(Istek istek)
        {
            JObject govde = istek.GovdeNesnesi();
            string siparisId = GerekliMetin(govde, "orderId");
            Gerekli(_depo.Siparisler, siparisId, "Sipariş");
            string firma = GerekliMetin(govde, "company");
            KumedenOlmali(govde, "type", false, "firstShipment", "secondShipment", "returnShipment");
            string tip = Depo.Metin(govde["type"]) ?? "firstShipment";

            bool ayniVar = _depo.Kargolar.OfType<JObject>().Any(k =>
                Depo.Metin(k["orderId"]) == siparisId && (Depo.Metin(k["type"]) ?? "firstShipment") == tip);
            if (ayniVar)
                throw new UcHatasi(409, "kargoKoduVar", "Bu sipariş için " + tip + " kargo kodu zaten üretilmiş.");

            JObject kargo = new JObject
            {
                { "code", _depo.YeniKimlik("kargolar", _depo.Kargolar, "code", "KK") },
                { "company", firma },
                { "type", tip },
                { "orderId", siparisId },
                { "status", "pending" },
                { "dateCreated", Depo.Simdi() }
            };
            _depo.Kargolar.Add(kargo);
            return Yanit.Tamam(kargo.DeepClone(), 201);
        }

        public Yanit KargoSil(Istek istek)
        {
            return Sil(_depo.Kargolar, istek.Degisken("kod"), "Kargo kodu", "code");
        }
    }
}
