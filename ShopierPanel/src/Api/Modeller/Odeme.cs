/*
 * Holds one payment as Newtonsoft.Json reads it from the payment endpoints, mapping each JSON
 * field to the property named in its JsonProperty attribute. The date is read through
 * EsnekTarihCevirici and the amount stays as text. Fields with no matching property land in Ek, so
 * they are written back out unchanged when the object is serialized again.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ShopierPanel.Api.Modeller
{
    /// <summary>
    /// GET /v1/payments ve GET /v1/payments/{paymentId} ile donen odeme.
    /// </summary>
    public class Odeme
    {
        [JsonProperty("id")]
        public string Id { get; set; }

        [JsonProperty("status")]
        public string Durum { get; set; } // "paid", ...

        [JsonProperty("dateCreated")]
        [JsonConverter(typeof(EsnekTarihCevirici))]
        public DateTimeOffset? Tarih { get; set; }

        [JsonProperty("amount")]
        public string Tutar { get; set; } // decimal, nokta ayiraciyla

        [JsonProperty("currency")]
        public string ParaBirimi { get; set; }

        [JsonProperty("destination")]
        public OdemeHedefi Hedef { get; set; }

        /// <summary>
        /// Bilinmeyen alanlar kaybolmasin diye ayristirilmadan saklanir.
        /// </summary>
        [JsonExtensionData]
        public IDictionary<string, JToken> Ek { get; set; }
    }
}
