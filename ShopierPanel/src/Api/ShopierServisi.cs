/*
 * Wraps the seller platform's REST endpoints as typed async calls. Each public method clamps its
 * paging arguments, builds a path with escaped IDs and query values, and serializes any body with
 * the shared Ayar settings. It then hands the request to the injected ShopierIstemci and passes
 * the returned ApiYanit to Coz. Coz is the one place that turns a reply into a Sonuc<T>, checking
 * transport errors, unchanged replies, HTTP failures and JSON parsing in that order. Delete
 * methods share one rule: a 404 counts as success. A few methods validate input locally and return
 * an error Sonuc without sending anything.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using ShopierPanel.Api.Modeller;

namespace ShopierPanel.Api
{
    /// <summary>
    /// Shopier REST API'sinin tipli sarma'sı. Ham HTTP'yi <see cref="ShopierIstemci"/>
    /// üstleniyor; bu sınıf yalnızca yolları, model eşlemesini ve yanıt sarma'sını sahipleniyor.
    /// </summary>
    public class ShopierServisi
    {
        /// <summary>
        /// Shared by every request body and every reply. Null properties are left out of serialized
        /// bodies, so an update object sends only the members that were set. Reply members with no
        /// matching model property are ignored instead of failing the parse. Date-looking strings
        /// read into untyped tokens become DateTimeOffset.
        /// </summary>
        private static readonly JsonSerializerSettings Ayar = new JsonSerializerSettings
        {
            NullValueHandling = NullValueHandling.Ignore,
            DateParseHandling = DateParseHandling.DateTimeOffset,
            MissingMemberHandling = MissingMemberHandling.Ignore
        };

        /// <summary>
        /// The only transport this class uses. All HTTP, ETag and header handling happens behind
        /// it, and the service itself holds no other state.
        /// </summary>
        private readonly ShopierIstemci _istemci;

        public ShopierServisi(ShopierIstemci istemci)
        {
            // Rejecting null here lets every method below use _istemci without its own check.
            if (istemci == null) throw new ArgumentNullException("istemci");
            _istemci = istemci;
        }

        /// <summary>
        /// Returns the same instance passed to the constructor, not a copy.
        /// </summary>
        public ShopierIstemci Istemci { get { return _istemci; } }

        /// <summary>İstemcinin hesap kimliği.</summary>
        public string HesapKimligi { get { return _istemci.HesapKimligi; } }

        // ------------------------------------------------------------------ Ürünler

        /// <summary>
        /// GET /v1/products — ETag/koşullu talep destekli; en yeni ürünler önce (sort=dateDesc).
        /// </summary>
        public async Task<Sonuc<List<Urun>>> UrunleriListeleAsync(int sayfa = 1, int limit = 50,
            string etag = null, CancellationToken iptal = default(CancellationToken))
        {
            // Limit is clamped to 1..50 and page to at least 1 before the query is built. For
            // example, limit 120 with page -3 becomes limit=50&page=1, and limit 0 becomes 1.
            if (limit > 50) limit = 50;
            if (limit < 1) limit = 1;
            if (sayfa < 1) sayfa = 1;
            // With the defaults this yields "v1/products?limit=50&page=1&sort=dateDesc". The
            // numbers are appended as integers, so they need no escaping.
            string yol = "v1/products?limit=" + limit + "&page=" + sayfa + "&sort=dateDesc";
            // The caller's etag goes to the conditional GET. When the reply is marked unchanged,
            // Coz returns a successful Sonuc with Degismedi set and no Veri, so the caller keeps
            // its earlier list.
            return Coz<List<Urun>>(await _istemci.KosulluGetAsync(yol, etag, iptal).ConfigureAwait(false));
        }

        public async Task<Sonuc<Urun>> UrunGetirAsync(string urunId, CancellationToken iptal = default(CancellationToken))
        {
            // EscapeDataString keeps the ID a single path segment; an ID containing "/" becomes
            // "%2F". A null ID makes EscapeDataString throw before any request is sent.
            return Coz<Urun>(await _istemci.GetAsync("v1/products/" + Uri.EscapeDataString(urunId), iptal).ConfigureAwait(false));
        }

        public async Task<Sonuc<Urun>> UrunGuncelleAsync(string urunId, object govde, CancellationToken iptal = default(CancellationToken))
        {
            // The caller's object is sent as-is, minus null members, so only properties with
            // values reach the PUT.
            string json = JsonConvert.SerializeObject(govde, Ayar);
            return Coz<Urun>(await _istemci.PutAsync("v1/products/" + Uri.EscapeDataString(urunId), json, iptal).ConfigureAwait(false));
        }

        public async Task<Sonuc<Urun>> UrunOlusturAsync(object govde, CancellationToken iptal = default(CancellationToken))
        {
            string json = JsonConvert.SerializeObject(govde, Ayar);
            return Coz<Urun>(await _istemci.PostAsync("v1/products", json, iptal).ConfigureAwait(false));
        }

        public async Task<Sonuc<bool>> UrunSilAsync(string urunId, CancellationToken iptal = default(CancellationToken))
        {
            ApiYanit y = await _istemci.DeleteAsync("v1/products/" + Uri.EscapeDataString(urunId), iptal).ConfigureAwait(false);
            if (y.Basarili || y.HttpKod == 404) // 404 = zaten silinmiş; "yok" zaten hedefe uyuyor
            {
                // Success and 404 both short-circuit here without parsing the body. Veri is true
                // and the reply's code and timing are kept.
                return new Sonuc<bool> { Basarili = true, Veri = true, HttpKod = y.HttpKod, SureMs = y.SureMs };
            }
            // On any other failure, Coz supplies the error details, and Veri is forced to false so
            // it never reads as deleted.
            Sonuc<bool> snc = Coz<bool>(y);
            snc.Veri = false;
            return snc;
        }

        // ------------------------------------------------------- Siparişler & İşlemler

        /// <summary>
        /// GET /v1/orders — ETag/koşullu talep destekli, en yeniler önce. kapatilmaDurumu verilirse
        /// fulfillmentStatus eklenir. Tarihler UTC'ye çevrilip "dateStart"/"dateEnd" olarak
        /// gönderilir; null verilen tarih eklenmez.
        /// </summary>
        public async Task<Sonuc<List<Siparis>>> SiparisleriListeleAsync(int sayfa = 1, int limit = 50,
            string etag = null, CancellationToken iptal = default(CancellationToken),
            string kapatilmaDurumu = null, DateTime? baslangic = null, DateTime? bitis = null)
        {
            // Same 1..50 limit and minimum page 1 as the product list.
            if (limit > 50) limit = 50;
            if (limit < 1) limit = 1;
            if (sayfa < 1) sayfa = 1;
            string yol = "v1/orders?limit=" + limit + "&page=" + sayfa + "&sort=dateDesc";
            // The filter is added only when non-empty and is escaped, so a value with spaces or
            // "&" cannot break the query.
            if (!string.IsNullOrEmpty(kapatilmaDurumu)) yol += "&fulfillmentStatus=" + Uri.EscapeDataString(kapatilmaDurumu);
            // ToUniversalTime shifts a Local value to UTC and treats an Unspecified one as local
            // time. The trailing Z is a literal, so the string always describes UTC, and the
            // colons are escaped as %3A.
            if (baslangic.HasValue) yol += "&dateStart=" + Uri.EscapeDataString(baslangic.Value.ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture));
            if (bitis.HasValue) yol += "&dateEnd=" + Uri.EscapeDataString(bitis.Value.ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture));
            return Coz<List<Siparis>>(await _istemci.KosulluGetAsync(yol, etag, iptal).ConfigureAwait(false));
        }

        public async Task<Sonuc<Siparis>> SiparisGetirAsync(string siparisId, CancellationToken iptal = default(CancellationToken))
        {
            return Coz<Siparis>(await _istemci.GetAsync("v1/orders/" + Uri.EscapeDataString(siparisId), iptal).ConfigureAwait(false));
        }

        public async Task<Sonuc<FinansalIslem>> SiparisIslemiAsync(string siparisId, CancellationToken iptal = default(CancellationToken))
        {
            // The order ID selects the transaction, and the reply is parsed as one FinansalIslem
            // rather than a list.
            return Coz<FinansalIslem>(await _istemci.GetAsync("v1/orders/transactions/" + Uri.EscapeDataString(siparisId), iptal).ConfigureAwait(false));
        }

        /// <summary>Kapatma/durum güncelleme: PUT /v1/orders/{id}.</summary>
        public async Task<Sonuc<Siparis>> SiparisGuncelleAsync(string siparisId, object govde, CancellationToken iptal = default(CancellationToken))
        {
            string json = JsonConvert.SerializeObject(govde, Ayar);
            return Coz<Siparis>(await _istemci.PutAsync("v1/orders/" + Uri.EscapeDataString(siparisId), json, iptal).ConfigureAwait(false));
        }

        // ---------------------------------------------------------- Ürün & varyasyon yapısı

        /// <summary>GET /v1/categories.</summary>
        public async Task<Sonuc<List<Kategori>>> KategorileriListeleAsync(CancellationToken iptal = default(CancellationToken))
        {
            return Coz<List<Kategori>>(await _istemci.GetAsync("v1/categories", iptal).ConfigureAwait(false));
        }

        /// <summary>GET /v1/webhooks.</summary>
        public async Task<Sonuc<List<WebhookTanimi>>> WebhooklariListeleAsync(CancellationToken iptal = default(CancellationToken))
        {
            return Coz<List<WebhookTanimi>>(await _istemci.GetAsync("v1/webhooks", iptal).ConfigureAwait(false));
        }

        public async Task<Sonuc<List<Varyasyon>>> VaryasyonlariListeleAsync(int sayfa = 1, int limit = 50, CancellationToken iptal = default(CancellationToken))
        {
            // Same clamping as the other lists, but this query has no sort parameter, so order is
            // whatever the server returns.
            if (limit > 50) limit = 50; if (limit < 1) limit = 1; if (sayfa < 1) sayfa = 1;
            return Coz<List<Varyasyon>>(await _istemci.GetAsync("v1/variations?limit=" + limit + "&page=" + sayfa, iptal).ConfigureAwait(false));
        }

        public async Task<Sonuc<Varyasyon>> VaryasyonGetirAsync(string varyasyonId, CancellationToken iptal = default(CancellationToken))
        {
            return Coz<Varyasyon>(await _istemci.GetAsync("v1/variations/" + Uri.EscapeDataString(varyasyonId), iptal).ConfigureAwait(false));
        }

        public async Task<Sonuc<Varyasyon>> VaryasyonOlusturAsync(string baslik, CancellationToken iptal = default(CancellationToken))
        {
            // A blank title is rejected locally with code "bosBaslik". No request is made, so
            // HttpKod, SureMs and paging stay at their defaults.
            if (string.IsNullOrWhiteSpace(baslik))
                return new Sonuc<Varyasyon> { Hata = new ApiHata { Kod = "bosBaslik", Mesaj = "Varyasyon adı boş olamaz." } };
            // The title is trimmed before sending, so "  Size " goes out as "Size". The creation
            // body is built by VaryasyonGovdesi from that title alone.
            string json = JsonConvert.SerializeObject(new VaryasyonGovdesi(baslik.Trim()), Ayar);
            return Coz<Varyasyon>(await _istemci.PostAsync("v1/variations", json, iptal).ConfigureAwait(false));
        }

        public async Task<Sonuc<Varyasyon>> VaryasyonGuncelleAsync(string varyasyonId, string yeniBaslik, CancellationToken iptal = default(CancellationToken))
        {
            if (string.IsNullOrWhiteSpace(yeniBaslik))
                return new Sonuc<Varyasyon> { Hata = new ApiHata { Kod = "bosBaslik", Mesaj = "Varyasyon adı boş olamaz." } };
            string json = JsonConvert.SerializeObject(new VaryasyonGovdesi(yeniBaslik.Trim()), Ayar);
            return Coz<Varyasyon>(await _istemci.PutAsync("v1/variations/" + Uri.EscapeDataString(varyasyonId), json, iptal).ConfigureAwait(false));
        }

        public async Task<Sonuc<bool>> VaryasyonSilAsync(string varyasyonId, CancellationToken iptal = default(CancellationToken))
        {
            ApiYanit y = await _istemci.DeleteAsync("v1/variations/" + Uri.EscapeDataString(varyasyonId), iptal).ConfigureAwait(false);
            // Code and timing are copied up front for the success path. On failure this object is
            // discarded and Coz builds a fresh one, whose Veri is the default false.
            var snc = new Sonuc<bool> { HttpKod = y.HttpKod, SureMs = y.SureMs };
            if (y.Basarili || y.HttpKod == 404) { snc.Basarili = true; snc.Veri = true; return snc; }
            return Coz<bool>(y);
        }

        /// <summary>
        /// GET /v1/selections. <paramref name="varyasyonId"/> verilirse yalnızca o varyasyonun
        /// seçenekleri çekilir.
        /// </summary>
        public async Task<Sonuc<List<VaryasyonSecimi>>> SecimleriListeleAsync(string varyasyonId = null,
            int sayfa = 1, int limit = 50, CancellationToken iptal = default(CancellationToken))
        {
            if (limit > 50) limit = 50; if (limit < 1) limit = 1; if (sayfa < 1) sayfa = 1;
            string yol = "v1/selections?limit=" + limit + "&page=" + sayfa;
            // The variationId filter is appended only for a non-blank ID. Otherwise options from
            // all variations are listed.
            if (!string.IsNullOrWhiteSpace(varyasyonId)) yol += "&variationId=" + Uri.EscapeDataString(varyasyonId);
            return Coz<List<VaryasyonSecimi>>(await _istemci.GetAsync(yol, iptal).ConfigureAwait(false));
        }

        public async Task<Sonuc<VaryasyonSecimi>> SecimGetirAsync(string secimId, CancellationToken iptal = default(CancellationToken))
        {
            return Coz<VaryasyonSecimi>(await _istemci.GetAsync("v1/selections/" + Uri.EscapeDataString(secimId), iptal).ConfigureAwait(false));
        }

        public async Task<Sonuc<VaryasyonSecimi>> SecimOlusturAsync(string varyasyonId, string baslik,
            CancellationToken iptal = default(CancellationToken))
        {
            // The parent check runs before the title check, so a call missing both reports
            // "varyasyonYok".
            if (string.IsNullOrWhiteSpace(varyasyonId))
                return new Sonuc<VaryasyonSecimi> { Hata = new ApiHata { Kod = "varyasyonYok", Mesaj = "Ana varyasyon seçilmedi." } };
            if (string.IsNullOrWhiteSpace(baslik))
                return new Sonuc<VaryasyonSecimi> { Hata = new ApiHata { Kod = "bosBaslik", Mesaj = "Seçenek adı boş olamaz." } };
            // The new option carries both its parent variation ID and the trimmed title.
            string json = JsonConvert.SerializeObject(new SecimOlusturmaGovdesi(varyasyonId, baslik.Trim()), Ayar);
            return Coz<VaryasyonSecimi>(await _istemci.PostAsync("v1/selections", json, iptal).ConfigureAwait(false));
        }

        public async Task<Sonuc<VaryasyonSecimi>> SecimGuncelleAsync(string secimId, string yeniBaslik,
            CancellationToken iptal = default(CancellationToken))
        {
            if (string.IsNullOrWhiteSpace(yeniBaslik))
                return new Sonuc<VaryasyonSecimi> { Hata = new ApiHata { Kod = "bosBaslik", Mesaj = "Seçenek adı boş olamaz." } };
            // The update body comes from SecimGovdesi with the title only; the parent variation is
            // not sent on update.
            string json = JsonConvert.SerializeObject(new SecimGovdesi(yeniBaslik.Trim()), Ayar);
            return Coz<VaryasyonSecimi>(await _istemci.PutAsync("v1/selections/" + Uri.EscapeDataString(secimId), json, iptal).ConfigureAwait(false));
        }

        public async Task<Sonuc<bool>> SecimSilAsync(string secimId, CancellationToken iptal = default(CancellationToken))
        {
            ApiYanit y = await _istemci.DeleteAsync("v1/selections/" + Uri.EscapeDataString(secimId), iptal).ConfigureAwait(false);
            // Same delete rule as the other deletes: 404 means the option is already gone and
            // counts as success.
            if (y.Basarili || y.HttpKod == 404) return new Sonuc<bool> { Basarili = true, Veri = true, HttpKod = y.HttpKod, SureMs = y.SureMs };
            return Coz<bool>(y);
        }

        // ----------------------------------------------------------------------- Cüzdan

        /// <summary>GET /v1/balance — para birimi başına çok satırlı bakiye dizisi.</summary>
        public async Task<Sonuc<List<Bakiye>>> BakiyeGetirAsync(CancellationToken iptal = default(CancellationToken))
        {
            // No paging arguments here; the whole per-currency array comes back in one reply.
            return Coz<List<Bakiye>>(await _istemci.GetAsync("v1/balance", iptal).ConfigureAwait(false));
        }

        /// <summary>GET /v1/balance/transactions — sayfalı cüzdan hareketleri.</summary>
        public async Task<Sonuc<List<FinansalIslem>>> BakiyeHareketleriAsync(int sayfa = 1, int limit = 50, CancellationToken iptal = default(CancellationToken))
        {
            if (limit > 50) limit = 50; if (limit < 1) limit = 1; if (sayfa < 1) sayfa = 1;
            // Paged like the other lists, with limit clamped to 1..50 and page to at least 1, and
            // no sort parameter.
            return Coz<List<FinansalIslem>>(await _istemci.GetAsync("v1/balance/transactions?limit=" + limit + "&page=" + sayfa, iptal).ConfigureAwait(false));
        }

        // -------------------------------------------------------------------- Ödemeler

        public async Task<Sonuc<List<Odeme>>> OdemeleriListeleAsync(int sayfa = 1, int limit = 50, CancellationToken iptal = default(CancellationToken))
        {
            if (limit > 50) limit = 50; if (limit < 1) limit = 1; if (sayfa < 1) sayfa = 1;
            // Same clamping; the payout list has no sort or status filter.
            return Coz<List<Odeme>>(await _istemci.GetAsync("v1/payouts?limit=" + limit + "&page=" + sayfa, iptal).ConfigureAwait(false));
        }

        /// <summary>GET /v1/payouts/transactions/{odemeId} — bir ödemenin finansal hareketleri.</summary>
        public async Task<Sonuc<List<FinansalIslem>>> OdemeIslemleriAsync(string odemeId, CancellationToken iptal = default(CancellationToken))
        {
            // The payout ID goes in the path, and the reply is a list of its financial movements.
            return Coz<List<FinansalIslem>>(await _istemci.GetAsync("v1/payouts/transactions/" + Uri.EscapeDataString(odemeId), iptal).ConfigureAwait(false));
        }

        // ---------------------------------------------------------------- İndirimler

        public async Task<Sonuc<List<IndirimKodu>>> IndirimKodlariAsync(int sayfa = 1, int limit = 50, CancellationToken iptal = default(CancellationToken))
        {
            if (limit > 50) limit = 50; if (limit < 1) limit = 1; if (sayfa < 1) sayfa = 1;
            // Discount codes and automatic discounts are separate paths under v1/discounts, each
            // with the same paging clamp.
            return Coz<List<IndirimKodu>>(await _istemci.GetAsync("v1/discounts/codes?limit=" + limit + "&page=" + sayfa, iptal).ConfigureAwait(false));
        }

        public async Task<Sonuc<List<OtomatikIndirim>>> OtomatikIndirimlerAsync(int sayfa = 1, int limit = 50, CancellationToken iptal = default(CancellationToken))
        {
            if (limit > 50) limit = 50; if (limit < 1) limit = 1; if (sayfa < 1) sayfa = 1;
            return Coz<List<OtomatikIndirim>>(await _istemci.GetAsync("v1/discounts/automatic?limit=" + limit + "&page=" + sayfa, iptal).ConfigureAwait(false));
        }

        public async Task<Sonuc<IndirimKodu>> IndirimKoduOlusturAsync(object govde, CancellationToken iptal = default(CancellationToken))
        {
            // The body is serialized inline with the same Ayar rules, so null members of the
            // caller's object are not sent.
            return Coz<IndirimKodu>(await _istemci.PostAsync("v1/discounts/codes", JsonConvert.SerializeObject(govde, Ayar), iptal).ConfigureAwait(false));
        }

        public async Task<Sonuc<IndirimKodu>> IndirimKoduGuncelleAsync(string id, object govde, CancellationToken iptal = default(CancellationToken))
        {
            // Same pattern as product updates: escaped ID in the path and the caller's object as
            // the body.
            return Coz<IndirimKodu>(await _istemci.PutAsync("v1/discounts/codes/" + Uri.EscapeDataString(id), JsonConvert.SerializeObject(govde, Ayar), iptal).ConfigureAwait(false));
        }

        public async Task<Sonuc<bool>> IndirimKoduSilAsync(string id, CancellationToken iptal = default(CancellationToken))
        {
            // SilmeSonucu applies the shared delete rule.
            return SilmeSonucu(await _istemci.DeleteAsync("v1/discounts/codes/" + Uri.EscapeDataString(id), iptal).ConfigureAwait(false));
        }

        public async Task<Sonuc<OtomatikIndirim>> OtomatikIndirimOlusturAsync(object govde, CancellationToken iptal = default(CancellationToken))
        {
            return Coz<OtomatikIndirim>(await _istemci.PostAsync("v1/discounts/automatic", JsonConvert.SerializeObject(govde, Ayar), iptal).ConfigureAwait(false));
        }

        public async Task<Sonuc<OtomatikIndirim>> OtomatikIndirimGuncelleAsync(string id, object govde, CancellationToken iptal = default(CancellationToken))
        {
            return Coz<OtomatikIndirim>(await _istemci.PutAsync("v1/discounts/automatic/" + Uri.EscapeDataString(id), JsonConvert.SerializeObject(govde, Ayar), iptal).ConfigureAwait(false));
        }

        public async Task<Sonuc<bool>> OtomatikIndirimSilAsync(string id, CancellationToken iptal = default(CancellationToken))
        {
            return SilmeSonucu(await _istemci.DeleteAsync("v1/discounts/automatic/" + Uri.EscapeDataString(id), iptal).ConfigureAwait(false));
        }

        /// <summary>Silme sonucu standardı: 404 (zaten silinmiş) hedefe uyar — ürün silmedeki aynı desen.</summary>
        private static Sonuc<bool> SilmeSonucu(ApiYanit yanit)
        {
            // 404 is treated like success because the record is absent either way. Veri then
            // reports true and the body is not read.
            if (yanit.Basarili || yanit.HttpKod == 404)
                return new Sonuc<bool> { Basarili = true, Veri = true, HttpKod = yanit.HttpKod, SureMs = yanit.SureMs };
            // Other failures keep Coz's error and code, with Veri forced to false.
            Sonuc<bool> snc = Coz<bool>(yanit);
            snc.Veri = false;
            return snc;
        }

        // ------------------------------------------- Kargo, iade, kategori & mağaza

        public async Task<Sonuc<List<Kargo>>> KargolariListeleAsync(int sayfa = 1, int limit = 50, string durum = null, CancellationToken iptal = default(CancellationToken))
        {
            if (limit > 50) limit = 50; if (limit < 1) limit = 1; if (sayfa < 1) sayfa = 1;
            // Unlike the refund list, shipping codes are sorted newest first. An optional status
            // filter is appended escaped.
            string yol = "v1/shippings?limit=" + limit + "&page=" + sayfa + "&sort=dateDesc";
            if (!string.IsNullOrEmpty(durum)) yol += "&status=" + Uri.EscapeDataString(durum);
            return Coz<List<Kargo>>(await _istemci.GetAsync(yol, iptal).ConfigureAwait(false));
        }

        public async Task<Sonuc<Kargo>> KargoKoduOlusturAsync(string siparisId, string firma, string tip = null, CancellationToken iptal = default(CancellationToken))
        {
            // The body is a plain dictionary, so the JSON key names are fixed here rather than by
            // model attributes.
            var d = new Dictionary<string, object> { { "orderId", siparisId }, { "company", firma } };
            // "type" is added only for a non-empty value. Whitespace alone still counts as a value
            // here, while the refund note below uses the whitespace check.
            if (!string.IsNullOrEmpty(tip)) d["type"] = tip;
            string json = JsonConvert.SerializeObject(d, Ayar);
            return Coz<Kargo>(await _istemci.PostAsync("v1/shippings", json, iptal).ConfigureAwait(false));
        }

        public async Task<Sonuc<bool>> KargoKoduSilAsync(string kod, CancellationToken iptal = default(CancellationToken))
        {
            ApiYanit y = await _istemci.DeleteAsync("v1/shippings/" + Uri.EscapeDataString(kod), iptal).ConfigureAwait(false);
            if (y.Basarili || y.HttpKod == 404) return new Sonuc<bool> { Basarili = true, Veri = true, HttpKod = y.HttpKod, SureMs = y.SureMs };
            // Same outcome as the other deletes: 404 counts as success, and otherwise the error
            // comes from Coz with Veri false.
            Sonuc<bool> snc = Coz<bool>(y); snc.Veri = false; return snc;
        }

        public async Task<Sonuc<List<Iade>>> IadeleriListeleAsync(int sayfa = 1, int limit = 50, string durum = null, CancellationToken iptal = default(CancellationToken))
        {
            if (limit > 50) limit = 50; if (limit < 1) limit = 1; if (sayfa < 1) sayfa = 1;
            // Refunds are paged with the usual clamp and no sort parameter.
            string yol = "v1/refunds?limit=" + limit + "&page=" + sayfa;
            if (!string.IsNullOrEmpty(durum)) yol += "&status=" + Uri.EscapeDataString(durum);
            return Coz<List<Iade>>(await _istemci.GetAsync(yol, iptal).ConfigureAwait(false));
        }

        /// <summary>
        /// İade oluşturma: POST /v1/refunds. Not yalnızca doluysa gönderilir.
        /// </summary>
        public async Task<Sonuc<Iade>> IadeOlusturAsync(string siparisId, string tutar, string not = null, CancellationToken iptal = default(CancellationToken))
        {
            // The amount is sent exactly as the caller's string; no numeric parsing or formatting
            // happens here.
            var d = new Dictionary<string, object> { { "orderId", siparisId }, { "amount", tutar } };
            // Note is omitted for null, empty or whitespace-only text.
            if (!string.IsNullOrWhiteSpace(not)) d["note"] = not;
            string json = JsonConvert.SerializeObject(d, Ayar);
            return Coz<Iade>(await _istemci.PostAsync("v1/refunds", json, iptal).ConfigureAwait(false));
        }

        public async Task<Sonuc<Kategori>> KategoriOlusturAsync(string baslik, CancellationToken iptal = default(CancellationToken))
        {
            // Unlike variations and options, the category title is neither trimmed nor checked for
            // blank here, so it is sent exactly as given.
            string json = JsonConvert.SerializeObject(new Dictionary<string, object> { { "title", baslik } }, Ayar);
            return Coz<Kategori>(await _istemci.PostAsync("v1/categories", json, iptal).ConfigureAwait(false));
        }

        public async Task<Sonuc<Kategori>> KategoriGuncelleAsync(string kategoriId, string baslik, CancellationToken iptal = default(CancellationToken))
        {
            string json = JsonConvert.SerializeObject(new Dictionary<string, object> { { "title", baslik } }, Ayar);
            return Coz<Kategori>(await _istemci.PutAsync("v1/categories/" + Uri.EscapeDataString(kategoriId), json, iptal).ConfigureAwait(false));
        }

        public async Task<Sonuc<bool>> KategoriSilAsync(string kategoriId, CancellationToken iptal = default(CancellationToken))
        {
            ApiYanit y = await _istemci.DeleteAsync("v1/categories/" + Uri.EscapeDataString(kategoriId), iptal).ConfigureAwait(false);
            if (y.Basarili || y.HttpKod == 404) return new Sonuc<bool> { Basarili = true, Veri = true, HttpKod = y.HttpKod, SureMs = y.SureMs };
            // Same delete rule: success or 404 gives Veri true, and any other failure gives the
            // parsed error with Veri false.
            Sonuc<bool> snc = Coz<bool>(y); snc.Veri = false; return snc;
        }

        public async Task<Sonuc<DukkanSahibi>> DukkanSahibiGetirAsync(CancellationToken iptal = default(CancellationToken))
        {
            // A single object reply, parsed into DukkanSahibi by Coz.
            return Coz<DukkanSahibi>(await _istemci.GetAsync("v1/shop/owner", iptal).ConfigureAwait(false));
        }

        /// <summary>GET /v1/shop/settings.</summary>
        public async Task<Sonuc<DukkanAyari>> DukkanAyariGetirAsync(CancellationToken iptal = default(CancellationToken))
        {
            return Coz<DukkanAyari>(await _istemci.GetAsync("v1/shop/settings", iptal).ConfigureAwait(false));
        }

        /// <summary>
        /// PUT /v1/shop/settings — yalnızca dolu alanlar gönderilir. Dolu alan yoksa
        /// istek gönderilmez, hata sonucu döner.
        /// </summary>
        public async Task<Sonuc<DukkanAyari>> DukkanAyariGuncelleAsync(DukkanAyariGuncelleme govde,
            CancellationToken iptal = default(CancellationToken))
        {
            // A null body or one whose DoluAlanSayisi is zero returns "bosGovde" without calling
            // the API. An empty PUT is never sent.
            if (govde == null || govde.DoluAlanSayisi() == 0)
            {
                return new Sonuc<DukkanAyari>
                {
                    Hata = new ApiHata { Kod = "bosGovde", Mesaj = "Guncellenecek alan secilmedi; istek gonderilmedi." }
                };
            }
            // Unset members are dropped by Ayar's null handling, so only the filled fields reach
            // the server.
            string json = JsonConvert.SerializeObject(govde, Ayar);
            return Coz<DukkanAyari>(await _istemci.PutAsync("v1/shop/settings", json, iptal).ConfigureAwait(false));
        }

        /// <summary>
        /// Bağlantı sınaması: 1 kayıtlık bir ürün isteği — yan etkisiz, minimum trafik.
        /// Başarılıysa veri olarak hesap kimliği döner.
        /// </summary>
        public async Task<Sonuc<string>> BaglantiyiSinaAsync(CancellationToken iptal = default(CancellationToken))
        {
            // A plain GET, not conditional, so no etag is involved and the reply always carries a
            // body to check.
            ApiYanit y = await _istemci.GetAsync("v1/products?limit=1&page=1", iptal).ConfigureAwait(false);
            // A failed call goes through Coz to report the transport or HTTP error in the usual
            // shape.
            if (!y.Basarili) return Coz<string>(y);
            return new Sonuc<string>
            {
                Basarili = true,
                Veri = y.HesapKimligi,
                HttpKod = y.HttpKod,
                Sayfa = SayfaBilgisi.BasliklardanOku(y.Basliklar),
                SureMs = y.SureMs
            };
        }

        // ----------------------------------------------------------------- yanıt çözümü

        private static Sonuc<T> Coz<T>(ApiYanit yanit)
        {
            // Metadata is copied before any branching, so every outcome, including errors, carries
            // the HTTP code, ETag, paging and elapsed time.
            var snc = new Sonuc<T>
            {
                HttpKod = yanit.HttpKod,
                ETag = yanit.ETag,
                Sayfa = SayfaBilgisi.BasliklardanOku(yanit.Basliklar),
                SureMs = yanit.SureMs,
                Degismedi = yanit.Degismedi
            };

            // A transport-level failure is stored in AgHatasi, not Hata. Basarili stays false and
            // the body is not examined.
            if (yanit.Hata != null)
            {
                snc.AgHatasi = yanit.Hata;
                return snc;
            }
            // An unchanged reply counts as success with no Veri, and the body is not parsed.
            if (yanit.Degismedi)
            {
                snc.Basarili = true;
                return snc;
            }
            if (!yanit.Basarili)
            {
                // The server's own error object is preferred. Otherwise a code is built from the
                // status, so a 502 with an HTML body gives Kod "http502" and the body's first 200
                // characters as the message.
                snc.Hata = HataCoz(yanit.Govde) ?? new ApiHata { Kod = "http" + yanit.HttpKod, Mesaj = KisaGovde(yanit.Govde) };
                return snc;
            }

            try
            {
                // Only a successful, changed reply with no transport error reaches parsing.
                // Basarili is set after deserialization, so a parse failure leaves it false.
                snc.Veri = JsonConvert.DeserializeObject<T>(yanit.Govde, Ayar);
                snc.Basarili = true;
            }
            catch (JsonException ex)
            {
                // A malformed body becomes an "ayristirma" error carrying the parser's message.
                // The HTTP code stays on the result even though it signalled success.
                snc.Hata = new ApiHata { Kod = "ayristirma", Mesaj = ex.Message };
            }
            return snc;
        }

        /// <summary>Ortak hata şablonunu çözer. Ayrıştırılamazsa ya da kod/mesaj yoksa null.</summary>
        private static ApiHata HataCoz(string govde)
        {
            // A null or blank body cannot hold the error template, so the caller falls back to the
            // generic code.
            if (string.IsNullOrWhiteSpace(govde)) return null;
            try
            {
                ApiHata h = JsonConvert.DeserializeObject<ApiHata>(govde, Ayar);
                // A parse that yields neither Kod nor Mesaj is treated as not an error object, for
                // example a JSON body with unrelated fields.
                if (h != null && (h.Kod != null || h.Mesaj != null)) return h;
            }
            catch (JsonException)
            {
            }
            return null;
        }

        private static string KisaGovde(string govde)
        {
            // An empty or null body still yields a readable message.
            if (string.IsNullOrEmpty(govde)) return "(bos yanit)";
            // Line breaks become spaces so the message stays on one line.
            string metin = govde.Replace("\r", " ").Replace("\n", " ").Trim();
            // Text over 200 characters is cut: a 250-character body becomes its first 200
            // characters plus "...", 203 in all.
            return metin.Length <= 200 ? metin : metin.Substring(0, 200) + "...";
        }
    }
}
