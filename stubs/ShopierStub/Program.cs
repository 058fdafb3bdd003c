/*
 * ShopierStub — platform REST API'sinin yerel yedeği (stand-in). Bu depodaki çağıranlardan
 * (ShopierServisi, ShopierIstemci, formlar) okunan davranışla yazıldı; gerçek API'nin kodu ya da
 * yayımlanmış bir sürümü kullanılmadı.
 *
 * Bu dosya: konsol girişi.
 *   mono ShopierStub.exe --port 5080 --token TOKEN --data stubs/ornek-veri.json
 * Sunucuyu başlatır ve Ctrl+C (ya da süreç sonlandırılana) kadar çalışır. Standart girdi
 * okunmaz: arka planda (&) ya da girdisi kapalı başlatılınca da çalışmayı sürdürür.
 */
using System;
using System.Globalization;
using System.Threading;

namespace ShopierStub
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            int port = 0;
            string token = null, veri = null;
            for (int i = 0; i < args.Length; i++)
            {
                string deger = i + 1 < args.Length ? args[i + 1] : null;
                switch (args[i])
                {
                    case "--port":
                        if (!int.TryParse(deger, NumberStyles.None, CultureInfo.InvariantCulture, out port)) return Kullanim("Port bir sayı olmalı.");
                        i++;
                        break;
                    case "--token":
                        token = deger; i++;
                        break;
                    case "--data":
                        veri = deger; i++;
                        break;
                    case "-h":
                    case "--help":
                        return Kullanim(null);
                    default:
                        return Kullanim("Bilinmeyen seçenek: " + args[i]);
                }
            }
            if (port <= 0 || port > 65535) return Kullanim("--port 1-65535 arasında verilmeli.");
            if (string.IsNullOrWhiteSpace(token)) return Kullanim("--token verilmeli.");
            if (string.IsNullOrWhiteSpace(veri)) return Kullanim("--data verilmeli.");

            StubSunucu sunucu;
            try
            {
                sunucu = StubSunucu.Baslat(port, token, veri, Console.Out);
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine("Başlatılamadı: " + ex.Message);
                return 1;
            }

            Console.WriteLine("ShopierStub dinliyor: " + sunucu.Adres + " (hesap " + sunucu.HesapKimligi + "). Durdurmak için Ctrl+C.");
            Console.CancelKeyPress += (s, e) =>
            {
                sunucu.Dispose();
                Console.WriteLine("Durduruldu.");
            };
            Thread.Sleep(Timeout.Infinite);
            return 0;
        }

        private static int Kullanim(string hata)
        {
            if (hata != null) Console.Error.WriteLine(hata);
            Console.Error.WriteLine("Kullanım: ShopierStub.exe --port PORT --token TOKEN --data VERI.json");
            return hata != null ? 2 : 0;
        }
    }
}
