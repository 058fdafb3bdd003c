/*
 * Sends a group's queued product writes to Shopier one request at a time. It records each row's
 * outcome in the queue store and copies successful results into the local product store.
 * UygulaAsync and GeriAlAsync share the same loop: check cancellation, prepare the body, dispatch
 * through Gonder, update the counters, then report a progress snapshot. Gonder reduces every API
 * call to a success flag, an HTTP code and a text. The loops use these for the queue status, for
 * mirroring and for error samples.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using ShopierPanel.Api;
using ShopierPanel.Api.Modeller;
using ShopierPanel.Veri;

namespace ShopierPanel.Islem
{
    /// <summary>
    /// Kuyruktaki yazma işlemlerini çalıştırır; bu sınıf sırayı, ilerlemeyi ve sonucu yönetir.
    ///
    /// Tasarım: istekler birer birer atılır.
    /// </summary>
    public class KuyrukServisi
    {
        private readonly ShopierServisi _api;
        private readonly KuyrukDepo _kuyruk;
        private readonly UrunDepo _urunDepo;
        private readonly KullanimDepo _kullanim;

        /// <summary>
        /// Only api and kuyruk are checked for null. A null urunDepo turns off local mirroring in
        /// AynayaYaz, and a null kullanim turns off usage counting after each success.
        /// </summary>
        public KuyrukServisi(ShopierServisi api, KuyrukDepo kuyruk, UrunDepo urunDepo, KullanimDepo kullanim = null)
        {
            if (api == null) throw new ArgumentNullException("api");
            if (kuyruk == null) throw new ArgumentNullException("kuyruk");
            _api = api;
            _kuyruk = kuyruk;
            _urunDepo = urunDepo;
            _kullanim = kullanim;
        }

        /// <param name="ilerleme">Her işlem sonrası rapor edilir.</param>
        /// <param name="iptal">Tetiklenirse bir sonraki öğeden önce durur ve grubun kalanı iptal edilir.</param>
        public async Task<KuyrukSonucu> UygulaAsync(string grupId, IProgress<KuyrukDurumu> ilerleme = null, CancellationToken iptal = default(CancellationToken))
        {
            var sonuc = new KuyrukSonucu();
            // The row list is read once, up front. Toplam in the progress is fixed to that count
            // even if the loop stops early.
            var bekleyenler = _kuyruk.BekleyenleriAl(grupId, 10000);
            var durum = new KuyrukDurumu { Toplam = bekleyenler.Count };

            foreach (var isi in bekleyenler)
            {
                // Cancellation is checked only between rows. A request already sent runs to
                // completion and is recorded. GrubuIptalEt is called for the group before the loop
                // is left.
                if (iptal.IsCancellationRequested)
                {
                    sonuc.IptalEdildi = true;
                    _kuyruk.GrubuIptalEt(grupId);
                    break;
                }

                // A blank or unparsable GovdeJson never reaches the API. The row is written as
                // "hata" with HTTP code 0 and counted as failed.
                object govde = Govde(isi.GovdeJson);
                if (govde == null)
                {
                    _kuyruk.DurumYaz(isi.Id, "hata", 0, "Gövde okunamadı.");
                    sonuc.Hatali++;
                    durum.Hatali++;
                    HataEkle(sonuc, isi.HedefId, "gövde okunamadı");
                }
                else
                {
                    var sonuc2 = await Gonder(isi.Islem, isi.HedefId, govde, iptal).ConfigureAwait(false);
                    if (sonuc2.Key)
                    {
                        _kuyruk.DurumYaz(isi.Id, "basarili", sonuc2.Value.Key, null);
                        sonuc.Basarili++;
                        durum.Basarili++;
                        // Usage is added only after a successful request, and only when a usage
                        // store was given; a created product also counts as a new product.
                        if (_kullanim != null) _kullanim.Ekle(1, isi.Islem == "urun_olustur" ? 1 : 0, 0, 0);
                        // Yereldeki ürünü de güncelle; yoksa değişiklik panele yansımaz.
                        AynayaYaz(sonuc2.Value.Value);
                    }
                    else
                    {
                        _kuyruk.DurumYaz(isi.Id, "hata", sonuc2.Value.Key, sonuc2.Value.Value);
                        sonuc.Hatali++;
                        durum.Hatali++;
                        HataEkle(sonuc, isi.HedefId, sonuc2.Value.Value);
                    }
                }

                // Islenen counts failed rows too, so at every report it equals Basarili plus
                // Hatali.
                durum.Islenen++;
                durum.SonMesaj = isi.HedefId;
                // A fresh copy is reported each time because durum keeps changing. A Progress<T>
                // handler may run later on another thread and would otherwise see newer numbers.
                if (ilerleme != null) ilerleme.Report(Kopya(durum));
            }

            return sonuc;
        }

        /// <summary>
        /// Bir grupta uygulanmış değişikliklerin eski hallerini Shopier'e geri yollar ve
        /// geri alınan ürünleri işaretler.
        /// </summary>
        public async Task<KuyrukSonucu> GeriAlAsync(string grupId, IProgress<KuyrukDurumu> ilerleme = null, CancellationToken iptal = default(CancellationToken))
        {
            var sonuc = new KuyrukSonucu();
            // Each pair holds a product id (Key) and the body to restore (Value). Every pair is
            // sent as urun_guncelle.
            var liste = _kuyruk.GeriAlmaGovdeleri(grupId);
            var durum = new KuyrukDurumu { Toplam = liste.Count };

            foreach (var hedef in liste)
            {
                // Unlike UygulaAsync, stopping here only ends the loop. Nothing is written to the
                // queue for the items not yet reached.
                if (iptal.IsCancellationRequested) { sonuc.IptalEdildi = true; break; }

                var r = await Gonder("urun_guncelle", hedef.Key, hedef.Value, iptal).ConfigureAwait(false);
                if (r.Key)
                {
                    // Only a successful restore is marked; a failed one is counted and sampled.
                    // Rollbacks add no usage count.
                    _kuyruk.GeriAlindiIsaretle(grupId, hedef.Key);
                    sonuc.Basarili++;
                    durum.Basarili++;
                    AynayaYaz(r.Value.Value);
                }
                else
                {
                    sonuc.Hatali++;
                    durum.Hatali++;
                    HataEkle(sonuc, hedef.Key, r.Value.Value);
                }
                durum.Islenen++;
                durum.SonMesaj = hedef.Key;
                if (ilerleme != null) ilerleme.Report(Kopya(durum));
            }
            return sonuc;
        }

        // --- İşlemi gerçek metoda eşler ---
        // True olduğunda Value = (Key = HttpKod, Value = yanıt json'ı); False olduğunda
        // Value = (Key = HttpKod, Value = hata metni).
        private async Task<KeyValuePair<bool, KeyValuePair<int, string>>> Gonder(string islem, string hedefId, object govde, CancellationToken iptal)
        {
            // Any other operation name fails without a request, with HTTP code 0 and "Bilinmeyen
            // işlem" text. A failed call with no HataMetni gets "bilinmeyen hata".
            switch (islem)
            {
                case "urun_olustur":
                {
                    var s = await _api.UrunOlusturAsync(govde, iptal).ConfigureAwait(false);
                    return new KeyValuePair<bool, KeyValuePair<int, string>>(
                        s.Basarili, new KeyValuePair<int, string>(s.HttpKod, s.Basarili ? JsonConvert.SerializeObject(s.Veri) : (s.HataMetni ?? "bilinmeyen hata")));
                }
                case "urun_guncelle":
                {
                    var s = await _api.UrunGuncelleAsync(hedefId, govde, iptal).ConfigureAwait(false);
                    return new KeyValuePair<bool, KeyValuePair<int, string>>(
                        s.Basarili, new KeyValuePair<int, string>(s.HttpKod, s.Basarili ? JsonConvert.SerializeObject(s.Veri) : (s.HataMetni ?? "bilinmeyen hata")));
                }
                case "urun_sil":
                {
                    var s = await _api.UrunSilAsync(hedefId, iptal).ConfigureAwait(false);
                    // A successful delete carries null text, so AynayaYaz returns at once and the
                    // local product is left as it was.
                    return new KeyValuePair<bool, KeyValuePair<int, string>>(
                        s.Basarili, new KeyValuePair<int, string>(s.HttpKod, s.Basarili ? null : (s.HataMetni ?? "bilinmeyen hata")));
                }
                default:
                    return new KeyValuePair<bool, KeyValuePair<int, string>>(false, new KeyValuePair<int, string>(0, "Bilinmeyen işlem: " + islem));
            }
        }

        private static object Govde(string json)
        {
            if (string.IsNullOrWhiteSpace(json)) return null;
            // Only a JSON object is accepted. Any text Json.NET cannot read as an object is caught
            // here and reported as an unreadable body.
            try { return JObject.Parse(json); }
            catch (JsonException) { return null; }
        }

        private void AynayaYaz(string urunJson)
        {
            // The text is the serialized Veri from Gonder, and a product without an Id is not
            // saved. The save time is UTC in round-trip "o" format. Any failure here leaves the
            // already counted success untouched.
            if (_urunDepo == null || string.IsNullOrWhiteSpace(urunJson)) return;
            try
            {
                var urun = JsonConvert.DeserializeObject<Urun>(urunJson);
                if (urun != null && !string.IsNullOrEmpty(urun.Id))
                    _urunDepo.Kaydet(urun, DateTime.UtcNow.ToString("o"), null);
            }
            catch (Exception)
            {
                // Ürün yazıldı, sadece yerel yansıtma olmadı.
            }
        }

        // Yalnız ilk 10 hata örneği tutulur; sonrakiler yalnız sayılır.
        private static void HataEkle(KuyrukSonucu sonuc, string hedefId, string mesaj)
        {
            if (sonuc.HataOrnekleri.Count >= 10) return;
            sonuc.HataOrnekleri.Add((hedefId ?? "?") + ": " + mesaj);
        }

        private static KuyrukDurumu Kopya(KuyrukDurumu d)
        {
            return new KuyrukDurumu { Toplam = d.Toplam, Islenen = d.Islenen, Basarili = d.Basarili, Hatali = d.Hatali, SonMesaj = d.SonMesaj };
        }
    }
}
