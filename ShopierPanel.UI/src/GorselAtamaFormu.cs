/*
 * Lets the user attach up to five picture paths to each new product row before upload. Each row's
 * Gorseller list is edited in place, and the grid is redrawn after every change. Three routes feed
 * the same lists: the file dialog and drag and drop both go through Ekle for the selected rows,
 * while folder matching parses names such as 12-3.jpg and replaces the lists of matching rows.
 * Doldur rebuilds every grid row from the data, tags it with its item, refreshes the summary and
 * buttons, and starts thumbnail loading. Onayla closes with OK only after the limit and
 * missing-picture checks pass.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using ShopierPanel.Excel;
using ShopierPanel.Yukleme;

namespace ShopierPanel.UI
{
	// Yeni oluşturulacak ürünlere görsel atar.
	// Dosya adları satır numarasıyla eşleştirilir: "1.jpg" birinci ürünün kapak görseli,
	// "1-2.jpg" aynı ürünün ikinci görseli.
	public class GorselAtamaFormu : Form
	{
		/// <summary>
		/// Items are edited in place, so changes made here are visible through any other reference
		/// to the same list, even when the dialog is cancelled.
		/// </summary>
		private readonly List<IceAktarmaSatiri> _satirlar;
		private DataGridView _tablo;
		private ImageList _resimler;
		private Button _btnDosya, _btnKlasor, _btnKaldir, _btnTamam;
		private CheckBox _chkYerTutucu;
		private Label _lblOzet, _lblDurum;
		private TextBox _txtKlasor;
		private int _kapakNesli;
		private readonly HashSet<Image> _yerelResimler = new HashSet<Image>();

		public GorselAtamaFormu(List<IceAktarmaSatiri> yeniSatirlar)
		{
			// A null list becomes empty, so the grid shows no rows and the title reads 0.
			_satirlar = yeniSatirlar ?? new List<IceAktarmaSatiri>();
			Text = "Görsel atama — " + _satirlar.Count + " yeni ürün";
			StartPosition = FormStartPosition.CenterParent;
			ClientSize = new Size(1000, 620);
			MinimumSize = new Size(940, 540);
			MaximizeBox = false;
			BackColor = Tema.Zemin;
			Font = Tema.Normal;
			// The layout must be built before Doldur, which writes to the grid, labels and buttons
			// created there.
			KurYerlesim();
			Tema.Uygula(this);
			Doldur();
		}

		private void KurYerlesim()
		{
			var ust = new Panel { Dock = DockStyle.Top, Height = 132, BackColor = Tema.Kart };
			ust.Paint += delegate(object s, PaintEventArgs e)
			{
				using (var kalem = new Pen(Tema.Cizgi))
				{
					e.Graphics.DrawLine(kalem, 0, ust.Height - 1, ust.Width, ust.Height - 1);
				}
			};
			ust.Controls.Add(new Label { Text = "Shopier görselsiz ürün kabul etmiyor. Her yeni ürün için en az bir görsel gerekiyor.", AutoSize = false, Location = new Point(16, 10), Size = new Size(960, 18), ForeColor = Tema.YaziSolgun });
			ust.Controls.Add(new Label { Text = "Görsel klasörü", AutoSize = true, Location = new Point(16, 36), Font = Tema.Kucuk, ForeColor = Tema.YaziSolgun });
			_txtKlasor = new TextBox { Location = new Point(16, 54), Width = 520, ReadOnly = true, BorderStyle = BorderStyle.FixedSingle, BackColor = Color.FromArgb(250, 251, 253) };
			ust.Controls.Add(_txtKlasor);
			_btnKlasor = Tema.IkincilDugme("Klasör seç ve eşleştir", 180, 26);
			_btnKlasor.Location = new Point(544, 53);
			_btnKlasor.Click += delegate { KlasordenEslestir(); };
			ust.Controls.Add(_btnKlasor);
			ust.Controls.Add(new Label { Text = "Dosya adları satır numarasıyla eşleştirilir: 1.jpg birinci ürünün kapak görseli, 1-2.jpg ikinci görseli.", AutoSize = false, Location = new Point(16, 82), Size = new Size(700, 18), Font = Tema.Kucuk, ForeColor = Tema.YaziSolgun });

			_chkYerTutucu = new CheckBox { Text = "Görseli olmayan ürünler için yer tutucu kullan ve gizli yükle", AutoSize = true, Location = new Point(16, 104), Checked = false };
			_chkYerTutucu.CheckedChanged += delegate
			{
				// Ticking applies the flag to every row at once, overwriting each row's own value,
				// then redraws so the status column follows.
				foreach (var satir in _satirlar) satir.YerTutucuKullan = _chkYerTutucu.Checked;
				Doldur();
			};
			ust.Controls.Add(_chkYerTutucu);
			_lblOzet = new Label { Text = "", AutoSize = false, Location = new Point(560, 104), Size = new Size(420, 20), TextAlign = ContentAlignment.MiddleRight, Font = Tema.Kalin, ForeColor = Tema.Yazi };
			ust.Controls.Add(_lblOzet);

			var alt = new Panel { Dock = DockStyle.Bottom, Height = 56, BackColor = Tema.Kart };
			alt.Paint += delegate(object s, PaintEventArgs e)
			{
				using (var kalem = new Pen(Tema.Cizgi))
				{
					e.Graphics.DrawLine(kalem, 0, 0, alt.Width, 0);
				}
			};
			_btnDosya = Tema.IkincilDugme("Seçili ürüne dosya ekle", 190, 32);
			_btnDosya.Location = new Point(16, 12);
			_btnDosya.Click += delegate { DosyaEkle(); };
			_btnKaldir = Tema.TehlikeDugme("Görselleri kaldır", 150, 32);
			_btnKaldir.Location = new Point(214, 12);
			_btnKaldir.Click += delegate { GorselleriKaldir(); };
			_btnTamam = Tema.BirincilDugme("Tamam", 120, 32);
			_btnTamam.Location = new Point(378, 12);
			_btnTamam.Click += delegate { Onayla(); };
			var btnIptal = Tema.IkincilDugme("Vazgeç", 100, 32);
			btnIptal.Location = new Point(506, 12);
			btnIptal.DialogResult = DialogResult.Cancel;
			_lblDurum = new Label { Text = "", AutoSize = false, Location = new Point(620, 18), Size = new Size(360, 20), Font = Tema.Kucuk, ForeColor = Tema.YaziSolgun };
			alt.Controls.AddRange(new Control[] { _btnDosya, _btnKaldir, _btnTamam, btnIptal, _lblDurum });

			var govde = new Panel { Dock = DockStyle.Fill, Padding = new Padding(12) };
			_resimler = new ImageList { ImageSize = new Size(64, 64), ColorDepth = ColorDepth.Depth32Bit };
			_tablo = new DataGridView
			{
				Dock = DockStyle.Fill,
				AllowUserToAddRows = false,
				AllowUserToDeleteRows = false,
				ReadOnly = true,
				RowHeadersVisible = false,
				SelectionMode = DataGridViewSelectionMode.FullRowSelect,
				MultiSelect = true,
				AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill,
				AllowDrop = true
			};
			_tablo.Columns.Add(new DataGridViewTextBoxColumn { Name = "satir", HeaderText = "Satır", FillWeight = 8 });
			_tablo.Columns.Add(new DataGridViewTextBoxColumn { Name = "baslik", HeaderText = "Ürün", FillWeight = 34 });
			_tablo.Columns.Add(new DataGridViewImageColumn { Name = "kapak", HeaderText = "Kapak", FillWeight = 12, ImageLayout = DataGridViewImageCellLayout.Zoom });
			_tablo.Columns.Add(new DataGridViewTextBoxColumn { Name = "gorsel", HeaderText = "Görseller", FillWeight = 30 });
			_tablo.Columns.Add(new DataGridViewTextBoxColumn { Name = "durum", HeaderText = "Durum", FillWeight = 16 });
			_tablo.RowTemplate.Height = 70;
			Tema.Izgara(_tablo);
			_tablo.DragEnter += delegate(object s, DragEventArgs e)
			{
				// Only file drops get the Copy effect; for anything else the effect is None and
				// DragDrop is not raised.
				e.Effect = e.Data.GetDataPresent(DataFormats.FileDrop) ? DragDropEffects.Copy : DragDropEffects.None;
			};
			// Dropped files go to the selected rows, not to the row under the cursor.
			_tablo.DragDrop += delegate(object s, DragEventArgs e) { SuruklenenleriEkle(e); };
			_tablo.SelectionChanged += delegate { DugmeDurumu(); };
			govde.Controls.Add(_tablo);

			// Docking works from the back of the z-order, so the fill panel, added first, takes
			// only the space left after the top and bottom panels.
			Controls.Add(govde);
			Controls.Add(ust);
			Controls.Add(alt);
			// Escape or the cancel button closes the dialog with Cancel; the OK button has no
			// DialogResult of its own, so closing with OK goes only through Onayla.
			CancelButton = btnIptal;
		}

		private void Doldur()
		{
			// Rows are rebuilt from scratch, which also drops thumbnails; KapaklariYukle at the
			// end fills them again.
			var eskiResimler = new List<Image>();
			foreach (DataGridViewRow eski in _tablo.Rows)
			{
				var eskiResim = eski.Cells["kapak"].Value as Image;
				if (eskiResim != null && _yerelResimler.Remove(eskiResim)) eskiResimler.Add(eskiResim);
			}
			_tablo.Rows.Clear();
			foreach (var eskiResim in eskiResimler) eskiResim.Dispose();
			for (var i = 0; i < _satirlar.Count; i++)
			{
				var satir = _satirlar[i];
				var ozet = satir.Gorseller.Count == 0 ? (satir.YerTutucuKullan ? "(yer tutucu)" : "—") : GorselOzeti(satir.Gorseller);
				string durum;
				// The checks run in order: more than five wins over everything, then any picture
				// means ready, then the placeholder flag. For example, six pictures with the flag
				// set still show the limit error.
				if (satir.Gorseller.Count > 5) durum = "5'ten fazla görsel";
				else if (satir.Gorseller.Count > 0) durum = "hazır";
				else if (satir.YerTutucuKullan) durum = "gizli yüklenecek";
				else durum = "görsel gerekli";
				var satirIndex = _tablo.Rows.Add(satir.ExcelSatirNo, satir.Baslik, null, ozet, durum);
				var tabloSatiri = _tablo.Rows[satirIndex];
				// Tag links each grid row to its data item; the selection, drop and thumbnail code
				// all reach the data through it.
				tabloSatiri.Tag = satir;
				if (satir.Gorseller.Count > 5)
				{
					tabloSatiri.DefaultCellStyle.BackColor = Color.FromArgb(253, 240, 240);
					tabloSatiri.DefaultCellStyle.ForeColor = Tema.Hata;
				}
				else if (satir.Gorseller.Count > 0)
				{
					tabloSatiri.DefaultCellStyle.BackColor = Color.FromArgb(240, 249, 243);
				}
				else if (satir.YerTutucuKullan)
				{
					tabloSatiri.DefaultCellStyle.BackColor = Color.FromArgb(255, 250, 232);
				}
				else
				{
					tabloSatiri.DefaultCellStyle.BackColor = Color.FromArgb(253, 240, 240);
				}
			}
			OzetiGuncelle();
			DugmeDurumu();
			KapaklariYukle();
		}

		private static string GorselOzeti(List<string> gorseller)
		{
			var adlar = new List<string>();
			// At most the first three names are listed; with five pictures the text reads "5
			// görsel: a, b, c …".
			for (var i = 0; i < gorseller.Count && i < 3; i++) adlar.Add(GorselOnbellek.DosyaAdiGoster(gorseller[i]));
			var ozet = gorseller.Count + " görsel: " + string.Join(", ", adlar.ToArray());
			if (gorseller.Count > 3) ozet += " …";
			return ozet;
		}

		/// <summary>
		/// Loads thumbnails one row at a time, in grid order, from each row's first picture: web
		/// addresses go through GorselOnbellek and local paths are read from disk. Any failure
		/// leaves that cell empty.
		/// </summary>
		private async void KapaklariYukle()
		{
			var nesil = ++_kapakNesli;
			for (var i = 0; i < _tablo.Rows.Count; i++)
			{
				var satir = _tablo.Rows[i].Tag as IceAktarmaSatiri;
				if (satir == null || satir.Gorseller.Count == 0) continue;
				var kapak = satir.Gorseller[0];
				Image resim = null;
				var yerel = false;
				try
				{
					if (kapak.StartsWith("http", StringComparison.OrdinalIgnoreCase))
					{
						resim = await GorselOnbellek.KucukResimAsync(kapak, 64);
					}
					else if (System.IO.File.Exists(kapak))
					{
						// Reading all bytes first releases the file before decoding. The decoded
						// image and the stream are disposed once Kucult has drawn a separate
						// bitmap from them.
						using (var akim = new System.IO.MemoryStream(System.IO.File.ReadAllBytes(kapak)))
						using (var orijinal = Image.FromStream(akim))
						{
							resim = Kucult(orijinal, 64);
							yerel = true;
						}
					}
				}
				catch (Exception) { resim = null; }
				if (nesil != _kapakNesli)
				{
					if (yerel && resim != null) resim.Dispose();
					break;
				}
				// Each await lets the UI run, so the form may have closed or Doldur may have
				// rebuilt the grid in the meantime. These checks stop writes into a disposed form
				// or past the last row.
				if (!IsDisposed && resim != null)
				{
					if (i >= _tablo.Rows.Count)
					{
						break;
					}
					_tablo.Rows[i].Cells["kapak"].Value = resim;
					if (yerel) _yerelResimler.Add(resim);
				}
			}
		}

		private static Image Kucult(Image kaynak, int enBuyukKenar)
		{
			// The longer side is scaled down to the limit, and smaller pictures keep their size.
			// For example, 200×100 with limit 64 gives ratio 0.32 and a 64×32 result; neither side
			// drops below 1 pixel.
			var en = Math.Max(kaynak.Width, kaynak.Height);
			double oran = en <= enBuyukKenar ? 1 : (double)enBuyukKenar / en;
			var w = Math.Max(1, (int)Math.Round(kaynak.Width * oran));
			var h = Math.Max(1, (int)Math.Round(kaynak.Height * oran));
			var sonuc = new Bitmap(w, h);
			using (var g = Graphics.FromImage(sonuc))
			{
				g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
				// The white fill gives transparent pictures a white background.
				g.Clear(Color.White);
				g.DrawImage(kaynak, 0, 0, w, h);
			}
			return sonuc;
		}

		private void OzetiGuncelle()
		{
			var tamam = 0;
			var eksik = 0;
			var asiri = 0;
			foreach (var satir in _satirlar)
			{
				// Rows over five count only as limit breaches; the others count as ready when
				// GorselTamam holds, and as waiting otherwise.
				if (satir.Gorseller.Count > 5) asiri++;
				else if (satir.GorselTamam()) tamam++;
				else eksik++;
			}
			_lblOzet.Text = tamam + " / " + _satirlar.Count + " ürün hazır" + (eksik > 0 ? "  ·  " + eksik + " görsel bekliyor" : "") + (asiri > 0 ? "  ·  " + asiri + " sınır aşımı" : "");
			// Any waiting or over-limit row turns the summary to the warning colour.
			_lblOzet.ForeColor = eksik > 0 || asiri > 0 ? Tema.Uyari : Tema.Basarili;
		}

		private void DugmeDurumu()
		{
			// The add and remove buttons need at least one selected row; both SelectionChanged and
			// every Doldur refresh this.
			var seciliVar = _tablo.SelectedRows.Count > 0;
			_btnDosya.Enabled = seciliVar;
			_btnKaldir.Enabled = seciliVar;
		}

		private void DosyaEkle()
		{
			if (_tablo.SelectedRows.Count == 0) return;
			using (var diyalog = new OpenFileDialog())
			{
				diyalog.Title = "Görselleri seç";
				diyalog.Filter = "Görsel dosyaları (*.jpg;*.jpeg;*.png;*.bmp)|*.jpg;*.jpeg;*.png;*.bmp";
				diyalog.Multiselect = true;
				if (diyalog.ShowDialog(this) != DialogResult.OK) return;
				// The same chosen files go to every selected row.
				Ekle(SeciliSatirlar(), diyalog.FileNames);
			}
		}

		private void SuruklenenleriEkle(DragEventArgs e)
		{
			var dosyalar = e.Data.GetData(DataFormats.FileDrop) as string[];
			if (dosyalar == null || dosyalar.Length == 0) return;
			var hedefler = SeciliSatirlar();
			if (hedefler.Count == 0)
			{
				Durum("Önce ürün satırı seç, sonra dosyaları bırak.", "uyari");
				return;
			}
			Ekle(hedefler, dosyalar);
		}

		private List<IceAktarmaSatiri> SeciliSatirlar()
		{
			var sonuc = new List<IceAktarmaSatiri>();
			foreach (DataGridViewRow satir in _tablo.SelectedRows)
			{
				var veri = satir.Tag as IceAktarmaSatiri;
				if (veri != null) sonuc.Add(veri);
			}
			return sonuc;
		}

		/// <summary>
		/// Each selected row is offered every file. The checks run in order: wrong extension,
		/// missing file, already in the list, then the five cap; a duplicate is skipped silently
		/// without being counted. Example: two rows with four pictures each and two new files gain
		/// one picture each, and two files are skipped in total.
		/// </summary>
		private void Ekle(List<IceAktarmaSatiri> hedefler, string[] dosyalar)
		{
			var eklenen = 0;
			var atlanan = 0;
			foreach (var satir in hedefler)
			{
				foreach (var dosya in dosyalar)
				{
					if (!GorselYukleyici.UzantiUygun(dosya)) { atlanan++; continue; }
					if (!System.IO.File.Exists(dosya)) { atlanan++; continue; }
					if (satir.Gorseller.Contains(dosya)) continue;
					if (satir.Gorseller.Count >= 5)
					{
						atlanan++;
						continue;
					}
					satir.Gorseller.Add(dosya);
					eklenen++;
				}
			}
			Doldur();
			Durum(eklenen + " görsel eklendi" + (atlanan > 0 ? ", " + atlanan + " atlandı (uzantı veya 5 sınırı)" : "."), atlanan > 0 ? "uyari" : "basarili");
		}

		private void GorselleriKaldir()
		{
			// Cleared rows show as hidden uploads when the placeholder box is ticked, and as
			// needing a picture otherwise.
			foreach (var satir in SeciliSatirlar()) satir.Gorseller.Clear();
			Doldur();
			Durum("Seçili ürünlerin görselleri kaldırıldı.");
		}

		private void KlasordenEslestir()
		{
			using (var klasor = new FolderBrowserDialog())
			{
				klasor.Description = "Görsellerin bulunduğu klasörü seç";
				if (klasor.ShowDialog(this) != DialogResult.OK) return;
				_txtKlasor.Text = klasor.SelectedPath;
			}
			// The path is read back from the text box, which now holds the chosen folder.
			var yol = _txtKlasor.Text;
			List<string> dosyalar;
			try
			{
				// Subfolders are searched too, so 1.jpg in two different subfolders both count for
				// row 1. A folder that cannot be read stops the method here and shows the error.
				dosyalar = new List<string>(System.IO.Directory.GetFiles(yol, "*.*", System.IO.SearchOption.AllDirectories));
			}
			catch (Exception ex)
			{
				Durum("Klasör okunamadı: " + ex.Message, "hata");
				return;
			}

			// Maps a spreadsheet row number to its (order, path) pairs; names that don't parse are
			// ignored.
			var harita = new Dictionary<int, List<KeyValuePair<int, string>>>();
			foreach (var dosya in dosyalar)
			{
				if (!GorselYukleyici.UzantiUygun(dosya)) continue;
				var ad = System.IO.Path.GetFileNameWithoutExtension(dosya);
				int satirNo, sira;
				if (string.IsNullOrEmpty(ad) || !AdiCoz(ad, out satirNo, out sira)) continue;
				List<KeyValuePair<int, string>> liste;
				if (!harita.TryGetValue(satirNo, out liste))
				{
					liste = new List<KeyValuePair<int, string>>();
					harita[satirNo] = liste;
				}
				liste.Add(new KeyValuePair<int, string>(sira, dosya));
			}
			var eslesen = 0;
			var asilan = 0;
			foreach (var satir in _satirlar)
			{
				List<KeyValuePair<int, string>> gruplar;
				// Only rows with at least one matching file are touched, and their old pictures
				// are replaced; rows without a match keep what they had.
				if (!harita.TryGetValue(satir.ExcelSatirNo, out gruplar)) continue;
				// Sorting by order number arranges 3.jpg, 3-3.jpg and 3-2.jpg as 3.jpg, 3-2.jpg,
				// 3-3.jpg, so 3.jpg becomes the cover. Files beyond the fifth are counted as
				// skipped.
				gruplar.Sort(delegate(KeyValuePair<int, string> a, KeyValuePair<int, string> b) { return a.Key.CompareTo(b.Key); });
				satir.Gorseller.Clear();
				foreach (var grup in gruplar)
				{
					if (satir.Gorseller.Count >= 5) { asilan++; continue; }
					satir.Gorseller.Add(grup.Value);
				}
				if (satir.Gorseller.Count > 0) eslesen++;
			}
			Doldur();
			Durum(eslesen + " ürüne görsel atandı" + (asilan > 0 ? ", " + asilan + " dosya 5 sınırı yüzünden atlandı" : "") + ". Eşleşmeyen satırlar boş kaldı.", eslesen == 0 ? "uyari" : "basarili");
		}

		// "1.jpg" → satır 1, sıra 1. "1-2.jpg" veya "1_2.jpg" → satır 1, sıra 2.
		internal static bool AdiCoz(string ad, out int satirNo, out int sira)
		{
			satirNo = 0;
			sira = 1;
			// The whole trimmed name must be digits, optionally followed by - or _ and more
			// digits. "12_3" gives row 12, order 3, while "12-a" or "12 copy" fail. Without a
			// second number the order stays 1.
			var eslesme = System.Text.RegularExpressions.Regex.Match(ad.Trim(), @"^(\d+)(?:[-_](\d+))?$");
			if (!eslesme.Success) return false;
			// A number too large for int fails parsing, which rejects the name.
			if (!int.TryParse(eslesme.Groups[1].Value, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out satirNo)) return false;
			int siraDegeri;
			if (eslesme.Groups[2].Success && int.TryParse(eslesme.Groups[2].Value, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out siraDegeri)) sira = siraDegeri;
			// Row 0, as in "0.jpg" or "0-2.jpg", is rejected.
			return satirNo > 0;
		}

		private void Onayla()
		{
			var eksik = 0;
			var asiri = 0;
			foreach (var satir in _satirlar)
			{
				if (satir.Gorseller.Count > 5) asiri++;
				else if (!satir.GorselTamam()) eksik++;
			}
			// Over-limit rows block closing outright, whatever the missing count.
			if (asiri > 0)
			{
				MessageBox.Show(asiri + " ürüne 5'ten fazla görsel atanmış. Shopier ürün başına en fazla 5 görsel kabul ediyor.", "Sınır aşımı", MessageBoxButtons.OK, MessageBoxIcon.Warning);
				return;
			}
			// Missing pictures only prompt a question, and No is the default button, so pressing
			// Enter keeps the dialog open.
			if (eksik > 0 && MessageBox.Show(eksik + " ürünün görseli yok.\r\n\r\nShopier görselsiz ürün kabul etmiyor; bu ürünler oluşturulmayacak.\r\n\r\nYer tutucu görselle gizli olarak yüklemek istersen üstteki onay kutusunu işaretle.\r\n\r\nGörseli olmayanları atlayıp devam edilsin mi?", "Görseli olmayan ürünler", MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) != DialogResult.Yes)
				return;
			DialogResult = DialogResult.OK;
			Close();
		}

		/// <summary>
		/// tur picks the label colour through Tema.DurumRengi; the calls here pass "uyari",
		/// "basarili", "hata" or nothing.
		/// </summary>
		private void Durum(string mesaj, string tur = "")
		{
			_lblDurum.Text = mesaj;
			_lblDurum.ForeColor = Tema.DurumRengi(tur);
		}
	}
}
