/*
 * Names the bulk price rules as string keys: leave unchanged, raise or lower by a percent or an
 * amount, or set a fixed price.
 */
namespace ShopierPanel.Islem
{
    public static class FiyatKurali
    {
        public const string Dokunma = "dokunma";
        public const string YuzdeArtir = "yuzde_artir";
        public const string YuzdeAzalt = "yuzde_azalt";
        public const string TutarArtir = "tutar_artir";
        public const string TutarAzalt = "tutar_azalt";
        public const string SabitYap = "sabit_yap";
    }
}
