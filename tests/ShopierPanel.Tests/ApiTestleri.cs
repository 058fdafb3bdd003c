/*
 * Checks that opening a StubOturumu session yields the server's account id, a non-empty shop name
 * and the shop owner's contact details.
 */
using System.Linq;
using ShopierPanel.Api;
using ShopierPanel.Ayarlar;
using Xunit;

namespace ShopierPanel.Tests
{
    public class ApiTestleri
    {
        [Fact]
        public void BaglaninincaHesapVeDukkanBilgisiOkunur()
        {
            using (var s = new StubOturumu())
            {
                Assert.Equal(s.Sunucu.HesapKimligi, s.Oturum.HesapKimligi);
                Assert.False(string.IsNullOrEmpty(s.Oturum.DukkanAdi));
                Assert.NotNull(s.Oturum.DukkanSahibi.Iletisim);
            }
        }
    }
}
