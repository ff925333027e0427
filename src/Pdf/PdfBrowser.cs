/*
 * Shows a PDF in a WPF Chromium browser and talks to the page's viewer in both directions.
 * Commands go out as plugin.postMessage calls, and replies come back through the object registered
 * under BraroliaViewerBound. After each frame load, an onmessage listener is injected that
 * forwards only six message types to that object. Replies are handled only after the paint timer
 * raises Finished, which attaches the Data handler and asks for load progress. The first progress
 * reply after Load or GoPage fires the stored load callback, and the page-rect and find callbacks
 * are cleared after one use.
 */
using System;
using System.Windows;
using System.Windows.Media;
using System.Windows.Threading;
using CefSharp;
using CefSharp.Wpf;
using System.Collections.Generic;

namespace GalriTix.Pdf
{
    public class PdfBrowser : ChromiumWebBrowser
    {
        /// <summary>
        /// Page handed to the load callback once a load-progress reply arrives.
        /// </summary>
        private int _page;
        private bool _isLast = false;
        /// <summary>
        /// False from Load or GoPage until the first load-progress reply, so later progress replies
        /// do not fire the callback or PdfLoad again.
        /// </summary>
        private bool _isLoaded = false;
        private Action<Int32> _loadCallback;
        /// <summary>
        /// When set, the next page-rect reply goes here instead of to the PageScreenRect event.
        /// </summary>
        private Action<PageRect> _getPageRectCallback = null;
        private Action<Int32> _findCallback = null;
        private JavascriptBoundObject _jbo;
        private FindHandler _findHandler;
        /// <summary>
        /// Must be set before a frame finishes loading; while false, each load rotates the page
        /// right and fits it to the page.
        /// </summary>
        public bool IsScrollView = false;
        private PaintEventTimer EventTimer;

        #region event
        public event EventHandler<PageRect> ViewPort;
        public event EventHandler<PageRect> PageScreenRect;
        public event EventHandler<JavascriptBoundEventArgs> PageLength;
        public event EventHandler<Int32> PageNumber;
        public event EventHandler<List<Object>> Bookmarks;
        public event EventHandler<JavascriptBoundEventArgs> PdfLoad;
        #endregion

        public PdfBrowser()
        {
            // Bitmaps in this control scale at lower quality, which costs less when the view is
            // resized.
            RenderOptions.SetBitmapScalingMode(this, BitmapScalingMode.LowQuality);

            _jbo = new JavascriptBoundObject();
            // The page script calls this name, so it must match BraroliaViewerBound in the
            // injected onmessage handler.
            RegisterAsyncJsObject("BraroliaViewerBound", _jbo);

            // The timer gets this browser, its dispatcher and the bound object, and its Finished
            // event is what starts reply handling.
            EventTimer = new PaintEventTimer(this, TimeSpan.FromSeconds(1), Dispatcher, _jbo);

            this.SizeChanged += PdfBrowser_SizeChanged;
            FrameLoadEnd += PdfBrowser_FrameLoadEnd;
            EventTimer.Finished += EventTimer_Finished;
            RenderProcessMessageHandler = new PdfRenderProcessMessageHandler();
            MenuHandler = new MenuHandler();
            RequestHandler = new RequestHandler();

            if (_findHandler == null) _findHandler = new FindHandler();
            _findHandler.Finding += (s, e) =>
            {
            };
            // A find result goes to the pending SearchText callback once, and then the callback is
            // cleared.
            _findHandler.Finished += (s, e) =>
            {
                _findCallback?.Invoke(e);
                _findCallback = null;
            };

            FindHandler = _findHandler;
        }

        private void EventTimer_Finished(object sender, EventArgs e)
        {
            EventTimer.Dispose();

            // Reply handling begins here; the progress request that follows can complete a Load
            // that started before the timer finished.
            _jbo.Data += _jbo_Data;

            GetLoadProgress();
        }

        private void PdfBrowser_SizeChanged(object sender, SizeChangedEventArgs e)
        {
        }

        public void Load(string url, int page, Action<Int32> loadCallback)
        {
            // Resetting the flag makes the next load-progress reply report this page.
            _isLoaded = false;

            _page = page;
            _loadCallback = loadCallback;

            Load(url);
        }

        public void GoPage(int page, Action<Int32> loadCallback = null)
        {
            _isLoaded = false;

            _page = page;
            _loadCallback = loadCallback;

            // The callback is invoked right after the message is posted, without waiting for a
            // reply from the viewer.
            this.ExecuteScript("plugin.postMessage( { type: 'goToPage', page: " + _page.ToString() + " }, '*')");

            _loadCallback?.Invoke(page);
        }

        public void FitToPage()
        {
            this.ExecuteScriptAsync("plugin.postMessage( { type : 'fitToPage' }, '*')");
        }

        public void FitToWidth()
        {
            this.ExecuteScriptAsync("plugin.postMessage( { type : 'fitToWidth' }, '*')");
        }

        public void PageDown()
        {
            this.ExecuteScriptAsync("plugin.postMessage( { type : 'pageDown' }, '*')");
        }

        public void PageUp()
        {
            this.ExecuteScriptAsync("plugin.postMessage( { type : 'pageUp' }, '*')");
        }

        public void GetBookmarks()
        {
            this.ExecuteScriptAsync("plugin.postMessage( { type : 'bookmarks' }, '*')");
        }

        public void GetPageLength()
        {
            this.ExecuteScriptAsync("plugin.postMessage( { type : 'getPageLength' }, '*')");
        }

        public void GetPageNumber()
        {
            this.ExecuteScriptAsync("plugin.postMessage( { type : 'getPageNumber' }, '*')");
        }

        /// <summary>
        /// This leaves _getPageRectCallback untouched, so if a GetPageRect callback is pending, the
        /// page-0 reply goes to it instead of to PageScreenRect.
        /// </summary>
        public void GetFirstPageRect()
        {
            this.ExecuteScriptAsync("plugin.postMessage( { type : 'getPageScreenRect', page : 0 }, '*')");
        }

        public void GetLoadProgress()
        {
            this.ExecuteScriptAsync("plugin.postMessage( { type : 'getLoadingProgress'}, '*')");
        }

        public void GetPageRect(Int32 page, Action<PageRect> getPageRectCallback = null)
        {
            // Only one callback is held: a second call before the reply replaces the first, and
            // null routes the reply to PageScreenRect.
            _getPageRectCallback = getPageRectCallback;
            this.ExecuteScriptAsync("plugin.postMessage( { type : 'getPageScreenRect', page : " + page.ToString() + " }, '*')");
        }

        public void Rotate(bool right)
        {
            if (right) this.ExecuteScriptAsync("plugin.postMessage( { type : 'rotateRight' }, '*')");
            else this.ExecuteScriptAsync("plugin.postMessage( { type : 'rotateLeft' }, '*')");
        }

        public void SearchText(string text, Action<Int32> callback)
        {
            // A second search before the first finishes replaces the stored callback.
            _findCallback = callback;
            this.Find(0, text, true, false, false);
        }

        public void ClearSearchText()
        {
            this.StopFinding(true);
        }

        private void _jbo_Data(object sender, JavascriptBoundEventArgs e)
        {
            // A null argument or an unlisted data type is ignored.
            if (e != null && e.DataType == BoundDataType.PAGENUMBER)
            {
                PageNumber?.Invoke(this, e.PageNumber);
            }
            else if (e != null && e.DataType == BoundDataType.PAGELENGTH)
            {
                PageLength?.Invoke(this, e);
            }
            else if (e != null && e.DataType == BoundDataType.PAGERECT)
            {
                if (_getPageRectCallback == null) PageScreenRect?.Invoke(this, e.PageRect);
                else
                {
                    _getPageRectCallback?.Invoke(e.PageRect);
                    _getPageRectCallback = null;
                }
            }
            else if (e != null && e.DataType == BoundDataType.BOOKMARKS)
            {
                Bookmarks?.Invoke(this, e.Bookmarks);
            }
            else if (e != null && e.DataType == BoundDataType.LOADPROGRESS)
            {
                // Only the first progress reply after Load or GoPage reports the load: the
                // callback gets the requested page and is cleared, and then PdfLoad is raised.
                if (_isLoaded == false)
                {
                    _isLoaded = true;
                    _loadCallback?.Invoke(_page);
                    _loadCallback = null;
                    PdfLoad?.Invoke(this, e);
                }
            }
            else if(e != null && e.DataType == BoundDataType.VIEWPORT)
            {
                ViewPort?.Invoke(this, e.PageRect);
            }
        }

        protected override void Dispose(bool isDisposing)
        {
            EventTimer.Dispose();
            base.Dispose(isDisposing);

        }

        private void PdfBrowser_FrameLoadEnd(object sender, FrameLoadEndEventArgs e)
        {

            // Each call runs as a separate script in the page, and a top-level var becomes a
            // global, so the later calls reach the same script element; their order must be kept.
            this.ExecuteScriptAsync("var script = document.createElement('script');");
            this.ExecuteScriptAsync("script.setAttribute('text', 'text/javascript');");
            // The listener passes a message to the bound object only when its type is one of the
            // six listed, so any other message from the viewer is dropped.
            this.ExecuteScriptAsync("script.innerText = \"function onmessage(message) " +
                " { if (message != null && message.data != null && (message.data.type == " +
                "'pageNumber' || message.data.type == 'pageLength' || message.data.type == " +
                "'pageScreenRect' || message.data.type == 'bookmarks' || message.data.type == " +
                "'loadProgress' || message.data.type == 'viewport')) { BraroliaViewerBound.getData(message.data); } }\";");
            this.ExecuteScriptAsync("document.body.appendChild(script);");
            this.ExecuteScriptAsync("window.addEventListener('message', onmessage);");
            this.ExecuteScriptAsync("document.body.style.backgroundColor = ''");
            // Scrolling in the viewer is turned off on every load, and paging goes through the
            // commands instead.
            this.ExecuteScriptAsync("plugin.postMessage( { type : 'enableScrolling', isEnable : false }, '*')");

            if (IsScrollView == false)
            {
                this.ExecuteScriptAsync("plugin.postMessage( { type : 'rotateRight' }, '*')");
                this.ExecuteScriptAsync("plugin.postMessage( { type : 'fitToPage' }, '*')");
            }
        }
    }
}
