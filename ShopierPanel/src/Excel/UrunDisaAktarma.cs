/*
 * Reads every product that matches a filter from UrunDepo and writes each one as a row on a
 * products sheet. It also writes one row per variant and per option on two further sheets, then
 * adds a guide sheet that shows the totals gathered during the loop. Aktar is the only entry
 * point: it builds the XlsxYazici workbook in memory, fills it through the static row helpers and
 * saves once at the end. Aktar never throws; it turns any exception into an AktarimSonucu.Hata
 * message. VarsayilanDosyaAdi builds a suggested file name and does not depend on the export.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Threading;
using ShopierPanel.Api.Modeller;
using ShopierPanel.Veri;

namespace ShopierPanel.Excel
{
    /// <summary>Dışa aktarma sonucu.</summary>
    public class AktarimSonucu
    {
        /// <summary>
        /// Set only after the workbook has been saved, so it also marks that the save step was
        /// reached.
        /// </summary>
        public string DosyaYolu { get; set; }
        public int UrunSayisi { get; set; }
        public int VaryantSayisi { get; set; }
        public int OpsiyonSayisi { get; set; }
        public string Hata { get; set; }
        /// <summary>
        /// True only when no exception was caught and the save completed. A cancelled run still
        /// reaches the save, so this can be true with fewer products than the filter matched.
        /// </summary>
        public bool Basarili => Hata == null && DosyaYolu != null;
    }

    /// <summary>
    /// Profilin ürünlerini Excel'e döker. Sayfalar: Ürünler, Varyantlar, Opsiyonlar ve OKUBENI.
    /// </summary>
    public class UrunDisaAktarma
    {
        private readonly UrunDepo _depo;

        /// <summary>
        /// The store is checked here because Aktar reads all products through it; a null caught
        /// later inside Aktar's try block would only become a Hata string.
        /// </summary>
        public UrunDisaAktarma(UrunDepo depo)
        {
            if (depo == null)
                throw new ArgumentNullException(nameof(depo));
            _depo = depo;
        }

        public AktarimSonucu Aktar(string dosyaYolu, UrunFiltresi filtre = null,
                                   IProgress<int> ilerleme = null, CancellationToken iptal = default)
        {
            var sonuc = new AktarimSonucu();

            try
            {
                // Headers, widths and cells are matched by position. Each sheet's header list, its
                // width list and the cells written by its row helper must have the same count and
                // order (21 for products, 14 for variants, 5 for options), or values land under
                // the wrong heading.
                var kitap = new XlsxYazici();
                var urunSayfasi = kitap.Sayfa("Ürünler");
                var varyantSayfasi = kitap.Sayfa("Varyantlar");
                var opsiyonSayfasi = kitap.Sayfa("Opsiyonlar");

                urunSayfasi.BaslikSatiri("Kimlik", "Başlık", "Tip", "Fiyat", "Para birimi", "İndirimli fiyat",
                    "Stok", "Stok durumu", "Kargo ödeyen", "Listeleme", "Kategoriler", "Varyant sayısı",
                    "Opsiyon sayısı", "Görsel sayısı", "İlk görsel", "Sevk süresi", "Özel not", "Oluşturma",
                    "Güncelleme", "Adres", "Açıklama");
                urunSayfasi.Genislik(12, 42, 9, 11, 11, 13, 8, 12, 13, 11, 26, 13, 14, 13, 44, 11, 22, 18, 18, 34, 60);

                varyantSayfasi.BaslikSatiri("Ürün kimliği", "Ürün başlığı", "Kombinasyon anahtarı", "Kombinasyon",
                    "Varyasyon 1", "Seçim 1", "Varyasyon 2", "Seçim 2", "Fiyat", "Para birimi", "Stok",
                    "Stok durumu", "Birincil", "Görsel");
                varyantSayfasi.Genislik(13, 34, 36, 26, 14, 13, 14, 13, 11, 11, 8, 12, 10, 44);

                opsiyonSayfasi.BaslikSatiri("Ürün kimliği", "Ürün başlığı", "Opsiyon kimliği", "Opsiyon", "Fiyat");
                opsiyonSayfasi.Genislik(13, 34, 14, 26, 11);

                // Progress is reported every 200 products and once more with the final total after
                // saving, so a 450-product export reports 200, 400 and 450.
                int sayac = 0;
                foreach (var u in _depo.HepsiniOku(filtre ?? new UrunFiltresi()))
                {
                    // Cancellation is checked once per product. On cancel the loop just stops, and
                    // the rows read so far are still saved and counted.
                    if (iptal.IsCancellationRequested)
                        break;
                    UrunSatiri(urunSayfasi, u);
                    sonuc.UrunSayisi++;
                    // A product with null Varyantlar or Opsiyonlar adds no rows to those sheets,
                    // and the result counts follow the rows actually written.
                    if (u.Varyantlar != null)
                        foreach (var va in u.Varyantlar)
                        {
                            VaryantSatiri(varyantSayfasi, u, va);
                            sonuc.VaryantSayisi++;
                        }
                    if (u.Opsiyonlar != null)
                        foreach (var op in u.Opsiyonlar)
                        {
                            OpsiyonSatiri(opsiyonSayfasi, u, op);
                            sonuc.OpsiyonSayisi++;
                        }
                    if (++sayac % 200 == 0 && ilerleme != null)
                        ilerleme.Report(sayac);
                }

                // The guide sheet is built after the loop because it prints the final product,
                // variant and option counts.
                KilavuzSayfasi(kitap, sonuc);
                kitap.Kaydet(dosyaYolu);
                sonuc.DosyaYolu = dosyaYolu;
                if (ilerleme != null)
                    ilerleme.Report(sonuc.UrunSayisi);
            }
            catch (IOException ex)
            {
                // IOException also covers a file held open by another program, hence the hint to
                // close it. Subclasses such as DirectoryNotFoundException land here too.
                sonuc.Hata = "Dosya yazılamadı: " + ex.Message
                             + " (dosya Excel'de açıksa kapat)";
            }
            catch (UnauthorizedAccessException ex)
            {
                sonuc.Hata = "Yazma izni yok: " + ex.Message;
            }
            catch (Exception ex)
            {
                // Any other failure, including one thrown by the store while enumerating, is
                // reported by its message only; the partial counts stay in the result.
                sonuc.Hata = ex.Message;
            }

            return sonuc;
        }

        // ------------------------------------------------------------------
        // Satırlar
        // ------------------------------------------------------------------

        private static void UrunSatiri(XlsxSayfa sayfa, Urun u)
        {
            // Category titles are joined with " | ", so categories titled A and B become "A | B";
            // no categories gives an empty cell.
            string kategoriler = "";
            if (u.Kategoriler != null && u.Kategoriler.Count > 0)
            {
                var liste = new List<string>();
                foreach (var k in u.Kategoriler)
                    liste.Add(k.Baslik);
                kategoriler = string.Join(" | ", liste.ToArray());
            }

            // The count covers all media, but only the first item's Url is shown, and a null Url
            // is written as empty.
            string gorselAdresi = "";
            int gorselSayisi = 0;
            if (u.Medyalar != null)
            {
                gorselSayisi = u.Medyalar.Count;
                if (gorselSayisi > 0)
                    gorselAdresi = u.Medyalar[0].Url ?? "";
            }

            // Price, currency and discounted price all come from the same Fiyat object. When it is
            // null, both price cells are written as null and the currency as empty. Listeleme
            // shows "gizli" when OzelListeleme is true and "açık" otherwise, and the type, stock
            // state and shipping payer go through Etiketler.Coz.
            sayfa.Satir()
                .Metin(u.Id)
                .Metin(u.Baslik)
                .Metin(Etiketler.Coz(u.Tip))
                .Fiyat(u.Fiyat != null ? u.Fiyat.Fiyat : (decimal?)null)
                .Metin(u.Fiyat != null ? u.Fiyat.ParaBirimi : "")
                .Fiyat(u.Fiyat != null ? u.Fiyat.IndirimliFiyat : (decimal?)null)
                .Tamsayi(u.StokAdedi)
                .Metin(Etiketler.Coz(u.StokDurumu))
                .Metin(Etiketler.Coz(u.KargoOdeyen))
                .Metin(u.OzelListeleme ? "gizli" : "açık")
                .Metin(kategoriler)
                .Tamsayi(u.Varyantlar != null ? u.Varyantlar.Count : 0)
                .Tamsayi(u.Opsiyonlar != null ? u.Opsiyonlar.Count : 0)
                .Tamsayi(gorselSayisi)
                .Metin(gorselAdresi)
                .Tamsayi(u.SevkSuresi)
                .Metin(u.OzelNot)
                .Metin(Tarih(u.OlusturmaTarihi))
                .Metin(Tarih(u.GuncellemeTarihi))
                .Metin(u.Url)
                .Metin(u.Aciklama);
        }

        /// <summary>
        /// Writes one variant under its parent's id and title. Only the first two variation/choice
        /// name pairs are exported, and Oge turns a missing or null entry into an empty cell, so a
        /// variant with one variation leaves columns seven and eight blank.
        /// </summary>
        private static void VaryantSatiri(XlsxSayfa sayfa, Urun u, Varyant v)
        {
            sayfa.Satir()
                .Metin(u.Id)
                .Metin(u.Baslik)
                .Metin(v.KombinasyonAnahtari)
                .Metin(v.KombinasyonAdi)
                .Metin(Oge(v.VaryasyonAdlari, 0))
                .Metin(Oge(v.SecimAdlari, 0))
                .Metin(Oge(v.VaryasyonAdlari, 1))
                .Metin(Oge(v.SecimAdlari, 1))
                .Fiyat(v.Fiyat != null ? v.Fiyat.Fiyat : (decimal?)null)
                .Metin(v.Fiyat != null ? v.Fiyat.ParaBirimi : "")
                .Tamsayi(v.StokAdedi)
                .Metin(Etiketler.Coz(v.StokDurumu))
                .Mantik(v.Birincil)
                .Metin(v.Medyalar != null && v.Medyalar.Count > 0 ? v.Medyalar[0].Url : "");
        }

        private static void OpsiyonSatiri(XlsxSayfa sayfa, Urun u, Opsiyon o)
        {
            // The option's price is passed straight to Fiyat, and the options sheet has no
            // currency column.
            sayfa.Satir()
                .Metin(u.Id)
                .Metin(u.Baslik)
                .Metin(o.Id)
                .Metin(o.Baslik)
                .Fiyat(o.Fiyat);
        }

        private static void KilavuzSayfasi(XlsxYazici kitap, AktarimSonucu sonuc)
        {
            // Rows are written as two text cells through KilavuzSatiri, and a row of two empty
            // strings acts as a spacer between sections.
            var sayfa = kitap.Sayfa("OKUBENI");
            sayfa.BaslikSatiri("Konu", "Açıklama");
            sayfa.Genislik(30, 96);

            // Only the creation time stamp uses tr-TR; the counts use the invariant culture so
            // they print as plain digits.
            KilavuzSatiri(sayfa, "Oluşturma tarihi", DateTime.Now.ToString("dd.MM.yyyy HH:mm", CultureInfo.GetCultureInfo("tr-TR")));
            KilavuzSatiri(sayfa, "Ürün sayısı", sonuc.UrunSayisi.ToString(CultureInfo.InvariantCulture));
            KilavuzSatiri(sayfa, "Varyant satırı", sonuc.VaryantSayisi.ToString(CultureInfo.InvariantCulture));
            KilavuzSatiri(sayfa, "Opsiyon satırı", sonuc.OpsiyonSayisi.ToString(CultureInfo.InvariantCulture));
            KilavuzSatiri(sayfa, "", "");

            // ---------------- Ürünler
            KilavuzSatiri(sayfa, "DEĞİŞTİRİLEBİLİR", "Ürünler sayfasında: Başlık, Fiyat, Para birimi, Stok, Kargo ödeyen, Listeleme, Özel not, Açıklama");
            KilavuzSatiri(sayfa, "Listeleme değerleri", "Gizli veya Açık");
            KilavuzSatiri(sayfa, "Kargo ödeyen değerleri", "Satıcı öder veya Alıcı öder (sellerPays / buyerPays da kabul edilir)");
            KilavuzSatiri(sayfa, "Tip ve Stok durumu", "Bilgi amaçlı, değiştirilemez. Türkçe gösterilir.");
            KilavuzSatiri(sayfa, "Para birimi", "Bilgi amaçlı. Ürün oluşturulurken sabitlenir, güncellemede değiştirilemez.");
            KilavuzSatiri(sayfa, "", "");

            // Yeni ürün
            KilavuzSatiri(sayfa, "YENİ ÜRÜN EKLEME", "Kimlik kolonunu BOŞ bırak; o satır yeni ürün olarak oluşturulur.");
            KilavuzSatiri(sayfa, "Yeni ürün zorunlu alanları", "Başlık ve Fiyat. Tip boşsa Dijital, Stok boşsa 1, Kargo ödeyen boşsa Satıcı öder kabul edilir.");
            KilavuzSatiri(sayfa, "Yeni ürün görseli", "Görsel kolonuna adres yazabilirsin; birden çoksa noktalı virgülle ayır. Adres yoksa uygulamadaki Görselleri ata ekranından dosya seçilir veya klasörden eşleştirilir.");
            KilavuzSatiri(sayfa, "Görsel sınırı", "Ürün başına en fazla 5 görsel.");
            KilavuzSatiri(sayfa, "", "");

            // Değiştirilemez + dikkat
            KilavuzSatiri(sayfa, "DEĞİŞTİRME — kimlik", "Kimlik kolonu eşleştirme anahtarıdır. Değiştirirsen içe aktarım o satırı bulamaz.");
            KilavuzSatiri(sayfa, "DEĞİŞTİRME — salt okunur", "Stok durumu, İndirimli fiyat, Görsel sayısı, Oluşturma, Güncelleme, Adres. Bunlar sunucu tarafında üretilir, gönderilse de dikkate alınmaz.");
            KilavuzSatiri(sayfa, "SEVK SÜRESİ", "Okurken 0 dönebilir ama yazarken yalnızca 1, 2 veya 3 kabul edilir. Değiştirmeyeceksen boş bırak.");
            KilavuzSatiri(sayfa, "", "");

            // ---------------- Varyantlar
            KilavuzSatiri(sayfa, "VARYANTLAR", "Kombinasyon anahtarı eşleştirme içindir, değiştirme. Fiyat ve Stok kolonları değiştirilebilir.");
            KilavuzSatiri(sayfa, "Varyasyon ve Seçim", "Bu kolonlar şu an bilgi amaçlıdır. Yeni varyasyon veya seçim eklemek için gereken yazma biçimi henüz ölçülmedi, içe aktarımda dikkate alınmaz.");
            KilavuzSatiri(sayfa, "", "");

            // ---------------- Opsiyonlar
            KilavuzSatiri(sayfa, "OPSİYONLAR", "Varyasyondan farklı bir kavramdır: ürüne eklenen ek seçenekler. Şu an yalnızca okunur.");
            KilavuzSatiri(sayfa, "", "");

            // Genel
            KilavuzSatiri(sayfa, "Fiyat biçimi", "Fiyatlar sayı hücresidir. Excel'de ondalık ayracı olarak sistem ayarını kullan; gönderim sırasında noktaya çevrilir.");
            KilavuzSatiri(sayfa, "Boş hücre", "Boş bırakılan hücre \"değiştirmedim\" anlamına gelir, alanı silmez.");
        }

        /// <summary>
        /// Always adds a new row, so the order of calls is the order of rows on the sheet.
        /// </summary>
        private static void KilavuzSatiri(XlsxSayfa sayfa, string konu, string aciklama)
        {
            sayfa.Satir().Metin(konu).Metin(aciklama);
        }

        private static string Oge(List<string> liste, int indeks)
        {
            // Guards both a null list and an index past the end; for example, index 1 on a
            // one-item list returns "".
            if (liste == null || indeks >= liste.Count)
                return "";
            return liste[indeks] ?? "";
        }

        private static string Tarih(DateTimeOffset? d)
        {
            if (!d.HasValue)
                return "";
            // Converted to the local time zone of the machine running the export, then formatted
            // with the invariant culture so the day.month.year order is fixed. A null value gives
            // an empty cell.
            return d.Value.ToLocalTime().ToString("dd.MM.yyyy HH:mm", CultureInfo.InvariantCulture);
        }

        /// <summary>Profil adına göre güvenli dosya adı.</summary>
        public static string VarsayilanDosyaAdi(string profil)
        {
            // A null or blank profile falls back to a fixed default name. Every character listed
            // by Path.GetInvalidFileNameChars is replaced with '-', so a profile "a/b" yields
            // "a-b".
            string temiz = string.IsNullOrWhiteSpace(profil) ? "shopier" : profil;
            var sb = new StringBuilder();
            foreach (char c in temiz)
                sb.Append(Array.IndexOf(Path.GetInvalidFileNameChars(), c) >= 0 ? '-' : c);
            // The local time stamp, to the minute, keeps exports made in different minutes apart;
            // two exports in the same minute get the same name.
            return sb.ToString() + "-urunler-" + DateTime.Now.ToString("yyyyMMdd-HHmm") + ".xlsx";
        }
    }
}
