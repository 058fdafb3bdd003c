/*
 * The outcome of one maintenance request, as BakimServisi fills it: the server's counts, notes and
 * sample files, or a Hata text. Basarili is derived from Hata, so a result without an error counts
 * as a success.
 */
using System.Collections.Generic;

namespace ShopierPanel.Yukleme
{
    /// <summary>Bakım isteğinin sonucu. Hata doluysa diğer alanlar boş kalır.</summary>
    public class BakimSonucu
    {
        public bool Basarili { get { return Hata == null; } }
        public string Hata { get; set; }
        public string Not { get; set; }
        public string Uyari { get; set; }
        public int Toplam { get; set; }
        public int Kullanimda { get; set; }
        public int Sahipsiz { get; set; }
        public int SilmeyeHazir { get; set; }
        public int Silinen { get; set; }
        public int BeklemeGun { get; set; }
        /// <summary>Sunucuya bildirilen kullanımdaki adres sayısı.</summary>
        public int BildirilenAdres { get; set; }
        public long BosalanBayt { get; set; }
        public List<BakimOrnegi> Ornekler { get; set; } = new List<BakimOrnegi>();
    }

    /// <summary>Sunucunun örnek olarak bildirdiği sahipsiz dosya.</summary>
    public class BakimOrnegi
    {
        public string Ad { get; set; }
        /// <summary>Sunucunun gönderdiği metin olduğu gibi.</summary>
        public string IsaretTarihi { get; set; }
        public int KalanGun { get; set; }
    }
}
