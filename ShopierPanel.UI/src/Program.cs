/*
 * Main claims a named mutex and either shows a notice and exits, or calls Baslat, which sets up
 * rendering and two error handlers before running AnaForm on the message loop. The using block
 * keeps the mutex held until that loop ends.
 */
using System;
using System.Threading;
using System.Windows.Forms;

namespace ShopierPanel.UI
{
    internal static class Program
    {
        /// <summary>
        /// Uygulamanın ana giriş noktası.
        /// </summary>
        [STAThread]
        static void Main()
        {
            bool ilk;
            // ilk is true only when this process created the mutex, so a second launch gets false
            // while the first copy still holds it.
            using (var mutex = new Mutex(true, "ShopierPanelTek", out ilk))
            {
                if (!ilk)
                {
                    MessageBox.Show("ShopierPanel zaten açık.\r\n\r\nAynı anda iki kopya çalıştırmak yerel veritabanında çakışmaya yol açtığı için engellendi.",
                                    "ShopierPanel", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }
                Baslat();
            }
        }

        private static void Baslat()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            // Must run before any form is created. With CatchException, exceptions on the UI
            // thread go to the ThreadException handler below instead of ending the process.
            Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);
            Application.ThreadException += (s, e) =>
            {
                MessageBox.Show(e.Exception.Message, "Beklenmeyen hata", MessageBoxButtons.OK, MessageBoxIcon.Error);
            };
            AppDomain.CurrentDomain.UnhandledException += (s, e) =>
            {
                var ex = e.ExceptionObject as Exception;
                MessageBox.Show(ex?.Message ?? "Bilinmeyen hata", "Beklenmeyen hata",
                                MessageBoxButtons.OK, MessageBoxIcon.Error);
            };

            Application.Run(new AnaForm());
        }
    }
}
