/*
 * Plain enumerations in two namespaces; no member sets a value, so each takes its position from 0,
 * e.g. TextAlign.DEFAULT is 0 and CENTER is 4.
 */
namespace BraroliaSharp.Util
{
    public enum ScrapType
    {
        NONE,
        HIGHLIGHT,
        MEMO
    }

    public enum TextAlign
    {
        DEFAULT,
        JUSTIFY,
        LEFT,
        RIGHT,
        CENTER
    }
}

namespace GalriTix
{
    public enum ImageUnit
    {
        NONE,
        PERCENT,
        PIXELS,
        POINTS,
        EM
    }

    public enum PagingStatus
    {
        START,
        PAGING,
        FINISH
    }

    public enum BrowserType
    {
        NONE,
        CURRENT,
        PREVIOUS
    }

    /// <summary>
    /// With no members, its only named value is none; its default is 0.
    /// </summary>
    public enum ResultCode
    {
    }
}
