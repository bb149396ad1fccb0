using System;
using System.Globalization;
using System.Text;

namespace JalvaLin
{
    /// <summary>The hardware as the website's link, and as the text that is copied or written out.</summary>
    internal static class Web
    {
        public static string Url(Specs s)
        {
            string url = Relay.Site + "/which-llm-can-my-pc-run?os=windows&ram=" + s.RamGB;
            // With no dedicated card the gpu parameter is left out and vram is sent as 0.
            if (s.Best != null) url += "&gpu=" + Uri.EscapeDataString(s.Best.Name);
            return url + "&vram=" + Vram(s) + "&disk=" + s.DiskFreeGB;
        }

        /// <summary>The graphics memory in GB with "." as the decimal point, 0 without a dedicated card.</summary>
        public static string Vram(Specs s)
        {
            return (s.Best == null ? 0 : s.Best.MemoryGB).ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>One "Label: value" line for each row of the window's list.</summary>
        public static string Report(Specs s)
        {
            var b = new StringBuilder();
            Line(b, "Windows", s.Windows);
            Line(b, "Processor", s.Cpu + "  (" + s.Threads + " threads)");
            Line(b, "RAM", s.RamGB > 0 ? s.RamGB + " GB" : "could not be read");
            if (s.Best != null)
                Line(b, "Dedicated graphics card", s.Best.Name + "  -  " +
                    s.Best.MemoryGB.ToString("0.#", CultureInfo.InvariantCulture) + " GB of graphics memory");
            else
                Line(b, "Graphics", MainForm.IntegratedName(s) + "  -  integrated graphics, no dedicated card");
            Line(b, "Free disk space (" + s.Drive + ")", s.DiskFreeGB >= 0 ? s.DiskFreeGB + " GB" : "could not be read");
            Line(b, "Ollama", s.Ollama);
            Line(b, "LM Studio", s.LmStudio);
            Line(b, "Python (for AirLLM)", s.Python);
            return b.ToString();
        }

        static void Line(StringBuilder b, string label, string value)
        {
            // As in the window, an empty value shows as "unknown".
            b.AppendLine(label + ": " + (string.IsNullOrEmpty(value) ? "unknown" : value));
        }
    }
}
