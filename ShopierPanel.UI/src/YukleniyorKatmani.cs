/*
 * Shows a full-size panel that starts hidden and, once shown, sits above its parent's other
 * controls. A centred card holds an icon, a title, a sub-line, a progress bar and an optional
 * cancel button. The icon is an embedded animated GIF or, when that resource can't be loaded, a
 * twelve-spoke spinner redrawn by a timer. Goster resets and shows the panel, Bildir and Yuzde
 * update it through UiYardimci.Guvenli, and Gizle stops the timer and hides it. Clicking cancel
 * raises IptalIstendi once, until the next Goster.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Reflection;
using System.Windows.Forms;

namespace ShopierPanel.UI
{
	// Form üzerini kaplayan, animasyonlu bekleme göstergesi.
	// Arayüz donuyor hissi vermesin diye işlem sürerken butonlar yerine bu görünür;
	// işlem bitince Gizle ile önceki hâle döner.
	public class YukleniyorKatmani : Panel
	{
		/// <summary>
		/// This must match the manifest name of the embedded GIF; if it doesn't, SimgeyiYukle
		/// returns null and the drawn spinner is used.
		/// </summary>
		private const string KaynakAdi = "ShopierPanel.UI.Varliklar.yukleniyor.gif";

		private PictureBox _simge;
		private Label _lblBaslik, _lblAlt;
		private ProgressBar _cubuk;
		private Button _btnIptal;
		/// <summary>
		/// Spinner phase in degrees, stepped by 30 per tick, so it cycles from 0 to 330.
		/// </summary>
		private int _aci;
		/// <summary>
		/// Exists only in spinner mode, hence the null checks wherever it is started, stopped or
		/// disposed.
		/// </summary>
		private Timer _yedekZamanlayici;
		// GIF dosyası kaynaklara gömülemediyse görünmeyecek bir animasyon yerine çizilen bir sembol kullanılır.

		// İşlem sırasında kullanıcı iptale bastığında tetiklenir.
		public event EventHandler IptalIstendi;

		public YukleniyorKatmani()
		{
			Dock = DockStyle.Fill;
			Visible = false;
			BackColor = Color.FromArgb(246, 247, 249);
			KurYerlesim();
		}

		private void KurYerlesim()
		{
			var ortala = new TableLayoutPanel
			{
				Dock = DockStyle.Fill,
				ColumnCount = 1,
				RowCount = 1,
				BackColor = Color.Transparent
			};

			// Anchor None inside the single TableLayoutPanel cell keeps the card centred as the
			// overlay resizes.
			var kutu = new Panel
			{
				Anchor = AnchorStyles.None,
				Size = new Size(360, 220),
				BackColor = Tema.Kart
			};
			kutu.Paint += delegate(object s, PaintEventArgs e)
			{
				using (var kalem = new Pen(Tema.Cizgi))
				{
					e.Graphics.DrawRectangle(kalem, 0, 0, kutu.Width - 1, kutu.Height - 1);
				}
			};

			_simge = new PictureBox
			{
				Size = new Size(64, 64),
				Location = new Point(148, 24),
				SizeMode = PictureBoxSizeMode.CenterImage,
				BackColor = Tema.Kart
			};
			var gelenGorsel = SimgeyiYukle();
			if (gelenGorsel != null)
			{
				_simge.Image = gelenGorsel;
			}
			else
			{
				_simge.Paint += delegate(object s, PaintEventArgs e) { YedekSimgeCiz(e.Graphics); };
				_yedekZamanlayici = new Timer { Interval = 80 };
				// At 80 ms per 30-degree step, the brightest spoke goes round once every 12 ticks,
				// about a second.
				_yedekZamanlayici.Tick += delegate { _aci = (_aci + 30) % 360; _simge.Invalidate(); };
			}

			_lblBaslik = new Label
			{
				Text = "Yükleniyor...",
				AutoSize = false,
				Location = new Point(20, 100),
				Size = new Size(320, 24),
				TextAlign = ContentAlignment.MiddleCenter,
				Font = new Font("Segoe UI", 11, FontStyle.Bold),
				ForeColor = Tema.Yazi
			};

			_lblAlt = new Label
			{
				Text = "",
				AutoSize = false,
				Location = new Point(20, 126),
				Size = new Size(320, 34),
				TextAlign = ContentAlignment.MiddleCenter,
				Font = Tema.Normal,
				ForeColor = Tema.YaziSolgun
			};

			_cubuk = new ProgressBar
			{
				Location = new Point(40, 164),
				Size = new Size(280, 6),
				Maximum = 100,
				Style = ProgressBarStyle.Marquee,
				MarqueeAnimationSpeed = 30
			};

			_btnIptal = Tema.IkincilDugme("İptal", 100, 26);
			_btnIptal.Location = new Point(130, 180);
			_btnIptal.Visible = false;
			_btnIptal.Click += delegate
			{
				// Disabling the button stops repeated requests; Goster enables it again.
				_btnIptal.Enabled = false;
				_lblAlt.Text = "İptal ediliyor...";
				// The local copy keeps the call working if the last handler is removed between the
				// null check and the call.
				var istek = IptalIstendi;
				if (istek != null) istek(this, EventArgs.Empty);
			};

			kutu.Controls.AddRange(new Control[] { _simge, _lblBaslik, _lblAlt, _cubuk, _btnIptal });
			ortala.Controls.Add(kutu, 0, 0);
			Controls.Add(ortala);
		}

		private static Image SimgeyiYukle()
		{
			try
			{
				using (var akim = Assembly.GetExecutingAssembly().GetManifestResourceStream(KaynakAdi))
				{
					if (akim == null) return null;
					// Image.FromStream gönderilen akımı görsel süresince elde tutar.
					// Akımı ayrı kopyalamak kaynak akımının kapatılmasını güvenli yapar.
					var kopya = new System.IO.MemoryStream();
					akim.CopyTo(kopya);
					kopya.Position = 0;
					return Image.FromStream(kopya);
				}
			}
			catch (Exception) { return null; }
		}

		private void YedekSimgeCiz(Graphics g)
		{
			g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
			var merkez = new PointF(32, 32);
			const int adet = 12;
			for (var i = 0; i < adet; i++)
			{
				// Spokes fade by their angular distance behind the current phase. With _aci at 30,
				// spoke 1 has a difference of 0 and alpha 255, while spoke 0 has 330 and alpha 57.
				var fark = (i * 360 / adet - _aci + 360) % 360;
				var alfa = 40 + 215 * (360 - fark) / 360;
				// Shifting by a quarter turn puts spoke 0 at the top; each spoke runs from radius
				// 12 to 26 around the centre of the 64-pixel box.
				var aci = 2 * Math.PI * i / adet - Math.PI / 2;
				var ic = 12f;
				var dis = 26f;
				var p1 = new PointF(merkez.X + (float)(Math.Cos(aci) * ic), merkez.Y + (float)(Math.Sin(aci) * ic));
				var p2 = new PointF(merkez.X + (float)(Math.Cos(aci) * dis), merkez.Y + (float)(Math.Sin(aci) * dis));
				using (var kalem = new Pen(Color.FromArgb(alfa, 37, 99, 235), 5))
				{
					kalem.StartCap = System.Drawing.Drawing2D.LineCap.Round;
					kalem.EndCap = System.Drawing.Drawing2D.LineCap.Round;
					g.DrawLine(kalem, p1, p2);
				}
			}
		}

		// İşlem başlamadan çağrılır: başlık ve alt metin verilir.
		public void Goster(string baslik, string altMetin = "", bool iptalEdilebilir = false)
		{
			_lblBaslik.Text = baslik ?? "Yükleniyor...";
			_lblAlt.Text = altMetin ?? "";
			_btnIptal.Visible = iptalEdilebilir;
			_btnIptal.Enabled = true;
			// The bar returns to the moving style here, because Yuzde switches it to Continuous
			// and it would otherwise keep the last percentage.
			_cubuk.Style = ProgressBarStyle.Marquee;
			if (_yedekZamanlayici != null) _yedekZamanlayici.Start();
			Visible = true;
			BringToFront();
		}

		// İşlem sürerken durum değiştiğinde çağrılır; güncelleme arayüz iş parçacığında yapılır.
		public void Bildir(string altMetin)
		{
			UiYardimci.Guvenli(this, delegate { _lblAlt.Text = altMetin ?? ""; });
		}

		// Belirli bir işlem yüzdesini gösterir.
		public void Yuzde(int deger)
		{
			UiYardimci.Guvenli(this, delegate
			{
				if (_cubuk.Style != ProgressBarStyle.Continuous) _cubuk.Style = ProgressBarStyle.Continuous;
				// Values are clamped to the bar's 0–100 range: 150 shows a full bar and -5 an
				// empty one.
				_cubuk.Value = Math.Max(0, Math.Min(100, deger));
			});
		}

		public void Gizle()
		{
			UiYardimci.Guvenli(this, delegate
			{
				if (_yedekZamanlayici != null) _yedekZamanlayici.Stop();
				Visible = false;
			});
		}

		protected override void Dispose(bool eldenCikar)
		{
			// Only the timer needs explicit disposal here; the child controls are disposed by the
			// base dispose.
			if (eldenCikar && _yedekZamanlayici != null)
			{
				_yedekZamanlayici.Stop();
				_yedekZamanlayici.Dispose();
				_yedekZamanlayici = null;
			}
			base.Dispose(eldenCikar);
		}
	}
}
