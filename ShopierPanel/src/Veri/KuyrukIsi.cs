/*
 * Plain data for the write queue. There is one KuyrukIsi per API request, and one GrupOzeti
 * summing a group's rows by status for the history screen.
 */
namespace ShopierPanel.Veri
{
    /// <summary>
    /// Toplu yazma kuyruğunun bir satırı. Her satır BİR API isteği, böylece ilerleme
    /// gerçeğe uygun çıkıyor ve bir ürün atlanınca diğerleri etkilenmiyor.
    ///
    /// GovdeJson gönderilecek isteğin gövdesidir.
    /// </summary>
    public class KuyrukIsi
    {
        public long Id { get; set; }
        public string GrupId { get; set; }
        public string Islem { get; set; }
        public string HedefId { get; set; }
        public string GovdeJson { get; set; }
        /// <summary>
        /// KuyrukServisi writes "basarili" or "hata" here. HttpKod stays 0 when no request was
        /// made, as for an unreadable body or an unknown operation.
        /// </summary>
        public string Durum { get; set; }
        public int Deneme { get; set; }
        public int HttpKod { get; set; }
        public string Yanit { get; set; }
    }

    /// <summary>Geçmiş ekranında bir satır; aynı GrupId'ye sahip işlemler bir grup.</summary>
    public class GrupOzeti
    {
        public string GrupId { get; set; }
        public string Aciklama { get; set; }
        public string Tarih { get; set; }
        public int Bekliyor { get; set; }
        public int Basarili { get; set; }
        public int Hatali { get; set; }
        public int Iptal { get; set; }
        /// <summary>
        /// Computed rather than stored, so it always matches the four status counts. GeriAlinabilir
        /// is a separate figure.
        /// </summary>
        public int Toplam { get { return Bekliyor + Basarili + Hatali + Iptal; } }
        /// <summary>Başarıyla gönderilmiş ve henüz geri alınmamış değişiklik sayısı.</summary>
        public int GeriAlinabilir { get; set; }
    }
}
