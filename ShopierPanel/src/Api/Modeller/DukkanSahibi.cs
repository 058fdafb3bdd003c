/*
 * The shop owner as GET /v1/shop/owner returns it: contact, company and bank blocks. Kurumsal and
 * AdSoyad are worked out from the other fields and are not part of the JSON.
 */
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ShopierPanel.Api.Modeller
{
    /// <summary>
    /// Newtonsoft.Json fills this from the owner reply. A nested block that the reply leaves out
    /// stays null, so check Iletisim, Sirket and BankaHesabi for null before reading them.
    /// </summary>
    public class DukkanSahibi
    {
        [JsonProperty("shopId")]
        public string DukkanId { get; set; }

        /// <summary><see cref="Modeller.UyelikTipi"/> degerlerinden biri.</summary>
        [JsonProperty("membershipType")]
        public string UyelikTipi { get; set; }

        [JsonProperty("firstName")]
        public string Ad { get; set; }

        [JsonProperty("surname")]
        public string Soyad { get; set; }

        [JsonProperty("contact")]
        public SahipIletisim Iletisim { get; set; }

        [JsonProperty("company")]
        public SahipSirket Sirket { get; set; }

        [JsonProperty("bankAccount")]
        public SahipBankaHesabi BankaHesabi { get; set; }

        /// <summary>
        /// Receives every JSON property that has no matching member here, so owner fields not
        /// listed above are kept instead of dropped.
        /// </summary>
        [JsonExtensionData]
        public IDictionary<string, JToken> Ek { get; set; }

        /// <summary>
        /// This is an exact, case-sensitive match with the UyelikTipi constant, so a null or any
        /// other spelling gives false. The Modeller prefix is needed because inside this class the
        /// bare name means the string property.
        /// </summary>
        [JsonIgnore]
        public bool Kurumsal => UyelikTipi == Modeller.UyelikTipi.Kurumsal;

        /// <summary>
        /// Null parts count as empty, and Trim removes the joining space: Ad "Deniz" with a null
        /// Soyad gives "Deniz", and both null give an empty string.
        /// </summary>
        [JsonIgnore]
        public string AdSoyad => ((Ad ?? "") + " " + (Soyad ?? "")).Trim();
    }

    public class SahipIletisim
    {
        [JsonProperty("email")]
        public string Eposta { get; set; }

        [JsonProperty("phone")]
        public string Telefon { get; set; }

        [JsonProperty("city")]
        public string Il { get; set; }

        [JsonProperty("country")]
        public string Ulke { get; set; }

        [JsonProperty("address")]
        public string Adres { get; set; }
    }

    public class SahipSirket
    {
        [JsonProperty("title")]
        public string Unvan { get; set; }

        [JsonProperty("taxOffice")]
        public string VergiDairesi { get; set; }

        [JsonProperty("taxNumber")]
        public string VergiNumarasi { get; set; }
    }

    public class SahipBankaHesabi
    {
        [JsonProperty("accountHolder")]
        public string HesapSahibi { get; set; }

        [JsonProperty("iban")]
        public string Iban { get; set; }
    }
}
