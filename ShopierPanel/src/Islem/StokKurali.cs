/*
 * Names the bulk stock rules: leave unchanged, set a fixed quantity, increase, decrease, or reset
 * to zero.
 */
namespace ShopierPanel.Islem
{
    public static class StokKurali
    {
        public const string Dokunma = "dokunma";
        public const string SabitYap = "sabit_yap";
        public const string Artir = "artir";
        public const string Azalt = "azalt";
        public const string Sifirla = "sifirla";
    }
}
