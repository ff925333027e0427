/*
 * Configures an embedded Chromium browser control. It installs a context menu handler that empties
 * every menu, turns off application cache, databases, local storage and plugins, and keeps web
 * security and WebGL on. It also marks Ctrl+C, Ctrl+A and Ctrl+X key presses as handled.
 */
using CefSharp;
using CefSharp.Wpf;
using System.Windows;
using System.Windows.Input;

namespace GalriTix
{
    public class CefBrowser : ChromiumWebBrowser
    {
        public CefBrowser() : base()
        {
            MenuHandler = new MenuHandler();

            BrowserSettings.ApplicationCache = CefState.Disabled;
            BrowserSettings.DefaultEncoding = "UTF-8";
            BrowserSettings.Databases = CefState.Disabled;
            BrowserSettings.LocalStorage = CefState.Disabled;
            BrowserSettings.Plugins = CefState.Disabled;
            BrowserSettings.WebSecurity = CefState.Enabled;
            BrowserSettings.WebGl = CefState.Enabled;
        }

        protected override void OnAddressChanged(string oldValue, string newValue)
        {
            base.OnAddressChanged(oldValue, newValue);
        }

        protected override void OnCleanupElementChanged(FrameworkElement oldValue, FrameworkElement newValue)
        {
            base.OnCleanupElementChanged(oldValue, newValue);
        }

        protected override void OnPreviewKeyDown(KeyEventArgs e)
        {
            // Modifiers must equal Control exactly, so Ctrl+Shift+C is not caught. The event is
            // marked handled before base runs, so WPF treats the key press as already handled.
            if ((e.Key == Key.C && Keyboard.Modifiers == ModifierKeys.Control) ||
                (e.Key == Key.A && Keyboard.Modifiers == ModifierKeys.Control) ||
                (e.Key == Key.X && Keyboard.Modifiers == ModifierKeys.Control))
                e.Handled = true;

            base.OnPreviewKeyDown(e);
        }
    }

    public class MenuHandler : IContextMenuHandler
    {
        public void OnBeforeContextMenu(IWebBrowser browserControl, IBrowser browser, IFrame frame, IContextMenuParams parameters, IMenuModel model)
        {
            // Clearing the model removes every item before the menu is shown, so no entries are
            // offered.
            model.Clear();
        }

        public bool OnContextMenuCommand(IWebBrowser browserControl, IBrowser browser, IFrame frame, IContextMenuParams parameters, CefMenuCommand commandId, CefEventFlags eventFlags)
        {
            return false;
        }

        public void OnContextMenuDismissed(IWebBrowser browserControl, IBrowser browser, IFrame frame)
        {
        }

        public bool RunContextMenu(IWebBrowser browserControl, IBrowser browser, IFrame frame, IContextMenuParams parameters, IMenuModel model, IRunContextMenuCallback callback)
        {
            // Returning false leaves showing the menu to CEF's default handling, which receives
            // the model cleared above.
            return false;
        }
    }
}
