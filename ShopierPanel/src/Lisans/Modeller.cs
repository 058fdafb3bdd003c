/*
 * Holds the JSON shapes of the license package: plan, status, dates, limits, daily usage, plans on
 * sale, purchases, console settings and an announcement. The names come from JsonProperty
 * attributes. Properties marked JsonIgnore are computed from the deserialized fields and are never
 * written back. The helpers treat a missing or null collection as empty, so a package with missing
 * fields can still be queried.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace ShopierPanel.Lisans
{
    public class Duyuru
    {
        [JsonProperty("baslik")]
        public string Baslik { get; set; }

        [JsonProperty("metin")]
        public string Metin { get; set; }

        [JsonProperty("tur")]
        public string Tur { get; set; }

        /// <summary>
        /// Computes a 32-bit rolling hash (start 17, multiply by 31, add each char) over title,
        /// text and type joined by "|". Int arithmetic wraps silently in the default unchecked
        /// context, and "x8" gives eight hex digits, including for negative results. Any change to
        /// one of the three fields gives a different value.
        /// </summary>
        [JsonIgnore]
        public string Imza
        {
            get
            {
                int ozet = 17;
                foreach (char c in Baslik + "|" + Metin + "|" + Tur)
                    ozet = ozet * 31 + c;
                return ozet.ToString("x8");
            }
        }

        /// <summary>
        /// Only the type "kritik" makes the announcement non-dismissible; a null or any other type
        /// can be dismissed.
        /// </summary>
        [JsonIgnore]
        public bool Kapatilabilir { get { return Tur != "kritik"; } }
    }

    public class LisansPaketi
    {
        [JsonProperty("v")]
        public int Surum { get; set; }

        [JsonProperty("satistakiPlanlar")]
        public List<SatilanPlan> SatistakiPlanlar { get; set; }

        [JsonProperty("satinAlmalar")]
        public List<SatinAlmaKaydi> SatinAlmalar { get; set; }

        [JsonProperty("konsol")]
        public KonsolAyari Konsol { get; set; }

        [JsonProperty("dukkan")]
        public string DukkanId { get; set; }

        [JsonProperty("dukkanAdi")]
        public string DukkanAdi { get; set; }

        [JsonProperty("plan")]
        public string Plan { get; set; }

        [JsonProperty("etkinPlan")]
        public string EtkinPlan { get; set; }

        [JsonProperty("planAdi")]
        public string PlanAdi { get; set; }

        [JsonProperty("durum")]
        public string Durum { get; set; }

        [JsonProperty("baslangic")]
        public DateTimeOffset? Baslangic { get; set; }

        [JsonProperty("bitis")]
        public DateTimeOffset? Bitis { get; set; }

        [JsonProperty("engelli")]
        public bool YoneticiEngeli { get; set; }

        [JsonProperty("kapali")]
        public bool Kapali { get; set; }

        [JsonProperty("zorlama")]
        public bool? Zorlama { get; set; }

        [JsonProperty("sunucuZamani")]
        public DateTimeOffset SunucuZamani { get; set; }

        [JsonProperty("cevrimdisiGun")]
        public int CevrimdisiGun { get; set; }

        [JsonProperty("asgariSurum")]
        public string AsgariSurum { get; set; }

        [JsonProperty("duyuru")]
        public Duyuru Duyuru { get; set; }

        // ── Plan kuralları ──

        [JsonIgnore]
        public bool Engelli
        {
            get { return YoneticiEngeli || Kapali || Durum == "engelli" || Durum == "kapali"; }
        }

        [JsonIgnore]
        public bool TamamenKapali { get { return Kapali || Durum == "kapali"; } }

        public long KullanimDegeri(string ad)
        {
            long deger;
            // Returns 0 both when the key is absent and when the JSON set the dictionary to null.
            return BugunKullanim != null && BugunKullanim.TryGetValue(ad, out deger) ? deger : 0;
        }

        [JsonIgnore]
        public bool SuresiGecti { get { return Durum == "suresi_gecti"; } }

        /// <summary>
        /// Nullable, so a missing value can be told apart from an explicit false; Zorlama works the
        /// same way.
        /// </summary>
        [JsonProperty("yazmaKapali")]
        public bool? YazmaKapali { get; set; }

        // ── Özellikler ──

        [JsonProperty("ozellikSurumu")]
        public int OzellikSurumu { get; set; } = 1;

        [JsonProperty("limitler")]
        public Dictionary<string, long> Limitler { get; set; } = new Dictionary<string, long>(StringComparer.Ordinal);

        [JsonProperty("ozellikler")]
        public List<string> Ozellikler { get; set; } = new List<string>();

        [JsonProperty("bugunKullanim")]
        public Dictionary<string, long> BugunKullanim { get; set; } = new Dictionary<string, long>(StringComparer.Ordinal);

        public bool OzellikVar(string ad)
        {
            return Ozellikler != null && Ozellikler.Contains(ad);
        }

        /// <summary>
        /// Returns 0 for a missing key or a null dictionary. Sinirsiz reads 0 as unlimited, so a
        /// feature with no limit entry counts as unlimited.
        /// </summary>
        public long LimitDegeri(string ad)
        {
            long deger;
            return Limitler != null && Limitler.TryGetValue(ad, out deger) ? deger : 0;
        }

        /// <summary>0 = sınırsız.</summary>
        public bool Sinirsiz(string ad)
        {
            return LimitDegeri(ad) == 0;
        }

        [JsonIgnore]
        public bool Aktif { get { return Durum == "aktif"; } }

        [JsonIgnore]
        public int KalanGun
        {
            get
            {
                if (!Bitis.HasValue) return -1; // süresiz
                double gun = (Bitis.Value - DateTimeOffset.UtcNow).TotalDays;
                return gun <= 0 ? 0 : (int)Math.Ceiling(gun);
            }
        }

        public string SureMetni()
        {
            if (!Bitis.HasValue) return "süresiz";
            int gun = KalanGun;
            // Relies on KalanGun returning 0 for any past expiry. It has its own no-expiry check
            // first, so the -1 case never reaches here.
            return gun == 0 ? "süresi geçti" : gun == 1 ? "1 gün kaldı" : gun + " gün kaldı";
        }
    }

    public class SatilanPlan
    {
        [JsonProperty("kod")]
        public string Kod { get; set; }

        [JsonProperty("ad")]
        public string Ad { get; set; }

        [JsonProperty("aciklama")]
        public string Aciklama { get; set; }

        [JsonProperty("fiyat")]
        public string Fiyat { get; set; }

        [JsonProperty("sureAy")]
        public int SureAy { get; set; }

        [JsonProperty("baglanti")]
        public string Baglanti { get; set; }

        [JsonProperty("ozellikler")]
        public List<string> Ozellikler { get; set; }

        [JsonIgnore]
        public string SureMetni
        {
            get
            {
                // Examples: 0 or less gives an empty string, 12 gives "1 yıl", 24 gives "2 yıl"
                // and 18 gives "18 ay".
                if (SureAy <= 0) return "";
                if (SureAy == 12) return "1 yıl";
                if (SureAy % 12 == 0) return (SureAy / 12) + " yıl";
                return SureAy + " ay";
            }
        }
    }

    public class KonsolAyari
    {
        [JsonProperty("acik")]
        public bool Acik { get; set; }

        [JsonProperty("kisayol")]
        public string Kisayol { get; set; }
    }

    public class SatinAlmaKaydi
    {
        [JsonProperty("siparisNo")]
        public string SiparisNo { get; set; }

        [JsonProperty("plan")]
        public string Plan { get; set; }

        [JsonProperty("durum")]
        public string Durum { get; set; }

        [JsonProperty("bildirim")]
        public string Bildirim { get; set; }

        [JsonProperty("onay")]
        public string Onay { get; set; }

        [JsonProperty("bitis")]
        public string Bitis { get; set; }

        [JsonIgnore]
        public string DurumMetni
        {
            get
            {
                switch (Durum)
                {
                    case "bekliyor": return "Onay bekliyor";
                    case "onaylandi": return "Onaylandı";
                    case "reddedildi": return "Reddedildi";
                    case "iade": return "İade edildi";
                    // An unknown status is shown as its raw code, and a null status as an empty
                    // string.
                    default: return Durum ?? "";
                }
            }
        }
    }
}
