/*
 * Reads the "Ürünler" sheet of a spreadsheet and turns each row into an IceAktarmaSatiri inside an
 * IceAktarmaPlani. A row becomes an update to a product fetched from UrunDepo, or a new product
 * when its Kimlik cell is blank. PlanCikar finds the columns once by header name and passes each
 * row to YeniUrunCoz or SatiriCoz. Both fill the row's body, change list and error, and stop at
 * the first bad cell. An update sends only fields that differ from the stored product. Problems
 * with the whole file go to GenelHata and end planning early. SayiCoz, KargoCoz, GizliCoz and
 * TipCoz turn free cell text into values.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

using ShopierPanel.Api;
using ShopierPanel.Api.Modeller;
using ShopierPanel.Veri;

namespace ShopierPanel.Excel
{
    /// <summary>
    /// Dışarı aktarılmış ürün dosyası → Shopier güncelleme planı.
    ///
    /// Dosyadaki her değer aynadaki ürünle karşılaştırılır; yalnız farklı olan alanlar
    /// gövdeye girer. Excel hücre sınırında kırpılmış görünen açıklama geri yazılmaz.
    /// Kimliği boş, dolu satırlar yeni ürün olarak çözülür.
    /// </summary>
    public class UrunIceAktarma
    {
        /// <summary>
        /// Stored copy of the products, read only through Getir, once for each row that has a
        /// Kimlik and is not a duplicate.
        /// </summary>
        private readonly UrunDepo _depo;

        public UrunIceAktarma(UrunDepo depo)
        {
            // A null store is rejected here, so PlanCikar never has to check it.
            if (depo == null) throw new ArgumentNullException("depo");
            _depo = depo;
        }

        /// <summary>Dosyayı okur, aynadaki ürünlerle karşılaştırıp uygulanacak işlemleri çıkarır.</summary>
        public IceAktarmaPlani PlanCikar(string dosyaYolu)
        {
            // Every early return below hands back this same object with GenelHata set, so callers
            // get a plan instead of an exception.
            var plan = new IceAktarmaPlani { DosyaYolu = dosyaYolu };

            XlsxOkunanSayfa sayfa;
            // Any exception from the reader becomes GenelHata; it is not passed on to the caller.
            try { sayfa = XlsxOkuyucu.SayfaOku(dosyaYolu, "Ürünler", 100000); }
            catch (Exception ex)
            {
                plan.GenelHata = "Dosya okunamadı: " + ex.Message;
                return plan;
            }
            if (sayfa == null) { plan.GenelHata = "Dosyada \"Ürünler\" adlı sayfa bulunamadı. Dışa aktarma ile üretilmiş bir dosya kullan."; return plan; }

            // The code treats a negative index as a missing column; several alternative header
            // names can be tried for one column.
            int kKimlik = sayfa.KolonNo("Kimlik", "id", "ürün kimliği");
            // Without Kimlik every row is a new product and needs Başlık, so a file with neither
            // column can produce nothing. A file with Kimlik but no Başlık is allowed; its id-less
            // rows fail later in YeniUrunCoz.
            if (kKimlik < 0 && sayfa.KolonNo("Başlık") < 0)
            {
                plan.GenelHata = "Ne \"Kimlik\" ne \"Başlık\" kolonu bulundu. Güncelleme için Kimlik, yeni ürün için Başlık kolonu gerekli."
                    + "\r\n\r\nOkunan başlıklar (" + sayfa.Basliklar.Count + "): " + BasliklariYaz(sayfa.Basliklar);
                return plan;
            }

            int kBaslik = sayfa.KolonNo("Başlık");
            int kFiyat = sayfa.KolonNo("Fiyat");
            int kPara = sayfa.KolonNo("Para birimi");
            int kStok = sayfa.KolonNo("Stok");
            int kKargo = sayfa.KolonNo("Kargo ödeyen");
            int kListeleme = sayfa.KolonNo("Listeleme");
            int kNot = sayfa.KolonNo("Özel not");
            int kAciklama = sayfa.KolonNo("Açıklama");
            // Yalnız yeni ürün için kullanılan kolonlar.
            int kTip = sayfa.KolonNo("Tip", "Ürün tipi");
            int kGorsel = sayfa.KolonNo("Görsel", "Görseller", "İlk görsel", "Görsel adresi");

            // Para birimi is left out of this check because an update never changes the currency,
            // so that column alone gives nothing to send.
            if (kKimlik >= 0 && kBaslik < 0 && kFiyat < 0 && kStok < 0 && kKargo < 0 && kListeleme < 0 && kNot < 0 && kAciklama < 0)
            {
                plan.GenelHata = "Güncellenebilir hiçbir kolon bulunamadı (Başlık, Fiyat, Stok, Kargo ödeyen, Listeleme, Özel not, Açıklama).";
                return plan;
            }

            // Aynı kimlik iki satırda olursa ikincisi ilkini ezerdi; ilkine uygulanıp
            // kaybolurdu. Uyarı verip ikinciyi atlıyoruz.
            var goruldu = new Dictionary<string, int>(StringComparer.Ordinal);

            for (int i = 0; i < sayfa.Satirlar.Count; i++)
            {
                var satir = sayfa.Satirlar[i];
                // ExcelSatirNo turns the list index into the spreadsheet row number shown in
                // messages.
                var kayit = new IceAktarmaSatiri { ExcelSatirNo = sayfa.ExcelSatirNo(i) };

                // Trimming makes a cell that holds only spaces count as a blank id.
                string kimlik = kKimlik >= 0 ? XlsxOkunanSayfa.Hucre(satir, kKimlik).Trim() : "";
                if (kimlik.Length == 0)
                {
                    // Fully empty rows produce no plan entry. A row with any content but no id is
                    // taken as a new product.
                    if (SatirBos(satir)) continue;

                    kayit.YeniMi = true;
                    YeniUrunCoz(kayit, satir, sayfa, kBaslik, kTip, kFiyat, kPara, kStok, kKargo, kListeleme, kNot, kAciklama, kGorsel);
                    plan.Satirlar.Add(kayit);
                    continue;
                }

                kayit.UrunId = kimlik;

                int ilkSatir;
                if (goruldu.TryGetValue(kimlik, out ilkSatir))
                {
                    // The duplicate still goes into the plan, carrying an error, so it shows in
                    // the report; the first row with that id keeps its changes.
                    kayit.Hata = "Bu kimlik " + ilkSatir + ". satırda da var; yinelenen satır uygulanmaz.";
                    plan.Satirlar.Add(kayit);
                    continue;
                }
                // The id is recorded before the store lookup, so a repeated id that is missing
                // from the store is reported as a duplicate, not as missing.
                goruldu[kimlik] = kayit.ExcelSatirNo;

                Urun urun = _depo.Getir(kimlik);
                if (urun == null)
                {
                    // Ayna örtüşmüyor: hiçbir şey gönderilmez, operatör önce senkron yapmalı.
                    kayit.Hata = "Ürün aynada bulunamadı. Önce senkron yap.";
                    plan.Satirlar.Add(kayit);
                    continue;
                }
                // The stored title is set before the cells are parsed, so the row shows a product
                // name even if parsing fails.
                kayit.Baslik = urun.Baslik;

                SatiriCoz(kayit, satir, urun, kBaslik, kFiyat, kPara, kStok, kKargo, kListeleme, kNot, kAciklama);
                plan.Satirlar.Add(kayit);
            }

            return plan;
        }

        private static string BasliklariYaz(List<string> basliklar)
        {
            // Returns a readable placeholder instead of an empty list in the error message.
            if (basliklar == null || basliklar.Count == 0) return "(hiç başlık okunamadı)";
            // Çok kolonlu dosyada mesaj katlanıyordu; en çok 25 gösteriyoruz.
            var temiz = new List<string>();
            // Blank headers are shown as "(boş)" so column positions stay visible; for example, 30
            // headers print the first 25 followed by " | ...".
            for (int i = 0; i < basliklar.Count && i < 25; i++)
            {
                string b = basliklar[i];
                temiz.Add(string.IsNullOrWhiteSpace(b) ? "(boş)" : b);
            }
            string s = string.Join(" | ", temiz.ToArray());
            if (basliklar.Count > 25) s += " | ...";
            return s;
        }

        /// <summary>
        /// Yeni ürünü çöz: başlık, fiyat, para birimi, stok, kargo, listeleme, tip,
        /// görsel adresleri; doluysa açıklama ve özel not.
        /// </summary>
        private static void YeniUrunCoz(IceAktarmaSatiri kayit, List<string> satir, XlsxOkunanSayfa sayfa,
                                       int kBaslik, int kTip, int kFiyat, int kPara, int kStok, int kKargo,
                                       int kListeleme, int kNot, int kAciklama, int kGorsel)
        {
            // Without this column every id-less row fails here, even though PlanCikar accepted the
            // file.
            if (kBaslik < 0) { kayit.Hata = "Yeni ürün için Başlık kolonu gerekli."; return; }

            string baslik = XlsxOkunanSayfa.Hucre(satir, kBaslik).Trim();
            if (baslik.Length == 0) { kayit.Hata = "Yeni ürün için başlık zorunlu."; return; }
            kayit.Baslik = baslik;

            string fiyatHam = kFiyat >= 0 ? XlsxOkunanSayfa.Hucre(satir, kFiyat).Trim() : "";
            decimal fiyat;
            // A price is required; zero is accepted, while text that does not parse or a negative
            // value is rejected.
            if (fiyatHam.Length == 0 || !SayiCoz(fiyatHam, out fiyat) || fiyat < 0)
            { kayit.Hata = "Yeni ürün için geçerli fiyat zorunlu."; return; }

            // Upper-casing lets "usd" pass; an empty cell or a missing column defaults to TRY.
            string paraBirimi = kPara >= 0 ? XlsxOkunanSayfa.Hucre(satir, kPara).Trim().ToUpperInvariant() : "";
            if (paraBirimi.Length == 0) paraBirimi = "TRY";
            if (paraBirimi != "TRY" && paraBirimi != "USD" && paraBirimi != "EUR")
            { kayit.Hata = "Para birimi TRY, USD veya EUR olmalı: \"" + paraBirimi + "\""; return; }

            // A missing column means "digital"; TipCoz also maps an empty cell to "digital".
            string tip = kTip >= 0 ? TipCoz(XlsxOkunanSayfa.Hucre(satir, kTip)) : "digital";
            if (tip == null) { kayit.Hata = "Ürün tipi anlaşılmadı (Dijital / Fiziksel)."; return; }

            // Stock defaults to 1 when the column or cell is empty; 2.5 rounds away from zero to
            // 3.
            int stok = 1;
            if (kStok >= 0)
            {
                string stokHam = XlsxOkunanSayfa.Hucre(satir, kStok).Trim();
                if (stokHam.Length > 0)
                {
                    decimal sayi;
                    if (!SayiCoz(stokHam, out sayi) || sayi < 0) { kayit.Hata = "Stok geçerli değil: \"" + stokHam + "\""; return; }
                    stok = (int)Math.Round(sayi, MidpointRounding.AwayFromZero);
                }
            }

            // With no usable cell, the seller pays for shipping.
            string kargoOdeyen = "sellerPays";
            if (kKargo >= 0)
            {
                string hamKargo = XlsxOkunanSayfa.Hucre(satir, kKargo).Trim();
                if (hamKargo.Length > 0)
                {
                    kargoOdeyen = KargoCoz(hamKargo);
                    if (kargoOdeyen == null) { kayit.Hata = "Kargo ödeyen anlaşılmadı: \"" + XlsxOkunanSayfa.Hucre(satir, kKargo).Trim() + "\""; return; }
                }
            }

            // New products are listed (not hidden) unless the cell says otherwise.
            bool gizli = false;
            if (kListeleme >= 0)
            {
                string ham = XlsxOkunanSayfa.Hucre(satir, kListeleme).Trim();
                if (ham.Length > 0)
                {
                    bool? cozulmus = GizliCoz(ham);
                    if (cozulmus == null) { kayit.Hata = "Listeleme anlaşılmadı: \"" + ham + "\" (Gizli / Açık)"; return; }
                    gizli = cozulmus.Value;
                }
            }

            if (kGorsel >= 0)
            {
                foreach (string p in XlsxOkunanSayfa.Hucre(satir, kGorsel).Split(';', '\n'))
                {
                    string t = p.Trim();
                    if (t.Length == 0) continue;
                    if (t.StartsWith("http://", StringComparison.OrdinalIgnoreCase) || t.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
                        kayit.Gorseller.Add(t);
                }
                // The limit of five is counted after filtering, so only web addresses count toward
                // it.
                if (kayit.Gorseller.Count > 5)
                { kayit.Hata = "Shopier ürün başına en fazla 5 görsel kabul ediyor; " + kayit.Gorseller.Count + " adres var."; return; }
            }

            // The body is built only after every check has passed, so a row with an error gets no
            // body from this method. The price uses two decimals in invariant culture, so 12.5
            // becomes "12.50" on any machine locale.
            Dictionary<string, object> govde = new Dictionary<string, object>
            {
                { "title", baslik }, { "type", tip },
                { "priceData", new Dictionary<string, object> { { "currency", paraBirimi }, { "price", fiyat.ToString("0.00", CultureInfo.InvariantCulture) } } },
                { "stockQuantity", stok }, { "shippingPayer", kargoOdeyen }, { "customListing", gizli },
            };
            if (kAciklama >= 0)
            {
                string a = XlsxOkunanSayfa.Hucre(satir, kAciklama);
                // The description is sent untrimmed to keep its layout; the trim only rejects
                // cells that hold nothing but whitespace.
                if (a.Trim().Length > 0) govde["description"] = a;
            }
            if (kNot >= 0)
            {
                string n = XlsxOkunanSayfa.Hucre(satir, kNot).Trim();
                if (n.Length > 0) govde["customNote"] = n;
            }
            kayit.Govde = govde;
        }

        private static string TipCoz(string ham)
        {
            // The Anahtarla key is compared with spellings that have and lack Turkish letters;
            // null tells the caller the text was not recognised.
            string a = XlsxOkunanSayfa.Anahtarla(ham);
            if (a.Length == 0) return "digital";
            if (a == "digital" || a == "dijital" || a == "dijitalürün" || a == "dijitalurun") return "digital";
            if (a == "physical" || a == "fiziksel" || a == "fizikselürün" || a == "fizikselurun") return "physical";
            return null;
        }

        private static bool SatirBos(List<string> satir)
        {
            // A row counts as empty only if every cell is null or whitespace.
            foreach (string h in satir) { if (!string.IsNullOrWhiteSpace(h)) return false; }
            return true;
        }

        private static void SatiriCoz(IceAktarmaSatiri kayit, List<string> satir, Urun urun,
                                      int kBaslik, int kFiyat, int kPara, int kStok, int kKargo,
                                      int kListeleme, int kNot, int kAciklama)
        {
            // Warnings never block a row; they are joined at the end. Hata ends parsing at once,
            // and changes added before that return stay on the row.
            var uyarilar = new List<string>();

            // --- Başlık ---
            if (kBaslik >= 0)
            {
                string ham = XlsxOkunanSayfa.Hucre(satir, kBaslik).Trim();
                // A blank cell never clears the title; only a non-empty value that differs from
                // the stored one is sent.
                if (ham.Length > 0 && ham != (urun.Baslik ?? ""))
                {
                    // Over 150 characters gives only a warning; the title is still sent.
                    if (ham.Length > 150) uyarilar.Add("başlık 150 karakteri aşıyor, sunucu reddedebilir");
                    Ekle(kayit, "başlık", urun.Baslik, ham);
                    kayit.Govde["title"] = ham;
                }
            }

            // --- Fiyat + para birimi ---
            //
            // Para birimi ürün oluşturulurken sabitleniyor; bu işlemle değiştirilmez.
            // Yalnız tutar gönderilir, yanına aynadaki para birimi konur.
            string paraBirimiHam = kPara >= 0 ? XlsxOkunanSayfa.Hucre(satir, kPara).Trim() : "";
            string fiyatHam = kFiyat >= 0 ? XlsxOkunanSayfa.Hucre(satir, kFiyat).Trim() : "";
            string yeniTutar = null;
            if (fiyatHam.Length > 0)
            {
                decimal fiyat;
                if (!SayiCoz(fiyatHam, out fiyat)) { kayit.Hata = "Fiyat sayıya çevrilemedi: \"" + fiyatHam + "\""; return; }
                if (fiyat < 0) { kayit.Hata = "Fiyat negatif olamaz."; return; }
                yeniTutar = fiyat.ToString("0.00", CultureInfo.InvariantCulture);
            }
            // The currency cell only triggers a warning. If the stored product has no price data,
            // any value in this cell warns.
            string istenenPara = paraBirimiHam.Length > 0 ? paraBirimiHam.ToUpperInvariant() : null;
            if (istenenPara != null && istenenPara != (urun.Fiyat == null ? null : urun.Fiyat.ParaBirimi))
                uyarilar.Add("para birimi değiştirilemiyor (ürün oluşturulurken sabitleniyor); bu kolon yoksayıldı");
            string eskiTutar = urun.Fiyat == null ? null : urun.Fiyat.Fiyat;
            string eskiPara = urun.Fiyat == null ? null : urun.Fiyat.ParaBirimi;
            // The comparison is on text, so a stored price counts as unchanged only if it matches
            // the two-decimal invariant form exactly.
            if (yeniTutar != null && yeniTutar != eskiTutar)
            {
                // The value is sent together with the stored currency; if nothing is stored, "TRY"
                // is used.
                Ekle(kayit, "fiyat", eskiTutar, yeniTutar);
                // Para birimi daima aynadaki kalsın.
                kayit.Govde["priceData"] = new Dictionary<string, object> { { "currency", eskiPara ?? "TRY" }, { "price", yeniTutar } };
            }

            // --- Stok ---
            if (kStok >= 0)
            {
                string ham = XlsxOkunanSayfa.Hucre(satir, kStok).Trim();
                if (ham.Length > 0)
                {
                    decimal sayi;
                    if (!SayiCoz(ham, out sayi)) { kayit.Hata = "Stok sayıya çevrilemedi: \"" + ham + "\""; return; }
                    // Rounding happens before the negative check, so -0.4 becomes 0 and passes,
                    // with the stock-zero warning.
                    int stok = (int)Math.Round(sayi, MidpointRounding.AwayFromZero);
                    if (stok < 0) { kayit.Hata = "Stok negatif olamaz."; return; }
                    if (stok != urun.StokAdedi)
                    {
                        Ekle(kayit, "stok", urun.StokAdedi.ToString(CultureInfo.InvariantCulture), stok.ToString(CultureInfo.InvariantCulture));
                        kayit.Govde["stockQuantity"] = stok;
                        if (stok == 0) uyarilar.Add("stok 0 yapılıyor, ürün tükendi görünecek");
                    }
                }
            }

            // --- Kargo ödeyen ---
            if (kKargo >= 0)
            {
                string ham = XlsxOkunanSayfa.Hucre(satir, kKargo).Trim();
                if (ham.Length > 0)
                {
                    string cozulmus = KargoCoz(ham);
                    if (cozulmus == null) { kayit.Hata = "Kargo ödeyen anlaşılmadı: \"" + ham + "\" (sellerPays / buyerPays ya da Satıcı / Alıcı)"; return; }
                    // Both sides are compared in their canonical forms, "sellerPays" or
                    // "buyerPays".
                    if (cozulmus != urun.KargoOdeyen)
                    {
                        Ekle(kayit, "kargo ödeyen", urun.KargoOdeyen, cozulmus);
                        kayit.Govde["shippingPayer"] = cozulmus;
                    }
                }
            }

            // --- Listeleme ---
            if (kListeleme >= 0)
            {
                string ham = XlsxOkunanSayfa.Hucre(satir, kListeleme).Trim();
                if (ham.Length > 0)
                {
                    // true means hidden; the stored flag is compared and shown as "Gizli" or
                    // "Açık".
                    bool? cozulmus = GizliCoz(ham);
                    if (cozulmus == null) { kayit.Hata = "Listeleme anlaşılmadı: \"" + ham + "\" (Gizli / Açık)"; return; }
                    if (cozulmus.Value != urun.OzelListeleme)
                    {
                        Ekle(kayit, "listeleme", urun.OzelListeleme ? "Gizli" : "Açık", cozulmus.Value ? "Gizli" : "Açık");
                        kayit.Govde["customListing"] = cozulmus.Value;
                    }
                }
            }

            // --- Özel not ---
            // Dolu geldiğinde aynayla farklıysa gidiyor.
            if (kNot >= 0)
            {
                string ham = XlsxOkunanSayfa.Hucre(satir, kNot);
                // Unlike the title, the note is compared and sent untrimmed, and a blank cell
                // never clears the stored note.
                if (ham.Trim().Length > 0 && ham != (urun.OzelNot ?? ""))
                {
                    Ekle(kayit, "özel not", urun.OzelNot, ham);
                    kayit.Govde["customNote"] = ham;
                }
            }

            // --- Açıklama ---
            // Dolu ve aynadan farklıysa gidiyor; Excel hücre sınırında kırpılmış
            // görünen açıklama ise içerik kaybı olmasın diye reddediliyor.
            if (kAciklama >= 0)
            {
                string ham = XlsxOkunanSayfa.Hucre(satir, kAciklama);
                if (ham.Trim().Length > 0 && ham != (urun.Aciklama ?? ""))
                {
                    // The marker text, or a length near Excel's cell limit of 32767 characters, is
                    // taken as a cut-off description.
                    if (ham.EndsWith("...(kirpildi)", StringComparison.Ordinal) || ham.Length >= 32760)
                    {
                        kayit.Hata = "Açıklama Excel hücre sınırında kırpılmış görünüyor; "
                                   + "geri yazmak içerik kaybına yol açar. Bu kolonu boşalt.";
                        return;
                    }
                    Ekle(kayit, "açıklama", urun.Aciklama, ham);
                    kayit.Govde["description"] = ham;
                }
            }

            // The body is replaced by what Temizle returns. Rows that returned early above never
            // reach this step.
            kayit.Govde = YazilabilirAlanlar.Temizle(kayit.Govde);

            // This is checked after Temizle, so the variant warning appears only if priceData is
            // still in the body.
            if (urun.Varyantlar != null && urun.Varyantlar.Count > 0 && kayit.Govde.ContainsKey("priceData"))
                uyarilar.Add("ürün varyantlı; varyant fiyatları bu işlemden etkilenmez");

            if (uyarilar.Count > 0) kayit.Uyari = string.Join(" · ", uyarilar.ToArray());
        }

        private static void Ekle(IceAktarmaSatiri kayit, string alan, string eski, string yeni)
        {
            // A null old or new value is stored as an empty string, so the change list never holds
            // null.
            kayit.Degisiklikler.Add(new AlanDegisikligi { Alan = alan, EskiDeger = eski ?? "", YeniDeger = yeni ?? "" });
        }

        /// <summary>
        /// Removes spaces and non-breaking spaces, then treats the separator that comes last as the
        /// decimal point. For example, "1.234,56" becomes 1234.56, "1,234.56" becomes 1234.56, and
        /// "12,5" becomes 12.5. A lone comma is always decimal, so "1,234" becomes 1.234.
        /// </summary>
        internal static bool SayiCoz(string ham, out decimal sonuc)
        {
            sonuc = 0;
            if (string.IsNullOrWhiteSpace(ham)) return false;
            string t = ham.Trim().Replace(" ", "").Replace("\u00A0", "");

            int nokta = t.LastIndexOf('.');
            int virgul = t.LastIndexOf(',');
            if (nokta >= 0 && virgul >= 0)
            {
                // Sonda gelen ondalık ayraçtır.
                if (virgul > nokta) t = t.Replace(".", "").Replace(',', '.');
                else t = t.Replace(",", "");
            }
            else if (virgul >= 0)
            {
                t = t.Replace(',', '.');
            }

            return decimal.TryParse(t, NumberStyles.Any, CultureInfo.InvariantCulture, out sonuc);
        }

        private static string KargoCoz(string ham)
        {
            string a = XlsxOkunanSayfa.Anahtarla(ham);
            // Accepts the API words and Turkish words, with or without Turkish letters, and
            // returns the canonical API value.
            if (a == "sellerpays" || a == "satıcı" || a == "satici" || a == "satıcıöder" || a == "saticioder") return "sellerPays";
            if (a == "buyerpays" || a == "alıcı" || a == "alici" || a == "alıcıöder" || a == "alicioder") return "buyerPays";
            return null;
        }

        private static bool? GizliCoz(string ham)
        {
            string a = XlsxOkunanSayfa.Anahtarla(ham);
            // true means hidden; anything not listed returns null, and callers turn that into a
            // row error.
            if (a == "gizli" || a == "true" || a == "evet" || a == "1") return true;
            if (a == "açık" || a == "acik" || a == "false" || a == "hayır" || a == "hayir" || a == "0") return false;
            return null;
        }
    }
}
