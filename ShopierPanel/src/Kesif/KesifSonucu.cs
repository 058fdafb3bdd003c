/*
 * Holds the results of endpoint probes. Each KesifSatiri records one request's method, path, HTTP
 * code, duration, note and saved file, and derives a status from the code. KesifSonucu collects
 * these rows with the output folder, summary file, sample ids and the last rate-limit headers
 * seen.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace ShopierPanel.Kesif
{
    /// <summary>Bir endpoint denemesinin özeti.</summary>
    public class KesifSatiri
    {
        public string Metot    { get; set; }
        public string Yol      { get; set; }
        public int    HttpKod  { get; set; }
        public long   SureMs   { get; set; }
        public string Not      { get; set; }
        public string DosyaAdi { get; set; }

        /// <summary>"basarili" / "bos" / "hata".</summary>
        public string Durum
        {
            get
            {
                // Any 2xx code, for example 204, counts as "basarili".
                if (HttpKod >= 200 && HttpKod < 300) return "basarili";
                // A code of 0 counts as "hata".
                if (HttpKod == 0)   return "hata";
                // 404 and 405 count as "bos"; every other code, for example 500 or 401, counts as
                // "hata".
                if (HttpKod == 404 || HttpKod == 405) return "bos";
                return "hata";
            }
        }
    }

    public class KesifSonucu
    {
        public string Klasor { get; set; }
        public string OzetDosyasi { get; set; }

        /// <summary>Keşifte bulunan örnek ürün kimliği.</summary>
        public string OrnekUrunId { get; set; }
        public string OrnekSiparisId { get; set; }

        /// <summary>
        /// The list starts empty so rows can be added without a null check.
        /// </summary>
        public List<KesifSatiri> Satirlar { get; set; } = new List<KesifSatiri>();

        /// <summary>Son gözlenen hız sınırı üstbilgileri.</summary>
        public Dictionary<string, string> LimitBasliklari { get; set; } = new Dictionary<string, string>();
    }
}
