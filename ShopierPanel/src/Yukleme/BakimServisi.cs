/*
 * Asks a server-side maintenance script to report or delete upload-store files for one account,
 * and collects the image addresses the local product data still uses. KullanimdakiAdresler builds
 * the in-use list, and CalistirAsync sends it so the server can preview or delete everything else;
 * DosyalariSilAsync instead sends explicit file names. Both request methods first call
 * YapilandirmaSorunu, then POST JSON to the address UcNokta derives from the upload setting. Every
 * outcome, including HTTP errors and exceptions, is returned as a BakimSonucu rather than thrown,
 * and Coz fills its counts from the server's JSON.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using ShopierPanel.Ayarlar;
using ShopierPanel.Veri;

namespace ShopierPanel.Yukleme
{
    /// <summary>
    /// Yükleme deposu bakımı. Veritabanında kullanılan görsel adresleri sunucudaki
    /// bakım betiğine bildirilir; sunucu kullanılmayan dosyaları önizler ya da siler.
    /// Seçili dosyaların doğrudan silinmesi de tek istekle yapılır.
    /// </summary>
    public class BakimServisi
    {
        /// <summary>
        /// Upload settings, key and account id are read once in the constructor, so later settings
        /// changes need a new instance.
        /// </summary>
        private readonly YuklemeAyari _ayar;
        private readonly string _anahtar;
        private readonly string _hesapKimligi;

        public BakimServisi(string hesapKimligi = null)
        {
            _ayar = AyarServisi.Ornek.Ayar.Yukleme;
            _anahtar = AyarServisi.Ornek.YuklemeAnahtari();
            // Falls back to the active session's account; if both are null, YapilandirmaSorunu
            // reports it and no request is sent.
            _hesapKimligi = hesapKimligi ?? (Oturum.Etkin != null ? Oturum.Etkin.HesapKimligi : null);
        }

        /// <summary>
        /// Bakım betiğinin adresi — yükleme uç noktasının bulunduğu klasörde.
        /// Yükleme adresinde hiç "/" yoksa yalnız betiğin adı döner.
        /// </summary>
        private string UcNokta()
        {
            string yukleme = _ayar.UcNokta ?? "";
            int sonEgik = yukleme.LastIndexOf('/');
            if (sonEgik >= 0)
            {
                string klasor = yukleme.Substring(0, sonEgik + 1);
                return klasor + "bakim.php";
            }
            return "bakim.php";
        }

        /// <summary>Yükleme yapılandırılmamışsa sebebi — bakım da yükleme altyapısına bağlı.</summary>
        public string YapilandirmaSorunu()
        {
            return YapilandirmaSorunu(_ayar, _anahtar, _hesapKimligi);
        }

        /// <summary>GorselYukleyici de aynı denetimleri kullanır.</summary>
        internal static string YapilandirmaSorunu(YuklemeAyari ayar, string anahtar, string hesapKimligi)
        {
            if (string.IsNullOrWhiteSpace(ayar.UcNokta))
                return "Yükleme uç noktası tanımlı değil.";
            // Either the key or the token is enough; only when both are blank is authorisation
            // missing.
            if (string.IsNullOrWhiteSpace(anahtar) && string.IsNullOrWhiteSpace(ayar.Belirtec))
                return "Yükleme yetkisi yok. Lisans doğrulaması yapılmadıysa Ayarlar bölümünden bağlan.";
            if (string.IsNullOrWhiteSpace(hesapKimligi))
                return "Hesap kimliği yok; önce bağlanmak gerekiyor.";
            // Null means ready; both request methods stop with this text as Hata otherwise.
            return null;
        }

        /// <summary>Yükleme sunucusuna giden istemci; bakım ve GorselYukleyici aynı kurulumu kullanır.</summary>
        internal static HttpClient Istemci(YuklemeAyari ayar, string anahtar)
        {
            var istemci = new HttpClient();
            // The timeout is never below 30 seconds, even when the setting is zero or smaller.
            istemci.Timeout = TimeSpan.FromSeconds(Math.Max(30, ayar.ZamanAsimiSaniye));
            string belirtec = ayar.Belirtec;
            // Each header is added only when its value is non-empty; YapilandirmaSorunu already
            // ensured at least one exists.
            if (!string.IsNullOrEmpty(belirtec)) istemci.DefaultRequestHeaders.Add("X-Upload-Token", belirtec);
            if (!string.IsNullOrEmpty(anahtar)) istemci.DefaultRequestHeaders.Add("X-Upload-Key", anahtar);
            istemci.DefaultRequestHeaders.UserAgent.ParseAdd("ShopierPanel/0.1");
            return istemci;
        }

        /// <summary>Veritabanındaki ürün ve varyantların kullandığı tüm görsel adresleri.</summary>
        public static List<string> KullanimdakiAdresler(UrunDepo depo)
        {
            // Ordinal comparison dedupes exact, case-sensitive matches, so an address used by a
            // product and its variant is sent once.
            var kume = new HashSet<string>(StringComparer.Ordinal);
            // The list is only as complete as what HepsiniOku returns for a new UrunFiltresi.
            foreach (var urun in depo.HepsiniOku(new UrunFiltresi()))
            {
                if (urun.Medyalar != null)
                    foreach (var medya in urun.Medyalar)
                        if (!string.IsNullOrWhiteSpace(medya.Url)) kume.Add(medya.Url);
                if (urun.Varyantlar != null)
                    foreach (var v in urun.Varyantlar)
                        if (v.Medyalar != null)
                            foreach (var medya in v.Medyalar)
                                if (!string.IsNullOrWhiteSpace(medya.Url)) kume.Add(medya.Url);
            }
            // Order follows hash-set enumeration, not database order.
            return new List<string>(kume);
        }

        /// <summary>
        /// Verilen adreslerden hesabın genel önekiyle başlayanların dosya adlarını çıkarır ve
        /// sunucuya tek bir istekte silinmelerini bildirir. Yer tutucu görsel silinmez.
        /// </summary>
        public async Task<BakimSonucu> DosyalariSilAsync(
            List<string> adresler, CancellationToken iptal = default)
        {
            var sonuc = new BakimSonucu();
            string sorun = YapilandirmaSorunu();
            if (sorun != null) { sonuc.Hata = sorun; return sonuc; }

            var oneki = _ayar.GenelOnEk + _hesapKimligi + "/";
            var adlar = new List<string>();
            foreach (var adres in adresler ?? new List<string>())
            {
                if (string.IsNullOrWhiteSpace(adres)) continue;
                if (!string.IsNullOrEmpty(_ayar.YerTutucuGorsel)
                    && _ayar.YerTutucuGorsel.Equals(adres, StringComparison.OrdinalIgnoreCase))
                    continue; // yer tutucu görsel silinmez
                // The prefix match ignores case; addresses of other accounts or hosts are skipped
                // silently.
                if (!adres.StartsWith(oneki, StringComparison.OrdinalIgnoreCase)) continue;
                string ad = adres.Substring(oneki.Length);
                int soruIsareti = ad.IndexOf('?');
                if (soruIsareti >= 0) ad = ad.Substring(0, soruIsareti);
                // An address equal to the prefix leaves an empty name and is dropped.
                if (ad.Length > 0) adlar.Add(ad);
            }
            // No request goes out when nothing qualifies; this is reported as a Not, not a Hata.
            if (adlar.Count == 0) { sonuc.Not = "Silinecek dosya yok."; return sonuc; }

            // Serialised as {"hesap":"…","silinecekler":["a.jpg",…]}.
            var gonderilen = new Dictionary<string, object>()
            {
                { "hesap", _hesapKimligi },
                { "silinecekler", adlar }
            };

            try
            {
                using (var istemci = Istemci(_ayar, _anahtar))
                {

                    string govde = JsonConvert.SerializeObject(gonderilen);
                    // UTF8Encoding(false) sends the body without a byte-order mark.
                    using (var icerik = new StringContent(govde, new UTF8Encoding(false), "application/json"))
                    using (var yanit = await istemci.PostAsync(UcNokta(), icerik, iptal).ConfigureAwait(false))
                    {
                        // The body is read before the status check so the server's error text can
                        // be shown.
                        string cevap = await yanit.Content.ReadAsStringAsync().ConfigureAwait(false);
                        if (!yanit.IsSuccessStatusCode)
                        {
                            // Produces e.g. "HTTP 403: " followed by the server's hata text or a
                            // trimmed raw body.
                            sonuc.Hata = "HTTP " + (int)yanit.StatusCode + ": " + SunucuHatasi(cevap);
                            return sonuc;
                        }
                        // Coz either fills the counts or sets Hata when the server answers with ok
                        // false.
                        Coz(sonuc, cevap);
                        return sonuc;
                    }
                }
            }
            catch (Exception hata)
            {
                // Network failures, timeouts and cancellation (which HttpClient raises as
                // TaskCanceledException) end up here as a message instead of propagating.
                sonuc.Hata = KokMesaj(hata);
                return sonuc;
            }
        }

        /// <param name="kullanimdakiAdresler">
        /// Kullanımdaki görsel adresleri — sunucu bunların dışındaki dosyaları sahipsiz sayar.
        /// </param>
        /// <param name="sil">False ise yalnız önizleme — hiçbir şey silinmez.</param>
        public async Task<BakimSonucu> CalistirAsync(
            List<string> kullanimdakiAdresler, bool sil, CancellationToken iptal = default)
        {
            // BildirilenAdres is set before any check, so the caller sees how many addresses were
            // offered even on failure.
            var sonuc = new BakimSonucu { BildirilenAdres = kullanimdakiAdresler?.Count ?? 0 };
            string sorun = YapilandirmaSorunu();
            if (sorun != null) { sonuc.Hata = sorun; return sonuc; }

            // A preview with an empty list is still allowed; only deletion is blocked.
            if (sil && sonuc.BildirilenAdres == 0)
            {
                // Kullanımda liste boşken silme, deponun tamamını sahipsiz sayardı.
                sonuc.Hata = "Kullanımda görsel bulunamadı; güvenlik gereği silme yapılmıyor. Önce tam senkron yap.";
                return sonuc;
            }

            // Serialised as {"hesap":"…","kullanimda":[…],"sil":true|false}; a null list is sent
            // as [].
            var gonderilen = new Dictionary<string, object>()
            {
                { "hesap", _hesapKimligi },
                { "kullanimda", kullanimdakiAdresler ?? new List<string>() },
                { "sil", sil }
            };

            try
            {
                // Client setup matches DosyalariSilAsync; only the body differs.
                using (var istemci = Istemci(_ayar, _anahtar))
                {

                    string govde = JsonConvert.SerializeObject(gonderilen);
                    using (var icerik = new StringContent(govde, new UTF8Encoding(false), "application/json"))
                    using (var yanit = await istemci.PostAsync(UcNokta(), icerik, iptal).ConfigureAwait(false))
                    {
                        string cevap = await yanit.Content.ReadAsStringAsync().ConfigureAwait(false);
                        if (!yanit.IsSuccessStatusCode)
                        {
                            sonuc.Hata = "HTTP " + (int)yanit.StatusCode + ": " + SunucuHatasi(cevap);
                            return sonuc;
                        }
                        Coz(sonuc, cevap);
                        return sonuc;
                    }
                }
            }
            catch (Exception hata)
            {
                sonuc.Hata = KokMesaj(hata);
                return sonuc;
            }
        }

        private static void Coz(BakimSonucu sonuc, string cevap)
        {
            JObject o;
            // Non-JSON bodies, such as an HTML error page returned with status 200, become a fixed
            // Hata.
            try { o = JObject.Parse(cevap); }
            catch (Exception) { sonuc.Hata = "Sunucu yanıtı anlaşılmadı."; return; }

            // A missing or false ok flag counts as failure; the server's hata text is used when
            // present.
            if (o["ok"] == null || !(bool)o["ok"])
            {
                sonuc.Hata = (string)o["hata"] ?? "Bilinmeyen sunucu hatası.";
                return;
            }

            // Missing or null numeric fields read as 0 through Sayi.
            sonuc.Toplam = Sayi(o["toplam"]);
            sonuc.Kullanimda = Sayi(o["kullanimda"]);
            sonuc.Sahipsiz = Sayi(o["sahipsiz"]);
            sonuc.SilmeyeHazir = Sayi(o["silmeyeHazir"]);
            sonuc.Silinen = Sayi(o["silinen"]);
            sonuc.BeklemeGun = Sayi(o["beklemeGun"]);
            // Freed bytes are read as long because byte totals can exceed the int range.
            sonuc.BosalanBayt = (o["bosalanBayt"] != null && o["bosalanBayt"].Type != JTokenType.Null) ? (long)o["bosalanBayt"] : 0;
            sonuc.Not = (string)o["not"];
            sonuc.Uyari = (string)o["uyari"];

            // ornekler is optional; each entry becomes a BakimOrnegi with name, mark date and days
            // left.
            JArray ornekler = o["ornekler"] as JArray;
            if (ornekler != null)
                foreach (JToken i in ornekler)
                    sonuc.Ornekler.Add(new BakimOrnegi
            {
                Ad = (string)i["ad"],
                IsaretTarihi = (string)i["isaretTarihi"],
                KalanGun = Sayi(i["kalanGun"])
            });
        }

        private static int Sayi(JToken d)
        {
            // Both a missing property and an explicit JSON null give 0.
            return (d == null || d.Type == JTokenType.Null) ? 0 : (int)d;
        }

        /// <summary>Sunucu hatayı {"hata":"…"} olarak döndürür — ham JSON'u göstermek yerine mesajı al.</summary>
        internal static string SunucuHatasi(string govde)
        {
            // Empty or whitespace bodies get a placeholder so the message never ends with a bare
            // colon.
            if (string.IsNullOrWhiteSpace(govde)) return "(boş yanıt)";
            try
            {
                // Invalid JSON or a missing hata field falls through to the raw text below.
                string hata = (string)JObject.Parse(govde)["hata"];
                if (!string.IsNullOrEmpty(hata)) return hata;
            }
            catch (Exception) { }
            // Line breaks are flattened and the text capped, e.g. a 500-character page becomes its
            // first 200 characters plus "...".
            string tekSatir = govde.Replace("\r", " ").Replace("\n", " ").Trim();
            return tekSatir.Length > 200 ? tekSatir.Substring(0, 200) + "..." : tekSatir;
        }

        /// <summary>Asıl neden çoğu zaman en içteki istisnadadır.</summary>
        internal static string KokMesaj(Exception ex)
        {
            // E.g. an HttpRequestException wrapping a socket error returns the socket error's
            // message.
            Exception kok = ex;
            while (kok.InnerException != null) kok = kok.InnerException;
            return kok.Message;
        }
    }
}
