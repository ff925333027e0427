/*
 * Serves as the object that page script calls into; it parses the string arguments script passes
 * and raises typed .NET events. BorderedCefBrowser registers it with the browser and subscribes to
 * its events. A scrap tap gives an existing scrap (IsNew false), and a text selection gives a new
 * range (IsNew true).
 */
using BraroliaSharp.Util;
using CefSharp.Wpf;
using System;
using System.Windows;

namespace GalriTix
{
    public class JavascriptBoundObject
    {
        public event EventHandler<JavascriptEventArgs> ScrapSelected;
        public event EventHandler<string> LinkClicked;
        public event EventHandler<string> ImageClicked;
        public event EventHandler Loaded;

        public JavascriptBoundObject()
        {
        }

        /// <summary>
        /// Called by page script once the page is ready; it triggers styling in BorderedCefBrowser.
        /// </summary>
        public void OnLoaded()
        {
            Loaded?.Invoke(this, null);
        }

        public void OnScrapSelected(string index)
        {
            if (!string.IsNullOrEmpty(index))
            {
                // Expects "prefix_seq_index". For example, "h_3_12" gives HIGHLIGHT with Seq 3 and
                // Index 12, and "m_..." gives MEMO. Any other prefix still raises the event with
                // NONE, while a wrong part count or non-numeric parts raise nothing.
                var values = index.Split('_');
                var seq = 0;
                var trueIndex = 0;
                var type = ScrapType.NONE;

                if (values.Length == 3 && int.TryParse(values[1], out seq) && int.TryParse(values[2], out trueIndex))
                {
                    if (string.Compare(values[0], "h") == 0)
                    {
                        type = ScrapType.HIGHLIGHT;
                    }
                    else if (string.Compare(values[0], "m") == 0)
                    {
                        type = ScrapType.MEMO;
                    }

                    ScrapSelected?.Invoke(this, new JavascriptEventArgs { Index = trueIndex, Seq = seq, ScrapType = type, IsNew = false });
                }
            }
        }

        public void OnTextSelected(string start, string end, string text)
        {
            // Each end is "xpath:offset", and identical ends (an empty selection) are ignored. For
            // example, "/p[1]:4" and "/p[2]:9" give offsets 4 and 9. An xpath containing ':'
            // splits into more than two parts and is rejected.
            if (!string.IsNullOrEmpty(start) && !string.IsNullOrEmpty(end) && string.Compare(start, end) != 0)
            {
                var starts = start.Split(':');
                var ends = end.Split(':');

                var startOffset = 0;
                var endOffset = 0;

                if (starts.Length == 2 && ends.Length == 2 && !string.IsNullOrEmpty(starts[0]) && !string.IsNullOrEmpty(ends[0])
                    && int.TryParse(starts[1], out startOffset) && int.TryParse(ends[1], out endOffset))
                {
                    ScrapSelected?.Invoke(this, new JavascriptEventArgs { StartXPath = starts[0], EndXPath = ends[0], StartOffSet = startOffset, EndOffSet = endOffset, SelectedText = text, IsNew = true });
                }
            }
        }

        public void OnChapterLink(string link)
        {
            LinkClicked?.Invoke(this, link);
        }

        public void OnImageClick(string link)
        {
            ImageClicked?.Invoke(this, link);
        }
    }

    public class JavascriptEventArgs : EventArgs
    {
        public ScrapType ScrapType { get; set; }
        public int Index { get; set; }
        public int Seq { get; set; }
        public string StartXPath { get; set; }
        public string EndXPath { get; set; }
        public int StartOffSet { get; set; }
        public int EndOffSet { get; set; }
        public string SelectedText { get; set; }
        public bool IsNew { get; set; }
    }
}
