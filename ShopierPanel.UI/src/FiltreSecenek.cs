/*
 * Pairs an internal value with a display label for combo-box items, and gives static helpers that
 * read the selected label or value from a box and select an item by its value.
 */
using System;
using System.Windows.Forms;

namespace ShopierPanel.UI
{
    /// <summary>
    /// Arayüzde görünen etiket ile iç yazıdaki gerçek değerin eşliği. Açılır listede
    /// etiket görünür, seçilince değer okunur.
    /// </summary>
    public class FiltreSecenek
    {
        public string Deger { get; private set; }
        public string Etiket { get; private set; }

        public FiltreSecenek(string deger, string etiket)
        {
            Deger = deger;
            Etiket = etiket;
        }

        /// <summary>
        /// ComboBox lists items by their ToString, so the label is what the user sees.
        /// </summary>
        public override string ToString()
        {
            return Etiket;
        }

        /// <summary>Satış arşivindeki sipariş durum kodu -> Türkçe etiket.</summary>
        public static string SiparisDurumu(string deger)
        {
            return ShopierPanel.Etiketler.Coz(deger);
        }

        public static string SeciliEtiket(ComboBox kutu)
        {
            FiltreSecenek s = kutu == null ? null : kutu.SelectedItem as FiltreSecenek;
            // An item that is not a FiltreSecenek falls back to its own text, and a null box or an
            // empty selection (Convert.ToString of null) both give an empty string.
            return s == null ? (kutu == null ? "" : Convert.ToString(kutu.SelectedItem)) : s.Etiket;
        }

        public static string SeciliDeger(ComboBox kutu)
        {
            FiltreSecenek s = kutu == null ? null : kutu.SelectedItem as FiltreSecenek;
            return s == null ? null : s.Deger;
        }

        public static void Sec(ComboBox kutu, string deger)
        {
            if (kutu == null)
            {
                return;
            }
            for (int i = 0; i < kutu.Items.Count; i++)
            {
                FiltreSecenek s = kutu.Items[i] as FiltreSecenek;
                // Matching is exact and stops at the first hit; with no match the first item is
                // selected, and an empty box is left untouched.
                if (s != null && s.Deger == deger)
                {
                    kutu.SelectedIndex = i;
                    return;
                }
            }
            if (kutu.Items.Count > 0)
            {
                kutu.SelectedIndex = 0;
            }
        }
    }
}
