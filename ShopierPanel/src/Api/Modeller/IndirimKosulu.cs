namespace ShopierPanel.Api.Modeller
{
    /// <summary>
    /// POST /v1/discounts/automatics govdesindeki "requirement" alani icin gecerli degerler.
    /// </summary>
    public static class IndirimKosulu
    {
        /// <summary>Belirli tutarin uzerindeki siparislere (mobil "Tutara göre").</summary>
        public const string Tutar = "amount";
        /// <summary>Belirli adetin uzerindeki siparislere (mobil "Miktara göre").</summary>
        public const string Adet = "quantity";
    }
}
