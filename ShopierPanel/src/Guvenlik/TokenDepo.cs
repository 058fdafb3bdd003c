/*
 * Keeps one token file per profile: pat.dat inside a cleaned subfolder of the profiles folder
 * given by the settings service. Kaydet wraps the trimmed token with Koruma and writes it without
 * a byte order mark, and Oku trims and unwraps it. Var and Sil build on the same path; blank input
 * deletes, and missing or unreadable files read as empty.
 */
using System;
using System.IO;
using System.Text;
using ShopierPanel.Ayarlar;

namespace ShopierPanel.Guvenlik
{
    /// <summary>
    /// PAT'i kendi dosyasinda tutar, DPAPI ile korur. Ayarlar dosyasindan AYRI:
    /// paylasilan ayarlarla yanlislikla disari cikmasin diye.
    ///
    /// Profil basina bir dosya. Profiller ayarlar klasorunun altinda alt klasor.
    ///
    /// DPAPI, sifrelemeyi yapan WINDOWS KULLANICISINA baglar. Bu yuzden bu dosya
    /// baska bir hesaba ya da bilgisayara kopyalanirsa ACILAMAZ.
    /// </summary>
    public static class TokenDepo
    {
        private const string DosyaAdi = "pat.dat";

        /// <summary>Profilin PAT dosyasi. Bos profil adi varsayilana duser; gecersiz karakterler temizlenir.</summary>
        private static string Yol(string profil)
        {
            if (string.IsNullOrWhiteSpace(profil)) { profil = "varsayilan"; }
            // Building the path also creates the profile folder, so even Oku and Sil leave an
            // empty folder behind for a new profile name.
            string alt = Path.Combine(AyarServisi.Ornek.ProfillerKlasoru(), Temizle(profil));
            Directory.CreateDirectory(alt);
            return Path.Combine(alt, DosyaAdi);
        }

        /// <summary>Bos PAT verilirse dosyayi SILER.</summary>
        public static void Kaydet(string pat, string profil = "varsayilan")
        {
            if (string.IsNullOrWhiteSpace(pat)) { Sil(profil); return; }
            File.WriteAllText(Yol(profil), Koruma.Sifrele(pat.Trim()), new UTF8Encoding(false));
        }

        /// <summary>Dosya yok ya da acilamiyorsa BOS. Program acilir.</summary>
        public static string Oku(string profil = "varsayilan")
        {
            try
            {
                string yol = Yol(profil);
                if (!File.Exists(yol)) { return string.Empty; }
                // The trim drops surrounding whitespace, such as a trailing newline, before
                // Koruma.Coz checks for the prefix.
                return Koruma.Coz(File.ReadAllText(yol).Trim());
            }
            catch (IOException) { return string.Empty; }
            catch (UnauthorizedAccessException) { return string.Empty; }
        }

        /// <summary>Okunabilir bir PAT kayitli mi?</summary>
        public static bool Var(string profil = "varsayilan")
        {
            // True only when unwrapping gives non-empty text, so a file wrapped under another
            // Windows account counts as absent.
            return !string.IsNullOrEmpty(Oku(profil));
        }

        /// <summary>Dosyayi yok et. Yoksa da basarili sayar.</summary>
        public static void Sil(string profil = "varsayilan")
        {
            try
            {
                string yol = Yol(profil);
                if (File.Exists(yol)) { File.Delete(yol); }
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }

        private static string Temizle(string ad)
        {
            var sb = new StringBuilder(ad.Length);
            char[] gecersiz = Path.GetInvalidFileNameChars();
            foreach (char c in ad)
            {
                sb.Append(Array.IndexOf(gecersiz, c) >= 0 ? '-' : c);
            }
            // Invalid file-name characters become dashes, then surrounding spaces and dots are
            // removed; e.g. a/b. gives a-b, and .. becomes empty and falls back to varsayilan.
            string sonuc = sb.ToString().Trim().Trim('.');
            return sonuc.Length == 0 ? "varsayilan" : sonuc;
        }
    }
}
