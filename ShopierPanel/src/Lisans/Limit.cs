/*
 * Names the licence limit keys: daily writes, bulk rows, daily new products, daily images and
 * total image megabytes.
 */
namespace ShopierPanel.Lisans
{
    public static class Limit
    {
        public const string GunlukYazma = "gunluk_yazma";
        public const string TopluSatir = "toplu_satir";
        public const string YeniUrunGunluk = "yeni_urun_gunluk";
        public const string GorselGunluk = "gorsel_gunluk";
        public const string GorselToplamMb = "gorsel_toplam_mb";
    }
}
