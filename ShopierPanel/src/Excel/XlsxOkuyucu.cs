/*
 * Reads an xlsx package directly as a zip archive of XML parts. Oku loads the shared string table,
 * resolves each sheet name to its part path through the workbook relationships, and streams every
 * sheet part into an XlsxOkunanSayfa. The first row of each sheet becomes its headers, and the
 * remaining rows keep their sheet row numbers. Cells come back as raw strings: shared-string
 * indexes are resolved, booleans become EVET/HAYIR, and numbers keep their stored form.
 * XlsxOkunanSayfa lets callers find columns by loosely matched header names and map data indexes
 * back to sheet row numbers.
 */
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Text;
using System.Xml;

namespace ShopierPanel.Excel
{
    /// <summary>Okunan tek sayfa: ilk satır başlık, kalanlar veri satırı.</summary>
    public class XlsxOkunanSayfa
    {
        public string Ad { get; set; }
        /// <summary>
        /// Satirlar and SatirNolari stay in step: entry i of SatirNolari is the sheet row number of
        /// Satirlar[i]. A row can be shorter than the header list, because trailing cells absent
        /// from the XML are not padded.
        /// </summary>
        public List<string> Basliklar { get; set; } = new List<string>();
        public List<List<string>> Satirlar { get; set; } = new List<List<string>>();
        public List<int> SatirNolari { get; set; } = new List<int>();

        /// <summary>Başlığı verilen adlardan birine uyan kolonun sırası; yoksa -1.</summary>
        public int KolonNo(params string[] olasiAdlar)
        {
            // Header order wins over alias order: the leftmost header matching any alias is
            // returned, so with duplicate headers the first column is used.
            for (int i = 0; i < Basliklar.Count; i++)
            {
                string anahtar = Anahtarla(Basliklar[i]);
                foreach (string ad in olasiAdlar)
                    if (anahtar == Anahtarla(ad))
                        return i;
            }
            return -1;
        }

        /// <summary>Küçük harfe çevirir; boşluk, nokta, alt çizgi ve tireyi atar.</summary>
        internal static string Anahtarla(string metin)
        {
            // There is no accent folding. "Para birimi" and "para_birimi" both give "parabirimi",
            // but "Ürün" and "Urun" stay different.
            if (string.IsNullOrEmpty(metin))
                return "";
            var sb = new StringBuilder(metin.Length);
            foreach (char c in metin.ToLowerInvariant())
                if (!char.IsWhiteSpace(c) && c != '.' && c != '_' && c != '-')
                    sb.Append(c);
            return sb.ToString();
        }

        public int ExcelSatirNo(int indeks)
        {
            // Out-of-range indexes fall back to index + 2, which assumes a header on row 1 and no
            // gaps, so index 0 maps to row 2.
            if (indeks < 0 || indeks >= SatirNolari.Count)
                return indeks + 2;
            return SatirNolari[indeks];
        }

        public static string Hucre(List<string> satir, int kolonNo)
        {
            // Missing columns, short rows and null cells all read as "", so callers cannot tell an
            // absent cell from an empty one.
            if (satir == null || kolonNo < 0 || kolonNo >= satir.Count)
                return "";
            return satir[kolonNo] ?? "";
        }
    }

    /// <summary>Xlsx dosyasını doğrudan zip ve XML olarak okur.</summary>
    public static class XlsxOkuyucu
    {
        /// <summary>
        /// Namespace of the id attribute that each sheet element in workbook.xml uses to point at
        /// its relationship.
        /// </summary>
        private const string IliskiAdAlani = "http://schemas.openxmlformats.org/officeDocument/2006/relationships";

        /// <summary>
        /// The limit applies to each sheet separately and counts rows closed by an end tag, header
        /// included. The stream is opened for reading with the default FileShare.Read, so a file
        /// another process holds open for writing fails with IOException. A file that is not a zip
        /// archive makes ZipArchive throw.
        /// </summary>
        public static List<XlsxOkunanSayfa> Oku(string dosyaYolu, int enFazlaSatir = 100000)
        {
            if (!File.Exists(dosyaYolu))
                throw new FileNotFoundException("Dosya bulunamadı.", dosyaYolu);

            var sayfalar = new List<XlsxOkunanSayfa>();
            using (var akis = new FileStream(dosyaYolu, FileMode.Open, FileAccess.Read))
            using (var zip = new ZipArchive(akis, ZipArchiveMode.Read))
            {
                // Shared strings are loaded once and reused for every sheet, since cells refer to
                // them by index.
                var paylasilan = PaylasilanMetinler(zip);
                foreach (var kv in SayfaListesi(zip))
                {
                    // A sheet whose part is missing from the archive is skipped rather than
                    // returned empty.
                    var girdi = zip.GetEntry(kv.Value);
                    if (girdi == null)
                        continue;
                    var sayfa = SayfaOku(girdi, paylasilan, enFazlaSatir);
                    sayfa.Ad = kv.Key;
                    sayfalar.Add(sayfa);
                }
            }
            return sayfalar;
        }

        public static XlsxOkunanSayfa SayfaOku(string dosyaYolu, string sayfaAdi, int enFazlaSatir = 100000)
        {
            // Parses the entire workbook, then picks the first sheet whose name matches under
            // Anahtarla, so "ürünler" finds "Ürünler"; returns null when none matches.
            foreach (var sayfa in Oku(dosyaYolu, enFazlaSatir))
                if (XlsxOkunanSayfa.Anahtarla(sayfa.Ad) == XlsxOkunanSayfa.Anahtarla(sayfaAdi))
                    return sayfa;
            return null;
        }

        /// <summary>Sayfa adı → zip içindeki yol.</summary>
        private static List<KeyValuePair<string, string>> SayfaListesi(ZipArchive zip)
        {
            var liste = new List<KeyValuePair<string, string>>();
            var kitap = zip.GetEntry("xl/workbook.xml");
            if (kitap == null)
                return liste;

            // Maps relationship ids to part paths normalised to archive form.
            var iliskiler = new Dictionary<string, string>(System.StringComparer.Ordinal);
            var iliskiGirdisi = zip.GetEntry("xl/_rels/workbook.xml.rels");
            if (iliskiGirdisi != null)
            {
                using (var akis = iliskiGirdisi.Open())
                using (var okuyucu = XmlReader.Create(akis, Ayarlar()))
                {
                    while (okuyucu.Read())
                    {
                        if (okuyucu.NodeType != XmlNodeType.Element || okuyucu.LocalName != "Relationship")
                            continue;
                        string id = okuyucu.GetAttribute("Id");
                        string hedef = okuyucu.GetAttribute("Target");
                        if (id == null || hedef == null)
                            continue;
                        // Backslashes become slashes. An absolute target loses its leading slash,
                        // and any other target not already starting with "xl/" gets that prefix,
                        // so "worksheets/sheet1.xml" becomes "xl/worksheets/sheet1.xml".
                        hedef = hedef.Replace("\\", "/");
                        if (hedef.StartsWith("/", System.StringComparison.Ordinal))
                            hedef = hedef.Substring(1);
                        else if (!hedef.StartsWith("xl/", System.StringComparison.Ordinal))
                            hedef = "xl/" + hedef;
                        iliskiler[id] = hedef;
                    }
                }
            }

            using (var akis = kitap.Open())
            using (var okuyucu = XmlReader.Create(akis, Ayarlar()))
            {
                while (okuyucu.Read())
                {
                    if (okuyucu.NodeType != XmlNodeType.Element || okuyucu.LocalName != "sheet")
                        continue;
                    string ad = okuyucu.GetAttribute("name") ?? "";
                    // The id is read in the relationships namespace; the sheet's plain sheetId
                    // attribute is not used.
                    string rid = okuyucu.GetAttribute("id", IliskiAdAlani);
                    string yol;
                    // Without a matching relationship, the path is guessed from position, so the
                    // third sheet listed becomes xl/worksheets/sheet3.xml.
                    if (rid != null && iliskiler.TryGetValue(rid, out yol))
                        liste.Add(new KeyValuePair<string, string>(ad, yol));
                    else
                        liste.Add(new KeyValuePair<string, string>(ad, "xl/worksheets/sheet" + (liste.Count + 1) + ".xml"));
                }
            }
            return liste;
        }

        private static List<string> PaylasilanMetinler(ZipArchive zip)
        {
            var liste = new List<string>();
            var girdi = zip.GetEntry("xl/sharedStrings.xml");
            if (girdi == null)
                return liste;

            using (var akis = girdi.Open())
            using (var okuyucu = XmlReader.Create(akis, Ayarlar()))
            {
                while (okuyucu.Read())
                {
                    if (okuyucu.NodeType != XmlNodeType.Element || okuyucu.LocalName != "si")
                        continue;
                    // An empty si still takes a slot, so later indexes stay aligned with the cells
                    // that refer to them.
                    if (okuyucu.IsEmptyElement)
                    {
                        liste.Add("");
                        continue;
                    }
                    var sb = new StringBuilder();
                    // Rich text splits one string into several runs, each with its own t element.
                    // The text of every t met outside rPh is concatenated into one value.
                    using (var alt = okuyucu.ReadSubtree())
                    {
                        // Okunuş (rPh) içindeki metin alınmaz.
                        bool okunusta = false;
                        while (!alt.EOF)
                        {
                            if (alt.NodeType == XmlNodeType.Element)
                            {
                                if (alt.LocalName == "rPh")
                                    okunusta = true;
                                else if (alt.LocalName == "t" && !okunusta)
                                {
                                    // The read already leaves the reader on the next node.
                                    sb.Append(alt.ReadElementContentAsString());
                                    continue;
                                }
                            }
                            else if (alt.NodeType == XmlNodeType.EndElement && alt.LocalName == "rPh")
                            {
                                okunusta = false;
                            }
                            alt.Read();
                        }
                    }
                    liste.Add(sb.ToString());
                }
            }
            return liste;
        }

        /// <summary>
        /// Streams the sheet part in one pass. A row element starts a new cell list, each c element
        /// appends a value at its column, and the row's end tag hands the list to SatirBitir.
        /// </summary>
        private static XlsxOkunanSayfa SayfaOku(ZipArchiveEntry girdi, List<string> paylasilan, int enFazlaSatir)
        {
            var sayfa = new XlsxOkunanSayfa();
            using (var akis = girdi.Open())
            using (var okuyucu = XmlReader.Create(akis, Ayarlar()))
            {
                var satir = new List<string>();
                bool ilkSatir = true;
                int okunan = 0;
                int satirNo = 0;
                while (okuyucu.Read())
                {
                    if (okuyucu.NodeType == XmlNodeType.Element && okuyucu.LocalName == "row")
                    {
                        satir = new List<string>();
                        int no;
                        // The r attribute gives the real sheet row number, so rows after skipped
                        // blank rows keep correct numbers. Without it, the previous number plus
                        // one is used.
                        satirNo = int.TryParse(okuyucu.GetAttribute("r"), NumberStyles.Integer, CultureInfo.InvariantCulture, out no)
                            ? no : satirNo + 1;
                        // A self-closing row has no end tag, so it is finished here instead.
                        if (okuyucu.IsEmptyElement)
                            SatirBitir(sayfa, satir, satirNo, ref ilkSatir);
                    }
                    else if (okuyucu.NodeType == XmlNodeType.Element && okuyucu.LocalName == "c")
                    {
                        // The column comes from the cell's own address, since sparse rows leave
                        // out empty cells.
                        int kolon = KolonIndeksi(okuyucu.GetAttribute("r"));
                        string tip = okuyucu.GetAttribute("t");
                        string deger;
                        if (okuyucu.IsEmptyElement)
                            deger = "";
                        else
                        {
                            // ReadSubtree limits HucreDegeri to this cell. The first Read places
                            // it on the c element itself, so its loop starts at the children.
                            using (var alt = okuyucu.ReadSubtree())
                            {
                                alt.Read();
                                deger = HucreDegeri(alt, tip, paylasilan);
                            }
                        }
                        // Cells are padded forward to their column, so cells at A and C give ["x",
                        // "", "y"]. A cell without an address, or one whose column is at or before
                        // the current length, is simply appended.
                        if (kolon >= 0)
                            while (satir.Count < kolon)
                                satir.Add("");
                        satir.Add(deger);
                    }
                    else if (okuyucu.NodeType == XmlNodeType.EndElement && okuyucu.LocalName == "row")
                    {
                        SatirBitir(sayfa, satir, satirNo, ref ilkSatir);
                        okunan++;
                        // Reading stops once the limit is reached, header row included, and later
                        // rows are left unread.
                        if (okunan >= enFazlaSatir)
                            break;
                    }
                }
            }

            // Sondaki tamamen boş satırlar atılır.
            while (sayfa.Satirlar.Count > 0 && TamamenBos(sayfa.Satirlar[sayfa.Satirlar.Count - 1]))
            {
                sayfa.Satirlar.RemoveAt(sayfa.Satirlar.Count - 1);
                // Row numbers are removed together with the rows to keep the two lists aligned.
                if (sayfa.SatirNolari.Count > 0)
                    sayfa.SatirNolari.RemoveAt(sayfa.SatirNolari.Count - 1);
            }
            return sayfa;
        }

        private static void SatirBitir(XlsxOkunanSayfa sayfa, List<string> satir, int excelSatirNo, ref bool ilkSatir)
        {
            // The first row met becomes the headers, whatever its sheet number; an empty first row
            // gives an empty header list.
            if (ilkSatir)
            {
                sayfa.Basliklar.AddRange(satir);
                ilkSatir = false;
                return;
            }
            sayfa.Satirlar.Add(satir);
            sayfa.SatirNolari.Add(excelSatirNo);
        }

        private static bool TamamenBos(List<string> satir)
        {
            // Cells containing only whitespace count as empty.
            foreach (string hucre in satir)
                if (!string.IsNullOrWhiteSpace(hucre))
                    return false;
            return true;
        }

        private static string HucreDegeri(XmlReader alt, string tip, List<string> paylasilan)
        {
            // An inline string (is) wins over any v value; otherwise a cell without v reads as "".
            // Formula cells return the text of their cached v.
            string deger = null;
            bool satirIci = false;
            var sb = new StringBuilder();
            while (alt.Read())
            {
                if (alt.NodeType != XmlNodeType.Element)
                    continue;
                if (alt.LocalName == "v")
                    deger = alt.ReadElementContentAsString();
                else if (alt.LocalName == "is")
                    satirIci = true;
                else if (alt.LocalName == "t" && satirIci)
                    sb.Append(alt.ReadElementContentAsString());
            }

            if (satirIci)
                return sb.ToString();
            if (deger == null)
                return "";

            switch (tip)
            {
                // A shared-string index that does not parse, or falls outside the table, is
                // returned as its raw text instead of failing.
                case "s":
                    int indeks;
                    if (int.TryParse(deger, NumberStyles.Integer, CultureInfo.InvariantCulture, out indeks)
                        && indeks >= 0 && indeks < paylasilan.Count)
                        return paylasilan[indeks];
                    return deger;
                case "b":
                    // Booleans become the words EVET and HAYIR, and only "1" counts as true.
                    return deger == "1" ? "EVET" : "HAYIR";
                // Numbers, dates stored as serial numbers, str cells and error cells come back as
                // their stored text, so a price keeps the dot form "12.5".
                default:
                    return deger;
            }
        }

        /// <summary>"B12" gibi hücre adresinden sıfır tabanlı kolon sırası; harf yoksa -1.</summary>
        internal static int KolonIndeksi(string adres)
        {
            // Reads the leading letters as base 26 with A=1: "B12" gives 2 - 1 = 1, and "AA3"
            // gives 1×26 + 1 = 27, minus 1 = 26. Scanning stops at the first non-letter.
            if (string.IsNullOrEmpty(adres))
                return -1;
            int toplam = 0;
            int harf = 0;
            foreach (char ham in adres)
            {
                char c = char.ToUpperInvariant(ham);
                if (c < 'A' || c > 'Z')
                    break;
                toplam = toplam * 26 + (c - 'A' + 1);
                harf++;
            }
            return harf == 0 ? -1 : toplam - 1;
        }

        private static XmlReaderSettings Ayarlar()
        {
            // Prohibiting DTDs makes any part that declares one throw XmlException out of Oku.
            // CloseInput is false because the using blocks own the entry streams.
            return new XmlReaderSettings
            {
                IgnoreWhitespace = false,
                IgnoreComments = true,
                IgnoreProcessingInstructions = true,
                DtdProcessing = DtdProcessing.Prohibit,
                CloseInput = false,
            };
        }
    }
}
