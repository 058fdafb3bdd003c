/*
 * Holds the order status filter value that selects paid orders only.
 */
namespace ShopierPanel.Api.Modeller
{
    /// <summary>
    /// ?orderStatus= için geçerli değerler.
    /// </summary>
    public static class OdemeDurumu
    {
        public const string Odendi = "paid";
    }
}
