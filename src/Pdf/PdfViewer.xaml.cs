/*
 * Hosts a PDF in an embedded Chromium viewer and lays two ink canvases over it, one for each
 * visible page, so the user can draw on a one- or two-page spread. Load requests a URL that
 * RegisterResource has mapped to a PDF stream. Once the document loads, the viewer reports
 * bookmarks, page count and the first-page rectangle through events, and these results complete
 * one-shot callbacks and feed the width arithmetic used by GoPage, zooming and the view-mode
 * switches. Navigation keeps a 0-based index in _page and hands 1-based numbers to callers. Stroke
 * changes become undo entries that UndoStroke and RedoStroke replay, with _isUndo keeping the
 * replays from being recorded again.
 */
using CefSharp;
using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Media;

namespace GalriTix.Pdf
{
    public partial class PdfViewer : UserControl
    {
        #region Properties
        /// <summary>
        /// Layout mode that drives column widths, fitting and page stepping; it is TWOPAGE unless
        /// set otherwise.
        /// </summary>
        public static readonly System.Windows.DependencyProperty ViewTypeProperty
            = System.Windows.DependencyProperty.Register(
                nameof(ViewType),
                typeof(ViewType),
                typeof(PdfViewer),
                new System.Windows.PropertyMetadata(ViewType.TWOPAGE));

        public ViewType ViewType
        {
            get { return (ViewType)GetValue(ViewTypeProperty); }
            set { SetValue(ViewTypeProperty, value); }
        }

        /// <summary>
        /// Width published for the page grid: NaN by default, then twice the first page rectangle's
        /// height once the viewer reports that rectangle.
        /// </summary>
        public static readonly System.Windows.DependencyProperty GridWidthProperty
            = System.Windows.DependencyProperty.Register(
                nameof(GridWidth),
                typeof(double),
                typeof(PdfViewer),
                new System.Windows.PropertyMetadata(Double.NaN));

        public double GridWidth
        {
            get { return (double)GetValue(GridWidthProperty); }
            set { SetValue(GridWidthProperty, value); }
        }
        #endregion


        #region Declarations
        /// <summary>
        /// Maps virtual URLs to PDF streams. The same factory object is installed into the browser
        /// when it reports initialization, so handlers registered earlier are already in it when
        /// Load runs.
        /// </summary>
        private CefSharp.DefaultResourceHandlerFactory _resourceHandlerFactory;
        private System.IO.MemoryStream _contentStream;
        /// <summary>
        /// A single instance that is reused every time BrowserInitialized is raised.
        /// </summary>
        private BrowserEventArgs _browserEventArgs;

        /// <summary>
        /// 0-based index of the current page, which the navigation methods step and the timer
        /// callbacks receive.
        /// </summary>
        private int _page;
        /// <summary>
        /// Page count reported by the viewer. It is 0 until reported, so GoPage ignores every index
        /// until then.
        /// </summary>
        private int _pageLength;
        private System.Action<double> _pageChangedCallback;
        /// <summary>
        /// _pageNumberCallback, _pdfLoadCallback, _bookmarksCallback, _canvasSizeChangedCallback
        /// and _viewModeCallback are each set to null right after they fire, so a result reaches
        /// only the caller of the latest request.
        /// </summary>
        private System.Action<int> _pageNumberCallback;
        private System.Action<int, bool> _pdfLoadCallback;
        private System.Action<List<NavPoint>> _bookmarksCallback;
        private System.Action<int> _canvasSizeChangedCallback;
        private System.Action<int> _viewModeCallback;
        /// <summary>
        /// _isPageLength and _isPdfLoaded together gate LoadCallback, and the events that set them
        /// can arrive in either order. Neither flag is cleared anywhere here, so on a second Load
        /// the load callback fires as soon as the page-length event arrives.
        /// </summary>
        private bool _isPageLength;
        private bool _isPdfLoaded;

        public event EventHandler<BrowserEventArgs> BrowserInitialized;
        /// <summary>
        /// Polls every 500 ms after a canvas resize until both canvases have resized and the PDF
        /// has loaded.
        /// </summary>
        private System.Windows.Threading.DispatcherTimer _inkCanvasSizeChangeTimer;
        /// <summary>
        /// Restarted on every ViewPort event, so it ticks 500 ms after the last one.
        /// </summary>
        private System.Windows.Threading.DispatcherTimer _viewPortTimer;
        /// <summary>
        /// Set by each canvas's SizeChanged and never cleared here, so IsCanvasSizeChanged stays
        /// true once both canvases have resized.
        /// </summary>
        private bool _isLeftCanvasSizeChanged;
        private bool _isRightCanvasSizeChanged;
        public bool IsPdfLoaded { get { return _isPdfLoaded; } }
        public bool IsCanvasSizeChanged { get { return _isLeftCanvasSizeChanged && _isRightCanvasSizeChanged; } }

        /// <summary>
        /// Bookmark tree built by SetNavPointList. It keeps its previous value, null at first, when
        /// the viewer reports no bookmarks.
        /// </summary>
        public List<NavPoint> NavPointList;
        /// <summary>
        /// First-page rectangle from the viewer. Its Height is the unit for grid widths (one page =
        /// Height, a spread = 2 × Height) and is rescaled when the control's height changes. It is
        /// null until reported, and the size handlers do nothing until then.
        /// </summary>
        private PageRect _firstPageRect;

        /// <summary>
        /// Undo entries record which canvas changed and the strokes added and removed there. Both
        /// stacks are created lazily on the first push.
        /// </summary>
        private Stack<InkCanvasStroke> _undoStrokeStack;
        private Stack<InkCanvasStroke> _redoStrokeStack;
        /// <summary>
        /// Strokes touched during one point-erase gesture, gathered from both canvases and turned
        /// into a single undo entry on mouse-up.
        /// </summary>
        private StrokeCollection _erasingStrokes;
        /// <summary>
        /// Set just before each Add or Remove that undo or redo performs. The StrokesChanged
        /// handler, which runs synchronously for that change, consumes the flag instead of
        /// recording a new entry.
        /// </summary>
        private bool _isUndo;

        /// <summary>
        /// Set whenever a canvas's stroke collection changes, including undo and redo replays, and
        /// never cleared here. IsLeftCanvasDraw and IsRightCanvasDraw let callers read and reset
        /// them.
        /// </summary>
        private bool _isLeftDraw;
        private bool _isRightDraw;
        public bool IsLeftCanvasDraw
        {
            get { return _isLeftDraw; }
            set { _isLeftDraw = value; }
        }
        public bool IsRightCanvasDraw
        {
            get { return _isRightDraw; }
            set { _isRightDraw = value; }
        }
        /// <summary>
        /// These are the canvases' live collections, which SetStrokes may replace with other
        /// collection objects.
        /// </summary>
        public StrokeCollection LeftStrokes { get { return icLeft.Strokes; } }
        public StrokeCollection RightStrokes { get { return icRight.Strokes; } }

        private System.Windows.Input.Cursor eraserCursor;
        private System.Windows.Input.Cursor penRedCursor;
        private System.Windows.Input.Cursor penOrangeCursor;
        private System.Windows.Input.Cursor penGreenCursor;
        private System.Windows.Input.Cursor penBlueCursor;
        private System.Windows.Input.Cursor penVioletCursor;
        private System.Windows.Input.Cursor penBlackCursor;
        #endregion


        #region Constructor
        public PdfViewer()
        {
            InitializeComponent();

            // Pen and eraser cursors are loaded once from embedded application resources, and
            // SetCursor chooses among them.
            eraserCursor = new System.Windows.Input.Cursor(System.Windows.Application.GetResourceStream(new Uri("pack://application:,,,/GalriTix;component/images/eraser.cur", UriKind.Absolute)).Stream);
            penRedCursor = new System.Windows.Input.Cursor(System.Windows.Application.GetResourceStream(new Uri("pack://application:,,,/GalriTix;component/images/penred.cur", UriKind.Absolute)).Stream);
            penOrangeCursor = new System.Windows.Input.Cursor(System.Windows.Application.GetResourceStream(new Uri("pack://application:,,,/GalriTix;component/images/penorange.cur", UriKind.Absolute)).Stream);
            penGreenCursor = new System.Windows.Input.Cursor(System.Windows.Application.GetResourceStream(new Uri("pack://application:,,,/GalriTix;component/images/pengreen.cur", UriKind.Absolute)).Stream);
            penBlueCursor = new System.Windows.Input.Cursor(System.Windows.Application.GetResourceStream(new Uri("pack://application:,,,/GalriTix;component/images/penblue.cur", UriKind.Absolute)).Stream);
            penVioletCursor = new System.Windows.Input.Cursor(System.Windows.Application.GetResourceStream(new Uri("pack://application:,,,/GalriTix;component/images/penviolet.cur", UriKind.Absolute)).Stream);
            penBlackCursor = new System.Windows.Input.Cursor(System.Windows.Application.GetResourceStream(new Uri("pack://application:,,,/GalriTix;component/images/penblack.cur", UriKind.Absolute)).Stream);

            //Initialize the global ResourceHandlerFactory, you'll setup your handler for each endpoint
            //you're interested intercepting.
            if (_resourceHandlerFactory == null) _resourceHandlerFactory = new CefSharp.DefaultResourceHandlerFactory();
            _browserEventArgs = new BrowserEventArgs();

            // Both timers start stopped; the size and viewport events start them.
            _inkCanvasSizeChangeTimer = new System.Windows.Threading.DispatcherTimer
            {
                Interval = new TimeSpan(0, 0, 0, 0, 500)
            };
            _inkCanvasSizeChangeTimer.Tick += _inkCanvasSizeChangeTimer_Tick;
            _inkCanvasSizeChangeTimer.Stop();

            //TwoPage íë©´ì ìí
            _viewPortTimer = new System.Windows.Threading.DispatcherTimer
            {
                Interval = new TimeSpan(0, 0, 0, 0, 500)
            };
            _viewPortTimer.Tick += _viewPortTimer_Tick;
            _viewPortTimer.Stop();

            // Canvas handlers are attached on Loaded, not in the constructor body.
            this.Loaded += (s, e) =>
            {
                this.icLeft.StrokeErasing += InkCanvas_StrokeErasing;
                this.icRight.StrokeErasing += InkCanvas_StrokeErasing;
                this.icLeft.MouseUp += IcLeft_MouseUp;
                this.icRight.MouseUp += IcRight_MouseUp;

                // A resize of either canvas starts the poll, but the tick waits until both flags
                // are set.
                this.icLeft.SizeChanged += (object sender, System.Windows.SizeChangedEventArgs evt) =>
                {
                    _isLeftCanvasSizeChanged = true;

                    if (!_inkCanvasSizeChangeTimer.IsEnabled)
                    {
                        _inkCanvasSizeChangeTimer.Start();
                    }
                };

                this.icRight.SizeChanged += (object sender, System.Windows.SizeChangedEventArgs evt) =>
                {
                    _isRightCanvasSizeChanged = true;

                    if (!_inkCanvasSizeChangeTimer.IsEnabled)
                    {
                        _inkCanvasSizeChangeTimer.Start();
                    }
                };
            };

            //í¬ê¸° ë³ê²½ì ë ì§ììì¤ì¼ì¼í ë°°ì¨
            this.SizeChanged += (s, e) =>
            {
                // Rescales stored geometry by the control's height ratio. For example, a height
                // change from 600 to 900 gives a ratio of 1.5, and a first-page height of 400
                // becomes 600, so later GoPage widths follow the new size. The grid width is
                // scaled only when the scroll viewer has nothing to scroll, so a zoomed-in grid
                // keeps its width.
                if (_firstPageRect != null)
                {
                    var convertRatio = e.NewSize.Height / e.PreviousSize.Height;

                    //ë¦¬ì¬ì´ì¦ìì í¬ê¸° ê°±ì ì íë©´ Resizing ë ì íì¼ "FitPage" ëª¨ëì ë§ê² ë¦¬ì¬ì´ì§ê° ëì§ ìì
                    //PDFViewer ì ScrollViewr or Grid Width ë¥¼ ìê¸°ì ì  Size ë¡ ì¬ì¤ì í íì ì¤í
                    //íì ìê¸°ì ë©´ Web Page Resizing ì ìë£í ì ìë¤ê³  íë¨
                    //íì ìê¸°ì  Size ì ì´ì ì Size ì ê°ì´ ìëì§ íë¨íê³  ìê°ì ê¸°ë¤ë¦¬ë WaitTimer ì¤í ë¡ì§ ì¶ê°
                    if (svViewer.ScrollableHeight == 0 && svViewer.ScrollableWidth == 0)
                        gdViewer.Width *= convertRatio;

                    _firstPageRect.Height *= convertRatio;
                    _firstPageRect.Width *= convertRatio;
                }
            };

            // When the page grid resizes, the second column is opened or collapsed to suit the
            // layout and the viewer is re-fitted. ONEPAGE collapses the column to 0 and TWOPAGE
            // gives it a star share. FITPAGE collapses it only on the first or last page, matching
            // the single-page widths GoPage sets there. SCROLLPAGE only fits to width. Each width
            // is assigned only when it differs from the wanted state.
            this.gdViewer.SizeChanged += (s, e) =>
            {
                //AfterBuildìì ì¤ì½ë¡¤ ì¬ë¼ì´ëì¤ì´ ì ëì§ ìë ë²ê·¸ ìë
                if (_firstPageRect != null)
                {
                    if (ViewType == ViewType.SCROLLPAGE)
                    {
                        this.cefViewer.FitToWidth();
                    }
                    else if (ViewType == ViewType.ONEPAGE)
                    {
                        if (gdViewer.ColumnDefinitions[1].Width.Value != 0)
                        {
                            gdViewer.ColumnDefinitions[1].Width = new System.Windows.GridLength(0);
                        }

                        cefViewer.FitToPage();
                    }
                    else if (ViewType == ViewType.TWOPAGE)
                    {
                        if (!gdViewer.ColumnDefinitions[1].Width.IsStar)
                        {
                            gdViewer.ColumnDefinitions[1].Width = new System.Windows.GridLength(1, System.Windows.GridUnitType.Star);
                        }

                        cefViewer.FitToPage();
                    }
                    else if (ViewType == ViewType.FITPAGE)
                    {
                        // Example with 6 pages: _page 0 and _page 5 show one column, while _page 1
                        // and _page 3 show two.
                        if (_page == 0 || _page + 1 == _pageLength)
                        {
                            if (gdViewer.ColumnDefinitions[1].Width.Value != 0)
                            {
                                gdViewer.ColumnDefinitions[1].Width = new System.Windows.GridLength(0);
                            }
                        }
                        else
                        {
                            if (!gdViewer.ColumnDefinitions[1].Width.IsStar)
                            {
                                gdViewer.ColumnDefinitions[1].Width = new System.Windows.GridLength(1, System.Windows.GridUnitType.Star);
                            }
                        }

                        cefViewer.FitToPage();
                    }
                }
            };

            // The first viewer resize after the first-page rectangle is known counts as the PDF
            // being loaded and may complete the load callback. Later resizes re-issue GoPage only
            // in FITPAGE on the last page.
            this.cefViewer.SizeChanged += (s, e) =>
            {
                if (_firstPageRect != null)
                {
                    if (!_isPdfLoaded)
                    {
                        _isPdfLoaded = true;
                        LoadCallback();
                    }
                    else
                    {
                        //ë§ì§ë§íì´ì§ì ë¨ì ê²½ì° ì´ì í ê²ê³¼ ê°ì ê°ë¡ ì¡°íë¨ìì ì½ ì´ ì½ë ë¬¸ì  ì¡´ì¬
                        //ViewTypeì FitPageì¸ ê²½ì°ì ë§ì§ë§íì´ì§ì ë¨ì ê²½ì° ì¬ì¤ì 
                        if (ViewType == ViewType.FITPAGE && _page + 1 == _pageLength)
                        {
                            cefViewer.GoPage(_page);
                        }
                    }
                }
            };

            // Installs the resource handler factory before raising BrowserInitialized, so a
            // listener can call Load from that event and find its registered streams.
            this.cefViewer.IsBrowserInitializedChanged += (s, e) =>
            {
                if (this.cefViewer.IsBrowserInitialized)
                {
                    this.cefViewer.ResourceHandlerFactory = _resourceHandlerFactory;

                    _browserEventArgs.IsBrowserInitialized = cefViewer.IsBrowserInitialized;
                    this.BrowserInitialized?.Invoke(s, _browserEventArgs);
                }
            };

            // The page count arrives asynchronously after Load. LoadCallback completes only if the
            // PDF is also marked loaded.
            cefViewer.PageLength += (s, e) =>
            {
                _pageLength = e.PageLength;
                _isPageLength = true;
                LoadCallback();
            };

            // The stored rectangle is what the resize handlers wait for. GridWidth is a dependency
            // property, so it is set through Dispatcher.Invoke on the control's thread whatever
            // thread raises this event.
            this.cefViewer.PageScreenRect += (s, e) =>
            {
                _firstPageRect = e;

                this.Dispatcher.Invoke(() =>
                {
                    this.GridWidth = _firstPageRect.Height * 2;
                });
            };

            // Builds the tree only from a non-empty list, then hands NavPointList, whatever it
            // holds, to the one-shot bookmarks callback.
            this.cefViewer.Bookmarks += (s, e) =>
            {
                if (e != null && e.Count > 0)
                {
                    SetNavPointList(e, null);
                }

                _bookmarksCallback?.Invoke(NavPointList);

                _bookmarksCallback = null;
            };

            // Answers the request made by SearchText. The page value is passed on unchanged.
            this.cefViewer.PageNumber += (s, e) =>
            {
                _pageNumberCallback?.Invoke(e);

                if (_pageNumberCallback != null)
                {
                    _pageNumberCallback = null;
                }
            };

            // Sizes both canvases from the viewport by dividing each dimension by the zoom and
            // multiplying by 0.75. For example, a height of 1000 at zoom 1.25 gives 1000 × 0.8 ×
            // 0.75 = 600. The height-derived value goes in as SetCanvasSize's width and the
            // width-derived value as its height. The view-port timer is then restarted so
            // _viewModeCallback fires 500 ms after the last viewport change.
            this.cefViewer.ViewPort += (s, e) =>
            {
                this.Dispatcher.Invoke(() =>
                {
                    SetCanvasSize((e.Height * (1 / e.Zoom * 0.75)), (e.Width * (1 / e.Zoom * 0.75)));
                });

                if (_viewPortTimer.IsEnabled)
                {
                    _viewPortTimer.Stop();
                    _viewPortTimer.Start();
                }
                else
                {
                    _viewPortTimer.Start();
                }
            };
        }
        #endregion

        /// <summary>
        /// Closes a point-erase gesture on the right canvas. The strokes gathered by
        /// InkCanvas_StrokeErasing are copied into one RIGHT undo entry and the buffer is dropped,
        /// so the next gesture starts a fresh entry. Nothing is pushed when no stroke was erased.
        /// </summary>
        private void IcRight_MouseUp(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            if (this.icRight.EditingMode == InkCanvasEditingMode.EraseByPoint && _erasingStrokes != null && _erasingStrokes.Count > 0)
            {
                if (_undoStrokeStack == null)
                {
                    _undoStrokeStack = new Stack<InkCanvasStroke>();
                }

                var strokes = new InkCanvasStroke();
                strokes.InkCanvasType = InkCanvasType.RIGHT;
                strokes.Removed = new StrokeCollection(_erasingStrokes);
                _undoStrokeStack.Push(strokes);

                _erasingStrokes.Clear();
                _erasingStrokes = null;
            }
        }

        /// <summary>
        /// Left-canvas counterpart of IcRight_MouseUp, tagging the entry LEFT.
        /// </summary>
        private void IcLeft_MouseUp(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            if (this.icLeft.EditingMode == InkCanvasEditingMode.EraseByPoint && _erasingStrokes != null && _erasingStrokes.Count > 0)
            {
                if (_undoStrokeStack == null)
                {
                    _undoStrokeStack = new Stack<InkCanvasStroke>();
                }

                var strokes = new InkCanvasStroke();
                strokes.InkCanvasType = InkCanvasType.LEFT;
                strokes.Removed = new StrokeCollection(_erasingStrokes);
                _undoStrokeStack.Push(strokes);

                _erasingStrokes.Clear();
                _erasingStrokes = null;
            }
        }

        /// <summary>
        /// Gathers strokes while either canvas is in point-erase mode. The buffer is shared, so it
        /// takes the tag of whichever canvas's mouse-up closes it. The StrokesChanged handlers
        /// accept only Ink and EraseByStroke, so they do not record changes made in this mode.
        /// </summary>
        private void InkCanvas_StrokeErasing(object sender, System.Windows.Controls.InkCanvasStrokeErasingEventArgs e)
        {
            if (this.icLeft.EditingMode == InkCanvasEditingMode.EraseByPoint || this.icRight.EditingMode == InkCanvasEditingMode.EraseByPoint)
            {
                if (_erasingStrokes == null)
                {
                    _erasingStrokes = new StrokeCollection();
                }

                _erasingStrokes.Add(e.Stroke);
            }
        }

        /// <summary>
        /// Records a left-canvas change as an undo entry unless it comes from UndoStroke or
        /// RedoStroke, in which case it only clears _isUndo. SetStrokes attaches this handler, so
        /// changes are recorded only after SetStrokes has run. New entries leave the redo stack as
        /// it is; only ClearUndoRedoQueue empties it.
        /// </summary>
        private void Left_Strokes_StrokesChanged(object sender, StrokeCollectionChangedEventArgs e)
        {
            _isLeftDraw = true;

            if (!_isUndo)
            {
                if (this.icLeft.EditingMode == InkCanvasEditingMode.Ink || this.icLeft.EditingMode == InkCanvasEditingMode.EraseByStroke)
                {
                    if (_undoStrokeStack == null)
                    {
                        _undoStrokeStack = new Stack<InkCanvasStroke>();
                    }

                    _undoStrokeStack.Push(new InkCanvasStroke(InkCanvasType.LEFT, e.Added, e.Removed));
                }
            }
            else
            {
                _isUndo = false;
            }
        }

        /// <summary>
        /// Right-canvas counterpart of Left_Strokes_StrokesChanged, tagging entries RIGHT.
        /// </summary>
        private void Right_Strokes_StrokesChanged(object sender, StrokeCollectionChangedEventArgs e)
        {
            _isRightDraw = true;

            if (!_isUndo)
            {
                if (this.icRight.EditingMode == InkCanvasEditingMode.Ink || this.icRight.EditingMode == InkCanvasEditingMode.EraseByStroke)
                {
                    if (_undoStrokeStack == null)
                    {
                        _undoStrokeStack = new Stack<InkCanvasStroke>();
                    }

                    _undoStrokeStack.Push(new InkCanvasStroke(InkCanvasType.RIGHT, e.Added, e.Removed));
                }
            }
            else
            {
                _isUndo = false;
            }
        }

        /// <summary>
        /// Ticks every 500 ms until both canvases have resized and the PDF has loaded. It then
        /// stops itself and hands the current page to the one-shot canvas-size callback.
        /// </summary>
        private void _inkCanvasSizeChangeTimer_Tick(object sender, EventArgs e)
        {
            if (_isLeftCanvasSizeChanged == true && _isRightCanvasSizeChanged == true && _isPdfLoaded == true)
            {
                if (_inkCanvasSizeChangeTimer.IsEnabled)
                {
                    _inkCanvasSizeChangeTimer.Stop();
                }

                _canvasSizeChangedCallback?.Invoke(_page);
                _canvasSizeChangedCallback = null;
            }
        }

        /// <summary>
        /// Fires once per burst of ViewPort events. It stops itself and passes the current page to
        /// the callback stored by EnableScrollView or DisableScrollView.
        /// </summary>
        private void _viewPortTimer_Tick(object sender, EventArgs e)
        {
            if (_viewPortTimer.IsEnabled)
            {
                _viewPortTimer.Stop();

                _viewModeCallback?.Invoke(_page);
                _viewModeCallback = null;
            }
        }

        /// <summary>
        /// Stops both timers so no tick runs after teardown, releases the content stream if one is
        /// held, and disposes the browser.
        /// </summary>
        public void Dispose()
        {
            if (_inkCanvasSizeChangeTimer.IsEnabled)
            {
                _inkCanvasSizeChangeTimer.Stop();
            }

            if (_viewPortTimer.IsEnabled)
            {
                _viewPortTimer.Stop();
            }

            if (_contentStream != null)
            {
                _contentStream.Dispose();
                _contentStream = null;
            }

            this.cefViewer.Dispose();
        }

        /// <summary>
        /// Converts the viewer's bookmark list into NavPoint objects, recursing into each
        /// "children" list and attaching the result to its parent; the top-level call (parent null)
        /// replaces NavPointList. Each entry is read as a string-keyed dictionary with "title" and
        /// "children" keys, while "page" is optional and defaults to 0. A null or empty list
        /// changes nothing, so a leaf keeps its default NavPointList.
        /// </summary>
        private void SetNavPointList(List<Object> bookmarks, NavPoint parent)
        {
            if (bookmarks != null && bookmarks.Count > 0)
            {
                List<NavPoint> navPointList = new List<NavPoint>();
                for (int i = 0; i < bookmarks.Count; i++)
                {
                    IDictionary<string, object> bookmark = bookmarks[i] as IDictionary<string, object>;
                    int pageNo = 0;
                    if (bookmark.ContainsKey("page"))
                    {
                        pageNo = Convert.ToInt32(bookmark["page"]);
                    }

                    NavPoint navpoint = new NavPoint
                    {
                        PageNo = pageNo,
                        NavLabel = new NavLabel
                        {
                            Text = bookmark["title"].ToString()
                        }
                    };

                    if (bookmark["children"] != null && (bookmark["children"] as List<Object>).Count > 0)
                    {
                        SetNavPointList(bookmark["children"] as List<Object>, navpoint);
                    }

                    navPointList.Add(navpoint);
                }

                if (parent != null)
                {
                    parent.NavPointList = navPointList;
                }
                else
                {
                    NavPointList = navPointList;
                }
            }
        }

        /// <summary>
        /// Completes Load once both the page count and the loaded flag are in, whichever arrives
        /// second. It always reports success, then drops the callback.
        /// </summary>
        private void LoadCallback()
        {
            if (_isPageLength && _isPdfLoaded)
            {
                _pdfLoadCallback?.Invoke(_pageLength, true);

                _pdfLoadCallback = null;
            }
        }

        /// <summary>
        /// Does nothing, and stores no callbacks, unless the browser is initialized. The file name
        /// must match one given to RegisterResource, because both build the same virtual URL from
        /// it. Once the document loads, bookmarks, page count and first-page rectangle are
        /// requested. Their answers arrive through the events wired in the constructor and complete
        /// the three callbacks.
        /// </summary>
        public void Load(String fileName, Action<int, bool> pdfloadCallback, Action<int> canvasSizeChangedCallback, Action<List<NavPoint>> bookmarksCallback)
        {
            if (this.cefViewer.IsBrowserInitialized)
            {
                _pdfLoadCallback = pdfloadCallback;
                _canvasSizeChangedCallback = canvasSizeChangedCallback;
                _bookmarksCallback = bookmarksCallback;

                this.cefViewer.Load(string.Format("http://aladinviewer/{0}", fileName), 0, (p) =>
                {
                    this.cefViewer.GetBookmarks();
                    this.cefViewer.GetPageLength();
                    this.cefViewer.GetFirstPageRect();
                });
            }
        }

        /// <summary>
        /// Moves to a 0-based page, setting the grid width first so the viewer fits the right
        /// number of pages; indexes at or past _pageLength are ignored. In FITPAGE the first and
        /// last pages get one page width and the others two, while TWOPAGE always uses two.
        /// Example: with a first-page height of 500 and 6 pages, page 0 or 5 gives 500 and page 3
        /// gives 1000. _firstPageRect must already be set in these two modes.
        /// </summary>
        public void GoPage(int page, Action<int> pageChangedCallback = null)
        {
            if (page < _pageLength)
            {
                if (this.ViewType == ViewType.FITPAGE)
                {
                    //íì´ì§ê° ë§ì§ë§íì´ì§ë§ ë¨ì ê²½ì° 1íì´ì§ë§ ì¶ë ¥íë¯ë¡ ê°ë¡ì¬ì´ì¦ë¥¼ íì´ì§ ëê³  ê³ ì ì¬ì´ì¦ê°
                    //íì´ì§ê° 0ì ê²½ì° ì²«íì´ì§ë§ ì¶ë ¥íë¯ë¡ ê°ê°ì¬ì´ì¦ê°
                    if (page == 0 || (page + 1 == _pageLength))
                    {
                        gdViewer.Width = _firstPageRect.Height;
                    }
                    else
                    {
                        gdViewer.Width = _firstPageRect.Height * 2;
                    }
                }
                else if (ViewType == ViewType.TWOPAGE)
                {
                    if (gdViewer.Width != _firstPageRect.Height * 2)
                    {
                        gdViewer.Width = _firstPageRect.Height * 2;
                    }
                }

                this._page = page;
                cefViewer.GoPage(_page, pageChangedCallback);
            }
        }

        /// <summary>
        /// In scroll mode (vertical scroll bar Auto) it advances one page on a click or when
        /// scrolled to the bottom, then scrolls to the top. Otherwise it steps two pages; FITPAGE
        /// first steps from the lone cover page 0 to page 1. Example with 6 pages in FITPAGE: 0 → 1
        /// → 3 → 5, then it stops because 5 + 2 is not below 6. cbPageNumber receives the new page
        /// 1-based and is called directly, so it must not be null.
        /// </summary>
        public void GoNextPage(Action<int> cbPageNumber, Action<double> pageChangedCallback = null, bool isClick = false)
        {
            if (svViewer.VerticalScrollBarVisibility == ScrollBarVisibility.Auto)
            {
                if ((isClick || !(svViewer.ContentVerticalOffset < svViewer.ScrollableHeight)) && _page + 1 < _pageLength)
                {
                    _page++;
                    GoPage(_page);
                    cbPageNumber(_page + 1);
                    svViewer.ScrollToTop();
                }
            }
            else
            {
                if (ViewType != ViewType.FITPAGE && (_page + 2 < _pageLength))
                {
                    if (pageChangedCallback != null)
                    {
                        _pageChangedCallback = pageChangedCallback;
                    }

                    _page += 2;
                    GoPage(_page);
                    cbPageNumber(_page + 1);
                }
                else if (ViewType == ViewType.FITPAGE && (_page + (_page == 0 ? 1 : 2) < _pageLength))
                {
                    if (pageChangedCallback != null)
                    {
                        _pageChangedCallback = pageChangedCallback;
                    }

                    //íì¬ íì´ì§ê° 0ì´ë©´ 1íì´ì§ì¨ë ì²«íì´ì§ë¨ì¼ë¡ ë³´ì ë°ì ¸ì¼íë¤.
                    _page = _page == 0 ? 1 : _page + 2;
                    GoPage(_page);
                    cbPageNumber(_page + 1);
                }
            }
        }

        /// <summary>
        /// Mirror of GoNextPage. In scroll mode it goes back one page on a click or at the top.
        /// After a click it scrolls to the top; otherwise it scrolls to the end, so reading
        /// continues from the bottom of the previous page. In FITPAGE, page 1 returns to cover page
        /// 0 and other pages step back two; with 6 pages the sequence is 5 → 3 → 1 → 0.
        /// </summary>
        public void GoPreviousPage(Action<int> cbPageNumber, Action<double> pageChangedCallback = null, bool isClick = false)
        {
            if (svViewer.VerticalScrollBarVisibility == ScrollBarVisibility.Auto)
            {
                if ((isClick || svViewer.ContentVerticalOffset == 0) && _page > 0)
                {
                    _page--;
                    GoPage(_page);
                    cbPageNumber(_page + 1);

                    if (isClick)
                        svViewer.ScrollToTop();
                    else
                        svViewer.ScrollToEnd();
                }
            }
            else
            {
                if (ViewType != ViewType.FITPAGE && (_page - 2 >= 0))
                {
                    if (pageChangedCallback != null)
                    {
                        _pageChangedCallback = pageChangedCallback;
                    }

                    _page -= 2;
                    GoPage(_page);
                    cbPageNumber(_page + 1);
                }
                else if (ViewType == ViewType.FITPAGE && (_page - 1 >= 0))
                {
                    if (pageChangedCallback != null)
                    {
                        _pageChangedCallback = pageChangedCallback;
                    }

                    //íì¬ íì´ì§ê° 1ì´ë©´ 0íì´ì§ì¨ë ì²«íì´ì§ë¨ì¼ë¡ ë³´ì ë°ì ¸ì¼íë¤.
                    _page = _page == 1 ? 0 : _page - 2;
                    GoPage(_page);
                    cbPageNumber(_page + 1);
                }
            }
        }

        /// <summary>
        /// The page-number handler is attached after the page-up request and removed after its
        /// first call, and the callback receives the page as 1-based.
        /// </summary>
        public void PageUp(Action<int> cbPageNumber)
        {
            this.cefViewer.PageUp();
            EventHandler<int> handler = null;
            handler = (s, e) => { this.cefViewer.PageNumber -= handler; cbPageNumber(e + 1); };
            this.cefViewer.PageNumber += handler;
        }

        /// <summary>
        /// Same one-shot handler pattern as PageUp, used after a page-down request.
        /// </summary>
        public void PageDown(Action<int> cbPageNumber)
        {
            this.cefViewer.PageDown();
            EventHandler<int> handler = null;
            handler = (s, e) => { this.cefViewer.PageNumber -= handler; cbPageNumber(e + 1); };
            this.cefViewer.PageNumber += handler;
        }

        /// <summary>
        /// Grows the grid by 8% per call, for example from 1000 to 1080. Outside SCROLLPAGE both
        /// dimensions grow and vertical scrolling is turned on, so the enlarged spread can be
        /// scrolled.
        /// </summary>
        public void ZoomIn()
        {
            if (ViewType == ViewType.SCROLLPAGE)
            {
                gdViewer.Width = gdViewer.ActualWidth * 1.08;
            }
            else
            {
                if (svViewer.VerticalScrollBarVisibility == ScrollBarVisibility.Disabled)
                {
                    svViewer.VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
                }

                gdViewer.Width = gdViewer.ActualWidth * 1.08;
                gdViewer.Height = gdViewer.ActualHeight * 1.08;
            }
        }

        /// <summary>
        /// Shrinks by dividing by 1.08, but only while the grid is wider than one page (the
        /// first-page height). Outside SCROLLPAGE, vertical scrolling is turned off again once the
        /// width reaches that floor. Example: with a floor of 800, a width of 860 becomes 796.3,
        /// the scroll bar is disabled, and further calls do nothing.
        /// </summary>
        public void ZoomOut()
        {
            if (gdViewer.ActualWidth > _firstPageRect.Height)
            {
                if (ViewType == ViewType.SCROLLPAGE)
                {
                    gdViewer.Width = gdViewer.ActualWidth / 1.08;
                }
                else
                {
                    gdViewer.Width = gdViewer.ActualWidth / 1.08;
                    gdViewer.Height = gdViewer.ActualHeight / 1.08;

                    if (gdViewer.Width <= _firstPageRect.Height && svViewer.VerticalScrollBarVisibility == ScrollBarVisibility.Auto)
                    {
                        svViewer.VerticalScrollBarVisibility = ScrollBarVisibility.Disabled;
                    }
                }
            }
        }

        /// <summary>
        /// Maps the virtual URL that Load builds for fileName to a PDF handler over the stream.
        /// Call it before Load with the same name.
        /// </summary>
        public void RegisterResource(string fileName, System.IO.Stream stream)
        {
            this._resourceHandlerFactory.RegisterHandler(string.Format("http://aladinviewer/{0}", fileName), CefSharp.ResourceHandler.FromStream(stream, "application/pdf", false), false);
        }

        /// <summary>
        /// Switches to continuous scrolling: horizontal scrolling on, vertical off, rotation
        /// cleared, control stretched, and the viewer told to fit width. The callback is kept for
        /// _viewPortTimer_Tick, which runs 500 ms after the last ViewPort event. The viewer's
        /// LayoutTransform must be a RotateTransform, or the cast throws.
        /// </summary>
        public void EnableScrollView(Action<int> action = null)
        {
            _viewModeCallback = action;

            if (svViewer.HorizontalScrollBarVisibility != ScrollBarVisibility.Auto)
            {
                svViewer.HorizontalScrollBarVisibility = ScrollBarVisibility.Auto;
            }

            if (svViewer.VerticalScrollBarVisibility != ScrollBarVisibility.Disabled)
            {
                svViewer.VerticalScrollBarVisibility = ScrollBarVisibility.Disabled;
            }

            if (((RotateTransform)cefViewer.LayoutTransform).Angle != 0)
            {
                ((RotateTransform)cefViewer.LayoutTransform).Angle = 0;
            }

            if (this.HorizontalAlignment != System.Windows.HorizontalAlignment.Stretch)
            {
                this.HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch;
            }

            this.cefViewer.IsScrollView = true;
            this.cefViewer.Rotate(false);
            this.cefViewer.FitToWidth();
        }

        /// <summary>
        /// Leaves scroll view for paged viewing. A two-page layout disables both scroll bars and a
        /// single-page layout sets both to Auto. The layout is rotated to -90 degrees, and the grid
        /// width is set to one or two first-page heights with automatic height, so _firstPageRect
        /// must be set. Rotate(true) is requested only when the viewer was in scroll view, so
        /// repeated calls do not request it again.
        /// </summary>
        public void DisableScrollView(bool isTwoPage, Action<int> action = null)
        {
            _viewModeCallback = action;

            if (isTwoPage)
            {
                if (svViewer.HorizontalScrollBarVisibility != ScrollBarVisibility.Disabled)
                {
                    svViewer.HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled;
                }

                if (svViewer.VerticalScrollBarVisibility != ScrollBarVisibility.Disabled)
                {
                    svViewer.VerticalScrollBarVisibility = ScrollBarVisibility.Disabled;
                }
            }
            else
            {
                if (svViewer.HorizontalScrollBarVisibility != ScrollBarVisibility.Auto)
                {
                    svViewer.HorizontalScrollBarVisibility = ScrollBarVisibility.Auto;
                }


                if (svViewer.VerticalScrollBarVisibility != ScrollBarVisibility.Auto)
                {
                    svViewer.VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
                }
            }

            if (((RotateTransform)cefViewer.LayoutTransform).Angle == 0)
            {
                ((RotateTransform)cefViewer.LayoutTransform).Angle = -90;
            }

            gdViewer.Width = isTwoPage == true ? _firstPageRect.Height * 2 : _firstPageRect.Height;
            gdViewer.Height = Double.NaN;

            if (cefViewer.IsScrollView)
            {
                cefViewer.Rotate(true);
            }

            this.cefViewer.IsScrollView = false;
            this.cefViewer.FitToPage();
        }

        public void ClearSearchText()
        {
            this.cefViewer.ClearSearchText();
        }

        /// <summary>
        /// Runs the search and, when it finishes, asks for the current page. The PageNumber event
        /// hands that value to callback unchanged, without the +1 that PageUp and PageDown apply.
        /// </summary>
        public void SearchText(string text, System.Action<int> callback)
        {
            cefViewer.SearchText(text, (c) =>
            {
                this._pageNumberCallback = callback;
                cefViewer.GetPageNumber();
            });
        }

        /// <summary>
        /// Applies one pen setup to both canvases. The tip size is penWidth scaled by the left
        /// canvas's actual width over vbLeft's; for example, canvas 1200, vbLeft 600 and penWidth 3
        /// give a 6-unit tip, and the right canvas uses the same left-side ratio. The eraser is a
        /// circle eraserWidth across. Cursors are not changed here; SetInkCanvasEditingMode does
        /// that.
        /// </summary>
        public void SetInkCanvas(System.Windows.Media.Color color, double penWidth, double penHeight, double eraserWidth, double eraserHeight, System.Windows.Controls.InkCanvasEditingMode editingMode)
        {
            this.icLeft.DefaultDrawingAttributes.Color = color;
            this.icLeft.EditingMode = editingMode;
            this.icLeft.DefaultDrawingAttributes.StylusTip = StylusTip.Ellipse;
            this.icLeft.DefaultDrawingAttributes.Height = penWidth * (this.icLeft.ActualWidth / vbLeft.ActualWidth);
            this.icLeft.DefaultDrawingAttributes.Width = penWidth * (this.icLeft.ActualWidth / vbLeft.ActualWidth);
            this.icLeft.EraserShape = new EllipseStylusShape(eraserWidth, eraserWidth);

            this.icRight.DefaultDrawingAttributes.Color = color;
            this.icRight.EditingMode = editingMode;
            this.icRight.DefaultDrawingAttributes.StylusTip = StylusTip.Ellipse;
            this.icRight.DefaultDrawingAttributes.Height = penWidth * (this.icLeft.ActualWidth / vbLeft.ActualWidth);
            this.icRight.DefaultDrawingAttributes.Width = penWidth * (this.icLeft.ActualWidth / vbLeft.ActualWidth);
            this.icRight.EraserShape = new EllipseStylusShape(eraserWidth, eraserWidth);
        }

        /// <summary>
        /// Sets one mode on both canvases, then picks the matching cursor from the left canvas's
        /// current pen color.
        /// </summary>
        public void SetInkCanvasEditingMode(System.Windows.Controls.InkCanvasEditingMode editingMode)
        {
            this.icLeft.EditingMode = editingMode;
            this.icRight.EditingMode = editingMode;

            SetCursor();
        }

        /// <summary>
        /// In Ink mode, the pen color's ARGB hex string is matched against six fixed values to
        /// choose a colored pen cursor for both canvases. Any other color leaves the cursors as
        /// they were. Every non-Ink mode shows the eraser cursor.
        /// </summary>
        private void SetCursor()
        {
            if (this.icLeft.EditingMode == InkCanvasEditingMode.Ink)
            {
                if (string.Compare(this.icLeft.DefaultDrawingAttributes.Color.ToString(), "#FFDE424D") == 0)
                {
                    this.icLeft.Cursor = penRedCursor;
                    this.icRight.Cursor = penRedCursor;
                }
                else if (string.Compare(this.icLeft.DefaultDrawingAttributes.Color.ToString(), "#FFED8E00") == 0)
                {
                    this.icLeft.Cursor = penOrangeCursor;
                    this.icRight.Cursor = penOrangeCursor;
                }
                else if (string.Compare(this.icLeft.DefaultDrawingAttributes.Color.ToString(), "#FF7EC000") == 0)
                {
                    this.icLeft.Cursor = penGreenCursor;
                    this.icRight.Cursor = penGreenCursor;
                }
                else if (string.Compare(this.icLeft.DefaultDrawingAttributes.Color.ToString(), "#FF00ABC0") == 0)
                {
                    this.icLeft.Cursor = penBlueCursor;
                    this.icRight.Cursor = penBlueCursor;
                }
                else if (string.Compare(this.icLeft.DefaultDrawingAttributes.Color.ToString(), "#FF8D57CB") == 0)
                {
                    this.icLeft.Cursor = penVioletCursor;
                    this.icRight.Cursor = penVioletCursor;
                }
                else if (string.Compare(this.icLeft.DefaultDrawingAttributes.Color.ToString(), "#FF000000") == 0)
                {
                    this.icLeft.Cursor = penBlackCursor;
                    this.icRight.Cursor = penBlackCursor;
                }
            }
            else
            {
                this.icLeft.Cursor = eraserCursor;
                this.icRight.Cursor = eraserCursor;
            }
        }

        /// <summary>
        /// Turns input on or off for both canvases together.
        /// </summary>
        public void SetInkCanvas(bool isEnabled)
        {
            this.icLeft.IsEnabled = isEnabled;
            this.icRight.IsEnabled = isEnabled;
        }

        /// <summary>
        /// The handlers are detached before the collections are swapped so loading a page's strokes
        /// does not create undo entries. They are reattached afterwards because assigning Strokes
        /// replaces the collection the old handlers were on. The left canvas shows page and the
        /// right shows page + 1. The stored collections are assigned by reference, so later drawing
        /// changes the dictionary's entries too; a page without an entry gets a new collection, so
        /// the entry shown before is not cleared. Undo and redo history does not carry over between
        /// pages.
        /// </summary>
        public void SetStrokes(Dictionary<int, StrokeCollection> strokes, int page)
        {
            this.icLeft.Strokes.StrokesChanged -= Left_Strokes_StrokesChanged;
            this.icRight.Strokes.StrokesChanged -= Right_Strokes_StrokesChanged;

            if (strokes != null && strokes.Count > 0)
            {
                if (strokes.ContainsKey(page))
                {
                    this.icLeft.Strokes = strokes[page];
                }
                else
                {
                    this.icLeft.Strokes = new StrokeCollection();
                }

                if (strokes.ContainsKey(page + 1))
                {
                    this.icRight.Strokes = strokes[page + 1];
                }
                else
                {
                    this.icRight.Strokes = new StrokeCollection();
                }
            }
            else
            {
                // A null or empty dictionary empties the current collections in place. If those
                // collections came from an earlier dictionary, its entries are emptied too.
                this.icLeft.Strokes.Clear();
                this.icRight.Strokes.Clear();
            }

            ClearUndoRedoQueue();
            this.icLeft.Strokes.StrokesChanged += Left_Strokes_StrokesChanged;
            this.icRight.Strokes.StrokesChanged += Right_Strokes_StrokesChanged;
        }

        /// <summary>
        /// Reapplies the most recently undone entry to its canvas and moves it back onto the undo
        /// stack: its added strokes are put back and its removed strokes taken out. Strokes already
        /// in the wanted state are skipped, and _isUndo is set only for a change actually made, so
        /// each set flag is consumed by exactly one StrokesChanged event.
        /// </summary>
        public void RedoStroke()
        {
            if (_redoStrokeStack != null && _redoStrokeStack.Count > 0)
            {
                var strokes = _redoStrokeStack.Pop();
                if (_undoStrokeStack == null)
                {
                    _undoStrokeStack = new Stack<InkCanvasStroke>();
                }

                _undoStrokeStack.Push(strokes);

                if (strokes.InkCanvasType == InkCanvasType.LEFT)
                {
                    if (strokes.Added != null && strokes.Added.Count > 0)
                    {
                        foreach (var stroke in strokes.Added)
                        {
                            if (!this.icLeft.Strokes.Contains(stroke))
                            {
                                _isUndo = true;
                                this.icLeft.Strokes.Add(stroke);
                            }
                        }
                    }

                    if (strokes.Removed != null && strokes.Removed.Count > 0)
                    {
                        foreach (var stroke in strokes.Removed)
                        {
                            if (this.icLeft.Strokes.Contains(stroke))
                            {
                                _isUndo = true;
                                this.icLeft.Strokes.Remove(stroke);
                            }
                        }
                    }
                }
                else if (strokes.InkCanvasType == InkCanvasType.RIGHT)
                {
                    if (strokes.Added != null && strokes.Added.Count > 0)
                    {
                        foreach (var stroke in strokes.Added)
                        {
                            if (!this.icRight.Strokes.Contains(stroke))
                            {
                                _isUndo = true;
                                this.icRight.Strokes.Add(stroke);
                            }
                        }
                    }

                    if (strokes.Removed != null && strokes.Removed.Count > 0)
                    {
                        foreach (var stroke in strokes.Removed)
                        {
                            if (this.icRight.Strokes.Contains(stroke))
                            {
                                _isUndo = true;
                                this.icRight.Strokes.Remove(stroke);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Reverses the latest entry on the canvas it names and moves it to the redo stack: added
        /// strokes are removed and removed strokes restored. The same Contains checks as in
        /// RedoStroke keep _isUndo paired with real changes. An empty or missing stack makes the
        /// call do nothing.
        /// </summary>
        public void UndoStroke()
        {
            if (_undoStrokeStack != null && _undoStrokeStack.Count > 0)
            {
                var strokes = _undoStrokeStack.Pop();

                if (_redoStrokeStack == null)
                {
                    _redoStrokeStack = new Stack<InkCanvasStroke>();
                }

                _redoStrokeStack.Push(strokes);

                if (strokes.InkCanvasType == InkCanvasType.LEFT)
                {
                    if (strokes.Added != null && strokes.Added.Count > 0)
                    {
                        foreach (var stroke in strokes.Added)
                        {
                            if (this.icLeft.Strokes.Contains(stroke))
                            {
                                _isUndo = true;
                                this.icLeft.Strokes.Remove(stroke);
                            }
                        }
                    }

                    if (strokes.Removed != null && strokes.Removed.Count > 0)
                    {
                        foreach (var stroke in strokes.Removed)
                        {
                            if (!this.icLeft.Strokes.Contains(stroke))
                            {
                                _isUndo = true;
                                this.icLeft.Strokes.Add(stroke);
                            }
                        }
                    }
                }
                else if (strokes.InkCanvasType == InkCanvasType.RIGHT)
                {
                    if (strokes.Added != null && strokes.Added.Count > 0)
                    {
                        foreach (var stroke in strokes.Added)
                        {
                            if (this.icRight.Strokes.Contains(stroke))
                            {
                                _isUndo = true;
                                this.icRight.Strokes.Remove(stroke);
                            }
                        }
                    }

                    if (strokes.Removed != null && strokes.Removed.Count > 0)
                    {
                        foreach (var stroke in strokes.Removed)
                        {
                            if (!this.icRight.Strokes.Contains(stroke))
                            {
                                _isUndo = true;
                                this.icRight.Strokes.Add(stroke);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Clears the left canvas and, except in ONEPAGE, the right one. With the change handlers
        /// attached and the mode Ink or EraseByStroke, each clear is recorded as an undo entry and
        /// can be undone.
        /// </summary>
        public void RemoveStroke()
        {
            if (this.icLeft.Strokes != null && this.icLeft.Strokes.Count > 0)
            {
                this.icLeft.Strokes.Clear();
            }

            if (this.ViewType != ViewType.ONEPAGE)
            {
                if (this.icRight.Strokes != null && this.icRight.Strokes.Count > 0)
                {
                    this.icRight.Strokes.Clear();
                }
            }
        }

        /// <summary>
        /// Empties both stacks; either may still be null, and then it is skipped.
        /// </summary>
        public void ClearUndoRedoQueue()
        {
            if (_undoStrokeStack != null && _undoStrokeStack.Count > 0)
            {
                _undoStrokeStack.Clear();
            }

            if (_redoStrokeStack != null && _redoStrokeStack.Count > 0)
            {
                _redoStrokeStack.Clear();
            }
        }

        /// <summary>
        /// Gives both canvases the same explicit size; the ViewPort handler calls this with
        /// zoom-adjusted values.
        /// </summary>
        public void SetCanvasSize(double width, double height)
        {
            icLeft.Width = width;
            icLeft.Height = height;

            icRight.Width = width;
            icRight.Height = height;
        }

        public void ShowDevTools()
        {
            this.cefViewer.ShowDevTools();
        }
    }
}
