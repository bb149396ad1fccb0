using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Xunit;

namespace JalvaLin.Tests
{
    /// <summary>The built program, started under Mono as a user starts it, on the made-up PC in registry/.</summary>
    public class ProgramTests
    {
        internal static readonly string Dir = AppDomain.CurrentDomain.BaseDirectory;
        const double GB = 1024.0 * 1024 * 1024;

        /// <summary>
        /// Mono reads its registry from MONO_REGISTRY_PATH, so Detect sees whatever that folder
        /// holds; a folder that does not exist leaves every registry read empty.
        /// </summary>
        static Process Start(string args, string registry = "registry")
        {
            var info = new ProcessStartInfo("mono", "\"" + Path.Combine(Dir, "JalvaLin.exe") + "\" " + args) { UseShellExecute = false };
            info.EnvironmentVariables["MONO_REGISTRY_PATH"] = Path.Combine(Dir, registry);
            return Process.Start(info);
        }

        /// <summary>
        /// Fails the test when the program is still running after 60 seconds, and otherwise returns
        /// its exit code.
        /// </summary>
        static int Run(string args, string registry = "registry")
        {
            using (Process p = Start(args, registry))
            {
                Assert.True(p.WaitForExit(60000));
                return p.ExitCode;
            }
        }

        /// <summary>The site's stand-in on the given port (0 for a free one), and its address.</summary>
        internal static Process Site(int port, out string address)
        {
            var p = Process.Start(new ProcessStartInfo("python3", "\"" + Path.Combine(Dir, "site.py") + "\" " + port) {
                UseShellExecute = false, RedirectStandardOutput = true });
            address = p.StandardOutput.ReadLine();
            return p;
        }

        [Fact]
        public void SelfTestPasses()
        {
            Assert.Equal(0, Run("--selftest"));
        }

        [Fact]
        public void OutReportsTheMadeUpPcWithItsDedicatedCard()
        {
            string file = Path.GetTempFileName();
            Assert.Equal(0, Run("--out \"" + file + "\""));
            string report = File.ReadAllText(file);
            Assert.Contains("Windows: Windows 11 Pro 24H2", report);
            Assert.Contains("Processor: Madeup Core M7-9000 8-Core Processor", report);
            // Report formats MemoryGB with "0.#", so 16.0 prints as "16".
            Assert.Contains("Dedicated graphics card: NVIDIA GeForce RTX 4060 Ti  -  16 GB of graphics memory", report);
            // Only Best is named in the report, so no other adapter in the made-up registry may
            // show up.
            Assert.DoesNotContain("Intel", report);
            Assert.DoesNotContain("AMD", report);
            Assert.Matches(@"RAM: [1-9][0-9]* GB", report);
            Assert.Matches(@"Free disk space \(.+\): [0-9]+ GB", report);
        }

        [Fact]
        public void OutWithNothingToReadStillWritesEveryRow()
        {
            string file = Path.GetTempFileName();
            // With nothing readable, Best is null, so the Graphics row is written instead of the
            // dedicated card row, and an empty Windows value shows as "unknown".
            Assert.Equal(0, Run("--out \"" + file + "\"", "no-such-registry"));
            string report = File.ReadAllText(file);
            Assert.Contains("Windows: unknown", report);
            Assert.Contains("Graphics: None found  -  integrated graphics, no dedicated card", report);
        }

        [Fact]
        public void ShotWritesAPngOfTheWindow()
        {
            string file = Path.GetTempFileName();
            Assert.Equal(0, Run("--shot \"" + file + "\""));
            using (var image = new Bitmap(file))
            {
                Assert.Equal(ImageFormat.Png, image.RawFormat);
                // The window's client area is 660 x 760, and its frame comes on top.
                Assert.InRange(image.Width, 660, 700);
                Assert.InRange(image.Height, 760, 820);
            }
        }

        [Fact]
        public void RelaySendsTheMadeUpPcWhenThePageAsks()
        {
            // RAM and free disk come from this machine rather than the registry, so they are
            // computed the way Detect computes them: RAM is rounded, and free disk is cut down to
            // whole GB.
            long ram = (long)Math.Round(new Microsoft.VisualBasic.Devices.ComputerInfo().TotalPhysicalMemory / GB);
            long disk = (long)(new DriveInfo(Path.GetPathRoot(Environment.GetFolderPath(
                Environment.SpecialFolder.UserProfile))).AvailableFreeSpace / GB);
            string site;
            using (Process stub = Site(0, out site))
            using (Process app = Start("--site " + site + "/"))
            {
                try
                {
                    var web = new WebClient();
                    // Pressing "Check my PC" is refused until the app has opened its session.
                    string code = Retry(() => web.UploadString(site + "/api/pc-app/check", ""));
                    string json = Retry(() => web.DownloadString(site + "/api/pc-app/sessions/" + code + "/specs"));
                    // Vram prints 16.0 with the invariant culture as "16", and the card's name has
                    // no quotes or angle brackets to strip.
                    Assert.Equal("{\"ramGB\":" + ram + ",\"vramGB\":16,\"gpuName\":\"NVIDIA GeForce RTX 4060 Ti\",\"diskGB\":" + disk + "}", json);
                }
                finally
                {
                    // Both processes are killed even when an assertion fails, so neither outlives
                    // the test.
                    app.Kill();
                    stub.Kill();
                }
            }
        }

        static string Retry(Func<string> call)
        {
            // Up to 120 tries, 500 ms apart, which is about a minute. An empty reply or a
            // WebException counts as not ready yet.
            for (int i = 0; i < 120; i++, Thread.Sleep(500))
            {
                try
                {
                    string text = call();
                    if (text != "") return text;
                }
                catch (WebException) { }
            }
            throw new TimeoutException();
        }
    }

    /// <summary>The relay's error paths, run in this process against the stand-in.</summary>
    public class RelayTests
    {
        [Fact]
        public void UnreachableSiteIsReportedAndTriedAgainUntilStopped()
        {
            // Port 0 gets a free port, and stopping the listener leaves nothing listening there,
            // so every call the relay makes is refused.
            var free = new TcpListener(IPAddress.Loopback, 0);
            free.Start();
            Relay.Site = "http://127.0.0.1:" + ((IPEndPoint)free.LocalEndpoint).Port;
            free.Stop();
            int errors = 0;
            var relay = new Relay(new Specs(), (text, step) => { if (step == -1) Interlocked.Increment(ref errors); });
            var thread = new Thread(relay.Run);
            thread.Start();
            // Two errors show that the relay reported the failure and tried again after its
            // 2-second wait instead of stopping.
            Assert.True(SpinWait.SpinUntil(() => errors >= 2, 20000));
            relay.Stop();
            Assert.True(thread.Join(5000));
            // No session was ever opened, so the code is still empty.
            Assert.Equal("", relay.Code);
        }

        [Fact]
        public void ASiteThatForgotTheCodeGetsANewSession()
        {
            string site;
            Process stub = ProgramTests.Site(0, out site);
            Relay.Site = site;
            var relay = new Relay(new Specs(), (text, step) => { });
            new Thread(relay.Run) { IsBackground = true }.Start();
            try
            {
                Assert.True(SpinWait.SpinUntil(() => relay.Code != "", 20000));
                string first = relay.Code;
                stub.Kill();
                stub.WaitForExit();
                stub = ProgramTests.Site(new Uri(site).Port, out site);
                Assert.True(SpinWait.SpinUntil(() => relay.Code != "" && relay.Code != first, 20000));
            }
            finally
            {
                relay.Stop();
                stub.Kill();
            }
        }
    }
}
