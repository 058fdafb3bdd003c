/*
 * Uploads local image files to the upload endpoint for one account, one multipart POST per file
 * with the same headers as BakimServisi. Settings, key and account id default like BakimServisi's.
 * Before sending, an image whose long edge exceeds the setting is shrunk and re-encoded as JPEG.
 * The server answers {"ok":true,"ad":"…"} with the name it stored the file under, and the address
 * is built as GenelOnEk + account + "/" + name, the prefix BakimServisi strips to get names back.
 * Every file gets a YuklemeSonucu; errors are returned in it rather than thrown.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using ShopierPanel.Ayarlar;

namespace ShopierPanel.Yukleme
{
    /// <summary>Yükleme sırasında her dosyadan sonra bildirilen ilerleme.</summary>
    public class YuklemeDurumu
    {
        public int Islenen { get; set; }
        public int Toplam { get; set; }
        /// <summary>Son işlenen dosyanın adı (klasörsüz).</summary>
        public string SonDosya { get; set; }
    }

    /// <summary>Bir dosyanın yükleme sonucu. Hata doluysa Url boştur.</summary>
    public class YuklemeSonucu
    {
        public bool Basarili { get { return Hata == null; } }
        public string Url { get; set; }
        public string YerelDosya { get; set; }
        public string Hata { get; set; }
        /// <summary>Gönderilen bayt sayısı (küçültüldüyse küçük hâlinin).</summary>
        public long Boyut { get; set; }
    }

    /// <summary>
    /// Yerel görselleri yükleme uç noktasına gönderir ve genel adreslerini döndürür.
    /// Büyük görseller ayara göre önce küçültülür.
    /// </summary>
    public class GorselYukleyici
    {
        /// <summary>Dosya pencerelerinin sunduğu uzantılar.</summary>
        private static readonly HashSet<string> Uzantilar = new HashSet<string>(
            new[] { ".jpg", ".jpeg", ".png", ".webp", ".bmp" }, StringComparer.OrdinalIgnoreCase);

        private readonly YuklemeAyari _ayar;
        private readonly string _anahtar;
        private readonly string _hesapKimligi;

        /// <summary>Null verilen her değer yerine programın ayarı, yükleme anahtarı ve etkin oturumun hesabı kullanılır.</summary>
        public GorselYukleyici(YuklemeAyari ayar, string anahtar, string hesapKimligi)
        {
            _ayar = ayar ?? AyarServisi.Ornek.Ayar.Yukleme;
            _anahtar = anahtar ?? AyarServisi.Ornek.YuklemeAnahtari();
            _hesapKimligi = hesapKimligi ?? (Oturum.Etkin != null ? Oturum.Etkin.HesapKimligi : null);
        }

        /// <summary>Yükleme yapılandırılmamışsa sebebi; hazırsa null. BakimServisi ile aynı denetimler.</summary>
        public string YapilandirmaSorunu()
        {
            return BakimServisi.YapilandirmaSorunu(_ayar, _anahtar, _hesapKimligi);
        }

        public static bool UzantiUygun(string dosya)
        {
            return Uzantilar.Contains(Path.GetExtension(dosya ?? ""));
        }

        /// <summary>
        /// Dosyaları sırayla yükler; her dosya için bir sonuç döner, sıra korunur.
        /// Yapılandırma eksikse hiçbir şey gönderilmez, her sonuç o sebeple hatalı olur.
        /// </summary>
        public async Task<List<YuklemeSonucu>> YukleAsync(
            IEnumerable<string> dosyalar, IProgress<YuklemeDurumu> ilerleme, CancellationToken iptal = default)
        {
            var liste = new List<string>(dosyalar);
            var sonuclar = new List<YuklemeSonucu>();
            string sorun = YapilandirmaSorunu();

            using (var istemci = BakimServisi.Istemci(_ayar, _anahtar))
            {
                foreach (string dosya in liste)
                {
                    var sonuc = new YuklemeSonucu { YerelDosya = dosya, Hata = sorun };
                    if (sorun == null)
                    {
                        // Unreadable files, network failures, timeouts and cancellation become this
                        // file's Hata; the next file is still tried.
                        try { await GonderAsync(istemci, sonuc, iptal).ConfigureAwait(false); }
                        catch (Exception hata) { sonuc.Hata = BakimServisi.KokMesaj(hata); }
                    }
                    sonuclar.Add(sonuc);
                    if (ilerleme != null)
                        ilerleme.Report(new YuklemeDurumu { Islenen = sonuclar.Count, Toplam = liste.Count, SonDosya = Path.GetFileName(dosya) });
                }
            }
            return sonuclar;
        }

        /// <summary>
        /// Dosyayı "hesap" ve "dosya" alanlı multipart/form-data olarak gönderir.
        /// Sunucu {"ok":true,"ad":"…"} ya da {"ok":false,"hata":"…"} döner.
        /// </summary>
        private async Task GonderAsync(HttpClient istemci, YuklemeSonucu sonuc, CancellationToken iptal)
        {
            byte[] ham = File.ReadAllBytes(sonuc.YerelDosya);
            byte[] veri = Kucult(ham);
            string ad = Path.GetFileName(sonuc.YerelDosya);
            if (veri != ham) ad = Path.ChangeExtension(ad, ".jpg"); // küçültülen JPEG olarak gider

            using (var icerik = new MultipartFormDataContent())
            {
                icerik.Add(new StringContent(_hesapKimligi), "hesap");
                var dosyaIcerigi = new ByteArrayContent(veri);
                dosyaIcerigi.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
                icerik.Add(dosyaIcerigi, "dosya", ad);

                using (var yanit = await istemci.PostAsync(_ayar.UcNokta, icerik, iptal).ConfigureAwait(false))
                {
                    string cevap = await yanit.Content.ReadAsStringAsync().ConfigureAwait(false);
                    if (!yanit.IsSuccessStatusCode)
                    {
                        sonuc.Hata = "HTTP " + (int)yanit.StatusCode + ": " + BakimServisi.SunucuHatasi(cevap);
                        return;
                    }

                    JObject o;
                    try { o = JObject.Parse(cevap); }
                    catch (Exception) { sonuc.Hata = "Sunucu yanıtı anlaşılmadı."; return; }
                    if (o["ok"] == null || !(bool)o["ok"])
                    {
                        sonuc.Hata = (string)o["hata"] ?? "Bilinmeyen sunucu hatası.";
                        return;
                    }
                    string kayitliAd = (string)o["ad"];
                    if (string.IsNullOrEmpty(kayitliAd)) { sonuc.Hata = "Sunucu dosya adını bildirmedi."; return; }

                    // BakimServisi adı bu önekten geri çıkarır.
                    sonuc.Url = _ayar.GenelOnEk + _hesapKimligi + "/" + kayitliAd;
                    sonuc.Boyut = veri.Length;
                }
            }
        }

        /// <summary>
        /// Ayar açıksa ve uzun kenar sınırı aşıyorsa görselin küçültülmüş JPEG'i; aksi hâlde aynı dizi.
        /// System.Drawing'in açamadığı biçimler (ör. webp) olduğu gibi gider.
        /// </summary>
        private byte[] Kucult(byte[] veri)
        {
            int sinir = _ayar.UzunKenarPiksel;
            if (!_ayar.OtomatikKucult || sinir <= 0) return veri;

            using (var ms = new MemoryStream(veri))
            {
                Image kaynak;
                try { kaynak = Image.FromStream(ms); }
                catch (ArgumentException) { return veri; }

                using (kaynak)
                {
                    int enUzun = Math.Max(kaynak.Width, kaynak.Height);
                    if (enUzun <= sinir) return veri;
                    // E.g. 4000×3000 with limit 1600 gives 1600×1200.
                    double oran = (double)sinir / enUzun;
                    int gen = Math.Max(1, (int)Math.Round(kaynak.Width * oran));
                    int yuk = Math.Max(1, (int)Math.Round(kaynak.Height * oran));

                    using (var hedef = new Bitmap(gen, yuk))
                    {
                        using (var g = Graphics.FromImage(hedef))
                        {
                            g.InterpolationMode = InterpolationMode.HighQualityBicubic;
                            g.Clear(Color.White); // saydam alanlar beyaz olur
                            g.DrawImage(kaynak, 0, 0, gen, yuk);
                        }
                        ImageCodecInfo jpeg = Array.Find(ImageCodecInfo.GetImageEncoders(),
                            delegate(ImageCodecInfo c) { return c.FormatID == ImageFormat.Jpeg.Guid; });
                        using (var parametreler = new EncoderParameters(1))
                        using (var cikti = new MemoryStream())
                        {
                            parametreler.Param[0] = new EncoderParameter(System.Drawing.Imaging.Encoder.Quality, (long)_ayar.JpegKalitesi);
                            hedef.Save(cikti, jpeg, parametreler);
                            return cikti.ToArray();
                        }
                    }
                }
            }
        }
    }
}
