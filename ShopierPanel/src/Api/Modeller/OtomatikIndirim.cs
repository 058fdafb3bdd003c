/*
 * Holds one automatic discount, which is applied without a code, together with read-only display
 * texts built from its fields. Scope, type and requirement are plain strings compared against the
 * IndirimKapsami, IndirimTipi and IndirimKosulu constants. Any value that does not match falls
 * back to the all-products, amount and minimum-amount wording.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ShopierPanel.Api.Modeller
{
    /// <summary>
    /// GET /v1/discounts/automatics ile donen otomatik indirim (kupon kodsuz).
    /// </summary>
    public class OtomatikIndirim
    {
        [JsonProperty("id")]
        public string Id { get; set; }

        [JsonProperty("title")]
        public string Baslik { get; set; }

        /// <summary>
        /// Kapsam: "all" (tum urunler), "selectedProducts", "selectedCategories".
        /// </summary>
        [JsonProperty("scope")]
        public string Kapsam { get; set; }

        [JsonProperty("productIds")]
        public List<string> UrunIdleri { get; set; }

        [JsonProperty("categoryIds")]
        public List<string> KategoriIdleri { get; set; }

        [JsonProperty("type")]
        public string Tip { get; set; }

        [JsonProperty("amountOff")]
        public string TutarIndirim { get; set; }

        [JsonProperty("percentOff")]
        public string YuzdeIndirim { get; set; }

        /// <summary>
        /// Kosul: "amount" (en az tutar) ya da "quantity" (en az adet).
        /// </summary>
        [JsonProperty("requirement")]
        public string Kosul { get; set; }

        [JsonProperty("amountMinimum")]
        public string EnAzTutar { get; set; }

        [JsonProperty("quantityMinimum")]
        public int? EnAzAdet { get; set; }

        [JsonProperty("currency")]
        public string ParaBirimi { get; set; }

        [JsonProperty("dateCreated")]
        [JsonConverter(typeof(EsnekTarihCevirici))]
        public DateTimeOffset? OlusturmaTarihi { get; set; }

        [JsonProperty("startsAt")]
        [JsonConverter(typeof(EsnekTarihCevirici))]
        public DateTimeOffset? BaslangicTarihi { get; set; }

        [JsonProperty("expiresAt")]
        [JsonConverter(typeof(EsnekTarihCevirici))]
        public DateTimeOffset? BitisTarihi { get; set; }

        [JsonExtensionData]
        public IDictionary<string, JToken> Ek { get; set; }

        /// <summary>
        /// Follows the same rule as the discount code: the percent form only for IndirimTipi.Yuzde
        /// in any case, and otherwise the amount plus the currency, with "?" for a missing number.
        /// </summary>
        [JsonIgnore]
        public string IndirimMetni =>
            string.Equals(Tip, IndirimTipi.Yuzde, StringComparison.OrdinalIgnoreCase)
                ? (YuzdeIndirim ?? "?") + "%"
                : (TutarIndirim ?? "?") + " " + ParaBirimi;

        /// <summary>
        /// Uses the quantity wording only when Kosul equals IndirimKosulu.Adet, ignoring case, so a
        /// quantity of 3 gives "en az 3 ürün". Any other or null requirement uses the amount, for
        /// example "en az 200 TRY".
        /// </summary>
        [JsonIgnore]
        public string KosulMetni =>
            string.Equals(Kosul, IndirimKosulu.Adet, StringComparison.OrdinalIgnoreCase)
                ? "en az " + (EnAzAdet.HasValue ? EnAzAdet.Value.ToString() : "?") + " ürün"
                : "en az " + (EnAzTutar ?? "?") + " " + ParaBirimi;

        [JsonIgnore]
        public string KapsamMetni
        {
            get
            {
                // These scope matches are exact and case-sensitive, unlike the type and
                // requirement checks. A null id list counts as 0, so selected products with no
                // list show "0 ürün".
                if (Kapsam == IndirimKapsami.SeciliUrunler)
                    return (UrunIdleri != null ? UrunIdleri.Count : 0) + " ürün";
                if (Kapsam == IndirimKapsami.SeciliKategoriler)
                    return (KategoriIdleri != null ? KategoriIdleri.Count : 0) + " kategori";
                // Covers IndirimKapsami.Tumu, a null scope and any unknown value alike.
                return "tüm ürünler";
            }
        }

        /// <summary>
        /// True only while a start date is still in the future by UTC, and with no start date the
        /// discount counts as started.
        /// </summary>
        [JsonIgnore]
        public bool Baslamadi => BaslangicTarihi.HasValue && BaslangicTarihi.Value > DateTimeOffset.UtcNow;

        /// <summary>
        /// True once an end date exists and has passed, and with no end date it never expires. Both
        /// date checks read the clock on every access.
        /// </summary>
        [JsonIgnore]
        public bool SuresiGecti => BitisTarihi.HasValue && BitisTarihi.Value < DateTimeOffset.UtcNow;
    }
}
