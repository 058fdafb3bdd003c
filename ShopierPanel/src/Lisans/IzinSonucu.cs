/*
 * Holds an immutable allow-or-deny result. The private constructor means it can only be made
 * through Ver, which has no reason, or Verme, which carries one.
 */
namespace ShopierPanel.Lisans
{
    public class IzinSonucu
    {
        public bool Izinli { get; private set; }

        /// <summary>Yalnız izin verilmiyorsa; aksi hâlde <c>null</c>.</summary>
        public string Sebep { get; private set; }

        private IzinSonucu(bool izinli, string sebep)
        {
            Izinli = izinli;
            Sebep = sebep;
        }

        public static IzinSonucu Ver() { return new IzinSonucu(true, null); }
        public static IzinSonucu Verme(string sebep) { return new IzinSonucu(false, sebep); }

        public override string ToString() { return Izinli ? "izinli" : "engelli: " + Sebep; }
    }
}
