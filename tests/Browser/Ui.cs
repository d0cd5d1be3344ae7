using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;

namespace WelnoTec.Tests.Browser
{
    /// <summary>
    /// Opens BrowserForm as Program does and pumps the UI thread while the WebView2 stand-in
    /// raises its events. Private members are reached by name.
    /// </summary>
    internal static class Ui
    {
        static bool loaded;

        // Program.Main's own start: data loaded once, then a window with an optional start address.
        public static BrowserForm Open(string start = null, bool priv = false)
        {
            if (!loaded) { Store.Load(); loaded = true; }
            var f = new BrowserForm(start, priv);
            f.Show();
            Until(() => Cur(f) != null && Cur(f).Core != null && !Cur(f).Loading);
            return f;
        }

        public static void Until(Func<bool> cond, int ms = 8000)
        {
            var sw = Stopwatch.StartNew();
            while (!cond())
            {
                if (sw.ElapsedMilliseconds > ms) { throw new TimeoutException("UI state not reached"); }
                Application.DoEvents();
                Thread.Sleep(5);
            }
        }

        // Lets queued events run for a while without a condition.
        public static void Pump(int ms = 300) { var sw = Stopwatch.StartNew(); while (sw.ElapsedMilliseconds < ms) { Application.DoEvents(); Thread.Sleep(5); } }

        public static Tab Cur(BrowserForm f) { return (Tab)Call(f, "Cur"); }

        public static object Call(object o, string name, params object[] args)
        {
            var t = o as Type ?? o.GetType();
            var m = t.GetMethod(name, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static, null,
                Array.ConvertAll(args, a => a.GetType()), null) ?? t.GetMethod(name, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static);
            try { return m.Invoke(o is Type ? null : o, args); }
            catch (TargetInvocationException e) { throw e.InnerException; }
        }

        public static T Get<T>(object o, string name)
        {
            var t = o.GetType();
            var f = t.GetField(name, BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance | BindingFlags.Static);
            return (T)(f != null ? f.GetValue(o) : t.GetProperty(name, BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance | BindingFlags.Static).GetValue(o));
        }

        // A page in a fresh temp folder; returns its file: address.
        public static string Page(string title, string body = "")
        {
            string d = Path.Combine(Path.GetTempPath(), "torvavo-test-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(d);
            string p = Path.Combine(d, "sayfa.html");
            File.WriteAllText(p, "<html><head><title>" + title + "</title></head><body>" + body + "</body></html>");
            return new Uri(p).AbsoluteUri;
        }

        // Types into the address bar and presses a key, as a user would.
        public static void Type(BrowserForm f, string text, Keys key)
        {
            var box = Get<TextBox>(f, "address");
            box.Focus();
            box.Text = text;
            box.Modified = true;
            Call(f, "AddressKeyDown", box, new KeyEventArgs(key));
        }
    }
}
