/*
 * Holds the plan produced by reading an edited workbook. Each sheet row becomes one
 * IceAktarmaSatiri carrying its field-level changes, the request body to send, image addresses,
 * and an error or warning. IceAktarmaPlani only aggregates these rows. Each of its counts is
 * recomputed on every access by scanning Satirlar, so the counts always match the rows' current
 * state but each one costs a full pass.
 */
using System.Collections.Generic;

namespace ShopierPanel.Excel
{
    /// <summary>Satır içe aktarıldığındaki alan farkı.</summary>
    public class AlanDegisikligi
    {
        public string Alan { get; set; }
        public string EskiDeger { get; set; }
        public string YeniDeger { get; set; }

        /// <summary>
        /// For example, field Fiyat changing from "100" to an empty value reads "Fiyat: 100 →
        /// (boş)".
        /// </summary>
        public string Ozet() => Alan + ": " + Kisa(EskiDeger) + " → " + Kisa(YeniDeger);

        private static string Kisa(string metin)
        {
            if (string.IsNullOrEmpty(metin))
                return "(boş)";
            // Line breaks become spaces so a multi-line description stays on one summary line.
            // Text longer than 40 characters is cut to 40 plus an ellipsis.
            metin = metin.Replace("\r", " ").Replace("\n", " ").Trim();
            if (metin.Length == 0)
                return "(boş)";
            return metin.Length > 40 ? metin.Substring(0, 40) + "…" : metin;
        }
    }

    /// <summary>İçe aktarma tablosunda görünen tek satır.</summary>
    public class IceAktarmaSatiri
    {
        public int ExcelSatirNo { get; set; }
        public string UrunId { get; set; }
        public string Baslik { get; set; }
        public bool YeniMi { get; set; }
        public List<AlanDegisikligi> Degisiklikler { get; set; } = new List<AlanDegisikligi>();
        /// <summary>
        /// Fields for the request body; for a new product, an empty body alone makes the row not
        /// applicable.
        /// </summary>
        public Dictionary<string, object> Govde { get; set; } = new Dictionary<string, object>();
        public List<string> Gorseller { get; set; } = new List<string>();

        /// <summary>Yeni ürünlerde görsel yoksa yer tutucu görsel kullanılır.</summary>
        public bool YerTutucuKullan { get; set; }

        public string Hata { get; set; }
        public string Uyari { get; set; }

        /// <summary>Gerçekten sunucuya atılacak bir şey var mı.</summary>
        public bool Uygulanabilir
        {
            get
            {
                // A row with an error is never applied. A new row needs at least one body field
                // plus an image or placeholder. An existing row needs at least one recorded
                // change, so an unchanged existing row is skipped.
                if (Hata != null)
                    return false;
                if (YeniMi)
                    return Govde.Count > 0 && GorselTamam();
                return Degisiklikler.Count > 0;
            }
        }

        /// <summary>Yeni ürünün görseli ya da yer tutucusu var mı.</summary>
        public bool GorselTamam()
        {
            // Existing products never need an image here.
            if (!YeniMi)
                return true;
            return Gorseller.Count > 0 || YerTutucuKullan;
        }

        public string DegisiklikOzeti()
        {
            // When present, the error text replaces the summary entirely.
            if (Hata != null)
                return Hata;
            if (YeniMi)
            {
                if (Gorseller.Count > 0)
                    return "yeni ürün · " + Gorseller.Count + " görsel";
                return YerTutucuKullan ? "yeni ürün · yer tutucu görsel, gizli yüklenecek" : "yeni ürün · GÖRSEL EKSİK";
            }
            if (Degisiklikler.Count == 0)
                return "değişiklik yok";
            var liste = new List<string>();
            foreach (var d in Degisiklikler)
                liste.Add(d.Ozet());
            return string.Join(" · ", liste.ToArray());
        }
    }

    /// <summary>Okunan dosyadan çıkan içe aktarma planı.</summary>
    public class IceAktarmaPlani
    {
        public string DosyaYolu { get; set; }
        public List<IceAktarmaSatiri> Satirlar { get; set; } = new List<IceAktarmaSatiri>();

        /// <summary>Dosya genelindeki, tek bir satıra bağlı olmayan hata.</summary>
        public string GenelHata { get; set; }

        public int UygulanabilirSayisi
        {
            get
            {
                int sayac = 0;
                foreach (var s in Satirlar)
                    if (s.Uygulanabilir)
                        sayac++;
                return sayac;
            }
        }

        public int HataliSayisi
        {
            get
            {
                int sayac = 0;
                foreach (var s in Satirlar)
                    if (s.Hata != null)
                        sayac++;
                return sayac;
            }
        }

        /// <summary>
        /// Counts any error-free existing row with no recorded changes; new rows carry their
        /// fields in Govde and are not counted.
        /// </summary>
        public int DegisiklikYokSayisi
        {
            get
            {
                int sayac = 0;
                foreach (var s in Satirlar)
                    if (s.Hata == null && !s.YeniMi && s.Degisiklikler.Count == 0)
                        sayac++;
                return sayac;
            }
        }

        public int YeniSayisi
        {
            get
            {
                int sayac = 0;
                foreach (var s in Satirlar)
                    if (s.YeniMi && s.Hata == null)
                        sayac++;
                return sayac;
            }
        }

        /// <summary>
        /// Matches exactly the rows whose DegisiklikOzeti ends in "GÖRSEL EKSİK".
        /// </summary>
        public int GorselEksikSayisi
        {
            get
            {
                int sayac = 0;
                foreach (var s in Satirlar)
                    if (s.YeniMi && s.Hata == null && !s.GorselTamam())
                        sayac++;
                return sayac;
            }
        }

        /// <summary>
        /// Depends only on the file-wide error; rows with their own errors do not make the plan
        /// unsuccessful.
        /// </summary>
        public bool Basarili => GenelHata == null;
    }
}
