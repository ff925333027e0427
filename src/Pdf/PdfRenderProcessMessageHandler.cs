/*
 * Implements CefSharp's render-process message callbacks with empty bodies, so JavaScript context
 * creation and release, focus changes and uncaught script exceptions are received and ignored.
 */
using CefSharp;
using System.Windows;

namespace GalriTix.Pdf
{
    public class PdfRenderProcessMessageHandler : IRenderProcessMessageHandler
    {
        public void OnContextCreated(IWebBrowser browserControl, IBrowser browser, IFrame frame)
        {
        }

        public void OnContextReleased(IWebBrowser browserControl, IBrowser browser, IFrame frame)
        {
        }

        public void OnFocusedNodeChanged(IWebBrowser browserControl, IBrowser browser, IFrame frame, IDomNode node)
        {
        }

        public void OnUncaughtException(IWebBrowser browserControl, IBrowser browser, IFrame frame, JavascriptException exception)
        {
        }
    }
}
