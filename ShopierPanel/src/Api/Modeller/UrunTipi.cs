/*
 * Holds the product type strings for digital and physical products.
 */
namespace ShopierPanel.Api.Modeller
{
    /// <summary>
    /// Urundeki "type" alani icin gecerli degerler.
    /// </summary>
    public static class UrunTipi
    {
        public const string Dijital = "digital";
        public const string Fiziksel = "physical";
    }
}
