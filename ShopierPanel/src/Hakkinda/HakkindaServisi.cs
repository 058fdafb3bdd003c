/*
 * Supplies the about page. HakkindaIcerik carries the title, HTML, ETag, a notice flag, the fetch
 * time and an error, and HakkindaServisi stores these under five settings keys in the database.
 * Yerel rebuilds the content from those keys or falls back to the built-in text. TazelemeGerekli
 * reports whether the stored fetch time is more than 24 hours old. CekAsync makes a conditional
 * GET and saves a fresh body through Yaz; every failure returns the previous local content with
 * Hata set, so the caller always has something to show.
 */
using System;
using System.Globalization;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using ShopierPanel.Ayarlar;
using ShopierPanel.Veri;

namespace ShopierPanel.Hakkinda
{
    public class HakkindaIcerik
    {
        /// <summary>
        /// This default title is kept whenever an instance is built without one.
        /// </summary>
        public string Baslik { get; set; } = "Hakkında";
        public string Html { get; set; }

        /// <summary>Sunucunun ETag'i.</summary>
        public string Imza { get; set; }

        public bool DuyuruMu { get; set; }

        /// <summary>
        /// Always UTC. Yerel converts the parsed value with ToUniversalTime, and CekAsync sets
        /// DateTime.UtcNow.
        /// </summary>
        public DateTime? CekimZamani { get; set; }

        /// <summary>İnternet yoksa ya da hiç çekilmediyse kod içindeki yazı.</summary>
        public bool Varsayilan { get; set; }

        /// <summary>
        /// Set only on a failed fetch, while the other fields still hold the previous content.
        /// </summary>
        public string Hata { get; set; }
    }

    public class HakkindaServisi
    {
        private const string AyarHtml = "hakkinda_html";
        private const string AyarImza = "hakkinda_imza";
        private const string AyarBaslik = "hakkinda_baslik";
        private const string AyarDuyuru = "hakkinda_duyuru";
        private const string AyarZaman = "hakkinda_zaman";

        /// <summary>Arka plan çekme enterval'i. 24 saat: metin sık değişmez,
        /// her açılışta indirmek hem istek fazlası hem gereksiz.</summary>
        private static readonly TimeSpan Aralik = TimeSpan.FromHours(24);

        /// <summary>
        /// The constructor does not check for null; with no database every method falls back to the
        /// built-in text, or to no action.
        /// </summary>
        private readonly Veritabani _db;

        public HakkindaServisi(Veritabani db)
        {
            _db = db;
        }

        /// <summary>Yerelde kayıtlı içerik; hiç çekilmediyse varsayılan metin.</summary>
        public HakkindaIcerik Yerel()
        {
            if (_db == null) return VarsayilanIcerik();

            string html;
            try
            {
                // Only this read is wrapped. A failure here is treated as if nothing had ever been
                // stored.
                html = _db.AyarOku(AyarHtml, null);
            }
            catch (Exception)
            {
                return VarsayilanIcerik();
            }

            // Blank HTML counts as never fetched, even if the other keys hold values.
            if (string.IsNullOrWhiteSpace(html))
                return VarsayilanIcerik();

            DateTime zaman;
            // Parses the round-trip "o" string that ZamanYaz writes. A missing or unreadable time
            // leaves CekimZamani null, but the stored content is still returned.
            bool okundu = DateTime.TryParse(
                _db.AyarOku(AyarZaman, null), CultureInfo.InvariantCulture,
                DateTimeStyles.RoundtripKind, out zaman);

            return new HakkindaIcerik
            {
                Html = html,
                Imza = _db.AyarOku(AyarImza, null),
                Baslik = _db.AyarOku(AyarBaslik, "Hakkında"),
                DuyuruMu = _db.AyarOku(AyarDuyuru, null) == "1",
                CekimZamani = okundu ? zaman.ToUniversalTime() : (DateTime?)null,
                Varsayilan = false
            };
        }

        /// <summary>Çekme enterval'i doldu mu? Yerelde hiç yoksa dolu sayılır.</summary>
        public bool TazelemeGerekli()
        {
            // With no database a refresh is never requested.
            if (_db == null) return false;

            DateTime zaman;
            if (!DateTime.TryParse(
                    _db.AyarOku(AyarZaman, null), CultureInfo.InvariantCulture,
                    DateTimeStyles.RoundtripKind, out zaman))
            {
                // A missing or unparseable time means no successful fetch has been recorded, so a
                // refresh is due.
                return true;
            }

            // Example: a fetch 25 hours ago gives 25 h > 24 h, which is true; one exactly 24 hours
            // ago is not greater, which is false.
            return DateTime.UtcNow - zaman.ToUniversalTime() > Aralik;
        }

        /// <summary>Sunucudan çeker. ETag saklayarak gider; 304'te içerik değişmez.
        /// Hata gelirse mevcut içerik korunur, hata kullanıcıya zorlanmaz.</summary>
        public async Task<HakkindaIcerik> CekAsync(CancellationToken iptal = default(CancellationToken))
        {
            // The local content is loaded first, so every error path below can return it with Hata
            // set.
            HakkindaIcerik mevcut = Yerel();
            string url = AyarServisi.Ornek.Ayar.Yukleme.HakkindaUcu;

            if (string.IsNullOrWhiteSpace(url))
            {
                mevcut.Hata = "Hakkında adresi tanımlı değil.";
                return mevcut;
            }

            try
            {
                // A new client is made for each call, with a 15-second limit; a timeout surfaces
                // as an exception and is caught below.
                using (HttpClient istemci = new HttpClient { Timeout = TimeSpan.FromSeconds(15) })
                {
                    istemci.DefaultRequestHeaders.UserAgent.ParseAdd("ShopierPanel/0.1");
                    // If-None-Match is sent only when a stored ETag is non-empty. Yaz stores ""
                    // for a missing one, so that case sends no header.
                    if (!string.IsNullOrEmpty(mevcut.Imza))
                        istemci.DefaultRequestHeaders.TryAddWithoutValidation("If-None-Match", mevcut.Imza);

                    using (HttpResponseMessage yanit = await istemci.GetAsync(url, iptal).ConfigureAwait(false))
                    {
                        // A 304 keeps the stored text and only refreshes the stored time, so
                        // TazelemeGerekli returns false for the next 24 hours.
                        if (yanit.StatusCode == HttpStatusCode.NotModified)
                        {
                            // Metin aynı; zaman damgasını yine de güncelle ki bir sonraki
                            // açılışta tekrar denenmesin.
                            ZamanYaz();
                            // The returned copy gets the new time too, matching what was just
                            // stored.
                            mevcut.CekimZamani = DateTime.UtcNow;
                            return mevcut;
                        }

                        // Any other non-success code, for example 500, gives Hata "HTTP 500" and
                        // leaves the stored time alone, so a refresh is still due.
                        if (!yanit.IsSuccessStatusCode)
                        {
                            mevcut.Hata = "HTTP " + (int)yanit.StatusCode;
                            return mevcut;
                        }

                        string govde = await yanit.Content.ReadAsStringAsync().ConfigureAwait(false);
                        // The body must be a JSON object; a parse failure, or a non-boolean "ok"
                        // in the cast below, is caught by the outer handler.
                        JObject sonuc = JObject.Parse(govde);

                        if (sonuc["ok"] == null || !(bool)sonuc["ok"])
                        {
                            mevcut.Hata = (string)sonuc["hata"] ?? "Sunucu hata döndü.";
                            return mevcut;
                        }

                        string html = (string)sonuc["html"];
                        // Blank HTML is rejected, so a good stored copy is never overwritten by
                        // empty content.
                        if (string.IsNullOrWhiteSpace(html))
                        {
                            mevcut.Hata = "Sunucu boş içerik döndü.";
                            return mevcut;
                        }

                        HakkindaIcerik yeni = new HakkindaIcerik
                        {
                            Html = html,
                            Baslik = (string)sonuc["baslik"] ?? "Hakkında",
                            DuyuruMu = sonuc["duyuruMu"] != null && (bool)sonuc["duyuruMu"],
                            Imza = (string)sonuc["imza"],
                            CekimZamani = DateTime.UtcNow,
                            Varsayilan = false
                        };

                        // The header ETag replaces the body's "imza" field when present; this
                        // value is what goes out next time as If-None-Match.
                        if (yanit.Headers.ETag != null)
                            yeni.Imza = yanit.Headers.ETag.Tag;

                        Yaz(yeni);
                        return yeni;
                    }
                }
            }
            catch (Exception ex)
            {
                // Reports the innermost exception's message, since network failures often arrive
                // wrapped inside outer exceptions.
                mevcut.Hata = KokMesaj(ex);
                return mevcut;
            }
        }

        private void Yaz(HakkindaIcerik icerik)
        {
            if (_db == null) return;
            try
            {
                // The time is written last. If a content write throws, the old time stays, and
                // TazelemeGerekli still asks for a refetch.
                _db.AyarYaz(AyarHtml, icerik.Html);
                _db.AyarYaz(AyarImza, icerik.Imza ?? "");
                _db.AyarYaz(AyarBaslik, icerik.Baslik ?? "Hakkında");
                _db.AyarYaz(AyarDuyuru, icerik.DuyuruMu ? "1" : "0");
                ZamanYaz();
            }
            catch (Exception)
            {
                // Yazılamazsa bir sonraki çekişte tekrar denenir; kritik değil.
            }
        }

        private void ZamanYaz()
        {
            if (_db == null) return;
            try
            {
                // The "o" format round-trips with DateTimeStyles.RoundtripKind, the way Yerel and
                // TazelemeGerekli parse it. A write failure is ignored, so the time may simply
                // stay old.
                _db.AyarYaz(AyarZaman, DateTime.UtcNow.ToString("o"));
            }
            catch (Exception)
            {
            }
        }

        private static string KokMesaj(Exception ex)
        {
            // Walks down the InnerException chain to the deepest exception; with no inner one, the
            // exception's own message is returned.
            Exception kok = ex;
            while (kok.InnerException != null) kok = kok.InnerException;
            return kok.Message;
        }

        /// <summary>Kod içindeki varsayılan metin. İnternet yoksa bu gösterilir.</summary>
        public static HakkindaIcerik VarsayilanIcerik()
        {
            // Varsayilan marks the built-in text and Imza stays null, so a CekAsync starting from
            // it sends no If-None-Match.
            return new HakkindaIcerik
            {
                Baslik = "Hakkında",
                Html = VarsayilanHtml(),
                Varsayilan = true
            };
        }

        public static string VarsayilanHtml()
        {
            // Builds a fixed HTML fragment in one Append, and returns a new string on each call.
            StringBuilder sb = new StringBuilder();
            sb.Append(@"
<h2>ShopierPanel</h2>
<p>Shopier mağazanızı masaüstünden yönetmek için geliştirilmiş bir araç.
Ürün ve sipariş yönetimi, Excel ile toplu güncelleme, varyasyon yönetimi,
toplu fiyat ve stok kuralları, görsel yükleme ve finansal takip.</p>

<h3>Projeler</h3>
<ul>
  <li><a href=""https://kisisel.example"">kisisel.example</a>
      — kişisel blog ve yazılar</li>
  <li><a href=""https://teknik.example"">teknik.example</a>
      — teknik içerik ve API servisleri</li>
  <li><a href=""https://cizimler.example"">cizimler.example</a>
      — lazer kesim ve CNC çizim arşivi</li>
  <li><a href=""https://vitrin.cizimler.example"">vitrin.cizimler.example</a>
      — çizim vitrini</li>
  <li><a href=""https://cizimler2.example"">cizimler2.example</a>
      — çizim deposu alan adı</li>
  <li><a href=""https://rehber.example"">rehber.example</a>
      — adım adım yapım rehberleri</li>
  <li><a href=""https://dukkan.example"">dukkan.example</a>
      — cepte dükkan yönetimi</li>
  <li><a href=""https://kisalink.example"">kisalink.example</a>
      — kısa bağlantı ve paylaşım</li>
  <li><a href=""https://kartvizit.example"">kartvizit.example</a>
      — dijital kartvizit</li>
</ul>

<h3>İletişim</h3>
<p>
  E-posta: <a href=""mailto:iletisim@gelistirici.example"">iletisim@gelistirici.example</a><br>
  Dijital kartvizit:
  <a href=""https://kartvizit.example/gelistirici"">kartvizit.example/gelistirici</a>
</p>
");
            return sb.ToString();
        }
    }
}
