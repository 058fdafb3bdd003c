/*
 * Copies products and orders from the shop API into the local SQLite database one page of 50 at a
 * time, and replaces the category table in one go. Each page is written inside one transaction
 * from _db.IslemBaslat. Every record saved in a run carries the same UTC timestamp taken at its
 * start. For products, that timestamp is later passed to GorulmeyenleriSay, and the count becomes
 * Kaybolan. Progress is pushed as SenkronDurumu snapshots, each run returns a SenkronSonucu, and
 * the timestamp is then written to settings and to AynaDepo. Product sync can send a stored ETag
 * for each page path so that unchanged pages are skipped.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using ShopierPanel.Api;
using ShopierPanel.Api.Modeller;
using ShopierPanel.Veri;

namespace ShopierPanel.Senkron
{
    /// <summary>Senkron sonucunda arayüze verilen özet.</summary>
    public class SenkronSonucu
    {
        public bool Basarili { get; set; }
        public int ToplamKayit { get; set; }
        /// <summary>
        /// In product sync, each page answered as unchanged adds the full page size of 50 without
        /// counting its records.
        /// </summary>
        public int Islenen { get; set; }
        /// <summary>
        /// Counts products for which UrunDepo.Kaydet returned true. Order sync never increases it.
        /// </summary>
        public int Degisen { get; set; }
        /// <summary>
        /// Pages the API answered as unchanged for the stored ETag, so nothing was written for
        /// them.
        /// </summary>
        public int AtlananSayfa { get; set; }

        /// <summary>Bu kez Shopier'de gözükmeyip yerelde eksilen kayıt sayısı.</summary>
        public int Kaybolan { get; set; }

        public string Hata { get; set; }
        public TimeSpan Sure { get; set; }
        public string HesapKimligi { get; set; }
        public bool IptalEdildi { get; set; }
        /// <summary>
        /// Set only by order sync, and only when a response carried a page count above zero.
        /// </summary>
        public bool SayfaBilgisiVar { get; set; }
        /// <summary>
        /// The number of the last order page requested. Product sync leaves it at zero.
        /// </summary>
        public int GezilenSayfa { get; set; }
    }

    /// <summary>İlerleme bilgisi — arayüzdeki çubuk bunu okur.</summary>
    public class SenkronDurumu
    {
        /// <summary>"urunler", "siparisler" vb. — hangi aşamada olduğumuz.</summary>
        public string Asama { get; set; }
        public int Sayfa { get; set; }
        public int ToplamSayfa { get; set; }
        public int Islenen { get; set; }
        public int ToplamKayit { get; set; }
        public int Degisen { get; set; }
        public int AtlananSayfa { get; set; }
        public string Mesaj { get; set; }

        /// <summary>
        /// For example, 120 processed out of 200 gives 60. The value is capped at 100 because
        /// skipped pages add a full 50, so Islenen can pass ToplamKayit.
        /// </summary>
        public int Yuzde
        {
            get
            {
                // Guards the division when the total is unknown or zero.
                if (ToplamKayit <= 0) return 0;
                int y = (int)(100.0 * Islenen / ToplamKayit);
                return y > 100 ? 100 : y;
            }
        }
    }

    /// <summary>
    /// Shopier ile veritabanı arasındaki köprü.
    ///
    /// İş kuralı: önce Shopier'den oku, gelen veriyi birebir kaydet.
    /// </summary>
    public class SenkronServisi
    {
        private readonly ShopierServisi _api;
        private readonly Veritabani _db;
        /// <summary>
        /// Created on first use in SiparisKaydet, so it is not readonly like the other fields.
        /// </summary>
        private SiparisDepo _siparisDepo;

        private readonly UrunDepo _urunDepo;

        public SenkronServisi(ShopierServisi api, Veritabani db)
        {
            if (api == null) throw new ArgumentNullException("api");
            if (db == null) throw new ArgumentNullException("db");
            _api = api;
            _db = db;
            _urunDepo = new UrunDepo(db);
        }

        /// <summary>Tüm ürünleri sayfa sayfa indirip veritabanına yazar.</summary>
        public async Task<SenkronSonucu> UrunleriSenkronlaAsync(
            bool etagKullan = true,
            IProgress<SenkronDurumu> ilerleme = null,
            CancellationToken iptal = default(CancellationToken))
        {
            var kronometre = Stopwatch.StartNew();
            var sonuc = new SenkronSonucu();
            // The round-trip "o" format produces a sortable ISO 8601 text. It is used as the stamp
            // on every record and setting written in this run.
            string damga = DateTime.UtcNow.ToString("o");

            Bildir(ilerleme, new SenkronDurumu { Asama = "baslangic", Mesaj = "İlk sayfa alınıyor, toplam kayıt sayısı okunacak..." });

            try
            {
                int sayfa = 1;
                int toplamSayfa = 1;
                // The same limit is part of the path used as the ETag key, so changing it starts a
                // new set of keys.
                int limit = 50;

                while (!iptal.IsCancellationRequested)
                {
                    string yol = string.Format("v1/products?limit={0}&page={1}", limit, sayfa);
                    // The key is the full path with its query. A stored tag only applies to the
                    // same page number at the same page size.
                    string etag = etagKullan ? _db.ETagOku(yol) : null;

                    var yanit = await _api.UrunleriListeleAsync(sayfa, limit, etag, iptal).ConfigureAwait(false);

                    // One failed page ends the whole run. Pages committed earlier stay in the
                    // database.
                    if (!yanit.Basarili)
                    {
                        sonuc.Hata = yanit.HataMetni;
                        _db.Logla("hata", "Ürün senkronu başarısız (sayfa " + sayfa + ")", sonuc.Hata);
                        break;
                    }

                    // When the response has no page data, toplamSayfa stays 1 and the loop ends
                    // after the first page.
                    if (yanit.Sayfa != null)
                    {
                        // Math.Max keeps a reported count of zero from ending the loop before page
                        // 1 has been handled.
                        toplamSayfa = Math.Max(1, yanit.Sayfa.ToplamSayfa);
                        sonuc.ToplamKayit = yanit.Sayfa.ToplamKayit;
                    }

                    // Nothing is written for an unchanged page. The products on it keep their
                    // older timestamp.
                    if (yanit.Degismedi)
                    {
                        // Sayfa değişmemiş — yerel kayıt zaten güncel.
                        sonuc.AtlananSayfa++;
                        // Adds the whole page size, even for a last page that holds fewer records.
                        sonuc.Islenen += limit;
                    }
                    else
                    {
                        var urunler = yanit.Veri ?? new System.Collections.Generic.List<Urun>();

                        // Bir sayfa = tek transaction. Binlerce INSERT'i tek tek yazmak
                        // hem yavaş hem de yarım kalınca temiz geri dönüşü yok.
                        using (var islem = _db.IslemBaslat())
                        {
                            foreach (Urun u in urunler)
                            {
                                if (_urunDepo.Kaydet(u, damga, islem)) sonuc.Degisen++;
                                sonuc.Islenen++;
                            }
                            // Commit is reached only after every product on the page is saved. An
                            // exception before it leaves the page uncommitted.
                            islem.Commit();
                        }

                        // The new tag is stored only after the commit, so a page whose write
                        // failed is not skipped on the next run.
                        if (etagKullan && yanit.ETag != null)
                            _db.ETagYaz(yol, yanit.ETag);

                        // An empty page ends the loop even when more pages were announced.
                        if (urunler.Count == 0) break;
                    }

                    Bildir(ilerleme, new SenkronDurumu
                    {
                        Asama = "urunler",
                        Sayfa = sayfa,
                        ToplamSayfa = toplamSayfa,
                        Islenen = sonuc.Islenen,
                        ToplamKayit = sonuc.ToplamKayit,
                        Degisen = sonuc.Degisen,
                        AtlananSayfa = sonuc.AtlananSayfa,
                        Mesaj = string.Format("Sayfa {0}/{1} — {2} kayıt işlendi", sayfa, toplamSayfa, sonuc.Islenen)
                    });

                    // The loop stops on the last announced page, so with no page data a single
                    // page is read.
                    if (sayfa >= toplamSayfa) break;
                    sayfa++;
                }

                sonuc.IptalEdildi = iptal.IsCancellationRequested;

                // Counting unseen products and marking a full sync happen only when every page was
                // actually read. Products on a skipped page were not saved again with this damga.
                if (!sonuc.IptalEdildi && sonuc.Hata == null && sonuc.AtlananSayfa == 0)
                {
                    sonuc.Kaybolan = _urunDepo.GorulmeyenleriSay(damga);
                    _db.AyarYaz("son_tam_senkron", damga);
                }

                // Written even after an error or cancellation, so it records the last attempt, not
                // the last success.
                _db.AyarYaz("son_urun_senkron", damga);
                new AynaDepo(_db).ZamanYaz("urun", sonuc.Islenen, sonuc.Hata);

                // Read from _api after the calls have run, and stored only when it is not null.
                if (_api.HesapKimligi != null)
                {
                    _db.AyarYaz("hesap_kimligi", _api.HesapKimligi);
                    sonuc.HesapKimligi = _api.HesapKimligi;
                }

                sonuc.Basarili = sonuc.Hata == null;
            }
            catch (OperationCanceledException)
            {
                // Cancellation leaves Basarili false. The finally block still fills in Sure.
                sonuc.IptalEdildi = true;
            }
            catch (Exception ex)
            {
                sonuc.Hata = ex.Message;
                _db.Logla("hata", "Ürün senkronunda beklenmeyen hata", ex.ToString());
            }
            finally
            {
                kronometre.Stop();
                sonuc.Sure = kronometre.Elapsed;
            }

            return sonuc;
        }

        /// <summary>Kategorileri indirip yerel tabloyu yeniler.</summary>
        public async Task<Sonuc<System.Collections.Generic.List<Kategori>>> KategorileriSenkronlaAsync(
            CancellationToken iptal = default(CancellationToken))
        {
            // On failure or empty data, the API result is returned as it is and the local table is
            // not touched.
            var sonuc = await _api.KategorileriListeleAsync(iptal).ConfigureAwait(false);
            if (!sonuc.Basarili || sonuc.Veri == null) return sonuc;

            using (var islem = _db.IslemBaslat())
            {
                // The table is emptied first, so categories no longer returned do not linger.
                // INSERT OR REPLACE then lets a repeated id in the response overwrite the earlier
                // row.
                _db.Calistir("DELETE FROM kategori");
                foreach (Kategori k in sonuc.Veri)
                {
                    using (var cmd = _db.Komut(
                        "INSERT OR REPLACE INTO kategori(id,baslik,yerlesim) VALUES(@i,@b,@y)", islem))
                    {
                        cmd.Parameters.AddWithValue("@i", k.Id);
                        cmd.Parameters.AddWithValue("@b", k.Baslik);
                        cmd.Parameters.AddWithValue("@y", k.Yerlesim);
                        cmd.ExecuteNonQuery();
                    }
                }
                islem.Commit();
            }

            return sonuc;
        }

        /// <summary>Siparişleri indirip veritabanına yazar.</summary>
        public async Task<SenkronSonucu> SiparisleriSenkronlaAsync(
            int enFazlaSayfa = 0,
            IProgress<SenkronDurumu> ilerleme = null,
            CancellationToken iptal = default(CancellationToken),
            string kapatilmaDurumu = null,
            DateTime? baslangic = null,
            DateTime? bitis = null)
        {
            var kronometre = Stopwatch.StartNew();
            var sonuc = new SenkronSonucu();
            string damga = DateTime.UtcNow.ToString("o");

            try
            {
                int sayfa = 1;
                int toplamSayfa = 1;
                int limit = 50;

                while (!iptal.IsCancellationRequested)
                {
                    // No ETag is sent for orders, so every page is downloaded and written again on
                    // each run.
                    var yanit = await _api.SiparisleriListeleAsync(
                        sayfa,
                        limit,
                        null,
                        iptal,
                        kapatilmaDurumu,
                        baslangic,
                        bitis).ConfigureAwait(false);

                    if (!yanit.Basarili)
                    {
                        sonuc.Hata = yanit.HataMetni;
                        break;
                    }

                    // A page count of zero is treated like no page data, so the loop falls back to
                    // checking whether the page came back short.
                    bool sayfaBilgisiVar = yanit.Sayfa != null && yanit.Sayfa.ToplamSayfa > 0;
                    if (sayfaBilgisiVar)
                    {
                        toplamSayfa = Math.Max(1, yanit.Sayfa.ToplamSayfa);
                        sonuc.ToplamKayit = yanit.Sayfa.ToplamKayit;
                        sonuc.SayfaBilgisiVar = true;
                    }

                    // Records the page just requested, so after the loop it holds the last page
                    // reached.
                    sonuc.GezilenSayfa = sayfa;

                    // A missing list is handled as an empty page. It still opens and commits an
                    // empty transaction before the loop ends.
                    var siparisler = yanit.Veri ?? new System.Collections.Generic.List<Siparis>();

                    using (var islem = _db.IslemBaslat())
                    {
                        foreach (Siparis s in siparisler)
                        {
                            SiparisKaydet(s, damga, islem);
                            sonuc.Islenen++;
                        }
                        islem.Commit();
                    }

                    Bildir(ilerleme, new SenkronDurumu
                    {
                        Asama = "siparisler",
                        Sayfa = sayfa,
                        ToplamSayfa = toplamSayfa,
                        Islenen = sonuc.Islenen,
                        ToplamKayit = sonuc.ToplamKayit,
                        Mesaj = string.Format("Sipariş sayfası {0}/{1}", sayfa, toplamSayfa)
                    });

                    // Pagination yoksa veya dönen sayı limitten küçükse son sayfadayız.
                    if (siparisler.Count == 0) break;
                    // With page data, the loop stops at the last page. Without it, a short page
                    // ends the loop: 50 orders move on to the next page, while 37 stop here.
                    if (sayfaBilgisiVar)
                    {
                        if (sayfa >= toplamSayfa) break;
                    }
                    else if (siparisler.Count < limit)
                    {
                        break;
                    }
                    // Zero means no cap. For example, enFazlaSayfa 3 stops after page 3 even if
                    // more pages exist.
                    if (enFazlaSayfa > 0 && sayfa >= enFazlaSayfa) break;
                    sayfa++;
                }

                // Written even after an error, as in product sync. Order sync has no full-sync
                // marker and no count of lost records.
                _db.AyarYaz("son_siparis_senkron", damga);
                new AynaDepo(_db).ZamanYaz("siparis", sonuc.Islenen, sonuc.Hata);
                sonuc.IptalEdildi = iptal.IsCancellationRequested;
                sonuc.Basarili = sonuc.Hata == null;
            }
            catch (OperationCanceledException)
            {
                sonuc.IptalEdildi = true;
            }
            catch (Exception ex)
            {
                sonuc.Hata = ex.Message;
                _db.Logla("hata", "Sipariş senkronunda beklenmeyen hata", ex.ToString());
            }
            finally
            {
                kronometre.Stop();
                sonuc.Sure = kronometre.Elapsed;
            }

            return sonuc;
        }

        private void SiparisKaydet(Siparis s, string damga, System.Data.SQLite.SQLiteTransaction islem)
        {
            // Created on the first order saved and then reused for later pages and later runs on
            // this instance.
            if (_siparisDepo == null) _siparisDepo = new SiparisDepo(_db);
            _siparisDepo.Kaydet(s, damga, islem);
        }

        private static void Bildir(IProgress<SenkronDurumu> ilerleme, SenkronDurumu durum)
        {
            if (ilerleme != null) ilerleme.Report(durum);
        }
    }

    /// <summary>Bir ayna senkronunun özeti.</summary>
    public class AynaSonucu
    {
        public string Tur { get; set; }
        public int Cekilen { get; set; }
        public int Silinen { get; set; }
        public bool Kesildi { get; set; }
        public string Hata { get; set; }

        /// <summary>
        /// Senkron yapılmadan geçildiyse işaretlenir; sayılar bu durumda sonuç sayılmaz.
        /// </summary>
        public bool Atlandi { get; set; }

        /// <summary>
        /// Derived only from Hata. A result marked Atlandi with no error still reports success.
        /// </summary>
        public bool Basarili { get { return Hata == null; } }
    }
}
