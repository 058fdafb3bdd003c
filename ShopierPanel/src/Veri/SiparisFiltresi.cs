/*
 * Holds optional criteria for filtering cached orders as plain settable properties; nothing here
 * applies them.
 */
using System;

namespace ShopierPanel.Veri
{
    /// <summary>
    /// Önbellekteki siparişleri süzmek için isteğe bağlı kriterler.
    /// </summary>
    public class SiparisFiltresi
    {
        /// <summary>Arama metni.</summary>
        public string Arama { get; set; }

        /// <summary>Sipariş durumu.</summary>
        public string Durum { get; set; }

        /// <summary>Ödeme durumu.</summary>
        public string OdemeDurumu { get; set; }

        /// <summary>Kargo takip kodu girilmemiş (<c>true</c>) / girilmiş (<c>false</c>) siparişler.</summary>
        public bool? TakipsizMi { get; set; }

        /// <summary>Sipariş tarihi alt/üst sınırı.</summary>
        public DateTime? Baslangic { get; set; }
        /// <summary>
        /// Bitis is the upper date bound paired with Baslangic; both are nullable, so either can be
        /// left unset.
        /// </summary>
        public DateTime? Bitis { get; set; }
    }
}
