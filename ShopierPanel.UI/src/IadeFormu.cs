/*
 * Collects the order number, refund amount and an optional buyer note for a refund, and hands them
 * back to the caller without sending anything itself. The submit button stays disabled until the
 * acknowledgement box is ticked. A click then validates the fields and asks a second Yes/No
 * question. Only on Yes does it fill the three properties and close with DialogResult.OK, so a
 * caller should read SiparisId, Tutar and Not only after an OK result; otherwise they stay null.
 */
namespace ShopierPanel.UI;

using System.Drawing;
using System.Windows.Forms;

/// <summary>
/// API ile gerçek para transferi başlatan iade isteği. Sipariş numarası, tutar ve
/// geri alınamayacağına dair bilinçli onay zorunludur.
/// </summary>
public class IadeFormu : Form
{
    /// <summary>Kullanıcının girdiği sipariş numarası.</summary>
    public string SiparisId { get; private set; }

    /// <summary>Kullanıcının girdiği iade tutarı (dilden bağımsız format: 150.00).</summary>
    public string Tutar { get; private set; }

    /// <summary>Alıcıya gidecek açıklama metni.</summary>
    public string Not { get; private set; }

    public IadeFormu()
    {
        Text = "Yeni iade başlat";
        FormBorderStyle = FormBorderStyle.FixedDialog;
        StartPosition = FormStartPosition.CenterParent;
        MaximizeBox = false;
        MinimizeBox = false;
        ClientSize = new Size(480, 400);
        BackColor = Tema.Zemin;
        Font = Tema.Normal;
        KurYerlesim();
        Tema.Uygula(this);
    }

    private TextBox _txtSiparis = null!;
    private TextBox _txtTutar = null!;
    private TextBox _txtNot = null!;
    private CheckBox _chkAnladim = null!;
    private Button _btnGonder = null!;

    private void KurYerlesim()
    {
        Panel govde = new Panel { Dock = DockStyle.Fill, BackColor = Tema.Kart, Padding = new Padding(16) };

        // y is a running vertical cursor: each block adds its own height plus a gap, so inserting
        // a field means shifting every later offset by hand.
        int y = 12;
        Label uyari = new Label
        {
            Text = "Bu işlem gerçek para transferi başlatır ve GERİ ALINAMAZ.",
            AutoSize = false,
            Location = new Point(16, y),
            Size = new Size(440, 20),
            Font = Tema.Kalin,
            ForeColor = Tema.Hata
        };
        govde.Controls.Add(uyari);
        y += 32;

        govde.Controls.Add(Etiket("Sipariş numarası", y));
        y += 18;
        _txtSiparis = Kutu(y, 240);
        govde.Controls.Add(_txtSiparis);
        y += 32;

        govde.Controls.Add(Etiket("İade tutarı", y));
        y += 18;
        _txtTutar = Kutu(y, 140);
        govde.Controls.Add(_txtTutar);
        y += 30;
        govde.Controls.Add(new Label
        {
            Text = "Sipariş toplamının tamamını girersen tam iade, azını girersen kısmi iade olur.",
            AutoSize = false,
            Location = new Point(16, y),
            Size = new Size(440, 32),
            Font = Tema.Kucuk,
            ForeColor = Tema.YaziSolgun
        });
        y += 38;

        govde.Controls.Add(Etiket("Alıcıya not (isteğe bağlı)", y));
        y += 18;
        _txtNot = new TextBox
        {
            Location = new Point(16, y),
            Size = new Size(440, 56),
            Multiline = true,
            BorderStyle = BorderStyle.FixedSingle
        };
        govde.Controls.Add(_txtNot);
        y += 66;

        _chkAnladim = new CheckBox
        {
            Text = "Bu işlemin geri alınamayacağını anlıyorum",
            AutoSize = true,
            Location = new Point(16, y)
        };
        // Re-evaluated on every tick change, so unticking after ticking disables submission again.
        _chkAnladim.CheckedChanged += (s, e) => DugmeDurumu();
        govde.Controls.Add(_chkAnladim);

        // Alt çubuk.
        Panel alt = new Panel { Dock = DockStyle.Bottom, Height = 56, BackColor = Tema.Kart };
        alt.Paint += (s, e) =>
        {
            using Pen cizgi = new Pen(Tema.Cizgi);
            e.Graphics.DrawLine(cizgi, 0, 0, alt.Width, 0);
        };

        _btnGonder = Tema.TehlikeDugme("İadeyi başlat", 150, 32);
        _btnGonder.Location = new Point(16, 12);
        // Starts disabled, and only DugmeDurumu enables it, which ties sending to the
        // acknowledgement box.
        _btnGonder.Enabled = false;
        _btnGonder.Click += (s, e) => Gonder();

        Button iptal = Tema.IkincilDugme("Vazgeç", 110, 32);
        iptal.Location = new Point(178, 12);
        // With this DialogResult the button closes the modal dialog without a click handler, and
        // CancelButton below also maps Esc to it.
        iptal.DialogResult = DialogResult.Cancel;

        alt.Controls.AddRange(new Control[] { _btnGonder, iptal });

        // The Fill panel is added before the Bottom bar; WinForms docks the later-added control
        // first, so the bar claims its 56 pixels and the body fills what remains.
        Controls.Add(govde);
        Controls.Add(alt);
        CancelButton = iptal;
    }

    private static Label Etiket(string metin, int y) => new Label
    {
        Text = metin,
        AutoSize = true,
        Location = new Point(16, y),
        Font = Tema.Kucuk,
        ForeColor = Tema.YaziSolgun
    };

    private static TextBox Kutu(int y, int genislik) => new TextBox
    {
        Location = new Point(16, y),
        Width = genislik,
        BorderStyle = BorderStyle.FixedSingle
    };

    private void DugmeDurumu()
    {
        _btnGonder.Enabled = _chkAnladim.Checked;
    }

    private void Gonder()
    {
        string siparis = _txtSiparis.Text.Trim();
        string tutarHam = _txtTutar.Text.Trim();

        if (siparis.Length == 0)
        {
            MessageBox.Show("Sipariş numarası gir.", "Eksik bilgi", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }
        // A comma becomes a dot and the text is parsed with the invariant culture, so "150,5" and
        // "150.5" both give 150.5; zero, negative or unparsable input shows the warning and keeps
        // the dialog open.
        if (!decimal.TryParse(
                tutarHam.Replace(',', '.'),
                System.Globalization.NumberStyles.Any,
                System.Globalization.CultureInfo.InvariantCulture,
                out decimal tutar)
            || tutar <= 0)
        {
            MessageBox.Show("İade tutarı sıfırdan büyük bir sayı olmalı.", "Geçersiz tutar",
                MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        // Two-decimal invariant text independent of the Windows locale: 150.5 becomes "150.50".
        string tutarMetni = tutar.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture);

        // İkinci, açık bir diyalog: tutarı ve sipariş numarasını kullanıcının gözünde sabitler.
        DialogResult onay = MessageBox.Show(
            "Sipariş " + siparis + " için " +
            tutar.ToString("N2", new System.Globalization.CultureInfo("tr-TR")) + " iade edilecek.\r\n\r\n" +
            "Bu işlem geri alınamaz.\r\n\r\nDevam edilsin mi?",
            "İadeyi onayla", MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2);
        // Button2 is the default, so pressing Enter answers No and only an explicit Yes continues;
        // the question shows the amount in tr-TR form, 1234.5 as "1.234,50".
        if (onay != DialogResult.Yes) return;

        // The properties are assigned only here, after both checks, so a cancelled dialog never
        // exposes partial values.
        SiparisId = siparis;
        Tutar = tutarMetni;
        Not = _txtNot.Text.Trim();
        DialogResult = DialogResult.OK;
        Close();
    }
}
