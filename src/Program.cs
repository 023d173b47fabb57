/*
 * Starts the application on a single-threaded apartment thread with visual styles enabled, and
 * runs the TopDlg form until it closes.
 */
using System;
using System.Windows.Forms;

namespace PicBooLoader
{
    static class Program
    {
        /// <summary>
        /// アプリケーションのメイン エントリ ポイントです。
        /// </summary>
        [STAThread]
        static void Main()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new PicBooLoader.TopDlg());
        }
    }
}
