/*
 * Holds the price block that products and variants share. Prices are kept as API text and turned
 * into decimals only when asked for.
 */
using System.Globalization;
using Newtonsoft.Json;

namespace ShopierPanel.Api.Modeller
{
    /// <summary>
    /// Urunun ve varyantin fiyat bilgisi alanlari
    /// </summary>
    public class FiyatBilgisi
    {
        [JsonProperty("currency")]
        public string ParaBirimi { get; set; }

        [JsonProperty("price")]
        public string Fiyat { get; set; }

        [JsonProperty("discount")]
        public bool Indirim { get; set; }

        [JsonProperty("discountedPrice")]
        public string IndirimliFiyat { get; set; }

        [JsonProperty("shippingPrice")]
        public string KargoFiyati { get; set; }

        [JsonIgnore]
        public decimal FiyatSayi => Sayiya(Fiyat);

        [JsonIgnore]
        public decimal IndirimliFiyatSayi => Sayiya(IndirimliFiyat);

        /// <summary>
        /// Parses with the invariant culture, so "12.50" gives 12.5 whatever the machine locale is.
        /// Null, blank or unparsable text gives 0, which callers cannot tell apart from a real zero
        /// price.
        /// </summary>
        public static decimal Sayiya(string metin)
        {
            if (string.IsNullOrWhiteSpace(metin)) return 0;
            return decimal.TryParse(metin, NumberStyles.Any, CultureInfo.InvariantCulture, out var sonuc)
                ? sonuc
                : 0;
        }

        /// <summary>
        /// Writes two decimals with a dot, so 12.5 becomes "12.50" and 3.456 becomes "3.46". This
        /// matches the format that Sayiya reads back.
        /// </summary>
        public static string Metne(decimal deger) => deger.ToString("0.00", CultureInfo.InvariantCulture);
    }
}
