/*
 * Wraps a WPF Chromium browser that loads one chapter of HTML at a time, restyles it after
 * loading, and reports back through a one-shot callback. LoadHtml stores the chapter item, style
 * and callback in fields. When the browser reports that loading has stopped, a chain of style
 * steps runs on the UI thread, each started from the previous step's callback, and only the last
 * step hands the stored item to the callback. The layout queries run page scripts and give 0 when
 * the browser, its main frame or script execution is unavailable, or the script fails.
 */
using System;
using CefSharp;
using CefSharp.Wpf;
using System.Windows.Threading;
using System.Text;
using System.Threading.Tasks;

namespace GalriTix
{
    public class PagingCefBrowser : ChromiumWebBrowser
    {
        #region event

        public event EventHandler<PagingEventArgs> Paging;
        /// <summary>
        /// Raises Paging with the sender passed in rather than this browser; with no subscribers it
        /// does nothing.
        /// </summary>
        public void OnPaging(object sender, PagingEventArgs e)
        {
            Paging?.Invoke(sender, e);
        }

        #endregion

        /// <summary>
        /// Every style step reads this after a load; LoadHtml overwrites it, so a call without a
        /// style sets it to null.
        /// </summary>
        public ViewerHtmlStyle ViewerHtmlStyle { get; set; }

        public PagingCefBrowser() : base()
        {
            BrowserSettings.Plugins = CefState.Enabled;
            BrowserSettings.ApplicationCache = CefState.Enabled;
            BrowserSettings.DefaultEncoding = "UTF-8";
            BrowserSettings.Databases = CefState.Enabled;
            BrowserSettings.LocalStorage = CefState.Enabled;
            BrowserSettings.WebSecurity = CefState.Enabled;
            BrowserSettings.WebGl = CefState.Enabled;

            // The load-finished handling, and with it the LoadHtml callback, depends on this
            // subscription.
            this.LoadingStateChanged += PagingCefBrowser_LoadingStateChanged;
        }

        private void PagingCefBrowser_LoadingStateChanged(object sender, LoadingStateChangedEventArgs e)
        {
            // Only the change to not loading starts restyling; the event raised when loading
            // begins is ignored.
            if(e.IsLoading == false)
            {
                // The scheduler is captured inside the UI-thread run because
                // FromCurrentSynchronizationContext takes the context of the calling thread, so
                // every step below continues on the dispatcher.
                this.UiThreadRunSync(() => {
                    var uiThreadTaskScheduler = TaskScheduler.FromCurrentSynchronizationContext();
                    // The seven steps are nested so they run in this fixed order, each only after
                    // the previous one calls back; a step that never calls back stops the chain
                    // and the chapter is not reported.
                    this.RemoveStyle(uiThreadTaskScheduler, r => {
                        this.SetFontFamily(ViewerHtmlStyle, uiThreadTaskScheduler, b => {
                            this.SetLineHeight(ViewerHtmlStyle, uiThreadTaskScheduler, c => {
                                this.SetMargin(ViewerHtmlStyle, uiThreadTaskScheduler, d => {
                                    this.SetTextIndent(ViewerHtmlStyle, uiThreadTaskScheduler, s => {
                                        this.SetBottom(ViewerHtmlStyle, uiThreadTaskScheduler, f => {
                                            this.SetTextAlign(ViewerHtmlStyle, uiThreadTaskScheduler, g => {
                                                // The callback is cleared before its one call, so a later
                                                // load-state change without a new LoadHtml call does
                                                // not report the chapter again, and a LoadHtml made
                                                // inside the callback keeps its own callback.
                                                Action<Itemref> loadCallback = _loadCallback;
                                                _loadCallback = null;
                                                loadCallback?.Invoke(_itemref);
                                            });
                                        });
                                    });
                                });
                            });
                        });
                    });
                }, DispatcherPriority.Render);
            }
        }

        public void PagingDispose(bool isDispose)
        {
            // Disposes only when true; false leaves the browser alive.
            if (isDispose)
            {
                Dispose();
            }
        }

        private Action<Itemref> _loadCallback;
        private Itemref _itemref;
        private double _pageWidth;
        /// <summary>
        /// The fields are set before navigation starts, so the load-finished handler reads this
        /// call's item, style and callback; itemref must not be null, since its Url is used as the
        /// page address.
        /// </summary>
        public void LoadHtml(Itemref itemref, string html, double pageWidth, Action<Itemref> callback, ViewerHtmlStyle style = null)
        {
            ViewerHtmlStyle = style;
            _itemref = itemref;
            _pageWidth = pageWidth;
            _loadCallback = callback;

            this.LoadHtml(html, itemref.Url, Encoding.UTF8, true);
        }

        public void GetScrollWidth(Action<Int32> action)
        {
            // All three checks must pass before a script runs; otherwise the action gets 0 at
            // once.
            if (GetBrowser() != null && this.GetMainFrame() != null && CanExecuteJavascriptInMainFrame)
            {
                this.EvaluateScriptAsync("document.body.scrollWidth").ContinueWith(x =>
                {
                    // A failed evaluation also reports 0, so callers cannot tell a zero width from
                    // a failure.
                    if (x.Result.Success) action?.Invoke(Convert.ToInt32(x.Result.Result));
                    else action?.Invoke(0);
                });
            }
            else
            {
                action?.Invoke(0);
            }
        }

        public void GetNodeLeftWithXpath(string xpath, Action<double> action)
        {
            this.UiThreadRunAsync(() =>
            {
                // As in the load handler, the scheduler is captured on the UI thread; a false
                // success flag from the helper is turned into 0.
                var uiThreadTaskScheduler = TaskScheduler.FromCurrentSynchronizationContext();
                this.GetNodeLeftWithXpath(uiThreadTaskScheduler, xpath, (b, d) =>
                {
                    if (b) action?.Invoke(d);
                    else action?.Invoke(0);
                });
            }, DispatcherPriority.DataBind);
        }

        public async Task<double> GetNodeLeftWithXpathAsync(string xpath)
        {
            double left = 0;
            if(this.GetBrowser() != null && this.GetMainFrame() != null && this.CanExecuteJavascriptInMainFrame)
            {
                // The xpath is escaped so quotes or line breaks in it cannot end the single-quoted
                // script literal; for example, a'b is sent as 'a\'b'.
                var result = await this.EvaluateScriptAsync("ADVJS.DOMUtils.xPathNodeLeft('" + EscapeScriptString(xpath) + "')");

                if (result.Success)
                {
                    // A failed result leaves left at 0, the same value returned when no script can
                    // run.
                    left = Convert.ToDouble(result.Result);
                }
            }
            return left;
        }

        public void GetSelectionNodeLeft(string startXpath, string endXpath, int startOffSet, int endOffset, Action<double> action)
        {
            this.UiThreadRunAsync(() =>
            {
                var uiThreadTaskScheduler = TaskScheduler.FromCurrentSynchronizationContext();
                this.GetSelectionNodeLeft(uiThreadTaskScheduler, startXpath, endXpath, startOffSet, endOffset, (b, d) =>
                {
                    // Unlike GetNodeLeftWithXpath, the success flag is ignored and the value is
                    // passed on as given.
                    action?.Invoke(d);
                });
            }, DispatcherPriority.DataBind);
        }

        public async Task<double> GetSelectionNodeLeft(string startXpath, string endXpath, int startOffSet, int endOffset)
        {
            double left = 0;
            if (this.GetBrowser() != null && this.GetMainFrame() != null && this.CanExecuteJavascriptInMainFrame)
            {
                // Both xpaths are escaped for their quoted literals and the offsets are written as
                // plain numbers; for example, offsets 3 and 10 give selectionNodeLeft('/p[1]',
                // '/p[2]', 3, 10).
                var result = await this.EvaluateScriptAsync(string.Format("ADVJS.DOMUtils.selectionNodeLeft('{0}', '{1}', {2}, {3})", EscapeScriptString(startXpath), EscapeScriptString(endXpath), startOffSet, endOffset));
                if (result.Success)
                {
                    left = Convert.ToDouble(result.Result);
                }
            }
            return left;
        }

        public void GetSelectionNodeRight(string startXpath, string endXpath, int startOffSet, int endOffset, Action<double> action)
        {
            this.UiThreadRunAsync(() =>
            {
                var uiThreadTaskScheduler = TaskScheduler.FromCurrentSynchronizationContext();
                // The value is forwarded whatever the success flag says.
                this.GetSelectionNodeRight(uiThreadTaskScheduler, startXpath, endXpath, startOffSet, endOffset, (b, d) =>
                {
                    action?.Invoke(d);
                });
            }, DispatcherPriority.DataBind);
        }

        public void GetElementByIdLeft(string id, Action<double> action)
        {
            this.UiThreadRunAsync(() =>
            {
                var uiThreadTaskScheduler = TaskScheduler.FromCurrentSynchronizationContext();
                // The helper's success flag is ignored here too, and its value is forwarded.
                this.GetElementByIdLeft(uiThreadTaskScheduler, id, (b, d) =>
                {
                    action?.Invoke(d);
                });
            }, DispatcherPriority.DataBind);
        }

        private static string EscapeScriptString(string value)
        {
            // Backslashes are doubled first, so the backslashes added for quotes and line breaks
            // are not doubled again: a\b becomes a\\b and a'b becomes a\'b. Null gives null, which
            // C# concatenation and string.Format both write as empty text, so the script receives
            // ''.
            return value?.Replace("\\", "\\\\").Replace("'", "\\'").Replace("\r", "\\r").Replace("\n", "\\n");
        }
    }
}
