/*
 * Guvenli runs an action on a control's UI thread, directly or by queuing it there, and silently
 * drops it when the control is gone. MetinSor builds a small modal dialog in code and returns the
 * typed text, or null on cancel.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace ShopierPanel.UI
{
    /// <summary>
    /// Küçük yardımcı metotlar; form kodunu tekrarlamaktan kazandırır.
    /// </summary>
    internal static class UiYardimci
    {
        /// <summary>
        /// Denetimin UI thread'inde güvenle çalışmasını sağlar.
        /// </summary>
        public static void Guvenli(this Control kontrol, Action eylem)
        {
            if (kontrol == null || eylem == null) return;
            bool dogrudan = false;
            try
            {
                // A disposed control has no usable handle, so the action is dropped rather than
                // run or marshalled.
                if (kontrol.IsDisposed || kontrol.Disposing) return;
                if (!kontrol.InvokeRequired)
                {
                    dogrudan = true;
                    eylem();
                    return;
                }
                // Henüz handle yoksa Invoke atar; burada beklemek uygulamayı kitlerdi
                if (!kontrol.IsHandleCreated) return;
                // BeginInvoke queues the action and returns at once, so the calling thread never
                // waits for it. A control disposed in the meantime raises one of the two
                // exceptions caught below, and both are swallowed.
                kontrol.BeginInvoke(eylem);
            }
            catch (ObjectDisposedException) when (!dogrudan) { }
            catch (InvalidOperationException) when (!dogrudan) { }
        }

        /// <summary>
        /// Tek satırlık metin isteyen basit bir diyalog (WinForms'ta hazır input box yoktur).
        /// </summary>
        public static string MetinSor(IWin32Window sahip, string baslik, string etiket, string baslangic = "")
        {
            using (var f = new Form())
            {
                f.Text = baslik;
                f.FormBorderStyle = FormBorderStyle.FixedDialog;
                f.StartPosition = FormStartPosition.CenterParent;
                f.MaximizeBox = false;
                f.MinimizeBox = false;
                f.ShowInTaskbar = false;
                f.ClientSize = new Size(440, 132);
                f.BackColor = Tema.Kart;
                f.Font = Tema.Normal;

                var lbl = new Label
                {
                    Text = etiket,
                    AutoSize = false,
                    Location = new Point(16, 14),
                    Size = new Size(408, 34),
                    ForeColor = Tema.Yazi
                };

                var txt = new TextBox
                {
                    Location = new Point(16, 52),
                    Width = 408,
                    Text = baslangic ?? "",
                    BorderStyle = BorderStyle.FixedSingle,
                    Font = Tema.Normal
                };

                var tamam = Tema.BirincilDugme("Tamam", 100, 28);
                tamam.Location = new Point(216, 88);
                tamam.DialogResult = DialogResult.OK;

                var iptal = Tema.IkincilDugme("Vazgeç", 100, 28);
                iptal.Location = new Point(324, 88);
                iptal.DialogResult = DialogResult.Cancel;

                f.Controls.AddRange(new Control[] { lbl, txt, tamam, iptal });
                // With these set, Enter and Esc close the dialog with the buttons' DialogResult
                // values.
                f.AcceptButton = tamam;
                f.CancelButton = iptal;

                // Any result other than OK, including closing the window, gives null, so a caller
                // can tell a cancel from an empty entry. txt.Text is read before the using block
                // disposes the form.
                return f.ShowDialog(sahip) == DialogResult.OK ? txt.Text : null;
            }
        }
    }
}
