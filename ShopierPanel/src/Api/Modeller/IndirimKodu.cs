/*
 * Holds one discount code from the discount listing and adds three computed views that are never
 * serialized. IndirimMetni uses the percent form only when Tip equals IndirimTipi.Yuzde, ignoring
 * case. A "percent" type with YuzdeIndirim "10" shows "10%", and any other type shows the amount
 * and currency, such as "50 TRY". A missing number shows as "?".
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ShopierPanel.Api.Modeller
{
    /// <summary>
    /// GET /v1/discounts ile donen indirim kodu.
    /// </summary>
    public class IndirimKodu
    {
        [JsonProperty("id")]
        public string Id { get; set; }

        [JsonProperty("code")]
        public string Kod { get; set; }

        [JsonProperty("type")]
        public string Tip { get; set; }

        /// <summary>
        /// Amount and percent values stay as text, as the API sends them, and IndirimMetni joins
        /// them as written without parsing them.
        /// </summary>
        [JsonProperty("amountOff")]
        public string TutarIndirim { get; set; }

        [JsonProperty("percentOff")]
        public string YuzdeIndirim { get; set; }

        [JsonProperty("amountMinimum")]
        public string EnAzTutar { get; set; }

        [JsonProperty("currency")]
        public string ParaBirimi { get; set; }

        /// <summary>
        /// Kalan kullanim adedi.
        /// </summary>
        [JsonProperty("numAvailable")]
        public int? KalanAdet { get; set; }

        [JsonProperty("numUsed")]
        public int? KullanilanAdet { get; set; }

        [JsonProperty("dateCreated")]
        [JsonConverter(typeof(EsnekTarihCevirici))]
        public DateTimeOffset? OlusturmaTarihi { get; set; }

        [JsonProperty("expiresAt")]
        [JsonConverter(typeof(EsnekTarihCevirici))]
        public DateTimeOffset? BitisTarihi { get; set; }

        [JsonExtensionData]
        public IDictionary<string, JToken> Ek { get; set; }

        /// <summary>
        /// Tutar (type "amount") ya da yuzde (type "percent").
        /// </summary>
        [JsonIgnore]
        public string IndirimMetni =>
            string.Equals(Tip, IndirimTipi.Yuzde, StringComparison.OrdinalIgnoreCase)
                ? (YuzdeIndirim ?? "?") + "%"
                : (TutarIndirim ?? "?") + " " + ParaBirimi;

        /// <summary>
        /// True only when an expiry date exists and is already past in UTC, so a code with no
        /// expiry never counts as expired. The clock is read on every access, so the value can
        /// change while the object is held.
        /// </summary>
        [JsonIgnore]
        public bool SuresiGecti => BitisTarihi.HasValue && BitisTarihi.Value < DateTimeOffset.UtcNow;

        /// <summary>
        /// A missing count gives false, and a count of zero or below gives true.
        /// </summary>
        [JsonIgnore]
        public bool Tukendi => KalanAdet.HasValue && KalanAdet.Value <= 0;
    }
}
