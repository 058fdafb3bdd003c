/*
 * Plain settings classes serialised with Newtonsoft.Json, with AyarKoku as the root; property
 * initialisers supply defaults for keys missing from the file. Members marked JsonIgnore are
 * neither written nor read, so Yukleme, Lisans, HakkindaUcu and Belirtec always keep their
 * defaults after loading.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;

namespace ShopierPanel.Ayarlar
{
    /// <summary>Gorsel yukleme ayarlari.</summary>
    public class YuklemeAyari
    {
        public string UcNokta { get; set; } = "";
        public string GenelOnEk { get; set; } = "";
        public string GizliAnahtar { get; set; } = "";
        /// <summary>
        /// Separate from ApiAyari's timeout; this one defaults to 60 seconds instead of 30.
        /// </summary>
        public int ZamanAsimiSaniye { get; set; } = 60;
        public bool OtomatikKucult { get; set; } = true;
        public int UzunKenarPiksel { get; set; } = 1600;
        public int JpegKalitesi { get; set; } = 85;
        public string YerTutucuGorsel { get; set; } = "";
        /// <summary>Kaydedilmez.</summary>
        [JsonIgnore]
        public string HakkindaUcu { get; set; } = "";
        /// <summary>Kaydedilmez.</summary>
        [JsonIgnore]
        public string Belirtec { get; set; } = "";
    }

    /// <summary>API baglanti ayarlari. PAT burada tutulmaz.</summary>
    public class ApiAyari
    {
        public string TemelAdres { get; set; } = "https://api.shopier.com";
        public bool SslDogrulamasiniAtla { get; set; }
        /// <summary>
        /// 330 ms between requests gives 60000 / 330, about 181 requests per minute.
        /// </summary>
        public int IsteklerArasiMs { get; set; } = 330;   // yaklasik 180 istek/dk
        public int ZamanAsimiSaniye { get; set; } = 30;
        public int EnFazlaTekrar { get; set; } = 3;
        public int TekrarBaslangicMs { get; set; } = 1000;
    }

    /// <summary>
    /// Lisans ayarlari. Uclar koda gomulu degil; ayarda tutulur.
    /// </summary>
    public class LisansAyari
    {
        public bool ZorlamaAktif { get; set; }
        public string KayitUcu { get; set; } = "";
        public string DogrulamaUcu { get; set; } = "";
        public string SatinAlmaUcu { get; set; } = "";
        public string KonsolUcu { get; set; } = "";
        public int CevrimdisiGun { get; set; } = 14;
    }

    public class AyarKoku
    {
        public int Surum { get; set; } = 1;
        public ApiAyari Api { get; set; } = new ApiAyari();
        public int AynaYenilemeDakika { get; set; } = 30;
        [JsonIgnore]
        public YuklemeAyari Yukleme { get; set; } = new YuklemeAyari();
        [JsonIgnore]
        public LisansAyari Lisans { get; set; } = new LisansAyari();
        public string SonProfil { get; set; } = "";                    // son kullanilan profil
        public bool OtomatikBaglan { get; set; } = true;
        /// <summary>
        /// Initialised to an empty list, so code that creates a root never sees a null profile
        /// list.
        /// </summary>
        public List<string> Profiller { get; set; } = new List<string>();
        public string LogSeviyesi { get; set; } = "bilgi";
    }
    /// <summary>
    /// ayarlar.json'u okuyup yazan tek ornek. Exe klasorunde ayarlar.json varsa tasinabilir kip:
    /// veri exe'nin yaninda durur; yoksa kullanicinin uygulama verisi klasorunde.
    /// Dosya disaridan degisirse Ayar'a bir sonraki eriste yeniden okunur; Lisans ve Yukleme
    /// JsonIgnore oldugu icin ayni nesneler kalir.
    /// </summary>
    public class AyarServisi
    {
        private static readonly Lazy<AyarServisi> _ornek = new Lazy<AyarServisi>(() => new AyarServisi());
        public static AyarServisi Ornek { get { return _ornek.Value; } }

        private readonly AyarKoku _ayar = new AyarKoku();
        private DateTime _okunanDamga;

        public bool TasinabilirKip { get; }
        public string KokKlasor { get; }
        public string DosyaYolu { get; }

        private AyarServisi()
        {
            string exeKlasoru = AppDomain.CurrentDomain.BaseDirectory;
            TasinabilirKip = File.Exists(Path.Combine(exeKlasoru, "ayarlar.json"));
            KokKlasor = TasinabilirKip ? exeKlasoru
                : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "ShopierPanel");
            DosyaYolu = Path.Combine(KokKlasor, "ayarlar.json");
            GerekirseOku();
        }

        public AyarKoku Ayar
        {
            get { GerekirseOku(); return _ayar; }
        }

        public string ProfillerKlasoru() { return Path.Combine(KokKlasor, "profiller"); }
        public string LoglarKlasoru() { return Path.Combine(KokKlasor, "loglar"); }
        public string YuklemeAnahtari() { return _ayar.Yukleme.GizliAnahtar ?? ""; }

        public void Kaydet()
        {
            lock (_ayar)
            {
                Directory.CreateDirectory(KokKlasor);
                File.WriteAllText(DosyaYolu, JsonConvert.SerializeObject(_ayar, Formatting.Indented));
                _okunanDamga = File.GetLastWriteTimeUtc(DosyaYolu);
            }
        }

        /// <summary>Dosya son okumadan beri degistiyse ayni nesnelerin ustune okur; okunamazsa eldekiler kalir.</summary>
        private void GerekirseOku()
        {
            lock (_ayar)
            {
                DateTime damga = File.GetLastWriteTimeUtc(DosyaYolu);
                if (damga == _okunanDamga) return;
                _okunanDamga = damga;
                try
                {
                    string json = File.ReadAllText(DosyaYolu);
                    Newtonsoft.Json.Linq.JToken.Parse(json);   // bozuk dosya hicbir seye dokunmadan dusar
                    _ayar.Profiller.Clear();
                    JsonConvert.PopulateObject(json, _ayar);
                }
                catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException || ex is JsonException)
                {
                }
            }
        }
    }
}
