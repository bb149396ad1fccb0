using System;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace JalvaLin
{
    /// <summary>
    /// Holds a session open on the website, and sends the hardware each time the site's page asks
    /// for it. Progress and errors go to the report callback, from the relay's own thread.
    /// </summary>
    public sealed class Relay
    {
        /// <summary>The website, without a trailing slash. --site sets it.</summary>
        public static string Site = "https://www.galvara.com";

        /// <summary>The steps in order. Step i is reported as i + 1, so the last one fills the bar.</summary>
        public static readonly string[] Steps = {
            "Connected. Press \"Check my PC\" on the website.",
            "The website asked. Sending your hardware...",
            "Sent. The website now shows which models this PC can run."
        };

        readonly Specs specs;
        readonly Action<string, int> report;
        readonly ManualResetEvent stop = new ManualResetEvent(false);

        /// <summary>The code the site gave this session, empty until then.</summary>
        public volatile string Code = "";

        public Relay(Specs s, Action<string, int> report)
        {
            specs = s;
            this.report = report;
        }

        /// <summary>Blocks until Stop is called.</summary>
        public void Run()
        {
            bool failed = false;
            while (!stop.WaitOne(0))
            {
                try
                {
                    if (Code == "")
                    {
                        Code = Call("/api/pc-app/sessions", "").Trim();
                        report(Steps[0], 1);
                    }
                    else if (Call("/api/pc-app/sessions/" + Code, null).Trim() == "asked")
                    {
                        report(Steps[1], 2);
                        // Once the specs arrive the session waits again, so the page can ask again.
                        Call("/api/pc-app/sessions/" + Code + "/specs", SpecsJson(specs));
                        report(Steps[2], 3);
                    }
                    else if (failed) report(Steps[0], 1);
                    failed = false;
                }
                catch (Exception e)
                {
                    var response = e is WebException ? ((WebException)e).Response as HttpWebResponse : null;
                    // The site no longer knows the code, so a new session is opened at once.
                    if (Code != "" && response != null && response.StatusCode == HttpStatusCode.NotFound)
                    {
                        Code = "";
                        continue;
                    }
                    failed = true;
                    report(e.Message, -1);
                }
                stop.WaitOne(2000);
            }
        }

        public void Stop()
        {
            stop.Set();
        }

        /// <summary>A GET when body is null, else a POST of body as JSON.</summary>
        static string Call(string path, string body)
        {
            using (var web = new WebClient())
            {
                web.Encoding = Encoding.UTF8;
                if (body == null) return web.DownloadString(Site + path);
                web.Headers[HttpRequestHeader.ContentType] = "application/json";
                return web.UploadString(Site + path, body);
            }
        }

        /// <summary>
        /// The request body the site's page takes. Quotes and angle brackets are taken out of the
        /// card's name, and the spaces they leave are collapsed, since the page rejects the whole
        /// call for them.
        /// </summary>
        public static string SpecsJson(Specs s)
        {
            string json = "{\"ramGB\":" + s.RamGB + ",\"vramGB\":" + Web.Vram(s);
            if (s.Best != null)
                json += ",\"gpuName\":\"" + Regex.Replace(Regex.Replace(s.Best.Name, "[\"<>]", ""), " {2,}", " ").Trim() + "\"";
            return json + ",\"diskGB\":" + s.DiskFreeGB + "}";
        }
    }
}
