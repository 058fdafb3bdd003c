/*
 * Holds one refund as read from the refund endpoints. Both dates go through EsnekTarihCevirici,
 * and a date field that is missing leaves its property null. Unknown fields are kept in Ek.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ShopierPanel.Api.Modeller
{
    /// <summary>
    /// GET /v1/refunds ve GET /v1/refunds/{refundId} ile donen iade.
    /// </summary>
    public class Iade
    {
        [JsonProperty("id")]
        public string Id { get; set; }

        [JsonProperty("type")]
        public string Tip { get; set; }

        [JsonProperty("status")]
        public string Durum { get; set; }

        [JsonProperty("dateCreated")]
        [JsonConverter(typeof(EsnekTarihCevirici))]
        public DateTimeOffset? TalepTarihi { get; set; }

        [JsonProperty("dateRefunded")]
        [JsonConverter(typeof(EsnekTarihCevirici))]
        public DateTimeOffset? IadeTarihi { get; set; }

        /// <summary>
        /// Kept as the raw JSON string. FiyatBilgisi.Sayiya can turn such text into a decimal, and
        /// it gives 0 when the text is empty or unreadable.
        /// </summary>
        [JsonProperty("total")]
        public string Toplam { get; set; }

        [JsonProperty("currency")]
        public string ParaBirimi { get; set; }

        [JsonProperty("orderId")]
        public string SiparisId { get; set; }

        [JsonProperty("note")]
        public string Not { get; set; }

        [JsonExtensionData]
        public IDictionary<string, JToken> Ek { get; set; }
    }
}
