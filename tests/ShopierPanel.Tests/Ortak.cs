/*
 * Shared by the tests: they run one at a time, since the program keeps its settings, session and
 * licence gate in static members. Each test opens its own profile, so mirrors don't mix.
 * StubOturumu starts the stub API server with the example data on a free port, points the
 * program's settings at it and opens a session the way Ayarlar's "Bağlan" does.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using ShopierPanel.Ayarlar;
using ShopierPanel.Veri;
using ShopierStub;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ShopierPanel.Tests
{
    internal static class Ortak
    {
        public const string Token = "test-token";

        public static string YeniProfil()
        {
            return "test-" + Guid.NewGuid().ToString("N").Substring(0, 8);
        }

        public static Veritabani YeniDb()
        {
            return new Veritabani(YeniProfil());
        }
    }

    internal sealed class StubOturumu : IDisposable
    {
        public StubSunucu Sunucu { get; }
        public Oturum Oturum { get; }

        public StubOturumu()
        {
            string veri = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ornek-veri.json");
            Sunucu = StubSunucu.Baslat(YerelDinleyici.BosPort(), Ortak.Token, veri);
            var api = AyarServisi.Ornek.Ayar.Api;
            api.TemelAdres = Sunucu.Adres;
            api.IsteklerArasiMs = 0;
            api.EnFazlaTekrar = 0;
            string hata = Oturum.AcAsync(Ortak.Token, Ortak.YeniProfil()).Result;
            Assert.Null(hata);
            Oturum = Oturum.Etkin;
        }

        public void Dispose()
        {
            Oturum.Kapat();
            Sunucu.Dispose();
        }
    }

    /// <summary>Formların özel alan ve metotlarına erişim, mesaj döngüsünü döndürerek bekleme.</summary>
    internal static partial class FormYardimi
    {
        private const BindingFlags Bayrak = BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance | BindingFlags.Static;

        public static T Alan<T>(object nesne, string ad)
        {
            return (T)nesne.GetType().GetField(ad, Bayrak).GetValue(nesne);
        }

        public static object Cagir(object nesne, string ad, params object[] argumanlar)
        {
            try { return nesne.GetType().GetMethod(ad, Bayrak).Invoke(nesne, argumanlar); }
            catch (TargetInvocationException e) { ExceptionDispatchInfo.Capture(e.InnerException).Throw(); throw; }
        }

        /// <summary>
        /// Metodu çağırır; async ise formun await'leri mesaj döngüsüne döndüğü için görev bitene
        /// kadar döngüyü döndürür.
        /// </summary>
        public static void CagirBekle(object nesne, string ad, params object[] argumanlar)
        {
            Bekle(Cagir(nesne, ad, argumanlar));
        }

        public static void Bekle(object gorev)
        {
            var g = gorev as Task;
            if (g == null) return;
            Bekle(() => g.IsCompleted);
            g.GetAwaiter().GetResult();
        }

        public static T Bekle<T>(Task<T> gorev)
        {
            Bekle((object)gorev);
            return gorev.Result;
        }

        /// <summary>Görünmeyen bir düğmenin Click olayını kullanıcı basmış gibi tetikler.</summary>
        public static void Tikla(Control dugme)
        {
            Cagir(dugme, "OnClick", EventArgs.Empty);
        }

        public static void Bekle(Func<bool> kosul)
        {
            var sure = Stopwatch.StartNew();
            while (!kosul())
            {
                Assert.True(sure.Elapsed < TimeSpan.FromSeconds(30), "Beklenen durum gelmedi.");
                Application.DoEvents();
                Thread.Sleep(5);
            }
        }

        /// <summary>
        /// Başlığı verilen önekle başlayan pencere açılınca (ShowDialog içindeyken) işlemi bir kez
        /// üzerinde çalıştırır.
        /// </summary>
        public static IDisposable PencereyiYanitla(string baslikOneki, Action<Form> islem)
        {
            var saat = new System.Windows.Forms.Timer { Interval = 30 };
            saat.Tick += (s, e) =>
            {
                foreach (Form acik in Application.OpenForms)
                {
                    if (!acik.Visible || !acik.Text.StartsWith(baslikOneki, StringComparison.Ordinal)) continue;
                    saat.Stop();
                    islem(acik);
                    return;
                }
            };
            saat.Start();
            return saat;
        }

        /// <summary>UiYardimci.MetinSor penceresini verilen metinle "Tamam"lar.</summary>
        public static IDisposable MetinYanitla(string pencereBasligi, string yanit)
        {
            return PencereyiYanitla(pencereBasligi, pencere =>
            {
                foreach (Control k in pencere.Controls)
                    if (k is TextBox) k.Text = yanit;
                pencere.DialogResult = DialogResult.OK;
            });
        }
    }
}
