/*
 * Holds plain data types for the viewer: event details, page position flags and the reading style.
 * BorderedCefBrowser stores a ViewerHtmlStyle and applies it to each loaded page.
 */
using BraroliaSharp.Util;
using System;
using System.Collections.Generic;

namespace GalriTix
{
    public class EpubViewerEventArgs : EventArgs
    {
        public bool IsSuccess { get; set; }
        public bool IsCanceled { get; set; }
        public int ChapterNo { get; set; }
        public int PageNo { get; set; }
        public string Src { get; set; }
        public string Link { get; set; }
        public string Id { get; set; }
        public bool IsExternal { get; set; }
        public int ImageIndex { get; set; }
        public IEnumerable<Item> ImageList { get; set; }
        public string ImagePath { get; set; }
    }

    public class Page
    {
        public int PageNo { get; set; }
        public bool IsFirst { get; set; }
        public bool IsLast { get; set; }
    }

    /// <summary>
    /// After page script reports it has loaded, BorderedCefBrowser applies these settings in
    /// sequence: font family, line height, margin, text indent, bottom, text align, then color.
    /// </summary>
    public class ViewerHtmlStyle
    {
        public string FontName { get; set; }
        public string FontPath { get; set; }
        public double FontSize { get; set; }
        public double LineHeight { get; set; }
        public double Margin { get; set; }
        public double TextIndent { get; set; }
        public double Bottom { get; set; }

        public TextAlign TextAlign { get; set; }

        public string BackgroundColor { get; set; }
        public string ForegroundColor { get; set; }
        public string HighlightColor { get; set; }
        public string MemoColor { get; set; }
        public bool IsHighlightUnderLine { get; set; }
    }
}
