/*
 * Stores shop products in the local `urun` table and reads them back for the panel. Each product
 * is written both as flat columns, which are used for filtering and sorting, and as full JSON,
 * which is used to rebuild `Urun` objects. `Kaydet` compares a content hash from `OzetUret` with
 * the stored one to report new or changed products. It also stamps each product with the current
 * sync stamp, so that `GorulmeyenleriSay` and `GorulmeyenleriSil` can find products the latest
 * full sync did not return. Counting and listing both build their WHERE clause with `KosulKur`, so
 * the total count and the pages shown always agree.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json;
using ShopierPanel.Api.Modeller;
using ShopierPanel.Ayarlar;

namespace ShopierPanel.Veri
{
    /// <summary>
    /// <para>
    /// Ürün tablosu için veri erişimi. API'den gelen her <see cref="Urun"/>
    /// nesnesi hem arama/filtreleme için düz sütunlara hem de <c>ham_json</c>
    /// sütununa (bütün nesne) kaydedilir. Böylece yeni bir alan eklendiğinde
    /// tabloyu değiştirmeyi beklemeden veri kaybetmiyoruz.
    /// </para>
    /// </summary>
    public class UrunDepo
    {
        /// <summary>
        /// Every query goes through this object's `Komut` and `TekDeger`. Commands that take no
        /// transaction argument run without one.
        /// </summary>
        private readonly Veritabani _db;

        public UrunDepo(Veritabani db)
        {
            if (db == null) throw new ArgumentNullException("db");
            _db = db;
        }

        /// <summary>
        /// Ürünü kaydeder ya da mevcutsa günceller; <c>yerel_degisiklik</c>
        /// sıfırlanır. Kayıt yeniyse ya da özeti değiştiyse <c>true</c>,
        /// değişmeden kaldıysa <c>false</c> döner.
        /// </summary>
        public bool Kaydet(Urun u, string senkronDamgasi, SQLiteTransaction islem = null)
        {
            // A product with no Id cannot be keyed, so nothing is written and the caller sees it
            // as unchanged.
            if (u == null || string.IsNullOrEmpty(u.Id)) return false;

            string yeniOzet = OzetUret(u);
            string eskiOzet = null;

            // The old hash must be read before the upsert overwrites it. Passing the same
            // transaction means this read also sees rows written earlier in the same sync batch.
            using (var oku = _db.Komut(
                "SELECT ozet FROM urun WHERE id=@id", islem))
            {
                oku.Parameters.AddWithValue("@id", u.Id);
                var d = oku.ExecuteScalar();
                if (d != null && d != DBNull.Value) eskiOzet = Convert.ToString(d);
            }

            // No stored row, or a row whose `ozet` is NULL, counts as new.
            bool yeni = (eskiOzet == null);
            bool degisen = yeni || eskiOzet != yeniOzet;

            // The upsert always rewrites `son_gorulme` with the current stamp, even when nothing
            // changed. This is what keeps an unchanged product from being deleted by
            // `GorulmeyenleriSil`. It also always clears `yerel_degisiklik`.
            using (var c = _db.Komut(@"
INSERT INTO urun (
    id, baslik, aciklama, tip, fiyat, para_birimi, indirim, indirimli_fiyat,
    kargo_fiyati, stok_durum, stok, kargo_odeyen, ozel_listeleme, ozel_not,
    sevk_suresi, tek_opsiyon, varyasyonlu, url, olusturma, guncelleme,
    kategoriler_json, medya_json, varyantlar_json, opsiyonlar_json,
    ham_json, ozet, son_gorulme, yerel_degisiklik
) VALUES (
    @id, @baslik, @aciklama, @tip, @fiyat, @para, @indirim, @indfiyat,
    @kargofiyat, @stokdurum, @stok, @kargoodeyen, @ozelliste, @ozelnot,
    @sevk, @tekops, @varyasyonlu, @url, @olusturma, @guncelleme,
    @kategoriler, @medya, @varyantlar, @opsiyonlar,
    @ham, @ozet, @gorulme, 0
)
ON CONFLICT(id) DO UPDATE SET
    baslik=@baslik, aciklama=@aciklama, tip=@tip, fiyat=@fiyat,
    para_birimi=@para, indirim=@indirim, indirimli_fiyat=@indfiyat,
    kargo_fiyati=@kargofiyat, stok_durum=@stokdurum, stok=@stok,
    kargo_odeyen=@kargoodeyen, ozel_listeleme=@ozelliste, ozel_not=@ozelnot,
    sevk_suresi=@sevk, tek_opsiyon=@tekops, varyasyonlu=@varyasyonlu,
    url=@url, olusturma=@olusturma, guncelleme=@guncelleme,
    kategoriler_json=@kategoriler, medya_json=@medya,
    varyantlar_json=@varyantlar, opsiyonlar_json=@opsiyonlar,
    ham_json=@ham, ozet=@ozet, son_gorulme=@gorulme, yerel_degisiklik=0",
                islem))
            {
                c.Parameters.AddWithValue("@id",         u.Id);
                c.Parameters.AddWithValue("@baslik",     Bos(u.Baslik));
                c.Parameters.AddWithValue("@aciklama",   Bos(u.Aciklama));
                c.Parameters.AddWithValue("@tip",        Bos(u.Tip));
                // With no price object, the numeric columns get 0 and the currency becomes NULL.
                // These rows therefore still pass a `fiyat >= 0` filter.
                c.Parameters.AddWithValue("@fiyat",      u.Fiyat != null ? u.Fiyat.FiyatSayi            : 0m);
                c.Parameters.AddWithValue("@para",       u.Fiyat != null ? Bos(u.Fiyat.ParaBirimi)        : DBNull.Value);
                c.Parameters.AddWithValue("@indirim",    u.Fiyat != null && u.Fiyat.Indirim ? 1 : 0);
                c.Parameters.AddWithValue("@indfiyat",   u.Fiyat != null ? u.Fiyat.IndirimliFiyatSayi    : 0m);
                c.Parameters.AddWithValue("@kargofiyat", u.Fiyat != null ? FiyatBilgisi.Sayiya(u.Fiyat.KargoFiyati) : 0m);
                c.Parameters.AddWithValue("@stokdurum",  Bos(u.StokDurumu));
                c.Parameters.AddWithValue("@stok",       u.StokAdedi);
                c.Parameters.AddWithValue("@kargoodeyen", Bos(u.KargoOdeyen));
                c.Parameters.AddWithValue("@ozelliste",   u.OzelListeleme ? 1 : 0);
                c.Parameters.AddWithValue("@ozelnot",     Bos(u.OzelNot));
                c.Parameters.AddWithValue("@sevk",        u.SevkSuresi);
                c.Parameters.AddWithValue("@tekops",      u.TekOpsiyon ? 1 : 0);
                c.Parameters.AddWithValue("@varyasyonlu", u.VaryasyonluMu ? 1 : 0);
                c.Parameters.AddWithValue("@url",         Bos(u.Url));
                c.Parameters.AddWithValue("@olusturma",   Tarih(u.OlusturmaTarihi));
                c.Parameters.AddWithValue("@guncelleme",  Tarih(u.GuncellemeTarihi));
                c.Parameters.AddWithValue("@kategoriler", Json(u.Kategoriler));
                c.Parameters.AddWithValue("@medya",       Json(u.Medyalar));
                c.Parameters.AddWithValue("@varyantlar",  Json(u.Varyantlar));
                c.Parameters.AddWithValue("@opsiyonlar",  Json(u.Opsiyonlar));
                // The whole object is serialized. `Getir` and `HepsiniOku` restore products from
                // this column, not from the flat columns.
                c.Parameters.AddWithValue("@ham",        JsonConvert.SerializeObject(u));
                c.Parameters.AddWithValue("@ozet",       yeniOzet);
                c.Parameters.AddWithValue("@gorulme",    senkronDamgasi);
                c.ExecuteNonQuery();
            }

            // The result reflects the hash comparison only. The write above happens either way.
            return degisen;
        }

        /// <summary>Ürünün içeriğinin parmak izi. Değişim tespiti için.</summary>
        public static string OzetUret(Urun u)
        {
            // The fingerprint covers only the fields appended here. A change limited to the URL,
            // dates, shipping price, private note, the single-option flag or the variation flag
            // leaves the hash the same, so `Kaydet` reports the product as unchanged.
            var sb = new StringBuilder();
            sb.Append(u.Baslik).Append('|')
              .Append(u.Aciklama).Append('|')
              .Append(u.Tip).Append('|')
              .Append(u.Fiyat != null ? u.Fiyat.Fiyat : "").Append('|')
              .Append(u.Fiyat != null ? u.Fiyat.IndirimliFiyat : "").Append('|')
              .Append(u.StokDurumu).Append('|')
              .Append(u.StokAdedi).Append('|')
              .Append(u.KargoOdeyen).Append('|')
              .Append(u.OzelListeleme).Append('|')
              .Append(u.SevkSuresi).Append('|')
              .Append(Json(u.Medyalar)).Append('|')
              .Append(Json(u.Kategoriler)).Append('|')
              .Append(Json(u.Varyantlar)).Append('|')
              .Append(Json(u.Opsiyonlar));

            // The SHA1 digest is 20 bytes, written as 40 lowercase hex characters; for example, a
            // byte of 0x0A becomes "0a". This string is stored in `ozet`.
            using (var sha = SHA1.Create())
            {
                byte[] hash = sha.ComputeHash(Encoding.UTF8.GetBytes(sb.ToString()));
                var h = new StringBuilder(hash.Length * 2);
                foreach (byte b in hash) h.Append(b.ToString("x2"));
                return h.ToString();
            }
        }

        /// <summary>Tüm ürün sayısı.</summary>
        public int Sayi()
        {
            var r = _db.TekDeger("SELECT COUNT(*) FROM urun");
            // A null result from `TekDeger` is treated as an empty table.
            return (r != null) ? Convert.ToInt32(r) : 0;
        }

        /// <summary>Filtrelere uyan ürün sayısı.</summary>
        public int Sayi(UrunFiltresi filtre)
        {
            var parametreler = new List<SQLiteParameter>();
            // The same condition builder as `Listele` is used, so the count can serve as the page
            // total. A null filter gives no WHERE clause and counts every row.
            string kosul = KosulKur(filtre, parametreler);
            using (var c = _db.Komut("SELECT COUNT(*) FROM urun" + kosul))
            {
                c.Parameters.AddRange(parametreler.ToArray());
                return Convert.ToInt32(c.ExecuteScalar());
            }
        }

        /// <summary>Filtreli listeleme — arayüz tablosu için.</summary>
        public DataTable Listele(UrunFiltresi filtre, int atla, int al)
        {
            var parametreler = new List<SQLiteParameter>();
            string kosul = KosulKur(filtre, parametreler);
            // `SiralamaKur` returns `ORDER BY guncelleme DESC` for a null filter.
            string siralama = SiralamaKur(filtre);

            // The CASE expressions turn the stored API codes into display labels; any unknown code
            // is shown as stored. Filters still compare against the raw codes.
            string sql = @"
SELECT id, baslik,
       CASE tip
            WHEN 'digital'  THEN 'Dijital'
            WHEN 'physical' THEN 'Fiziksel'
            ELSE tip END AS tip,
       fiyat, para_birimi, stok,
       CASE stok_durum
            WHEN 'inStock'    THEN 'Stokta'
            WHEN 'outOfStock' THEN 'Tükendi'
            ELSE stok_durum END AS stok_durum,
       CASE ozel_listeleme WHEN 1 THEN 'Gizli' ELSE 'Açık' END AS listeleme,
       CASE varyasyonlu    WHEN 1 THEN 'Var'   ELSE '—'    END AS varyasyon,
       guncelleme, url, medya_json
FROM urun" + kosul + siralama + " LIMIT @al OFFSET @atla";

            // `LIMIT`/`OFFSET` do the paging. For example, the third page of 50 rows uses `atla` =
            // 100 and `al` = 50.
            var dt = new DataTable();
            using (var c = _db.Komut(sql))
            {
                c.Parameters.AddRange(parametreler.ToArray());
                c.Parameters.AddWithValue("@al", al);
                c.Parameters.AddWithValue("@atla", atla);
                using (var okuyucu = c.ExecuteReader())
                    dt.Load(okuyucu);
            }
            return dt;
        }

        /// <summary>
        /// Filtreye uyan TÜM ürünlerin nesnesi (ham_json'dan).
        /// </summary>
        public IEnumerable<Urun> HepsiniOku(UrunFiltresi filtre)
        {
            var parametreler = new List<SQLiteParameter>();
            // A null filter is replaced with a new default `UrunFiltresi`, so the sort direction
            // comes from that object's `Azalan` default rather than the null branch in
            // `SiralamaKur`. Because this is an iterator, none of this runs until enumeration
            // starts.
            string kosul = KosulKur(filtre ?? new UrunFiltresi(), parametreler);
            string siralama = SiralamaKur(filtre ?? new UrunFiltresi());
            string sql = "SELECT ham_json FROM urun" + kosul + siralama;

            // The command and reader stay open for as long as the caller is still enumerating.
            // They are released only when enumeration finishes or the enumerator is disposed.
            using (var c = _db.Komut(sql))
            {
                c.Parameters.AddRange(parametreler.ToArray());
                using (var okuyucu = c.ExecuteReader())
                {
                    while (okuyucu.Read())
                    {
                        // Rows with NULL JSON or JSON that fails to parse are skipped without
                        // notice, so the number of objects returned can be lower than
                        // `Sayi(filtre)`.
                        if (okuyucu.IsDBNull(0)) continue;
                        Urun u = null;
                        try { u = JsonConvert.DeserializeObject<Urun>(okuyucu.GetString(0)); }
                        catch (JsonException) { }
                        if (u != null) yield return u;
                    }
                }
            }
        }

        /// <summary>Tek ürün silme.</summary>
        public bool Sil(string id)
        {
            if (string.IsNullOrEmpty(id)) return false;
            using (var c = _db.Komut("DELETE FROM urun WHERE id=@id"))
            {
                c.Parameters.AddWithValue("@id", id);
                // Returns true only when a row with this id existed and was removed.
                return c.ExecuteNonQuery() > 0;
            }
        }

        /// <summary>Ürün detayı — ham_json'dan tam nesne.</summary>
        public Urun Getir(string id)
        {
            using (var c = _db.Komut("SELECT ham_json FROM urun WHERE id=@id"))
            {
                c.Parameters.AddWithValue("@id", id);
                // A missing row gives null. Unlike `HepsiniOku`, malformed JSON here raises
                // `JsonConvert`'s exception to the caller.
                object deger = c.ExecuteScalar();
                if (deger == null || deger == DBNull.Value) return null;
                return JsonConvert.DeserializeObject<Urun>(Convert.ToString(deger));
            }
        }

        /// <summary>
        /// Bu senkron turunda GÖRÜLMEYEN kayıt sayısı. Damga alındıktan sonra
        /// INSERT/UPDATE hep <paramref name="senkronDamgasi"/> yazar; hiçbiri
        /// olmayanlar = API'de artık olmayan ürünler. Tam çekim bittikten
        /// SONRA çağrılmalı (yoksa çekilmemiş sayfadaki ürünler de silinir).
        /// </summary>
        public int GorulmeyenleriSay(string senkronDamgasi)
        {
            // With SQL's `<>`, a row whose `son_gorulme` is NULL compares as unknown, so it is
            // neither counted here nor deleted below. For example, rows still carrying the
            // previous sync's stamp differ from the current stamp and are counted.
            using (var c = _db.Komut("SELECT COUNT(*) FROM urun WHERE son_gorulme <> @d"))
            {
                c.Parameters.AddWithValue("@d", senkronDamgasi);
                return Convert.ToInt32(c.ExecuteScalar());
            }
        }

        /// <summary>Bu senkronda görülmeyen ürünleri siler. Sildiği sayıyı döner.</summary>
        public int GorulmeyenleriSil(string senkronDamgasi)
        {
            // Deletes exactly the set counted by `GorulmeyenleriSay` for the same stamp, and
            // returns the number of rows removed.
            using (var c = _db.Komut("DELETE FROM urun WHERE son_gorulme <> @d"))
            {
                c.Parameters.AddWithValue("@d", senkronDamgasi);
                return c.ExecuteNonQuery();
            }
        }

        private static string KosulKur(UrunFiltresi f, List<SQLiteParameter> p)
        {
            if (f == null) return "";
            var kosullar = new List<string>();

            if (!string.IsNullOrWhiteSpace(f.Arama))
            {
                kosullar.Add("(baslik LIKE @ara OR aciklama LIKE @ara OR id LIKE @ara)");
                // The search text is trimmed and wrapped in `%` wildcards. SQLite's default LIKE
                // ignores case only for ASCII letters, and any `%` or `_` the user types acts as a
                // wildcard.
                p.Add(new SQLiteParameter("@ara", "%" + f.Arama.Trim() + "%"));
            }
            if (!string.IsNullOrWhiteSpace(f.Tip))
            {
                kosullar.Add("tip = @tip");
                p.Add(new SQLiteParameter("@tip", f.Tip));
            }
            if (!string.IsNullOrWhiteSpace(f.StokDurumu))
            {
                kosullar.Add("stok_durum = @sd");
                p.Add(new SQLiteParameter("@sd", f.StokDurumu));
            }
            if (f.OzelListeleme.HasValue)
            {
                kosullar.Add("ozel_listeleme = @ol");
                p.Add(new SQLiteParameter("@ol", f.OzelListeleme.Value ? 1 : 0));
            }
            if (f.Varyasyonlu.HasValue)
            {
                kosullar.Add("varyasyonlu = @vr");
                p.Add(new SQLiteParameter("@vr", f.Varyasyonlu.Value ? 1 : 0));
            }
            // Both price bounds are inclusive and can be used alone or together.
            if (f.EnAzFiyat.HasValue)
            {
                kosullar.Add("fiyat >= @fmin");
                p.Add(new SQLiteParameter("@fmin", f.EnAzFiyat.Value));
            }
            if (f.EnFazlaFiyat.HasValue)
            {
                kosullar.Add("fiyat <= @fmax");
                p.Add(new SQLiteParameter("@fmax", f.EnFazlaFiyat.Value));
            }
            if (f.SadeceStoksuz) kosullar.Add("stok <= 0");
            // This matches how `Json` stores a missing media list as "[]", as well as NULL or
            // empty values.
            if (f.SadeceGorselsiz) kosullar.Add("(medya_json IS NULL OR medya_json IN ('', '[]'))");
            if (f.SadeceYerTutuculu)
            {
                // This is a substring match on the media JSON, so any product whose media contains
                // the placeholder image value is included. With no placeholder set, none matches.
                string tutucu = AyarServisi.Ornek.Ayar.Yukleme.YerTutucuGorsel;
                kosullar.Add(string.IsNullOrEmpty(tutucu) ? "0" : "medya_json LIKE @yerTutucu");
                p.Add(new SQLiteParameter("@yerTutucu", "%" + tutucu + "%"));
            }

            return (kosullar.Count == 0) ? "" : " WHERE " + string.Join(" AND ", kosullar.ToArray());
        }

        private static string SiralamaKur(UrunFiltresi f)
        {
            // Kullanıcı girdisi SQL'e doğrudan konmuyor — sadece izin verilen
            // sütunlar kullanılıyor. Böylece enjeksiyon mümkün değil.
            string sutun = "guncelleme";
            // The field name is matched without regard to case. Any unrecognised name falls back
            // to `guncelleme`.
            if (f != null && !string.IsNullOrWhiteSpace(f.SiralamaAlani))
            {
                switch (f.SiralamaAlani.ToLowerInvariant())
                {
                    case "baslik":    sutun = "baslik";    break;
                    case "fiyat":     sutun = "fiyat";     break;
                    case "stok":      sutun = "stok";      break;
                    case "olusturma": sutun = "olusturma"; break;
                    case "id":        sutun = "id";        break;
                    default:          sutun = "guncelleme"; break;
                }
            }
            // With no filter, the newest updates come first.
            bool azalan = (f == null || f.Azalan);
            return " ORDER BY " + sutun + (azalan ? " DESC" : " ASC");
        }

        private static object Bos(string s)
        {
            // Both null and empty strings become NULL, so the table never holds an empty text in
            // these columns.
            return string.IsNullOrEmpty(s) ? (object)DBNull.Value : s;
        }

        private static object Tarih(DateTimeOffset? t)
        {
            if (!t.HasValue) return DBNull.Value;
            // Dates are converted to UTC and written in round-trip "o" format. Because every row
            // uses the same format, sorting these text columns follows chronological order.
            return t.Value.UtcDateTime.ToString("o");
        }

        private static string Json(object nesne)
        {
            // A null list is stored as "[]", the same as an empty list. The hash therefore cannot
            // tell the two apart.
            if (nesne == null) return "[]";
            return JsonConvert.SerializeObject(nesne);
        }
    }
}
