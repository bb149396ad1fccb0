using System;
using System.Drawing;
using System.Net;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace JalvaLin
{
    internal static class Program
    {
        [DllImport("user32.dll")] static extern bool SetProcessDPIAware();

        /// <summary>The graphics test, the URL and the request, checked without starting a window.
        /// Returns 0, or the number of the first check that failed.</summary>
        static int SelfTest()
        {
            // The GPU is only worth counting when it has dedicated video memory.
            object[][] cases = {
                new object[]{"NVIDIA GeForce RTX 4070", 12.0, true},
                new object[]{"NVIDIA GeForce GTX 1050 Ti", 4.0, true},
                new object[]{"AMD Radeon RX 7800 XT", 16.0, true},
                new object[]{"Intel Arc B580", 12.0, true},
                new object[]{"Intel UHD Graphics 630", 1.0, false},
                new object[]{"Intel Iris Xe Graphics", 8.0, false},
                new object[]{"AMD Radeon Graphics", 0.5, false},
                new object[]{"Microsoft Basic Display Adapter", 0.0, false},
                new object[]{"Parsec Virtual Display Adapter", 4.0, false},
                new object[]{"NVIDIA GeForce GT 710", 1.0, false}
            };
            int n = 0;
            foreach (object[] c in cases)
            {
                n++;
                // The checks are counted from 1 in this order, so a failing exit code points to
                // one row. Reordering the rows changes which number means which case.
                if (Detect.IsDedicated(new Gpu { Name = (string)c[0], MemoryGB = (double)c[1] }) != (bool)c[2]) return n;
            }

            var s = new Specs();
            s.RamGB = 32; s.DiskFreeGB = 180;
            s.Best = new Gpu(); s.Best.Name = "NVIDIA GeForce RTX 3060"; s.Best.MemoryGB = 12;
            n++;
            if (Web.Url(s) != "https://www.galvara.com/which-llm-can-my-pc-run?os=windows" +
                "&ram=32&gpu=NVIDIA%20GeForce%20RTX%203060&vram=12&disk=180") return n;
            // With no dedicated card the gpu parameter is left out, but vram is still sent as 0.
            s.Best = null;
            n++;
            if (Web.Url(s) != "https://www.galvara.com/which-llm-can-my-pc-run?os=windows" +
                "&ram=32&vram=0&disk=180") return n;
            s.Best = new Gpu(); s.Best.Name = "X"; s.Best.MemoryGB = 7.5;
            n++;
            // A fractional amount of video memory has to reach the URL as written, with a "." as
            // the decimal point.
            if (!Web.Url(s).Contains("&vram=7.5&")) return n;

            // The same three values, as the request the page sends instead. The page needs
            // the name without any quote or angle bracket inside it, or it rejects the
            // whole call rather than the one value.
            s.Best.Name = "NVIDIA \"GeForce\" <RTX> 3060";
            n++;
            // Quotes and angle brackets are taken out of the name and the space they leave is
            // collapsed, so the JSON stays valid and the page accepts it.
            if (Relay.SpecsJson(s) != "{\"ramGB\":32,\"vramGB\":7.5,\"gpuName\":\"NVIDIA GeForce RTX 3060\",\"diskGB\":180}") return n;
            s.Best = null;
            n++;
            if (Relay.SpecsJson(s) != "{\"ramGB\":32,\"vramGB\":0,\"diskGB\":180}") return n;
            return 0;
        }

        [STAThread]
        static int Main(string[] args)
        {
            try { SetProcessDPIAware(); } catch { }
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            // Checked before any network or detection setup, so the self test needs neither a
            // connection nor real hardware. The exit code is 0 on success or the number of the
            // failed check.
            if (args.Length == 1 && args[0] == "--selftest") return SelfTest();

            // .NET 4.5 does not offer TLS 1.2 by default, and the site wants TLS 1.2+.
            try { ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12; } catch { }

            // The site the app talks to can be set on the command line. A trailing slash
            // is dropped, so both forms give the same result.
            for (int i = 0; i + 1 < args.Length; i++)
                if (args[i] == "--site") Relay.Site = args[i + 1].TrimEnd('/');

            Specs specs = Detect.Run();

            for (int i = 0; i + 1 < args.Length; i++)
            {
                // --out writes the report as UTF-8 and exits without opening a window. Only the
                // first --out or --shot found is acted on.
                if (args[i] == "--out")
                {
                    System.IO.File.WriteAllText(args[i + 1], Web.Report(specs), System.Text.Encoding.UTF8);
                    return 0;
                }
                if (args[i] == "--shot")
                {
                    // Drawn off screen, so taking the picture never shows the page.
                    using (var form = new MainForm(specs, false))
                    {
                        form.ShowInTaskbar = false;
                        form.StartPosition = FormStartPosition.Manual;
                        // A form placed far off the visible desktop still gets a handle and
                        // paints. DoEvents lets it finish painting before DrawToBitmap copies it.
                        form.Location = new Point(-32000, -32000);
                        form.Show();
                        Application.DoEvents();
                        using (var bmp = new Bitmap(form.Width, form.Height))
                        {
                            form.DrawToBitmap(bmp, new Rectangle(0, 0, form.Width, form.Height));
                            bmp.Save(args[i + 1], System.Drawing.Imaging.ImageFormat.Png);
                        }
                    }
                    return 0;
                }
            }
            Application.Run(new MainForm(specs));
            return 0;
        }
    }
}
