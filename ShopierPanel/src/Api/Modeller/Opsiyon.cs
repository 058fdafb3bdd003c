/*
 * Holds one single-dimension option on a product, with its extra charge kept as API text. Null
 * fields are left out on write and unknown ones are kept in Ek.
 */
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ShopierPanel.Api.Modeller
{
    /// <summary>
    /// Urun uzerindeki tek boyutlu bir secenek.
    /// </summary>
    public class Opsiyon
    {
        [JsonProperty("id", NullValueHandling = NullValueHandling.Ignore)]
        public string Id { get; set; }

        [JsonProperty("title", NullValueHandling = NullValueHandling.Ignore)]
        public string Baslik { get; set; }

        /// <summary>
        /// Ek ucret
        /// </summary>
        [JsonProperty("price", NullValueHandling = NullValueHandling.Ignore)]
        public string Fiyat { get; set; }

        /// <summary>
        /// Uses FiyatBilgisi.Sayiya, so a missing or unreadable charge reads as 0.
        /// </summary>
        [JsonIgnore]
        public decimal FiyatSayi => FiyatBilgisi.Sayiya(Fiyat);

        [JsonExtensionData]
        public IDictionary<string, JToken> Ek { get; set; }
    }
}
