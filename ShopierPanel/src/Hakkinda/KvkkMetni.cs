/*
 * Holds the privacy notice as an HTML text together with four constants: a version number, a
 * title, and two settings key strings for the accepted version and its time. Html returns the
 * whole notice as one verbatim string with the version number joined into its closing line, so the
 * text shown always names the current value of Surum. Nothing here reads or writes settings; the
 * key strings are only names that other code passes to the settings store.
 */
namespace ShopierPanel.Hakkinda
{
    /// <summary>Aydınlatma Metni. Metin değişince Surum artırılır; onay süresi
    /// bitmez, sürüm kıyaslanır ve kullanıcıdan yeniden onay alınır.</summary>
    public static class KvkkMetni
    {
        /// <summary>
        /// Being a const, this value is copied at compile time into every place that reads it. The
        /// same number appears in the notice's footer through the concatenation in Html.
        /// </summary>
        public const int Surum = 1;
        /// <summary>
        /// This title matches the h2 heading inside Html by hand only; changing one does not change
        /// the other.
        /// </summary>
        public const string Baslik = "Kişisel Verilerin Korunması Hakkında Aydınlatma";
        /// <summary>
        /// These key strings differ from SozlesmeMetni's, so the two acceptances are kept under
        /// separate settings.
        /// </summary>
        public const string OnayAnahtari = "kvkk_onay_surum";
        public const string OnayZamaniAnahtari = "kvkk_onay_zaman";

        public static string Html()
        {
            // A verbatim string: "" stands for one quote mark inside the HTML attributes. Surum is
            // joined in near the end, so the text is built anew on each call rather than held as
            // one constant.
            return @"
<h2>Kişisel Verilerin Korunması Hakkında Aydınlatma</h2>

<p>Bu metin, ShopierPanel uygulamasını kullanırken hangi verilerin nerede
tutulduğunu ve nereye gönderildiğini açıklar. 6698 sayılı Kişisel Verilerin
Korunması Kanunu kapsamında hazırlanmıştır.</p>

<h3>1. Bu bilgisayarda kalan veriler</h3>

<p>Aşağıdaki veriler <strong>yalnızca bu bilgisayarda</strong> tutulur, hiçbir
sunucuya gönderilmez:</p>

<ul>
  <li><strong>Shopier kişisel erişim anahtarın.</strong> Windows kullanıcı
      hesabına bağlı şifrelemeyle saklanır. Başka bir kullanıcı hesabından
      veya başka bir bilgisayardan okunamaz. İstersen Ayarlar bölümünden
      silebilirsin.</li>
  <li><strong>Ürün, sipariş, varyasyon ve finansal veri aynası.</strong>
      Shopier'den çekilen kayıtların yerel kopyası. Uygulamayı hızlandırmak
      ve çevrimdışı çalışmak için tutulur.</li>
  <li><strong>Uygulama ayarları ve işlem kayıtları.</strong></li>
</ul>

<p>Bu verilerin tamamı, uygulama veri klasörü silindiğinde ortadan kalkar.
Klasörün yolunu Ayarlar bölümünden görebilirsin.</p>

<h3>2. Lisans sunucusuna gönderilen veriler</h3>

<p>Lisans doğrulaması ve kullanım takibi için aşağıdaki veriler
<strong>kendi sunucumuza</strong> gönderilir ve yalnızca lisans
işleyişi için kullanılır:</p>

<ul>
  <li><strong>Dükkan bilgileri:</strong> Shopier hesap kimliği, dükkan adı,
      kısa ad.</li>
  <li><strong>İletişim bilgileri:</strong> Shopier hesabına kayıtlı ad soyad,
      e-posta adresi ve telefon numarası. Bu bilgiler Shopier API'sinden
      alınır ve hesap eşleştirmesi ile destek iletişimi için kullanılır.</li>
  <li><strong>Üyelik tipi:</strong> bireysel veya kurumsal.</li>
  <li><strong>Cihaz işareti:</strong> bilgisayar adı, Windows kullanıcı adı ve
      anakart seri numarasından üretilen <strong>tek yönlü özet</strong>.
      Özetten bu bilgiler geri elde edilemez. Aynı cihazdan kaç dükkan kaydı
      geldiğini görmek için kullanılır.</li>
  <li><strong>Sürüm ve işletim sistemi bilgisi.</strong></li>
  <li><strong>Kullanım sayaçları:</strong> günlük yazma, oluşturulan ürün ve
      yüklenen görsel adedi. Yalnızca sayılardır; hangi ürün veya sipariş
      olduğu gönderilmez.</li>
</ul>

<p>Bu sunucu tarafımızca işletilir. Verileriniz <strong>üçüncü taraflarla
paylaşılmaz</strong>, reklam veya analiz amacıyla kullanılmaz. Sunucunun
bulunduğu adresi ve teknik ayrıntıları aşağıdaki iletişim adresinden
öğrenebilirsiniz.</p>

<p><strong>Gönderilmeyenler:</strong> Shopier erişim anahtarın, müşteri
bilgileri, sipariş içerikleri, adresler, ürün açıklamaları ve fiyatlar lisans
sunucusuna <strong>hiçbir şekilde</strong> gönderilmez.</p>

<h3>3. Görsel yükleme sunucusu</h3>

<p>Ürün görseli yüklediğinde dosya geçici olarak
<strong>kendi sunucumuza</strong> yüklenir. Shopier
görseli kendi sunucusuna kopyaladıktan sonra bizdeki kopya silinir.</p>

<p>Bu işlem yalnızca sen görsel yüklediğinde olur; kendiliğinden hiçbir dosya
gönderilmez.</p>

<h3>4. Verilerin saklanma süresi</h3>

<ul>
  <li>Yerel veriler: sen silene kadar.</li>
  <li>Lisans kayıtları: hesap açık kaldığı sürece.</li>
  <li>Yüklenen görseller: Shopier kopyalayınca silinir; kopyalanmayan
      dosyalar 30 gün sonra taranarak temizlenir.</li>
</ul>

<h3>5. Haklarınız</h3>

<p>KVKK kapsamında verilerinize erişme, düzeltilmesini veya silinmesini
isteme, işlenmesine itiraz etme ve aktarıldığı yerleri öğrenme hakkınız
bulunur. Bu haklarınızı kullanmak için aşağıdaki adresten iletişime
geçebilirsiniz.</p>

<h3>6. İletişim</h3>

<p>
  Örnek Geliştirici<br>
  E-posta: <a href=""mailto:iletisim@gelistirici.example"">iletisim@gelistirici.example</a><br>
  Karaman, Türkiye
</p>

<hr>

<p><em>Bu metin sürüm " + Surum + @" olarak yayımlanmıştır. Metin değişirse
onayınız yeniden istenir.</em></p>
";
        }
    }
}
