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

        public static void Set(object o, string name, object value)
        {
            var t = o as Type ?? o.GetType();
            t.GetField(name, BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance | BindingFlags.Static).SetValue(o is Type ? null : o, value);
        }

        // The visible form of type T (a popup or dialog), or null.
        public static T Shown<T>() where T : Form
        {
            foreach (Form x in Application.OpenForms) { if (x is T && x.Visible && !x.IsDisposed) return (T)x; }
            return null;
        }

        // A click as the user makes it: OnClick of a button, OnMouseMove + OnMouseClick at p for a painted control.
        public static void Click(Control c) { Call(c, "OnClick", EventArgs.Empty); }

        public static void ClickAt(Control c, System.Drawing.Point p)
        {
            var e = new MouseEventArgs(MouseButtons.Left, 1, p.X, p.Y, 0);
            Call(c, "OnMouseMove", e);
            Call(c, "OnMouseClick", e);
        }

        public static System.Drawing.Point Mid(System.Drawing.Rectangle r) { return new System.Drawing.Point(r.X + r.Width / 2, r.Y + r.Height / 2); }

        // Runs open; once a form whose type is named formType shows (a modal dialog or Mono's
        // MessageBoxForm), use runs inside its loop and the form is closed. Failures come back here.
        public static void Modal(Action open, string formType, Action<Form> use, int ms = 8000)
        {
            Exception err = null;
            bool done = false;
            var tm = new System.Windows.Forms.Timer { Interval = 30 };
            tm.Tick += delegate
            {
                Form d = null;
                foreach (Form x in Application.OpenForms) { if (x.GetType().Name == formType && x.Visible) d = x; }
                if (d == null || done) return;
                done = true;
                tm.Stop();
                try { use(d); } catch (Exception e) { err = e; }
                if (!d.IsDisposed && d.Visible) d.Close();
            };
            tm.Start();
            try { DrainQuit(); open(); Until(() => done, ms); }
            finally { tm.Stop(); tm.Dispose(); }
            if (err != null) System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(err).Throw();
        }

        // The last window's Application.ExitThread leaves a quit that ends the next message loop at
        // once (a ShowDialog or MessageBox of a later test); a short loop of its own takes it. A
        // modal loop ended so leaves the other forms disabled: they are enabled again.
        public static void DrainQuit()
        {
            var enabled = new System.Collections.Generic.List<Form>();
            foreach (Form x in Application.OpenForms) { if (x.Enabled) enabled.Add(x); }
            for (bool ran = false; !ran;)
                using (var d = new Form { ShowInTaskbar = false, FormBorderStyle = FormBorderStyle.None, StartPosition = FormStartPosition.Manual, Location = new System.Drawing.Point(-50, -50), Size = new System.Drawing.Size(1, 1) })
                using (var tm = new System.Windows.Forms.Timer { Interval = 1 })
                {
                    tm.Tick += delegate { ran = true; tm.Stop(); d.Close(); };
                    tm.Start();
                    d.ShowDialog();
                }
            foreach (Form x in enabled) { if (!x.IsDisposed) x.Enabled = true; }
        }

        // Store.Load as Open does it, for a test that sets data before opening a window.
        public static void Load() { if (!loaded) { Store.Load(); loaded = true; } }

        // Closes a window with the popups it owns (Mono leaves owned forms open).
        public static void Close(Form f)
        {
            foreach (Form o in f.OwnedForms) { if (!o.IsDisposed) o.Close(); }
            f.Close();
        }

        // The text of a MessageBox (Mono's MessageBoxForm).
        public static string MessageText(Form box) { return Get<string>(box, "msgbox_text"); }

        // The context menu on screen (Mono keeps every ToolStrip in ToolStripManager.toolstrips).
        public static ContextMenuStrip Menu()
        {
            ContextMenuStrip m = null;
            var all = (System.Collections.Generic.List<WeakReference>)typeof(ToolStripManager).GetField("toolstrips", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
            foreach (WeakReference w in all.ToArray())
            {
                var c = w.Target as ContextMenuStrip;
                if (c != null && c.Visible) m = c;
            }
            return m;
        }

        // The HTML of the page a tab shows when it came from NavigateToString (internal pages).
        public static string Html(Tab t)
        {
            var list = Get<System.Collections.IList>(t.Core, "history");
            object page = list[Get<int>(t.Core, "index")];
            return (string)page.GetType().GetField("Html").GetValue(page);
        }

        // A page served over http on this machine (for what needs an http origin); returns its address.
        public static string Serve(string title, string body = "")
        {
            var probe = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
            probe.Start();
            int port = ((System.Net.IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            string url = "http://127.0.0.1:" + port + "/";
            var l = new System.Net.HttpListener();
            l.Prefixes.Add(url);
            l.Start();
            byte[] html = System.Text.Encoding.UTF8.GetBytes("<html><head><title>" + title + "</title></head><body>" + body + "</body></html>");
            new Thread(() =>
            {
                while (true)
                {
                    var c = l.GetContext();
                    c.Response.ContentType = "text/html; charset=utf-8";
                    c.Response.OutputStream.Write(html, 0, html.Length);
                    c.Response.Close();
                }
            }) { IsBackground = true }.Start();
            return url;
        }
    }
}
