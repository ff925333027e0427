using System;
using System.Windows.Ink;

namespace GalriTix.Pdf
{
    public enum ViewType
    {
        TWOPAGE,
        ONEPAGE,
        SCROLLPAGE,
        FITPAGE
    }

    /// <summary>
    /// The kind of post that the page script sent to JavascriptBoundObject.GetData.
    /// </summary>
    public enum BoundDataType
    {
        VIEWPORT,
        PAGENUMBER,
        PAGELENGTH,
        PAGERECT,
        BOOKMARKS,
        LOADPROGRESS
    }

    public enum InkCanvasType
    {
        LEFT,
        RIGHT
    }

    public class PageRect
    {
        public double X { get; set; }
        public double Y { get; set; }
        public double Width { get; set; }
        public double Height { get; set; }
        public double Zoom { get; set; }
        public double ViewPortWidth { get; set; }
        public double ViewPortHeight { get; set; }
    }

    public class BrowserEventArgs : EventArgs
    {
        public bool IsBrowserInitialized { get; set; }
    }

    /// <summary>
    /// One undo or redo entry: the strokes a change added to and removed from one canvas.
    /// </summary>
    public class InkCanvasStroke
    {
        public InkCanvasStroke()
        {
        }

        public InkCanvasStroke(InkCanvasType inkCanvasType, StrokeCollection added, StrokeCollection removed)
        {
            InkCanvasType = inkCanvasType;
            Added = added;
            Removed = removed;
        }

        public InkCanvasType InkCanvasType { get; set; }
        public StrokeCollection Added { get; set; }
        public StrokeCollection Removed { get; set; }
    }
}
