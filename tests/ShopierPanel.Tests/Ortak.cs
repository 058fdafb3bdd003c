/*
 * Shared by the tests: they run one at a time, since the program keeps its settings, session and
 * licence gate in static members. Each test opens its own profile, so mirrors don't mix.
 * StubOturumu starts the stub API server with the example data on a free port, points the
 * program's settings at it and opens a session the way Ayarlar's "Bağlan" does.
 */
using System;
using System.IO;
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
}
