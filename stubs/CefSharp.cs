// Stand-in for CefSharp (Chromium embedded in WPF), which no package registry here serves.
// Chromium is a renderer and is not rebuilt: this file holds only the types and members that
// GalriTix calls or implements, so that the library builds and its own code runs. Nothing
// renders, no browser is ever created, no event fires and no script runs: GetBrowser() stays
// null, IsBrowserInitialized stays false and EvaluateScriptAsync answers that it failed.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace CefSharp
{
    public enum CefState { Default, Enabled, Disabled }

    public enum CefMenuCommand { NotFound = -1 }

    [Flags]
    public enum CefEventFlags { None = 0 }

    public class BrowserSettings
    {
        public CefState ApplicationCache { get; set; }
        public string DefaultEncoding { get; set; }
        public CefState Databases { get; set; }
        public CefState LocalStorage { get; set; }
        public CefState Plugins { get; set; }
        public CefState WebSecurity { get; set; }
        public CefState WebGl { get; set; }
    }

    public interface IBrowser { }

    public interface IFrame { }

    public interface IRequest { }

    public interface IDomNode { }

    public interface IContextMenuParams { }

    public interface IRunContextMenuCallback { }

    public interface IMenuModel
    {
        bool Clear();
    }

    public class JavascriptException { }

    public class JavascriptResponse
    {
        public bool Success { get; set; }
        public object Result { get; set; }
        public string Message { get; set; }
    }

    public class LoadingStateChangedEventArgs : EventArgs
    {
        public LoadingStateChangedEventArgs(bool isLoading)
        {
            IsLoading = isLoading;
        }

        public bool IsLoading { get; private set; }
    }

    public class FrameLoadEndEventArgs : EventArgs { }

    public interface IWebBrowser
    {
        bool CanExecuteJavascriptInMainFrame { get; }
        IBrowser GetBrowser();
    }

    public interface IContextMenuHandler
    {
        void OnBeforeContextMenu(IWebBrowser browserControl, IBrowser browser, IFrame frame, IContextMenuParams parameters, IMenuModel model);
        bool OnContextMenuCommand(IWebBrowser browserControl, IBrowser browser, IFrame frame, IContextMenuParams parameters, CefMenuCommand commandId, CefEventFlags eventFlags);
        void OnContextMenuDismissed(IWebBrowser browserControl, IBrowser browser, IFrame frame);
        bool RunContextMenu(IWebBrowser browserControl, IBrowser browser, IFrame frame, IContextMenuParams parameters, IMenuModel model, IRunContextMenuCallback callback);
    }

    public interface IRenderProcessMessageHandler
    {
        void OnContextCreated(IWebBrowser browserControl, IBrowser browser, IFrame frame);
        void OnContextReleased(IWebBrowser browserControl, IBrowser browser, IFrame frame);
        void OnFocusedNodeChanged(IWebBrowser browserControl, IBrowser browser, IFrame frame, IDomNode node);
        void OnUncaughtException(IWebBrowser browserControl, IBrowser browser, IFrame frame, JavascriptException exception);
    }

    public interface IFindHandler
    {
        void OnFindResult(IWebBrowser browserControl, IBrowser browser, int identifier, int count, Structs.Rect selectionRect, int activeMatchOrdinal, bool finalUpdate);
    }

    /// <summary>
    /// Asked before each navigation; returning false lets it go ahead.
    /// </summary>
    public interface IRequestHandler
    {
        bool OnBeforeBrowse(IWebBrowser browserControl, IBrowser browser, IFrame frame, IRequest request, bool userGesture, bool isRedirect);
    }

    public interface IResourceHandler { }

    public interface IResourceHandlerFactory
    {
        bool HasHandlers { get; }
    }

    /// <summary>
    /// A response registered for a URL; with no browser behind it, nothing ever reads it.
    /// </summary>
    public class ResourceHandler : IResourceHandler
    {
        public static ResourceHandler FromStream(Stream stream, string mimeType = "text/html", bool autoDisposeStream = false)
        {
            // The stream and MIME type are ignored in this stub; CefSharp's handler serves the
            // stream's contents, with that MIME type, as the response.
            return new ResourceHandler();
        }

        public static ResourceHandler FromString(string text, Encoding encoding = null, bool autoDisposeStream = false, string mimeType = "text/html")
        {
            return new ResourceHandler();
        }
    }

    /// <summary>
    /// Handlers registered by URL; nothing asks for them, since no browser loads a page.
    /// </summary>
    public class DefaultResourceHandlerFactory : IResourceHandlerFactory
    {
        public DefaultResourceHandlerFactory(IEqualityComparer<string> comparer = null)
        {
            Handlers = new Dictionary<string, IResourceHandler>(comparer ?? StringComparer.OrdinalIgnoreCase);
        }

        public Dictionary<string, IResourceHandler> Handlers { get; private set; }

        public bool HasHandlers { get { return Handlers.Count > 0; } }

        public bool RegisterHandler(string url, IResourceHandler handler, bool oneTimeUse = false)
        {
            if (!Uri.TryCreate(url, UriKind.Absolute, out Uri uri))
                return false;

            Handlers[uri.ToString()] = handler;
            return true;
        }
    }

    public static class WebBrowserExtensions
    {
        public static IFrame GetMainFrame(this IWebBrowser browser)
        {
            // This is always null here; in CefSharp it returns the main frame of the control's
            // browser.
            return null;
        }

        /// <summary>
        /// This is empty here; in CefSharp the script is sent to the main frame to run, with no
        /// result returned.
        /// </summary>
        public static void ExecuteScriptAsync(this IWebBrowser browser, string script)
        {
        }

        public static Task<JavascriptResponse> EvaluateScriptAsync(this IWebBrowser browser, string script)
        {
            return Task.FromResult(new JavascriptResponse { Success = false, Message = "No browser: the CefSharp stand-in runs no script." });
        }

        /// <summary>
        /// This does nothing here; CefSharp registers the HTML as the response for url and then
        /// loads that url.
        /// </summary>
        public static void LoadHtml(this IWebBrowser browser, string html, string url, Encoding encoding, bool oneTimeUse = false)
        {
        }

        public static void ShowDevTools(this IWebBrowser browser)
        {
        }
    }
}

namespace CefSharp.Structs
{
    public struct Rect
    {
        public Rect(int x, int y, int width, int height)
        {
            X = x;
            Y = y;
            Width = width;
            Height = height;
        }

        public int X { get; private set; }
        public int Y { get; private set; }
        public int Width { get; private set; }
        public int Height { get; private set; }
    }
}

namespace CefSharp.Wpf
{
    public class PaintEventArgs : EventArgs { }

    /// <summary>
    /// The WPF control that would host Chromium. Here it holds its settings and handlers; no
    /// browser is created behind it.
    /// </summary>
    public class ChromiumWebBrowser : ContentControl, IWebBrowser, IDisposable
    {
        private readonly Dictionary<string, object> _boundObjects = new Dictionary<string, object>();

        public ChromiumWebBrowser()
        {
            BrowserSettings = new BrowserSettings();
        }

        public BrowserSettings BrowserSettings { get; set; }
        public IContextMenuHandler MenuHandler { get; set; }
        public IRenderProcessMessageHandler RenderProcessMessageHandler { get; set; }
        public IRequestHandler RequestHandler { get; set; }
        public IFindHandler FindHandler { get; set; }
        public IResourceHandlerFactory ResourceHandlerFactory { get; set; }

        public bool CanExecuteJavascriptInMainFrame { get { return false; } }

        public bool IsBrowserInitialized { get { return false; } }

#pragma warning disable 67 // declared for the callers; nothing here raises them
        public event DependencyPropertyChangedEventHandler IsBrowserInitializedChanged;
        public event EventHandler<LoadingStateChangedEventArgs> LoadingStateChanged;
        public event EventHandler<FrameLoadEndEventArgs> FrameLoadEnd;
        public event EventHandler<PaintEventArgs> Paint;
#pragma warning restore 67

        public IBrowser GetBrowser()
        {
            return null;
        }

        /// <summary>
        /// This is empty here; in CefSharp it navigates the browser to url.
        /// </summary>
        public void Load(string url)
        {
        }

        public void RegisterJsObject(string name, object objectToBind)
        {
            // The object is only kept in a dictionary here; in CefSharp it becomes reachable from
            // page scripts under the given name.
            _boundObjects[name] = objectToBind;
        }

        public void RegisterAsyncJsObject(string name, object objectToBind)
        {
            _boundObjects[name] = objectToBind;
        }

        /// <summary>
        /// This is empty here, so FindHandler is never called; CefSharp searches the page and
        /// reports matches through FindHandler.
        /// </summary>
        public void Find(int identifier, string searchText, bool forward, bool matchCase, bool findNext)
        {
        }

        public void StopFinding(bool clearSelection)
        {
        }

        protected virtual void OnAddressChanged(string oldValue, string newValue)
        {
        }

        protected virtual void OnCleanupElementChanged(FrameworkElement oldValue, FrameworkElement newValue)
        {
        }

        public void Dispose()
        {
            Dispose(true);
        }

        protected virtual void Dispose(bool disposing)
        {
            _boundObjects.Clear();
        }
    }
}
