namespace ShopierPanel.Api.Modeller
{
    /// <summary>
    /// PUT /v1/discounts/automatics/{automaticId} govdesindeki "deductions" listesi icin gecerli
    /// degerler.
    /// </summary>
    public static class KesintiTipi
    {
        /// <summary>Komisyon Bedeli.</summary>
        public const string Komisyon = "serviceFee";
        /// <summary>Kargo Bedeli.</summary>
        public const string Kargo = "shippingFee";
        /// <summary>KDV Tutarı.</summary>
        public const string Kdv = "vat";
        /// <summary>Stopaj.</summary>
        public const string Stopaj = "wht";
    }
}
