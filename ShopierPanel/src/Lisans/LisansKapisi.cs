/*
 * Decides, from one shared licence state, whether writes, product creation, plan features and bulk
 * updates may run; reads are always allowed. Every check first applies the administrator block for
 * closed or blocked accounts. It then lets everything through when there is no state or
 * enforcement is off. Only after that do the offline, clock, expiry, plan and daily-limit rules
 * apply. Daily counts come from counter delegates the caller supplies, and each refusal carries a
 * user-facing message.
 */
using System;

namespace ShopierPanel.Lisans
{
    public static class LisansKapisi
    {
        /// <summary>
        /// Process-wide state; null makes every check below grant.
        /// </summary>
        public static LisansDurumu Durum
        {
            get;
            set;
        }

        /// <summary>
        /// Raised with a null sender after Ata or Temizle has already replaced the state, so
        /// handlers see the new value.
        /// </summary>
        public static event EventHandler Degisti;

        public static bool HesapKapali
        {
            get { return Durum != null && Durum.PaketVar && Durum.Paket.TamamenKapali; }
        }

        public static void Ata(LisansDurumu durum)
        {
            Durum = durum;
            if (Degisti != null) Degisti(null, EventArgs.Empty);
        }

        public static void Temizle()
        {
            Durum = null;
            if (Degisti != null) Degisti(null, EventArgs.Empty);
        }

        /// <summary>
        /// Supply today's counts; when left null, the daily write limit is not checked and the
        /// new-product count is taken as zero.
        /// </summary>
        public static Func<long> YazmaSayaci { get; set; }
        public static Func<long> YeniUrunSayaci { get; set; }

        private static bool Serbest()
        {
            return Durum == null || !Durum.ZorlamaAktif;
        }

        /// <summary>
        /// Applies even when enforcement is off, and a closed account is reported before a blocked
        /// one; with no package there is no block.
        /// </summary>
        private static IzinSonucu YoneticiEngeli()
        {
            if (Durum == null || !Durum.PaketVar) return IzinSonucu.Ver();
            if (Durum.Paket.TamamenKapali)
                return IzinSonucu.Verme("Bu hesap kapatılmış. Erişim için bizimle iletişime geç.");
            if (Durum.Paket.Engelli)
                return IzinSonucu.Verme("Bu hesap yönetici tarafından engellenmiş. Listeleme ve dışa aktarma açık; yazma işlemleri kapalı. Sorunu çözmek için bizimle iletişime geç.");
            return IzinSonucu.Ver();
        }

        public static IzinSonucu YazmaIzni()
        {
            IzinSonucu ynt = YoneticiEngeli();
            if (!ynt.Izinli) return ynt;
            if (Serbest()) return IzinSonucu.Ver();

            // The offline and clock checks come before any package check, so they refuse even when
            // no package is loaded.
            if (Durum.CevrimdisiSuresiAsildi)
                return IzinSonucu.Verme("Çevrimdışı kullanım süresi aşıldı. İnternete bağlanıp lisansı yenile.");
            if (Durum.SaatOynandi)
                return IzinSonucu.Verme("Sistem saati geriye alınmış görünüyor; yazma işlemleri durduruldu.");
            if (!Durum.PaketVar) return IzinSonucu.Verme("Lisans bilgisi yok.");
            if (Durum.Paket.Engelli)
                return IzinSonucu.Verme("Hesap engellenmiş. Listeleme ve dışa aktarma açık; yazma işlemleri kapalı.");
            // YazmaKapali is nullable; when the plan leaves it unset, expiry alone decides, and
            // the message names expiry whenever the package has expired.
            if ((Durum.Paket.YazmaKapali ?? Durum.Paket.SuresiGecti))
                return IzinSonucu.Verme(Durum.Paket.SuresiGecti
                    ? "Lisans süresi doldu. Listeleme ve dışa aktarma açık kalır; yazma işlemleri için lisans yenilenmeli."
                    : "Bu planda yazma işlemleri kapalı. Listeleme ve dışa aktarma açık.");

            // A limit of zero or less means unlimited; reaching the limit refuses, e.g. a limit of
            // 50 with 50 writes already counted today.
            long sinir = Durum.Paket.LimitDegeri("gunluk_yazma");
            if (sinir > 0 && YazmaSayaci != null && YazmaSayaci() >= sinir)
                return IzinSonucu.Verme(string.Format("Günlük yazma sınırına ulaşıldı ({0} / {0}). Sayaç her gün sıfırlanır.", sinir));
            return IzinSonucu.Ver();
        }

        public static IzinSonucu YeniUrunIzni(int adet = 1)
        {
            IzinSonucu t = YazmaIzni();
            if (!t.Izinli) return t;
            if (Serbest()) return IzinSonucu.Ver();
            if (!Durum.PaketVar) return IzinSonucu.Verme("Lisans bilgisi yok.");
            long sinir = Durum.Paket.LimitDegeri("yeni_urun_gunluk");
            // Zero means no daily cap. Example: limit 10 with 8 made today refuses a request for 3
            // (11 > 10) and allows a request for 2.
            if (sinir == 0) return IzinSonucu.Ver();
            long bugun = YeniUrunSayaci != null ? YeniUrunSayaci() : 0;
            if (bugun + adet > sinir)
                return IzinSonucu.Verme(string.Format(
                    "Günlük yeni ürün sınırı: {0}. Bugün {1} ürün oluşturdun, {2} tane daha isteniyor. Sayaç her gün sıfırlanır.",
                    sinir, bugun, adet));
            return IzinSonucu.Ver();
        }

        public static IzinSonucu OkumaIzni()
        {
            return IzinSonucu.Ver();
        }

        public static IzinSonucu OzellikIzni(string ozellik, string gorunenAd)
        {
            // Excel export skips every check, including the administrator block.
            if (ozellik == "excel_disa") return IzinSonucu.Ver();

            IzinSonucu ynt = YoneticiEngeli();
            if (!ynt.Izinli) return ynt;
            if (Serbest()) return IzinSonucu.Ver();
            // Features that change data must also pass the full write check.
            if (!Ozellik.SaltOkunur(ozellik))
            {
                IzinSonucu w = YazmaIzni();
                if (!w.Izinli) return w;
            }
            if (!Durum.PaketVar) return IzinSonucu.Verme("Lisans bilgisi yok.");
            // A package whose feature schema is older than the one this feature needs is let
            // through without its feature list being consulted.
            if (Durum.Paket.OzellikSurumu < Ozellik.GerekenSemaSurumu(ozellik))
                return IzinSonucu.Ver();
            if (!Durum.Paket.OzellikVar(ozellik))
                return IzinSonucu.Verme(gorunenAd + " bu planda kapalı (" + Durum.Paket.PlanAdi + ").");
            return IzinSonucu.Ver();
        }

        public static IzinSonucu TopluIzni(int satirSayisi, string ozellikKodu = null)
        {
            IzinSonucu ynt = YoneticiEngeli();
            if (!ynt.Izinli) return ynt;
            if (Serbest()) return IzinSonucu.Ver();
            // Without a feature code, the bulk operation is checked as the import feature.
            string kod = ozellikKodu ?? "excel_ice";
            IzinSonucu ok = OzellikIzni(kod, Ozellik.GorunenAd(kod));
            if (!ok.Izinli) return ok;
            long sinir = Durum.Paket.LimitDegeri("toplu_satir");
            // Zero means no row cap; e.g. a cap of 500 allows 500 rows and refuses 501.
            if (sinir == 0) return IzinSonucu.Ver();
            if (satirSayisi > sinir)
                return IzinSonucu.Verme(string.Format("Bu planda tek işlemde en fazla {0} satır güncellenebiliyor; {1} satır seçildi.", sinir, satirSayisi));
            return IzinSonucu.Ver();
        }
    }
}
