/*
 * Opens one SQLite file per store profile, creates every table and index each time it opens, and
 * records a schema version in the ayar key-value table. All helpers share the single connection
 * opened in the constructor. Komut and TekDeger build commands on that connection, and the
 * settings, ETag and log helpers insert or upsert through them. Toparla compacts the file. The
 * constructor must finish schema setup before any helper runs, because the settings helpers read
 * tables that setup creates. Dispose closes the connection, and no helper works after that.
 */
using System;
using System.Data.SQLite;
using System.IO;

namespace ShopierPanel.Veri
{
    /// <summary>
    /// Profil basina ayri bir dosya kullanIlir. Birden fazla magaza arasinda
    /// gecis yapanlar, kaydin birinden digerine karismasindan endiselenmesin.
    ///
    /// Secenekler ve neden:
    /// WAL        -> okuyanlar yazanlari bloke etmesin diye; panel calisirken
    ///               otomatik senkron da suruyor.
    /// synchronous NORMAL -> her satirda fsync yapmak toplu islemlerde saniyelerce
    ///               sure ekliyor; WAL ile NORMAL guvenli ve cok daha hizli.
    /// foreign_keys -> kalemsiz siparis kalmasin diye.
    /// busy_timeout -> senkron ile arayuz ayni anda yazmaya calisirsa hemen
    ///               hata atmak yerine bekleyip tekrar denesin.
    /// </summary>
    public class Veritabani : IDisposable
    {
        /// <summary>
        /// Opened once in the constructor and closed only by Dispose. Every command in this class
        /// runs on it, and so does every caller of Baglanti, Komut or IslemBaslat.
        /// </summary>
        private readonly SQLiteConnection _baglanti;

        /// <summary>
        /// Full path of the database file. For example, profile "magaza1" gives the profiles
        /// folder, then magaza1, then veri.sqlite.
        /// </summary>
        public string Yol { get; private set; }
        public string Profil { get; private set; }

        /// <summary>
        /// Target schema version. SemaKur compares it with the stored sema_surumu setting to choose
        /// between first setup and an upgrade.
        /// </summary>
        public const int SemaSurumu = 1;

        public Veritabani(string profil = "varsayilan")
        {
            // Null, empty or whitespace-only names fall back to "varsayilan". So null and "  "
            // both open the same file as the default profile.
            Profil = string.IsNullOrWhiteSpace(profil) ? "varsayilan" : profil;
            var kok = Ayarlar.AyarServisi.Ornek.ProfillerKlasoru();
            var klasor = Path.Combine(kok, Profil);
            // SQLite does not create missing folders, so the profile folder must exist before
            // Open. CreateDirectory does nothing when the folder already exists.
            Directory.CreateDirectory(klasor);
            Yol = Path.Combine(klasor, "veri.sqlite");

            // BusyTimeout is in milliseconds, so a locked database is retried for up to five
            // seconds before an error is raised. DateTimeKind Utc marks DateTime values read
            // through this connection as UTC.
            var csb = new SQLiteConnectionStringBuilder
            {
                DataSource = Yol,
                Version = 3,
                JournalMode = SQLiteJournalModeEnum.Wal,
                SyncMode = SynchronizationModes.Normal,
                ForeignKeys = true,
                BusyTimeout = 5000,
                DateTimeKind = DateTimeKind.Utc
            };

            _baglanti = new SQLiteConnection(csb.ToString());
            _baglanti.Open();
            // Runs on every open. Every statement uses IF NOT EXISTS, so an existing file keeps
            // its data and only missing tables or indexes are added.
            SemaKur();
        }

        public SQLiteConnection Baglanti { get { return _baglanti; } }

        /// <summary>
        /// The transaction belongs to the shared connection. Commands meant to run inside it
        /// receive it through Komut's islem argument.
        /// </summary>
        public SQLiteTransaction IslemBaslat() { return _baglanti.BeginTransaction(); }

        /// <summary>
        /// The caller owns the returned command and must dispose it. The islem argument ties the
        /// command to a transaction from IslemBaslat.
        /// </summary>
        public SQLiteCommand Komut(string sql, SQLiteTransaction islem = null)
        {
            return new SQLiteCommand(sql, _baglanti, islem);
        }

        public void Calistir(string sql)
        {
            // Runs the text without parameters, so it suits fixed SQL only. Several statements
            // separated by semicolons run in one call, which SemaKur and Toparla rely on.
            using (var k = new SQLiteCommand(sql, _baglanti)) k.ExecuteNonQuery();
        }

        public object TekDeger(string sql, params SQLiteParameter[] parametreler)
        {
            using (var k = new SQLiteCommand(sql, _baglanti))
            {
                // A null array skips adding parameters, so TekDeger(sql, null) still runs the
                // query.
                if (parametreler != null) k.Parameters.AddRange(parametreler);
                // ExecuteScalar gives the first column of the first row. It returns null when no
                // row matches and DBNull.Value when that column holds NULL, which is why the
                // readers below check both.
                return k.ExecuteScalar();
            }
        }

        private void SemaKur()
        {
            Calistir(@"
CREATE TABLE IF NOT EXISTS ayar (
    anahtar TEXT PRIMARY KEY,
    deger   TEXT
);

-- Urun aynasi. Kesif bulgusu geregi liste yaniti detayla ayni oldugu icin
-- tum alanlar tek gecişte doluyor; ayrica ham JSON da saklaniyor ki
-- model degisse bile veri kaybolmasin.
CREATE TABLE IF NOT EXISTS urun (
    id                TEXT PRIMARY KEY,
    baslik            TEXT,
    aciklama          TEXT,
    tip               TEXT,
    fiyat             REAL,
    para_birimi       TEXT,
    indirim           INTEGER DEFAULT 0,
    indirimli_fiyat   REAL,
    kargo_fiyati      REAL,
    stok_durum        TEXT,
    stok              INTEGER,
    kargo_odeyen      TEXT,
    ozel_listeleme    INTEGER DEFAULT 0,
    ozel_not          TEXT,
    sevk_suresi       INTEGER DEFAULT 0,
    tek_opsiyon       INTEGER DEFAULT 0,
    varyasyonlu       INTEGER DEFAULT 0,
    url               TEXT,
    olusturma         TEXT,
    guncelleme        TEXT,
    kategoriler_json  TEXT,
    medya_json        TEXT,
    varyantlar_json   TEXT,
    opsiyonlar_json   TEXT,
    ham_json          TEXT,
    ozet              TEXT,          -- icerik parmak izi; degisiklik tespiti icin
    son_gorulme       TEXT,          -- son senkronda listede goruldu mu
    yerel_degisiklik  INTEGER DEFAULT 0
);
CREATE INDEX IF NOT EXISTS ix_urun_baslik     ON urun(baslik);
CREATE INDEX IF NOT EXISTS ix_urun_stok       ON urun(stok);
CREATE INDEX IF NOT EXISTS ix_urun_fiyat      ON urun(fiyat);
CREATE INDEX IF NOT EXISTS ix_urun_guncelleme ON urun(guncelleme);
CREATE INDEX IF NOT EXISTS ix_urun_gorulme    ON urun(son_gorulme);

CREATE TABLE IF NOT EXISTS kategori (
    id       TEXT PRIMARY KEY,
    baslik   TEXT,
    yerlesim INTEGER DEFAULT 0
);

CREATE TABLE IF NOT EXISTS siparis (
    id            TEXT PRIMARY KEY,
    durum         TEXT,
    odeme_durum   TEXT,
    odeme_yontemi TEXT,
    taksitli      INTEGER DEFAULT 0,
    para_birimi   TEXT,
    ara_toplam    REAL,
    kargo         REAL,
    indirim       REAL,
    toplam        REAL,
    alici_ad      TEXT,
    alici_il      TEXT,
    takip_no      TEXT,
    kargo_firma   TEXT,
    olusturma     TEXT,
    ham_json      TEXT,
    son_gorulme   TEXT
);
CREATE INDEX IF NOT EXISTS ix_siparis_tarih ON siparis(olusturma);
CREATE INDEX IF NOT EXISTS ix_siparis_odeme ON siparis(odeme_durum);

CREATE TABLE IF NOT EXISTS siparis_kalem (
    siparis_id TEXT NOT NULL,
    sira       INTEGER NOT NULL,
    urun_id    TEXT,
    baslik     TEXT,
    adet       INTEGER,
    fiyat      REAL,
    toplam     REAL,
    PRIMARY KEY (siparis_id, sira),
    FOREIGN KEY (siparis_id) REFERENCES siparis(id) ON DELETE CASCADE
);
CREATE INDEX IF NOT EXISTS ix_kalem_urun ON siparis_kalem(urun_id);

-- Kalici is kuyrugu. Uygulama kapansa bile kaldigi yerden devam eder.
CREATE TABLE IF NOT EXISTS kuyruk (
    id          INTEGER PRIMARY KEY AUTOINCREMENT,
    grup_id     TEXT,               -- ayni toplu islemin satirlari
    islem       TEXT NOT NULL,      -- urun_guncelle, urun_olustur, urun_sil, siparis_guncelle
    hedef_id    TEXT,
    govde_json  TEXT,
    durum       TEXT DEFAULT 'bekliyor',  -- bekliyor, calisiyor, basarili, hata, iptal
    deneme      INTEGER DEFAULT 0,
    http_kod    INTEGER,
    yanit       TEXT,
    olusturma   TEXT,
    guncelleme  TEXT
);
CREATE INDEX IF NOT EXISTS ix_kuyruk_durum ON kuyruk(durum);
CREATE INDEX IF NOT EXISTS ix_kuyruk_grup  ON kuyruk(grup_id);

-- Geri alma icin anlik goruntu. Toplu islem oncesi ilgili alanlarin
-- eski degeri buraya yazilir; Shopier'de karsiligi olmayan bu ozellik
-- panelin en degerli tarafi.
CREATE TABLE IF NOT EXISTS anlik_goruntu (
    id        INTEGER PRIMARY KEY AUTOINCREMENT,
    grup_id   TEXT,
    varlik    TEXT,     -- urun, siparis
    varlik_id TEXT,
    alan      TEXT,
    eski      TEXT,
    yeni      TEXT,
    tarih     TEXT,
    geri_alindi INTEGER DEFAULT 0
);
CREATE INDEX IF NOT EXISTS ix_anlik_grup ON anlik_goruntu(grup_id);

-- Gunluk kullanim sayaclari. Gunluk yazma limitini uygulamak icin
-- anlik erisim gerekiyor; her yazmadan once sunucuya sormak uygulamayi
-- yavaslatir ve internet kesintisinde calisamaz hale getirir.
-- Tarih UTC: sunucu da UTC kullaniyor, iki taraf ayni gunden bahsediyor.
CREATE TABLE IF NOT EXISTS kullanim (
    tarih         TEXT PRIMARY KEY,
    yazma         INTEGER DEFAULT 0,
    yeni_urun     INTEGER DEFAULT 0,
    yukleme       INTEGER DEFAULT 0,
    yuklenen_bayt INTEGER DEFAULT 0
);

-- Kosullu istek onbellegi. Shopier her yanitta ETag gonderiyor; degismemis
-- sayfalar icin 304 alip govdeyi hic indirmiyoruz.
CREATE TABLE IF NOT EXISTS etag_onbellek (
    yol    TEXT PRIMARY KEY,
    etag   TEXT,
    tarih  TEXT
);

-- ---------------------------------------------------------------- ayna tablolari
--
-- NEDEN VAR
-- Varyasyon, secenek ve finansal veriler her ekran acilisinda
-- sunucudan cekiliyordu. Bunlar sik degismiyor; aynada tutup oradan
-- gostermek uygulamayi belirgin sekilde hizlandiriyor ve dakikada
-- 200 istek sinirini korumaya alıyor.
--
-- HER TABLODA son_gorulme VAR
-- Senkron damgasi. Damgasi eski kalan kayit, sunucuda artik
-- GORULMEYEN kayit demektir. Yalnizca ekleyen bir senkron hayalet
-- kayit birakirdi; bu alan onu yakalamak icin.

CREATE TABLE IF NOT EXISTS varyasyon (
    id          TEXT PRIMARY KEY,
    baslik      TEXT,
    yerlesim    INTEGER,
    ham_json    TEXT,
    son_gorulme TEXT
);

CREATE TABLE IF NOT EXISTS secim (
    id           TEXT PRIMARY KEY,
    varyasyon_id TEXT,
    baslik       TEXT,
    yerlesim     INTEGER,
    ham_json     TEXT,
    son_gorulme  TEXT
);
CREATE INDEX IF NOT EXISTS ix_secim_varyasyon ON secim(varyasyon_id);

-- Bakiye: para birimi basina tek satir.
CREATE TABLE IF NOT EXISTS bakiye (
    para_birimi TEXT PRIMARY KEY,
    tutar       TEXT,
    son_gorulme TEXT
);

CREATE TABLE IF NOT EXISTS odeme (
    id          TEXT PRIMARY KEY,
    durum       TEXT,
    tarih       TEXT,
    tutar       TEXT,
    para_birimi TEXT,
    ham_json    TEXT,
    son_gorulme TEXT
);
CREATE INDEX IF NOT EXISTS ix_odeme_tarih ON odeme(tarih);

CREATE TABLE IF NOT EXISTS iade (
    id          TEXT PRIMARY KEY,
    siparis_id  TEXT,
    tip         TEXT,
    durum       TEXT,
    talep       TEXT,
    iade_tarih  TEXT,
    tutar       TEXT,
    para_birimi TEXT,
    not_metni   TEXT,
    ham_json    TEXT,
    son_gorulme TEXT
);
CREATE INDEX IF NOT EXISTS ix_iade_durum ON iade(durum);

-- Her veri turunun son cekim zamani. Ekranda son cekim saatini
-- gostermek ve otomatik yenilemenin hangi turu cekecegine karar
-- vermek icin ayri tutuluyor: hepsini birden cekmek gereksiz istek.
CREATE TABLE IF NOT EXISTS senkron_zamani (
    tur      TEXT PRIMARY KEY,
    zaman    TEXT,
    kayit    INTEGER DEFAULT 0,
    hata     TEXT
);

CREATE TABLE IF NOT EXISTS log (
    id      INTEGER PRIMARY KEY AUTOINCREMENT,
    tarih   TEXT,
    seviye  TEXT,
    mesaj   TEXT,
    ayrinti TEXT
);
CREATE INDEX IF NOT EXISTS ix_log_tarih ON log(tarih);
");
            // Surum takibi: ileride alan eklenirken eski kurulumlar bozulmasin.
            var mevcut = AyarSayi("sema_surumu", 0);
            // A zero means there is no readable sema_surumu yet, as in a new file, so the current
            // version and a creation time are written once. Example: on a fresh file AyarSayi
            // returns 0, so "1" is stored.
            if (mevcut == 0)
            {
                AyarYaz("sema_surumu", SemaSurumu.ToString());
                AyarYaz("olusturma", DateTime.UtcNow.ToString("o"));
            }
            else if (mevcut < SemaSurumu)
            {
                // The upgrade runs before the new version number is stored. If it throws, the old
                // number stays and the next open tries again.
                YukseltmeUygula(mevcut);
                AyarYaz("sema_surumu", SemaSurumu.ToString());
            }
        }

        private void YukseltmeUygula(int eskiSurum)
        {
        }

        public string AyarOku(string anahtar, string varsayilan = null)
        {
            var v = TekDeger("SELECT deger FROM ayar WHERE anahtar=@a", new SQLiteParameter("@a", anahtar));
            // A missing key and a stored NULL both return varsayilan; any other value is converted
            // to text.
            return v == null || v == DBNull.Value ? varsayilan : Convert.ToString(v);
        }

        public int AyarSayi(string anahtar, int varsayilan = 0)
        {
            int n;
            // AyarOku returns null for a missing key, and TryParse fails on null. So a missing,
            // empty or non-numeric value such as "abc" all give varsayilan.
            return int.TryParse(AyarOku(anahtar), out n) ? n : varsayilan;
        }

        public void AyarYaz(string anahtar, string deger)
        {
            // Upsert keyed on anahtar. A new key is inserted, while an existing key has only its
            // value replaced, so each key has at most one row.
            using (var k = Komut("INSERT INTO ayar(anahtar,deger) VALUES(@a,@d) ON CONFLICT(anahtar) DO UPDATE SET deger=@d"))
            {
                k.Parameters.AddWithValue("@a", anahtar);
                // A null deger is stored as SQL NULL, which AyarOku later reports as varsayilan.
                k.Parameters.AddWithValue("@d", deger == null ? (object)DBNull.Value : deger);
                k.ExecuteNonQuery();
            }
        }

        /// <summary>ETag/Last-Modified onbellek. Kosullu istekle veri derdinin yarisi cozuluyor.</summary>
        public string ETagOku(string yol)
        {
            var v = TekDeger("SELECT etag FROM etag_onbellek WHERE yol=@y", new SQLiteParameter("@y", yol));
            // Returns null both when the path has no row and when its etag is NULL, so callers
            // cannot tell these two cases apart.
            return v == null || v == DBNull.Value ? null : Convert.ToString(v);
        }

        public void ETagYaz(string yol, string etag)
        {
            // Null or empty ETag values are ignored, so any earlier entry for the same path stays
            // unchanged.
            if (string.IsNullOrEmpty(etag)) return;
            using (var k = Komut("INSERT INTO etag_onbellek(yol,etag,tarih) VALUES(@y,@e,@t) ON CONFLICT(yol) DO UPDATE SET etag=@e, tarih=@t"))
            {
                k.Parameters.AddWithValue("@y", yol);
                k.Parameters.AddWithValue("@e", etag);
                // The timestamp is written on every upsert in the UTC round-trip format, so stored
                // times compare correctly as text.
                k.Parameters.AddWithValue("@t", DateTime.UtcNow.ToString("o"));
                k.ExecuteNonQuery();
            }
        }

        /// <summary>Profil/magaza degistiginde eski urunlerin ETag'i yeni magazayi temsil etmesin.</summary>
        public void ETagTemizle()
        {
            // Removes every path at once. Each profile has its own file, so this clears only the
            // current profile's cache.
            Calistir("DELETE FROM etag_onbellek");
        }

        /// <summary>Yerel gunluk; sorun ayiklamak icin.</summary>
        public void Logla(string seviye, string mesaj, string ayrinti = null)
        {
            using (var k = Komut("INSERT INTO log(tarih,seviye,mesaj,ayrinti) VALUES(@t,@s,@m,@a)"))
            {
                // Round-trip UTC text sorts in time order, so the ix_log_tarih index orders
                // entries chronologically.
                k.Parameters.AddWithValue("@t", DateTime.UtcNow.ToString("o"));
                k.Parameters.AddWithValue("@s", seviye);
                k.Parameters.AddWithValue("@m", mesaj);
                k.Parameters.AddWithValue("@a", ayrinti == null ? (object)DBNull.Value : ayrinti);
                k.ExecuteNonQuery();
            }
        }

        public void Toparla()
        {
            // The TRUNCATE checkpoint copies the WAL into the main file and cuts the WAL to zero
            // length, then VACUUM rebuilds the file to free space. SQLite refuses VACUUM inside an
            // open transaction, so no transaction from IslemBaslat may be active.
            Calistir("PRAGMA wal_checkpoint(TRUNCATE); VACUUM;");
        }

        public void Dispose()
        {
            // This is the only place the connection is closed. After it, Komut, TekDeger and the
            // other helpers can no longer be used.
            if (_baglanti != null)
            {
                if (_baglanti.State != System.Data.ConnectionState.Closed) _baglanti.Close();
                _baglanti.Dispose();
            }
        }
    }
}
