/*
 * Holds the single active seller session. AcAsync checks the access token, loads the shop settings
 * and owner, stores them in the profile database, publishes the session as Etkin and then runs a
 * licence check. Opening a session first calls Kapat, which clears the licence gate and disposes
 * the previous session's client and database. Later licence checks run through GerekirseYenile,
 * which is throttled by the time of the last successful check and limited to one run at a time by
 * an interlocked flag. Each check carries pending usage counts, which are confirmed only when the
 * server answered.
 */
using System;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using ShopierPanel.Api;
using ShopierPanel.Api.Modeller;
using ShopierPanel.Ayarlar;
using ShopierPanel.Guvenlik;
using ShopierPanel.Lisans;
using ShopierPanel.Veri;

namespace ShopierPanel
{
    public class Oturum : IDisposable
    {
        /// <summary>
        /// This is the process-wide current session behind Etkin; only AcAsync sets it and only
        /// Kapat clears it.
        /// </summary>
        private static Oturum _etkin;

        public string Profil { get; private set; }
        public ShopierIstemci Istemci { get; private set; }
        public ShopierServisi Api { get; private set; }
        public Veritabani Db { get; private set; }
        public string HesapKimligi { get; private set; }

        /// <summary>
        /// This is the token fingerprint sent with every licence request; it is set in AcAsync
        /// before the first check.
        /// </summary>
        internal string _patParmakIzi;

        public KullanimDepo Kullanim { get; private set; }
        /// <summary>
        /// This flag is 0 when idle and 1 while a background licence refresh runs; it is switched
        /// only through Interlocked so concurrent callers cannot both start one.
        /// </summary>
        private int _yenilemeSuruyor = 0;
        /// <summary>
        /// The value is in UTC and is set only when the licence server answered, so an offline
        /// attempt does not delay the next retry.
        /// </summary>
        public DateTime? SonLisansKontrolu { get; private set; }

        public static event EventHandler HesapKapatildi;
        public string DukkanAdi { get; private set; }
        public string DukkanKisaAdi { get; private set; }

        /// <summary>Bütün yeni ekranlarda bunu kullan.</summary>
        public string GosterimAdi
        {
            get
            {
                // The fallback order is the full shop title, then the short name, then the account
                // id, and finally an empty string, so the property never returns null.
                if (!string.IsNullOrWhiteSpace(DukkanAdi))    return DukkanAdi;
                if (!string.IsNullOrWhiteSpace(DukkanKisaAdi)) return DukkanKisaAdi;
                return HesapKimligi ?? "";
            }
        }

        /// <summary>
        /// Dükkân ayarını ve sahibini günceller; null gelen taraf eskisini korur.
        /// </summary>
        public void DukkanBilgisiniTazele(DukkanAyari ayar, DukkanSahibi sahip = null)
        {
            // A null argument keeps the stored values, so a caller can refresh only the owner
            // without wiping the shop name.
            if (ayar != null)
            {
                DukkanAyari = ayar;
                // The title is HTML-decoded in the same way as in AcAsync, so an escaped "&amp;"
                // shows as "&".
                DukkanAdi    = WebUtility.HtmlDecode(ayar.Baslik ?? "");
                DukkanKisaAdi = ayar.KisaAd;
            }

            if (sahip != null)
                DukkanSahibi = sahip;
        }

        public DukkanAyari  DukkanAyari  { get; private set; }
        public DukkanSahibi DukkanSahibi { get; private set; }

        /// <summary>
        /// Lisansı en fazla <paramref name="enAzAralik"/> sürede bir yeniler.
        /// Sekme değiştikçe istek atmamak için; her adımda DEĞİL.
        /// Arka planda çalışır — ekranı bekletmez.
        /// </summary>
        public void GerekirseYenile(TimeSpan enAzAralik)
        {
            // Once Dispose has cleared Api, no refresh is started.
            if (!Acik) return;

            // This is a throttle: with a 10-minute interval, a call 4 minutes after the last
            // successful check returns without a request.
            if (SonLisansKontrolu.HasValue &&
                DateTime.UtcNow - SonLisansKontrolu.Value < enAzAralik)
                return;

            // Aynı anda yalnız bir yenileme çalışır.
            if (Interlocked.CompareExchange(ref _yenilemeSuruyor, 1, 0) != 0)
                return;

            // The task is not awaited, so the caller returns at once. Exceptions are swallowed,
            // and finally always resets the flag so later refreshes can run.
            Task.Run(async () =>
            {
                try           { await LisansiYenileAsync().ConfigureAwait(false); }
                catch (Exception) { }
                finally       { Interlocked.Exchange(ref _yenilemeSuruyor, 0); }
            });
        }

        /// <summary>Lisans sunucusundan taze sorgu alır, kapıyı günceller. Hata fırlatmaz.</summary>
        public async Task LisansiYenileAsync(CancellationToken iptal = default(CancellationToken))
        {
            try
            {
                LisansServisi svc = new LisansServisi();

                // Bildirilmeyi bekleyen bir artış varsa şimdi taşı.
                System.Collections.Generic.Dictionary<string, object> gonderilecek =
                    Kullanim != null ? Kullanim.BildirilecekArtis() : null;

                // Pending usage increments, owner contact details, membership type and the token
                // fingerprint all travel in one request. Each owner field is null when the owner
                // or its contact block was not loaded.
                LisansDurumu d = await svc.DogrulaAsync(
                    Profil, HesapKimligi, DukkanAdi, DukkanKisaAdi,
                    (DukkanSahibi != null && DukkanSahibi.Iletisim != null)
                        ? DukkanSahibi.Iletisim.Eposta : null,
                    (DukkanSahibi != null && DukkanSahibi.Iletisim != null)
                        ? DukkanSahibi.Iletisim.Telefon : null,
                    AdSoyad(),
                    (DukkanSahibi != null) ? DukkanSahibi.UyelikTipi : null,
                    _patParmakIzi,
                    gonderilecek,
                    iptal).ConfigureAwait(false);

                // The gate is updated with whatever state came back, whether or not the server
                // answered.
                LisansKapisi.Ata(d);

                if (d.Cevrimici)
                {
                    SonLisansKontrolu = DateTime.UtcNow;
                    // YALNIZ sunucu CEVAP DÖNDÜYSE onaylanır — kesilmede asla.
                    if (d.KullanimBildirildi && Kullanim != null)
                        Kullanim.BildirimiOnayla();
                }

                Db.Logla("bilgi", "Lisans durumu", d.Ozet());

                // Sunucu paketi biliyor ve tamamen kapalı diyorsa → hesabı kapat.
                if (d.Cevrimici && d.PaketVar && d.Paket.TamamenKapali && HesapKapatildi != null)
                    HesapKapatildi(this, EventArgs.Empty);
            }
            catch (Exception ex)
            {
                // Panel lisans sunucusu yüzünden durmaz
                Db.Logla("uyari", "Lisans doğrulaması yapılamadı", ex.Message);
            }
        }

        private string AdSoyad()
        {
            if (DukkanSahibi == null) return null;
            // A missing first or last name leaves only spaces, which Trim removes; if both are
            // missing the result is empty and null is returned.
            string s = (DukkanSahibi.Ad + " " + DukkanSahibi.Soyad).Trim();
            return s.Length > 0 ? s : null;
        }

        /// <summary>Panel çalışırken her çağrıda true olması gereken kapı.</summary>
        public bool Acik { get { return Api != null; } }

        public static event EventHandler DurumDegisti;
        public static Oturum Etkin { get { return _etkin; } }

        /// <summary>
        /// The constructor is private, so sessions are created only through AcAsync.
        /// </summary>
        private Oturum() { }

        /// <summary>PAT'ı açar, bağlantıyı test eder. Hata varsa mesajı döner, null dönerse başarı.</summary>
        public static async Task<string> AcAsync(string pat, string profil = "varsayilan",
                                                 CancellationToken iptal = default(CancellationToken))
        {
            if (string.IsNullOrWhiteSpace(pat)) return "PAT boş olamaz.";

            // Any previous session is torn down first, including its licence gate, before the new
            // token is tried.
            Kapat();

            Oturum o = new Oturum { Profil = profil };
            try
            {
                o.Db = new Veritabani(profil);
                o.Istemci = new ShopierIstemci(pat);
                o.Api = new ShopierServisi(o.Istemci);

                // The connection test returns the account id as its data; a failed test disposes
                // the half-built session and returns the error text.
                Sonuc<string> bag = await o.Api.BaglantiyiSinaAsync(iptal).ConfigureAwait(false);
                if (!bag.Basarili)
                {
                    o.Dispose();
                    return bag.HataMetni ?? "Bağlantı kurulamadı.";
                }

                o.HesapKimligi = bag.Veri;
                if (!string.IsNullOrEmpty(o.HesapKimligi))
                    o.Db.AyarYaz("hesap_kimligi", o.HesapKimligi);

                // Mağaza adı — "Hakkında" sayfasında görünmesi için.
                // İSTEĞE BAĞLI: bu çağrı başarısız olursa bağlantı KURULMAMIŞ SAYILMASIN.
                try
                {
                    // Shop settings are optional: a failure or exception here leaves the shop name
                    // empty but still counts as a successful connection.
                    Sonuc<DukkanAyari> ayarSonuc = await o.Api.DukkanAyariGetirAsync(iptal).ConfigureAwait(false);
                    if (ayarSonuc.Basarili && ayarSonuc.Veri != null)
                    {
                        o.DukkanAyari  = ayarSonuc.Veri;
                        o.DukkanAdi    = WebUtility.HtmlDecode(ayarSonuc.Veri.Baslik ?? "");
                        o.DukkanKisaAdi = ayarSonuc.Veri.KisaAd;
                        if (!string.IsNullOrEmpty(o.DukkanAdi))    o.Db.AyarYaz("dukkan_adi",     o.DukkanAdi);
                        if (!string.IsNullOrEmpty(o.DukkanKisaAdi)) o.Db.AyarYaz("dukkan_kisa_adi", o.DukkanKisaAdi);
                    }
                }
                catch (Exception)
                {
                    // Sessiz — bağlantıyı reddetmeyelim.
                }

                try
                {
                    // The owner lookup is optional in the same way; without an owner, the licence
                    // request sends null contact fields.
                    Sonuc<DukkanSahibi> sahipSonuc = await o.Api.DukkanSahibiGetirAsync(iptal).ConfigureAwait(false);
                    if (sahipSonuc.Basarili)
                        o.DukkanSahibi = sahipSonuc.Veri;
                }
                catch (Exception) { }

                o.Db.AyarYaz("son_baglanti", DateTime.UtcNow.ToString("o"));
                // Only a fingerprint and a masked form of the token reach the database and the
                // log, never the token itself.
                o.Db.AyarYaz("pat_parmak_izi", Koruma.TokenParmakIzi(pat));
                o.Db.Logla("bilgi", "Oturum açıldı", "hesap=" + o.HesapKimligi + " token=" + Koruma.Maskele(pat));

                // The profile is remembered in app settings, presumably so it can be reopened next
                // time.
                AyarServisi.Ornek.Ayar.SonProfil = profil;
                AyarServisi.Ornek.Kaydet();

                // The session becomes Etkin and DurumDegisti fires before Kullanim and the licence
                // counters are set, so handlers run at that moment see Kullanim as null.
                _etkin = o;
                Tetikle();
                o.Kullanim = new KullanimDepo(o.Db);
                // These counters are delegates, so each gate check reads today's write and
                // new-product counts from this session's usage store at that moment.
                LisansKapisi.YazmaSayaci   = () => o.Kullanim.Bugunku().Yazma;
                LisansKapisi.YeniUrunSayaci = () => o.Kullanim.Bugunku().YeniUrun;

                o._patParmakIzi = Koruma.TokenParmakIzi(pat);

                // The first licence check is awaited, but it catches its own errors, so an
                // unreachable licence server does not make opening fail.
                await o.LisansiYenileAsync(iptal).ConfigureAwait(false);

                // A null return means success; any other return value is an error message to show.
                return null;
            }
            catch (Exception ex)
            {
                // Any unexpected failure disposes the partial session and returns the exception
                // message instead of throwing.
                o.Dispose();
                return ex.Message;
            }
        }

        public static void Kapat()
        {
            // Önceki token'a ait kapı elinde tutulmaz — yeni PAT bağlanmadan
            // eski token'la yazma yapılmasın diye önce BURADA sökülür.
            LisansKapisi.Temizle();

            // With no active session, only the gate is cleared and no event fires.
            if (_etkin == null) return;
            _etkin.Dispose();
            _etkin = null;
            Tetikle();
        }

        private static void Tetikle()
        {
            // The event sender is always null because it is static; listeners read Oturum.Etkin
            // for the new state.
            if (DurumDegisti != null) DurumDegisti(null, EventArgs.Empty);
        }

        public void Dispose()
        {
            // Each dispose is isolated, so a failing client dispose still lets the database close.
            try { if (Istemci != null) Istemci.Dispose(); } catch { }
            try { if (Db != null) Db.Dispose(); } catch { }
            // Clearing Api makes Acik false, which stops GerekirseYenile for this instance.
            Istemci = null; Api = null; Db = null;
        }
    }
}
