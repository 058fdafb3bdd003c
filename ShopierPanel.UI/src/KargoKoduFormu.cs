/*
 * Collects a courier and a shipment type for one order and, on confirmation, exposes their keys
 * through Firma and Tip. Both lists are fixed, allow no typing and start on their first item.
 * "Kodu üret" copies the selected keys and closes the dialog with OK; Vazgeç or Esc close it with
 * Cancel and leave both properties null. The form makes no code itself; it only gathers the
 * choices.
 */
using System.Drawing;
using System.Windows.Forms;

namespace ShopierPanel.UI
{
    /// <summary>
    /// Anlaşmalı kargo etiket kodu üretme formu. Kargo firması ve gönderi tipi seçilir.
    /// </summary>
    public class KargoKoduFormu : Form
    {
        /// <summary>
        /// Holds the option key, such as "yurtici", not the display text; stays null until Uret
        /// runs.
        /// </summary>
        public string Firma { get; private set; }
        /// <summary>
        /// One of "firstShipment", "secondShipment" or "returnShipment" after confirmation.
        /// </summary>
        public string Tip { get; private set; }

        private ComboBox _cmbFirma;
        private ComboBox _cmbTip;

        public KargoKoduFormu(string siparisId)
        {
            // The order id is used only in the window title.
            Text = "Anlaşmalı kargo kodu — sipariş " + siparisId;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterParent;
            MaximizeBox = false;
            MinimizeBox = false;
            ClientSize = new Size(460, 268);
            BackColor = Tema.Zemin;
            Font = Tema.Normal;
            KurYerlesim();
            Tema.Uygula(this);
        }

        private void KurYerlesim()
        {
            var kart = new Panel { Dock = DockStyle.Fill, BackColor = Tema.Kart, Padding = new Padding(16) };
            // Running vertical offset: the courier combo lands at y = 30, its note at 62, the type
            // label at 112, the type combo at 130 and the last note at 164, so the content ends
            // above the 52 px bottom bar.
            int y = 12;
            kart.Controls.Add(new Label { Text = "Kargo firması", AutoSize = true, Location = new Point(16, y), Font = Tema.Kucuk, ForeColor = Tema.YaziSolgun });
            y += 18;
            // DropDownList blocks free text, so the selection is always one of the listed options.
            _cmbFirma = new ComboBox { Location = new Point(16, y), Width = 300, DropDownStyle = ComboBoxStyle.DropDownList, FlatStyle = FlatStyle.Standard };
            _cmbFirma.Items.AddRange(new object[]
            {
                new FiltreSecenek("yurtici", "Yurtiçi Kargo"),
                new FiltreSecenek("mng", "MNG Kargo"),
                new FiltreSecenek("ptt", "PTT Kargo"),
            });
            // Preselects the first courier, so a value is chosen even if the user never opens the
            // list.
            _cmbFirma.SelectedIndex = 0;
            kart.Controls.Add(_cmbFirma);
            y += 32;
            kart.Controls.Add(new Label
            {
                Text = "Anlaşmalı kargo yalnızca bu üç firmayı destekliyor. Diğer firmalarda kod üretilmez; takip numarasını Kargo bilgisi gir ekranından elle yazarsın.",
                AutoSize = false,
                Location = new Point(16, y),
                Size = new Size(410, 44),
                Font = Tema.Kucuk,
                ForeColor = Tema.YaziSolgun,
            });
            y += 50;

            kart.Controls.Add(new Label { Text = "Gönderi tipi", AutoSize = true, Location = new Point(16, y), Font = Tema.Kucuk, ForeColor = Tema.YaziSolgun });
            y += 18;
            _cmbTip = new ComboBox { Location = new Point(16, y), Width = 300, DropDownStyle = ComboBoxStyle.DropDownList, FlatStyle = FlatStyle.Standard };
            _cmbTip.Items.AddRange(new object[]
            {
                new FiltreSecenek("firstShipment", "İlk gönderi"),
                new FiltreSecenek("secondShipment", "İkinci gönderi"),
                new FiltreSecenek("returnShipment", "İade gönderisi (alıcıdan sana)"),
            });
            _cmbTip.SelectedIndex = 0;
            kart.Controls.Add(_cmbTip);
            y += 34;
            kart.Controls.Add(new Label
            {
                Text = "İade gönderisi yönü terstir: alıcıdan sana gelir.",
                AutoSize = false,
                Location = new Point(16, y),
                Size = new Size(410, 18),
                Font = Tema.Kucuk,
                ForeColor = Tema.YaziSolgun,
            });

            var alt = new Panel { Dock = DockStyle.Bottom, Height = 52, BackColor = Tema.Kart };
            alt.Paint += (s, e) =>
            {
                using (var kalem = new Pen(Tema.Cizgi))
                {
                    e.Graphics.DrawLine(kalem, 0, 0, alt.Width, 0);
                }
            };
            var btnUret = Tema.BirincilDugme("Kodu üret", 130, 30);
            btnUret.Location = new Point(16, 11);
            // This button has no DialogResult, so Uret decides whether the dialog closes, and a
            // failed check keeps it open.
            btnUret.Click += (s, e) => Uret();
            var btnVazgec = Tema.IkincilDugme("Vazgeç", 100, 30);
            btnVazgec.Location = new Point(156, 11);
            // A Cancel DialogResult closes the modal dialog on click, and CancelButton maps Esc to
            // the same button.
            btnVazgec.DialogResult = DialogResult.Cancel;
            alt.Controls.AddRange(new Control[] { btnUret, btnVazgec });

            // The bottom bar is added last, so it is docked first and the Fill panel takes the
            // height that remains.
            Controls.Add(kart);
            Controls.Add(alt);
            CancelButton = btnVazgec;
        }

        private void Uret()
        {
            Firma = FiltreSecenek.SeciliDeger(_cmbFirma);
            Tip = FiltreSecenek.SeciliDeger(_cmbTip);
            // Only Firma is checked; an empty Tip still lets the dialog close with OK.
            if (string.IsNullOrEmpty(Firma))
            {
                MessageBox.Show("Kargo firması seç.", "Eksik bilgi", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                return;
            }
            DialogResult = DialogResult.OK;
            Close();
        }
    }
}
