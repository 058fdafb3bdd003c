/*
 * Holds the stock status strings, and Urun.SatildiMi checks the out-of-stock text ignoring case.
 */
namespace ShopierPanel.Api.Modeller
{
    /// <summary>
    /// Urun ve varyanttaki "stockStatus" alani icin gecerli degerler.
    /// </summary>
    public static class StokDurumu
    {
        public const string Var = "inStock";
        public const string Yok = "outOfStock";
    }
}
