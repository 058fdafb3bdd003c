/*
 * Carries product-list filter choices, where a null nullable field leaves that choice unset.
 */
using System.Data.SQLite;

namespace ShopierPanel.Veri
{
    public class UrunFiltresi
    {
        public string Arama { get; set; }
        public string Tip { get; set; }
        public string StokDurumu { get; set; }
        public bool? OzelListeleme { get; set; }
        public bool? Varyasyonlu { get; set; }
        public decimal? EnAzFiyat { get; set; }
        public decimal? EnFazlaFiyat { get; set; }
        public bool SadeceStoksuz { get; set; }
        public bool SadeceGorselsiz { get; set; }
        public bool SadeceYerTutuculu { get; set; }
        /// <summary>
        /// The default sort field is the urun table's guncelleme column, which has its own index.
        /// </summary>
        public string SiralamaAlani { get; set; } = "guncelleme";
        public bool Azalan { get; set; } = true;
    }
}
