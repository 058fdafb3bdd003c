/*
 * Gives the uppercase language codes used to tag product text fields.
 */
namespace ShopierPanel.Api.Modeller
{
    /// <summary>
    /// Urun metin alanlarindaki (title, description) dil etiketi.
    /// </summary>
    public static class DukkanDili
    {
        public const string Turkce = "TR";
        public const string Ingilizce = "EN";
    }
}
