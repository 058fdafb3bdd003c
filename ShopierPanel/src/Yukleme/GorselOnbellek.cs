/*
 * Downloads product images into a disk cache folder and keeps a bounded set of resized thumbnails
 * in memory, all through static shared state. KucukResimAsync checks memory, then gets a file path
 * from DosyaAsync, which reuses a file on disk or joins or starts a download in IndirAsync, then
 * resizes with Kucult and stores the result. Cache file names come from a hash of the address, so
 * the same URL always maps to the same file. One lock guards the thumbnail map, its insertion
 * order and the in-flight download map; Temizle and DiskBoyutu clear and measure both layers.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using ShopierPanel.Ayarlar;

namespace ShopierPanel.Yukleme
{
    /// <summary>
    /// Ürün görsellerini diskteki bir önbellek klasörüne indirir ve küçük resimlerini
    /// bellekte sınırlı sayıda tutar. Aynı adres için süren indirme paylaşılır.
    /// </summary>
    public static class GorselOnbellek
    {
        /// <summary>
        /// Guards _bellek, _sira and _surenler together; disk work and awaits happen outside it.
        /// </summary>
        private static readonly object _kilit = new object();
        /// <summary>
        /// Keys are "url|size"; the cache owns these images and disposes them on eviction or
        /// Temizle, so a returned thumbnail can later be disposed under its holder.
        /// </summary>
        private static readonly Dictionary<string, Image> _bellek = new Dictionary<string, Image>(StringComparer.Ordinal);
        /// <summary>
        /// Insertion order, oldest first; cache hits do not move an entry, so eviction is first-in
        /// first-out.
        /// </summary>
        private static readonly LinkedList<string> _sira = new LinkedList<string>();
        /// <summary>
        /// Maps an address to its running download so concurrent requests share one task.
        /// </summary>
        private static readonly Dictionary<string, Task<string>> _surenler = new Dictionary<string, Task<string>>(StringComparer.Ordinal);
        /// <summary>
        /// One client for every download, with a 20-second timeout.
        /// </summary>
        private static readonly HttpClient _istemci = Istemci();

        private const int BellekSiniri = 400;
        /// <summary>
        /// 12 × 1024 × 1024 = 12,582,912 bytes, checked against both Content-Length and the bytes
        /// actually read.
        /// </summary>
        private const long EnFazlaBayt = 12L * 1024 * 1024; // bundan büyük dosyalar önbelleğe alınmaz

        private static HttpClient Istemci()
        {
            var istemci = new HttpClient { Timeout = TimeSpan.FromSeconds(20) };
            istemci.DefaultRequestHeaders.UserAgent.ParseAdd("ShopierPanel/0.1");
            return istemci;
        }

        public static string Klasor()
        {
            string dizin = Path.Combine(AyarServisi.Ornek.KokKlasor, "gorsel-onbellek");
            // CreateDirectory does nothing when the folder exists, so every call also ensures it
            // is present.
            Directory.CreateDirectory(dizin);
            return dizin;
        }

        /// <summary>Görselin küçük resmi. Görsel indirilemez ya da okunamazsa null.</summary>
        public static async Task<Image> KucukResimAsync(
            string url, int enBuyukKenar = 96, CancellationToken iptal = default)
        {
            if (string.IsNullOrWhiteSpace(url)) return null;
            string anahtar = url + "|" + enBuyukKenar;

            lock (_kilit)
            {
                if (_bellek.TryGetValue(anahtar, out Image hazir)) return hazir;
            }

            // The lock is released across this await, so two callers may both build the same
            // thumbnail; the second insert below resolves that.
            string yol = await DosyaAsync(url, iptal).ConfigureAwait(false);
            if (yol == null) return null;

            Image kucuk = null;
            try
            {
                // Dosyayı kilitlememek için önce belleğe al.
                using (var ms = new MemoryStream(File.ReadAllBytes(yol)))
                using (var kaynak = Image.FromStream(ms))
                {
                    // Kucult draws into a new bitmap, so the source stream and image can be
                    // disposed right after.
                    kucuk = Kucult(kaynak, enBuyukKenar);
                }
            }
            catch (Exception)
            {
                // Bozuk dosya diskten silinir ki bir daha okunmaya çalışılmasın.
                try { File.Delete(yol); } catch (Exception) { }
                return null;
            }

            lock (_kilit)
            {
                // If another caller stored this key meanwhile, its image is kept and ours is
                // disposed, so every caller gets the same instance.
                if (!_bellek.ContainsKey(anahtar))
                {
                    _bellek[anahtar] = kucuk;
                    _sira.AddLast(anahtar);
                    // Evicts the oldest entries until at most 400 thumbnails remain.
                    while (_sira.Count > BellekSiniri)
                    {
                        string eski = _sira.First.Value; _sira.RemoveFirst();
                        if (_bellek.TryGetValue(eski, out Image img)) { _bellek.Remove(eski); try { img.Dispose(); } catch (Exception) { } }
                    }
                }
                else
                {
                    try { kucuk.Dispose(); } catch (Exception) { }
                    kucuk = _bellek[anahtar];
                }
            }
            return kucuk;
        }

        /// <summary>
        /// Görselin diskteki yolu; dosya yoksa indirilir. İndirilemezse null.
        /// </summary>
        public static Task<string> DosyaAsync(string url, CancellationToken iptal = default)
        {
            // The same address always maps to the same file, and an existing file is reused with
            // no expiry until Temizle or a failed decode removes it.
            string yol = Path.Combine(Klasor(), DosyaAdi(url));
            if (File.Exists(yol)) return Task.FromResult(yol);

            Task<string> devam;
            lock (_kilit)
            {
                // Aynı adres için süren indirme varsa ona katıl.
                if (_surenler.TryGetValue(url, out devam)) return Bekle(devam, iptal);
                devam = IndirAsync(url, yol);
                // A task that already finished has run its finally block, so registering it would
                // leave an entry nobody removes.
                if (!devam.IsCompleted) _surenler[url] = devam;
            }
            return Bekle(devam, iptal);
        }

        private static async Task<string> Bekle(Task<string> indirme, CancellationToken iptal)
        {
            if (!iptal.CanBeCanceled) return await indirme.ConfigureAwait(false);
            var tcs = new TaskCompletionSource<bool>();
            using (iptal.Register(() => tcs.TrySetResult(true)))
            {
                if (await Task.WhenAny(indirme, tcs.Task).ConfigureAwait(false) != indirme) return null;
            }
            return await indirme.ConfigureAwait(false);
        }

        private static async Task<string> IndirAsync(string url, string yol)
        {
            try
            {
                // Reading headers first lets an oversized Content-Length be rejected before the
                // body is downloaded.
                using (var yanit = await _istemci.GetAsync(url, HttpCompletionOption.ResponseHeadersRead).ConfigureAwait(false))
                {
                    if (!yanit.IsSuccessStatusCode) return null;
                    long? uzunluk = yanit.Content.Headers.ContentLength;
                    // A missing Content-Length passes here and is checked after reading.
                    if (uzunluk.HasValue && uzunluk.Value > EnFazlaBayt) return null;

                    byte[] indirilen = await yanit.Content.ReadAsByteArrayAsync().ConfigureAwait(false);
                    // Empty bodies are rejected as well as oversized ones.
                    if (indirilen.Length == 0 || indirilen.Length > EnFazlaBayt) return null;

                    // Writing to ".tmp" and then moving means the cache path only ever holds a
                    // complete file, which matters because File.Exists alone decides reuse.
                    string gecici = yol + ".tmp";
                    File.WriteAllBytes(gecici, indirilen);
                    if (File.Exists(yol)) File.Delete(yol);
                    File.Move(gecici, yol);
                    return yol;
                }
            }
            catch (Exception)
            {
                return null;
            }
            finally
            {
                // Runs on every outcome, so a failed download is retried on the next request.
                lock (_kilit) { _surenler.Remove(url); }
            }
        }

        private static Image Kucult(Image kaynak, int enBuyukKenar)
        {
            int enUzun = Math.Max(kaynak.Width, kaynak.Height);
            // Only downscales: 400×200 with limit 96 gives ratio 0.24 and 96×48, while a 50×30
            // image stays 50×30.
            double oran = enUzun <= enBuyukKenar ? 1 : (double)enBuyukKenar / enUzun;
            // Math.Max keeps very thin images at least 1 pixel, e.g. 1000×2 gives 96×1 instead of
            // 96×0.
            int gen = Math.Max(1, (int)Math.Round(kaynak.Width * oran));
            int yuk = Math.Max(1, (int)Math.Round(kaynak.Height * oran));

            var hedef = new Bitmap(gen, yuk);
            using (var g = Graphics.FromImage(hedef))
            {
                g.InterpolationMode = InterpolationMode.HighQualityBicubic;
                g.Clear(Color.White); // saydam alanlar beyaz görünür
                g.DrawImage(kaynak, 0, 0, gen, yuk);
            }
            return hedef;
        }

        /// <summary>Önbellekteki dosya adı: adresin SHA1 özeti ve uzantısı.</summary>
        private static string DosyaAdi(string url)
        {
            using (var sha = SHA1.Create())
            {
                // The 20-byte hash becomes 40 lowercase hex characters.
                byte[] ozet = sha.ComputeHash(Encoding.UTF8.GetBytes(url));
                var sb = new StringBuilder(ozet.Length * 2);
                foreach (byte b in ozet) sb.Append(b.ToString("x2"));
                string uzanti = "";
                try
                {
                    uzanti = Path.GetExtension(new Uri(url).AbsolutePath);
                    if (uzanti != null && uzanti.Length > 5) uzanti = ""; // fazla uzun, saçma uzantı — atla
                }
                catch (Exception) { uzanti = ""; }
                // A relative or invalid address makes the Uri constructor throw, and the file gets
                // ".img".
                return sb + (string.IsNullOrEmpty(uzanti) ? ".img" : uzanti);
            }
        }

        /// <summary>Gösterim için dosya adı (URL ise son segmenti).</summary>
        public static string DosyaAdiGoster(string url)
        {
            if (string.IsNullOrWhiteSpace(url)) return "";
            try
            {
                // The last path segment is unescaped, e.g. "my%20photo.jpg" becomes "my
                // photo.jpg"; a path ending in "/" returns the whole address.
                string son = Path.GetFileName(new Uri(url).AbsolutePath);
                return string.IsNullOrEmpty(son) ? url : Uri.UnescapeDataString(son);
            }
            catch (Exception) { int i = url.LastIndexOf('/'); return i >= 0 && i < url.Length - 1 ? url.Substring(i + 1) : url; }
        }

        public static long Temizle()
        {
            long bos = 0;
            lock (_kilit)
            {
                // Memory thumbnails are disposed under the lock; disk files are deleted afterwards
                // without it.
                foreach (var eski in _bellek.Values) try { eski.Dispose(); } catch (Exception) { }
                _bellek.Clear(); _sira.Clear();
            }
            try
            {
                // Includes any leftover ".tmp" files; files that cannot be deleted are skipped.
                foreach (string f in Directory.GetFiles(Klasor()))
                {
                    try { long boy = new FileInfo(f).Length; File.Delete(f); bos += boy; } catch (Exception) { }
                }
            }
            catch (Exception) { }
            return bos;
        }

        public static long DiskBoyutu()
        {
            long toplam = 0;
            // Sums only top-level files; any listing error returns what was summed so far.
            try { foreach (string f in Directory.GetFiles(Klasor())) toplam += new FileInfo(f).Length; } catch (Exception) { }
            return toplam;
        }
    }
}
