/*
 * Holds a product's variation headings and their selections as read from the API, along with the
 * small bodies sent to create or rename them. Each body carries only a title, or a variation id
 * and a title. A parameterless constructor sits beside the one that takes arguments, so an empty
 * body can also be built.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Collections.Generic;

namespace ShopierPanel.Api.Modeller
{
    /// <summary>
    /// Urunun varyasyon basligi (orn. Beden, Renk)
    /// </summary>
    public class Varyasyon
    {
        [JsonProperty("id")]
        public string Id { get; set; }

        [JsonProperty("title")]
        public string Baslik { get; set; }

        [JsonProperty("placement")]
        public int Yerlesim { get; set; }

        /// <summary>
        /// Falls back to the id when the title is null or empty, and to an empty string when both
        /// are missing, so it never returns null.
        /// </summary>
        public override string ToString() => !string.IsNullOrEmpty(Baslik) ? Baslik : Id ?? "";
    }

    /// <summary>
    /// POST /products/{productId}/variations govdesi.
    /// </summary>
    public class VaryasyonGovdesi
    {
        [JsonProperty("title")]
        public string Baslik { get; set; }

        /// <summary>
        /// Lets the serializer and callers create an empty body, as an alternative to the
        /// constructor that takes a title.
        /// </summary>
        public VaryasyonGovdesi() { }
        public VaryasyonGovdesi(string baslik) { Baslik = baslik; }
    }

    /// <summary>
    /// Varyasyonun bir secenegi
    /// </summary>
    public class VaryasyonSecimi
    {
        [JsonProperty("id")]
        public string Id { get; set; }

        [JsonProperty("title")]
        public string Baslik { get; set; }

        [JsonProperty("variationId")]
        public string VaryasyonId { get; set; }

        [JsonExtensionData]
        public IDictionary<string, JToken> Ek { get; set; }

        /// <summary>
        /// Uses the same fallback as Varyasyon: the title first, then the id, then an empty string.
        /// </summary>
        public override string ToString() => !string.IsNullOrEmpty(Baslik) ? Baslik : Id ?? "";
    }

    /// <summary>
    /// POST /products/{productId}/variations/{variationId}/selections govdesi.
    /// </summary>
    public class SecimOlusturmaGovdesi
    {
        /// <summary>
        /// Carries the variation id inside the body as well, next to the title.
        /// </summary>
        [JsonProperty("variationId")]
        public string VaryasyonId { get; set; }

        [JsonProperty("title")]
        public string Baslik { get; set; }

        public SecimOlusturmaGovdesi() { }
        public SecimOlusturmaGovdesi(string varyasyonId, string baslik)
        {
            VaryasyonId = varyasyonId;
            Baslik = baslik;
        }
    }

    /// <summary>
    /// PUT /products/{productId}/variations/{variationId}/selections/{selectionId} govdesi.
    /// </summary>
    public class SecimGovdesi
    {
        [JsonProperty("title")]
        public string Baslik { get; set; }

        public SecimGovdesi() { }
        public SecimGovdesi(string baslik) { Baslik = baslik; }
    }
}
