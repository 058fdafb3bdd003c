/*
 * Builds a preview plan of bulk price, stock and listing changes for a set of products without
 * contacting Shopier. PlanCikar runs the price, stock and listing steps on each product in that
 * order. Each step either fills the row's new values and request body and adds warnings, or sets
 * Hata, which skips the later steps. Rows whose body stays empty count as unchanged, and
 * KuralPlani tallies applicable, failed and unchanged rows. Prices are read from text with Turkish
 * or English separators and written back as two-decimal invariant text.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using ShopierPanel.Api;
using ShopierPanel.Api.Modeller;
using ShopierPanel.Ayarlar;

namespace ShopierPanel.Islem
{
    /// <summary>
    /// Toplu fiyat ve stok kuralları. Önce plan çıkarır (Shopier'e gitmez), kullanıcı planı
    /// gördükten sonra uygular.
    ///
    /// Kararlar:
    ///  - Yuvarlama hesaptan SONRA ve fiyatı sıfırlayacaksa uygulanmıyor.
    ///  - Sınır dışı fiyat uygulanmıyor, satır hata olarak işaretleniyor.
    ///  - Hiçbiri seçilmediyse plan BOŞ.
    /// </summary>
    public class TopluKural
    {
        /// <summary>
        /// "dokunma" means leave untouched. All three operation fields start with it, so a new
        /// TopluKural does nothing until one of them is changed.
        /// </summary>
        public string FiyatIslemi { get; set; } = "dokunma";
        public decimal FiyatDegeri { get; set; }
        public string YuvarlamaBicimi { get; set; } = "yok";
        public string StokIslemi { get; set; } = "dokunma";
        public int StokDegeri { get; set; }
        public string ListelemeIslemi { get; set; } = "dokunma";
        /// <summary>
        /// A bound of zero or below is never checked in FiyatUygula, so 0 means no limit on that
        /// side.
        /// </summary>
        public decimal EnAzFiyat { get; set; }
        public decimal EnFazlaFiyat { get; set; }

        /// <summary>
        /// The rounding style is not counted, so a rule that only sets YuvarlamaBicimi yields an
        /// empty plan.
        /// </summary>
        public bool BirSeyYapiyor()
        {
            return FiyatIslemi != "dokunma" || StokIslemi != "dokunma" || ListelemeIslemi != "dokunma";
        }
    }

    public class KuralSatiri
    {
        public string UrunId { get; set; }
        public string Baslik { get; set; }
        public string EskiFiyat { get; set; }
        public string YeniFiyat { get; set; }
        public int? EskiStok { get; set; }
        public int? YeniStok { get; set; }
        public bool? EskiGizli { get; set; }
        public bool? YeniGizli { get; set; }
        // Dolu olanların gövdesi gönderilir. Boş kaydın zaten gönderilecek hiçbir şeyi yok.
        public Dictionary<string, object> Govde { get; set; } = new Dictionary<string, object>();
        // Null değilse bu satır atlanır ve Ozet() bunu söyler.
        public string Hata { get; set; }
        // Satır yine de uygulanır, ama kullanıcının dikkatini çekmesi gereken bir durum var.
        public string Uyari { get; set; }

        public bool Uygulanabilir
        {
            // A row whose new values all match the product has no error and an empty body. It is
            // not applicable and is counted in DegisiklikYokSayisi instead.
            get { return Hata == null && Govde.Count > 0; }
        }

        public string Ozet()
        {
            if (Hata != null) return Hata;
            var parcalar = new List<string>();
            // Price is compared as formatted text. The listing part needs both old and new values,
            // which ListelemeUygula always sets together. Stock 5 → 5 adds nothing, giving
            // "değişiklik yok".
            if (YeniFiyat != null && YeniFiyat != EskiFiyat) parcalar.Add("fiyat: " + (EskiFiyat ?? "-") + " → " + YeniFiyat);
            if (YeniStok != null && (!EskiStok.HasValue || EskiStok.Value != YeniStok.Value))
                parcalar.Add("stok: " + (EskiStok.HasValue ? EskiStok.Value.ToString(CultureInfo.InvariantCulture) : "-") + " → " + YeniStok.Value.ToString(CultureInfo.InvariantCulture));
            if (YeniGizli != null && EskiGizli != null && EskiGizli.Value != YeniGizli.Value)
                parcalar.Add("listeleme: " + (EskiGizli.Value ? "Gizli" : "Açık") + " → " + (YeniGizli.Value ? "Gizli" : "Açık"));
            return parcalar.Count == 0 ? "değişiklik yok" : string.Join(" · ", parcalar.ToArray());
        }
    }

    public class KuralPlani
    {
        public List<KuralSatiri> Satirlar { get; set; } = new List<KuralSatiri>();

        public int UygulanabilirSayisi
        {
            // These counters walk Satirlar on every read. The three sets never overlap and
            // together cover all rows.
            get { int n = 0; foreach (var s in Satirlar) if (s.Uygulanabilir) n++; return n; }
        }

        public int HataliSayisi
        {
            get { int n = 0; foreach (var s in Satirlar) if (s.Hata != null) n++; return n; }
        }

        public int DegisiklikYokSayisi
        {
            get { int n = 0; foreach (var s in Satirlar) if (s.Hata == null && s.Govde.Count == 0) n++; return n; }
        }
    }

    public static class KuralMotoru
    {
        public static KuralPlani PlanCikar(IEnumerable<Urun> urunler, TopluKural kural)
        {
            var plan = new KuralPlani();
            if (kural == null || !kural.BirSeyYapiyor()) return plan;

            foreach (var u in urunler)
            {
                // Null products and products without an Id get no row at all, so the plan can be
                // shorter than the input.
                if (u == null || string.IsNullOrEmpty(u.Id)) continue;
                var satir = new KuralSatiri
                {
                    UrunId = u.Id,
                    Baslik = u.Baslik,
                    EskiFiyat = u.Fiyat != null ? u.Fiyat.Fiyat : null,
                    EskiStok = u.StokAdedi
                };
                var uyarilar = new List<string>();

                FiyatUygula(satir, u, kural, uyarilar);
                // Stock and listing run only when the price step set no error, so a price failure
                // skips the whole product.
                if (satir.Hata == null) StokUygula(satir, u, kural, uyarilar);
                if (satir.Hata == null) ListelemeUygula(satir, u, kural, uyarilar);

                if (uyarilar.Count > 0) satir.Uyari = string.Join(" · ", uyarilar.ToArray());
                // The body is replaced by what YazilabilirAlanlar.Temizle returns, after all three
                // steps have filled it.
                satir.Govde = YazilabilirAlanlar.Temizle(satir.Govde);
                plan.Satirlar.Add(satir);
            }
            return plan;
        }

        private static void FiyatUygula(KuralSatiri satir, Urun u, TopluKural kural, List<string> uyarilar)
        {
            if (kural.FiyatIslemi == "dokunma") return;

            decimal eski;
            // The current price text must parse. A product with no price data gets Hata, so its
            // stock and listing are not changed either.
            if (!Sayiya(satir.EskiFiyat, out eski))
            {
                satir.Hata = "Mevcut fiyat okunamadı: \"" + satir.EskiFiyat + "\"";
                return;
            }

            decimal yeni;
            switch (kural.FiyatIslemi)
            {
                // The percent is a plain number. For eski 200 and FiyatDegeri 15, yuzde_artir
                // gives 200 × 1.15 = 230 and yuzde_azalt gives 200 × 0.85 = 170. Unknown names
                // leave the row unchanged.
                case "yuzde_artir": yeni = eski * (decimal.One + kural.FiyatDegeri / 100M); break;
                case "yuzde_azalt": yeni = eski * (decimal.One - kural.FiyatDegeri / 100M); break;
                case "tutar_artir": yeni = eski + kural.FiyatDegeri; break;
                case "tutar_azalt": yeni = eski - kural.FiyatDegeri; break;
                case "sabit_yap": yeni = kural.FiyatDegeri; break;
                default: return;
            }

            // Rounding happens before the negative and bound checks, so the bounds apply to the
            // price that would actually be sent.
            yeni = YuvarlaGuvenli(yeni, kural.YuvarlamaBicimi, uyarilar);
            if (yeni < 0)
            {
                satir.Hata = "Hesaplanan fiyat negatif: " + Bicim(yeni);
                return;
            }
            // Sınır dışı fiyat sessizce yapılmaz.
            if (kural.EnAzFiyat > 0 && yeni < kural.EnAzFiyat)
            {
                satir.Hata = "Hesaplanan fiyat " + Bicim(yeni) + ", alt sınır " + Bicim(kural.EnAzFiyat) + " altında.";
                return;
            }
            if (kural.EnFazlaFiyat > 0 && yeni > kural.EnFazlaFiyat)
            {
                satir.Hata = "Hesaplanan fiyat " + Bicim(yeni) + ", üst sınır " + Bicim(kural.EnFazlaFiyat) + " üstünde.";
                return;
            }

            satir.YeniFiyat = Bicim(yeni);
            // When the texts are equal nothing is added to the body, though YeniFiyat is still set
            // for the preview.
            if (satir.YeniFiyat == satir.EskiFiyat) return;

            // The product's currency is kept, and "TRY" is used when it has none.
            satir.Govde["priceData"] = new Dictionary<string, object>
            {
                { "currency", u.Fiyat != null && !string.IsNullOrWhiteSpace(u.Fiyat.ParaBirimi) ? u.Fiyat.ParaBirimi : "TRY" },
                { "price", satir.YeniFiyat }
            };

            // Varyant ve indirimli fiyatlara dokunulmaz; yalnız uyarılır.
            if (u.Varyantlar != null && u.Varyantlar.Count > 0)
                uyarilar.Add("ürün varyantlı; varyant fiyatları bu işlemden etkilenmez");
            if (u.Fiyat != null && !string.IsNullOrWhiteSpace(u.Fiyat.IndirimliFiyat))
                uyarilar.Add("üründe indirimli fiyat var; o değer değişmiyor");
        }

        private static void StokUygula(KuralSatiri satir, Urun u, TopluKural kural, List<string> uyarilar)
        {
            if (kural.StokIslemi == "dokunma") return;
            int eski = u.StokAdedi;
            int yeni;
            switch (kural.StokIslemi)
            {
                case "sabit_yap": yeni = kural.StokDegeri; break;
                case "artir": yeni = eski + kural.StokDegeri; break;
                case "azalt": yeni = eski - kural.StokDegeri; break;
                case "sifirla": yeni = 0; break;
                default: return;
            }
            // A negative result is clamped. For example, stock 3 with azalt 5 gives -2, which
            // becomes 0 with a warning.
            if (yeni < 0) { uyarilar.Add("hesaplanan stok negatifti (" + yeni + "), sıfıra çekildi"); yeni = 0; }
            satir.YeniStok = yeni;
            // If the clamped value equals the old stock, no field is sent. The sold-out warning
            // appears only when the stock actually changed to 0.
            if (yeni == eski) return;
            satir.Govde["stockQuantity"] = yeni;
            if (yeni == 0) uyarilar.Add("stok 0 oluyor, ürün tükendi görünecek");
        }

        private static void ListelemeUygula(KuralSatiri satir, Urun u, TopluKural kural, List<string> uyarilar)
        {
            if (kural.ListelemeIslemi == "dokunma") return;
            // Any value other than "gizle" and "dokunma" means show, so customListing is sent as
            // false.
            bool gizle = kural.ListelemeIslemi == "gizle";
            satir.EskiGizli = u.OzelListeleme;
            satir.YeniGizli = gizle;
            if (u.OzelListeleme == gizle) return;

            satir.Govde["customListing"] = gizle;
            // Yalnız görseli bu panelin yer tutucusuysa uyar.
            if (!gizle && YerTutuculuMu(u))
                uyarilar.Add("görseli yer tutucu; mağazada görsel hazırlanıyor yazısı görünecek");
        }

        /// <summary>Görseli bu panelin yer tutucusuyla eşleşen ürün.</summary>
        private static bool YerTutuculuMu(Urun u)
        {
            // The placeholder URL is read from the global settings instance; when it is empty no
            // product matches. URLs are compared ignoring case.
            string tutucu = Ayarlar.AyarServisi.Ornek.Ayar.Yukleme.YerTutucuGorsel;
            if (string.IsNullOrEmpty(tutucu) || u.Medyalar == null) return false;
            foreach (var m in u.Medyalar)
                if (!string.IsNullOrWhiteSpace(m.Url) && m.Url.Equals(tutucu, StringComparison.OrdinalIgnoreCase))
                    return true;
            return false;
        }

        /// <summary>
        /// Yuvarlama hesaptan SONRA. Sıfırdan büyük bir fiyat yuvarlamayla sıfıra düşmez.
        /// </summary>
        private static decimal YuvarlaGuvenli(decimal deger, string bicim, List<string> uyarilar)
        {
            // With no rounding style the value is only rounded to two decimals, half away from
            // zero.
            if (bicim == "yok") return Math.Round(deger, 2, MidpointRounding.AwayFromZero);
            decimal yuv = Yuvarla(deger, bicim);
            // Example: 0.40 with en_yakin_10 gives 0.04, which rounds to 0, and 0 × 10 = 0. The
            // unrounded 0.40 is kept and a warning is added.
            if (deger > 0 && yuv <= 0)
            {
                uyarilar.Add("yuvarlama fiyatı sıfıra düşürüyordu, uygulanmadı");
                return Math.Round(deger, 2, MidpointRounding.AwayFromZero);
            }
            // Fiyatı %10'dan fazla değiştiren yuvarlama da uygulanmaz.
            if (deger > 0 && Math.Abs(yuv - deger) / deger > 0.10M)
            {
                uyarilar.Add(string.Format("yuvarlama fiyatı çok değiştiriyordu ({0} → {1}), uygulanmadı", Bicim(deger), Bicim(yuv)));
                return Math.Round(deger, 2, MidpointRounding.AwayFromZero);
            }
            return yuv;
        }

        internal static decimal Yuvarla(decimal deger, string bicim)
        {
            switch (bicim)
            {
                case "tam_sayi": return Math.Round(deger, 0, MidpointRounding.AwayFromZero);
                case "kurus_99":
                    // A whole price drops by one cent, e.g. 100 → 99.99. Otherwise the fraction is
                    // replaced, e.g. 12.40 → 12.99. kurus_95 works the same way with 0.05 and
                    // 0.95.
                    return Math.Floor(deger) == deger && deger > 0 ? deger - 0.01M : Math.Floor(deger) + 0.99M;
                case "kurus_95":
                    return Math.Floor(deger) == deger && deger > 0 ? deger - 0.05M : Math.Floor(deger) + 0.95M;
                // Rounds to a multiple: 12.50 / 5 = 2.5, rounded away from zero to 3, gives 15.
                case "en_yakin_5": return Math.Round(deger / 5M, 0, MidpointRounding.AwayFromZero) * 5M;
                case "en_yakin_10": return Math.Round(deger / 10M, 0, MidpointRounding.AwayFromZero) * 10M;
                default: return Math.Round(deger, 2, MidpointRounding.AwayFromZero);
            }
        }

        /// <summary>Türkçe biçimi de tanır: "1.250,00" → 1250. Nokta binlik, virgül ondalık.</summary>
        private static bool Sayiya(string ham, out decimal sonuc)
        {
            sonuc = 0;
            if (string.IsNullOrWhiteSpace(ham)) return false;
            string s = ham.Trim().Replace(" ", "").Replace("\u00A0", "");
            int iNokta = s.LastIndexOf('.');
            int iVirgul = s.LastIndexOf(',');
            if (iNokta >= 0 && iVirgul >= 0)
            {
                // The separator that appears last is taken as the decimal point, so "1.250,00" and
                // "1,250.00" both become "1250.00". A lone comma is a decimal comma, so "12,5"
                // reads as 12.5.
                s = iVirgul > iNokta ? s.Replace(".", "").Replace(',', '.') : s.Replace(",", "");
            }
            else if (iVirgul >= 0)
            {
                s = s.Replace(',', '.');
            }
            return decimal.TryParse(s, NumberStyles.Any, CultureInfo.InvariantCulture, out sonuc);
        }

        private static string Bicim(decimal d)
        {
            // Always two decimals with a dot, whatever the machine culture. This text is both
            // shown and sent as the price.
            return d.ToString("0.00", CultureInfo.InvariantCulture);
        }
    }
}
