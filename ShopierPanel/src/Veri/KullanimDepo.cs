/*
 * Keeps per-day usage counters in a SQLite table keyed by a UTC date string, one row per day. Ekle
 * adds increments to today's row with an upsert, and Getir, Bugunku and SonGunler read rows back
 * as GunlukKullanim values. Database errors are caught, so callers get zero or empty results
 * instead. BildirilecekArtis and BildirimiOnayla work as a pair over per-date settings keys that
 * hold the totals already reported: the first returns today's totals minus those stored values,
 * and the second stores the current totals so the next call starts from them.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using SQLite = System.Data.SQLite;

namespace ShopierPanel.Veri
{
    /// <summary>
    /// Counters for one day; the numeric fields stay zero when that day has no stored row.
    /// </summary>
    public class GunlukKullanim
    {
        public string Tarih { get; set; }
        public long Yazma { get; set; }
        public long YeniUrun { get; set; }
        public long Yukleme { get; set; }
        public long YuklenenBayt { get; set; }
    }

    /// <summary>
    /// Günlük kullanım sayaçları: yazma, yeni ürün, yükleme ve yüklenen bayt sayıları gün başına tutulur.
    /// </summary>
    public class KullanimDepo
    {
        private readonly Veritabani _db;

        public KullanimDepo(Veritabani db)
        {
            if (db == null) throw new ArgumentNullException("db");
            _db = db;
        }

        /// <summary>
        /// Uses the UTC calendar date, so a new day's row starts at UTC midnight; the zero-padded
        /// yyyy-MM-dd text sorts in date order, which SonGunler's ORDER BY tarih relies on.
        /// </summary>
        private static string Bugun()
        {
            return DateTime.UtcNow.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        }

        /// <summary>Bir sipariş işlemi (siparis) bir yazma olarak sayılır.</summary>
        public void Ekle(long yazma = 0, long yeniUrun = 0, long yukleme = 0, long yuklenenBayt = 0, long siparis = 0)
        {
            // An order counts as a write, so Ekle(yazma: 2, siparis: 3) adds 5 to yazma.
            yazma += siparis;
            // Returning on all-zero input keeps a day with no activity from getting an empty row.
            if (yazma == 0 && yeniUrun == 0 && yukleme == 0 && yuklenenBayt == 0) return;
            // On any database error the increments are dropped and the call returns normally.
            try
            {
                // The first call of a day inserts the values and later calls add to them, so yazma
                // 5 followed by 3 stores 8.
                using (var cmd = _db.Komut(
                    "INSERT INTO kullanim(tarih, yazma, yeni_urun, yukleme, yuklenen_bayt)" +
                    " VALUES(@t, @y, @n, @u, @b)" +
                    " ON CONFLICT(tarih) DO UPDATE SET" +
                    "   yazma = yazma + @y," +
                    "   yeni_urun = yeni_urun + @n," +
                    "   yukleme = yukleme + @u," +
                    "   yuklenen_bayt = yuklenen_bayt + @b", null))
                {
                    cmd.Parameters.AddWithValue("@t", Bugun());
                    cmd.Parameters.AddWithValue("@y", yazma);
                    cmd.Parameters.AddWithValue("@n", yeniUrun);
                    cmd.Parameters.AddWithValue("@u", yukleme);
                    cmd.Parameters.AddWithValue("@b", yuklenenBayt);
                    cmd.ExecuteNonQuery();
                }
            }
            catch (Exception) { }
        }

        public GunlukKullanim Bugunku() { return Getir(Bugun()); }

        public GunlukKullanim Getir(string tarih)
        {
            // Created before the query so that a missing row or a failed query still returns this
            // object with Tarih set and zero counters, never null.
            var g = new GunlukKullanim { Tarih = tarih };
            try
            {
                using (var cmd = _db.Komut(
                    "SELECT yazma, yeni_urun, yukleme, yuklenen_bayt FROM kullanim WHERE tarih = @t", null))
                {
                    cmd.Parameters.AddWithValue("@t", tarih);
                    using (var rd = cmd.ExecuteReader())
                        if (rd.Read())
                        {
                            g.Yazma = rd.GetInt64(0);
                            g.YeniUrun = rd.GetInt64(1);
                            g.Yukleme = rd.GetInt64(2);
                            g.YuklenenBayt = rd.GetInt64(3);
                        }
                }
            }
            catch (Exception) { }
            return g;
        }

        /// <summary>
        /// Returns up to gun days that have rows, newest first; days without a row are left out
        /// rather than filled with zeros, and an error returns whatever was read before it.
        /// </summary>
        public List<GunlukKullanim> SonGunler(int gun = 14)
        {
            var liste = new List<GunlukKullanim>();
            try
            {
                using (var cmd = _db.Komut(
                    "SELECT tarih, yazma, yeni_urun, yukleme, yuklenen_bayt FROM kullanim" +
                    " ORDER BY tarih DESC LIMIT @n", null))
                {
                    cmd.Parameters.AddWithValue("@n", gun);
                    using (var rd = cmd.ExecuteReader())
                        while (rd.Read())
                            liste.Add(new GunlukKullanim
                            {
                                Tarih = rd.GetString(0),
                                Yazma = rd.GetInt64(1),
                                YeniUrun = rd.GetInt64(2),
                                Yukleme = rd.GetInt64(3),
                                YuklenenBayt = rd.GetInt64(4)
                            });
                }
            }
            catch (Exception) { }
            return liste;
        }

        /// <summary>
        /// Son bildirimden beri birikmiş artışlar — bugüne kadar bildirilen kadar düşülür,
        /// böylece aynı şey iki kere sayılmaz.
        /// </summary>
        public Dictionary<string, object> BildirilecekArtis()
        {
            var bugun = Bugunku();
            // The keys include the date, so on a new day no baseline exists yet, Sayi returns 0
            // for each, and the whole day's totals are reportable.
            long y = Sayi("bildirilen_yazma_" + bugun.Tarih), n = Sayi("bildirilen_yeni_" + bugun.Tarih),
                 u = Sayi("bildirilen_yukleme_" + bugun.Tarih), b = Sayi("bildirilen_bayt_" + bugun.Tarih);
            // For example, 12 writes today with 5 already reported gives 7; Math.Max keeps the
            // result at 0 if a stored value is larger than the current total.
            return new Dictionary<string, object>
            {
                { "yazma", Math.Max(0, bugun.Yazma - y) },
                { "yeni_urun", Math.Max(0, bugun.YeniUrun - n) },
                { "yukleme", Math.Max(0, bugun.Yukleme - u) },
                { "yuklenen_bayt", Math.Max(0, bugun.YuklenenBayt - b) }
            };
        }

        /// <summary>
        /// Stores today's totals as read at this call, and BildirilecekArtis subtracts them as the
        /// baseline from then on.
        /// </summary>
        public void BildirimiOnayla()
        {
            var bugun = Bugunku();
            _db.AyarYaz("bildirilen_yazma_" + bugun.Tarih, bugun.Yazma.ToString(CultureInfo.InvariantCulture));
            _db.AyarYaz("bildirilen_yeni_" + bugun.Tarih, bugun.YeniUrun.ToString(CultureInfo.InvariantCulture));
            _db.AyarYaz("bildirilen_yukleme_" + bugun.Tarih, bugun.Yukleme.ToString(CultureInfo.InvariantCulture));
            _db.AyarYaz("bildirilen_bayt_" + bugun.Tarih, bugun.YuklenenBayt.ToString(CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// A missing setting or a value that does not parse as an integer counts as 0.
        /// </summary>
        private long Sayi(string anahtar)
        {
            long v;
            return long.TryParse(_db.AyarOku(anahtar, null), NumberStyles.Integer, CultureInfo.InvariantCulture, out v) ? v : 0;
        }
    }
}
