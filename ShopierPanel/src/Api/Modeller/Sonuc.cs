/*
 * The typed result of one API call, as ShopierServisi.Coz fills it, with the flat error body and
 * the paging headers of the reply. HataMetni gives one line for the user: the transport error
 * first, then the API's message (or its code), and null when the call succeeded.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace ShopierPanel.Api.Modeller
{
    public class Sonuc<T>
    {
        public bool Basarili { get; set; }
        public T Veri { get; set; }
        public int HttpKod { get; set; }
        public long SureMs { get; set; }
        public string ETag { get; set; }
        /// <summary>304: istek basarili, Veri bos; cagiran onceki veriyi kullanir.</summary>
        public bool Degismedi { get; set; }
        public SayfaBilgisi Sayfa { get; set; }
        public ApiHata Hata { get; set; }
        /// <summary>Istek sunucuya ulasamadiysa (DNS, zaman asimi, baglanti) aciklamasi.</summary>
        public string AgHatasi { get; set; }

        public string HataMetni
        {
            get
            {
                if (!string.IsNullOrEmpty(AgHatasi)) return AgHatasi;
                if (Hata == null) return null;
                return !string.IsNullOrEmpty(Hata.Mesaj) ? Hata.Mesaj : Hata.Kod;
            }
        }
    }

    /// <summary>API'nin duz hata govdesi: {"code": "...", "message": "..."}.</summary>
    public class ApiHata
    {
        [JsonProperty("code")]
        public string Kod { get; set; }

        [JsonProperty("message")]
        public string Mesaj { get; set; }
    }

    /// <summary>Liste yanitlarindaki sayfalama basliklari.</summary>
    public class SayfaBilgisi
    {
        public int ToplamSayfa { get; set; }
        public int ToplamKayit { get; set; }

        /// <summary>Yanitta sayfalama basligi yoksa null.</summary>
        public static SayfaBilgisi BasliklardanOku(Dictionary<string, string> basliklar)
        {
            if (basliklar == null) return null;
            int sayfa = 0, kayit = 0;
            bool bulundu = false;
            foreach (KeyValuePair<string, string> kv in basliklar)
            {
                if (string.Equals(kv.Key, "X-Total-Pages", StringComparison.OrdinalIgnoreCase))
                    bulundu |= int.TryParse(kv.Value, out sayfa);
                else if (string.Equals(kv.Key, "X-Total-Count", StringComparison.OrdinalIgnoreCase))
                    bulundu |= int.TryParse(kv.Value, out kayit);
            }
            return bulundu ? new SayfaBilgisi { ToplamSayfa = sayfa, ToplamKayit = kayit } : null;
        }
    }
}
