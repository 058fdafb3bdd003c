/*
 * Defines the licensable feature keys as ordinal, case-sensitive strings and three lookup tables
 * keyed by them: required schema version, read-only flag and display name. Each lookup falls back
 * when a key is missing. An unknown key needs schema version 1, is not read-only, and is shown by
 * its raw key. Tumu lists every key, so code that walks all features stays in step with the
 * constants here.
 */
using System;
using System.Collections.Generic;

namespace ShopierPanel.Lisans
{
    public static class Ozellik
    {
        public const string ExcelDisa = "excel_disa";
        public const string ExcelIce = "excel_ice";
        public const string TopluKural = "toplu_kural";
        public const string DukkanAyarlari = "dukkan_ayarlari";
        public const string VaryasyonYonetimi = "varyasyon_yonetimi";
        public const string SiparisYonetimi = "siparis_yonetimi";
        public const string GeriAlma = "geri_alma";
        public const string GorselYukleme = "gorsel_yukleme";

        public const string KategoriYonetimi = "kategori_yonetimi";
        public const string VaryantYazma = "varyant_yazma";
        public const string ExcelYeniUrun = "excel_yeni_urun";
        public const string FinansGoruntuleme = "finans_goruntuleme";
        public const string IadeBaslatma = "iade_baslatma";

        public const string KontrolPaneli = "kontrol_paneli";
        public const string KargoKodlari = "kargo_kodlari";
        public const string IndirimYonetimi = "indirim_yonetimi";

        /// <summary>
        /// Only features added in schema version 2 are listed; every other key falls back to
        /// version 1 in GerekenSemaSurumu.
        /// </summary>
        private static readonly Dictionary<string, int> EklenmeSurumu = new Dictionary<string, int>(StringComparer.Ordinal)
        {
            { KategoriYonetimi, 2 },
            { VaryantYazma, 2 },
            { ExcelYeniUrun, 2 },
            { FinansGoruntuleme, 2 },
            { IadeBaslatma, 2 },
            { KontrolPaneli, 2 },
            { KargoKodlari, 2 },
            { IndirimYonetimi, 2 },
        };

        /// <summary>
        /// Read-only features; membership is all SaltOkunur checks.
        /// </summary>
        private static readonly HashSet<string> SaltOkunurlar = new HashSet<string>(StringComparer.Ordinal)
        {
            ExcelDisa,
            FinansGoruntuleme,
            KontrolPaneli,
        };

        private static readonly Dictionary<string, string> GorunenAdlar = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            { ExcelDisa, "Excel dışa aktarma" },
            { ExcelIce, "Excel ile toplu güncelleme" },
            { TopluKural, "Toplu kural motoru" },
            { DukkanAyarlari, "Dükkan ayarları" },
            { VaryasyonYonetimi, "Varyasyon yönetimi" },
            { SiparisYonetimi, "Sipariş yönetimi" },
            { GeriAlma, "İşlemi geri alma" },
            { GorselYukleme, "Görsel yükleme" },
            { KategoriYonetimi, "Kategori yönetimi" },
            { VaryantYazma, "Varyant fiyat ve stok düzenleme" },
            { ExcelYeniUrun, "Excel ile yeni ürün oluşturma" },
            { FinansGoruntuleme, "Bakiye, ödemeler ve iadeler" },
            { IadeBaslatma, "İade başlatma" },
            { KontrolPaneli, "Kontrol paneli" },
            { KargoKodlari, "Kargo kodu yönetimi" },
            { IndirimYonetimi, "İndirim yönetimi" },
        };

        /// <summary>
        /// Looks up the feature's schema version, for example "kargo_kodlari" gives 2 and
        /// "excel_disa" gives 1. A null key makes Dictionary.TryGetValue throw
        /// ArgumentNullException.
        /// </summary>
        public static int GerekenSemaSurumu(string ozellik)
        {
            int surum;
            return EklenmeSurumu.TryGetValue(ozellik, out surum) ? surum : 1;
        }

        public static bool SaltOkunur(string ozellik)
        {
            return SaltOkunurlar.Contains(ozellik);
        }

        public static string GorunenAd(string ozellik)
        {
            string ad;
            // An unlisted key is returned unchanged, so a feature with no name entry still shows
            // something readable. A null key throws as in GerekenSemaSurumu.
            return GorunenAdlar.TryGetValue(ozellik, out ad) ? ad : ozellik;
        }

        /// <summary>
        /// Builds a new array on every call, so a caller can change its copy without affecting
        /// other callers. A new constant must also be added here, or it will be left out of every
        /// listing.
        /// </summary>
        public static string[] Tumu()
        {
            return new[]
            {
                ExcelDisa, ExcelIce, TopluKural, DukkanAyarlari,
                VaryasyonYonetimi, SiparisYonetimi, GeriAlma, GorselYukleme,
                KategoriYonetimi, VaryantYazma, ExcelYeniUrun, FinansGoruntuleme, IadeBaslatma,
                KontrolPaneli, KargoKodlari, IndirimYonetimi,
            };
        }
    }
}
