using System;
using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;
using Microsoft.Win32;

namespace JalvaLin
{
    internal static class Detect
    {
        const double GB = 1024.0 * 1024 * 1024;

        /// <summary>
        /// A card counts when it has at least 2 GB of its own memory and is not the basic display
        /// adapter, a virtual adapter, or Intel's integrated graphics. Intel's dedicated cards are Arc.
        /// </summary>
        public static bool IsDedicated(Gpu g)
        {
            string n = g.Name.ToLowerInvariant();
            return g.MemoryGB >= 2 && !n.Contains("basic display") && !n.Contains("virtual")
                && !(n.Contains("intel") && !n.Contains(" arc"));
        }

        /// <summary>Reads this PC. What cannot be read is left as Specs has it; nothing throws.</summary>
        public static Specs Run()
        {
            var s = new Specs();
            const string nt = @"SOFTWARE\Microsoft\Windows NT\CurrentVersion";
            s.Windows = (Read(nt, "ProductName") + " " + Read(nt, "DisplayVersion")).Trim();
            s.Cpu = Read(@"HARDWARE\DESCRIPTION\System\CentralProcessor\0", "ProcessorNameString");
            s.Threads = Environment.ProcessorCount;
            try { s.RamGB = (int)Math.Round(new Microsoft.VisualBasic.Devices.ComputerInfo().TotalPhysicalMemory / GB); }
            catch { }

            // The display adapters are the numbered subkeys of this class. Its Properties subkey
            // cannot even be opened, so it is never tried.
            const string cls = @"SYSTEM\CurrentControlSet\Control\Class\{4d36e968-e325-11ce-bfc1-08002be10318}";
            try
            {
                using (RegistryKey adapters = Registry.LocalMachine.OpenSubKey(cls))
                    foreach (string sub in adapters.GetSubKeyNames())
                    {
                        string name = Regex.IsMatch(sub, "^[0-9]+$") ? Read(cls + "\\" + sub, "DriverDesc") : "";
                        if (name == "") continue;
                        // WMI's AdapterRAM stops at 4 GB, and so does the 32-bit MemorySize, so
                        // the 64-bit value comes first.
                        object v = Value(cls + "\\" + sub, "HardwareInformation.qwMemorySize")
                            ?? Value(cls + "\\" + sub, "HardwareInformation.MemorySize");
                        byte[] raw = v as byte[];
                        if (raw != null) { Array.Resize(ref raw, 8); v = BitConverter.ToInt64(raw, 0); }
                        if (v is int) v = (uint)(int)v;
                        s.Gpus.Add(new Gpu { Name = name, MemoryGB = Math.Round(Convert.ToDouble(v) / GB, 1) });
                    }
            }
            catch { }
            foreach (Gpu g in s.Gpus)
                if (IsDedicated(g) && (s.Best == null || g.MemoryGB > s.Best.MemoryGB)) s.Best = g;

            try
            {
                s.Drive = Path.GetPathRoot(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile));
                s.DiskFreeGB = (long)(new DriveInfo(s.Drive).AvailableFreeSpace / GB);
            }
            catch { }

            string apps = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs");
            s.Ollama = File.Exists(Path.Combine(apps, "Ollama", "ollama.exe")) ? "installed" : "not installed";
            s.LmStudio = Directory.Exists(Path.Combine(apps, "LM Studio")) ? "installed" : "not installed";
            s.Python = "not installed";
            try
            {
                // Older Pythons print the version to the error stream. The Store's stand-in for
                // python.exe prints a hint there too, but exits with an error.
                var p = Process.Start(new ProcessStartInfo("python", "--version") {
                    UseShellExecute = false, CreateNoWindow = true,
                    RedirectStandardOutput = true, RedirectStandardError = true });
                string text = (p.StandardOutput.ReadToEnd() + p.StandardError.ReadToEnd()).Trim();
                p.WaitForExit();
                if (p.ExitCode == 0 && text != "") s.Python = text;
            }
            catch { }
            return s;
        }

        static object Value(string key, string name)
        {
            try { using (RegistryKey k = Registry.LocalMachine.OpenSubKey(key)) return k == null ? null : k.GetValue(name); }
            catch { return null; }
        }

        static string Read(string key, string name)
        {
            return Convert.ToString(Value(key, name)).Trim();
        }
    }
}
