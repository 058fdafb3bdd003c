/*
 * Names the bulk listing rules: leave unchanged, open, or hide.
 */
namespace ShopierPanel.Islem
{
    public static class ListelemeKurali
    {
        public const string Dokunma = "dokunma";
        public const string Ac = "ac";
        public const string Gizle = "gizle";
    }
}
