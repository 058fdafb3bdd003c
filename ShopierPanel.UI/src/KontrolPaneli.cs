/*
 * Fills a 4×3 grid of summary cards and a data-freshness table entirely from the session's local
 * mirror database, without network requests. OturumTazele and BolumAcildi both lead to
 * AynadanYukle. AynadanYukle checks the open session and the "kontrol_paneli" licence feature
 * before reading product, order, balance, payout and refund data through the repositories.
 * TumunuYenileAsync fetches balance, payouts, refunds and variations one after another, then calls
 * AynadanYukle to redraw from the stored rows. Money totals are parsed from text and grouped per
 * currency, and records whose amounts do not parse are skipped.
 */
namespace ShopierPanel.UI;

using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using ShopierPanel.Ayarlar;
using ShopierPanel.Lisans;
using ShopierPanel.Senkron;
using ShopierPanel.Veri;

/// <summary>
/// Özet kartları önce yerel aynadan anında yazılır (istek atılmaz); "Tümünü yenile"
/// Bakiye/Ödeme/İade/Varyasyon'u tek turda aynalar, ardından veritabanından yeniden yazar.
/// </summary>
public class KontrolPaneli : UserControl
{
    public KontrolPaneli()
    {
        Dock = DockStyle.Fill;
        BackColor = Tema.Zemin;
        Font = Tema.Normal;
        KurYerlesim();
    }

    private TableLayoutPanel _kartlar = null!;
    private DataGridView _tabloSenkron = null!;
    private Label _lblDurum = null!;
    private Label _lblSelam = null!;
    private Button _btnTumunuYenile = null!;

    private void KurYerlesim()
    {
        // Üst şerit.
        Panel ust = new Panel { Dock = DockStyle.Top, Height = 44 };
        _lblSelam = new Label
        {
            Text = "",
            Dock = DockStyle.Fill,
            Font = Tema.Kalin,
            ForeColor = Tema.Yazi,
            TextAlign = ContentAlignment.MiddleLeft
        };
        _btnTumunuYenile = Tema.IkincilDugme("Tümünü yenile", 140, 28);
        _btnTumunuYenile.Dock = DockStyle.Right;
        // TumunuYenileAsync catches its own exceptions, so awaiting it inside the event handler
        // does not let errors escape to the message loop.
        _btnTumunuYenile.Click += async (s, e) => await TumunuYenileAsync();
        ust.Controls.Add(_lblSelam);
        ust.Controls.Add(_btnTumunuYenile);

        _kartlar = new TableLayoutPanel
        {
            Dock = DockStyle.Top,
            Height = 296,
            ColumnCount = 4,
            RowCount = 3,
            BackColor = Tema.Zemin
        };
        // Equal 25% columns and one-third rows keep all twelve cards the same size as the panel
        // resizes.
        for (int i = 0; i < 4; i++)
            _kartlar.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 25f));
        for (int i = 0; i < 3; i++)
            _kartlar.RowStyles.Add(new RowStyle(SizeType.Percent, 100f / 3));

        // Senkron tablosu.
        Panel altKart = new Panel { Dock = DockStyle.Fill, BackColor = Tema.Kart, Padding = new Padding(12) };
        altKart.Paint += (s, e) =>
        {
            using Pen p = new Pen(Tema.Cizgi);
            e.Graphics.DrawRectangle(p, 0, 0, altKart.Width - 1, altKart.Height - 1);
        };
        _tabloSenkron = new DataGridView
        {
            Dock = DockStyle.Fill,
            AllowUserToAddRows = false,
            AllowUserToDeleteRows = false,
            ReadOnly = true,
            RowHeadersVisible = false,
            SelectionMode = DataGridViewSelectionMode.FullRowSelect,
            MultiSelect = false,
            AutoGenerateColumns = false,
            AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill
        };
        _tabloSenkron.Columns.Add(new DataGridViewTextBoxColumn { Name = "tur", HeaderText = "Veri", FillWeight = 26 });
        _tabloSenkron.Columns.Add(new DataGridViewTextBoxColumn { Name = "zaman", HeaderText = "Son çekim", FillWeight = 26 });
        _tabloSenkron.Columns.Add(new DataGridViewTextBoxColumn { Name = "kayit", HeaderText = "Kayıt", FillWeight = 14 });
        _tabloSenkron.Columns.Add(new DataGridViewTextBoxColumn { Name = "durum", HeaderText = "Durum", FillWeight = 34 });
        Tema.Izgara(_tabloSenkron);
        altKart.Controls.Add(_tabloSenkron);
        altKart.Controls.Add(new Label
        {
            Text = "Veri tazeliği",
            Dock = DockStyle.Top,
            Height = 26,
            Font = Tema.BolumBasligi,
            ForeColor = Tema.Yazi
        });

        Panel altKonteyner = new Panel { Dock = DockStyle.Fill, Padding = new Padding(0, 8, 0, 0) };
        altKonteyner.Controls.Add(altKart);

        // Durum şeridi.
        Panel durum = new Panel { Dock = DockStyle.Bottom, Height = 26 };
        _lblDurum = new Label { Text = "", Dock = DockStyle.Fill, Font = Tema.Kucuk, ForeColor = Tema.YaziSolgun };
        durum.Controls.Add(_lblDurum);

        // Docking runs from the last-added control backwards: durum takes the bottom, ust the top,
        // the card grid sits under ust, and altKonteyner, added first, fills the middle that
        // remains.
        Controls.Add(altKonteyner);
        Controls.Add(_kartlar);
        Controls.Add(ust);
        Controls.Add(durum);
    }

    private void Kart(int kolon, int satir, string baslik, string deger, string altMetin, Color vurgu)
    {
        Panel kart = new Panel
        {
            Dock = DockStyle.Fill,
            Margin = new Padding(kolon == 0 ? 0 : 5, satir == 0 ? 0 : 5, 5, 5),
            BackColor = Tema.Kart
        };
        kart.Paint += (s, e) =>
        {
            using Pen p = new Pen(Tema.Cizgi);
            e.Graphics.DrawRectangle(p, 0, 0, kart.Width - 1, kart.Height - 1);
            using SolidBrush b = new SolidBrush(vurgu);
            // A 3-pixel strip on the left edge in the given colour marks the card's state, for
            // example the warning colour when stock has run out.
            e.Graphics.FillRectangle(b, 0, 0, 3, kart.Height);
        };

        Panel ic = new Panel { Dock = DockStyle.Fill, Padding = new Padding(14, 10, 14, 8), BackColor = Tema.Kart };
        ic.Controls.Add(new Label { Text = altMetin ?? "", Dock = DockStyle.Bottom, Height = 16, Font = Tema.Kucuk, ForeColor = Tema.YaziSolgun, AutoEllipsis = true });
        ic.Controls.Add(new Label { Text = baslik, Dock = DockStyle.Top, Height = 16, Font = Tema.Kucuk, ForeColor = Tema.YaziSolgun });
        // Multi-currency values are joined with "·", so the part count picks the font size: one
        // value gets 15 pt, two get 11 pt and three or more get 9.5 pt; "150,00 TRY  ·  20,00 USD"
        // splits into 2 and gets 11 pt.
        int parcaSayisi = (deger ?? "").Split('·').Length;
        float puntu = parcaSayisi >= 3 ? 9.5f : parcaSayisi == 2 ? 11.0f : 15f;
        Label lblDeger = new Label { Text = deger, Dock = DockStyle.Fill, Font = new Font("Segoe UI", puntu, FontStyle.Bold), ForeColor = Tema.Yazi, TextAlign = ContentAlignment.MiddleLeft, AutoEllipsis = true };
        // Birden çok para birimi "·" ile tek satıra sığmıyorsa sonunu üç nokta kesmeden
        // fareyle üzerine gelince tam metin görünsün diye araç ipucu verilir.
        if (parcaSayisi > 1) {
            ToolTip ipucu = new ToolTip();
            ipucu.SetToolTip(lblDeger, deger);
        }
        ic.Controls.Add(lblDeger);
        kart.Controls.Add(ic);

        _kartlar.Controls.Add(kart, kolon, satir);
    }

    /// <summary>Oturum değişince kartları sıfırlar veya yeniden kurar.</summary>
    public void OturumTazele()
    {
        // The refresh button follows the session state; with no open session the cards, table and
        // greeting are cleared so the previous numbers are not left on screen.
        bool acik = Oturum.Etkin != null && Oturum.Etkin.Acik;
        _btnTumunuYenile.Enabled = acik;
        if (!acik)
        {
            _kartlar.Controls.Clear();
            _tabloSenkron.Rows.Clear();
            _lblSelam.Text = "Bağlı değil.";
            return;
        }
        AynadanYukle();
    }

    /// <summary>Bölüm öne gelince çağrılır; o an ağa gitmez.</summary>
    public void BolumAcildi()
    {
        // Returns without touching any control when no session is open, leaving whatever
        // OturumTazele last set.
        if (Oturum.Etkin == null || !Oturum.Etkin.Acik) return;
        AynadanYukle();
    }

    private void AynadanYukle()
    {
        Oturum? oturum = Oturum.Etkin;
        if (oturum == null || !oturum.Acik) return;
        // Cleared before any check, so repeated loads never stack cards and a licence denial
        // leaves the grid empty.
        _kartlar.Controls.Clear();

        // The licence gate runs before any repository read; when it denies access, the table is
        // emptied, refresh is disabled and the reason appears in the status strip.
        IzinSonucu izin = LisansKapisi.OzellikIzni("kontrol_paneli", "Kontrol paneli");
        if (!izin.Izinli)
        {
            _tabloSenkron.Rows.Clear();
            _btnTumunuYenile.Enabled = false;
            _lblSelam.Text = oturum.GosterimAdi;
            _lblDurum.Text = izin.Sebep;
            _lblDurum.ForeColor = Tema.Uyari;
            return;
        }
        // Re-enabled here because a denial on an earlier load left the button off.
        _btnTumunuYenile.Enabled = true;
        _lblDurum.ForeColor = Tema.YaziSolgun;

        try
        {
            UrunDepo urunDepo = new UrunDepo(oturum.Db);
            SiparisDepo siparisDepo = new SiparisDepo(oturum.Db);
            AynaDepo ayna = new AynaDepo(oturum.Db);
            _lblSelam.Text = oturum.GosterimAdi + "  ·  " +
                             DateTime.Now.ToString("dd MMMM yyyy", new System.Globalization.CultureInfo("tr-TR"));

            // Four counts come from the same repository with different filters: no filter gives
            // the total, and the others count out-of-stock, private-listing and placeholder-image
            // products.
            int urunToplam = urunDepo.Sayi();
            int stoksuz = urunDepo.Sayi(new UrunFiltresi { SadeceStoksuz = true });
            int ozel = urunDepo.Sayi(new UrunFiltresi { OzelListeleme = true });
            int yerTutucu = urunDepo.Sayi(new UrunFiltresi { SadeceYerTutuculu = true });

            Kart(0, 0, "Ürün", urunToplam.ToString(System.Globalization.CultureInfo.InvariantCulture),
                 ozel + " gizli listeleme", Tema.Vurgu);
            Kart(1, 0, "Stoğu tükenen", stoksuz.ToString(System.Globalization.CultureInfo.InvariantCulture),
                 stoksuz > 0 ? "Ürünler ekranından süzebilirsin" : "Tümü stokta",
                 stoksuz > 0 ? Tema.Uyari : Tema.Basarili);
            Kart(2, 0, "Görseli eksik", yerTutucu.ToString(System.Globalization.CultureInfo.InvariantCulture),
                 yerTutucu > 0 ? "Yer tutucu görselli, gizli yüklenmiş" : "Yer tutucu kullanılan ürün yok",
                 yerTutucu > 0 ? Tema.Hata : Tema.Basarili);

            int siparisToplam = siparisDepo.Sayi();
            // Orders awaiting shipment are those whose status is "unfulfilled"; the total shown
            // beside them counts every mirrored order.
            int kargoBekleyen = siparisDepo.FiltreliSayi(new SiparisFiltresi { Durum = "unfulfilled" });
            Kart(3, 0, "Kargo bekleyen", kargoBekleyen.ToString(System.Globalization.CultureInfo.InvariantCulture),
                 "aynada toplam " + siparisToplam + " sipariş", kargoBekleyen > 0 ? Tema.Uyari : Tema.Basarili);

            List<ShopierPanel.Api.Modeller.Odeme> odemeler = ayna.OdemeleriOku();
            List<ShopierPanel.Api.Modeller.Iade> iadeler = ayna.IadeleriOku(null);
            // The cutoff is 30 days before now in UTC; the 30-day cards keep only records dated on
            // or after it.
            DateTimeOffset son30 = DateTimeOffset.UtcNow.AddDays(-30);

            Kart(0, 1, "Bakiye", ToplamMetni(ayna.BakiyeOku()), ZamanNotu(ayna, "bakiye"), Tema.Basarili);
            Kart(1, 1, "Bekleyen ödeme", OdemeToplami(odemeler, "pending", null), ZamanNotu(ayna, "odeme"), Tema.Uyari);
            Kart(2, 1, "Son 30 günde ödenen", OdemeToplami(odemeler, "paid", son30), "hesabına geçen", Tema.Basarili);
            Kart(3, 1, "Toplam ödenen", OdemeToplami(odemeler, "paid", null), odemeler.Count + " kayıttan", Tema.Vurgu);

            Kart(0, 2, "Bekleyen iade", IadeToplami(iadeler, "pending", null), ZamanNotu(ayna, "iade"), Tema.Uyari);
            Kart(1, 2, "Son 30 günde iade", IadeToplami(iadeler, "succeeded", son30), "iade edilen", Tema.Hata);
            Kart(2, 2, "Toplam iade", IadeToplami(iadeler, "succeeded", null), iadeler.Count + " kayıttan", Tema.Hata);
            DateTime? enYeniSiparis = siparisDepo.EnYeniTarih();
            // The newest order time is shown after ToLocalTime, while GecenSure measures its age
            // against UtcNow, so both treat the stored value as UTC.
            Kart(3, 2, "Son sipariş", enYeniSiparis.HasValue ? enYeniSiparis.Value.ToLocalTime().ToString("dd.MM.yyyy HH:mm") : "—", enYeniSiparis.HasValue ? GecenSure(enYeniSiparis.Value) : "aynada sipariş yok", Tema.Vurgu);

            SenkronTablosunuDoldur(ayna);
            // After a refresh this text is replaced, because TumunuYenileAsync calls this method
            // first and then writes its own result.
            _lblDurum.Text = "Tüm sayılar yerel aynadan okundu; istek atılmadı. Tazelemek için Tümünü yenile.";
        }
        catch (Exception hata)
        {
            // Any repository or parse failure lands here; cards added before the failure stay on
            // screen and only the status strip reports the problem.
            _lblDurum.Text = "Kontrol paneli yüklenemedi: " + hata.Message;
            _lblDurum.ForeColor = Tema.Hata;
        }
    }

    /// <summary>Bir aynanın tazelik özeti.</summary>
    private static string ZamanNotu(AynaDepo ayna, string tur)
    {
        SenkronKaydi k = ayna.ZamanOku(tur);
        // A missing timestamp means that kind has never been fetched; otherwise the record formats
        // its own age text.
        return k.Zaman.HasValue ? k.YasMetni() : "hiç çekilmedi";
    }

    private static string GecenSure(DateTime utc)
    {
        TimeSpan fark = DateTime.UtcNow - utc;
        // Whole units are truncated: 59 minutes gives "59 dakika önce", 90 minutes "1 saat önce"
        // and 47 hours "1 gün önce".
        if (fark.TotalMinutes < 60) return ((int)fark.TotalMinutes) + " dakika önce";
        if (fark.TotalHours < 24) return ((int)fark.TotalHours) + " saat önce";
        return ((int)fark.TotalDays) + " gün önce";
    }

    private void SenkronTablosunuDoldur(AynaDepo ayna)
    {
        _tabloSenkron.Rows.Clear();
        // The first element is the key passed to ZamanOku, the same strings TumunuYenileAsync
        // passes to CekAsync; urun and siparis are listed here although the refresh button does
        // not fetch them.
        string[][] turler =
        {
            new[] { "urun", "Ürünler" },
            new[] { "siparis", "Siparişler" },
            new[] { "varyasyon", "Varyasyonlar" },
            new[] { "bakiye", "Bakiye" },
            new[] { "odeme", "Ödemeler" },
            new[] { "iade", "İadeler" }
        };
        // A value of zero or less turns off the staleness check, so every fetched kind without an
        // error reads "Güncel".
        int maks = AyarServisi.Ornek.Ayar.AynaYenilemeDakika;
        foreach (string[] tur in turler)
        {
            SenkronKaydi k = ayna.ZamanOku(tur[0]);
            string durum;
            // The order of checks sets precedence: a stored error wins over a missing timestamp,
            // which wins over age. For example, with maks at 60 and an age of 75 minutes, the row
            // reads "Tazelenmesi gerekiyor" and gets the pale yellow background below.
            if (k.Hata != null) durum = "Hata: " + k.Hata;
            else if (!k.Zaman.HasValue) durum = "Hiç çekilmedi";
            else if (maks > 0 && k.Yas.HasValue && k.Yas.Value.TotalMinutes > maks) durum = "Tazelenmesi gerekiyor";
            else durum = "Güncel";

            int satir = _tabloSenkron.Rows.Add(tur[1], k.YasMetni(), k.Kayit.ToString(System.Globalization.CultureInfo.InvariantCulture), durum);
            if (k.Hata != null)
            {
                _tabloSenkron.Rows[satir].DefaultCellStyle.BackColor = Color.FromArgb(253, 240, 240);
                _tabloSenkron.Rows[satir].DefaultCellStyle.ForeColor = Tema.Hata;
            }
            else if (!k.Zaman.HasValue)
            {
                _tabloSenkron.Rows[satir].DefaultCellStyle.ForeColor = Tema.YaziSolgun;
            }
            else if (durum == "Tazelenmesi gerekiyor")
            {
                _tabloSenkron.Rows[satir].DefaultCellStyle.BackColor = Color.FromArgb(255, 250, 232);
            }
        }
    }

    private async System.Threading.Tasks.Task TumunuYenileAsync()
    {
        Oturum? oturum = Oturum.Etkin;
        if (oturum == null || !oturum.Acik) return;
        // The button stays disabled for the whole run so a second click cannot start overlapping
        // fetches; AnaForm.IslemSuruyor is raised for the same span, and the finally block
        // restores both even when a fetch throws.
        _btnTumunuYenile.Enabled = false;
        _lblDurum.ForeColor = Tema.YaziSolgun;
        _lblDurum.Text = "Yenileniyor...";
        AnaForm.IslemSuruyor = true;
        try
        {
            AynaSenkronServisi servis = new AynaSenkronServisi(oturum.Api, oturum.Db);
            List<string> hatalar = new List<string>();
            // Kinds are fetched one at a time in this order; a failed kind only adds its error,
            // and the loop moves on to the rest.
            foreach (string tur in new[] { "bakiye", "odeme", "iade", "varyasyon" })
            {
                AynaSonucu s = await servis.CekAsync(tur);
                if (!s.Basarili) hatalar.Add(s.Hata);
            }
            // The redraw comes first because AynadanYukle writes its own status text, which the
            // result message below then replaces.
            AynadanYukle();
            if (hatalar.Count > 0)
            {
                // Errors are joined with " · ", so two failures read "Bazı veriler alınamadı: A ·
                // B".
                _lblDurum.Text = "Bazı veriler alınamadı: " + string.Join(" · ", hatalar.ToArray());
                _lblDurum.ForeColor = Tema.Uyari;
            }
            else
            {
                _lblDurum.Text = "Yenilendi: " + DateTime.Now.ToString("HH:mm") + ". Ürün ve sipariş için kendi ekranlarını kullan.";
                _lblDurum.ForeColor = Tema.Basarili;
            }
        }
        catch (Exception hata)
        {
            _lblDurum.Text = "Hata: " + hata.Message;
            _lblDurum.ForeColor = Tema.Hata;
        }
        finally
        {
            AnaForm.IslemSuruyor = false;
            _btnTumunuYenile.Enabled = true;
        }
    }

    // --- Toplam yardımcıları ---

    private static string ToplamMetni(List<ShopierPanel.Api.Modeller.Bakiye> liste)
    {
        List<string> parcalar = new List<string>();
        // A null list is treated as empty, an unparsable amount is kept as raw text by Bicim, and
        // an empty result shows "—".
        foreach (ShopierPanel.Api.Modeller.Bakiye b in liste ?? new List<ShopierPanel.Api.Modeller.Bakiye>())
            parcalar.Add(Bicim(b.Tutar) + " " + b.ParaBirimi);
        return parcalar.Count == 0 ? "—" : string.Join("  ·  ", parcalar.ToArray());
    }

    private static string OdemeToplami(List<ShopierPanel.Api.Modeller.Odeme> liste, string durum, DateTimeOffset? sinir)
    {
        Dictionary<string, decimal> toplam = new Dictionary<string, decimal>(StringComparer.Ordinal);
        foreach (ShopierPanel.Api.Modeller.Odeme o in liste ?? new List<ShopierPanel.Api.Modeller.Odeme>())
        {
            // The status must match exactly under ordinal comparison; when a cutoff is given,
            // records without a date are dropped rather than counted.
            if (o.Durum != durum) continue;
            if (sinir.HasValue && (!o.Tarih.HasValue || o.Tarih.Value < sinir.Value)) continue;
            if (!Sayiya(o.Tutar, out decimal tutar)) continue;
            // Amounts are summed per currency, and a missing currency is grouped under an empty
            // key. For example, paid TRY records of 100 and 50.5 plus one of USD 20 give "150,50
            // TRY  ·  20,00 USD".
            Topla(toplam, o.ParaBirimi ?? "", tutar);
        }
        return SozlukMetni(toplam);
    }

    private static string IadeToplami(List<ShopierPanel.Api.Modeller.Iade> liste, string durum, DateTimeOffset? sinir)
    {
        Dictionary<string, decimal> toplam = new Dictionary<string, decimal>(StringComparer.Ordinal);
        foreach (ShopierPanel.Api.Modeller.Iade i in liste ?? new List<ShopierPanel.Api.Modeller.Iade>())
        {
            // Same filtering as OdemeToplami, using the refund date and the Toplam amount.
            if (i.Durum != durum) continue;
            if (sinir.HasValue && (!i.IadeTarihi.HasValue || i.IadeTarihi.Value < sinir.Value)) continue;
            if (!Sayiya(i.Toplam, out decimal tutar)) continue;
            Topla(toplam, i.ParaBirimi ?? "", tutar);
        }
        return SozlukMetni(toplam);
    }

    private static void Topla(Dictionary<string, decimal> hedef, string paraBirimi, decimal tutar)
    {
        // The first amount for a currency starts its sum, and later ones add to it.
        hedef[paraBirimi] = hedef.TryGetValue(paraBirimi, out decimal onceki) ? onceki + tutar : tutar;
    }

    private static string SozlukMetni(Dictionary<string, decimal> toplam)
    {
        // With no matching records the card shows "0,00" without a currency code.
        if (toplam.Count == 0) return "0,00";
        List<string> parcalar = new List<string>();
        foreach (KeyValuePair<string, decimal> k in toplam)
            parcalar.Add(k.Value.ToString("N2", new System.Globalization.CultureInfo("tr-TR")) + " " + k.Key);
        return string.Join("  ·  ", parcalar.ToArray());
    }

    private static string Bicim(string ham)
    {
        return Sayiya(ham, out decimal sonuc)
            ? sonuc.ToString("N2", new System.Globalization.CultureInfo("tr-TR"))
            : (ham ?? "—");
    }

    private static bool Sayiya(string ham, out decimal sonuc)
    {
        // The out value is set before the early return because C# requires it on every path, so a
        // false result always leaves 0.
        sonuc = 0m;
        if (string.IsNullOrWhiteSpace(ham)) return false;
        // Same comma-to-dot rule as the refund form, so "12,5" and "12.5" both parse to 12.5.
        return decimal.TryParse(ham.Replace(',', '.'),
                                System.Globalization.NumberStyles.Any,
                                System.Globalization.CultureInfo.InvariantCulture,
                                out sonuc);
    }
}
