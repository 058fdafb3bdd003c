/*
 * Keeps a local copy of four kinds of shop data (variations with their selections, balances,
 * payments and refunds) in step with the remote API, and records each attempt's count and error
 * through AynaDepo. GerekirseAsync reads the last sync record for a kind and returns early with
 * Atlandi set while that record is younger than the allowed age. Otherwise it falls through to
 * CekAsync, which picks one private fetcher by kind name. Each fetcher fills an AynaSonucu and
 * writes the fetched rows with a UTC timestamp. On any failure it writes a zero-count record
 * carrying the error instead of throwing, so callers read the local tables once the returned task
 * completes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using ShopierPanel.Api;
using ShopierPanel.Api.Modeller;
using ShopierPanel.Veri;

namespace ShopierPanel.Senkron
{
    public class AynaSenkronServisi
    {
        // En çok 5 sayfa x 50 = 250 kayıt çekilir.
        private const int EnFazlaSayfa = 5;
        /// <summary>
        /// Every list call sends this page size, and a page shorter than it is taken as the last
        /// one.
        /// </summary>
        private const int SayfaBoyu = 50;

        private readonly ShopierServisi _api;
        private readonly Veritabani _db;
        /// <summary>
        /// Built in the constructor from the same Veritabani, so every row write and every sync
        /// record in this class goes through this one store.
        /// </summary>
        private readonly AynaDepo _depo;

        public AynaSenkronServisi(ShopierServisi api, Veritabani db)
        {
            // Both checks run before AynaDepo is created, so a null database never reaches its
            // constructor.
            if (api == null) throw new ArgumentNullException("api");
            if (db == null) throw new ArgumentNullException("db");
            _api = api;
            _db = db;
            _depo = new AynaDepo(db);
        }

        /// <summary>Süresi dolmamışsa ATLAR; dönünce yerel veriyi okuyabilir.</summary>
        public async Task<AynaSonucu> GerekirseAsync(string tur, TimeSpan enFazlaYas, CancellationToken iptal = default(CancellationToken))
        {
            // When Yas has no value the kind counts as stale and a fetch runs. For example, with
            // enFazlaYas of 10 minutes, a Yas of 4 minutes is skipped, but a Yas of exactly 10
            // minutes is not less than the limit and fetches.
            SenkronKaydi k = _depo.ZamanOku(tur);
            if (k.Yas.HasValue && k.Yas.Value < enFazlaYas)
                return new AynaSonucu { Tur = tur, Atlandi = true };
            return await CekAsync(tur, iptal).ConfigureAwait(false);
        }

        /// <summary>Geçmez; doğrudan çeker ve zaman kaydını yazar.</summary>
        public async Task<AynaSonucu> CekAsync(string tur, CancellationToken iptal = default(CancellationToken))
        {
            // Kind names are matched exactly and case-sensitively. The default branch returns Hata
            // without writing any sync record, so an unknown kind never marks anything as fetched.
            switch (tur)
            {
                case "varyasyon": return await VaryasyonAsync(iptal).ConfigureAwait(false);
                case "bakiye": return await BakiyeAsync(iptal).ConfigureAwait(false);
                case "odeme": return await OdemeAsync(iptal).ConfigureAwait(false);
                case "iade": return await IadeAsync(iptal).ConfigureAwait(false);
                default:
                    return new AynaSonucu { Tur = tur, Hata = "Bilinmeyen veri türü: " + tur };
            }
        }

        private async Task<AynaSonucu> VaryasyonAsync(CancellationToken iptal)
        {
            AynaSonucu sonuc = new AynaSonucu { Tur = "varyasyon" };
            // One stamp is taken at the start and passed to every row write and to both Temizle
            // calls of this run; the counts those calls return are summed into Silinen.
            string damga = DateTime.UtcNow.ToString("o");
            try
            {
                // Only the first page is requested, so at most SayfaBoyu (50) variations come
                // back; unlike payments and refunds there is no paging loop here.
                Sonuc<List<Varyasyon>> vSonuc = await _api.VaryasyonlariListeleAsync(1, SayfaBoyu, iptal).ConfigureAwait(false);
                if (!vSonuc.Basarili)
                {
                    sonuc.Hata = vSonuc.HataMetni ?? "Varyasyonlar alınamadı.";
                    _depo.ZamanYaz("varyasyon", 0, sonuc.Hata);
                    return sonuc;
                }

                // A null Veri becomes an empty list, so a successful empty reply still runs the
                // write and the cleanup below.
                List<Varyasyon> varyasyonlar = vSonuc.Veri ?? new List<Varyasyon>();
                _depo.VaryasyonlariYaz(varyasyonlar, damga);
                sonuc.Cekilen = varyasyonlar.Count;

                // Selections are requested one variation at a time, so 30 variations mean 30
                // further API calls after the first.
                foreach (Varyasyon v in varyasyonlar)
                {
                    // Cancellation only ends this loop; variation cleanup still runs and a success
                    // record is written with the count already fetched.
                    if (iptal.IsCancellationRequested) break;
                    // A variation without an Id is skipped, because its selections cannot be
                    // requested.
                    if (string.IsNullOrEmpty(v.Id)) continue;
                    Sonuc<List<VaryasyonSecimi>> sSonuc = await _api.SecimleriListeleAsync(v.Id, 1, SayfaBoyu, iptal).ConfigureAwait(false);
                    // A failed selection call is passed over silently: that variation's selections
                    // are neither written nor cleaned, and the run still ends as a success.
                    if (sSonuc.Basarili)
                    {
                        _depo.SecimleriYaz(v.Id, sSonuc.Veri ?? new List<VaryasyonSecimi>(), damga);
                        sonuc.Silinen += _depo.SecimTemizle(v.Id, damga);
                    }
                }

                // Variation cleanup runs once, after all selection work, with the same stamp.
                sonuc.Silinen += _depo.VaryasyonTemizle(damga);
                _depo.ZamanYaz("varyasyon", sonuc.Cekilen, null);
                return sonuc;
            }
            catch (Exception ex)
            {
                // Any exception thrown inside, whatever its kind, becomes Hata plus a zero-count
                // sync record, so the caller never sees it thrown.
                sonuc.Hata = ex.Message;
                _depo.ZamanYaz("varyasyon", 0, sonuc.Hata);
                return sonuc;
            }
        }

        private async Task<AynaSonucu> BakiyeAsync(CancellationToken iptal)
        {
            AynaSonucu sonuc = new AynaSonucu { Tur = "bakiye" };
            try
            {
                // Balances come from a single call, with no paging and no cleanup step.
                Sonuc<List<Bakiye>> bSonuc = await _api.BakiyeGetirAsync(iptal).ConfigureAwait(false);
                if (!bSonuc.Basarili)
                {
                    sonuc.Hata = bSonuc.HataMetni ?? "Bakiye alınamadı.";
                    _depo.ZamanYaz("bakiye", 0, sonuc.Hata);
                    return sonuc;
                }

                List<Bakiye> bakiyeler = bSonuc.Veri ?? new List<Bakiye>();
                // Unlike the other kinds, this stamp is taken at write time, not at method start.
                _depo.BakiyeYaz(bakiyeler, DateTime.UtcNow.ToString("o"));
                sonuc.Cekilen = bakiyeler.Count;
                _depo.ZamanYaz("bakiye", sonuc.Cekilen, null);
                return sonuc;
            }
            catch (Exception ex)
            {
                sonuc.Hata = ex.Message;
                _depo.ZamanYaz("bakiye", 0, sonuc.Hata);
                return sonuc;
            }
        }

        private async Task<AynaSonucu> OdemeAsync(CancellationToken iptal)
        {
            AynaSonucu sonuc = new AynaSonucu { Tur = "odeme" };
            string damga = DateTime.UtcNow.ToString("o");
            // The kind name is held once here and reused for every sync record this method writes.
            string tur = "odeme";
            try
            {
                List<Odeme> toplu = new List<Odeme>();
                // Example: with 120 remote payments the pages hold 50, 50 and 20 rows; 20 is under
                // 50, so the loop stops with 120 rows and Kesildi false.
                for (int sayfa = 1; sayfa <= EnFazlaSayfa; sayfa++)
                {
                    // If cancelled, the rows collected so far are still written and recorded as a
                    // success.
                    if (iptal.IsCancellationRequested) break;
                    Sonuc<List<Odeme>> oSonuc = await _api.OdemeleriListeleAsync(sayfa, SayfaBoyu, iptal).ConfigureAwait(false);
                    // A failure on any page discards the pages already collected, and nothing is
                    // written.
                    if (!oSonuc.Basarili)
                    {
                        sonuc.Hata = oSonuc.HataMetni ?? "Ödemeler alınamadı.";
                        _depo.ZamanYaz(tur, 0, sonuc.Hata);
                        return sonuc;
                    }
                    List<Odeme> parca = oSonuc.Veri ?? new List<Odeme>();
                    toplu.AddRange(parca);
                    if (parca.Count < SayfaBoyu) break; // karşı tarafın verisi bitti
                    // This is set whenever the fifth page is full, even if exactly 250 payments
                    // exist, because no further request is made to check.
                    if (sayfa == EnFazlaSayfa) sonuc.Kesildi = true;
                }
                // All pages are written in one call after the loop; no Temizle call follows,
                // unlike variations.
                _depo.OdemeleriYaz(toplu, damga);
                sonuc.Cekilen = toplu.Count;
                _depo.ZamanYaz(tur, sonuc.Cekilen, null);
                return sonuc;
            }
            catch (Exception ex)
            {
                sonuc.Hata = ex.Message;
                _depo.ZamanYaz(tur, 0, sonuc.Hata);
                return sonuc;
            }
        }

        private async Task<AynaSonucu> IadeAsync(CancellationToken iptal)
        {
            AynaSonucu sonuc = new AynaSonucu { Tur = "iade" };
            string damga = DateTime.UtcNow.ToString("o");
            try
            {
                List<Iade> toplu = new List<Iade>();
                for (int sayfa = 1; sayfa <= EnFazlaSayfa; sayfa++)
                {
                    if (iptal.IsCancellationRequested) break;
                    // The refund list call takes an extra third argument, passed as null here.
                    Sonuc<List<Iade>> iSonuc = await _api.IadeleriListeleAsync(sayfa, SayfaBoyu, null, iptal).ConfigureAwait(false);
                    if (!iSonuc.Basarili)
                    {
                        sonuc.Hata = iSonuc.HataMetni ?? "İadeler alınamadı.";
                        _depo.ZamanYaz("iade", 0, sonuc.Hata);
                        return sonuc;
                    }
                    List<Iade> parca = iSonuc.Veri ?? new List<Iade>();
                    toplu.AddRange(parca);
                    // Same stop rule as payments: a short page ends the loop before the limit
                    // check.
                    if (parca.Count < SayfaBoyu) break;
                    if (sayfa == EnFazlaSayfa) sonuc.Kesildi = true;
                }
                _depo.IadeleriYaz(toplu, damga);
                sonuc.Cekilen = toplu.Count;
                _depo.ZamanYaz("iade", sonuc.Cekilen, null);
                return sonuc;
            }
            catch (Exception ex)
            {
                sonuc.Hata = ex.Message;
                _depo.ZamanYaz("iade", 0, sonuc.Hata);
                return sonuc;
            }
        }
    }
}
