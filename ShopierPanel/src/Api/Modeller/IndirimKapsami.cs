/*
 * Holds the scope strings. KapsamMetni compares against these exactly, so a value in another case
 * reads as all products.
 */
namespace ShopierPanel.Api.Modeller
{
    /// <summary>
    /// POST /v1/discounts/automatics govdesindeki "scope" alani icin gecerli degerler.
    /// </summary>
    public static class IndirimKapsami
    {
        public const string Tumu = "all";
        public const string SeciliUrunler = "selectedProducts";
        public const string SeciliKategoriler = "selectedCategories";
    }
}
