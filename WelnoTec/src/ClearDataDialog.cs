/*
 * Builds a fixed-size modal dialog where the user picks a time range and data categories, then
 * asks the host form to clear them. The dialog takes its colours from the host's palette and stays
 * open until the host's ClearBrowsingData finishes. Checkbox states and the computed start time
 * are read at click time.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace WelnoTec
{
    // Gerçekten istenileni silen küçük bir onay ekranı.
    internal class ClearDataDialog : Form
    {
        /// <summary>
        /// Index positions must match the cases in Since; a new entry without its own case falls to
        /// the all-time default.
        /// </summary>
        private static readonly string[] Ranges = { "Son 1 saat", "Son 24 saat", "Son 7 gün", "Son 4 hafta", "Tüm zamanlar" };
        private readonly BrowserForm host;
        private readonly ComboBox range;
        private readonly CheckBox cHistory, cSite, cCache, cDown;
        private readonly Button ok;

        public ClearDataDialog(BrowserForm h)
        {
            host = h;
            Pal p = h.P;
            Text = "Tarama verilerini temizle";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = MinimizeBox = false;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterParent;
            Font = new Font("Segoe UI", 9.5f);
            AutoScaleMode = AutoScaleMode.Dpi;
            BackColor = p.Bar;
            ForeColor = p.Text;
            ClientSize = new Size(420, 300);

            Controls.Add(new Label { Text = "Zaman aralığı", Location = new Point(24, 22), AutoSize = true });
            range = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Location = new Point(150, 18), Width = 240, FlatStyle = FlatStyle.Flat };
            // Index 1 preselects the last 24 hours.
            range.Items.AddRange(Ranges); range.SelectedIndex = 1;
            Controls.Add(range);

            // Rows are 30 pixels apart; the note label at y 178 sits under the cookies row it
            // explains.
            cHistory = Box("Tarama geçmişi", 64, true);
            cDown = Box("İndirme listesi (dosyalar silinmez)", 94, false);
            cCache = Box("Önbellekteki resim ve dosyalar", 124, true);
            cSite = Box("Çerezler ve site verileri", 154, false);

            Controls.Add(new Label
            {
                Text = "Çoğu siteden ve WhatsApp'tan çıkış yapılır. Posta kutuları ayrı tutulduğu için açık kalır.",
                Location = new Point(46, 178), Size = new Size(350, 36), ForeColor = p.Muted
            });

            ok = new Button { Text = "Temizle", Location = new Point(290, 248), Size = new Size(100, 32), FlatStyle = FlatStyle.Flat, BackColor = BrowserForm.CAccent, ForeColor = Color.FromArgb(0x11, 0x13, 0x15) };
            ok.FlatAppearance.BorderSize = 0;
            var cancel = new Button { Text = "Vazgeç", Location = new Point(180, 248), Size = new Size(100, 32), FlatStyle = FlatStyle.Flat, DialogResult = DialogResult.Cancel };
            cancel.FlatAppearance.BorderColor = p.Sep;
            Controls.Add(ok); Controls.Add(cancel);
            // Enter triggers Temizle and Escape closes with Cancel without clearing anything.
            CancelButton = cancel; AcceptButton = ok;

            ok.Click += async delegate
            {
                // Disabling the button keeps a second click from starting another clear while the
                // first is awaited.
                ok.Enabled = false; ok.Text = "Siliniyor…";
                await host.ClearBrowsingData(Since(), cHistory.Checked, cSite.Checked, cCache.Checked, cDown.Checked);
                // Setting DialogResult closes the modal dialog, and only after ClearBrowsingData has
                // completed.
                DialogResult = DialogResult.OK;
            };
        }

        /// <summary>
        /// Adds the checkbox to the form and returns it so its Checked state can be read later.
        /// </summary>
        private CheckBox Box(string text, int y, bool on)
        {
            var c = new CheckBox { Text = text, Checked = on, Location = new Point(24, y), AutoSize = true };
            Controls.Add(c); return c;
        }

        /// <summary>
        /// Turns the selected index into the earliest time to clear; index 2, for example, gives
        /// now minus seven days, and the last option returns a fixed early date that covers all
        /// stored data.
        /// </summary>
        private DateTime Since()
        {
            var now = DateTime.Now;
            switch (range.SelectedIndex)
            {
                case 0: return now.AddHours(-1);
                case 1: return now.AddDays(-1);
                case 2: return now.AddDays(-7);
                case 3: return now.AddDays(-28);
                default: return new DateTime(2000, 1, 1);
            }
        }
    }
}
