/*
 * ShopierStub — platform REST API'sinin yerel yedeği (stand-in). Bu depodaki çağıranlardan
 * (ShopierServisi, ShopierIstemci, formlar) okunan davranışla yazıldı; gerçek API'nin kodu ya da
 * yayımlanmış bir sürümü kullanılmadı.
 *
 * Bu dosya: bellekteki mağaza. Başlangıçta verilen JSON veri dosyasından yüklenir; kayıtlar
 * API'nin JSON biçimindedir (istemcideki modellerin [JsonProperty] adları). Değişiklikler yalnızca
 * bellekte yaşar, dosyaya geri yazılmaz. Tarih görünümlü metinler olduğu gibi saklanır
 * (DateParseHandling.None), böylece yanıtta dosyadaki yazımla aynı çıkar.
 *
 * Veri dosyasının üst düzey anahtarları: hesapKimligi (zorunlu), urunler, kategoriler, siparisler,
 * bakiye, bakiyeHareketleri, odemeler, iadeler, indirimKodlari, otomatikIndirimler, kargolar,
 * varyasyonlar, secimler, webhooklar (diziler) ve dukkanAyari, dukkanSahibi (nesneler).
 * Siparişin içine yazılmış "refunds" kayıtları yüklemede iadelere taşınır; bir ödemenin
 * (payout) hareketleri, bakiye hareketlerinde "payoutId" alanı o ödemeyi gösterenlerdir.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ShopierStub
{
    internal class Depo
    {
        /// <summary>Bütün okuma ve yazmalar bu kilidin altında yapılır.</summary>
        public readonly object Kilit = new object();

        public string HesapKimligi { get; private set; }

        public JArray Urunler { get; private set; }
        public JArray Kategoriler { get; private set; }
        public JArray Siparisler { get; private set; }
        public JArray Bakiye { get; private set; }
        public JArray BakiyeHareketleri { get; private set; }
        public JArray Odemeler { get; private set; }
        public JArray Iadeler { get; private set; }
        public JArray IndirimKodlari { get; private set; }
        public JArray OtomatikIndirimler { get; private set; }
        public JArray Kargolar { get; private set; }
        public JArray Varyasyonlar { get; private set; }
        public JArray Secimler { get; private set; }
        public JArray Webhooklar { get; private set; }
        public JObject DukkanAyari { get; private set; }
        public JObject DukkanSahibi { get; private set; }

        /// <summary>
        /// Koleksiyon başına verilmiş en büyük sayısal kimlik; silinen bir kaydın kimliği yeniden
        /// verilmesin diye yalnızca artar.
        /// </summary>
        private readonly Dictionary<string, long> _sonKimlik = new Dictionary<string, long>(StringComparer.Ordinal);

        /// <summary>Platformun saat dilimi; yeni kayıt tarihleri bu ofsetle yazılır.</summary>
        private static readonly TimeSpan Ofset = TimeSpan.FromHours(3);

        public static Depo DosyadanYukle(string yol)
        {
            if (string.IsNullOrWhiteSpace(yol)) throw new ArgumentException("Veri dosyası verilmedi.", nameof(yol));
            if (!File.Exists(yol)) throw new FileNotFoundException("Veri dosyası bulunamadı: " + yol, yol);

            JObject kok;
            try
            {
                kok = JsonOku(File.ReadAllText(yol)) as JObject;
            }
            catch (JsonException ex)
            {
                throw new InvalidDataException("Veri dosyası okunamadı (" + yol + "): " + ex.Message, ex);
            }
            if (kok == null) throw new InvalidDataException("Veri dosyası bir JSON nesnesi olmalı: " + yol);
            return Kur(kok);
        }

        private static Depo Kur(JObject kok)
        {
            Depo d = new Depo();
            d.HesapKimligi = (string)kok["hesapKimligi"];
            if (string.IsNullOrWhiteSpace(d.HesapKimligi))
                throw new InvalidDataException("Veri dosyasında \"hesapKimligi\" yok.");

            d.Urunler = Dizi(kok, "urunler");
            d.Kategoriler = Dizi(kok, "kategoriler");
            d.Siparisler = Dizi(kok, "siparisler");
            d.Bakiye = Dizi(kok, "bakiye");
            d.BakiyeHareketleri = Dizi(kok, "bakiyeHareketleri");
            d.Odemeler = Dizi(kok, "odemeler");
            d.Iadeler = Dizi(kok, "iadeler");
            d.IndirimKodlari = Dizi(kok, "indirimKodlari");
            d.OtomatikIndirimler = Dizi(kok, "otomatikIndirimler");
            d.Kargolar = Dizi(kok, "kargolar");
            d.Varyasyonlar = Dizi(kok, "varyasyonlar");
            d.Secimler = Dizi(kok, "secimler");
            d.Webhooklar = Dizi(kok, "webhooklar");
            d.DukkanAyari = Nesne(kok, "dukkanAyari");
            d.DukkanSahibi = Nesne(kok, "dukkanSahibi");

            // Siparişin içindeki iadeler tek kaynakta (iadeler) tutulur; sipariş okunurken geri
            // eklenir. Kimliği zaten iadelerde olan kayıt ikinci kez eklenmez.
            foreach (JObject siparis in d.Siparisler.OfType<JObject>())
            {
                JArray gomulu = siparis["refunds"] as JArray;
                siparis.Remove("refunds");
                if (gomulu == null) continue;
                foreach (JObject iade in gomulu.OfType<JObject>())
                {
                    if (iade["orderId"] == null) iade["orderId"] = siparis["id"];
                    string id = (string)iade["id"];
                    if (id == null || Bul(d.Iadeler, "id", id) == null) d.Iadeler.Add(iade);
                }
            }
            return d;
        }

        private static JArray Dizi(JObject kok, string ad)
        {
            JToken t = kok[ad];
            if (t == null || t.Type == JTokenType.Null) return new JArray();
            JArray dizi = t as JArray;
            if (dizi == null) throw new InvalidDataException("Veri dosyasında \"" + ad + "\" bir dizi olmalı.");
            return dizi;
        }

        private static JObject Nesne(JObject kok, string ad)
        {
            JToken t = kok[ad];
            if (t == null || t.Type == JTokenType.Null) return new JObject();
            JObject nesne = t as JObject;
            if (nesne == null) throw new InvalidDataException("Veri dosyasında \"" + ad + "\" bir nesne olmalı.");
            return nesne;
        }

        // ------------------------------------------------------------------ yardımcılar

        /// <summary>JSON'u tarihleri metin olarak bırakarak okur; açıklamalar atlanır.</summary>
        public static JToken JsonOku(string metin)
        {
            using (JsonTextReader okuyucu = new JsonTextReader(new StringReader(metin)))
            {
                okuyucu.DateParseHandling = DateParseHandling.None;
                okuyucu.FloatParseHandling = FloatParseHandling.Decimal;
                // Baştaki /* ... */ açıklamaları atlanır (örnek veri dosyası bir başlıkla başlar).
                JToken t = JToken.ReadFrom(okuyucu, new JsonLoadSettings { CommentHandling = CommentHandling.Ignore });
                // Geride kalan içerik (ikinci bir değer) geçersiz sayılır.
                while (okuyucu.Read())
                {
                    if (okuyucu.TokenType != JsonToken.Comment)
                        throw new JsonReaderException("JSON değerinden sonra fazladan içerik var.");
                }
                return t;
            }
        }

        /// <summary>Dizide alanı verilen değere eşit ilk nesne; yoksa null.</summary>
        public static JObject Bul(JArray dizi, string alan, string deger)
        {
            if (deger == null) return null;
            foreach (JObject o in dizi.OfType<JObject>())
            {
                if (string.Equals(Metin(o[alan]), deger, StringComparison.Ordinal)) return o;
            }
            return null;
        }

        /// <summary>Metin, sayı ya da mantıksal değeri metne çevirir; diğerleri null.</summary>
        public static string Metin(JToken t)
        {
            if (t == null) return null;
            switch (t.Type)
            {
                case JTokenType.String:
                case JTokenType.Integer:
                case JTokenType.Float:
                case JTokenType.Boolean:
                    return Convert.ToString(((JValue)t).Value, CultureInfo.InvariantCulture);
                default:
                    return null;
            }
        }

        /// <summary>
        /// Koleksiyonda yeni bir kimlik: önekten sonraki sayıların en büyüğünün bir fazlası.
        /// Hiç sayısal kimlik yoksa 1001'den başlar.
        /// </summary>
        public string YeniKimlik(string koleksiyon, JArray dizi, string alan = "id", string onEk = "")
        {
            long enBuyuk;
            if (!_sonKimlik.TryGetValue(koleksiyon, out enBuyuk))
            {
                enBuyuk = 1000;
                foreach (JObject o in dizi.OfType<JObject>())
                {
                    string deger = Metin(o[alan]);
                    if (deger == null || !deger.StartsWith(onEk, StringComparison.Ordinal)) continue;
                    long sayi;
                    if (long.TryParse(deger.Substring(onEk.Length), NumberStyles.None, CultureInfo.InvariantCulture, out sayi)
                        && sayi > enBuyuk)
                        enBuyuk = sayi;
                }
            }
            enBuyuk++;
            _sonKimlik[koleksiyon] = enBuyuk;
            return onEk + enBuyuk.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>Şu an, platformun ofsetiyle saniyeye kadar: 2026-12-18T06:21:34+03:00.</summary>
        public static string Simdi()
        {
            return DateTimeOffset.UtcNow.ToOffset(Ofset).ToString("yyyy-MM-ddTHH:mm:sszzz", CultureInfo.InvariantCulture);
        }

        private static readonly Regex TarihDeseni = new Regex(
            @"^(?<gun>\d{4}-\d{2}-\d{2})(?:T(?<saat>\d{2}:\d{2}(?::\d{2})?(?:\.\d+)?))?(?<ofset>Z|[+-]\d{2}:?\d{2})?$");

        /// <summary>
        /// ISO benzeri tarih metnini çözer. Saat yoksa gece yarısı, ofset yoksa UTC sayılır;
        /// "+0300" gibi iki noktasız ofset de kabul edilir. Okunamazsa null.
        /// </summary>
        public static DateTimeOffset? TarihCoz(string metin)
        {
            if (string.IsNullOrWhiteSpace(metin)) return null;
            Match m = TarihDeseni.Match(metin.Trim());
            if (!m.Success) return null;
            string saat = m.Groups["saat"].Success ? m.Groups["saat"].Value : "00:00:00";
            if (saat.Length == 5) saat += ":00";
            string ofset = m.Groups["ofset"].Success ? m.Groups["ofset"].Value : "+00:00";
            if (ofset == "Z") ofset = "+00:00";
            else if (ofset.Length == 5) ofset = ofset.Substring(0, 3) + ":" + ofset.Substring(3);
            DateTimeOffset sonuc;
            if (DateTimeOffset.TryParse(m.Groups["gun"].Value + "T" + saat + ofset, CultureInfo.InvariantCulture,
                    DateTimeStyles.None, out sonuc))
                return sonuc;
            return null;
        }

        /// <summary>Kaydın dateCreated tarihi; yoksa ya da okunamazsa en eski tarih.</summary>
        public static DateTimeOffset OlusturmaTarihi(JToken kayit)
        {
            return TarihCoz(Metin(kayit["dateCreated"])) ?? DateTimeOffset.MinValue;
        }

        /// <summary>Metin ya da sayı olarak verilmiş tutarı okur (nokta ayraçlı).</summary>
        public static bool TutarCoz(JToken t, out decimal tutar)
        {
            tutar = 0m;
            string metin = Metin(t);
            if (metin == null || t.Type == JTokenType.Boolean) return false;
            return decimal.TryParse(metin.Trim(), NumberStyles.AllowDecimalPoint | NumberStyles.AllowLeadingSign,
                CultureInfo.InvariantCulture, out tutar);
        }

        /// <summary>İki ondalıkla, noktayla: 12.5 → "12.50".</summary>
        public static string TutarYaz(decimal tutar)
        {
            return tutar.ToString("0.00", CultureInfo.InvariantCulture);
        }
    }
}
