/*
 * One financial record: an order's transaction, a balance movement or a payout's line. The gross
 * block carries what the buyer paid and what reached the balance; deductions are listed per
 * currency (Kesintiler) and per kind (KesintiKirilimi). Amounts stay as API text.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ShopierPanel.Api.Modeller
{
    public class FinansalIslem
    {
        [JsonProperty("id")]
        public string Id { get; set; }

        /// <summary>"charge" ya da "adjustment".</summary>
        [JsonProperty("type")]
        public string Tip { get; set; }

        [JsonProperty("orderId")]
        public string SiparisId { get; set; }

        [JsonProperty("dateCreated")]
        [JsonConverter(typeof(EsnekTarihCevirici))]
        public DateTimeOffset? OlusturmaTarihi { get; set; }

        [JsonProperty("gross")]
        public BrutTutar Brut { get; set; }

        [JsonProperty("deductions")]
        public List<IslemTutari> Kesintiler { get; set; }

        [JsonProperty("deductionBreakdown")]
        public List<IslemTutari> KesintiKirilimi { get; set; }

        [JsonProperty("net")]
        public List<IslemTutari> Net { get; set; }

        [JsonProperty("installment")]
        public TaksitBilgisi Taksit { get; set; }

        [JsonProperty("description")]
        public string Aciklama { get; set; }

        [JsonExtensionData]
        public IDictionary<string, JToken> Ek { get; set; }
    }

    public class BrutTutar
    {
        /// <summary>Alicinin odedigi tutar, kendi para biriminde.</summary>
        [JsonProperty("sourceAmount")]
        public string KaynakTutar { get; set; }

        [JsonProperty("sourceCurrency")]
        public string KaynakParaBirimi { get; set; }

        [JsonProperty("exchangeRate")]
        public string DovizKuru { get; set; }

        [JsonProperty("amount")]
        public string OdemeTutari { get; set; }

        [JsonProperty("currency")]
        public string OdemeParaBirimi { get; set; }
    }

    /// <summary>Bir kesinti ya da net tutar; Tip yalniz kesinti kiriliminda dolu.</summary>
    public class IslemTutari
    {
        [JsonProperty("type")]
        public string Tip { get; set; }

        [JsonProperty("amount")]
        public string Tutar { get; set; }

        [JsonProperty("currency")]
        public string ParaBirimi { get; set; }
    }

    public class TaksitBilgisi
    {
        /// <summary>Ay olarak vade.</summary>
        [JsonProperty("term")]
        public int? Vade { get; set; }

        [JsonProperty("interestCost")]
        public string FaizMaliyeti { get; set; }

        [JsonProperty("currency")]
        public string ParaBirimi { get; set; }

        /// <summary>"buyer" ya da "seller".</summary>
        [JsonProperty("costBearer")]
        public string MaliyetiUstlenen { get; set; }
    }
}
