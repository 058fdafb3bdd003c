/*
 * ShopierStub — platform REST API'sinin yerel yedeği (stand-in). Bu depodaki çağıranlardan
 * (ShopierServisi, ShopierIstemci, formlar) okunan davranışla yazıldı; gerçek API'nin kodu ya da
 * yayımlanmış bir sürümü kullanılmadı.
 *
 * Bu dosya: HTTP tarafı. 127.0.0.1 üzerinde verilen portu HttpListener ile dinler, her isteğin
 * "Authorization: Bearer <token>" başlığını başlangıçta verilen token ile karşılaştırır (uymazsa
 * 401 ve düz hata gövdesi), yolu yol tablosundaki desenlerle eşleyip Uclar'daki işleyiciye verir.
 * Her yanıta Shopier-Account-Id başlığı eklenir. Bilinmeyen yol 404, bilinen yolda desteklenmeyen
 * metot 405 (Allow başlığıyla) alır; OPTIONS bilinen yolda 204 ve Allow başlığı döner.
 *
 * Testler sunucuyu süreç içinde StubSunucu.Baslat(port, token, veriDosyasi) ile başlatır ve
 * Dispose ile durdurur.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ShopierStub
{
    /// <summary>
    /// Platform API'sinin yerel yedeği. <see cref="Baslat"/> dinlemeye başlayıp döner;
    /// <see cref="Dispose"/> durdurur.
    /// </summary>
    public sealed class StubSunucu : IDisposable
    {
        private readonly HttpListener _dinleyici = new HttpListener();
        private readonly string _token;
        private readonly Depo _depo;
        private readonly Uclar _uclar;
        private readonly List<YolKaydi> _yollar = new List<YolKaydi>();
        private readonly TextWriter _kayit;
        private volatile bool _kapandi;

        /// <summary>Dinlenen port.</summary>
        public int Port { get; }

        /// <summary>İstemcinin TemelAdres'i olarak verilecek adres: http://127.0.0.1:PORT/</summary>
        public string Adres { get; }

        /// <summary>Veri dosyasındaki hesap kimliği; her yanıtın Shopier-Account-Id başlığı.</summary>
        public string HesapKimligi { get { return _depo.HesapKimligi; } }

        private StubSunucu(int port, string token, Depo depo, TextWriter kayit)
        {
            Port = port;
            Adres = "http://127.0.0.1:" + port + "/";
            _token = token;
            _depo = depo;
            _kayit = kayit;
            _uclar = new Uclar(depo);
            YollariKur();
        }

        /// <summary>
        /// Veri dosyasını yükler, 127.0.0.1:<paramref name="port"/> üzerinde dinlemeye başlar ve
        /// hemen döner. Dosya okunamazsa ya da port kullanılıyorsa istisna fırlatır.
        /// </summary>
        /// <param name="kayit">Verilirse her istek tek satır olarak buraya yazılır.</param>
        public static StubSunucu Baslat(int port, string token, string veriDosyasi, TextWriter kayit = null)
        {
            if (port <= 0 || port > 65535) throw new ArgumentOutOfRangeException(nameof(port), "Port 1-65535 arasında olmalı.");
            if (string.IsNullOrWhiteSpace(token)) throw new ArgumentException("Token boş olamaz.", nameof(token));

            Depo depo = Depo.DosyadanYukle(veriDosyasi);
            StubSunucu sunucu = new StubSunucu(port, token.Trim(), depo, kayit);
            sunucu._dinleyici.Prefixes.Add(sunucu.Adres);
            try
            {
                sunucu._dinleyici.Start();
            }
            catch
            {
                sunucu.Dispose();
                throw;
            }
            Task.Run(sunucu.DinleAsync);
            return sunucu;
        }

        public void Dispose()
        {
            if (_kapandi) return;
            _kapandi = true;
            try { _dinleyici.Stop(); } catch (Exception) { }
            try { _dinleyici.Close(); } catch (Exception) { }
        }

        // ------------------------------------------------------------------ yol tablosu

        private class YolKaydi
        {
            public string[] Desen;
            public Dictionary<string, Func<Istek, Yanit>> Metotlar = new Dictionary<string, Func<Istek, Yanit>>(StringComparer.Ordinal);

            public string Izinliler()
            {
                return string.Join(", ", Metotlar.Keys.Concat(new[] { "OPTIONS" }));
            }
        }

        private void Ekle(string metot, string desen, Func<Istek, Yanit> isleyici)
        {
            string[] parcalar = desen.Split('/');
            YolKaydi kayit = _yollar.FirstOrDefault(y => y.Desen.SequenceEqual(parcalar));
            if (kayit == null)
            {
                kayit = new YolKaydi { Desen = parcalar };
                _yollar.Add(kayit);
            }
            kayit.Metotlar[metot] = isleyici;
        }

        /// <summary>ShopierServisi'nin çağırdığı bütün uçlar.</summary>
        private void YollariKur()
        {
            Uclar u = _uclar;

            Ekle("GET", "v1/products", u.UrunleriListele);
            Ekle("POST", "v1/products", u.UrunOlustur);
            Ekle("GET", "v1/products/{id}", u.UrunGetir);
            Ekle("PUT", "v1/products/{id}", u.UrunGuncelle);
            Ekle("DELETE", "v1/products/{id}", u.UrunSil);

            Ekle("GET", "v1/categories", u.KategorileriListele);
            Ekle("POST", "v1/categories", u.KategoriOlustur);
            Ekle("PUT", "v1/categories/{id}", u.KategoriGuncelle);
            Ekle("DELETE", "v1/categories/{id}", u.KategoriSil);

            Ekle("GET", "v1/orders", u.SiparisleriListele);
            Ekle("GET", "v1/orders/transactions/{id}", u.SiparisIslemi);
            Ekle("GET", "v1/orders/{id}", u.SiparisGetir);
            Ekle("PUT", "v1/orders/{id}", u.SiparisGuncelle);

            Ekle("GET", "v1/refunds", u.IadeleriListele);
            Ekle("POST", "v1/refunds", u.IadeOlustur);

            Ekle("GET", "v1/shippings", u.KargolariListele);
            Ekle("POST", "v1/shippings", u.KargoOlustur);
            Ekle("DELETE", "v1/shippings/{kod}", u.KargoSil);

            Ekle("GET", "v1/balance", u.BakiyeGetir);
            Ekle("GET", "v1/balance/transactions", u.BakiyeHareketleri);
            Ekle("GET", "v1/payouts", u.OdemeleriListele);
            Ekle("GET", "v1/payouts/transactions/{id}", u.OdemeIslemleri);

            Ekle("GET", "v1/discounts/codes", u.IndirimKodlariListele);
            Ekle("POST", "v1/discounts/codes", u.IndirimKoduOlustur);
            Ekle("PUT", "v1/discounts/codes/{id}", u.IndirimKoduGuncelle);
            Ekle("DELETE", "v1/discounts/codes/{id}", u.IndirimKoduSil);
            Ekle("GET", "v1/discounts/automatic", u.OtomatikIndirimleriListele);
            Ekle("POST", "v1/discounts/automatic", u.OtomatikIndirimOlustur);
            Ekle("PUT", "v1/discounts/automatic/{id}", u.OtomatikIndirimGuncelle);
            Ekle("DELETE", "v1/discounts/automatic/{id}", u.OtomatikIndirimSil);

            Ekle("GET", "v1/variations", u.VaryasyonlariListele);
            Ekle("POST", "v1/variations", u.VaryasyonOlustur);
            Ekle("GET", "v1/variations/{id}", u.VaryasyonGetir);
            Ekle("PUT", "v1/variations/{id}", u.VaryasyonGuncelle);
            Ekle("DELETE", "v1/variations/{id}", u.VaryasyonSil);
            Ekle("GET", "v1/selections", u.SecimleriListele);
            Ekle("POST", "v1/selections", u.SecimOlustur);
            Ekle("GET", "v1/selections/{id}", u.SecimGetir);
            Ekle("PUT", "v1/selections/{id}", u.SecimGuncelle);
            Ekle("DELETE", "v1/selections/{id}", u.SecimSil);

            Ekle("GET", "v1/webhooks", u.WebhooklariListele);
            Ekle("GET", "v1/shop/owner", u.DukkanSahibiGetir);
            Ekle("GET", "v1/shop/settings", u.DukkanAyariGetir);
            Ekle("PUT", "v1/shop/settings", u.DukkanAyariGuncelle);
        }

        /// <summary>Yolu desenle eşler; {ad} parçaları boş olmayan her parçayı tutar.</summary>
        private YolKaydi Esle(string[] parcalar, Dictionary<string, string> degiskenler)
        {
            foreach (YolKaydi y in _yollar)
            {
                if (y.Desen.Length != parcalar.Length) continue;
                bool uydu = true;
                degiskenler.Clear();
                for (int i = 0; i < parcalar.Length && uydu; i++)
                {
                    string d = y.Desen[i];
                    if (d.StartsWith("{", StringComparison.Ordinal))
                    {
                        if (parcalar[i].Length == 0) uydu = false;
                        else degiskenler[d.Trim('{', '}')] = parcalar[i];
                    }
                    else if (!string.Equals(d, parcalar[i], StringComparison.Ordinal))
                    {
                        uydu = false;
                    }
                }
                if (uydu) return y;
            }
            degiskenler.Clear();
            return null;
        }

        // ------------------------------------------------------------------ HTTP döngüsü

        private async Task DinleAsync()
        {
            while (!_kapandi)
            {
                HttpListenerContext baglam;
                try
                {
                    baglam = await _dinleyici.GetContextAsync().ConfigureAwait(false);
                }
                catch (Exception)
                {
                    // Durdurulunca GetContextAsync istisna fırlatır; döngü biter.
                    if (_kapandi || !_dinleyici.IsListening) break;
                    continue;
                }
                Task _ = Task.Run(() => Isle(baglam));
            }
        }

        private void Isle(HttpListenerContext baglam)
        {
            HttpListenerRequest istek = baglam.Request;
            HttpListenerResponse yanit = baglam.Response;
            Yanit sonuc;
            try
            {
                sonuc = Cevapla(istek);
            }
            catch (UcHatasi h)
            {
                sonuc = Yanit.Hata(h.Kod, h.HataKodu, h.Message);
            }
            catch (Exception ex)
            {
                sonuc = Yanit.Hata(500, "sunucuHatasi", "Beklenmeyen hata: " + ex.Message);
            }

            try
            {
                Yaz(yanit, sonuc);
            }
            catch (Exception)
            {
                // İstemci bağlantıyı kapatmış olabilir; yapılacak bir şey yok.
            }

            TextWriter kayit = _kayit;
            if (kayit != null)
            {
                lock (kayit) kayit.WriteLine(istek.HttpMethod + " " + istek.RawUrl + " -> " + sonuc.Kod);
            }
        }

        private Yanit Cevapla(HttpListenerRequest istek)
        {
            if (!YetkiliMi(istek.Headers["Authorization"]))
                return Yanit.Hata(401, "yetkisiz", "Geçerli bir erişim anahtarı gerekli (Authorization: Bearer <token>).");

            string ham = istek.RawUrl ?? "/";
            int soru = ham.IndexOf('?');
            string yol = soru >= 0 ? ham.Substring(0, soru) : ham;
            string sorgu = soru >= 0 ? ham.Substring(soru + 1) : "";

            string[] parcalar = yol.Trim('/').Split('/').Select(Uri.UnescapeDataString).ToArray();
            Istek i = new Istek { Metot = istek.HttpMethod.ToUpperInvariant(), Parcalar = parcalar, IfNoneMatch = istek.Headers["If-None-Match"] };
            SorguyuCoz(sorgu, i.Sorgu);

            YolKaydi kayit = Esle(parcalar, i.Degiskenler);
            if (kayit == null)
                return Yanit.Hata(404, "yolBulunamadi", "Böyle bir uç yok: " + yol);

            if (i.Metot == "OPTIONS")
            {
                Yanit secenek = Yanit.Bos(204);
                secenek.Basliklar["Allow"] = kayit.Izinliler();
                return secenek;
            }

            Func<Istek, Yanit> isleyici;
            if (!kayit.Metotlar.TryGetValue(i.Metot, out isleyici))
            {
                Yanit red = Yanit.Hata(405, "metotDesteklenmiyor", i.Metot + " bu uçta desteklenmiyor.");
                red.Basliklar["Allow"] = kayit.Izinliler();
                return red;
            }

            if (istek.HasEntityBody)
            {
                string metin;
                using (StreamReader okuyucu = new StreamReader(istek.InputStream, new UTF8Encoding(false)))
                    metin = okuyucu.ReadToEnd();
                if (!string.IsNullOrWhiteSpace(metin))
                {
                    try { i.Govde = Depo.JsonOku(metin); }
                    catch (JsonException ex) { return Yanit.Hata(400, "gecersizJson", "Gövde JSON olarak okunamadı: " + ex.Message); }
                }
            }

            lock (_depo.Kilit)
            {
                return isleyici(i);
            }
        }

        private bool YetkiliMi(string baslik)
        {
            if (string.IsNullOrWhiteSpace(baslik)) return false;
            baslik = baslik.Trim();
            const string onEk = "Bearer ";
            if (!baslik.StartsWith(onEk, StringComparison.OrdinalIgnoreCase)) return false;
            return string.Equals(baslik.Substring(onEk.Length).Trim(), _token, StringComparison.Ordinal);
        }

        private static void SorguyuCoz(string sorgu, Dictionary<string, string> hedef)
        {
            foreach (string parca in sorgu.Split('&'))
            {
                if (parca.Length == 0) continue;
                int esit = parca.IndexOf('=');
                string ad = esit >= 0 ? parca.Substring(0, esit) : parca;
                string deger = esit >= 0 ? parca.Substring(esit + 1) : "";
                // İlk değer geçerli; tekrarlanan parametre yok sayılır. "+" boşluğa çevrilmez:
                // istemci değerleri EscapeDataString ile kaçırıyor, elle yazılan "+03:00" de kalsın.
                ad = Uri.UnescapeDataString(ad);
                if (!hedef.ContainsKey(ad)) hedef[ad] = Uri.UnescapeDataString(deger);
            }
        }

        private void Yaz(HttpListenerResponse yanit, Yanit sonuc)
        {
            yanit.StatusCode = sonuc.Kod;
            yanit.Headers["Shopier-Account-Id"] = _depo.HesapKimligi;
            foreach (KeyValuePair<string, string> b in sonuc.Basliklar)
                yanit.Headers[b.Key] = b.Value;

            if (sonuc.Govde != null && sonuc.Kod != 204 && sonuc.Kod != 304)
            {
                byte[] bayt = new UTF8Encoding(false).GetBytes(sonuc.Govde.ToString(Formatting.None));
                yanit.ContentType = "application/json; charset=utf-8";
                yanit.ContentLength64 = bayt.Length;
                yanit.OutputStream.Write(bayt, 0, bayt.Length);
            }
            else
            {
                yanit.ContentLength64 = 0;
            }
            yanit.Close();
        }
    }
}
