/*
 * Holds the two discount type strings, and IndirimMetni compares against Yuzde ignoring case.
 */
namespace ShopierPanel.Api.Modeller
{
    /// <summary>
    /// POST /v1/discounts govdesindeki "type" alani icin gecerli degerler.
    /// </summary>
    public static class IndirimTipi
    {
        public const string Tutar = "amount";
        public const string Yuzde = "percent";
    }
}
