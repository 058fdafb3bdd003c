/*
 * ShopierStub — platform REST API'sinin yerel yedeği (stand-in). Bu depodaki çağıranlardan
 * (ShopierServisi, ShopierIstemci, formlar) okunan davranışla yazıldı; gerçek API'nin kodu ya da
 * yayımlanmış bir sürümü kullanılmadı.
 *
 * Bu dosya: cüzdan uçları, hepsi salt okunur.
 *  - GET v1/balance: para birimi başına bakiye dizisi.
 *  - GET v1/balance/transactions: sayfalı bakiye hareketleri (FinansalIslem biçimi).
 *  - GET v1/payouts: sayfalı ödemeler.
 *  - GET v1/payouts/transactions/{payoutId}: o ödemeye giren hareketler, yani bakiye
 *    hareketlerinden "payoutId" alanı bu ödemeyi gösterenler.
 */
using System.Linq;
using Newtonsoft.Json.Linq;

namespace ShopierStub
{
    internal partial class Uclar
    {
        public Yanit BakiyeGetir(Istek istek)
        {
            return Sayfala(istek, _depo.Bakiye);
        }

        public Yanit BakiyeHareketleri(Istek istek)
        {
            return Sayfala(istek, _depo.BakiyeHareketleri);
        }

        public Yanit OdemeleriListele(Istek istek)
        {
            return Sayfala(istek, _depo.Odemeler);
        }

        public Yanit OdemeIslemleri(Istek istek)
        {
            string id = istek.Degisken("id");
            Gerekli(_depo.Odemeler, id, "Ödeme");
            return Sayfala(istek, _depo.BakiyeHareketleri.OfType<JObject>().Where(h => Depo.Metin(h["payoutId"]) == id));
        }
    }
}
