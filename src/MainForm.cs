/*
 * Shows the hardware details held in a Specs object and offers three ways to pass them to the
 * website: a relay running on a background thread, a button that opens the page with the details
 * in its address, and a plain-text report copied to the clipboard. The constructor places every
 * control at fixed pixel positions, moving down by a running vertical offset. It then enlarges the
 * whole layout by the screen DPI and locks that size in as the minimum. When connecting, the relay
 * calls back into Report, which passes the status text and step number to the UI thread and
 * refreshes the shown code.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Windows.Forms;

namespace JalvaLin
{
    public sealed class MainForm : Form
    {
        static readonly Color Ink = Color.FromArgb(15, 23, 42);
        static readonly Color Soft = Color.FromArgb(71, 85, 105);
        static readonly Color Line = Color.FromArgb(226, 232, 240);
        static readonly Color Paper = Color.FromArgb(248, 250, 252);
        static readonly Color Violet = Color.FromArgb(109, 40, 217);
        static readonly Color Green = Color.FromArgb(5, 122, 85);

        readonly Specs specs;
        Relay relay;
        Label status;
        Label codeLabel;
        ProgressBar bar;

        /// <summary>
        /// The one-argument form always starts the relay. Passing false skips it, which is how the
        /// window is drawn off screen to an image.
        /// </summary>
        public MainForm(Specs s) : this(s, true) { }

        public MainForm(Specs s, bool connect)
        {
            specs = s;
            Text = "JalvaLin";
            Font = new Font("Segoe UI", 9.75f);
            BackColor = Color.White;
            ForeColor = Ink;
            // Laid out in device pixels; it is scaled by hand further down.
            AutoScaleMode = AutoScaleMode.None;
            ClientSize = new Size(660, 760);
            StartPosition = FormStartPosition.CenterScreen;
            // If the executable's icon cannot be extracted, the form keeps its default icon
            // instead of failing to open.
            try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }

            // The two pads plus the content width add up to the client width: 28 + 604 + 28 = 660.
            const int pad = 28, contentWidth = 604;
            int y = 22;
            Controls.Add(Lbl("Which AI models can this PC run?", pad, y, contentWidth, 34,
                new Font("Segoe UI Semibold", 16f), Ink));
            y += 38;
            Controls.Add(Lbl("This is what the app read from your computer. It stays here until" +
                " you ask for it on the website.", pad, y, contentWidth, 22, Font, Soft));
            y += 32;

            // What it read off the machine.
            var list = new ListView();
            list.SetBounds(pad, y, contentWidth, 176);
            list.View = View.Details;
            list.FullRowSelect = true;
            list.HeaderStyle = ColumnHeaderStyle.None;
            list.BorderStyle = BorderStyle.FixedSingle;
            list.Columns.Add("", 170);
            // The two columns take 170 + 430 = 600 of the 604 pixels, so the border leaves no
            // horizontal scrollbar.
            list.Columns.Add("", contentWidth - 174);
            list.AccessibleName = "What the app found on this computer";
            Row(list, "Windows", s.Windows);
            Row(list, "Processor", s.Cpu + "  (" + s.Threads + " threads)");
            // A value of zero or below means the reading failed.
            Row(list, "RAM", s.RamGB > 0 ? s.RamGB + " GB" : "could not be read");
            if (s.Best != null)
                Row(list, "Dedicated graphics card", s.Best.Name + "  -  " +
                    s.Best.MemoryGB.ToString("0.#", System.Globalization.CultureInfo.InvariantCulture) + " GB of graphics memory");
            else
            {
                // With no dedicated card picked, the row names the integrated adapter instead.
                Row(list, "Graphics", IntegratedName(s) + "  -  integrated graphics, no dedicated card");
            }
            // Only a negative value means the reading failed. Zero is a real reading and shows as
            // "0 GB".
            Row(list, "Free disk space (" + s.Drive + ")", s.DiskFreeGB >= 0 ? s.DiskFreeGB + " GB" : "could not be read");
            Row(list, "Ollama", s.Ollama);
            Row(list, "LM Studio", s.LmStudio);
            Row(list, "Python (for AirLLM)", s.Python);
            Controls.Add(list);
            y += 190;

            // The website link is the main action, and it sits on its own above the
            // copy/paste fallback so it is the one thing a customer is meant to find.
            var link = new Panel();
            link.SetBounds(pad, y, contentWidth, 196);
            link.BackColor = Color.FromArgb(245, 243, 255);
            link.Paint += (o, e) => {
                using (var pen = new Pen(Color.FromArgb(196, 181, 253)))
                    e.Graphics.DrawRectangle(pen, 0, 0, link.Width - 1, link.Height - 1);
            };
            link.Controls.Add(Lbl("Step 1.  Open the website and press \"Check my PC\"", 16, 12,
                contentWidth - 32, 22, new Font("Segoe UI Semibold", 9.75f), Ink));
            link.Controls.Add(Lbl("The page then shows a progress bar while this app sends it your RAM," +
                " graphics card and its memory, and free disk space. Nothing else is sent: no name," +
                " account, serial number or file.", 16, 36, contentWidth - 32, 40, Font, Soft));

            var go = new Button();
            go.SetBounds(16, 82, 300, 42);
            go.Text = "Open galvara.com";
            go.Font = new Font("Segoe UI Semibold", 10.5f);
            go.FlatStyle = FlatStyle.Flat;
            go.FlatAppearance.BorderSize = 0;
            go.BackColor = Violet;
            go.ForeColor = Color.White;
            go.Cursor = Cursors.Hand;
            go.Click += (o, e) => Open(Relay.Site + "/which-llm-can-my-pc-run#pc-app");
            link.Controls.Add(go);

            codeLabel = Lbl("", 332, 82, contentWidth - 348, 42, Font, Soft);
            link.Controls.Add(codeLabel);
            status = Lbl("Connecting to galvara.com...", 16, 134, contentWidth - 32, 22,
                new Font("Segoe UI Semibold", 9.75f), Green);
            link.Controls.Add(status);
            bar = new ProgressBar();
            bar.SetBounds(16, 162, contentWidth - 32, 16);
            bar.Minimum = 0;
            // The maximum equals the number of relay steps, so a step index from Report maps
            // straight onto the bar.
            bar.Maximum = Relay.Steps.Length;
            bar.Style = ProgressBarStyle.Continuous;
            link.Controls.Add(bar);
            Controls.Add(link);
            y += 210;
            // Pressing Enter anywhere in the window opens the website.
            AcceptButton = go;

            Controls.Add(Lbl("Or skip the connection", pad, y, contentWidth, 22,
                new Font("Segoe UI Semibold", 9.75f), Ink));
            y += 24;
            var open = new Button();
            open.SetBounds(pad, y, 330, 38);
            open.Text = "Open the page with my hardware filled in";
            open.FlatStyle = FlatStyle.Flat;
            open.FlatAppearance.BorderColor = Line;
            open.BackColor = Color.White;
            open.Cursor = Cursors.Hand;
            // The address is built at click time from the same specs shown in the list.
            open.Click += (o, e) => Open(Web.Url(specs));
            Controls.Add(open);

            var copy = new Button();
            copy.SetBounds(pad + 344, y, 150, 38);
            copy.Text = "Copy details";
            copy.FlatStyle = FlatStyle.Flat;
            copy.FlatAppearance.BorderColor = Line;
            copy.BackColor = Color.White;
            copy.Cursor = Cursors.Hand;
            copy.Click += (o, e) => {
                // Setting the clipboard can throw, for example when another process holds it open.
                // Any failure is ignored and the button label stays unchanged.
                try { Clipboard.SetText(Web.Report(specs)); copy.Text = "Copied"; } catch { }
            };
            Controls.Add(copy);
            y += 54;

            // Named, so a customer is not left wondering whether installing a model is
            // already in the app. It is what the app will do next; it is not in this one.
            var soon = new Panel();
            soon.SetBounds(pad, y, contentWidth, 92);
            soon.BackColor = Paper;
            soon.Paint += (o, e) => {
                using (var pen = new Pen(Line))
                    e.Graphics.DrawRectangle(pen, 0, 0, soon.Width - 1, soon.Height - 1);
            };
            soon.Controls.Add(Lbl("Coming soon: install an AI model from this app", 16, 10, contentWidth - 32, 22,
                new Font("Segoe UI Semibold", 9.75f), Green));
            soon.Controls.Add(Lbl("A later version will set up Ollama, LM Studio or AirLLM and download" +
                " the model that suits this PC, in one step. For now, the page gives you the command" +
                " to copy and a guide for each.", 16, 34, contentWidth - 32, 54, Font, Soft));
            Controls.Add(soon);
            y += 104;

            var foot = new LinkLabel();
            foot.SetBounds(pad, y, contentWidth, 22);
            foot.Text = "galvara.com  -  version 0.2.1, free";
            // Only the first 12 characters, "galvara.com", are the link. The version text after
            // them is plain.
            foot.Links.Add(0, 12);
            foot.LinkColor = Violet;
            foot.LinkClicked += (o, e) => Open("https://www.galvara.com/");
            Controls.Add(foot);

            // Above 100% the window opens bigger, and it has to stay that size.
            float scale;
            // DpiX / 96 gives the scale factor. At 144 DPI it is 1.5, so the 660 x 760 client area
            // becomes 990 x 1140. The 1.01 threshold keeps a 100% screen unscaled.
            using (Graphics g = CreateGraphics()) scale = g.DpiX / 96f;
            if (scale > 1.01f)
            {
                Scale(new SizeF(scale, scale));
                // Form.Scale resizes controls but not ListView column widths, so those are
                // multiplied here. A 170-pixel column becomes 255 at 1.5.
                foreach (ColumnHeader c in list.Columns) c.Width = (int)(c.Width * scale);
            }
            // Set after scaling, so the window cannot be shrunk below its enlarged size.
            MinimumSize = Size;
            if (connect)
            {
                relay = new Relay(specs, Report);
                // The code is shown before the worker thread starts, so it is on screen from the
                // first paint.
                ShowCode();
                // As a background thread it will not keep the process alive once the window
                // closes. Closing the form also calls Stop.
                new System.Threading.Thread(relay.Run) { IsBackground = true }.Start();
                FormClosed += (o, e) => relay.Stop();
            }
            else
            {
                // Without a relay, the labels get fixed text and the bar stays at zero.
                status.Text = "Ready. Press \"Check my PC\" on the website.";
                codeLabel.Text = "If the page asks for a code:  K7MP2X";
            }
        }

        void ShowCode()
        {
            // The code is read afresh from the relay on each call, so a changed code is shown
            // after the next report.
            codeLabel.Text = "If the page asks for a code:  " + relay.Code;
        }

        void Report(string text, int step)
        {
            // BeginInvoke needs a live window handle. Reports that arrive before the handle exists
            // or after disposal are dropped. The catch covers a form that closes between this
            // check and the call.
            if (IsDisposed || !IsHandleCreated) return;
            try
            {
                BeginInvoke((MethodInvoker)delegate {
                    status.Text = text;
                    // The step is clamped into the bar's range. With four steps, -1 shows as 0 and
                    // 6 shows as 4, because setting Value outside Minimum..Maximum throws.
                    bar.Value = step < 0 ? 0 : Math.Min(step, bar.Maximum);
                    ShowCode();
                });
            }
            catch { }
        }

        /// <summary>Basic display adapter means Windows replaced the real driver.</summary>
        internal static string IntegratedName(Specs s)
        {
            // Returns the first adapter whose name does not contain "basic" in any letter case. If
            // every name contains it, the first adapter is returned. With no adapters, the result
            // is "None found".
            foreach (Gpu g in s.Gpus)
                if (!g.Name.ToLowerInvariant().Contains("basic")) return g.Name;
            return s.Gpus.Count > 0 ? s.Gpus[0].Name : "None found";
        }

        static void Row(ListView list, string label, string value)
        {
            var item = new ListViewItem(label);
            // A null or empty value is shown as "unknown", so a row never appears blank.
            item.SubItems.Add(string.IsNullOrEmpty(value) ? "unknown" : value);
            list.Items.Add(item);
        }

        static Label Lbl(string text, int x, int y, int w, int h, Font font, Color color)
        {
            var l = new Label();
            l.SetBounds(x, y, w, h);
            l.Text = text;
            l.Font = font;
            l.ForeColor = color;
            // A transparent background lets the tinted panels show through behind the text.
            l.BackColor = Color.Transparent;
            return l;
        }

        static void Open(string url)
        {
            // UseShellExecute makes the shell open the address in the default browser. If that
            // fails, a message gives the address to type in by hand.
            try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); }
            catch { MessageBox.Show("Could not open your browser. Go to galvara.com/which-llm-can-my-pc-run yourself.", "JalvaLin"); }
        }
    }
}
