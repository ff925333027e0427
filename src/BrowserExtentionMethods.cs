/*
 * Drives a page-side script library named ADVJS from WPF code by building JavaScript call strings
 * and sending them to a ChromiumWebBrowser. Calls that return nothing go through ExecuteScript.
 * Calls that return data go through the EvaluateScript overloads, which pass a success flag and
 * the converted result to a callback run on the caller's TaskScheduler. Every string argument is
 * passed through JsString before it is placed inside single quotes in the script. Each path first
 * checks that the browser, its main frame and JavaScript execution are available; when they are
 * not, ExecuteScript does nothing and the EvaluateScript overloads report failure at once. The
 * last helpers marshal work onto the browser's dispatcher and look up an item's Url by index.
 */
using BraroliaSharp.Util;
using CefSharp;
using CefSharp.Wpf;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Threading;

namespace GalriTix
{
    public static class BrowserExtentionMethods
    {
        public static void RemoveScrapAll(this ChromiumWebBrowser browser)
        {
            ExecuteScript(browser, "ADVJS.ScrapUtils.removeAll()");
        }

        public static void RemoveScrap(this ChromiumWebBrowser browser, int seq, int index, ScrapType type)
        {
            // The element key is built as prefix_seq_index, with prefix "h" for
            // ScrapType.HIGHLIGHT and "m" for any other type; for example seq 3, index 0 and
            // HIGHLIGHT give 'h_3_0'. SetBackground and DrawSelectedRect build the same key, so a
            // scrap drawn with one seq and index can later be recoloured or removed with the same
            // values.
            ExecuteScript(browser, string.Format("ADVJS.ScrapUtils.remove('{0}_{1}_{2}')",
                                                type == ScrapType.HIGHLIGHT ? "h" : "m",
                                                seq,
                                                index));
        }
        
        /// <summary>
        /// The text arrives through the callback on taskScheduler; on a null script result the
        /// string is null.
        /// </summary>
        public static void GetSelectedText(this ChromiumWebBrowser browser, TaskScheduler taskScheduler, Action<bool, string> action)
        {
            browser.EvaluateScript<string>("ADVJS.ScrapUtils.selectedText()", taskScheduler, action);
        }

        public static void SetBackground(this ChromiumWebBrowser browser, int seq, int index, string color, ScrapType type)
        {
            ExecuteScript(browser, string.Format("ADVJS.ScrapUtils.setBackground('{0}_{1}_{2}', '{3}')",
                                                    type == ScrapType.HIGHLIGHT ? "h" : "m",
                                                    seq,
                                                    index,
                                                    JsString(color)));
        }
        
        public static void DrawSelectedRect(this ChromiumWebBrowser browser, int seq, int index, ScrapType type, string color, string startXpath, string endXpath, int startOffSet, int endOffset, int isLine)
        {
            // String arguments are escaped and quoted, while the offsets and isLine are inserted
            // unquoted, so the script receives them as JavaScript numbers.
            ExecuteScript(browser, string.Format("ADVJS.ScrapUtils.draw('{0}_{1}_{2}', '{3}', '{4}', '{5}', {6}, {7}, {8})",
                                                   type == ScrapType.HIGHLIGHT ? "h" : "m",
                                                   seq,
                                                   index,
                                                   JsString(color),
                                                   JsString(startXpath), JsString(endXpath), startOffSet, endOffset, isLine));
        }
        
        public static void RemoveSelection(this ChromiumWebBrowser browser)
        {
            ExecuteScript(browser, "ADVJS.ScrapUtils.removeSelection()");
        }

        public static void RemoveSearch(this ChromiumWebBrowser browser)
        {
            ExecuteScript(browser, "ADVJS.SearchUtils.remove()");
        }
        
        public static void DrawSearchRect(this ChromiumWebBrowser browser, string color, string startXpath, string endXpath, int startOffSet, int endOffset)
        {
            // Uses the same argument layout as DrawTtsRect but sends a trailing 1 where
            // DrawTtsRect sends 0, and it does not wait for a result.
            ExecuteScript(browser, string.Format("ADVJS.SearchUtils.draw('{0}', '{1}', '{2}', {3}, {4}, 1)",
                                                    JsString(color),
                                                    JsString(startXpath), JsString(endXpath), 
                                                    startOffSet, endOffset));
        }

        public static void RemoveTts(this ChromiumWebBrowser browser)
        {
            ExecuteScript(browser, "ADVJS.TtsUtils.remove()");
        }
        
        public static void DrawTtsRect(this ChromiumWebBrowser browser, TaskScheduler taskScheduler, string color, string startXpath, string endXpath, int startOffSet, int endOffset, Action<bool, double> action)
        {
            // Unlike the search drawing, this evaluates the call and passes its numeric return
            // value, converted to double, to action.
            browser.EvaluateScript<double>(string.Format("ADVJS.TtsUtils.draw('{0}', '{1}', '{2}', {3}, {4},  0)",
                                                    JsString(color),
                                                    JsString(startXpath), JsString(endXpath), 
                                                    startOffSet, endOffset), taskScheduler, action);
        }
        
        public static void SetEmptyPage(this ChromiumWebBrowser browser, TaskScheduler taskScheduler, Action<bool> action)
        {
            // action receives only whether the script ran successfully; any return value is
            // dropped.
            browser.EvaluateScript("ADVJS.DOMUtils.setEmptyPage()", taskScheduler, action);
        }
        
        public static void ScrollPage(this ChromiumWebBrowser browser, TaskScheduler taskScheduler, int page, Action<bool, double> action)
        {
            browser.EvaluateScript<double>(string.Format("ADVJS.DOMUtils.scrollPage({0})", page), taskScheduler, action);
        }
        
        public static void GetPageFirstXPath(this ChromiumWebBrowser browser, TaskScheduler taskScheduler, double width, Action<bool, string> action)
        {
            // InvariantCulture keeps the decimal point as '.', so a width of 512.5 is written as
            // 512.5 and not as 512,5, which JavaScript would read as two arguments.
            browser.EvaluateScript<string>(string.Format(CultureInfo.InvariantCulture, "ADVJS.DOMUtils.pageFirstXPath({0})", width), taskScheduler, action);
        }
        
        public static void GetPageFirstId(this ChromiumWebBrowser browser, TaskScheduler taskScheduler, double width, Action<bool, object> action)
        {
            // Uses the untyped overload, so the callback receives the raw script result object
            // without conversion.
            browser.EvaluateScript(string.Format(CultureInfo.InvariantCulture, "ADVJS.DOMUtils.pageFirstId({0})", width), taskScheduler, action);
        }
        
        public static void GetScrollWidth(this ChromiumWebBrowser browser, TaskScheduler taskScheduler, Action<bool, int> action)
        {
            // If the script returns a numeric type other than Int32, the generic overload converts
            // it with Convert.ToInt32, which rounds a fractional value to the nearest integer,
            // with halves going to the even neighbour.
            browser.EvaluateScript<int>("ADVJS.DOMUtils.scrollWidth()", taskScheduler, action);
        }

        public static void GetNodeLeftWithXpath(this ChromiumWebBrowser browser, TaskScheduler taskScheduler, string xpath, Action<bool, double> action)
        {
            // The xpath is escaped before it is quoted, so an expression that contains quotes,
            // such as //p[@id='a'], reaches the script intact.
            browser.EvaluateScript<double>("ADVJS.DOMUtils.xPathNodeLeft('" + JsString(xpath) + "')", taskScheduler, action);
        }

        public static void GetSelectionNodeLeft(this ChromiumWebBrowser browser, TaskScheduler taskScheduler, string startXpath, string endXpath, int startOffSet, int endOffset, Action<bool, double> action)
        {
            browser.EvaluateScript<double>(string.Format("ADVJS.DOMUtils.selectionNodeLeft('{0}', '{1}', {2}, {3})", JsString(startXpath), JsString(endXpath), startOffSet, endOffset), taskScheduler, action);
        }

        public static void GetSelectionNodeRight(this ChromiumWebBrowser browser, TaskScheduler taskScheduler, string startXpath, string endXpath, int startOffSet, int endOffset, Action<bool, double> action)
        {
            // Sends the same arguments as GetSelectionNodeLeft and differs only in the DOMUtils
            // function it calls.
            browser.EvaluateScript<double>(string.Format("ADVJS.DOMUtils.selectionNodeRight('{0}', '{1}', {2}, {3})", JsString(startXpath), JsString(endXpath), startOffSet, endOffset), taskScheduler, action);
        }

        public static void GetElementByIdLeft(this ChromiumWebBrowser browser, TaskScheduler taskScheduler, string id, Action<bool, double> action)
        {
            browser.EvaluateScript<double>("ADVJS.DOMUtils.idNodeLeft('" + JsString(id) + "')", taskScheduler, action);
        }

        private static string JsString(string value)
        {
            // A null value yields an empty string, which ends up as '' in the script.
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

        /// <summary>
        /// Adapts the untyped overload to a typed callback. A null result becomes default(T), for
        /// example 0 for double. A result already of type T is cast directly. Otherwise double, int
        /// and string targets are converted with Convert, so an Int32 result of 12 reaches a double
        /// callback as 12.0. The success flag is passed on unchanged.
        /// </summary>
        public static void EvaluateScript<T>(this ChromiumWebBrowser browser, string script, TaskScheduler taskScheduler, Action<bool, T> action)
        {
            browser.EvaluateScript(script, taskScheduler, new Action<bool, object>((b, o) => {
                if (o == null) action?.Invoke(b, default(T));
                else if (typeof(T).Equals(o.GetType())) action?.Invoke(b, (T)o);
                else
                {
                    if (typeof(T).Equals(typeof(double))) o = Convert.ToDouble(o);
                    else if (typeof(T).Equals(typeof(Int32))) o = Convert.ToInt32(o);
                    else if (typeof(T).Equals(typeof(string))) o = Convert.ToString(o);
                    action?.Invoke(b, (T)o);
                }
            }));
        }

        public static void EvaluateScript(this ChromiumWebBrowser browser, string script, TaskScheduler taskScheduler, Action<bool, object> action)
        {
            // A script is sent only when all four checks pass: a non-null control, an underlying
            // browser, a main frame and CanExecuteJavascriptInMainFrame.
            if (browser != null &&
                browser.GetBrowser() != null &&
                browser.GetMainFrame() != null &&
                browser.CanExecuteJavascriptInMainFrame)
            {
                // The continuation runs on taskScheduler, so passing the UI thread's scheduler
                // lets action touch WPF controls. Success tells whether the script finished
                // without a JavaScript error, and Result holds its return value.
                browser.EvaluateScriptAsync(script)
                    .ContinueWith(x => action?.Invoke(x.Result.Success, x.Result.Result), taskScheduler);
            } else
            {
                // When the checks fail, action is called immediately on the calling thread rather
                // than through taskScheduler.
                action?.Invoke(false, null);
            }
        }

        public static void EvaluateScript(this ChromiumWebBrowser browser, string script, TaskScheduler taskScheduler, Action<bool> action)
        {
            // Uses the same checks and scheduling as the object overload, but the callback gets
            // only the success flag.
            if (browser != null &&
                browser.GetBrowser() != null &&
                browser.GetMainFrame() != null &&
                browser.CanExecuteJavascriptInMainFrame)
            {
                browser.EvaluateScriptAsync(script)
                    .ContinueWith(x => action?.Invoke(x.Result.Success), taskScheduler);
            } else
            {
                action?.Invoke(false);
            }
        }

        public static void ExecuteScript(this ChromiumWebBrowser browser, string script)
        {
            // Sends the script without waiting for or reporting a result; when the checks fail,
            // the call is skipped without notice.
            if (browser != null &&
                browser.GetBrowser() != null &&
                browser.GetMainFrame() != null &&
                browser.CanExecuteJavascriptInMainFrame)
            {
                browser.ExecuteScriptAsync(script);
            }
        }

        /// <summary>
        /// Runs action on the browser's dispatcher thread and waits for it to finish. On that
        /// thread it runs inline. From another thread, Dispatcher.Invoke blocks until it completes
        /// at the given priority. Once dispatcher shutdown has started, it is skipped without
        /// notice.
        /// </summary>
        public static void UiThreadRunSync(this ChromiumWebBrowser browser, Action action, DispatcherPriority priority = DispatcherPriority.DataBind)
        {
            if (browser.Dispatcher.CheckAccess())
            {
                action.Invoke();
            }
            else if (!browser.Dispatcher.HasShutdownStarted)
            {
                browser.Dispatcher.Invoke(action, priority);
            }
        }

        /// <summary>
        /// Behaves like UiThreadRunSync, except that calls from another thread are queued with
        /// BeginInvoke and return at once. Calls already on the dispatcher thread still run inline
        /// before returning.
        /// </summary>
        public static void UiThreadRunAsync(this ChromiumWebBrowser browser, Action action, DispatcherPriority priority = DispatcherPriority.DataBind)
        {
            if (browser.Dispatcher.CheckAccess())
            {
                action.Invoke();
            }
            else if (!browser.Dispatcher.HasShutdownStarted)
            {
                browser.Dispatcher.BeginInvoke(action, priority);
            }
        }

        /// <summary>
        /// Returns the Url of the item at zero-based chapterNo. It returns null when the list is
        /// null or empty or the index is out of range; for a list of three items, chapterNo 3 or -1
        /// yields null.
        /// </summary>
        public static string Url(this List<Itemref> input, int chapterNo)
        {
            string url = null;

            if (input != null && input.Count > 0 &&
                chapterNo >= 0 && chapterNo < input.Count)
                url = input[chapterNo].Url;

            return url;
        }
    }
}
