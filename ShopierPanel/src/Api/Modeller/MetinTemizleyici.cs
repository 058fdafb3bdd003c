/*
 * Turns product description markup into a single line of plain text, which can optionally be cut
 * to a maximum length.
 */
namespace ShopierPanel.Api.Modeller
{
    /// <summary>
    /// Urun aciklamasindan etiketleri ve satir sonlarini atip duz metin cikarir.
    /// </summary>
    public static class MetinTemizleyici
    {
        public static string Temizle(string metin, int enFazla = 0)
        {
            if (string.IsNullOrEmpty(metin)) return string.Empty;

            // Each tag becomes a space so the words on either side stay apart, and the whitespace
            // pass that follows folds the extra spaces into one.
            var sonuc = System.Text.RegularExpressions.Regex.Replace(metin, @"<[^>]*>", " ");
            sonuc = System.Net.WebUtility.HtmlDecode(sonuc).Replace("&", "ve");
            sonuc = sonuc.Replace("<", "").Replace(">", "").Replace("\"", "").Replace("'", "");
            sonuc = System.Text.RegularExpressions.Regex.Replace(sonuc, @"\s+", " ").Trim();

            // A limit of 0 or below means no cut. The cut text is trimmed again so that a space at
            // the cut point does not end the result.
            if (enFazla > 0 && sonuc.Length > enFazla)
                sonuc = sonuc.Substring(0, enFazla).Trim();

            return sonuc;
        }
    }
}
