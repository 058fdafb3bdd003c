/*
 * Mirrors the seller panel's data into a local SQLite database through the shared Veritabani
 * wrapper and reads it back. Each write method stores the whole object as JSON in ham_json next to
 * a few columns used only for ordering and filtering, and stamps every row with the caller's
 * damga. The matching Temizle method then deletes rows whose stamp differs, so one sync is a write
 * followed by a clean with the same stamp. Balances work differently: they are wiped and rewritten
 * in one transaction. The senkron_zamani table keeps, for each kind of data, the last sync time,
 * its record count and its error.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;

using System.Text;
using Newtonsoft.Json;
using ShopierPanel.Api.Modeller;

namespace ShopierPanel.Veri
{
    /// <summary>
    /// Yerel önbelleğe (SQLite) yazma/okuma: varyasyon, seçim, bakiye, ödeme,
    /// iade ve senkron zamanı.<br />
    /// ham_json sütunu bilinmeyen/değişen alanları kaybetmemek içindir; üstteki
    /// sütunlar sıralama + filtreleme içindir. <c>son_gorulme</c> tarama damgasıdır.
    /// </summary>
    public class AynaDepo
    {
        /// <summary>
        /// Every command and transaction in this class is created through this wrapper, so they all
        /// share its connection.
        /// </summary>
        private readonly Veritabani _db;

        public AynaDepo(Veritabani db)
        {
            // A null database is rejected here, so no later method has to check for it.
            _db = db ?? throw new ArgumentNullException(nameof(db));
        }

        // ------------------------------------------------------------------
        // Senkron zamanı
        // ------------------------------------------------------------------

        public void ZamanYaz(string tur, int kayit, string hata = null)
        {
            // Upserts one row per tur, so each kind of data keeps only its latest result; passing
            // a null hata clears an earlier error.
            using (var cmd = _db.Komut(
                @"
INSERT INTO senkron_zamani(tur,zaman,kayit,hata)
VALUES(@t,@z,@k,@h)
ON CONFLICT(tur) DO UPDATE SET
    zaman=excluded.zaman, kayit=excluded.kayit, hata=excluded.hata"))
            {
                cmd.Parameters.AddWithValue("@t", tur);
                // The time is stored as an ISO 8601 round-trip UTC string, which ZamanOku parses
                // back with RoundtripKind.
                cmd.Parameters.AddWithValue("@z", DateTime.UtcNow.ToString("o"));
                cmd.Parameters.AddWithValue("@k", kayit);
                cmd.Parameters.AddWithValue("@h", (object)hata ?? DBNull.Value);
                cmd.ExecuteNonQuery();
            }
        }

        public SenkronKaydi ZamanOku(string tur)
        {
            using (var cmd = _db.Komut(
                "SELECT zaman, kayit, hata FROM senkron_zamani WHERE tur=@t"))
            {
                cmd.Parameters.AddWithValue("@t", tur);
                using (var r = cmd.ExecuteReader())
                {
                    // With no row for this tur, the result carries only Tur, so a caller can treat
                    // that kind as never synced.
                    if (!r.Read()) return new SenkronKaydi { Tur = tur };
                    DateTime parsed = default(DateTime);
                    // A null or unparseable time gives a null Zaman instead of an exception; a
                    // valid time is normalised to UTC.
                    var ok = !r.IsDBNull(0) && DateTime.TryParse(r.GetString(0),
                        System.Globalization.CultureInfo.InvariantCulture,
                        System.Globalization.DateTimeStyles.RoundtripKind, out parsed);
                    return new SenkronKaydi
                    {
                        Tur = tur,
                        Zaman = ok ? (DateTime?)parsed.ToUniversalTime() : null,
                        Kayit = r.IsDBNull(1) ? 0 : r.GetInt32(1),
                        Hata = r.IsDBNull(2) ? null : r.GetString(2),
                    };
                }
            }
        }

        // ------------------------------------------------------------------
        // Varyasyonlar + seçimler (ham_json sütunu)
        // ------------------------------------------------------------------

        public void VaryasyonlariYaz(List<Varyasyon> liste, string damga)
        {
            // A null list writes nothing and refreshes no stamps.
            if (liste == null) return;
            // All rows go through one transaction, so if a statement throws before Commit, none of
            // the list is kept.
            using (var tx = _db.IslemBaslat())
            {
                foreach (var v in liste)
                {
                    // Entries without an Id are skipped because id is the upsert key.
                    if (v == null || string.IsNullOrEmpty(v.Id)) continue;
                    using (var cmd = _db.Komut(
                        @"
INSERT INTO varyasyon(id,baslik,yerlesim,ham_json,son_gorulme)
VALUES(@id,@b,@y,@h,@s)
ON CONFLICT(id) DO UPDATE SET
    baslik=excluded.baslik, yerlesim=excluded.yerlesim,
    ham_json=excluded.ham_json, son_gorulme=excluded.son_gorulme", tx))
                    {
                        cmd.Parameters.AddWithValue("@id", v.Id);
                        cmd.Parameters.AddWithValue("@b", (object)v.Baslik ?? DBNull.Value);
                        cmd.Parameters.AddWithValue("@y", v.Yerlesim);
                        // The full object is serialised so that fields without their own column
                        // survive; VaryasyonlariOku rebuilds items only from this JSON.
                        cmd.Parameters.AddWithValue("@h", JsonConvert.SerializeObject(v));
                        // The stamp marks the row as seen in this sync; VaryasyonTemizle later
                        // keeps only rows that carry the same value.
                        cmd.Parameters.AddWithValue("@s", damga);
                        cmd.ExecuteNonQuery();
                    }
                }
                // Without this Commit, disposing the transaction discards every row written in the
                // loop.
                tx.Commit();
            }
        }

        /// <summary>Son taramada görülmeyen varyasyonları siler.</summary>
        public int VaryasyonTemizle(string damga)
        {
            // Deletes every row whose stamp is missing or different, so it must run after
            // VaryasyonlariYaz with the same damga; called with a new stamp and no write, it
            // empties the table. Returns the number of rows deleted.
            using (var cmd = _db.Komut(
                "DELETE FROM varyasyon WHERE son_gorulme IS NULL OR son_gorulme <> @s"))
            {
                cmd.Parameters.AddWithValue("@s", damga);
                return cmd.ExecuteNonQuery();
            }
        }

        public List<Varyasyon> VaryasyonlariOku()
        {
            var liste = new List<Varyasyon>();
            using (var cmd = _db.Komut(
                "SELECT ham_json FROM varyasyon ORDER BY yerlesim, baslik"))
            using (var r = cmd.ExecuteReader())
                while (r.Read())
                {
                    // Rows whose JSON is empty or fails to parse come back null from Coz and are
                    // skipped, so one bad row does not fail the whole read.
                    var v = Coz<Varyasyon>(r.IsDBNull(0) ? null : r.GetString(0));
                    if (v != null) liste.Add(v);
                }
            return liste;
        }

        public void SecimleriYaz(string varyasyonId,
            List<VaryasyonSecimi> liste, string damga)
        {
            if (liste == null) return;
            using (var tx = _db.IslemBaslat())
            {
                // yerlesim is the position among written entries, not the input index: for [A,
                // null, B], A gets 0 and B gets 1, because the skip happens before the increment.
                var yerlesim = 0;
                foreach (var s in liste)
                {
                    if (s == null || string.IsNullOrEmpty(s.Id)) continue;
                    using (var cmd = _db.Komut(
                        @"
INSERT INTO secim(id,varyasyon_id,baslik,yerlesim,ham_json,son_gorulme)
VALUES(@id,@v,@b,@y,@h,@s)
ON CONFLICT(id) DO UPDATE SET
    varyasyon_id=excluded.varyasyon_id, baslik=excluded.baslik,
    yerlesim=excluded.yerlesim, ham_json=excluded.ham_json,
    son_gorulme=excluded.son_gorulme", tx))
                    {
                        cmd.Parameters.AddWithValue("@id", s.Id);
                        // Because varyasyon_id is part of the update, an option already stored
                        // under another variation is moved under this one.
                        cmd.Parameters.AddWithValue("@v", (object)varyasyonId ?? DBNull.Value);
                        cmd.Parameters.AddWithValue("@b", (object)s.Baslik ?? DBNull.Value);
                        cmd.Parameters.AddWithValue("@y", yerlesim);
                        cmd.Parameters.AddWithValue("@h", JsonConvert.SerializeObject(s));
                        cmd.Parameters.AddWithValue("@s", damga);
                        cmd.ExecuteNonQuery();
                    }
                    yerlesim++;
                }
                tx.Commit();
            }
        }

        public int SecimTemizle(string varyasyonId, string damga)
        {
            // Cleaning covers only one variation, so it must use the same damga that SecimleriYaz
            // used for that variation; options of other variations stay untouched.
            using (var cmd = _db.Komut(
                "DELETE FROM secim WHERE varyasyon_id=@v AND (son_gorulme IS NULL OR son_gorulme <> @s)"))
            {
                cmd.Parameters.AddWithValue("@v", varyasyonId);
                cmd.Parameters.AddWithValue("@s", damga);
                return cmd.ExecuteNonQuery();
            }
        }

        public List<VaryasyonSecimi> SecimleriOku(string varyasyonId)
        {
            var liste = new List<VaryasyonSecimi>();
            using (var cmd = _db.Komut(
                "SELECT ham_json FROM secim WHERE varyasyon_id=@v ORDER BY yerlesim, baslik"))
            {
                cmd.Parameters.AddWithValue("@v", varyasyonId);
                using (var r = cmd.ExecuteReader())
                    while (r.Read())
                    {
                        // Options come back in their stored yerlesim order, with unparseable rows
                        // dropped by Coz.
                        var s = Coz<VaryasyonSecimi>(r.IsDBNull(0) ? null : r.GetString(0));
                        if (s != null) liste.Add(s);
                    }
            }
            return liste;
        }

        // ------------------------------------------------------------------
        // Bakiye — taramada baştan yeniden yazılır
        // ------------------------------------------------------------------

        public void BakiyeYaz(List<Bakiye> liste, string damga)
        {
            // A null list returns before the delete, so the existing balances stay; an empty list
            // clears the table.
            if (liste == null) return;
            using (var tx = _db.IslemBaslat())
            {
                // Deleting first, inside the transaction, removes currencies that are absent from
                // the new list; if a later insert throws, the delete is rolled back with it.
                using (var temizle = _db.Komut("DELETE FROM bakiye", tx))
                    temizle.ExecuteNonQuery();
                foreach (var b in liste)
                {
                    if (b == null || string.IsNullOrEmpty(b.ParaBirimi)) continue;
                    using (var cmd = _db.Komut(
                        "INSERT OR REPLACE INTO bakiye(para_birimi,tutar,son_gorulme) VALUES(@p,@t,@s)", tx))
                    {
                        cmd.Parameters.AddWithValue("@p", b.ParaBirimi);
                        cmd.Parameters.AddWithValue("@t", (object)b.Tutar ?? DBNull.Value);
                        cmd.Parameters.AddWithValue("@s", damga);
                        cmd.ExecuteNonQuery();
                    }
                }
                tx.Commit();
            }
        }

        public List<Bakiye> BakiyeOku()
        {
            var liste = new List<Bakiye>();
            // Balances are read straight from their columns rather than from JSON, ordered by
            // currency code.
            using (var cmd = _db.Komut(
                "SELECT para_birimi, tutar FROM bakiye ORDER BY para_birimi"))
            using (var r = cmd.ExecuteReader())
                while (r.Read())
                    liste.Add(new Bakiye
                    {
                        ParaBirimi = r.GetString(0),
                        Tutar = r.IsDBNull(1) ? null : r.GetString(1),
                    });
            return liste;
        }

        // ------------------------------------------------------------------
        // Ödemeler
        // ------------------------------------------------------------------

        public void OdemeleriYaz(List<Odeme> liste, string damga)
        {
            if (liste == null) return;
            using (var tx = _db.IslemBaslat())
            {
                foreach (var o in liste)
                {
                    if (o == null || string.IsNullOrEmpty(o.Id)) continue;
                    using (var cmd = _db.Komut(
                        @"
INSERT INTO odeme(id,durum,tarih,tutar,para_birimi,ham_json,son_gorulme)
VALUES(@id,@d,@t,@tu,@p,@h,@s)
ON CONFLICT(id) DO UPDATE SET
    durum=excluded.durum, tarih=excluded.tarih, tutar=excluded.tutar,
    para_birimi=excluded.para_birimi, ham_json=excluded.ham_json,
    son_gorulme=excluded.son_gorulme", tx))
                    {
                        cmd.Parameters.AddWithValue("@id", o.Id);
                        cmd.Parameters.AddWithValue("@d", (object)o.Durum ?? DBNull.Value);
                        // UTC round-trip strings all have the same width and suffix, so sorting
                        // them as text in OdemeleriOku matches chronological order.
                        cmd.Parameters.AddWithValue("@t",
                            o.Tarih.HasValue ? (object)o.Tarih.Value.UtcDateTime.ToString("o") : DBNull.Value);
                        cmd.Parameters.AddWithValue("@tu", (object)o.Tutar ?? DBNull.Value);
                        cmd.Parameters.AddWithValue("@p", (object)o.ParaBirimi ?? DBNull.Value);
                        // As with variations, the JSON is the source for reads, and the columns
                        // above serve only ordering.
                        cmd.Parameters.AddWithValue("@h", JsonConvert.SerializeObject(o));
                        cmd.Parameters.AddWithValue("@s", damga);
                        cmd.ExecuteNonQuery();
                    }
                }
                tx.Commit();
            }
        }

        public List<Odeme> OdemeleriOku()
        {
            var liste = new List<Odeme>();
            // Newest payments come first; rows with a null tarih sort last in SQLite's descending
            // order, and id breaks ties.
            using (var cmd = _db.Komut(
                "SELECT ham_json FROM odeme ORDER BY tarih DESC, id DESC"))
            using (var r = cmd.ExecuteReader())
                while (r.Read())
                {
                    var o = Coz<Odeme>(r.IsDBNull(0) ? null : r.GetString(0));
                    if (o != null) liste.Add(o);
                }
            return liste;
        }

        // ------------------------------------------------------------------
        // İadeler / e-Arşiv talepleri
        // ------------------------------------------------------------------

        public void IadeleriYaz(List<Iade> liste, string damga)
        {
            if (liste == null) return;
            using (var tx = _db.IslemBaslat())
            {
                foreach (var i in liste)
                {
                    if (i == null || string.IsNullOrEmpty(i.Id)) continue;
                    using (var cmd = _db.Komut(
                        @"
INSERT INTO iade(id,siparis_id,tip,durum,talep,iade_tarih,tutar,
                 para_birimi,not_metni,ham_json,son_gorulme)
VALUES(@id,@sip,@tip,@d,@tl,@it,@tu,@p,@n,@h,@s)
ON CONFLICT(id) DO UPDATE SET
    siparis_id=excluded.siparis_id, tip=excluded.tip, durum=excluded.durum,
    talep=excluded.talep, iade_tarih=excluded.iade_tarih,
    tutar=excluded.tutar, para_birimi=excluded.para_birimi,
    not_metni=excluded.not_metni, ham_json=excluded.ham_json,
    son_gorulme=excluded.son_gorulme", tx))
                    {
                        cmd.Parameters.AddWithValue("@id", i.Id);
                        cmd.Parameters.AddWithValue("@sip", (object)i.SiparisId ?? DBNull.Value);
                        cmd.Parameters.AddWithValue("@tip", (object)i.Tip ?? DBNull.Value);
                        cmd.Parameters.AddWithValue("@d", (object)i.Durum ?? DBNull.Value);
                        // Request and refund dates use the same UTC round-trip format, so
                        // IadeleriOku can order by talep as text.
                        cmd.Parameters.AddWithValue("@tl",
                            i.TalepTarihi.HasValue ? (object)i.TalepTarihi.Value.UtcDateTime.ToString("o") : DBNull.Value);
                        cmd.Parameters.AddWithValue("@it",
                            i.IadeTarihi.HasValue ? (object)i.IadeTarihi.Value.UtcDateTime.ToString("o") : DBNull.Value);
                        // The model's Toplam property is stored in the tutar column.
                        cmd.Parameters.AddWithValue("@tu", (object)i.Toplam ?? DBNull.Value);
                        cmd.Parameters.AddWithValue("@p", (object)i.ParaBirimi ?? DBNull.Value);
                        cmd.Parameters.AddWithValue("@n", (object)i.Not ?? DBNull.Value);
                        cmd.Parameters.AddWithValue("@h", JsonConvert.SerializeObject(i));
                        cmd.Parameters.AddWithValue("@s", damga);
                        cmd.ExecuteNonQuery();
                    }
                }
                tx.Commit();
            }
        }

        /// <summary>
        /// En yeni talepten başlayarak okur; <paramref name="durum"/> verilirse
        /// yalnız o durumdaki kayıtlar (boşsa hepsi).
        /// </summary>
        public List<Iade> IadeleriOku(string durum = null)
        {
            var liste = new List<Iade>();
            var sql =
                "SELECT ham_json FROM iade";
            // The WHERE clause and its parameter are added under the same condition; a null or
            // empty durum returns every row.
            if (!string.IsNullOrEmpty(durum))
                sql += " WHERE durum=@d";
            sql += " ORDER BY talep DESC, id DESC";
            using (var cmd = _db.Komut(sql))
            {
                if (!string.IsNullOrEmpty(durum))
                    cmd.Parameters.AddWithValue("@d", durum);
                using (var r = cmd.ExecuteReader())
                    while (r.Read())
                    {
                        var i = Coz<Iade>(r.IsDBNull(0) ? null : r.GetString(0));
                        if (i != null) liste.Add(i);
                    }
            }
            return liste;
        }

        /// <summary>Bir tablodaki satır sayısı.</summary>
        public int Sayi(string tablo)
        {
            // The table name is concatenated into the SQL, so only the names listed here reach the
            // query; any other name returns 0 without touching the database.
            switch (tablo)
            {
                case "urun": case "siparis": case "varyasyon": case "secim":
                case "odeme": case "iade": case "kategori":
                    using (var cmd = _db.Komut("SELECT COUNT(*) FROM " + tablo))
                    {
                        var sonuc = cmd.ExecuteScalar();
                        // The null and DBNull checks fall back to 0 if the scalar yields no value.
                        return sonuc == null || sonuc is DBNull ? 0 : Convert.ToInt32(sonuc);
                    }
                default: return 0;
            }
        }

        // ------------------------------------------------------------------

        private static T Coz<T>(string json) where T : class
        {
            // Null, whitespace-only or malformed JSON all give null, and every caller skips null
            // results.
            if (string.IsNullOrWhiteSpace(json)) return null;
            try { return JsonConvert.DeserializeObject<T>(json); }
            catch (JsonException) { return null; }
        }
    }
}
