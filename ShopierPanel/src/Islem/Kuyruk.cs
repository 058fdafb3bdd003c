/*
 * Plain data holders for a job: live progress counters for the interface, and a final summary with
 * success and error counts, a cancel flag and sample error texts.
 */
using System.Collections.Generic;

namespace ShopierPanel.Islem
{
    /// <summary>Bir işin anlık durumu — arayüzün göstereceği tek şey.</summary>
    public class KuyrukDurumu
    {
        public int Toplam { get; set; }
        public int Islenen { get; set; }
        public int Basarili { get; set; }
        public int Hatali { get; set; }
        public string SonMesaj { get; set; }
    }

    /// <summary>Bir işin bitişteki özeti.</summary>
    public class KuyrukSonucu
    {
        public int Basarili { get; set; }
        public int Hatali { get; set; }
        public bool IptalEdildi { get; set; }
        /// <summary>
        /// Starts empty, so callers can add samples without a null check.
        /// </summary>
        public List<string> HataOrnekleri { get; set; } = new List<string>();
    }
}
