/*
 * Lists the kinds of value a spreadsheet cell can hold: text, any number, a whole number only, or
 * a 0/1 flag.
 */
using System.IO.Compression;

namespace ShopierPanel.Excel
{
    public enum HucreTipi
    {
        /// <summary>Sözcük</summary>
        Metin,
        /// <summary>Sayı</summary>
        Sayi,
        /// <summary>Yalnızca tamsayı</summary>
        Tamsayi,
        /// <summary>Mantık - 0 / 1</summary>
        Mantik
    }

}
