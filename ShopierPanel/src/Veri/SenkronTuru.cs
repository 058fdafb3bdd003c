/*
 * Names the sync types as string keys, one each for products, orders, variations, balance,
 * payments and refunds.
 */
using ShopierPanel.Api;

namespace ShopierPanel.Veri
{
    public static class SenkronTuru
    {
        public const string Urun = "urun";
        public const string Siparis = "siparis";
        public const string Varyasyon = "varyasyon";
        public const string Bakiye = "bakiye";
        public const string Odeme = "odeme";
        public const string Iade = "iade";
    }

}
