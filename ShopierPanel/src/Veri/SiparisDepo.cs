/*
 * The local mirror of orders, on the siparis and siparis_kalem tables that Veritabani creates.
 * The flat columns serve the list, its filters and the counts; ham_json keeps the whole order for
 * the detail pane. Every value reaches SQL as a parameter.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;
using System.Globalization;
using Newtonsoft.Json;
using ShopierPanel.Api.Modeller;

namespace ShopierPanel.Veri
{
    /// <summary>
    /// Writes orders into the mirror and reads them back for the order list. Kaydet upserts the
    /// order row and then replaces all of its item rows; it runs inside the caller's transaction
    /// when one is passed. FiltreliSayi and Listele build their WHERE clause with the same KosulKur
    /// call, so the filtered count and the listed pages agree. Getir rebuilds a full order from
    /// ham_json, while Bosalt empties both tables. Dates are written as UTC round-trip text so that
    /// text comparison, ORDER BY and MAX follow time order.
    /// </summary>
    public class SiparisDepo
    {
        /// <summary>
        /// Source of commands; Komut takes an optional transaction, and every statement in Kaydet
        /// passes along the one it was given.
        /// </summary>
        private readonly Veritabani _db;

        public SiparisDepo(Veritabani db)
        {
            if (db == null) throw new ArgumentNullException("db");
            _db = db;
        }

        /// <summary>
        /// Siparişi kaydeder ya da günceller; kalemleri siparişle aynı hale getirir. REPLACE
        /// kullanılmaz: satırı silip yeniden yazar ve kalemler cascade ile gider.
        /// </summary>
        public void Kaydet(Siparis s, string senkronDamgasi, SQLiteTransaction islem = null)
        {
            // An order that is null or has no id is skipped without touching either table.
            if (s == null || string.IsNullOrEmpty(s.Id)) return;

            // Only the last shipment fills the flat tracking columns: with two shipments, the
            // second one's number and carrier are stored; an empty or null list stores NULL.
            Sevkiyat sonKargo = (s.Sevkiyatlar != null && s.Sevkiyatlar.Count > 0) ? s.Sevkiyatlar[s.Sevkiyatlar.Count - 1] : null;
            using (var c = _db.Komut(@"
INSERT INTO siparis (
    id, durum, odeme_durum, odeme_yontemi, taksitli, para_birimi, ara_toplam, kargo, indirim,
    toplam, alici_ad, alici_il, takip_no, kargo_firma, olusturma, ham_json, son_gorulme
) VALUES (
    @id, @durum, @odeme, @yontem, @taksitli, @para, @ara, @kargo, @indirim,
    @toplam, @alici, @il, @takip, @firma, @olusturma, @ham, @gorulme
)
ON CONFLICT(id) DO UPDATE SET
    durum=@durum, odeme_durum=@odeme, odeme_yontemi=@yontem, taksitli=@taksitli,
    para_birimi=@para, ara_toplam=@ara, kargo=@kargo, indirim=@indirim, toplam=@toplam,
    alici_ad=@alici, alici_il=@il, takip_no=@takip, kargo_firma=@firma,
    olusturma=@olusturma, ham_json=@ham, son_gorulme=@gorulme", islem))
            {
                c.Parameters.AddWithValue("@id", s.Id);
                // Bos turns null or empty text into DBNull, so these columns hold NULL instead of
                // an empty string.
                c.Parameters.AddWithValue("@durum", Bos(s.Durum));
                c.Parameters.AddWithValue("@odeme", Bos(s.OdemeDurumu));
                c.Parameters.AddWithValue("@yontem", Bos(s.OdemeYontemi));
                c.Parameters.AddWithValue("@taksitli", s.Taksitli ? 1 : 0);
                c.Parameters.AddWithValue("@para", Bos(s.ParaBirimi));
                // Tutar stores NULL for missing or blank amounts; otherwise the text goes through
                // FiyatBilgisi.Sayiya before it is bound.
                c.Parameters.AddWithValue("@ara", Tutar(s.Toplamlar == null ? null : s.Toplamlar.AraToplam));
                c.Parameters.AddWithValue("@kargo", Tutar(s.Toplamlar == null ? null : s.Toplamlar.Kargo));
                c.Parameters.AddWithValue("@indirim", Tutar(s.Toplamlar == null ? null : s.Toplamlar.Indirim));
                c.Parameters.AddWithValue("@toplam", Tutar(s.Toplamlar == null ? null : s.Toplamlar.Toplam));
                c.Parameters.AddWithValue("@alici", Bos(s.TeslimatBilgisi == null ? null : s.TeslimatBilgisi.AdSoyad));
                c.Parameters.AddWithValue("@il", Bos(s.TeslimatBilgisi == null ? null : s.TeslimatBilgisi.Il));
                c.Parameters.AddWithValue("@takip", Bos(sonKargo == null ? null : sonKargo.TakipNo));
                c.Parameters.AddWithValue("@firma", Bos(sonKargo == null ? null : sonKargo.Firma));
                // Stored as UTC round-trip text, the format that KosulKur's bounds and
                // EnYeniTarih's parse also use; without a date the column is NULL.
                c.Parameters.AddWithValue("@olusturma", s.OlusturmaTarihi.HasValue ? (object)s.OlusturmaTarihi.Value.UtcDateTime.ToString("o") : DBNull.Value);
                // The whole order is serialized here so that Getir can rebuild it for the detail
                // pane.
                c.Parameters.AddWithValue("@ham", JsonConvert.SerializeObject(s));
                c.Parameters.AddWithValue("@gorulme", senkronDamgasi);
                c.ExecuteNonQuery();
            }

            // Items are always deleted first, even when the new list is null, so items that
            // disappear from the order also leave the mirror.
            using (var sil = _db.Komut("DELETE FROM siparis_kalem WHERE siparis_id=@id", islem))
            {
                sil.Parameters.AddWithValue("@id", s.Id);
                sil.ExecuteNonQuery();
            }
            // A null item list leaves the order with no item rows.
            if (s.Kalemler == null) return;
            for (int i = 0; i < s.Kalemler.Count; i++)
            {
                var k = s.Kalemler[i];
                // Null items are skipped but i still advances, so sira keeps the position: items
                // [a, null, b] get sira 0 and 2.
                if (k == null) continue;
                using (var c = _db.Komut(
                    "INSERT INTO siparis_kalem(siparis_id, sira, urun_id, baslik, adet, fiyat, toplam)" +
                    " VALUES(@id, @sira, @urun, @baslik, @adet, @fiyat, @toplam)", islem))
                {
                    c.Parameters.AddWithValue("@id", s.Id);
                    c.Parameters.AddWithValue("@sira", i);
                    c.Parameters.AddWithValue("@urun", Bos(k.UrunId));
                    c.Parameters.AddWithValue("@baslik", Bos(k.Baslik));
                    c.Parameters.AddWithValue("@adet", k.Adet);
                    c.Parameters.AddWithValue("@fiyat", Tutar(k.Fiyat));
                    c.Parameters.AddWithValue("@toplam", Tutar(k.Toplam));
                    c.ExecuteNonQuery();
                }
            }
        }

        /// <summary>Aynadaki tüm sipariş sayısı.</summary>
        public int Sayi()
        {
            // With no result the count falls back to 0.
            var r = _db.TekDeger("SELECT COUNT(*) FROM siparis");
            return (r != null) ? Convert.ToInt32(r) : 0;
        }

        public int FiltreliSayi(SiparisFiltresi filtre)
        {
            var parametreler = new List<SQLiteParameter>();
            string kosul = KosulKur(filtre, parametreler);
            // The clause from KosulKur starts with its own leading space, or is empty, so it can
            // be appended directly.
            using (var c = _db.Komut("SELECT COUNT(*) FROM siparis" + kosul))
            {
                c.Parameters.AddRange(parametreler.ToArray());
                return Convert.ToInt32(c.ExecuteScalar());
            }
        }

        /// <summary>
        /// Liste tablosu; sayfa 1'den başlar, en yeni sipariş önce. Tutar metin döner: panel onu
        /// biçimlenmiş metinle değiştirir.
        /// </summary>
        public DataTable Listele(SiparisFiltresi filtre, int sayfa, int sayfaBoyu)
        {
            var parametreler = new List<SQLiteParameter>();
            string kosul = KosulKur(filtre, parametreler);
            // The item count comes from a correlated subquery, and the total is cast to TEXT for
            // the panel.
            string sql = @"
SELECT id, olusturma, alici_ad, alici_il,
       (SELECT COUNT(*) FROM siparis_kalem k WHERE k.siparis_id = siparis.id) AS kalem,
       CAST(toplam AS TEXT) AS toplam, durum, odeme_durum, takip_no, kargo_firma
FROM siparis" + kosul + " ORDER BY olusturma DESC LIMIT @al OFFSET @atla";

            var dt = new DataTable();
            using (var c = _db.Komut(sql))
            {
                c.Parameters.AddRange(parametreler.ToArray());
                c.Parameters.AddWithValue("@al", sayfaBoyu);
                // A page below 1 is treated as page 1; page 3 with 50 rows per page gives OFFSET
                // (3 - 1) * 50 = 100.
                c.Parameters.AddWithValue("@atla", (Math.Max(1, sayfa) - 1) * sayfaBoyu);
                using (var okuyucu = c.ExecuteReader())
                    dt.Load(okuyucu);
            }
            return dt;
        }

        /// <summary>Aynada geçen sipariş durumları.</summary>
        public List<string> Durumlar()
        {
            var liste = new List<string>();
            // NULL states are left out, and the rest are sorted for the filter list.
            using (var c = _db.Komut("SELECT DISTINCT durum FROM siparis WHERE durum IS NOT NULL ORDER BY durum"))
            using (var r = c.ExecuteReader())
                while (r.Read()) liste.Add(r.GetString(0));
            return liste;
        }

        /// <summary>Sipariş detayı ham_json'dan; yoksa ya da okunamazsa null.</summary>
        public Siparis Getir(string id)
        {
            using (var c = _db.Komut("SELECT ham_json FROM siparis WHERE id=@id"))
            {
                c.Parameters.AddWithValue("@id", id);
                object deger = c.ExecuteScalar();
                // A missing id gives null and a NULL column gives DBNull; both mean there is no
                // detail.
                if (deger == null || deger == DBNull.Value) return null;
                // Unreadable JSON returns null instead of throwing, so the caller handles it the
                // same way as a missing order.
                try { return JsonConvert.DeserializeObject<Siparis>(Convert.ToString(deger)); }
                catch (JsonException) { return null; }
            }
        }

        /// <summary>Sipariş aynasını boşaltır; silinen sipariş sayısını döner.</summary>
        public int Bosalt()
        {
            // Both deletes share one transaction, items first, so the tables are emptied together
            // or not at all.
            using (var tx = _db.IslemBaslat())
            {
                using (var c = _db.Komut("DELETE FROM siparis_kalem", tx)) c.ExecuteNonQuery();
                int silinen;
                // The returned count is the number of order rows only, not item rows.
                using (var c = _db.Komut("DELETE FROM siparis", tx)) silinen = c.ExecuteNonQuery();
                tx.Commit();
                return silinen;
            }
        }

        /// <summary>Aynadaki en yeni siparişin tarihi (UTC); ayna boşsa null.</summary>
        public DateTime? EnYeniTarih()
        {
            // MAX over the stored text gives the latest time because every value has the same UTC
            // round-trip format.
            var r = _db.TekDeger("SELECT MAX(olusturma) FROM siparis");
            DateTime d;
            if (r == null || r == DBNull.Value) return null;
            // RoundtripKind keeps the stored UTC marker; text that does not parse yields null.
            return DateTime.TryParse(Convert.ToString(r), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out d)
                ? (DateTime?)d.ToUniversalTime() : null;
        }

        /// <summary>
        /// Adds each parameter it needs to p and returns either "" or " WHERE " plus the conditions
        /// joined with AND; a null filter adds nothing.
        /// </summary>
        private static string KosulKur(SiparisFiltresi f, List<SQLiteParameter> p)
        {
            if (f == null) return "";
            var kosullar = new List<string>();
            if (!string.IsNullOrWhiteSpace(f.Arama))
            {
                kosullar.Add("(id LIKE @ara OR alici_ad LIKE @ara OR alici_il LIKE @ara OR takip_no LIKE @ara)");
                // One trimmed, %-wrapped parameter serves all four columns, so "ab" matches any of
                // them that contains ab.
                p.Add(new SQLiteParameter("@ara", "%" + f.Arama.Trim() + "%"));
            }
            if (!string.IsNullOrWhiteSpace(f.Durum))
            {
                kosullar.Add("durum = @durum");
                p.Add(new SQLiteParameter("@durum", f.Durum));
            }
            if (!string.IsNullOrWhiteSpace(f.OdemeDurumu))
            {
                kosullar.Add("odeme_durum = @odeme");
                p.Add(new SQLiteParameter("@odeme", f.OdemeDurumu));
            }
            // True keeps orders without a tracking number (NULL or empty), false keeps those with
            // one, and null does not filter; no parameter is needed.
            if (f.TakipsizMi.HasValue)
                kosullar.Add(f.TakipsizMi.Value ? "(takip_no IS NULL OR takip_no = '')" : "(takip_no IS NOT NULL AND takip_no <> '')");
            if (f.Baslangic.HasValue)
            {
                // Both date bounds are inclusive and are converted to UTC text before they are
                // compared with olusturma.
                kosullar.Add("olusturma >= @bas");
                p.Add(new SQLiteParameter("@bas", f.Baslangic.Value.ToUniversalTime().ToString("o")));
            }
            if (f.Bitis.HasValue)
            {
                kosullar.Add("olusturma <= @bit");
                p.Add(new SQLiteParameter("@bit", f.Bitis.Value.ToUniversalTime().ToString("o")));
            }
            return (kosullar.Count == 0) ? "" : " WHERE " + string.Join(" AND ", kosullar.ToArray());
        }

        private static object Bos(string s)
        {
            // Shared by Kaydet for every optional text column.
            return string.IsNullOrEmpty(s) ? (object)DBNull.Value : s;
        }

        private static object Tutar(string metin)
        {
            // Blank or whitespace-only text becomes NULL; any other text is bound as Sayiya's
            // result.
            return string.IsNullOrWhiteSpace(metin) ? (object)DBNull.Value : FiyatBilgisi.Sayiya(metin);
        }
    }
}
