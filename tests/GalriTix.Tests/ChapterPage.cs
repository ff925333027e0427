/*
 * Writes one chapter page to a temp HTML file and has headless Chromium load it and print its DOM.
 * A load handler runs the test's code on an object r and serialises r into a pre element. That
 * element is cut from the printed DOM, decoded and parsed, and Number, Numbers and Calls read
 * typed values out of the resulting dictionary.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Web.Script.Serialization;

namespace GalriTix.Tests
{
    /// <summary>
    /// A chapter page as SetBodyStyle and SetScripts make it in dual view (body 600px wide in
    /// columns of 280px with a 40px gap, so one page is 640px), loaded in headless Chromium. The
    /// test's script runs once the page has loaded and its result object comes back as a dictionary,
    /// with "calls" holding what BraroliaViewerBound recorded.
    /// </summary>
    internal static class ChapterPage
    {
        /// <summary>
        /// The body holds two 280px columns with a 40px gap between them (280 + 40 + 280 = 600),
        /// and the next column starts after another 40px gap, so page n begins at n × 640.
        /// </summary>
        public const double PageWidth = 640;

        /// <summary>
        /// Each of the five callbacks pushes its name followed by its arguments into window.calls,
        /// which the load handler copies into r.calls.
        /// </summary>
        private const string Recorder =
            "<script>window.calls = []; window.BraroliaViewerBound = {};" +
            "['onLoaded', 'onTextSelected', 'onScrapSelected', 'onChapterLink', 'onImageClick'].forEach(function (n) {" +
            " BraroliaViewerBound[n] = function () { calls.push([n].concat([].slice.call(arguments))); }; });</script>";

        public static string Paragraphs(int count, int words = 60)
        {
            var sb = new StringBuilder();
            for (int i = 1; i <= count; i++)
            {
                sb.Append("<p id=\"p").Append(i).Append("\">Paragraph ").Append(i).Append(':');
                // Words are chosen by (i × 7 + w) mod 12, so the text is the same on every run:
                // paragraph 1 begins "window garden" and paragraph 2 begins "lantern quiet".
                for (int w = 0; w < words; w++) sb.Append(' ').Append(Words[(i * 7 + w) % Words.Length]);
                sb.Append(".</p>");
            }
            return sb.ToString();
        }

        private static readonly string[] Words = "river stone lantern quiet harbour winter letter window garden morning silver thread".Split(' ');

        public static Dictionary<string, object> Run(string head, string body, string test, bool paging = false)
        {
            // With paging set, only the paging script is loaded and the recorder is left out, so
            // r.calls comes back as an empty array.
            string script = paging ? Properties.Resources.paging_1_0_0_min : Properties.Resources.aladinviewer_1_0_1_min;
            string html = "<!DOCTYPE html><html><head><meta charset=\"utf-8\">" + head + (paging ? "" : Recorder) +
                "<style id='aladinviewerstyle'> div { text-align:center; !important;} p::selection { background: #a8d1ff; } </style>" +
                "<script type=\"text/javascript\">" + script + "</script>" +
                "<script>window.addEventListener('load', function () { var r = {}; try { (function (r) {" + test + "\n})(r); }" +
                " catch (e) { r.error = e + ' ' + e.stack; } r.calls = window.calls || [];" +
                " var o = document.createElement('pre'); o.id = 'out'; o.textContent = JSON.stringify(r); document.documentElement.appendChild(o); });</script>" +
                "</head><body style=\"overflow: hidden; width: 600px; height: 400px; column-fill: auto; column-width: 280px; column-gap: 40px; padding: 0px !important; margin: 0px !important;\">" +
                body + "</body></html>";

            // Each run gets its own folder for the page and for Chromium's profile; the folder is
            // deleted in finally even when Run throws.
            string dir = Path.Combine(Path.GetTempPath(), "galritix-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            try
            {
                string file = Path.Combine(dir, "chapter.html");
                File.WriteAllText(file, html);
                var start = new ProcessStartInfo("chromium",
                    "--headless --no-sandbox --disable-gpu --no-first-run --disable-background-networking --disable-component-update --disable-sync --disable-quic" +
                    " --user-data-dir=" + Path.Combine(dir, "profile") + " --window-size=800,600 --dump-dom file://" + file)
                {
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true
                };
                string dom;
                using (var process = Process.Start(start))
                {
                    // Standard error is drained in the background and thrown away, so Chromium
                    // cannot stall on a full error pipe while standard output is read to its end.
                    process.ErrorDataReceived += (s, e) => { };
                    process.BeginErrorReadLine();
                    dom = process.StandardOutput.ReadToEnd();
                    process.WaitForExit(60000);
                }

                // With no marker, the load handler never wrote its result, and the whole dump goes
                // into the message.
                int from = dom.IndexOf("<pre id=\"out\">", StringComparison.Ordinal);
                if (from < 0) throw new InvalidOperationException("The page gave no result: " + dom);
                from += "<pre id=\"out\">".Length;
                // The text runs to the first </pre> after the marker. It is HTML-decoded because
                // the dump escapes characters such as < and & inside the JSON.
                string json = WebUtility.HtmlDecode(dom.Substring(from, dom.IndexOf("</pre>", from, StringComparison.Ordinal) - from));
                // JavaScriptSerializer turns JSON objects into Dictionary<string, object> and
                // arrays into object[], the shapes the helpers below cast to.
                var result = (Dictionary<string, object>)new JavaScriptSerializer().DeserializeObject(json);
                if (result.ContainsKey("error")) throw new InvalidOperationException("The page's script failed: " + result["error"]);
                return result;
            }
            finally
            {
                Directory.Delete(dir, true);
            }
        }

        public static double Number(this Dictionary<string, object> result, string key)
        {
            return Convert.ToDouble(result[key]);
        }

        public static List<double> Numbers(this Dictionary<string, object> result, string key)
        {
            return ((object[])result[key]).Select(Convert.ToDouble).ToList();
        }

        public static List<string[]> Calls(this Dictionary<string, object> result, string name)
        {
            // Each call is recorded as [name, arg1, ...]. Calls with the given name are kept and
            // their arguments returned as strings, e.g. ["onScrapSelected", "h_3_12"] gives {
            // "h_3_12" }.
            return ((object[])result["calls"]).Cast<object[]>().Where(c => (string)c[0] == name)
                .Select(c => c.Skip(1).Select(a => Convert.ToString(a)).ToArray()).ToList();
        }
    }
}
