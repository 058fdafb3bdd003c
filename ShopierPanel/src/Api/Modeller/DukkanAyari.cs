/*
 * The shop's settings as GET /v1/shop/settings returns them, and the partial body that PUT takes.
 * The update body writes only the fields that are set: a null field is left out of the JSON, so
 * the server keeps its value.
 */
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ShopierPanel.Api.Modeller
{
    /// <summary>GET /v1/shop/settings.</summary>
    public class DukkanAyari
    {
        [JsonProperty("shortName")]
        public string KisaAd { get; set; }

        [JsonProperty("url")]
        public string Adres { get; set; }

        [JsonProperty("title")]
        public string Baslik { get; set; }

        [JsonProperty("slogan")]
        public string Slogan { get; set; }

        [JsonProperty("announcement")]
        public string Duyuru { get; set; }

        [JsonProperty("orderConfirmationText")]
        public string SiparisOnayMetni { get; set; }

        [JsonProperty("email")]
        public string Eposta { get; set; }

        [JsonProperty("phone")]
        public string Telefon { get; set; }

        [JsonProperty("public")]
        public bool HerkeseAcik { get; set; }

        [JsonProperty("cart")]
        public bool SepetAcik { get; set; }

        [JsonProperty("filter")]
        public bool FiltreAcik { get; set; }

        /// <summary><see cref="Modeller.MobilGorunum"/> degerlerinden biri.</summary>
        [JsonProperty("mobileList")]
        public string MobilGorunum { get; set; }

        [JsonProperty("showOutOfStock")]
        public bool StoksuzlariGoster { get; set; }

        /// <summary><see cref="DukkanDili"/> degerlerinden biri.</summary>
        [JsonProperty("language")]
        public string Dil { get; set; }

        [JsonProperty("vacationMode")]
        public bool TatilModu { get; set; }

        [JsonExtensionData]
        public IDictionary<string, JToken> Ek { get; set; }
    }

    /// <summary>PUT /v1/shop/settings govdesi: yalniz dolu alanlar gonderilir.</summary>
    [JsonObject(ItemNullValueHandling = NullValueHandling.Ignore)]
    public class DukkanAyariGuncelleme
    {
        [JsonProperty("title")]
        public string Baslik { get; set; }

        [JsonProperty("slogan")]
        public string Slogan { get; set; }

        [JsonProperty("announcement")]
        public string Duyuru { get; set; }

        [JsonProperty("orderConfirmationText")]
        public string SiparisOnayMetni { get; set; }

        [JsonProperty("email")]
        public string Eposta { get; set; }

        [JsonProperty("phone")]
        public string Telefon { get; set; }

        [JsonProperty("public")]
        public bool? HerkeseAcik { get; set; }

        [JsonProperty("cart")]
        public bool? SepetAcik { get; set; }

        [JsonProperty("filter")]
        public bool? FiltreAcik { get; set; }

        [JsonProperty("mobileList")]
        public string MobilGorunum { get; set; }

        [JsonProperty("showOutOfStock")]
        public bool? StoksuzlariGoster { get; set; }

        [JsonProperty("language")]
        public string Dil { get; set; }

        [JsonProperty("vacationMode")]
        public bool? TatilModu { get; set; }

        /// <summary>Gonderilecek (null olmayan) alan sayisi; 0 ise istek gonderilmez.</summary>
        public int DoluAlanSayisi()
        {
            return JObject.FromObject(this).Count;
        }

        public static DukkanAyariGuncelleme SadeceTatilModu(bool acik)
        {
            return new DukkanAyariGuncelleme { TatilModu = acik };
        }
    }
}
