/*
 * Lists which product fields the API lets a client send and builds request bodies from them.
 * Temizle filters a field map down to writable, non-null entries. SadeceFiyat and SadeceStok build
 * minimal bodies for a price or a stock change.
 */
using System.Collections.Generic;

namespace ShopierPanel.Api
{
    public static class YazilabilirAlanlar
    {
        public static readonly HashSet<string> SaltOkunur = new HashSet<string>
        {
            "id", "url", "dateCreated", "dateUpdated", "stockStatus", "placementScore"
        };

        public static readonly HashSet<string> YalnizcaOlusturmada = new HashSet<string>
        {
            "priceData.currency"
        };

        /// <summary>
        /// Yazilabilir excludes these fields just like the read-only ones.
        /// </summary>
        public static readonly HashSet<string> Asimetrik = new HashSet<string>
        {
            "dispatchDuration"
        };

        public static readonly HashSet<string> FiyatAltAlanlari = new HashSet<string>
        {
            "currency", "price"
        };

        public static bool Yazilabilir(string alan)
        {
            return !SaltOkunur.Contains(alan) && !Asimetrik.Contains(alan);
        }

        /// <summary>
        /// Returns a new map, empty for null input; only top-level keys are checked, so nested
        /// values such as priceData pass through unchanged.
        /// </summary>
        public static Dictionary<string, object> Temizle(Dictionary<string, object> govde)
        {
            Dictionary<string, object> temiz = new Dictionary<string, object>();
            if (govde == null) return temiz;
            foreach (KeyValuePair<string, object> kv in govde)
            {
                if (Yazilabilir(kv.Key) && kv.Value != null) temiz[kv.Key] = kv.Value;
            }
            return temiz;
        }

        public static Dictionary<string, object> SadeceFiyat(string paraBirimi, string fiyat)
        {
            // An empty or null currency defaults to TRY; the price string is sent unchanged.
            return new Dictionary<string, object>
            {
                { "priceData", new Dictionary<string, object>
                    {
                        { "currency", string.IsNullOrEmpty(paraBirimi) ? "TRY" : paraBirimi },
                        { "price", fiyat }
                    }
                }
            };
        }

        public static Dictionary<string, object> SadeceStok(int adet)
        {
            return new Dictionary<string, object> { { "stockQuantity", adet } };
        }
    }
}
