/*
 * Writes an xlsx package directly as a zip archive of XML parts, the counterpart of XlsxOkuyucu.
 * Sheets and rows are kept in memory in the order they are added, and Kaydet writes the whole
 * workbook at once. Text goes into inline strings, numbers are written with the invariant culture
 * and flags as boolean cells; there is no styles part.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Text;
using System.Xml;

namespace ShopierPanel.Excel
{
    /// <summary>Bellekte kurulan xlsx kitabı; Kaydet ile tek seferde yazılır.</summary>
    public class XlsxYazici
    {
        private const string AnaAdAlani = "http://schemas.openxmlformats.org/spreadsheetml/2006/main";
        private const string IliskiAdAlani = "http://schemas.openxmlformats.org/officeDocument/2006/relationships";
        private const string PaketIliskiAdAlani = "http://schemas.openxmlformats.org/package/2006/relationships";

        private readonly List<XlsxSayfa> _sayfalar = new List<XlsxSayfa>();

        /// <summary>Yeni sayfa ekler; sayfalar eklendikleri sırayla yazılır.</summary>
        public XlsxSayfa Sayfa(string ad)
        {
            var sayfa = new XlsxSayfa(ad);
            _sayfalar.Add(sayfa);
            return sayfa;
        }

        /// <summary>
        /// The file is created or overwritten through FileStream, so a missing folder, a file held
        /// open by another program or a denied path throws IOException or
        /// UnauthorizedAccessException.
        /// </summary>
        public void Kaydet(string yol)
        {
            using (var akis = new FileStream(yol, FileMode.Create, FileAccess.Write))
            using (var zip = new ZipArchive(akis, ZipArchiveMode.Create))
            {
                Parca(zip, "[Content_Types].xml", w =>
                {
                    w.WriteStartElement("Types", "http://schemas.openxmlformats.org/package/2006/content-types");
                    w.WriteStartElement("Default");
                    w.WriteAttributeString("Extension", "rels");
                    w.WriteAttributeString("ContentType", "application/vnd.openxmlformats-package.relationships+xml");
                    w.WriteEndElement();
                    w.WriteStartElement("Default");
                    w.WriteAttributeString("Extension", "xml");
                    w.WriteAttributeString("ContentType", "application/xml");
                    w.WriteEndElement();
                    w.WriteStartElement("Override");
                    w.WriteAttributeString("PartName", "/xl/workbook.xml");
                    w.WriteAttributeString("ContentType", "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet.main+xml");
                    w.WriteEndElement();
                    for (int i = 1; i <= _sayfalar.Count; i++)
                    {
                        w.WriteStartElement("Override");
                        w.WriteAttributeString("PartName", "/xl/worksheets/sheet" + i + ".xml");
                        w.WriteAttributeString("ContentType", "application/vnd.openxmlformats-officedocument.spreadsheetml.worksheet+xml");
                        w.WriteEndElement();
                    }
                    w.WriteEndElement();
                });

                Parca(zip, "_rels/.rels", w =>
                {
                    w.WriteStartElement("Relationships", PaketIliskiAdAlani);
                    Iliski(w, "rId1", IliskiAdAlani + "/officeDocument", "xl/workbook.xml");
                    w.WriteEndElement();
                });

                // Sayfa i, rId i ilişkisiyle xl/worksheets/sheet i.xml parçasına bağlanır.
                Parca(zip, "xl/workbook.xml", w =>
                {
                    w.WriteStartElement("workbook", AnaAdAlani);
                    w.WriteAttributeString("xmlns", "r", null, IliskiAdAlani);
                    w.WriteStartElement("sheets");
                    for (int i = 1; i <= _sayfalar.Count; i++)
                    {
                        w.WriteStartElement("sheet");
                        w.WriteAttributeString("name", _sayfalar[i - 1].Ad);
                        w.WriteAttributeString("sheetId", i.ToString(CultureInfo.InvariantCulture));
                        w.WriteAttributeString("id", IliskiAdAlani, "rId" + i);
                        w.WriteEndElement();
                    }
                    w.WriteEndElement();
                    w.WriteEndElement();
                });

                Parca(zip, "xl/_rels/workbook.xml.rels", w =>
                {
                    w.WriteStartElement("Relationships", PaketIliskiAdAlani);
                    for (int i = 1; i <= _sayfalar.Count; i++)
                        Iliski(w, "rId" + i, IliskiAdAlani + "/worksheet", "worksheets/sheet" + i + ".xml");
                    w.WriteEndElement();
                });

                for (int i = 1; i <= _sayfalar.Count; i++)
                {
                    var sayfa = _sayfalar[i - 1];
                    Parca(zip, "xl/worksheets/sheet" + i + ".xml", w => SayfaYaz(w, sayfa));
                }
            }
        }

        private static void SayfaYaz(XmlWriter w, XlsxSayfa sayfa)
        {
            w.WriteStartElement("worksheet", AnaAdAlani);

            // Excel boş cols öğesini kabul etmez; genişlik verilmediyse hiç yazılmaz.
            if (sayfa.Genislikler != null && sayfa.Genislikler.Length > 0)
            {
                w.WriteStartElement("cols");
                for (int k = 0; k < sayfa.Genislikler.Length; k++)
                {
                    string no = (k + 1).ToString(CultureInfo.InvariantCulture);
                    w.WriteStartElement("col");
                    w.WriteAttributeString("min", no);
                    w.WriteAttributeString("max", no);
                    w.WriteAttributeString("width", sayfa.Genislikler[k].ToString(CultureInfo.InvariantCulture));
                    w.WriteAttributeString("customWidth", "1");
                    w.WriteEndElement();
                }
                w.WriteEndElement();
            }

            w.WriteStartElement("sheetData");
            for (int s = 0; s < sayfa.Satirlar.Count; s++)
            {
                string satirNo = (s + 1).ToString(CultureInfo.InvariantCulture);
                w.WriteStartElement("row");
                w.WriteAttributeString("r", satirNo);
                var hucreler = sayfa.Satirlar[s].Hucreler;
                for (int k = 0; k < hucreler.Count; k++)
                {
                    // Boş değerli hücre yazılmaz; sonraki hücreler adresleriyle yerini korur.
                    string deger = hucreler[k].Value;
                    if (string.IsNullOrEmpty(deger))
                        continue;
                    w.WriteStartElement("c");
                    w.WriteAttributeString("r", KolonAdi(k) + satirNo);
                    switch (hucreler[k].Key)
                    {
                        case HucreTipi.Metin:
                            w.WriteAttributeString("t", "inlineStr");
                            w.WriteStartElement("is");
                            w.WriteStartElement("t");
                            w.WriteAttributeString("xml", "space", null, "preserve");
                            w.WriteString(deger);
                            w.WriteEndElement();
                            w.WriteEndElement();
                            break;
                        case HucreTipi.Mantik:
                            w.WriteAttributeString("t", "b");
                            w.WriteElementString("v", deger);
                            break;
                        default:
                            w.WriteElementString("v", deger);
                            break;
                    }
                    w.WriteEndElement();
                }
                w.WriteEndElement();
            }
            w.WriteEndElement();

            w.WriteEndElement();
        }

        /// <summary>Sıfır tabanlı kolon sırasından harf: 0 → A, 26 → AA.</summary>
        private static string KolonAdi(int kolon)
        {
            string ad = "";
            for (int n = kolon + 1; n > 0; n = (n - 1) / 26)
                ad = (char)('A' + (n - 1) % 26) + ad;
            return ad;
        }

        private static void Iliski(XmlWriter w, string id, string tip, string hedef)
        {
            w.WriteStartElement("Relationship");
            w.WriteAttributeString("Id", id);
            w.WriteAttributeString("Type", tip);
            w.WriteAttributeString("Target", hedef);
            w.WriteEndElement();
        }

        private static void Parca(ZipArchive zip, string ad, Action<XmlWriter> yaz)
        {
            // Entitize keeps a carriage return as &#xD;, so "a\r\nb" reads back unchanged instead
            // of being folded to "a\nb" by the reader's line-end handling.
            var ayarlar = new XmlWriterSettings
            {
                Encoding = new UTF8Encoding(false),
                NewLineHandling = NewLineHandling.Entitize,
            };
            using (var akis = zip.CreateEntry(ad).Open())
            using (var w = XmlWriter.Create(akis, ayarlar))
            {
                w.WriteStartDocument(true);
                yaz(w);
                w.WriteEndDocument();
            }
        }
    }

    /// <summary>Kitaptaki tek sayfa: satırlar eklendikleri sırayla 1. satırdan başlar.</summary>
    public class XlsxSayfa
    {
        internal string Ad { get; }
        internal double[] Genislikler { get; private set; }
        internal List<XlsxSatir> Satirlar { get; } = new List<XlsxSatir>();

        internal XlsxSayfa(string ad)
        {
            Ad = ad;
        }

        /// <summary>Başlıkları metin hücreleri olarak yeni bir satıra yazar.</summary>
        public void BaslikSatiri(params string[] basliklar)
        {
            var satir = Satir();
            foreach (string b in basliklar)
                satir.Metin(b);
        }

        /// <summary>Kolon genişlikleri, karakter cinsinden, soldan sağa.</summary>
        public void Genislik(params double[] genislikler)
        {
            Genislikler = genislikler;
        }

        public XlsxSatir Satir()
        {
            var satir = new XlsxSatir();
            Satirlar.Add(satir);
            return satir;
        }
    }

    /// <summary>
    /// One row; each call adds the next cell to the right and returns the row, so calls chain. A
    /// null or empty value leaves its cell empty but still takes its column.
    /// </summary>
    public class XlsxSatir
    {
        /// <summary>Excel'in bir hücreye aldığı en çok karakter.</summary>
        private const int HucreSiniri = 32767;
        /// <summary>UrunIceAktarma bu sonla biten açıklamayı geri yazmaz.</summary>
        private const string KirpmaIsareti = "...(kirpildi)";

        internal List<KeyValuePair<HucreTipi, string>> Hucreler { get; } = new List<KeyValuePair<HucreTipi, string>>();

        /// <summary>
        /// Characters XML cannot hold are dropped. Text still longer than the cell limit is cut so
        /// that, with the marker added, it is exactly 32767 characters.
        /// </summary>
        public XlsxSatir Metin(string deger)
        {
            if (string.IsNullOrEmpty(deger))
                return Ekle(HucreTipi.Metin, null);

            var sb = new StringBuilder(deger.Length);
            for (int i = 0; i < deger.Length; i++)
            {
                if (i + 1 < deger.Length && XmlConvert.IsXmlSurrogatePair(deger[i + 1], deger[i]))
                {
                    sb.Append(deger[i]).Append(deger[i + 1]);
                    i++;
                }
                else if (XmlConvert.IsXmlChar(deger[i]))
                    sb.Append(deger[i]);
            }

            if (sb.Length > HucreSiniri)
            {
                // Bir vekil çifti ortadan bölünmesin.
                int kalan = HucreSiniri - KirpmaIsareti.Length;
                if (char.IsHighSurrogate(sb[kalan - 1]))
                    kalan--;
                sb.Length = kalan;
                sb.Append(KirpmaIsareti);
            }
            return Ekle(HucreTipi.Metin, sb.ToString());
        }

        /// <summary>
        /// Takes a decimal or the API's price text; the export passes both through one conditional,
        /// hence object. A value that parses with the invariant culture becomes a number cell, so
        /// "12.50" reads back as 12.50; any other text is kept as a text cell.
        /// </summary>
        public XlsxSatir Fiyat(object deger)
        {
            string metin = Convert.ToString(deger, CultureInfo.InvariantCulture);
            decimal sayi;
            if (decimal.TryParse(metin, NumberStyles.Float, CultureInfo.InvariantCulture, out sayi))
                return Ekle(HucreTipi.Sayi, sayi.ToString(CultureInfo.InvariantCulture));
            return Metin(metin);
        }

        public XlsxSatir Tamsayi(int? deger)
        {
            return Ekle(HucreTipi.Tamsayi, deger.HasValue ? deger.Value.ToString(CultureInfo.InvariantCulture) : null);
        }

        /// <summary>Boolean hücre; XlsxOkuyucu bunu EVET / HAYIR olarak okur.</summary>
        public XlsxSatir Mantik(bool? deger)
        {
            return Ekle(HucreTipi.Mantik, deger.HasValue ? (deger.Value ? "1" : "0") : null);
        }

        private XlsxSatir Ekle(HucreTipi tip, string deger)
        {
            Hucreler.Add(new KeyValuePair<HucreTipi, string>(tip, deger));
            return this;
        }
    }
}
