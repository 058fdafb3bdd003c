/*
 * A contracted shipping code from the shipping endpoints, and a webhook definition. Unknown fields
 * are kept in Ek.
 */
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ShopierPanel.Api.Modeller
{
    /// <summary>POST /v1/shippings ile uretilen anlasmali kargo kodu.</summary>
    public class Kargo
    {
        [JsonProperty("code")]
        public string Kod { get; set; }

        [JsonProperty("company")]
        public string Firma { get; set; }

        [JsonProperty("trackingNumber")]
        public string TakipNo { get; set; }

        [JsonProperty("trackingUrl")]
        public string TakipAdresi { get; set; }

        [JsonExtensionData]
        public IDictionary<string, JToken> Ek { get; set; }
    }

    /// <summary>GET /v1/webhooks ile donen tanim.</summary>
    public class WebhookTanimi
    {
        [JsonProperty("id")]
        public string Id { get; set; }

        [JsonProperty("event")]
        public string Olay { get; set; }

        [JsonProperty("url")]
        public string Url { get; set; }
    }
}
