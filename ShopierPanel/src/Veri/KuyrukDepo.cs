using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;
using Newtonsoft.Json;

namespace ShopierPanel.Veri
{
    /// <summary>
    /// Kuyruk tablosu + geri alma için yazılabilir alan yedekleri (anlik_goruntu).
    /// </summary>
    public class KuyrukDepo
    {
        private readonly Veritabani _db;

        public KuyrukDepo(Veritabani db)
        {
            if (db == null) throw new ArgumentNullException("db");
            _db = db;
        }

        /// <summary>Yeni bir GRUP kimliği üret — bir kullanıcı eylemi (örn. toplu fiyat düzenle).</summary>
        public static string YeniGrupId()
        {
            return DateTime.Now.ToString("yyyyMMdd-HHmmss", System.Globalization.CultureInfo.InvariantCulture)
                + "-" + Guid.NewGuid().ToString("N").Substring(0, 6);
        }

        /// <summary>
        /// İş ekle + (varsa) önceki yazılabilir alan değerlerini anlik_goruntu'ya kaydet — geri
        /// almanın temeli. anlikAlanlar: alan adı → {eski, yeni}.
        ///
        /// Transaction içinde atomik: ya hepsi (kuyruk satırı + varsa anlik_goruntu satırları)
        /// yazılır, ya hiçbiri.
        /// </summary>
        public long Ekle(string grupId, string islem, string hedefId, object govde,
            IEnumerable<KeyValuePair<string, string[]>> anlikAlanlar = null)
        {
            string govdeJson = JsonConvert.SerializeObject(govde);
            string tarih = DateTime.UtcNow.ToString("o");
            long id;

            using (var tx = _db.Baglanti.BeginTransaction())
            {
                using (var cmd = _db.Komut(
                    "INSERT INTO kuyruk(grup_id,islem,hedef_id,govde_json,durum,olusturma,guncelleme)" +
                    " VALUES(@g,@i,@h,@b,'bekliyor',@t,@t)", tx))
                {
                    cmd.Parameters.AddWithValue("@g", grupId);
                    cmd.Parameters.AddWithValue("@i", islem);
                    cmd.Parameters.AddWithValue("@h", hedefId);
                    cmd.Parameters.AddWithValue("@b", govdeJson);
                    cmd.Parameters.AddWithValue("@t", tarih);
                    cmd.ExecuteNonQuery();
                }
                using (var idKomutu = _db.Komut("SELECT last_insert_rowid()", tx))
                    id = Convert.ToInt64(idKomutu.ExecuteScalar());

                if (anlikAlanlar != null)
                {
                    foreach (var alan in anlikAlanlar)
                    {
                        using (var cmd = _db.Komut(
                            "INSERT INTO anlik_goruntu(grup_id,varlik,varlik_id,alan,eski,yeni,tarih)" +
                            " VALUES(@g,'urun',@vid,@alan,@eski,@yeni,@t)", tx))
                        {
                            cmd.Parameters.AddWithValue("@g", grupId);
                            cmd.Parameters.AddWithValue("@vid", hedefId);
                            cmd.Parameters.AddWithValue("@alan", alan.Key);
                            cmd.Parameters.AddWithValue("@eski", (object)(alan.Value.Length > 0 ? alan.Value[0] : null) ?? DBNull.Value);
                            cmd.Parameters.AddWithValue("@yeni", (object)(alan.Value.Length > 1 ? alan.Value[1] : null) ?? DBNull.Value);
                            cmd.Parameters.AddWithValue("@t", tarih);
                            cmd.ExecuteNonQuery();
                        }
                    }
                }
                tx.Commit();
            }
            return id;
        }

        /// <summary>Bu grup için serbest metin açıklama — "Dolum 14:32, 23 ürün".</summary>
        public void GrupAciklamasi(string grupId, string aciklama)
        {
            _db.AyarYaz("grup_aciklama_" + grupId, aciklama);
        }

        /// <summary>Bekleyen işler (grup filtreli), FIFO — durum='bekliyor' veya 'hata' olanlar.</summary>
        public List<KuyrukIsi> BekleyenleriAl(string grupId, int enFazla = 10000)
        {
            var liste = new List<KuyrukIsi>();
            using (var cmd = _db.Komut(
                "SELECT id,grup_id,islem,hedef_id,govde_json,durum,deneme,http_kod,yanit FROM kuyruk" +
                " WHERE durum IN ('bekliyor','hata') " + (grupId == null ? "" : "AND grup_id=@g ") +
                "ORDER BY id LIMIT @n", null))
            {
                if (grupId != null) cmd.Parameters.AddWithValue("@g", grupId);
                cmd.Parameters.AddWithValue("@n", enFazla);
                using (var rd = cmd.ExecuteReader()) while (rd.Read()) liste.Add(Oku(rd));
            }
            return liste;
        }

        private static KuyrukIsi Oku(SQLiteDataReader rd)
        {
            return new KuyrukIsi
            {
                Id = rd.GetInt64(0), GrupId = rd.IsDBNull(1) ? null : rd.GetString(1),
                Islem = rd.IsDBNull(2) ? null : rd.GetString(2), HedefId = rd.IsDBNull(3) ? null : rd.GetString(3),
                GovdeJson = rd.IsDBNull(4) ? null : rd.GetString(4), Durum = rd.IsDBNull(5) ? null : rd.GetString(5),
                Deneme = rd.IsDBNull(6) ? 0 : rd.GetInt32(6), HttpKod = rd.IsDBNull(7) ? 0 : rd.GetInt32(7),
                Yanit = rd.IsDBNull(8) ? null : rd.GetString(8)
            };
        }

        public void DurumYaz(long id, string durum, int httpKod, string yanit)
        {
            using (var cmd = _db.Komut(
                "UPDATE kuyruk SET durum=@d, http_kod=@h, yanit=@y, deneme=deneme+1, guncelleme=@t WHERE id=@id", null))
            {
                cmd.Parameters.AddWithValue("@d", durum);
                cmd.Parameters.AddWithValue("@h", httpKod);
                cmd.Parameters.AddWithValue("@y", Kirp(yanit, 2000));
                cmd.Parameters.AddWithValue("@t", DateTime.UtcNow.ToString("o"));
                cmd.Parameters.AddWithValue("@id", id);
                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>Grubun bekleyen işlerinin (hata alanlar dahil) tamamını bir kerede iptal eder.</summary>
        public void GrubuIptalEt(string grupId)
        {
            using (var cmd = _db.Komut(
                "UPDATE kuyruk SET durum='iptal', guncelleme=@t WHERE grup_id=@g AND durum IN ('bekliyor','hata')", null))
            {
                cmd.Parameters.AddWithValue("@t", DateTime.UtcNow.ToString("o"));
                cmd.Parameters.AddWithValue("@g", grupId);
                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>Geçmiş grupları özetle (sayılar + ilk tarih + varsa serbest açıklama). Yeni önce.</summary>
        public List<GrupOzeti> Gruplar(int enFazla = 30)
        {
            var liste = new List<GrupOzeti>();
            using (var cmd = _db.Komut(
                "SELECT grup_id," +
                "       SUM(CASE durum WHEN 'bekliyor' THEN 1 ELSE 0 END)," +
                "       SUM(CASE durum WHEN 'basarili' THEN 1 ELSE 0 END)," +
                "       SUM(CASE durum WHEN 'hata'     THEN 1 ELSE 0 END)," +
                "       SUM(CASE durum WHEN 'iptal'    THEN 1 ELSE 0 END)," +
                "       MIN(olusturma)" +
                " FROM kuyruk" +
                " GROUP BY grup_id" +
                " ORDER BY MIN(olusturma) DESC" +
                " LIMIT @n", null))
            {
                cmd.Parameters.AddWithValue("@n", enFazla);
                using (var rd = cmd.ExecuteReader())
                    while (rd.Read()) liste.Add(new GrupOzeti
                    {
                        GrupId = rd.IsDBNull(0) ? "" : rd.GetString(0),
                        Bekliyor = rd.GetInt32(1), Basarili = rd.GetInt32(2),
                        Hatali = rd.GetInt32(3), Iptal = rd.GetInt32(4),
                        Tarih = rd.IsDBNull(5) ? "" : rd.GetString(5)
                    });
            }
            foreach (var g in liste)
            {
                g.Aciklama = _db.AyarOku("grup_aciklama_" + g.GrupId, null) ?? "";
                g.GeriAlinabilir = GeriAlinabilirSayisi(g.GrupId);
            }
            return liste;
        }

        /// <summary>Bu grupta başarıyla gönderilmiş, henüz geri alınmamış anlık görüntüsü olan kaç ürün var.</summary>
        public int GeriAlinabilirSayisi(string grupId)
        {
            using (var cmd = _db.Komut(
                "SELECT COUNT(DISTINCT varlik_id) FROM anlik_goruntu a WHERE grup_id=@g AND geri_alindi=0" +
                " AND EXISTS (SELECT 1 FROM kuyruk k WHERE k.grup_id=a.grup_id AND k.hedef_id=a.varlik_id AND k.durum='basarili')", null))
            {
                cmd.Parameters.AddWithValue("@g", grupId);
                object o = cmd.ExecuteScalar();
                return o == null || o == DBNull.Value ? 0 : Convert.ToInt32(o);
            }
        }

        /// <summary>
        /// Geri alma için ürün başına bir yama oluşturur — yalnız bu grupta başarılı işi olan
        /// ürünler; aynı alan için birden fazla kayıt varsa id sırasıyla en son okunan eski değer
        /// alınır. Boş dönen ürünler atlanır.
        /// </summary>
        public List<KeyValuePair<string, Dictionary<string, object>>> GeriAlmaGovdeleri(string grupId)
        {
            var liste = new List<KeyValuePair<string, Dictionary<string, object>>>();

            var degisenler = new HashSet<string>(StringComparer.Ordinal);
            using (var cmd = _db.Komut(
                "SELECT DISTINCT hedef_id FROM kuyruk WHERE grup_id=@g AND durum='basarili'", null))
            {
                cmd.Parameters.AddWithValue("@g", grupId);
                using (var rd = cmd.ExecuteReader())
                    while (rd.Read()) if (!rd.IsDBNull(0)) degisenler.Add(rd.GetString(0));
            }

            // varlik_id → (alan → eski değer); id sırasıyla, son yazma üzerine yazar
            var alanEski = new Dictionary<string, Dictionary<string, string>>(StringComparer.Ordinal);
            using (var cmd = _db.Komut(
                "SELECT varlik_id, alan, eski FROM anlik_goruntu WHERE grup_id=@g AND geri_alindi=0 AND varlik='urun' ORDER BY id", null))
            {
                cmd.Parameters.AddWithValue("@g", grupId);
                using (var rd = cmd.ExecuteReader())
                    while (rd.Read())
                    {
                        if (rd.IsDBNull(0) || rd.IsDBNull(1)) continue;
                        string v = rd.GetString(0);
                        if (!degisenler.Contains(v)) continue;
                        Dictionary<string, string> alanlar;
                        if (!alanEski.TryGetValue(v, out alanlar)) { alanlar = new Dictionary<string, string>(StringComparer.Ordinal); alanEski[v] = alanlar; }
                        alanlar[rd.GetString(1)] = rd.IsDBNull(2) ? null : rd.GetString(2);
                    }
            }

            foreach (var kv in alanEski)
            {
                var govde = GovdeKur(kv.Value);
                if (govde.Count > 0) liste.Add(new KeyValuePair<string, Dictionary<string, object>>(kv.Key, govde));
            }
            return liste;
        }

        private static Dictionary<string, object> GovdeKur(Dictionary<string, string> alanlar)
        {
            var g = new Dictionary<string, object>();
            string fiyat = Al(alanlar, "fiyat"), para = Al(alanlar, "currency");
            if (fiyat != null || para != null)
                g["priceData"] = new Dictionary<string, object> { { "currency", para ?? "TRY" }, { "price", fiyat ?? "0.00" } };
            string stok = Al(alanlar, "stok");
            int s;
            if (stok != null && int.TryParse(stok, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out s))
                g["stockQuantity"] = s;
            string baslik = Al(alanlar, "başlık"); if (baslik != null) g["title"] = baslik;
            string kargoOdeyen = Al(alanlar, "kargo ödeyen"); if (kargoOdeyen != null) g["shippingPayer"] = kargoOdeyen;
            string listeleme = Al(alanlar, "listeleme"); if (listeleme != null) g["customListing"] = listeleme == "Gizli";
            string not = Al(alanlar, "özel not"); if (not != null) g["customNote"] = not;
            string aciklama = Al(alanlar, "açıklama"); if (aciklama != null) g["description"] = aciklama;
            // Geri alma yaması da doğrudan yazılabilir olmayan bir anahtar taşımasın.
            return Api.YazilabilirAlanlar.Temizle(g);
        }

        private static string Al(Dictionary<string, string> alanlar, string ad)
        {
            string v;
            return alanlar.TryGetValue(ad, out v) ? v : null;
        }

        public void GeriAlindiIsaretle(string grupId, string urunId)
        {
            using (var cmd = _db.Komut(
                "UPDATE anlik_goruntu SET geri_alindi=1 WHERE grup_id=@g AND varlik_id=@v", null))
            {
                cmd.Parameters.AddWithValue("@g", grupId);
                cmd.Parameters.AddWithValue("@v", urunId);
                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>Varsayılan: tamamlanmışları 30 gün sonra temizle. Dönen: silinen iş sayısı.</summary>
        public int TamamlananlariSil(int gunOncesi = 30)
        {
            string sinir = DateTime.UtcNow.AddDays(-gunOncesi).ToString("o");
            int sayi;
            using (var cmd = _db.Komut(
                "DELETE FROM kuyruk WHERE durum IN ('basarili','iptal') AND guncelleme < @e", null))
            {
                cmd.Parameters.AddWithValue("@e", sinir);
                sayi = cmd.ExecuteNonQuery();
            }
            using (var cmd = _db.Komut(
                "DELETE FROM anlik_goruntu WHERE geri_alindi=1 AND tarih < @e", null))
            {
                cmd.Parameters.AddWithValue("@e", sinir);
                cmd.ExecuteNonQuery();
            }
            return sayi;
        }

        private static string Kirp(string metin, int enFazla)
        {
            if (string.IsNullOrEmpty(metin)) return metin;
            return metin.Length <= enFazla ? metin : metin.Substring(0, enFazla) + "...";
        }
    }
}
