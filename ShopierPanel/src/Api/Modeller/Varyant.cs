/*
 * Holds one variant combination of a product, with selection ids and titles kept as parallel lists
 * matched by position. Every mapped field is left out on write when null, so a partly filled
 * variant sends only the fields it has, and unknown fields pass through Ek. KombinasyonAdi builds
 * a display name, KombinasyonAnahtari builds an order-free key for matching combinations, and
 * BoyutSayisi counts the selections.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ShopierPanel.Api.Modeller
{
    /// <summary>
    /// Urunun bir kombinasyonu
    /// </summary>
    public class Varyant
    {
        [JsonProperty("variationId", NullValueHandling = NullValueHandling.Ignore)]
        public List<string> VaryasyonIdleri { get; set; }

        [JsonProperty("variationTitle", NullValueHandling = NullValueHandling.Ignore)]
        public List<string> VaryasyonAdlari { get; set; }

        [JsonProperty("selectionId", NullValueHandling = NullValueHandling.Ignore)]
        public List<string> SecimIdleri { get; set; }

        [JsonProperty("selectionTitle", NullValueHandling = NullValueHandling.Ignore)]
        public List<string> SecimAdlari { get; set; }

        [JsonProperty("stockStatus", NullValueHandling = NullValueHandling.Ignore)]
        public string StokDurumu { get; set; } // "inStock" ya da "outOfStock"

        [JsonProperty("stockQuantity", NullValueHandling = NullValueHandling.Ignore)]
        public int? StokAdedi { get; set; }

        [JsonProperty("media", NullValueHandling = NullValueHandling.Ignore)]
        public List<Medya> Medyalar { get; set; }

        [JsonProperty("priceData", NullValueHandling = NullValueHandling.Ignore)]
        public FiyatBilgisi Fiyat { get; set; }

        [JsonProperty("primary", NullValueHandling = NullValueHandling.Ignore)]
        public bool? Birincil { get; set; }

        [JsonExtensionData]
        public IDictionary<string, JToken> Ek { get; set; }

        /// <summary>
        /// "Minyon / Kırmızı" seklinde bir kombinasyon adi uretir
        /// </summary>
        [JsonIgnore]
        public string KombinasyonAdi
        {
            get
            {
                // The selection titles drive the loop, so without them the name is empty even when
                // ids exist.
                if (SecimAdlari == null || SecimAdlari.Count == 0)
                    return string.Empty;
                var parcalar = new List<string>();
                for (int i = 0; i < SecimAdlari.Count; i++)
                {
                    // Variation titles are matched to selections by index, and a missing or
                    // shorter title list drops the prefix at that position. Titles
                    // ["Beden","Renk"] with selections ["M","Kırmızı"] give "Beden: M / Renk:
                    // Kırmızı", and with no titles the result is "M / Kırmızı".
                    var varyasyon = VaryasyonAdlari != null && i < VaryasyonAdlari.Count ? VaryasyonAdlari[i] : null;
                    parcalar.Add(string.IsNullOrEmpty(varyasyon) ? SecimAdlari[i] : $"{varyasyon}: {SecimAdlari[i]}");
                }
                return string.Join(" / ", parcalar);
            }
        }

        /// <summary>
        /// Bu kombinasyonu eslemek icin kullanilan, varyasyon siralamasindan bagimsiz anahtar
        /// </summary>
        [JsonIgnore]
        public string KombinasyonAnahtari
        {
            get
            {
                // Every variant without selection ids gets the same empty key.
                if (SecimIdleri == null || SecimIdleri.Count == 0)
                    return string.Empty;
                // Sorting a copy leaves SecimIdleri in its API order while making the key
                // independent of that order, so ids ["b","a"] and ["a","b"] both give "a+b". The
                // ordinal sort keeps the key the same under every culture.
                var kopya = new List<string>(SecimIdleri);
                kopya.Sort(StringComparer.Ordinal);
                return string.Join("+", kopya);
            }
        }

        /// <summary>
        /// Kac boyutlu bir kombinasyon (Minyon + Kirmizi = 2)
        /// </summary>
        [JsonIgnore]
        public int BoyutSayisi => SecimIdleri?.Count ?? 0;
    }
}
