/*
 * Holds the strings that say whether the buyer or the seller pays shipping.
 */
namespace ShopierPanel.Api.Modeller
{
    /// <summary>
    /// Urun olusturma/guncelleme govdesindeki "shippingPayer" alani icin gecerli degerler.
    /// </summary>
    public static class KargoOdeyen
    {
        public const string Alici = "buyerPays";
        public const string Satici = "sellerPays";
    }
}
