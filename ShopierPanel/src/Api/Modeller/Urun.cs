/*
 * Holds one product from the product endpoints, including its price block, media, categories,
 * variants and options, with unknown fields kept in Ek. Two computed flags summarize it:
 * VaryasyonluMu for products that carry variants or options, and SatildiMi for products that
 * cannot be sold from stock.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ShopierPanel.Api.Modeller
{
    /// <summary>
    /// GET /products ve GET /products/{productId} ile donen urun
    /// </summary>
    public class Urun
    {
        [JsonProperty("id")]
        public string Id { get; set; }

        [JsonProperty("title")]
        public string Baslik { get; set; }

        [JsonProperty("description")]
        public string Aciklama { get; set; }

        [JsonProperty("type")]
        public string Tip { get; set; } // "physical" ya da "digital"

        /// <summary>
        /// Unlike the other models, these dates use no custom converter and rely on the default
        /// date handling of Newtonsoft.Json.
        /// </summary>
        [JsonProperty("dateCreated")]
        public DateTimeOffset? OlusturmaTarihi { get; set; }

        [JsonProperty("dateUpdated")]
        public DateTimeOffset? GuncellemeTarihi { get; set; }

        [JsonProperty("url")]
        public string Url { get; set; }

        [JsonProperty("media")]
        public List<Medya> Medyalar { get; set; }

        [JsonProperty("priceData")]
        public FiyatBilgisi Fiyat { get; set; }

        [JsonProperty("stockStatus")]
        public string StokDurumu { get; set; } // "inStock" ya da "outOfStock"

        /// <summary>
        /// This quantity is not nullable, so a missing field reads as 0, which SatildiMi then
        /// treats as sold out.
        /// </summary>
        [JsonProperty("stockQuantity")]
        public int StokAdedi { get; set; }

        [JsonProperty("shippingPayer")]
        public string KargoOdeyen { get; set; } // "buyerPays" ya da "sellerPays"

        [JsonProperty("categories")]
        public List<Kategori> Kategoriler { get; set; }

        [JsonProperty("variants")]
        public List<Varyant> Varyantlar { get; set; }

        /// <summary>
        /// Urunun opsiyonlari; varyantla karistirilmamali.
        /// </summary>
        [JsonProperty("options")]
        public List<Opsiyon> Opsiyonlar { get; set; }

        [JsonProperty("singleOption")]
        public bool TekOpsiyon { get; set; }

        [JsonProperty("customListing")]
        public bool OzelListeleme { get; set; }

        [JsonProperty("customNote")]
        public string OzelNot { get; set; }

        [JsonProperty("placementScore")]
        public string YerlesimPuani { get; set; }

        /// <summary>
        /// Hazirlama suresi, gun cinsinden.
        /// </summary>
        [JsonProperty("dispatchDuration")]
        public int SevkSuresi { get; set; }

        [JsonExtensionData]
        public IDictionary<string, JToken> Ek { get; set; }

        /// <summary>
        /// True when either list has at least one entry, and a null list counts the same as an
        /// empty one.
        /// </summary>
        [JsonIgnore]
        public bool VaryasyonluMu => (Varyantlar != null && Varyantlar.Count > 0)
                                     || (Opsiyonlar != null && Opsiyonlar.Count > 0);

        /// <summary>
        /// Either signal marks the product as sold: a quantity of 0 or less, or a stock status of
        /// "outOfStock" in any case. A product marked "inStock" with a quantity of 0 still counts
        /// as sold.
        /// </summary>
        [JsonIgnore]
        public bool SatildiMi => StokAdedi <= 0 || string.Equals(StokDurumu, "outOfStock", StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Shows the id and the title joined by a dash, for example "123 — Kupa".
        /// </summary>
        public override string ToString() => $"{Id} — {Baslik}";
    }
}
