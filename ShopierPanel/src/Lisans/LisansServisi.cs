/*
 * Runs the license client's whole cycle. DogrulaAsync reads the protected per-profile record, then
 * registers or verifies with the server. It checks the server's RSA signature over the returned
 * package, updates the stored token and the highest server time seen, and writes the record back.
 * When sending is disabled, endpoints are missing, the server refuses or an exception occurs,
 * YereldenKur rebuilds a LisansDurumu from the stored package and counts offline days from the
 * last server time. The purchase and admin-console calls reuse the stored token, the same
 * HttpClient factory and the same JSON body helper, and they report failures as messages instead
 * of throwing; LisansDurumu then turns a result into summary and warning text.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using ShopierPanel.Ayarlar;

namespace ShopierPanel.Lisans
{
    /// <summary>
    /// Sunucuyla konuşan istemci. Akış: ilk açılışta doğrulama belirteci yoksa
    /// kayıt isteği gidilir; sonraki acilislarda belirteçle doğrula. Ağ kurulamazsa
    /// imzalanmış paketin kendi içindeki süreye göre çalışılır — "yereldeki tarih"e
    /// değil, sunucunun imzaladığı zamana güvenilir.
    /// </summary>
    public class LisansServisi
    {
        /// <summary>
        /// Lisans sunucusunun imzasını doğrulayan açık anahtar. Gizli çifti yalnız sunucudadır;
        /// uygulama buradaki yarısıyla doğrular.
        /// </summary>
        public const string GenelAnahtarXml = "<RSAKeyValue><Modulus>lxiYDldZyc2zlPpXLYUgh8iQq9saOmTvrNlt5O7FOmkmqWU8+FyhlILwQI9/PbEozx5llJtZG0RpAU+sEIlZHDFXAMTQBxN+BRjeN/5ykSeXWxgY3wAQKJKutxzn5bbxp0bMEuEZN2jM2HusACjKhLV9BZiG64RUzxv9ZZ8yuU4Jwwuc+/HU7TK06VzZXrq2SI7nXJUNWdvJNkuS49RUfEVcWS8zFOQTvAKK5gnf4p48tiMI+t5mDXu6tQLCl45vC/7+7Qwz9UYD/W/O4HnArG2/2wkugG8jCFYrBOlyQb9VM6opdedYtXe36R5fFhTuz7JNFsyNfYnSmAPQ2oZYJQ==</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";

        /// <summary>
        /// License settings supply the endpoint addresses, the fallback offline-day limit and the
        /// fallback enforcement flag, all of which are used whenever the package does not provide
        /// its own value.
        /// </summary>
        private readonly LisansAyari _ayar;

        /// <summary>
        /// Aydınlatma metni onaylanmadan sunucuya hiçbir şey gitmez.
        /// </summary>
        public static bool VeriGonderimiKapali { get; set; }

        public LisansServisi()
        {
            // Keeps the reference obtained at construction, so if the settings object is later
            // replaced rather than edited, this instance keeps reading the old one.
            _ayar = AyarServisi.Ornek.Ayar.Lisans;
        }

        /// <summary>
        /// Each profile gets its own folder under the profiles directory, and the license record
        /// always lives in a file named lisans.dat inside it.
        /// </summary>
        private static string DosyaYolu(string profil)
        {
            // A blank or whitespace profile name maps to "varsayilan", so callers that pass null
            // still share one default record.
            if (String.IsNullOrWhiteSpace(profil)) profil = "varsayilan";
            string klasor = System.IO.Path.Combine(AyarServisi.Ornek.ProfillerKlasoru(), profil);
            // Runs on reads as well as writes, so even Oku creates the profile folder when it does
            // not exist yet.
            System.IO.Directory.CreateDirectory(klasor);
            return System.IO.Path.Combine(klasor, "lisans.dat");
        }

        /// <summary>
        /// Returns null for a missing file, an empty decoded text or any read, decode or JSON
        /// failure, so callers must treat null as "no record".
        /// </summary>
        public static SaklananLisans Oku(string profil)
        {
            try
            {
                string yol = DosyaYolu(profil);
                if (!System.IO.File.Exists(yol)) return null;
                // The stored text is trimmed before Guvenlik.Koruma.Coz, which lets a trailing
                // newline in the file not break decoding.
                string duz = Guvenlik.Koruma.Coz(System.IO.File.ReadAllText(yol).Trim());
                if (String.IsNullOrEmpty(duz)) return null;
                return JsonConvert.DeserializeObject<SaklananLisans>(duz);
            }
            catch (Exception)
            {
                // Bozuk dosya okunamazsa kayıt yokmuş gibi davranılır.
                return null;
            }
        }

        /// <summary>
        /// Serializes the whole record to JSON, protects it with Guvenlik.Koruma.Sifrele and
        /// overwrites the file as UTF-8 without a byte-order mark, matching what Oku expects to
        /// read back.
        /// </summary>
        public static void Yaz(string profil, SaklananLisans kayit)
        {
            try
            {
                string json = JsonConvert.SerializeObject(kayit);
                System.IO.File.WriteAllText(DosyaYolu(profil),
                    Guvenlik.Koruma.Sifrele(json), new UTF8Encoding(false));
            }
            catch (Exception)
            {
                // Dosya yazılamadıysa bu turluk kayıt kaybolur; akış bozulmaz.
            }
        }

        /// <summary>Sunucunun özel anahtarla imzaladığı lisans paketinin imzası geçerli mi?</summary>
        public static bool ImzaGecerli(string lisansBase64, string imzaBase64)
        {
            if (String.IsNullOrWhiteSpace(GenelAnahtarXml)) return false;
            if (String.IsNullOrWhiteSpace(lisansBase64) || String.IsNullOrWhiteSpace(imzaBase64)) return false;
            try
            {
                // The signature covers the UTF-8 bytes of the Base64 text itself, not the decoded
                // package bytes, so the exact string stored in LisansBase64 must be kept unchanged
                // for later offline checks.
                byte[] veri = Encoding.UTF8.GetBytes(lisansBase64);
                byte[] imza = Convert.FromBase64String(imzaBase64);
                using (var rsa = new System.Security.Cryptography.RSACryptoServiceProvider())
                {
                    // Keeps the imported public key out of a persistent key container, so nothing
                    // is left on disk after disposal.
                    rsa.PersistKeyInCsp = false;
                    rsa.FromXmlString(GenelAnahtarXml);
                    // VerifyData hashes the data with SHA-256 and checks a PKCS#1 v1.5 signature;
                    // a malformed Base64 signature throws inside the try and ends as false.
                    return rsa.VerifyData(veri,
                        new System.Security.Cryptography.SHA256CryptoServiceProvider(), imza);
                }
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// The package is Base64-encoded UTF-8 JSON; any decode or parse failure returns null,
        /// which both the online and offline paths treat as "no usable package".
        /// </summary>
        public static LisansPaketi PaketiCoz(string lisansBase64)
        {
            try
            {
                byte[] ham = Convert.FromBase64String(lisansBase64);
                string json = Encoding.UTF8.GetString(ham);
                return JsonConvert.DeserializeObject<LisansPaketi>(json);
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Builds "MachineName|UserName|board serial", prefixes it with "sp-cihaz|" and returns the
        /// SHA-256 as 64 lowercase hex characters. A part that cannot be read becomes an empty
        /// segment, and the separators stay, so the layout is fixed.
        /// </summary>
        public static string CihazParmakIzi()
        {
            var sb = new StringBuilder();
            try { sb.Append(System.Environment.MachineName); } catch (Exception) { }
            sb.Append('|');
            try { sb.Append(System.Environment.UserName); } catch (Exception) { }
            sb.Append('|');
            // An empty serial only shortens the hashed text, so the fingerprint then depends on
            // machine and user name alone.
            sb.Append(AnakartSeri());
            using (var sha = System.Security.Cryptography.SHA256.Create())
            {
                byte[] hash = sha.ComputeHash(Encoding.UTF8.GetBytes("sp-cihaz|" + sb));
                var hex = new StringBuilder(hash.Length * 2);
                foreach (byte b in hash) hex.Append(b.ToString("x2"));
                return hex.ToString();
            }
        }

        /// <summary>
        /// Queries WMI for the baseboard serial; any WMI failure or a missing value yields an empty
        /// string rather than an exception.
        /// </summary>
        private static string AnakartSeri()
        {
            try
            {
                using (var arama = new System.Management.ManagementObjectSearcher(
                    "SELECT SerialNumber FROM Win32_BaseBoard"))
                {
                    foreach (System.Management.ManagementObject nesne in arama.Get())
                    {
                        object deger = nesne["SerialNumber"];
                        // Only the first board reporting a non-null serial is used.
                        if (deger != null) return deger.ToString();
                    }
                }
            }
            catch (Exception) { }
            return "";
        }

        /// <summary>Uygulamanın şu anki sürümü (derleme sürümünün ilk üç hanesi).</summary>
        public static string UygulamaSurumu()
        {
            try
            {
                // Falls back to the executing assembly when there is no entry assembly, for
                // example when the code is hosted by another process.
                var asm = System.Reflection.Assembly.GetEntryAssembly()
                          ?? System.Reflection.Assembly.GetExecutingAssembly();
                var v = asm.GetName().Version;
                return v == null ? "0.0.0" : v.ToString(3);
            }
            catch (Exception) { return "0.0.0"; }
        }

        private static string IsletimSurumu()
        {
            // İşletim sistemi sürüm metni ve mimarisi.
            try
            {
                var os = Environment.OSVersion;
                // Example result: the OS VersionString followed by " x64" on a 64-bit system; any
                // failure gives an empty string so registration still goes out.
                return os.VersionString + (Environment.Is64BitOperatingSystem ? " x64" : " x86");
            }
            catch (Exception) { return ""; }
        }

        /// <summary>Tam doğrulama turu. Dönüş: kullanılacak durum (paket + çevrimdışı bilgisi).</summary>
        public async Task<LisansDurumu> DogrulaAsync(string profil, string dukkanId,
                                                     string dukkanAdi, string kisaAd, string eposta,
                                                     string telefon, string adSoyad,
                                                     string uyelikTipi,
                                                     string patParmakIzi,
                                                     Dictionary<string, object> kullanimArtisi = null,
                                                     System.Threading.CancellationToken iptal = default)
        {
            // A missing or unreadable record becomes an empty one, so the fields below can be
            // assigned and the record saved without null checks.
            SaklananLisans saklanan = Oku(profil) ?? new SaklananLisans();

            // With sending disabled, nothing is registered or verified; the stored package is
            // still evaluated offline, and the clock-rollback flag is reported as false.
            if (VeriGonderimiKapali)
            {
                return YereldenKur(saklanan, "Aydınlatma metni onaylanmadığı için lisans sunucusuna bilgi gönderilmiyor.", false);
            }

            // Yerel saat, sunucudan görülen en ileri zamandan 12 saatten fazla gerideyse
            // saat elle geri alınmış kabul edilir.
            bool saatOynandi = saklanan.EnIleriSunucuZamani.HasValue &&
                               DateTimeOffset.UtcNow < saklanan.EnIleriSunucuZamani.Value.AddHours(-12);

            // The clock check above runs before any network attempt, so every later offline result
            // carries it. For example, with a highest server time of 10:00 UTC, a local time of
            // 21:00 UTC on the day before is 13 hours behind and sets the flag, while 11 hours
            // behind does not.
            if (String.IsNullOrWhiteSpace(_ayar.KayitUcu) || String.IsNullOrWhiteSpace(_ayar.DogrulamaUcu))
            {
                return YereldenKur(saklanan, "Lisans uç noktaları tanımlı değil.", saatOynandi);
            }

            try
            {
                // A fresh client is created and disposed for each round; a timeout or connection
                // error throws and is turned into an offline result by the catch below.
                using (var istemci = Istemci())
                {
                    string gelen;
                    // Without a stored token the device registers; with one it verifies and sends
                    // any usage increments.
                    if (String.IsNullOrWhiteSpace(saklanan.Belirtec))
                    {
                        gelen = await KayitAsync(istemci, dukkanId, dukkanAdi, kisaAd, eposta,
                                                 telefon, adSoyad, uyelikTipi, patParmakIzi, iptal)
                                    .ConfigureAwait(false);
                    }
                    else
                    {
                        gelen = await DogrulamaAsync(istemci, saklanan.Belirtec, kullanimArtisi, iptal)
                                    .ConfigureAwait(false);
                        // A null result means the server answered 403 with a re-registration
                        // marker. The token is cleared so a failed re-registration does not keep
                        // reusing it, and registration is tried exactly once.
                        if (gelen == null)
                        {
                            // Belirteç geçersiz (hesap silinmiş olabilir) — bir kez yeniden kayıt dene.
                            saklanan.Belirtec = null;
                            gelen = await KayitAsync(istemci, dukkanId, dukkanAdi, kisaAd, eposta,
                                                     telefon, adSoyad, uyelikTipi, patParmakIzi, iptal)
                                        .ConfigureAwait(false);
                        }
                    }

                    if (gelen == null)
                        return YereldenKur(saklanan, "Sunucu yanıt vermedi.", saatOynandi);

                    JObject yanit = JObject.Parse(gelen);
                    // A missing "ok" or a false "ok" uses the server's "hata" text as the offline
                    // reason; a non-boolean "ok" or a body that is not JSON throws and lands in
                    // the catch.
                    if (yanit["ok"] == null || !(bool)yanit["ok"])
                        return YereldenKur(saklanan, (string)yanit["hata"] ?? "Doğrulama başarısız.", saatOynandi);

                    string lisansBase64 = (string)yanit["lisans"];
                    string imza = (string)yanit["imza"];
                    // The server's own "unsigned" flag is only passed through as SunucuImzasiz and
                    // does not change how the signature is checked.
                    bool imzasiz = yanit["imzasiz"] != null && (bool)yanit["imzasiz"];

                    LisansPaketi paket = PaketiCoz(lisansBase64);
                    if (paket == null)
                        return YereldenKur(saklanan, "Lisans paketi okunamadı.", saatOynandi);

                    // The signature result is only reported through ImzaDogrulandi; the package is
                    // stored and returned either way, so callers decide what an invalid signature
                    // means.
                    bool imzaGecerli = ImzaGecerli(lisansBase64, imza);

                    string belirtec = (string)yanit["belirtec"];
                    // A token is replaced only when the server sends a non-empty one, so
                    // verification replies without a token keep the existing one.
                    if (!String.IsNullOrEmpty(belirtec)) saklanan.Belirtec = belirtec;

                    string yuklemeBelirteci = (string)yanit["yuklemeBelirteci"];
                    if (!String.IsNullOrEmpty(yuklemeBelirteci))
                    {
                        saklanan.YuklemeBelirteci = yuklemeBelirteci;
                        // The upload token is also set on the shared settings instance, so other
                        // code reading AyarServisi.Ornek sees it in this session.
                        AyarServisi.Ornek.Ayar.Yukleme.Belirtec = yuklemeBelirteci;
                    }

                    saklanan.LisansBase64 = lisansBase64;
                    saklanan.Imza = imza;
                    // The last-verification time is the server's time from the package, not the
                    // local clock, so offline days are counted from a server-stated moment.
                    saklanan.SonDogrulama = paket.SunucuZamani;
                    // The highest server time only moves forward, so an older server timestamp can
                    // never lower the baseline used by the clock-rollback check.
                    if (!saklanan.EnIleriSunucuZamani.HasValue ||
                        paket.SunucuZamani > saklanan.EnIleriSunucuZamani.Value)
                    {
                        saklanan.EnIleriSunucuZamani = paket.SunucuZamani;
                    }
                    // The record is saved before returning; a failed write is silently lost, and
                    // the next launch then works from the previous record.
                    Yaz(profil, saklanan);

                    // Online result. ZorlamaAktif takes the package's value when present and
                    // otherwise the settings default. KullanimBildirildi only means increments
                    // were sent in this request.
                    return new LisansDurumu
                    {
                        Paket = paket,
                        Cevrimici = true,
                        KullanimBildirildi = kullanimArtisi != null,
                        ImzaDogrulandi = imzaGecerli,
                        SunucuImzasiz = imzasiz,
                        SaatOynandi = saatOynandi,
                        ZorlamaAktif = paket.Zorlama ?? _ayar.ZorlamaAktif,
                    };
                }
            }
            catch (Exception ex)
            {
                // Any exception, including cancellation, timeout or bad JSON, falls back to the
                // stored package, with the innermost exception message as the reason.
                return YereldenKur(saklanan, KokMesaj(ex), saatOynandi);
            }
        }

        private System.Net.Http.HttpClient Istemci()
        {
            // Requests time out after 20 seconds, which bounds how long a launch waits before
            // falling back to offline mode.
            var istemci = new System.Net.Http.HttpClient { Timeout = TimeSpan.FromSeconds(20) };
            istemci.DefaultRequestHeaders.UserAgent.ParseAdd("ShopierPanel/" + UygulamaSurumu());
            return istemci;
        }

        private async Task<string> KayitAsync(System.Net.Http.HttpClient istemci,
                                              string dukkanId, string dukkanAdi, string kisaAd,
                                              string eposta,
                                              string telefon, string adSoyad,
                                              string uyelikTipi,
                                              string patParmakIzi,
                                              System.Threading.CancellationToken iptal)
        {
            // Registration sends the shop and contact details together with the device
            // fingerprint, app version and OS text computed at call time.
            var govde = new Dictionary<string, object>
            {
                { "dukkanId", dukkanId }, { "dukkanAdi", dukkanAdi }, { "kisaAd", kisaAd },
                { "eposta", eposta },
                { "telefon", telefon }, { "adSoyad", adSoyad },
                { "uyelikTipi", uyelikTipi },
                { "patParmakIzi", patParmakIzi },
                { "cihazParmakIzi", CihazParmakIzi() }, { "surum", UygulamaSurumu() }, { "isletim", IsletimSurumu() },
            };
            using (var icerik = Icerik(govde))
            {
                // The upload-key header is added only to registration requests; verification,
                // purchase and console requests do not carry it.
                icerik.Headers.Add("X-Upload-Key", AyarServisi.Ornek.YuklemeAnahtari());
                using (var yanit = await istemci.PostAsync(_ayar.KayitUcu, icerik, iptal).ConfigureAwait(false))
                    return await yanit.Content.ReadAsStringAsync().ConfigureAwait(false);
            }
        }

        /// <summary>Sipariş bildiriminin sonucu: onay durumu, plan ve (varsa) yeni bitiş tarihi.</summary>
        public class SatinAlmaSonucu
        {
            public bool Basarili { get; set; }
            public bool Onaylandi { get; set; }
            public string Mesaj { get; set; }
            public string Plan { get; set; }
            public DateTimeOffset? YeniBitis { get; set; }
        }

        /// <summary>
        /// Reports an order to the server using the stored token and returns the outcome as a
        /// SatinAlmaSonucu; it never throws and never changes the stored record.
        /// </summary>
        public async Task<SatinAlmaSonucu> SatinAlmaBildirAsync(string profil, string siparisNo, string planKod,
                                                                 System.Threading.CancellationToken iptal = default)
        {
            var sonuc = new SatinAlmaSonucu();
            // The checks run in order, endpoint then token then consent, so the first one that
            // fails decides the message returned.
            if (String.IsNullOrWhiteSpace(_ayar.SatinAlmaUcu)) { sonuc.Mesaj = "Satın alma adresi tanımlı değil."; return sonuc; }

            SaklananLisans saklanan = Oku(profil);
            if (saklanan == null || String.IsNullOrEmpty(saklanan.Belirtec))
            { sonuc.Mesaj = "Kurulum belirteci yok. Önce bağlanıp lisansı bir kez doğrulaman gerekiyor."; return sonuc; }

            if (VeriGonderimiKapali)
            { sonuc.Mesaj = "Aydınlatma metni onaylanmadığı için sunucuyla bağlantı kurulmuyor."; return sonuc; }

            try
            {
                var govde = new Dictionary<string, object>
                {
                    { "belirtec", saklanan.Belirtec },
                    { "siparisNo", siparisNo },
                    { "plan", planKod }
                };
                using (var istemci = Istemci())
                using (var icerik = Icerik(govde))
                using (var yanit = await istemci.PostAsync(_ayar.SatinAlmaUcu, icerik, iptal).ConfigureAwait(false))
                {
                    JObject j = JObject.Parse(await yanit.Content.ReadAsStringAsync().ConfigureAwait(false));
                    // A missing "ok" counts as failure; Basarili then stays false and only Mesaj
                    // is filled.
                    bool tamam = j["ok"] != null && (bool)j["ok"];
                    sonuc.Basarili = tamam;
                    // On success the text comes from "mesaj" and on failure from "hata"; either
                    // may be null if the server omits it.
                    sonuc.Mesaj = (string)(tamam ? j["mesaj"] : j["hata"]);
                    if (!tamam) return sonuc;
                    sonuc.Onaylandi = j["onaylandi"] != null && (bool)j["onaylandi"];
                    sonuc.Plan = (string)j["plan"];
                    DateTimeOffset bitis;
                    // The end date is parsed with the invariant culture; a missing or unparseable
                    // value leaves YeniBitis null without failing the result.
                    if (j["bitis"] != null && DateTimeOffset.TryParse((string)j["bitis"],
                            System.Globalization.CultureInfo.InvariantCulture,
                            System.Globalization.DateTimeStyles.None, out bitis))
                        sonuc.YeniBitis = bitis;
                    // Sonuç doğrudan diske yazılmaz; yeni süre/plan bir sonraki tam doğrulamayla gelir.
                    return sonuc;
                }
            }
            catch (Exception ex)
            {
                sonuc.Mesaj = KokMesaj(ex);
                return sonuc;
            }
        }

        /// <summary>Konsol yetkilendirmesinin sonucu: yetki verilmiş mi, konsol jetonu ve
        /// (varsa) dönen hesap kaydı.</summary>
        public class KonsolSonucu
        {
            public bool Izinli { get; set; }
            public string Hata { get; set; }
            public string Jeton { get; set; }
            public bool YenidenGiris { get; set; }
            public Dictionary<string, string> Hesap { get; set; }
        }

        public class KonsolEylemSonucu
        {
            public bool Basarili { get; set; }
            public string Hata { get; set; }
            public string Mesaj { get; set; }
            public bool YenidenGiris { get; set; }
            public List<Dictionary<string, string>> Liste { get; set; }
        }

        /// <summary>
        /// Exchanges the stored installation token and the given password for a console token. The
        /// returned Jeton is what KonsolEylemAsync needs for later calls.
        /// </summary>
        public async Task<KonsolSonucu> KonsolYetkiAsync(string profil, string sifre,
                                                         System.Threading.CancellationToken iptal = default)
        {
            var sonuc = new KonsolSonucu();
            if (String.IsNullOrWhiteSpace(_ayar.KonsolUcu))
            { sonuc.Hata = "Konsol adresi tanımlı değil."; return sonuc; }
            SaklananLisans saklanan = Oku(profil);
            if (saklanan == null || String.IsNullOrEmpty(saklanan.Belirtec))
            { sonuc.Hata = "Kurulum belirteci yok. Önce bağlanman gerekiyor."; return sonuc; }
            if (VeriGonderimiKapali)
            { sonuc.Hata = "Aydınlatma metni onaylanmadığı için sunucuyla bağlantı kurulmuyor."; return sonuc; }
            try
            {
                var govde = new Dictionary<string, object> { { "belirtec", saklanan.Belirtec }, { "sifre", sifre } };
                using (var istemci = Istemci())
                using (var icerik = Icerik(govde))
                using (var yanit = await istemci.PostAsync(_ayar.KonsolUcu, icerik, iptal).ConfigureAwait(false))
                {
                    JObject j = JObject.Parse(await yanit.Content.ReadAsStringAsync().ConfigureAwait(false));
                    // A missing or false "ok" leaves Izinli false and falls back to a generic
                    // message when the server sends no "hata".
                    if (j["ok"] == null || !(bool)j["ok"]) { sonuc.Hata = (string)j["hata"] ?? "Yetkilendirilemedi."; return sonuc; }
                    sonuc.Izinli = true;
                    sonuc.Jeton = (string)j["jeton"];
                    // The account dictionary uses ordinal comparison, so key lookups are
                    // case-sensitive and must match the server's field names exactly.
                    sonuc.Hesap = new Dictionary<string, string>(StringComparer.Ordinal);
                    var hesapJ = j["hesap"] as JObject;
                    // Every account value is flattened to a string via ToString, so nested objects
                    // or arrays arrive as their JSON text.
                    if (hesapJ != null) foreach (var kv in hesapJ) sonuc.Hesap[kv.Key] = kv.Value == null ? "" : kv.Value.ToString();
                    return sonuc;
                }
            }
            catch (Exception ex) { sonuc.Hata = KokMesaj(ex); return sonuc; }
        }

        /// <summary>
        /// Runs one console action authorized by the console token from KonsolYetkiAsync; it needs
        /// no stored license record and skips the consent check.
        /// </summary>
        public async Task<KonsolEylemSonucu> KonsolEylemAsync(string jeton, string eylem,
                                                              Dictionary<string, object> ek = null,
                                                              System.Threading.CancellationToken iptal = default)
        {
            var sonuc = new KonsolEylemSonucu();
            if (String.IsNullOrWhiteSpace(_ayar.KonsolUcu))
            { sonuc.Hata = "Konsol adresi tanımlı değil."; return sonuc; }
            try
            {
                var govde = new Dictionary<string, object> { { "jeton", jeton }, { "eylem", eylem } };
                // Extra fields are copied over the body, so an entry named "jeton" or "eylem"
                // replaces the values set just above.
                if (ek != null) foreach (var kv in ek) govde[kv.Key] = kv.Value;
                using (var istemci = Istemci())
                using (var icerik = Icerik(govde))
                using (var yanit = await istemci.PostAsync(_ayar.KonsolUcu, icerik, iptal).ConfigureAwait(false))
                {
                    JObject j = JObject.Parse(await yanit.Content.ReadAsStringAsync().ConfigureAwait(false));
                    if (j["ok"] == null || !(bool)j["ok"])
                    {
                        sonuc.Hata = (string)j["hata"] ?? "İşlem başarısız.";
                        // YenidenGiris is read only on failure, letting the caller ask for the
                        // console password again when the server signals it.
                        sonuc.YenidenGiris = j["yenidenGiris"] != null && (bool)j["yenidenGiris"];
                        return sonuc;
                    }
                    sonuc.Basarili = true;
                    sonuc.Mesaj = (string)j["mesaj"];
                    var li = j["liste"] as JArray;
                    // Only object entries of "liste" are kept; each becomes an ordinal-keyed
                    // string dictionary, and non-object items are skipped, so the list can be
                    // shorter than the server array.
                    if (li != null) { sonuc.Liste = new List<Dictionary<string, string>>(); foreach (JToken t in li) { var o = t as JObject; if (o == null) continue; var d = new Dictionary<string, string>(StringComparer.Ordinal); foreach (var kv in o) d[kv.Key] = kv.Value == null ? "" : kv.Value.ToString(); sonuc.Liste.Add(d); } }
                    return sonuc;
                }
            }
            catch (Exception ex) { sonuc.Hata = KokMesaj(ex); return sonuc; }
        }

        /// <summary>Geçerli belirteçle /dogrula. null → belirteç geçersiz (HTTP 403 + yenidenKayit).</summary>
        private async Task<string> DogrulamaAsync(System.Net.Http.HttpClient istemci, string belirtec,
                                                  Dictionary<string, object> kullanimArtisi,
                                                  System.Threading.CancellationToken iptal)
        {
            // Verification sends the token and the current app version; usage increments go under
            // "kullanim" only when provided.
            var govde = new Dictionary<string, object>
            {
                { "belirtec", belirtec },
                { "surum", UygulamaSurumu() }
            };
            if (kullanimArtisi != null) govde["kullanim"] = kullanimArtisi;

            using (var icerik = Icerik(govde))
            using (var yanit = await istemci.PostAsync(_ayar.DogrulamaUcu, icerik, iptal).ConfigureAwait(false))
            {
                string metin = await yanit.Content.ReadAsStringAsync().ConfigureAwait(false);
                // Only a 403 whose body contains "yenidenKayit" returns null. Any other status
                // returns its body for DogrulaAsync to parse, so non-JSON error pages end up in
                // its catch.
                if (yanit.StatusCode == System.Net.HttpStatusCode.Forbidden && metin.Contains("yenidenKayit"))
                    return null;
                return metin;
            }
        }

        /// <summary>
        /// All requests use the same JSON body: the dictionary serialized by Json.NET as UTF-8
        /// without a byte-order mark, with content type application/json.
        /// </summary>
        private static System.Net.Http.StringContent Icerik(Dictionary<string, object> govde)
        {
            return new System.Net.Http.StringContent(JsonConvert.SerializeObject(govde),
                new UTF8Encoding(false), "application/json");
        }

        /// <summary>
        /// Builds the offline result from the stored record. Without a stored or decodable package,
        /// only the reason, the clock flag and the settings enforcement default are set.
        /// </summary>
        private LisansDurumu YereldenKur(SaklananLisans saklanan, string sebep, bool saatOynandi)
        {
            var durum = new LisansDurumu
            {
                Cevrimici = false,
                CevrimdisiSebep = sebep,
                SaatOynandi = saatOynandi,
                ZorlamaAktif = _ayar.ZorlamaAktif,
            };
            if (saklanan == null || String.IsNullOrEmpty(saklanan.LisansBase64)) return durum;

            LisansPaketi paket = PaketiCoz(saklanan.LisansBase64);
            if (paket == null) return durum;

            durum.Paket = paket;
            if (paket.Zorlama.HasValue) durum.ZorlamaAktif = paket.Zorlama.Value;
            // The stored signature is checked again on every offline evaluation, so a tampered
            // record file shows up as ImzaDogrulandi being false.
            durum.ImzaDogrulandi = ImzaGecerli(saklanan.LisansBase64, saklanan.Imza);
            // The package's own positive limit wins; otherwise the settings value is used, with a
            // floor of 1, so package 0 and settings 0 give a one-day limit.
            int sinir = paket.CevrimdisiGun > 0 ? paket.CevrimdisiGun : Math.Max(1, _ayar.CevrimdisiGun);
            if (saklanan.SonDogrulama.HasValue)
            {
                // Elapsed time runs from the server-stamped last verification to the local clock,
                // so a clock set back makes this small or negative.
                double gecenGun = (DateTimeOffset.UtcNow - saklanan.SonDogrulama.Value).TotalDays;
                // Fractional days round down and negative spans become zero; 2.7 days shows as 2.
                durum.CevrimdisiGun = (int)Math.Floor(Math.Max(0, gecenGun));
                // Exceeded only when strictly over the limit: with a limit of 3, exactly 3.0 days
                // is allowed and 3.01 is not.
                durum.CevrimdisiSuresiAsildi = gecenGun > sinir;
            }
            else
            {
                // A package without any recorded verification time is treated as past its offline
                // limit.
                durum.CevrimdisiSuresiAsildi = true;
            }
            return durum;
        }

        /// <summary>
        /// Walks to the deepest inner exception, so a network failure wrapped by HttpClient reports
        /// the underlying cause's message.
        /// </summary>
        private static string KokMesaj(Exception ex)
        {
            Exception en = ex;
            while (en.InnerException != null) en = en.InnerException;
            return en.Message;
        }
    }

    /// <summary>
    /// Result of one license round, built either online by DogrulaAsync or offline by YereldenKur;
    /// the text methods below read only these properties plus the static consent flag.
    /// </summary>
    public class LisansDurumu
    {
        public LisansPaketi Paket { get; set; }
        public bool Cevrimici { get; set; }
        public string CevrimdisiSebep { get; set; }
        public int CevrimdisiGun { get; set; }
        public bool CevrimdisiSuresiAsildi { get; set; }
        public bool ImzaDogrulandi { get; set; }
        public bool SunucuImzasiz { get; set; }
        public bool SaatOynandi { get; set; }
        public bool ZorlamaAktif { get; set; }
        public bool KullanimBildirildi { get; set; }

        public bool PaketVar { get { return Paket != null; } }

        /// <summary>
        /// Without a package, the online case gets a fixed message and the offline case appends the
        /// reason in parentheses. Otherwise the text is the plan name and duration text joined by "
        /// · ", plus at most one account state and the offline day count.
        /// </summary>
        public string Ozet()
        {
            if (Paket == null)
            {
                return Cevrimici
                    ? "Lisans bilgisi alınamadı."
                    : "Lisans bilgisi yok" + (CevrimdisiSebep != null ? " (" + CevrimdisiSebep + ")" : "");
            }
            string ozet = Paket.PlanAdi + "  ·  " + Paket.SureMetni();
            // A blocked account wins over an expired one, so only one of the two suffixes ever
            // appears.
            if (Paket.Engelli) ozet += "  ·  hesap engelli";
            else if (Paket.SuresiGecti) ozet += "  ·  yalnızca okuma";
            if (!Cevrimici) ozet += "  ·  çevrimdışı " + CevrimdisiGun + " gün";
            return ozet;
        }

        /// <summary>
        /// Returns the first matching warning in priority order, from account state through clock
        /// and offline limits down to imminent expiry, or null when nothing applies.
        /// </summary>
        public string Uyari()
        {
            if (Paket != null && Paket.TamamenKapali)
                return "Bu hesap kapatılmış. Erişim için iletişime geç.";
            if (Paket != null && Paket.Engelli)
                return "Bu hesap engellenmiş. Yazma işlemleri kapalı; listeleme ve dışa aktarma açık.";
            if (SaatOynandi)
                return "Sistem saati geriye alınmış görünüyor. Lisans süresi sunucu zamanına göre hesaplanır.";
            if (CevrimdisiSuresiAsildi)
                return "Çevrimdışı kullanım süresi aşıldı. Lisansı yenilemek için internete bağlanman gerekiyor.";
            if (LisansServisi.VeriGonderimiKapali)
                return "Aydınlatma metni onaylanmadığı için lisans sunucusuyla bağlantı kurulmuyor. Hakkında bölümünden onaylayabilirsin.";
            if (SunucuImzasiz) return "Sunucu lisansı imzasız gönderiyor. Sunucuda anahtar-uret.php bir kez çalıştırılmalı.";
            // A package with no end date never gets an expiry warning.
            if (Paket != null && !Paket.Bitis.HasValue) return null;
            // Warns only for 1 to 7 remaining days; 0 or fewer, and 8 or more, give no expiry
            // text.
            if (Paket != null && Paket.KalanGun > 0 && Paket.KalanGun <= 7)
                return "Lisans süresi " + Paket.KalanGun + " gün içinde doluyor.";
            return null;
        }
    }
}
