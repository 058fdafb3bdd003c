/*
 * Sends JSON requests to the store API over one HttpClient with bearer-token authentication and
 * returns every outcome as an ApiYanit instead of throwing. All verb helpers go through
 * GonderAsync, which retries transient failures with doubling back-off or the server's
 * Retry-After. Each attempt runs in TekIstekAsync, which holds a one-slot semaphore so this
 * client's requests run one at a time, spaced by the configured gap. Response headers are merged,
 * rate-limit headers are copied into SonLimitBasliklari, the first account id seen is kept, and
 * IstekTamamlandi fires once per call with the final attempt.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using ShopierPanel.Ayarlar;
using ShopierPanel.Guvenlik;

namespace ShopierPanel.Api
{
    /// <summary>
    /// Outcome of one call: status, body, merged response and content headers, elapsed time and
    /// attempt number; Hata is set instead of a status when the request threw.
    /// </summary>
    public class ApiYanit
    {
        public int HttpKod { get; set; }
        public string Govde { get; set; } = "";
        public Dictionary<string, string> Basliklar { get; set; } = new Dictionary<string, string>();
        public string Hata { get; set; }
        public long SureMs { get; set; }
        public int DenemeSayisi { get; set; }

        /// <summary>
        /// Prefers Allow over the CORS allow-methods header, as returned by OPTIONS; null when
        /// neither is present.
        /// </summary>
        public string IzinliMetotlar
        {
            get
            {
                string deger;
                if (Basliklar.TryGetValue("Allow", out deger)) return deger;
                if (Basliklar.TryGetValue("Access-Control-Allow-Methods", out deger)) return deger;
                return null;
            }
        }

        public string ETag => Basliklar.TryGetValue("ETag", out var e) ? e : null;
        public string HesapKimligi => Basliklar.TryGetValue("Shopier-Account-Id", out var k) ? k : null;
        public string ApiSurumu => Basliklar.TryGetValue("Shopier-Api-Version", out var s) ? s : null;

        /// <summary>
        /// A 2xx status still counts as a failure when Hata is set.
        /// </summary>
        public bool Basarili => HttpKod >= 200 && HttpKod < 300 && Hata == null;
        public bool Degismedi => HttpKod == 304;

        /// <summary>
        /// A 4xx other than 429 is not retried; 429, 5xx, 3xx and the zero status of a thrown
        /// request are retried.
        /// </summary>
        public bool KaliciHata => HttpKod >= 400 && HttpKod < 500 && HttpKod != 429;

        public override string ToString()
        {
            return string.Format("HTTP {0} ({1} ms, {2}. deneme) {3}", HttpKod, SureMs, DenemeSayisi, Hata ?? "");
        }
    }

    public class ShopierIstemci : IDisposable
    {
        private readonly HttpClient _http;
        private readonly ApiAyari _ayar;
        private readonly string _pat;
        /// <summary>
        /// One slot, so at most one request of this client is in flight at a time.
        /// </summary>
        private readonly SemaphoreSlim _kapi = new SemaphoreSlim(1, 1);
        /// <summary>
        /// End time of the previous request, read under _kapi to space requests.
        /// </summary>
        private DateTime _sonIstek = DateTime.MinValue;

        public string HesapKimligi { get; private set; }
        public string TokenParmakIzi
        {
            get { return Koruma.TokenParmakIzi(_pat); }
        }
        public Dictionary<string, string> SonLimitBasliklari { get; private set; } = new Dictionary<string, string>();

        public event Action<string, ApiYanit> IstekTamamlandi;

        public ShopierIstemci(string pat, ApiAyari ayar = null)
        {
            // A blank token throws here; the stored token is trimmed before it goes into the
            // Authorization header.
            if (string.IsNullOrWhiteSpace(pat)) throw new ArgumentException("PAT bos olamaz.", nameof(pat));
            _pat = pat.Trim();
            _ayar = ayar ?? AyarServisi.Ornek.Ayar.Api;

            // Redirects are not followed, so a 3xx comes back as the response and GonderAsync
            // retries it, because it is neither success, 304 nor a non-retryable 4xx.
            HttpClientHandler isleyici = new HttpClientHandler()
            {
                AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate,
                AllowAutoRedirect = false
            };
            System.Net.ServicePointManager.SecurityProtocol =
                SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
            if (_ayar.SslDogrulamasiniAtla)
            {
                isleyici.ServerCertificateCustomValidationCallback = (m, c, ch, e) => true;
            }
            // The timeout is at least 5 s, and BaseAddress always ends with a slash so relative
            // paths append to its path instead of replacing its last segment.
            _http = new HttpClient(isleyici)
            {
                Timeout = TimeSpan.FromSeconds(Math.Max(5, _ayar.ZamanAsimiSaniye)),
                BaseAddress = new Uri(_ayar.TemelAdres.TrimEnd('/') + "/")
            };
            _http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", _pat);
            _http.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
            _http.DefaultRequestHeaders.UserAgent.ParseAdd("ShopierPanel/0.1");
        }

        public string TokenMaskeli
        {
            get { return Koruma.Maskele(_pat); }
        }

        public Task<ApiYanit> GetAsync(string yol, CancellationToken iptal = default)
        {
            return GonderAsync(HttpMethod.Get, yol, null, null, iptal);
        }

        public Task<ApiYanit> KosulluGetAsync(string yol, string etag, CancellationToken iptal = default)
        {
            // With an etag, a 304 reply ends the retry loop as Degismedi; without one this is a
            // plain GET.
            Dictionary<string, string> basliklar = !string.IsNullOrEmpty(etag)
                ? new Dictionary<string, string> { { "If-None-Match", etag } } : null;
            return GonderAsync(HttpMethod.Get, yol, null, basliklar, iptal);
        }

        public Task<ApiYanit> PostAsync(string yol, string jsonGovde, CancellationToken iptal = default)
        {
            return GonderAsync(HttpMethod.Post, yol, jsonGovde, null, iptal);
        }

        public Task<ApiYanit> PutAsync(string yol, string jsonGovde, CancellationToken iptal = default)
        {
            return GonderAsync(HttpMethod.Put, yol, jsonGovde, null, iptal);
        }

        public Task<ApiYanit> PatchAsync(string yol, string jsonGovde, CancellationToken iptal = default)
        {
            return GonderAsync(new HttpMethod("PATCH"), yol, jsonGovde, null, iptal);
        }

        public Task<ApiYanit> DeleteAsync(string yol, CancellationToken iptal = default)
        {
            return GonderAsync(HttpMethod.Delete, yol, null, null, iptal);
        }

        public Task<ApiYanit> OptionsAsync(string yol, CancellationToken iptal = default)
        {
            return GonderAsync(new HttpMethod("OPTIONS"), yol, null, null, iptal);
        }

        public async Task<ApiYanit> GonderAsync(HttpMethod metot, string yol, string jsonGovde,
            IDictionary<string, string> ekBasliklar = null, CancellationToken iptal = default)
        {
            ApiYanit yanit = new ApiYanit();
            // At least one attempt and a starting wait of at least 200 ms. Example: 3 attempts
            // starting at 500 ms wait 500 ms, then 1000 ms, and the third result is returned
            // whatever it is.
            int enFazla = Math.Max(1, _ayar.EnFazlaTekrar);
            int bekleme = Math.Max(200, _ayar.TekrarBaslangicMs);

            for (int deneme = 1; deneme <= enFazla; deneme++)
            {
                yanit = await TekIstekAsync(metot, yol, jsonGovde, ekBasliklar, iptal).ConfigureAwait(false);
                yanit.DenemeSayisi = deneme;

                // Stops on success, 304, a non-retryable 4xx, the last attempt or cancellation.
                bool bitti = yanit.Basarili || yanit.Degismedi || yanit.KaliciHata
                             || deneme == enFazla || iptal.IsCancellationRequested;
                if (bitti) break;

                int ms = bekleme;
                string retryAfter;
                // A Retry-After of 1–300 whole seconds replaces only this wait; other forms, such
                // as an HTTP date, fall back to the back-off, which still doubles.
                if (yanit.Basliklar.TryGetValue("Retry-After", out retryAfter)
                    && int.TryParse(retryAfter, out int sn) && sn > 0 && sn <= 300)
                {
                    ms = sn * 1000;
                }
                // Cancellation during this wait throws out of the method instead of returning a
                // response.
                await Task.Delay(ms, iptal).ConfigureAwait(false);
                bekleme *= 2;
            }

            // Only the first account id seen is kept.
            if (HesapKimligi == null && yanit.HesapKimligi != null)
                HesapKimligi = yanit.HesapKimligi;

            IstekTamamlandi?.Invoke(metot.Method + " " + yol, yanit);
            return yanit;
        }

        private async Task<ApiYanit> TekIstekAsync(HttpMethod metot, string yol, string jsonGovde,
            IDictionary<string, string> ekBasliklar, CancellationToken iptal)
        {
            ApiYanit sonuc = new ApiYanit();
            Stopwatch saat = Stopwatch.StartNew();

            // Awaited outside the try, so a cancelled wait throws before the finally, which would
            // otherwise release a slot that was never taken.
            await _kapi.WaitAsync(iptal).ConfigureAwait(false);
            try
            {
                // Spacing counts from when the previous request ended, whether it succeeded or
                // failed.
                int gecenMs = (int)(DateTime.UtcNow - _sonIstek).TotalMilliseconds;
                int bekle = _ayar.IsteklerArasiMs - gecenMs;
                if (bekle > 0) await Task.Delay(bekle, iptal).ConfigureAwait(false);

                // The leading slash is removed so the path resolves under BaseAddress's path; a
                // rooted path would resolve against the host root.
                using (HttpRequestMessage istek = new HttpRequestMessage(metot, yol.TrimStart('/')))
                {
                    if (jsonGovde != null)
                        istek.Content = new StringContent(jsonGovde, new UTF8Encoding(false), "application/json");

                    if (ekBasliklar != null)
                    {
                        foreach (KeyValuePair<string, string> kv in ekBasliklar)
                            istek.Headers.TryAddWithoutValidation(kv.Key, kv.Value);
                    }

                    // ResponseContentRead buffers the whole body, so the client timeout also
                    // covers reading it.
                    using (HttpResponseMessage cevap = await _http
                               .SendAsync(istek, HttpCompletionOption.ResponseContentRead, iptal)
                               .ConfigureAwait(false))
                    {
                        sonuc.HttpKod = (int)cevap.StatusCode;
                        sonuc.Govde = cevap.Content != null ? await cevap.Content.ReadAsStringAsync().ConfigureAwait(false) : "";
                        // Multi-value headers are joined with ", "; content headers are copied
                        // second and overwrite a response header of the same name.
                        foreach (KeyValuePair<string, IEnumerable<string>> h in cevap.Headers)
                            sonuc.Basliklar[h.Key] = string.Join(", ", h.Value);
                        if (cevap.Content != null)
                        {
                            foreach (KeyValuePair<string, IEnumerable<string>> h in cevap.Content.Headers)
                                sonuc.Basliklar[h.Key] = string.Join(", ", h.Value);
                        }
                        LimitBasliklariniYakala(sonuc.Basliklar);
                    }
                }
            }
            catch (TaskCanceledException) when (!iptal.IsCancellationRequested)
            {
                sonuc.Hata = "Zaman asimi (" + _ayar.ZamanAsimiSaniye + " sn).";
            }
            catch (OperationCanceledException)
            {
                sonuc.Hata = "Istek iptal edildi.";
            }
            catch (HttpRequestException ex)
            {
                sonuc.Hata = "Baglanti hatasi: " + KokMesaj(ex);
            }
            catch (Exception ex)
            {
                sonuc.Hata = KokMesaj(ex);
            }
            finally
            {
                // Runs on every path, errors included, so the next request is still spaced and the
                // slot is always freed.
                _sonIstek = DateTime.UtcNow;
                _kapi.Release();
                saat.Stop();
                sonuc.SureMs = saat.ElapsedMilliseconds;
            }
            return sonuc;
        }

        /// <summary>
        /// Matches names case-insensitively by substring; entries are only added or overwritten,
        /// never removed, so a header missing from later responses keeps its last value.
        /// </summary>
        private void LimitBasliklariniYakala(Dictionary<string, string> basliklar)
        {
            foreach (KeyValuePair<string, string> kv in basliklar)
            {
                string ad = kv.Key.ToLowerInvariant();
                if (ad.Contains("ratelimit") || ad.Contains("rate-limit") || ad.Contains("quota") || ad == "retry-after")
                    SonLimitBasliklari[kv.Key] = kv.Value;
            }
        }

        /// <summary>
        /// Reports the innermost exception's message, since HttpRequestException wraps the
        /// underlying socket or TLS cause.
        /// </summary>
        private static string KokMesaj(Exception ex)
        {
            Exception kok = ex;
            while (kok.InnerException != null) kok = kok.InnerException;
            return kok.Message;
        }

        public void Dispose()
        {
            _http.Dispose();
            _kapi.Dispose();
        }
    }
}
