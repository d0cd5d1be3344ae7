/*
 * Shows and edits the site permissions stored in one WebView2 profile. The constructor builds the
 * layout. When an origin is passed, a top strip lets the user allow or block one of the Common
 * kinds for that origin through Set. Below it, Reload fills the list with the profile's
 * non-default settings, and the three buttons apply a state to the selected rows through
 * SetSelected. Set and SetSelected both end with Reload, so the list shows what the profile holds
 * after each write, and errors from WebView2 calls are ignored.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace WelnoTec
{
    internal class PermissionsDialog : Form
    {
        /// <summary>
        /// Every read and write goes through this profile.
        /// </summary>
        readonly CoreWebView2Profile profile;
        /// <summary>
        /// May be null; then the top strip is not built and kind stays null.
        /// </summary>
        readonly string origin;
        readonly ListView list;
        readonly ComboBox kind;
        readonly Label empty;
        readonly Button bAllow, bDeny, bReset;

        /// <summary>
        /// Declared as a constant so KindName can use it as a case label like the named members.
        /// </summary>
        const CoreWebView2PermissionKind PersistentStorageKind = (CoreWebView2PermissionKind)13;

        /// <summary>
        /// Also serves as the second sort key in Reload, so kinds that fall to the default label
        /// compare as equal there.
        /// </summary>
        internal static string KindName(CoreWebView2PermissionKind k)
        {
            switch (k)
            {
                case CoreWebView2PermissionKind.Microphone: return "Mikrofon";
                case CoreWebView2PermissionKind.Camera: return "Kamera";
                case CoreWebView2PermissionKind.Geolocation: return "Konum";
                case CoreWebView2PermissionKind.Notifications: return "Bildirimler";
                case CoreWebView2PermissionKind.OtherSensors: return "Hareket sensörleri";
                case CoreWebView2PermissionKind.ClipboardRead: return "Panoyu okuma";
                case CoreWebView2PermissionKind.MultipleAutomaticDownloads: return "Birden çok indirme";
                case CoreWebView2PermissionKind.FileReadWrite: return "Dosya düzenleme";
                case CoreWebView2PermissionKind.Autoplay: return "Sesli otomatik oynatma";
                case CoreWebView2PermissionKind.LocalFonts: return "Yerel yazı tipleri";
                case CoreWebView2PermissionKind.MidiSystemExclusiveMessages: return "MIDI aygıtları";
                case CoreWebView2PermissionKind.WindowManagement: return "Pencere yerleşimi";
                case PersistentStorageKind: return "Kalıcı depolama";
                default: return "Diğer";
            }
        }

        /// <summary>
        /// The combo box gets its items in this order, so its SelectedIndex indexes straight back
        /// into this array.
        /// </summary>
        static readonly CoreWebView2PermissionKind[] Common = {
            CoreWebView2PermissionKind.Notifications, CoreWebView2PermissionKind.Camera,
            CoreWebView2PermissionKind.Microphone, CoreWebView2PermissionKind.Geolocation,
            CoreWebView2PermissionKind.ClipboardRead, CoreWebView2PermissionKind.MultipleAutomaticDownloads,
            CoreWebView2PermissionKind.Autoplay
        };

        public PermissionsDialog(BrowserForm h, CoreWebView2Profile p, string currentOrigin)
        {
            profile = p;
            origin = currentOrigin;
            Pal P = h.P;
            Text = "Site izinleri";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = MinimizeBox = false; ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterParent;
            Font = new Font("Segoe UI", 9.5f);
            AutoScaleMode = AutoScaleMode.Dpi;
            BackColor = P.Bar; ForeColor = P.Text;
            ClientSize = new Size(560, 430);

            // Running vertical offset that sets the list height. With an origin, y goes 16 to 86
            // to 112, giving a list height of 248. Without one, y goes 16 to 42, giving a height
            // of 318. Both end at 360, above the buttons at 380.
            int y = 16;
            if (origin != null)
            {
                Controls.Add(new Label
                {
                    Text = "Bu site: " + origin,
                    Location = new Point(20, y), Size = new Size(520, 20),
                    AutoEllipsis = true
                });
                kind = new ComboBox
                {
                    DropDownStyle = ComboBoxStyle.DropDownList, Location = new Point(20, y + 26),
                    Width = 230, FlatStyle = FlatStyle.Flat
                };
                foreach (CoreWebView2PermissionKind k in Common) kind.Items.Add(KindName(k));
                // With DropDownList the user can only pick an existing item, so the index used by
                // the click handlers stays inside Common.
                kind.SelectedIndex = 0;
                Controls.Add(kind);
                Button allowHere = SmallButton("İzin ver", new Point(262, y + 25));
                Button denyHere = SmallButton("Engelle", new Point(372, y + 25));
                // Reads the combo selection at click time, writes that kind for the dialog's
                // origin, then Set reloads the list.
                allowHere.Click += async (_, __) => { await Set(Common[kind.SelectedIndex], origin, CoreWebView2PermissionState.Allow); };
                denyHere.Click += async (_, __) => { await Set(Common[kind.SelectedIndex], origin, CoreWebView2PermissionState.Deny); };
                y += 70;
            }

            Controls.Add(new Label
            {
                Text = "Kayıtlı izinler", Location = new Point(20, y), AutoSize = true,
                Font = new Font("Segoe UI Semibold", 9.5f)
            });
            y += 26;

            list = new ListView
            {
                View = View.Details, FullRowSelect = true, HideSelection = false,
                Location = new Point(20, y), Size = new Size(520, 370 - y - 10),
                BackColor = P.Bar, ForeColor = P.Text, BorderStyle = BorderStyle.FixedSingle,
                HeaderStyle = ColumnHeaderStyle.Nonclickable
            };
            list.Columns.Add("Site", 260);
            list.Columns.Add("İzin", 150);
            list.Columns.Add("Durum", 100);
            Controls.Add(list);

            // Sits over the list area and is brought to the front so it shows on top of an empty
            // list; Reload toggles it.
            empty = new Label
            {
                Text = "Henüz kayıtlı izin yok. Bir site kamera, konum ya da bildirim istediğinde " +
                       "verdiğiniz cevap burada görünür.",
                Location = new Point(30, y + 40), Size = new Size(500, 44),
                ForeColor = P.Muted, BackColor = P.Bar, Visible = false
            };
            Controls.Add(empty);
            empty.BringToFront();

            bAllow = SmallButton("İzin ver", new Point(20, 380));
            bDeny = SmallButton("Engelle", new Point(130, 380));
            bReset = SmallButton("Sıfırla", new Point(240, 380));
            new ToolTip().SetToolTip(bReset, "Site bir dahaki sefere yeniden sorar");
            bAllow.Click += async (_, __) => { await SetSelected(CoreWebView2PermissionState.Allow); };
            bDeny.Click += async (_, __) => { await SetSelected(CoreWebView2PermissionState.Deny); };
            // Writing Default removes the stored answer, so the row drops out of the next Reload.
            bReset.Click += async (_, __) => { await SetSelected(CoreWebView2PermissionState.Default); };
            // The row buttons act on the selection, so their enabled state follows it.
            list.SelectedIndexChanged += delegate { Enable(); };

            Button close = new Button
            {
                Text = "Kapat", Location = new Point(440, 380), Size = new Size(100, 32),
                FlatStyle = FlatStyle.Flat, BackColor = BrowserForm.CAccent,
                ForeColor = Color.FromArgb(17, 19, 21), DialogResult = DialogResult.Cancel
            };
            close.FlatAppearance.BorderSize = 0;
            Controls.Add(close); CancelButton = close;
            // The list is still empty here, so the row buttons start disabled.
            Enable();
            // The fetch waits until the window is visible, so the dialog opens without blocking on
            // the profile call.
            Shown += async delegate { await Reload(); };
        }

        Button SmallButton(string text, Point at)
        {
            Button b = new Button
            {
                Text = text, Location = at, Size = new Size(100, 32),
                FlatStyle = FlatStyle.Flat
            };
            b.FlatAppearance.BorderColor = Color.FromArgb(136, 136, 136);
            Controls.Add(b);
            return b;
        }

        void Enable()
        {
            // All three buttons share one rule: enabled only while at least one row is selected.
            bAllow.Enabled = bDeny.Enabled = bReset.Enabled = list.SelectedItems.Count > 0;
        }

        async Task Reload()
        {
            // Stays null if the call throws; the list is then cleared and the empty notice shown.
            IReadOnlyList<CoreWebView2PermissionSetting> all = null;
            try { all = await profile.GetNonDefaultPermissionSettingsAsync(); }
            catch { }
            // The dialog can be closed while the await is pending; this stops the method from
            // touching disposed controls.
            if (IsDisposed) return;
            list.BeginUpdate();
            list.Items.Clear();
            if (all != null)
            {
                // Bu sitenin satırları başa alınır; gerisi site ve tür sırasıyla.
                List<CoreWebView2PermissionSetting> rows = new List<CoreWebView2PermissionSetting>(all);
                // Rows whose origin equals the dialog's origin come first. The rest sort by
                // origin, ignoring case, then by display name. With origin "b", rows for "b" lead,
                // followed by "A" before "c".
                rows.Sort(delegate (CoreWebView2PermissionSetting a, CoreWebView2PermissionSetting b)
                {
                    bool ea = a.PermissionOrigin == origin, eb = b.PermissionOrigin == origin;
                    if (ea != eb) return ea ? -1 : 1;
                    int c = string.Compare(a.PermissionOrigin, b.PermissionOrigin, StringComparison.OrdinalIgnoreCase);
                    return c != 0 ? c : string.Compare(
                        KindName(a.PermissionKind), KindName(b.PermissionKind), StringComparison.CurrentCulture);
                });
                foreach (CoreWebView2PermissionSetting s in rows)
                {
                    // Any state other than Allow is shown as blocked.
                    ListViewItem it = new ListViewItem(new string[] {
                        s.PermissionOrigin,
                        KindName(s.PermissionKind),
                        s.PermissionState == CoreWebView2PermissionState.Allow ? "İzin verildi" : "Engellendi"
                    });
                    // Keeps the setting so SetSelected can read its kind and origin back without
                    // parsing the row text.
                    it.Tag = s;
                    list.Items.Add(it);
                }
            }
            list.EndUpdate();
            empty.Visible = list.Items.Count == 0;
            Enable();
        }

        async Task Set(CoreWebView2PermissionKind k, string o, CoreWebView2PermissionState st)
        {
            // A failed write is ignored, and the reload still shows what the profile actually
            // stores.
            try { await profile.SetPermissionStateAsync(k, o, st); }
            catch { }
            await Reload();
        }

        async Task SetSelected(CoreWebView2PermissionState st)
        {
            // Snapshot taken before any await, so selection changes during the writes don't change
            // which rows are written.
            List<CoreWebView2PermissionSetting> rows = new List<CoreWebView2PermissionSetting>();
            foreach (ListViewItem it in list.SelectedItems) rows.Add((CoreWebView2PermissionSetting)it.Tag);
            foreach (CoreWebView2PermissionSetting s in rows)
            {
                // Each row is written on its own, so one failure does not stop the rest.
                try { await profile.SetPermissionStateAsync(s.PermissionKind, s.PermissionOrigin, st); }
                catch { }
            }
            // A single reload after all the writes rebuilds the list and clears the selection.
            await Reload();
        }
    }
}
