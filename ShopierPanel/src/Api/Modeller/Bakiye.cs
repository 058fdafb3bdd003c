/*
 * One currency's balance as GET /v1/balance lists it. The amount stays as API text.
 */
using Newtonsoft.Json;

namespace ShopierPanel.Api.Modeller
{
    public class Bakiye
    {
        [JsonProperty("currency")]
        public string ParaBirimi { get; set; }

        [JsonProperty("amount")]
        public string Tutar { get; set; }
    }

    /// <summary>Odemenin gonderildigi hesap.</summary>
    public class OdemeHedefi
    {
        [JsonProperty("iban")]
        public string Iban { get; set; }
    }
}
