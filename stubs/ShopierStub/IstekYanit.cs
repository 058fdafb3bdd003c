/*
 * ShopierStub — platform REST API'sinin yerel yedeği (stand-in). Bu depodaki çağıranlardan
 * (ShopierServisi, ShopierIstemci, formlar) okunan davranışla yazıldı; gerçek API'nin kodu ya da
 * yayımlanmış bir sürümü kullanılmadı.
 *
 * Bu dosya: uçların gördüğü istek (Istek), uçların döndürdüğü yanıt (Yanit) ve bir ucun isteği
 * reddetmek için fırlattığı UcHatasi. Hata gövdesi istemcinin ApiHata'sının okuduğu düz biçimdir:
 * {"code": "...", "message": "..."}.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;

namespace ShopierStub
{
    /// <summary>Bir HTTP isteğinin uçlara verilen çözülmüş hali.</summary>
    internal class Istek
    {
        public string Metot { get; set; }

        /// <summary>Yolun çözülmüş parçaları; "v1/products/12" → ["v1","products","12"].</summary>
        public string[] Parcalar { get; set; }

        /// <summary>Sorgu parametreleri (adlar büyük/küçük harf duyarlı).</summary>
        public Dictionary<string, string> Sorgu { get; set; } = new Dictionary<string, string>(StringComparer.Ordinal);

        /// <summary>Yol desenindeki {ad} parçalarının değerleri.</summary>
        public Dictionary<string, string> Degiskenler { get; set; } = new Dictionary<string, string>(StringComparer.Ordinal);

        /// <summary>JSON gövde; gövde yoksa null.</summary>
        public JToken Govde { get; set; }

        public string IfNoneMatch { get; set; }

        public string SorguDegeri(string ad)
        {
            string deger;
            return Sorgu.TryGetValue(ad, out deger) ? deger : null;
        }

        public string Degisken(string ad)
        {
            string deger;
            return Degiskenler.TryGetValue(ad, out deger) ? deger : null;
        }

        /// <summary>Gövdeyi nesne olarak ister; yoksa ya da nesne değilse 400.</summary>
        public JObject GovdeNesnesi()
        {
            JObject nesne = Govde as JObject;
            if (nesne == null)
                throw new UcHatasi(400, "gecersizGovde", "İstek gövdesi bir JSON nesnesi olmalı.");
            return nesne;
        }
    }

    /// <summary>Bir ucun yanıtı: durum kodu, gövde ve ek başlıklar.</summary>
    internal class Yanit
    {
        public int Kod { get; set; }

        /// <summary>Null ise gövde yazılmaz (204, 304).</summary>
        public JToken Govde { get; set; }

        public Dictionary<string, string> Basliklar { get; } = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        public static Yanit Tamam(JToken govde, int kod = 200)
        {
            return new Yanit { Kod = kod, Govde = govde };
        }

        public static Yanit Bos(int kod)
        {
            return new Yanit { Kod = kod };
        }

        public static Yanit Hata(int kod, string hataKodu, string mesaj)
        {
            return new Yanit { Kod = kod, Govde = new JObject { { "code", hataKodu }, { "message", mesaj } } };
        }
    }

    /// <summary>Bir ucun isteği reddetmesi; sunucu bunu düz hata gövdesine çevirir.</summary>
    internal class UcHatasi : Exception
    {
        public int Kod { get; }
        public string HataKodu { get; }

        public UcHatasi(int kod, string hataKodu, string mesaj) : base(mesaj)
        {
            Kod = kod;
            HataKodu = hataKodu;
        }
    }
}
