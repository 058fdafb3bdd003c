/*
 * Holds the user agreement as an HTML text together with a version number, a title and two
 * settings key strings, in the same form as KvkkMetni. Html returns the agreement as one verbatim
 * string whose closing line repeats Surum. Its key names use their own prefix, so storing an
 * acceptance of this text never overwrites the stored acceptance of the privacy notice. The
 * agreement's own section on data processing points readers to the privacy notice by its title
 * rather than repeating its content.
 */
namespace ShopierPanel.Hakkinda
{
    /// <summary>Kullanıcı Sözleşmesi. Metin değişince Surum artırılır.</summary>
    public static class SozlesmeMetni
    {
        /// <summary>
        /// Kept separate from KvkkMetni.Surum, so the agreement and the notice can change version
        /// independently. As a const, its value is fixed at compile time wherever it is read.
        /// </summary>
        public const int Surum = 1;
        /// <summary>
        /// This title matches the text's h2 heading by hand only; the two are not linked in code.
        /// </summary>
        public const string Baslik = "Kullanıcı Sözleşmesi";
        /// <summary>
        /// The "sozlesme_" prefix keeps this pair of keys apart from the "kvkk_" keys.
        /// </summary>
        public const string OnayAnahtari = "sozlesme_onay_surum";
        public const string OnayZamaniAnahtari = "sozlesme_onay_zaman";

        public static string Html()
        {
            // "" inside this verbatim string writes one quote mark into the mailto attribute.
            // Surum is joined into the last paragraph, so that line always shows the constant's
            // current value.
            return @"
<h2>Kullanıcı Sözleşmesi</h2>

<p>Bu sözleşme, ShopierPanel uygulamasını kullanmanızın koşullarını belirler.
Uygulamayı kullanarak bu koşulları kabul etmiş olursunuz.</p>

<h3>1. Taraflar</h3>

<p>
  <strong>Geliştirici:</strong> Örnek Geliştirici, Karaman, Türkiye<br>
  <strong>Kullanıcı:</strong> Uygulamayı kuran ve kullanan kişi veya işletme
</p>

<h3>2. Kullanım hakkı</h3>

<p>Uygulamayı, satın aldığınız paketin kapsamı ve süresi boyunca kendi
Shopier mağazanızı yönetmek için kullanabilirsiniz.</p>

<p>Ücretsiz veya deneme kapsamında kullanım, paket kapsamındaki sınırlara
tabidir.</p>

<h3>3. Yapamayacaklarınız</h3>

<ul>
  <li>Uygulamayı çoğaltıp dağıtmak, satmak veya kiralamak</li>
  <li>Lisans denetimlerini devre dışı bırakmak veya aşmaya çalışmak</li>
  <li>Uygulamayı tersine mühendislikle çözüp türev bir ürün üretmek</li>
  <li>Başkasına ait Shopier hesabını sahibinin izni olmadan yönetmek</li>
</ul>

<h3>4. Sizin sorumluluğunuz</h3>

<p><strong>Shopier erişim anahtarınızın güvenliği size aittir.</strong>
Anahtar bu bilgisayarda şifreli saklanır; bilgisayarınıza erişen biri
mağazanıza da erişebilir.</p>

<p><strong>Yaptığınız işlemlerin sonucu size aittir.</strong> Uygulama toplu
fiyat değiştirme, toplu stok güncelleme, ürün silme ve iade başlatma gibi
işlemler yapabilir. Bu işlemler mağazanızda gerçek değişiklik yaratır ve
bir kısmı geri alınamaz.</p>

<p>Toplu işlemlerde uygulama size önizleme ve geri alma imkânı sunar, ancak
son kararı siz verirsiniz.</p>

<h3>5. Garanti ve sorumluluk sınırı</h3>

<p>Uygulama <strong>olduğu gibi</strong> sunulur. Kesintisiz veya hatasız
çalışacağı garanti edilmez.</p>

<p>Geliştirici, uygulamanın kullanımından doğan dolaylı zararlardan,
kâr kaybından ve veri kaybından sorumlu tutulamaz. Doğrudan zararlarda
sorumluluk, son on iki ayda ödediğiniz lisans bedeliyle sınırlıdır.</p>

<p>Bu sınırlama, yürürlükteki tüketici mevzuatının izin verdiği ölçüde
geçerlidir.</p>

<h3>6. Shopier ile ilişki</h3>

<p>Bu uygulama Shopier'in resmî ürünü <strong>değildir</strong> ve Shopier
tarafından onaylanmamıştır. Shopier'in kendi kullanım koşulları ve hizmet
kesintileri bu sözleşmenin dışındadır.</p>

<p>Shopier arayüzünde veya erişim sağlayan araçlarında yapılacak
değişiklikler uygulamanın bazı özelliklerini etkileyebilir.</p>

<h3>7. Satın alma, iade ve cayma hakkı</h3>

<p>Lisans satışı Shopier üzerinden yapılır. Ödeme, fatura, iade ve cayma
hakkı koşulları <strong>satın alma sırasında Shopier tarafından sunulan
bilgilendirme ve sözleşmelere</strong> tabidir.</p>

<p>İade talepleriniz için aşağıdaki iletişim adresinden bize
ulaşabilirsiniz.</p>

<h3>8. Verilerin işlenmesi</h3>

<p>Hangi verilerin nerede tutulduğu ve nereye gönderildiği
<strong>Aydınlatma Metni</strong> bölümünde ayrıntılı olarak
açıklanmıştır.</p>

<h3>9. Sözleşmenin sona ermesi</h3>

<p>Uygulamayı bilgisayarınızdan kaldırarak kullanımı her zaman
sonlandırabilirsiniz.</p>

<p>Bu sözleşmeye aykırı kullanım hâlinde lisansınız askıya alınabilir veya
sona erdirilebilir.</p>

<h3>10. Değişiklikler</h3>

<p>Sözleşme güncellenebilir. Esaslı bir değişiklik olduğunda uygulama
açılışında onayınız yeniden istenir.</p>

<h3>11. Uygulanacak hukuk</h3>

<p>Bu sözleşmeye Türkiye Cumhuriyeti hukuku uygulanır. Uyuşmazlıklarda
Karaman mahkemeleri yetkilidir. Tüketici sıfatını taşıyan kullanıcıların
kanundan doğan başvuru hakları saklıdır.</p>

<h3>12. İletişim</h3>

<p>
  Örnek Geliştirici<br>
  E-posta: <a href=""mailto:iletisim@gelistirici.example"">iletisim@gelistirici.example</a><br>
  Karaman, Türkiye
</p>

<hr>

<p><em>Bu metin sürüm " + Surum + @" olarak yayımlanmıştır.</em></p>
";
        }
    }
}
