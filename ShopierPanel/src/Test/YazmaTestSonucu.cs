/*
 * Holds the outcome of a write test that checks whether a product update accepts a partial body.
 * TestAdimi records one numbered step with its result and details. YazmaTestiSonucu gathers the
 * steps, the fields lost or changed, and whether the product was restored. Karar turns the
 * three-state finding into a one-line message.
 */
using System.Collections.Generic;

namespace ShopierPanel.Test
{
    /// <summary>Bir adımın sonucu.</summary>
    public class TestAdimi
    {
        public int Sira { get; set; }
        public string Ad { get; set; }
        public string Sonuc { get; set; }
        public bool Basarili { get; set; }
        public string Ayrinti { get; set; }
    }

    /// <summary>
    /// Yazma testinin özeti: ürün güncellemesinde kısmi gövdenin kabul edilip
    /// edilmediği, adımlar ve kaybolan / değişen alanlar.
    /// </summary>
    public class YazmaTestiSonucu
    {
        public bool Tamamlandi { get; set; }

        /// <summary>
        /// true  → PUT kısmi gövde kabul ediyor.
        /// false → PUT tam gövde istiyor.
        /// null  → Ölçülemedi (Hata'ya bak).
        /// </summary>
        public bool? KismiGovdeKabulEdiliyor { get; set; }

        public bool EskiHalineDondu { get; set; }
        public string Klasor { get; set; }
        public string Hata { get; set; }

        /// <summary>Bulguları tek satırlık, ekranda gösterilir.</summary>
        public string Karar
        {
            get
            {
                // An unmeasured result gives "Ölçülemedi" whatever Tamamlandi says.
                if (!KismiGovdeKabulEdiliyor.HasValue)
                    return "Ölçülemedi";
                return KismiGovdeKabulEdiliyor.Value
                    ? "PUT kısmi gövde kabul ediyor — sadece değişen alanı göndereceğiz"
                    : "PUT tam gövde istiyor — her güncellemede ürünün tamamı gönderilecek";
            }
        }

        /// <summary>
        /// The lists start empty, so steps and fields can be added without a null check.
        /// </summary>
        public List<TestAdimi> Adimlar { get; set; } = new List<TestAdimi>();
        public List<string> KaybolanAlanlar { get; set; } = new List<string>();
        public List<string> DegisenAlanlar { get; set; } = new List<string>();
    }
}
