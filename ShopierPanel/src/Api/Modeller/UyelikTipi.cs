/*
 * Holds the membership type strings for personal and business accounts.
 */
namespace ShopierPanel.Api.Modeller
{
    /// <summary>
    /// Uyelik tipi icin gecerli degerler.
    /// </summary>
    public static class UyelikTipi
    {
        public const string Bireysel = "personal";
        public const string Kurumsal = "business";
    }
}
