/*
 * One order as the order endpoints return it: status fields, totals, line items, delivery
 * address, shipments and refunds. Amounts stay as API text; the date goes through
 * EsnekTarihCevirici. A line item's selection and options are kept as raw tokens, since their
 * shape differs by product. Unknown fields are kept in Ek.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ShopierPanel.Api.Modeller
{
    /// <summary>GET /v1/orders ve GET /v1/orders/{orderId}.</summary>
    public class Siparis
    {
        [JsonProperty("id")]
        public string Id { get; set; }

        /// <summary>"fulfilled" ya da "unfulfilled".</summary>
        [JsonProperty("fulfillmentStatus")]
        public string Durum { get; set; }

        /// <summary>
        /// Payment status and method are kept as the API's text; no set of allowed values is
        /// checked here.
        /// </summary>
        [JsonProperty("paymentStatus")]
        public string OdemeDurumu { get; set; }

        [JsonProperty("paymentMethod")]
        public string OdemeYontemi { get; set; }

        /// <summary>
        /// Bound as a bool, so the reply must carry true or false here, while FinansalIslem binds
        /// the same JSON name to a TaksitBilgisi object.
        /// </summary>
        [JsonProperty("installment")]
        public bool Taksitli { get; set; }

        /// <summary>
        /// Nullable, so an order reply without dateCreated leaves it null.
        /// </summary>
        [JsonProperty("dateCreated")]
        [JsonConverter(typeof(EsnekTarihCevirici))]
        public DateTimeOffset? OlusturmaTarihi { get; set; }

        /// <summary>
        /// SiparisToplamlari has no currency of its own, so its amounts are read in this
        /// order-level currency.
        /// </summary>
        [JsonProperty("currency")]
        public string ParaBirimi { get; set; }

        [JsonProperty("totals")]
        public SiparisToplamlari Toplamlar { get; set; }

        /// <summary>
        /// These lists stay null, not empty, when the reply leaves them out, so check before
        /// iterating line items, shipments or refunds.
        /// </summary>
        [JsonProperty("lineItems")]
        public List<SiparisKalemi> Kalemler { get; set; }

        [JsonProperty("shippingInfo")]
        public TeslimatBilgisi TeslimatBilgisi { get; set; }

        [JsonProperty("fulfillments")]
        public List<Sevkiyat> Sevkiyatlar { get; set; }

        [JsonProperty("refunds")]
        public List<Iade> ParaIadeleri { get; set; }

        [JsonProperty("note")]
        public string Not { get; set; }

        [JsonExtensionData]
        public IDictionary<string, JToken> Ek { get; set; }
    }

    /// <summary>
    /// All four totals are text, so nothing here adds them up or checks that they agree.
    /// </summary>
    public class SiparisToplamlari
    {
        [JsonProperty("subtotal")]
        public string AraToplam { get; set; }

        /// <summary>
        /// Inside this class the name Kargo means this string amount, not the Kargo shipping-code
        /// class in the same namespace.
        /// </summary>
        [JsonProperty("shipping")]
        public string Kargo { get; set; }

        [JsonProperty("discount")]
        public string Indirim { get; set; }

        [JsonProperty("total")]
        public string Toplam { get; set; }
    }

    public class SiparisKalemi
    {
        [JsonProperty("productId")]
        public string UrunId { get; set; }

        [JsonProperty("title")]
        public string Baslik { get; set; }

        [JsonProperty("type")]
        public string Tip { get; set; }

        /// <summary>
        /// Quantity is bound as a number while prices stay text, so a reply without quantity gives
        /// 0.
        /// </summary>
        [JsonProperty("quantity")]
        public int Adet { get; set; }

        [JsonProperty("price")]
        public string Fiyat { get; set; }

        [JsonProperty("total")]
        public string Toplam { get; set; }

        /// <summary>
        /// Each element can be any JSON value, so check its token type before reading fields from
        /// it.
        /// </summary>
        [JsonProperty("selection")]
        public List<JToken> Secim { get; set; }

        [JsonProperty("options")]
        public List<JToken> Opsiyonlar { get; set; }
    }

    public class TeslimatBilgisi
    {
        [JsonProperty("fullName")]
        public string AdSoyad { get; set; }

        [JsonProperty("phone")]
        public string Telefon { get; set; }

        [JsonProperty("email")]
        public string Eposta { get; set; }

        [JsonProperty("address")]
        public string Adres { get; set; }

        [JsonProperty("district")]
        public string Ilce { get; set; }

        [JsonProperty("city")]
        public string Il { get; set; }

        /// <summary>
        /// Kept as text, so a postcode with leading zeros is not altered.
        /// </summary>
        [JsonProperty("postcode")]
        public string PostaKodu { get; set; }

        [JsonProperty("country")]
        public string Ulke { get; set; }
    }

    /// <summary>Siparisin bir kargo kaydi.</summary>
    public class Sevkiyat
    {
        [JsonProperty("shippingCompany")]
        public string Firma { get; set; }

        [JsonProperty("trackingNumber")]
        public string TakipNo { get; set; }

        /// <summary>
        /// Shipment status and type are free text and are separate from the order-level Durum on
        /// Siparis.
        /// </summary>
        [JsonProperty("status")]
        public string Durum { get; set; }

        [JsonProperty("type")]
        public string Tip { get; set; }

        [JsonProperty("method")]
        public string Yontem { get; set; }

        [JsonProperty("trackingUrl")]
        public string TakipAdresi { get; set; }
    }
}
