/*
 * Names the price rounding modes: none, a whole number, .99 or .95 endings, or the nearest 5 or
 * 10.
 */
namespace ShopierPanel.Islem
{
    public static class Yuvarlama
    {
        public const string Yok = "yok";
        public const string TamSayi = "tam_sayi";
        public const string Kurus99 = "kurus_99";
        public const string Kurus95 = "kurus_95";
        public const string EnYakin5 = "en_yakin_5";
        public const string EnYakin10 = "en_yakin_10";
    }
}
