/*
 * Loads the settings and the ad list that sits beside the executable, and applies the saved
 * ad-block switch, which is on when it was never set. It then opens a window for the optional
 * first argument and runs a message loop that has no main form.
 */
using System;
using System.IO;
using System.Windows.Forms;

namespace WelnoTec
{
    internal static class Program
    {
        // torvavo.exe [adres ya da dosya]: program son penceresi kapanınca biter.
        [STAThread]
        static void Main(string[] args)
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Store.Load();
            AdBlock.Load(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "reklam_listesi.txt"));
            AdBlock.Enabled = Store.Setting("reklam_engeli", "1") == "1";
            new BrowserForm(args.Length > 0 ? args[0] : null, false).Show();
            Application.Run();
        }
    }
}
