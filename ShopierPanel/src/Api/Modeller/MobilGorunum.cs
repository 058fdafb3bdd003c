/*
 * Holds the strings that choose a one-column or two-column mobile product layout.
 */
namespace ShopierPanel.Api.Modeller
{
    /// <summary>
    /// Urun olusturma/guncelleme govdesindeki "mobileList" alani icin gecerli degerler.
    /// </summary>
    public static class MobilGorunum
    {
        public const string TekSutun = "singleColumn";
        public const string CiftSutun = "doubleColumn";
    }
}
