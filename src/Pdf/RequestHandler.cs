using CefSharp;

namespace GalriTix.Pdf
{
    /// <summary>
    /// Lets every navigation of the PDF browser go ahead, as Chromium does by default.
    /// </summary>
    public class RequestHandler : IRequestHandler
    {
        public bool OnBeforeBrowse(IWebBrowser browserControl, IBrowser browser, IFrame frame, IRequest request, bool userGesture, bool isRedirect)
        {
            return false;
        }
    }
}
