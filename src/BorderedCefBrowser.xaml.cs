/*
 * Hosts one Chromium view inside a bordered WPF control for showing a paged HTML chapter, and
 * forwards script-side events and geometry queries to the parent. Load hands the HTML to the
 * browser; when page script reports it has loaded, the stored ViewerHtmlStyle is applied through a
 * chain of browser calls, then the load callback runs and a render timer starts. Each later Paint
 * restarts that timer, so the render callback fires only once painting has stayed quiet for 300
 * ms. Mouse presses are also debounced, turning link or image reports from script into LinkClicked
 * or ImageClicked. The BrowserType dependency property decides stacking order and paging state
 * among sibling browsers.
 */
using CefSharp;
using CefSharp.Wpf;
using ExCSS;
using System;
using System.Collections.Generic;
using System.Security.Policy;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

namespace GalriTix
{
    /// <summary>
    /// BorderedCefBrowser.xaml에 대한 상호 작용 논리
    /// </summary>
    public partial class BorderedCefBrowser : UserControl
    {
        /// <summary>
        /// Replaced by InitializeBrowser, which disposes the previous instance and puts the new one
        /// in the border.
        /// </summary>
        public CefBrowser Browser;
        /// <summary>
        /// Exposed to page script by InitializeBrowser; its events drive loading, scrap selection
        /// and click handling here.
        /// </summary>
        private JavascriptBoundObject JavascriptBound;

        /// <summary>
        /// Debounces Paint events after a load. It is discarded on every stop and recreated on the
        /// next start.
        /// </summary>
        private DispatcherTimer _renderingTimer;
        /// <summary>
        /// Delays click handling by 500 ms after the last mouse press, so a double click is judged
        /// by its final click count.
        /// </summary>
        private DispatcherTimer _mouseDownTimer;

        /// <summary>
        /// Set by Load and cleared just before it runs, so each load's callback runs at most once.
        /// </summary>
        private Action<object> _loadCallback;
        private Action<object> _renderCallback;

        /// <summary>
        /// Set to true by the script Loaded event, even when no style is set and loading stays
        /// unfinished.
        /// </summary>
        public bool IsContextLoaded = false;

        /// <summary>
        /// ClickCount of the latest PreviewMouseDown; read by the mouse timer to choose between
        /// link and image.
        /// </summary>
        private int _mouseClickCount;

        public event EventHandler<JavascriptEventArgs> ScrapSelected;
        public event EventHandler<string> LinkClicked;
        public event EventHandler<string> ImageClicked;

        /// <summary>
        /// Paint events restart the render timer only while this is false; Load sets it true and
        /// the end of the style chain sets it false.
        /// </summary>
        public bool IsLoading = true;

        /// <summary>
        /// Last link or image reported by script. It is held until the mouse timer tick uses or
        /// clears it.
        /// </summary>
        private string _link = string.Empty;
        private string _image = string.Empty;

        public BrowserType BrowserType
        {
            get { return (BrowserType)GetValue(BrowserTypeProperty); }
            set { SetValue(BrowserTypeProperty, value); }
        }

        public static readonly DependencyProperty BrowserTypeProperty =
            DependencyProperty.Register("BrowserType", typeof(BrowserType), typeof(BorderedCefBrowser), new PropertyMetadata(BrowserType.NONE, new PropertyChangedCallback((o, e) =>
            {
                // CURRENT is raised above its siblings; every other value drops the control to
                // ZIndex 0.
                if ((BrowserType)e.NewValue == BrowserType.CURRENT)
                {
                    Panel.SetZIndex((UIElement)o, 1);
                }
                else
                {
                    // NONE returns paging to its starting state: no chapter (-1), page 1 of 1,
                    // zero width.
                    if ((BrowserType)e.NewValue == BrowserType.NONE)
                    {
                        ((BorderedCefBrowser)o).ChapterNo = -1;
                        ((BorderedCefBrowser)o).PageNo = 1;
                        ((BorderedCefBrowser)o).PageCount = 1;
                        ((BorderedCefBrowser)o).PageWidth = 0;
                    }

                    // Only a move from an active role to PREVIOUS scrolls to the last page, with a
                    // zero-based index. For example, PageCount 5 scrolls to page index 4, so going
                    // back shows the chapter's end. A move from NONE does not scroll.
                    if ((BrowserType)e.OldValue != BrowserType.NONE && (BrowserType)e.NewValue == BrowserType.PREVIOUS)
                    {
                        var browser = (BorderedCefBrowser)o;
                        browser.Browser.UiThreadRunAsync(() =>
                        {
                            // Captured inside the UI-thread delegate so that ScrollPage
                            // continuations return to the UI thread.
                            var uiThreadTaskScheduler = TaskScheduler.FromCurrentSynchronizationContext();
                            browser.Browser.ScrollPage(uiThreadTaskScheduler, browser.PageCount - 1, (b, w) => { });
                        }, DispatcherPriority.DataBind);
                    }

                    Panel.SetZIndex((UIElement)o, 0);
                }
            })));


        public int ChapterNo { get; set; }
        public int PageNo { get; set; }
        public double PageWidth { get; set; }
        public int ScrollWidth { get; set; }
        public int PageCount { get; set; }

        public ViewerHtmlStyle ViewerHtmlStyle { get; set; }

        public BorderedCefBrowser()
        {
            InitializeComponent();

            InitializeBrowser();
        }

        public void InitializeBrowser()
        {
            // Reinitialising tears down the old browser first, detaching it from the border before
            // disposing it.
            if (Browser != null)
            {
                border.Child = null;
                Browser.Dispose();
                Browser = null;
            }

            // -1 marks that no chapter has been loaded into the new browser.
            ChapterNo = -1;

            Browser = new CefBrowser();
            JavascriptBound = new JavascriptBoundObject();

            // Must be registered before any page loads so that page script can reach the bound
            // object under this name.
            Browser.RegisterJsObject("BraroliaViewerBound", JavascriptBound);
            border.Child = Browser;

            // The mouse timer is kept across reinitialisation; only the first call creates it.
            if (_mouseDownTimer == null)
            {
                _mouseDownTimer = new DispatcherTimer();
                _mouseDownTimer.Interval = new TimeSpan(0, 0, 0, 0, 500);
                _mouseDownTimer.Tick += _mouseDownTimer_Tick;
            }

            JavascriptBound.Loaded += (s, e) =>
            {
                IsContextLoaded = true;
                // Without a style the chain below never runs. IsLoading then stays true, so Paint
                // never starts the render timer and neither callback fires.
                if (ViewerHtmlStyle == null)
                {
                    return;
                }

                // Runs synchronously at Render priority. Each style step is started only from the
                // previous step's callback, so the seven settings are applied strictly in order
                // and the load callback runs only after the color step completes.
                Browser.UiThreadRunSync(new Action(() =>
                {
                    var uiThreadTaskScheduler = TaskScheduler.FromCurrentSynchronizationContext();

                    Browser.SetFontFamily(ViewerHtmlStyle, uiThreadTaskScheduler, (b) =>
                    {
                        Browser.SetLineHeight(ViewerHtmlStyle, uiThreadTaskScheduler, (c) =>
                        {
                            Browser.SetMargin(ViewerHtmlStyle, uiThreadTaskScheduler, (d) =>
                            {
                                Browser.SetTextIndent(ViewerHtmlStyle, uiThreadTaskScheduler, (t) =>
                                {
                                    Browser.SetBottom(ViewerHtmlStyle, uiThreadTaskScheduler, (f) =>
                                    {
                                        Browser.SetTextAlign(ViewerHtmlStyle, uiThreadTaskScheduler, (g) =>
                                        {
                                            Browser.SetColor(ViewerHtmlStyle, uiThreadTaskScheduler, (r) =>
                                            {
                                                // Cleared only here, once all styling is done, so
                                                // Paint events raised while styling do not start
                                                // render timing early.
                                                IsLoading = false;
                                                if (_loadCallback != null)
                                                {
                                                    // Cleared before calling so one Load gets at most one
                                                    // load callback, and a Load made inside it keeps its own.
                                                    Action<object> loadCallback = _loadCallback;
                                                    _loadCallback = null;
                                                    loadCallback(null);
                                                }

                                                // Starts render timing even if no Paint follows, so
                                                // the render callback still fires 300 ms after
                                                // styling.
                                                StartRenderTimer();
                                            });
                                        });
                                    });
                                });
                            });
                        });
                    });
                }), DispatcherPriority.Render);
            };

            Browser.Paint += (s, e) =>
            {
                // Each paint after loading pushes the render deadline back. For example, paints at
                // 0, 100 and 250 ms give a render callback near 550 ms.
                if (!IsLoading)
                {
                    RestartRenderTimer();
                }
            };

            JavascriptBound.ScrapSelected += (s, e) =>
            {
                ScrapSelected?.Invoke(this, e);
            };

            JavascriptBound.LinkClicked += (s, e) =>
            {
                // Only stored; the mouse timer decides later whether the press was a single click
                // on a link.
                _link = e;
            };

            JavascriptBound.ImageClicked += (s, e) =>
            {
                _image = e;
            };

            this.PreviewMouseDown += (s, e) =>
            {
                // A double click gives two presses with ClickCount 1 and then 2. Restarting the
                // timer on each press means only the count of the last press is judged.
                _mouseClickCount = e.ClickCount;
                if (_mouseDownTimer.IsEnabled)
                {
                    _mouseDownTimer.Stop();
                }

                _mouseDownTimer.Start();
            };
        }

        /// <summary>
        /// Creates the timer only when none exists, so StartRenderTimer does not add a second Tick
        /// handler.
        /// </summary>
        private void CreateRenderTimer()
        {
            if (_renderingTimer == null)
            {
                _renderingTimer = new DispatcherTimer();
                _renderingTimer.Interval = new TimeSpan(0, 0, 0, 0, 300);
                _renderingTimer.Tick += _renderingTimer_Tick;
            }
        }

        private void StartRenderTimer()
        {
            CreateRenderTimer();
            _renderingTimer?.Start();
        }

        /// <summary>
        /// Unhooks and drops the timer so a later start builds a fresh one with a single handler.
        /// </summary>
        private void StopRenderTimer()
        {
            if (_renderingTimer != null)
            {
                _renderingTimer.Tick -= _renderingTimer_Tick;
                _renderingTimer.Stop();
                _renderingTimer = null;
            }
        }

        /// <summary>
        /// Stops and recreates the timer, giving a full new 300 ms wait from now.
        /// </summary>
        private void RestartRenderTimer()
        {
            StopRenderTimer();
            StartRenderTimer();
        }

        public void Dispose()
        {
            StopRenderTimer();
            _mouseDownTimer.Stop();
            Browser.Dispose();
        }

        public bool CanExecuteScript
        {
            get
            {
                // False before a browser exists and while the main frame cannot yet run script.
                return (Browser != null && Browser.CanExecuteJavascriptInMainFrame);
            }
        }

        /// <summary>
        /// Fires once, 500 ms after the last mouse press.
        /// </summary>
        private void _mouseDownTimer_Tick(object sender, EventArgs e)
        {

            _mouseDownTimer.Stop();

            // A single click opens a link and a double click opens an image. Any other case, such
            // as a double click on a link, discards both values so that a stale value cannot fire
            // on a later click.
            if (_mouseClickCount == 1 && !string.IsNullOrEmpty(_link))
            {
                LinkClicked?.Invoke(this, _link);
                _link = string.Empty;
                _image = string.Empty;
            }
            else if (_mouseClickCount == 2 && !string.IsNullOrEmpty(_image))
            {
                ImageClicked?.Invoke(this, _image);
                _link = string.Empty;
                _image = string.Empty;
            }
            else
            {
                _link = string.Empty;
                _image = string.Empty;
            }
        }

        private void _renderingTimer_Tick(object sender, EventArgs e)
        {
            // Stopped first so the render callback is delivered only once per quiet period.
            StopRenderTimer();

            if (_renderCallback != null)
            {
                Action<object> renderCallback = _renderCallback;
                _renderCallback = null;
                renderCallback(null);
            }
        }

        public void Load(string url, string html, int chapterNo, double pageWidth, ViewerHtmlStyle style, Action<object> callback, Action<object> renderCallback)
        {
            // Marks loading so that Paint events from the new page do not restart render timing
            // until styling finishes.
            IsLoading = true;

            // Replaces any callbacks still pending from an earlier Load, which then never run.
            _loadCallback = callback;
            _renderCallback = renderCallback;

            ViewerHtmlStyle = style;
            ChapterNo = chapterNo;
            PageWidth = pageWidth;

            // LoadHtml with a URL serves the HTML through the resource handler factory, so one is
            // created first; ClearResource may have removed it.
            if (Browser.ResourceHandlerFactory == null)
            {
                Browser.ResourceHandlerFactory = new DefaultResourceHandlerFactory(null);
            }

            // The final true registers the HTML for one-time use under url.
            Browser.LoadHtml(html, url, Encoding.UTF8, true);
        }

        public void GetScrollWidth(Action<int> callback)
        {
            Browser.UiThreadRunAsync(() =>
            {
                var uiThreadTaskScheduler = TaskScheduler.FromCurrentSynchronizationContext();
                Browser.GetScrollWidth(uiThreadTaskScheduler, (b, w) =>
                {
                    // A failed script call reports width 0, so the callback always runs.
                    if (b)
                    {
                        callback?.Invoke(w);
                    }
                    else
                    {
                        callback?.Invoke(0);
                    }
                });
            }, DispatcherPriority.DataBind);
        }

        public void SetScrollPage(double pageWidth, Action<double> callback)
        {
            Browser.UiThreadRunAsync(() =>
            {
                var uiThreadTaskScheduler = TaskScheduler.FromCurrentSynchronizationContext();
                // Uses the zero-based page index taken from PageNo, so PageNo 1 scrolls to page 0.
                // A failure reports 0.
                Browser.ScrollPage(uiThreadTaskScheduler, PageNo - 1, (b, w) =>
                {
                    if (b)
                    {
                        callback?.Invoke(w);
                    }
                    else
                    {
                        callback?.Invoke(0);
                    }
                });
            }, DispatcherPriority.DataBind);
        }

        public void GetPageFirstXpath(double pageWidth, Action<string> callback)
        {
            Browser.UiThreadRunAsync(() =>
            {
                var uiThreadTaskScheduler = TaskScheduler.FromCurrentSynchronizationContext();
                Browser.GetPageFirstXPath(uiThreadTaskScheduler, pageWidth, (b, s) =>
                {
                    // A failed call or an empty result both give an empty string.
                    if (b && !string.IsNullOrEmpty(s))
                    {
                        callback?.Invoke(s);
                    }
                    else
                    {
                        callback?.Invoke(string.Empty);
                    }
                });
            }, DispatcherPriority.DataBind);
        }

        public void GetPageFirstId(double pageWidth, Action<List<object>> callback)
        {
            Browser.UiThreadRunAsync(() =>
            {
                var uiThreadTaskScheduler = TaskScheduler.FromCurrentSynchronizationContext();
                Browser.GetPageFirstId(uiThreadTaskScheduler, pageWidth, (b, o) =>
                {
                    // A failure or null result gives an empty list instead of null; a successful
                    // result is cast to List<object>.
                    if (b && o != null)
                    {
                        callback?.Invoke((List<object>)o);
                    }
                    else
                    {
                        callback?.Invoke(new List<object>());
                    }
                });
            }, DispatcherPriority.DataBind);
        }

        public void DrawTtsRect(string color, string startXpath, string endXpath, int startOffSet, int endOffset, Action<double> callback)
        {
            Browser.UiThreadRunAsync(() =>
            {
                var uiThreadTaskScheduler = TaskScheduler.FromCurrentSynchronizationContext();
                Browser.DrawTtsRect(uiThreadTaskScheduler, color, startXpath, endXpath, startOffSet, endOffset, (b, o) =>
                {
                    // A failed call reports 0.
                    if (b)
                    {
                        callback?.Invoke(o);
                    }
                    else
                    {
                        callback?.Invoke(0);
                    }
                });
            }, DispatcherPriority.DataBind);
        }

        public void GetElementByIdLeft(string id, Action<double> callback)
        {
            Browser.UiThreadRunAsync(() =>
            {
                var uiThreadTaskScheduler = TaskScheduler.FromCurrentSynchronizationContext();
                Browser.GetElementByIdLeft(uiThreadTaskScheduler, id, (b, l) =>
                {
                    // A failed call or a missing element reports 0, which cannot be told apart
                    // from a real left of 0.
                    if (b)
                    {
                        callback?.Invoke(l);
                    }
                    else
                    {
                        callback?.Invoke(0);
                    }
                });
            }, DispatcherPriority.DataBind);
        }

        public void GetNodeRectLeftWithXpath(string xpath, Action<double> callback)
        {
            Browser.UiThreadRunAsync(() =>
            {
                var uiThreadTaskScheduler = TaskScheduler.FromCurrentSynchronizationContext();
                Browser.GetNodeLeftWithXpath(uiThreadTaskScheduler, xpath, (b, l) =>
                {
                    // A failure reports 0, the same as a node whose left position is 0.
                    if (b)
                    {
                        callback?.Invoke(l);
                    }
                    else
                    {
                        callback?.Invoke(0);
                    }
                });
            }, DispatcherPriority.DataBind);
        }

        private void JavascriptBound_LinkClicked(object sender, string e)
        {
            LinkClicked?.Invoke(this, e);
        }

        private void JavascriptBound_ScrapSelected(object sender, JavascriptEventArgs e)
        {
            ScrapSelected?.Invoke(this, e);
        }

        /// <summary>
        /// Registers the HTML under url for repeated use, unlike the one-time registration made by
        /// Load.
        /// </summary>
        public void RegisterResource(string html, string url)
        {
            if (Browser.ResourceHandlerFactory == null)
            {
                Browser.ResourceHandlerFactory = new DefaultResourceHandlerFactory(null);
            }

            ((DefaultResourceHandlerFactory)Browser.ResourceHandlerFactory).RegisterHandler(url, CefSharp.ResourceHandler.FromString(html, encoding: null, autoDisposeStream: true, mimeType: "text/html"), oneTimeUse: false);
        }

        public void ClearResource()
        {
            // Empties the handlers and drops the factory; the next Load or RegisterResource
            // creates a new one.
            if (Browser.ResourceHandlerFactory != null && Browser.ResourceHandlerFactory.HasHandlers)
            {
                ((DefaultResourceHandlerFactory)Browser.ResourceHandlerFactory).Handlers.Clear();
                Browser.ResourceHandlerFactory = null;
            }
        }
    }
}
