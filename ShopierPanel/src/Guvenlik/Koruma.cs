/*
 * Wraps secrets with Windows DPAPI in current-user scope plus a fixed entropy and stores them as
 * the enc:v1: prefix followed by Base64. Coz reverses this, passes unprefixed text through and
 * turns unreadable data into an empty string. Separate helpers mask a secret for display and give
 * a salted SHA-256 fingerprint for comparing secrets without unwrapping.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace ShopierPanel.Guvenlik
{
    /// <summary>
    /// Token'lari acik olarak diske yazmaz. Veriyi AYNI WINDOWS HESABINA baglayan
    /// DPAPI ile sarar — yani AYNI BILGISAYAR, AYNI KULLANICIDA okunur.
    ///
    /// Surum onekli: ileride sarma yontemi degisirse eski karisik okunmaz.
    /// </summary>
    public static class Koruma
    {
        // DPAPI'nin baska uygulamalardaki anahtarlarla karismasini onleyen entropi.
        // SIR DEGIL — kodda duruyor; bilgisayar/hesap baglamasini saglar, gizleme DEGIL.
        private static readonly byte[] Entropi = Encoding.UTF8.GetBytes("ShopierPanel/2026/anahtar-entropisi");
        /// <summary>
        /// SifreliMi tells wrapped text from plain text only by this exact, case-sensitive prefix.
        /// </summary>
        private const string OnEk = "enc:v1:";

        /// <summary>Duz metni sarar. Bos girdi bos doner.</summary>
        public static string Sifrele(string duzMetin)
        {
            if (string.IsNullOrEmpty(duzMetin)) { return string.Empty; }
            // Already-prefixed input is returned unchanged, so calling Sifrele twice does not wrap
            // twice.
            if (SifreliMi(duzMetin)) { return duzMetin; }   // zaten sarilmis

            byte[] baytlar = Encoding.UTF8.GetBytes(duzMetin);
            byte[] sarili = ProtectedData.Protect(baytlar, Entropi, DataProtectionScope.CurrentUser);
            // Zeroes the plain byte copy once DPAPI has produced its output.
            Array.Clear(baytlar, 0, baytlar.Length);

            return OnEk + Convert.ToBase64String(sarili);
        }

        /// <summary>Sarili metni acar. Onek yoksa DUZ METIN SANILIR (geri uyumluluk).</summary>
        public static string Coz(string deger)
        {
            if (string.IsNullOrEmpty(deger)) { return string.Empty; }
            if (!SifreliMi(deger)) { return deger; }   // eski format ya da zaten acik

            try
            {
                // Only the text after the prefix is Base64-decoded; bad Base64 raises
                // FormatException, a blob from another user or machine raises
                // CryptographicException, and both yield empty.
                byte[] sarili = Convert.FromBase64String(deger.Substring(OnEk.Length));
                byte[] baytlar = ProtectedData.Unprotect(sarili, Entropi, DataProtectionScope.CurrentUser);
                return Encoding.UTF8.GetString(baytlar);
            }
            catch (CryptographicException)
            {
                // Baska hesapta/bilgisayarda acilamaz — sessizce bos. Program acilir.
                return string.Empty;
            }
            catch (FormatException)
            {
                return string.Empty;
            }
        }

        /// <summary>Bu metin sarili mi?</summary>
        public static bool SifreliMi(string deger)
        {
            return !string.IsNullOrEmpty(deger) && deger.StartsWith(OnEk, StringComparison.Ordinal);
        }

        /// <summary>Gostermek icin maskele. Ekranda, sohbette — asla diske degil.</summary>
        public static string Maskele(string gizli)
        {
            if (string.IsNullOrEmpty(gizli)) { return "(bos)"; }
            // Secrets of up to 12 characters become all asterisks; longer ones keep 4 characters
            // at each end with always 8 asterisks between, e.g. a 30-character secret shows as 16.
            if (gizli.Length <= 12) { return new string('*', gizli.Length); }
            return gizli.Substring(0, 4) + new string('*', 8) + gizli.Substring(gizli.Length - 4);
        }

        /// <summary>Iki gizli veri ayni mi — acmadan karsilastir.</summary>
        public static string TokenParmakIzi(string pat)
        {
            if (string.IsNullOrEmpty(pat)) { return string.Empty; }
            using (SHA256 ozet = SHA256.Create())
            {
                // The fixed prefix is joined to the token, hashed and written as 64 lowercase hex
                // characters; equal tokens always give equal fingerprints.
                byte[] h = ozet.ComputeHash(Encoding.UTF8.GetBytes("shopierpanel-pat-tuzu-v1|" + pat));
                var sb = new StringBuilder(h.Length * 2);
                foreach (byte b in h) { sb.Append(b.ToString("x2")); }
                return sb.ToString();
            }
        }
    }
}
