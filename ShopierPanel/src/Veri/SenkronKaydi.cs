/*
 * Holds one sync run's type, UTC time, record count and error text. It turns the time into an age,
 * and into a short Turkish label for the interface.
 */
using System;

namespace ShopierPanel.Veri
{
    /// <summary>
    /// Bir senkron turunun kaydı: türü, zamanı (UTC), kayıt sayısı ve hata metni.
    /// </summary>
    public class SenkronKaydi
    {
        public string Tur { get; set; }

        public DateTime? Zaman { get; set; }

        public int Kayit { get; set; }

        public string Hata { get; set; }

        /// <summary>Son senkrondan bu yana geçen süre; hiç çekilmediyse <c>null</c>.</summary>
        public TimeSpan? Yas
        {
            get
            {
                if (!Zaman.HasValue) return null;
                // The result is negative if `Zaman` is later than the current time.
                return DateTime.UtcNow - Zaman.Value;
            }
        }

        /// <summary>Arayüz için "az önce", "5 dk önce", "14:30 itibarıyla" gibi kısa metin.</summary>
        public string YasMetni()
        {
            if (!Zaman.HasValue) return "hiç çekilmedi";

            // `ToLocalTime` treats a `Zaman` of unspecified kind as UTC, so stored times must not
            // already be local.
            DateTime yerel = Zaman.Value.ToLocalTime();
            TimeSpan fark = DateTime.UtcNow - Zaman.Value;

            // A negative difference, meaning a future timestamp, also lands here and shows "az
            // önce".
            if (fark.TotalMinutes < 1) return "az önce";
            // Minutes are truncated, so 59.9 minutes shows as "59 dk önce". From one hour up to 24
            // hours, the local clock time is shown instead.
            if (fark.TotalMinutes < 60) return (int)fark.TotalMinutes + " dk önce";
            if (fark.TotalHours < 24) return yerel.ToString("HH:mm") + " itibarıyla";
            return yerel.ToString("dd.MM.yyyy HH:mm") + " itibarıyla";
        }
    }
}
