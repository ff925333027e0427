/*
 * Applies reading-view style settings from a ViewerHtmlStyle to the loaded page by calling
 * page-side functions such as changeColor, changeMargin and removeStyle. Each setter either sends
 * the chosen value or, when the value counts as unset, removes the matching CSS property, then
 * reports success through action on taskScheduler. SetFontFamily hands off to SetFontStyle, so the
 * family is changed first and the font size second, and action is called only after the last step.
 * Numbers are formatted with InvariantCulture, so decimals are written with a point.
 */
using BraroliaSharp.Util;
using CefSharp.Wpf;
using System;
using System.Globalization;
using System.Text;
using System.Threading.Tasks;

namespace GalriTix
{
    public static class FontSettingExtentionMethods
    {
        public static void SetColor(this ChromiumWebBrowser browser, ViewerHtmlStyle viewerHtmlStyle, TaskScheduler taskScheduler, Action<bool> action)
        {
            // The color path runs when at least one color is set. Only when both are empty does it
            // call setEmptyColor and report success immediately, without waiting for the script.
            if (!string.IsNullOrEmpty(viewerHtmlStyle.BackgroundColor) ||
                !string.IsNullOrEmpty(viewerHtmlStyle.ForegroundColor))
            {
                // An empty color first has its property removed: background through
                // removeBodyStyle and text color through removeStyle. changeColor still receives
                // both values, with the empty one passed as ''.
                if (string.IsNullOrEmpty(viewerHtmlStyle.BackgroundColor))
                {
                    browser.ExecuteScript("removeBodyStyle(null, 'background-color')");
                }

                if (string.IsNullOrEmpty(viewerHtmlStyle.ForegroundColor))
                {
                    browser.ExecuteScript("removeStyle(null, 'color')");
                }

                browser.EvaluateScript("changeColor(null, '" + JsString(viewerHtmlStyle.BackgroundColor) + "', '" + JsString(viewerHtmlStyle.ForegroundColor) + "')", taskScheduler, b => {
                    action?.Invoke(b);
                });
            }
            else
            {
                browser.ExecuteScript("setEmptyColor()");
                action?.Invoke(true);
            }
        }

        public static void RemoveStyle(this ChromiumWebBrowser browser, TaskScheduler taskScheduler, Action<bool> action)
        {
            browser.EvaluateScript("removeStyleAll(null)", taskScheduler, b => {
                action?.Invoke(b);
            });
        }

        public static void SetTextAlign(this ChromiumWebBrowser browser, ViewerHtmlStyle viewerHtmlStyle, TaskScheduler taskScheduler, Action<bool> action)
        {
            // DEFAULT removes text-align. The four named values map to their CSS keywords, and any
            // other value sends an empty string to changeParagraphAlign.
            if (viewerHtmlStyle.TextAlign != TextAlign.DEFAULT)
            {
                string txtAlign = string.Empty;
                if (viewerHtmlStyle.TextAlign == TextAlign.JUSTIFY) txtAlign = "justify";
                else if (viewerHtmlStyle.TextAlign == TextAlign.LEFT) txtAlign = "left";
                else if (viewerHtmlStyle.TextAlign == TextAlign.RIGHT) txtAlign = "right";
                else if (viewerHtmlStyle.TextAlign == TextAlign.CENTER) txtAlign = "center";
                browser.EvaluateScript("changeParagraphAlign(null, '" + txtAlign + "')", taskScheduler, a => {
                    action?.Invoke(a);
                });
            }
            else
            {
                browser.EvaluateScript("removeStyle(null, 'text-align')", taskScheduler, a => {
                    action?.Invoke(a);
                });
            }
        }

        public static void SetBottom(this ChromiumWebBrowser browser, ViewerHtmlStyle viewerHtmlStyle, TaskScheduler taskScheduler, Action<bool> action)
        {
            // A Bottom of 1, or of zero or below, counts as unset and removes margin-bottom; for
            // example 1.5 sends changeMarginBottom(null, 1.5). SetTextIndent, SetLineHeight and
            // the font-size step use the same rule.
            if (viewerHtmlStyle.Bottom > 0 && viewerHtmlStyle.Bottom != 1)
            {
                browser.EvaluateScript(string.Format(CultureInfo.InvariantCulture, "changeMarginBottom(null, {0})", viewerHtmlStyle.Bottom), taskScheduler, a => {
                    action?.Invoke(a);
                });
            }
            else
            {
                browser.EvaluateScript("removeStyle(null, 'margin-bottom')", taskScheduler, a => {
                    action?.Invoke(a);
                });
            }
        }

        public static void SetTextIndent(this ChromiumWebBrowser browser, ViewerHtmlStyle viewerHtmlStyle, TaskScheduler taskScheduler, Action<bool> action)
        {
            if (viewerHtmlStyle.TextIndent > 0 && viewerHtmlStyle.TextIndent != 1)
            {
                browser.EvaluateScript(string.Format(CultureInfo.InvariantCulture, "changeTextIndent(null, {0})", viewerHtmlStyle.TextIndent), taskScheduler, a => {
                    action?.Invoke(a);
                });
            }
            else
            {
                browser.EvaluateScript("removeStyle(null, 'text-indent')", taskScheduler, a => {
                    action?.Invoke(a);
                });
            }
        }

        public static void SetMargin(this ChromiumWebBrowser browser, ViewerHtmlStyle viewerHtmlStyle, TaskScheduler taskScheduler, Action<bool> action)
        {
            // Unlike the other numeric settings, any nonzero Margin is applied, including negative
            // values and 1.
            if (viewerHtmlStyle.Margin != 0)
            {
                browser.EvaluateScript(string.Format(CultureInfo.InvariantCulture, "changeMargin(null, {0})", viewerHtmlStyle.Margin), taskScheduler, a => {
                    action?.Invoke(a);
                });
            }
            else
            {
                // Removing the margin takes two scripts run one after the other. action gets the
                // result of the margin-right removal, and the margin-left result is not checked.
                browser.EvaluateScript("removeStyle(null, 'margin-left')", taskScheduler, a => {
                    browser.EvaluateScript("removeStyle(null, 'margin-right')", taskScheduler, b => {
                        action?.Invoke(b);
                    });
                });
            }
        }

        public static void SetLineHeight(this ChromiumWebBrowser browser, ViewerHtmlStyle viewerHtmlStyle, TaskScheduler taskScheduler, Action<bool> action)
        {
            if (viewerHtmlStyle.LineHeight > 0 && viewerHtmlStyle.LineHeight != 1)
            {
                browser.EvaluateScript(string.Format(CultureInfo.InvariantCulture, "changeLineHeight(null, {0})", viewerHtmlStyle.LineHeight), taskScheduler, a => {
                    action?.Invoke(a);
                });
            }
            else
            {
                browser.EvaluateScript("removeStyle(null, 'line-height')", taskScheduler, a => {
                    action?.Invoke(a);
                });
            }
        }

        public static void SetFontFamily(this ChromiumWebBrowser browser, ViewerHtmlStyle viewerHtmlStyle, TaskScheduler taskScheduler, Action<bool> action)
        {
            // With a font path, the font is first registered under FontName through addFontStyle;
            // without one, the font-family property is removed. Either way, the result of that
            // step is ignored and SetFontStyle continues.
            if (!string.IsNullOrEmpty(viewerHtmlStyle.FontPath))
            {
                browser.EvaluateScript("addFontStyle('" + JsString(viewerHtmlStyle.FontName) + "', '" + JsString(viewerHtmlStyle.FontPath) + "')", taskScheduler, a => {
                    SetFontStyle(browser, viewerHtmlStyle, taskScheduler, action);
                });
            }
            else
            {
                browser.EvaluateScript("removeStyle(null, 'font-family')", taskScheduler, a => {
                    SetFontStyle(browser, viewerHtmlStyle, taskScheduler, action);
                });
            }
        }

        private static string JsString(string value)
        {
            if (value == null) return string.Empty;
            var sb = new StringBuilder(value.Length);
            foreach (char c in value)
            {
                if (c == '\\' || c == '\'' || c == '"') sb.Append('\\').Append(c);
                else if (c < ' ' || c == '<' || c == '>' || c == '\u2028' || c == '\u2029') sb.AppendFormat("\\u{0:x4}", (int)c);
                else sb.Append(c);
            }
            return sb.ToString();
        }

        private static void SetFontStyle(ChromiumWebBrowser browser, ViewerHtmlStyle viewerHtmlStyle, TaskScheduler taskScheduler, Action<bool> action)
        {
            // The name "Origin" skips changeFontFamily and only adjusts the size. The comparison
            // is case-sensitive, so "origin" takes the other branch.
            if (string.Compare(viewerHtmlStyle.FontName, "Origin") == 0)
            {
                if (viewerHtmlStyle.FontSize > 0 && viewerHtmlStyle.FontSize != 1)
                {
                    browser.EvaluateScript(string.Format(CultureInfo.InvariantCulture, "changeFontSize(null, {0})", viewerHtmlStyle.FontSize), taskScheduler, f => {
                        action?.Invoke(f);
                    });
                }
                else
                {
                    browser.EvaluateScript("removeStyle(null, 'font-size')", taskScheduler, r => {
                        action?.Invoke(r);
                    });
                }
            }
            else
            {
                // The size is set only after changeFontFamily completes, and the size step's
                // success flag is the one passed to action.
                browser.EvaluateScript("changeFontFamily(null, '" + JsString(viewerHtmlStyle.FontName) + "')", taskScheduler, b => {
                    if (viewerHtmlStyle.FontSize > 0 && viewerHtmlStyle.FontSize != 1)
                    {
                        browser.EvaluateScript(string.Format(CultureInfo.InvariantCulture, "changeFontSize(null, {0})", viewerHtmlStyle.FontSize), taskScheduler, f => {
                            action?.Invoke(f);
                        });
                    }
                    else
                    {
                        browser.EvaluateScript("removeStyle(null, 'font-size')", taskScheduler, r => {
                            action?.Invoke(r);
                        });
                    }
                });
            }
        }
    }
}
