/*
 * Hosts an EPUB reader in a WPF control. It shows one spine chapter at a time in a CefSharp
 * browser, laid out as CSS columns so that each horizontal scroll step of PageWidth is one page.
 * Chapter HTML is rewritten before loading: the body gets a column style, images are fitted to a
 * column, a style and a script are injected, and anchors and images get mouse-down script calls. A
 * second, hidden browser loads each chapter in turn to count its pages and stores the counts on
 * the Itemref entries; book-wide page numbers are sums of those counts. Initialize must run before
 * any navigation, because nearly every method reads _package.Spine without a null check.
 */
using BraroliaSharp.Util;
using CefSharp;
using CefSharp.Wpf;
using ExCSS;
using HtmlAgilityPack;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Resources;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Brushes = System.Windows.Media.Brushes;
using Cursors = System.Windows.Input.Cursors;
using Image = System.Drawing.Image;
using Size = System.Drawing.Size;
using Color = System.Windows.Media.Color;
using ColorConverter = System.Windows.Media.ColorConverter;
using Colors = System.Windows.Media.Colors;
using Visibility = System.Windows.Visibility;

namespace GalriTix
{
    /// <summary>
    /// EpubCefViewer.xaml에 대한 상호 작용 논리
    /// </summary>
    public partial class EpubCefViewer : System.Windows.Controls.UserControl
    {
        private Container _container;
        /// <summary>
        /// Navigation, paging and HTML building read _package.Spine and _package.Manifest directly,
        /// so the package must be set before any of them run.
        /// </summary>
        private Package _package;
        private Ncx _ncx;
        /// <summary>
        /// _structure and _extractPath are joined with manifest hrefs to find CSS and image files
        /// on disk.
        /// </summary>
        private string _structure = string.Empty;
        private string _extractPath = string.Empty;
        private string _downloadPath = string.Empty;
        /// <summary>
        /// Chooses two columns per page (true) or one. ColumnWidth, PageWidth and SetBodyStyle read
        /// it at layout time, so a change only affects chapters loaded afterwards.
        /// </summary>
        private bool _isDualView = true;
        /// <summary>
        /// Gap in pixels between the two columns. It is also added to PageWidth, so one scroll step
        /// spans both columns and the gap after them.
        /// </summary>
        private int _columnGap = 40;
        /// <summary>
        /// Cleared when OpenChapter starts loading a valid chapter and set again only in its
        /// completion callback on the dispatcher.
        /// </summary>
        public bool IsChapterOpened = false;
        private ViewerHtmlStyle _viewerHtmlStyle = null;
        /// <summary>
        /// Chapters still waiting to be counted by Paging. It is null when no count is running, and
        /// it is replaced on a restart so that old callbacks can tell they are stale.
        /// </summary>
        private ConcurrentQueue<Itemref> _pagingQueue = null;
        /// <summary>
        /// Set only by Dispose; once it is true, every pending Paging callback returns at once.
        /// </summary>
        private bool _isPagingCancelRequested = false;
        /// <summary>
        /// One ExCSS parser, shared for the manifest stylesheets and for inline style attributes in
        /// SetImgStyle.
        /// </summary>
        private StylesheetParser _stylesheetParser = null;
        /// <summary>
        /// Style rules read from all manifest CSS files at Initialize and searched by class
        /// selector when sizing images. It is null when the manifest has no CSS item.
        /// </summary>
        private List<StyleRule> _styleList = null;

        /// <summary>
        /// These setters replace the parsed parts but do not rebuild _styleList; only Initialize
        /// does that.
        /// </summary>
        public Container Container { set { _container = value; } }
        public Package Package { set { _package = value; } }

        public Ncx Ncx { set { _ncx = value; } }

        /// <summary>
        /// Chapters in spine order. The index in this list is the chapter number used everywhere
        /// else in this control. Null while no package or spine is set.
        /// </summary>
        public List<Itemref> ItemrefList
        {
            get { return (_package != null && _package.Spine != null) ? _package.Spine.Itemref : null; }
        }

        /// <summary>
        /// Null while no NCX or nav map is set.
        /// </summary>
        public List<NavPoint> NavPointList
        {
            get { return (_ncx != null && _ncx.NavMap != null) ? _ncx.NavMap.NavPoint : null; }
        }

        /// <summary>
        /// Manifest items; null without a package or manifest.
        /// </summary>
        public List<Item> ItemList
        {
            get { return (_package != null && _package.Manifest != null) ? _package.Manifest.Item : null; }
        }

        /// <summary>
        /// Chapter currently loaded in the visible browser.
        /// </summary>
        public int ChapterNo { get { return viewer.ChapterNo; } }
        /// <summary>
        /// XPath of the first node on the current page, updated after each page move. Reopening a
        /// chapter at this path keeps the reader on the same text after a restyle or a resize.
        /// </summary>
        public string CurrentPageStartXpath { get; set; }
        public int TtsStartOffset { get; set; }
        
        /// <summary>
        /// Ids found on the current page. The list is kept unchanged when a page reports none.
        /// </summary>
        public List<string> CurrentPageFirstIdList { get; set; } = null;

        /// <summary>
        /// Width of one text column. Example: an ActualWidth of 1000 in dual view gives (1000 - 40)
        /// / 2 = 480.
        /// </summary>
        public double ColumnWidth
        {
            get
            {
                if (_isDualView)
                    return (this.ActualWidth - _columnGap) / 2;
                else
                    return this.ActualWidth;
            }
        }

        /// <summary>
        /// Distance of one page scroll. Two 480 columns plus the 40 gap fill 1000 pixels, and the
        /// extra 40 covers the gap before the next page's first column, so the step is 1040. In
        /// single view the step is ActualWidth.
        /// </summary>
        public double PageWidth
        {
            get
            {
                if (_isDualView)
                    return this.ActualWidth + _columnGap;
                else
                    return this.ActualWidth;
            }
        }

        /// <summary>
        /// Used as the body height in SetBodyStyle and Resizing; it is 17 pixels less than the
        /// control height.
        /// </summary>
        public double PageHeight { get { return this.ActualHeight - 17; } }

        public event EventHandler<EpubViewerEventArgs> Initialized;
        /// <summary>
        /// Raises Initialized with the caller's sender and arguments when a handler is attached.
        /// </summary>
        public void OnInitialized(object sender, EpubViewerEventArgs e)
        {
            if (Initialized != null)
                Initialized(sender, e);
        }

        public event EventHandler ChapterOpened;
        /// <summary>
        /// Raised from SetCurrentPageFirstPageXpath with the browser, not this control, as the
        /// sender.
        /// </summary>
        public event EventHandler<EpubViewerEventArgs> PageChanged;

        /// <summary>
        /// These three are raised again from the viewer's events, with this control as the sender.
        /// </summary>
        public event EventHandler<JavascriptEventArgs> ScrapSelected;
        public event EventHandler<EpubViewerEventArgs> LinkClick;
        public event EventHandler<EpubViewerEventArgs> ImageClick;

        /// <summary>
        /// Settings passed to each chapter load; OpenChapter also uses BackgroundColor for the
        /// cover panel. The highlight draw calls read IsHighlightUnderLine from it without a null
        /// check, so it must be set before they run.
        /// </summary>
        public ViewerHtmlStyle ViewerHtmlStyle
        {
            get { return _viewerHtmlStyle; }
            set
            {
                _viewerHtmlStyle = value;
            }
        }

        /// <summary>
        /// Hidden browser used only by Paging to measure chapters.
        /// </summary>
        public PagingCefBrowser PagingBrowser { get { return pagingBrowser; } }

        /// <summary>
        /// 초기화
        /// </summary>
        public EpubCefViewer()
        {
            // InitializeComponent creates the named elements viewer, pagingBrowser and bdEmpty, so
            // it must run before the handlers below are attached.
            InitializeComponent();

            viewer.ScrapSelected += BorderedCefBrowser_ScrapSelected;
            viewer.LinkClicked += BorderedCefBrowser_LinkClicked;
            viewer.ImageClicked += BorderedCefBrowser_ImageClicked;

            // The parser is created once and shared by GetCssStyles and SetImgStyle.
            if (_stylesheetParser == null)
                _stylesheetParser = new StylesheetParser(false, false, false, false, false, false);
        }

        /// <summary>
        /// Stores the book parts and paths, then reads all manifest CSS. GetCssStyles needs
        /// _extractPath, _structure and _package, so those three are assigned before it runs.
        /// Nothing is loaded into a browser here.
        /// </summary>
        public void Initialize(Container container, Package package, Ncx ncx, string path, string structure, bool isDualView)
        {
            _extractPath = path;
            _structure = structure;
            _container = container;
            _package = package;
            _ncx = ncx;
            _styleList = GetCssStyles();
            _isDualView = isDualView;
        }

        /// <summary>
        /// Empties the queue of chapters still to be counted and sets the cancel flag, so a
        /// pagingBrowser callback that is still in flight returns without starting the next
        /// chapter. The flag is set whenever a count is running, also on its last chapter.
        /// </summary>
        public void Dispose()
        {
            viewer.Dispose();
            if (_pagingQueue != null)
            {
                Itemref i = null;
                while (_pagingQueue.Count > 0)
                {
                    _pagingQueue.TryDequeue(out i);
                }
                _isPagingCancelRequested = true;
            }

            // The paging browser is released only after the queue is drained and the flag is set,
            // so a late callback returns instead of loading another chapter into it.
            this.pagingBrowser.PagingDispose(true);
        }

        /// <summary>
        /// Forwards the selection event with this control as the sender.
        /// </summary>
        private void BorderedCefBrowser_ScrapSelected(object sender, JavascriptEventArgs e)
        {
            if (ScrapSelected != null)
                ScrapSelected(this, e);
        }

        private void BorderedCefBrowser_LinkClicked(object sender, string e)
        {
            if (!String.IsNullOrEmpty(e))
            {
                if (e.Contains("http://") || e.Contains("https://") || e.Contains("www."))
                {
                    if (LinkClick != null)
                        LinkClick(this, new EpubViewerEventArgs() { Src = e, IsExternal = true, Link = e });
                }
                else
                {
                    if (e.Contains("#"))
                    {
                        if (LinkClick != null)
                            LinkClick(this, new EpubViewerEventArgs() { Src = e.Split('#').First(), Id = e.Split('#').Last(), IsExternal = false, Link = e });
                    }
                    else
                    {
                        if (LinkClick != null)
                            LinkClick(this, new EpubViewerEventArgs() { Src = e, Id = null, IsExternal = false, Link = e });
                    }
                }
            }
        }

        private void BorderedCefBrowser_ImageClicked(object sender, string e)
        {
            if (!String.IsNullOrEmpty(e))
            {
                // Where is called on ItemList directly, so a manifest must be set. The query is
                // lazy and runs only when a handler enumerates ImageList; it matches any media
                // type containing image/ in any letter case.
                IEnumerable<Item> imageList = ItemList.Where(s => s.Mediatype.ToLower().Contains("image/"));
                // Base folder that the manifest hrefs in ImageList are relative to.
                string imagePath = Path.Combine(_extractPath, _structure);
                if (this.ImageClick != null)
                    this.ImageClick(this, new EpubViewerEventArgs() { ChapterNo = this.ChapterNo, Link = e, ImageList = imageList, ImagePath = imagePath });
            }
        }

        /// <summary>
        /// Jumps to a book-wide page number. FindChapter maps it to a chapter and a page within
        /// that chapter. If the chapter is already loaded, the viewer just scrolls; otherwise the
        /// chapter is opened at that page. The callback runs after the page's first XPath is read
        /// in the scroll case, and after the chapter has opened in the other case.
        /// </summary>
        public void GoPage(int page, Action callback = null)
        {
            int chapterNo = 0;
            int chapterPageCount = 0;
            int chapterPage = 1;
            int currentPage = 1;
            // Page counts come from Itemref.PageCount, so Paging must already have filled them. A
            // page past the last chapter leaves chapterNo 0 and chapterPage 1 as initialised
            // above.
            FindChapter(page, ref chapterNo, ref chapterPageCount, ref chapterPage, ref currentPage);

            // The cheap scroll path needs a live browser that already shows the target chapter.
            if (viewer != null && viewer.Browser != null && viewer.Browser.GetBrowser() != null && viewer.ChapterNo == chapterNo)
            {
                viewer.PageNo = chapterPage;
                viewer.SetScrollPage(this.PageWidth, (scrollLeft) =>
                {
                    SetCurrentPageFirstPageXpath(viewer, (currentChapterNo) =>
                    {
                        if (callback != null)
                            callback();
                    });
                });
            }
            else
            {
                OpenChapter(chapterNo, () =>
                {
                    if (callback != null)
                        callback();
                }, chapterPage);
            }
        }

        /// <summary>
        /// Moves forward one page. Inside a chapter it scrolls; at a chapter's last page it opens
        /// the next chapter; at the last page of the last chapter it only reports IsLast. The
        /// in-chapter limit is viewer.PageCount from the loaded chapter, while the reported number
        /// is the sum of Itemref counts of earlier chapters plus the page. Example: counts 3 and 5
        /// with page 2 of chapter 1 give 5.
        /// </summary>
        public void GoNextPage(Action<Page> callback)
        {
            if(viewer.PageCount > viewer.PageNo)
            {
                viewer.PageNo = viewer.PageNo + 1;
                viewer.SetScrollPage(PageWidth, (scrollLeft) =>
                {
                    SetCurrentPageFirstPageXpath(viewer, (currentChapterNo) =>
                    {
                        callback(new Page { IsLast = false, PageNo = _package.Spine.Itemref.Take(viewer.ChapterNo).Sum(s => s.PageCount) + viewer.PageNo });
                    });
                });
            }
            else
            {
                if((viewer.ChapterNo + 1) < _package.Spine.Itemref.Count)
                {
                    // OpenChapter with the default page 0 and no id or XPath keeps the page 1 set
                    // after measuring.
                    OpenChapter(viewer.ChapterNo + 1, () =>
                    {
                        callback(new Page { IsLast = false, PageNo = _package.Spine.Itemref.Take(viewer.ChapterNo).Sum(s => s.PageCount) + 1 });
                    });
                }
                else
                {
                    callback(new Page { IsLast = true, PageNo = _package.Spine.Itemref.Take(viewer.ChapterNo).Sum(s => s.PageCount) + viewer.PageNo });
                }
            }
        }

        /// <summary>
        /// Moves back one page, mirroring GoNextPage. At page 1 of a chapter, the previous chapter
        /// is opened with isPrevious so that it lands on its last page. At page 1 of chapter 0,
        /// only IsFirst is reported, with page 1.
        /// </summary>
        public void GoPreviousPage(Action<Page> callback)
        {
            if(viewer.PageNo > 1)
            {
                viewer.PageNo = viewer.PageNo - 1;
                viewer.SetScrollPage(PageWidth, (scrollLeft) =>
                {
                    SetCurrentPageFirstPageXpath(viewer, (currentChapterNo) =>
                    {
                        callback(new Page { IsFirst = false, PageNo = _package.Spine.Itemref.Take(viewer.ChapterNo).Sum(s=>s.PageCount) + viewer.PageNo });
                    });
                });
            }
            else
            {
                if(viewer.ChapterNo > 0)
                {
                    OpenChapter(viewer.ChapterNo - 1, () =>
                    {
                        // viewer.ChapterNo is already the previous chapter here, so Take(ChapterNo
                        // + 1) counts through its last page.
                        callback(new Page { IsFirst = false, PageNo = _package.Spine.Itemref.Take(viewer.ChapterNo+1).Sum(s => s.PageCount) });
                    }, 0, null, null, true);
                }
                else
                {
                    callback(new Page { IsFirst = true, PageNo = 1 });
                }
            }
        }

        /// <summary>
        /// Opens the chapter whose manifest href equals src in a case-sensitive comparison, finding
        /// its spine position through the item id. Because SetCurrentPage checks the id before the
        /// page, a given id decides the landing page. The callback gets the book-wide page number.
        /// An unknown href, or an item that is not in the spine, does nothing, and the callback is
        /// never called.
        /// </summary>
        public void OpenChapter(string src, string id = null, Action<int> callback = null)
        {
            Item item = _package.Manifest.Item.FirstOrDefault(s => string.Compare(s.Href, src) == 0);
            if(item != null)
            {
                Itemref itemref = _package.Spine.Itemref.FirstOrDefault(s => string.Compare(s.Idref, item.Id) == 0);
                if(itemref != null)
                {
                    int chapterNo = _package.Spine.Itemref.IndexOf(itemref);
                    this.OpenChapter(chapterNo, () => {
                        if (callback != null)
                            callback(_package.Spine.Itemref.Take(viewer.ChapterNo).Sum(s => s.PageCount) + viewer.PageNo);
                    }, 1, id);
                }
            }
        }

        /// <summary>
        /// Loads a chapter into the visible browser. SetCurrentPage uses an explicit page when no
        /// id is given, then an id, then an XPath; isPrevious starts at the last page when none of
        /// these applies. An out-of-range number does nothing, and no callback runs. The cover
        /// panel hides the browser while it loads and is collapsed in the completion callback.
        /// </summary>
        public void OpenChapter(int chapterNo, Action callback, int page = 0, string id = null, string xpath = null, bool isPrevious =false)
        {
            if (chapterNo >= 0 && ((chapterNo) < _package.Spine.Itemref.Count))
            {
                IsChapterOpened = false;

                if (this.ViewerHtmlStyle != null)
                {
                    // ColorConverter throws on a string it can't parse, so BackgroundColor must be
                    // a valid WPF color string.
                    if(!string.IsNullOrEmpty(this.ViewerHtmlStyle.BackgroundColor))
                        bdEmpty.Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString(this.ViewerHtmlStyle.BackgroundColor));
                    else
                        bdEmpty.Background = new SolidColorBrush(Colors.White);
                }

                if (bdEmpty.Visibility != Visibility.Visible)
                    bdEmpty.Visibility = Visibility.Visible;

                viewer.ChapterNo = chapterNo;
                // An empty path loads nothing, leaves the cover visible and IsChapterOpened false,
                // and never calls back.
                string path = _package.Spine.Itemref.Url(chapterNo);
                if (!string.IsNullOrEmpty(path))
                {
                    viewer.Load(
                        path,
                        GetHtml(chapterNo),
                        chapterNo,
                        this.PageWidth,
                        this.ViewerHtmlStyle,
                        o =>
                        {
                            // First callback: measures the laid-out chapter and positions it, then
                            // reads the page XPath.
                            viewer.GetScrollWidth(scrollWidth =>
                            {
                                if (this.PageWidth > 0 && scrollWidth > 0)
                                {
                                    viewer.ScrollWidth = scrollWidth;
                                    // The page count is the scroll width divided by the page step,
                                    // rounded up: 3121 / 1040 gives 4. A zero width or zero page
                                    // step falls back to one page.
                                    viewer.PageCount = Convert.ToInt32(Math.Ceiling(viewer.ScrollWidth / this.PageWidth));
                                }
                                else
                                {
                                    viewer.PageCount = 1;
                                }
                                // Starts at the last page when going backwards and at the first
                                // page otherwise; SetCurrentPage may then move it.
                                viewer.PageNo = isPrevious ? viewer.PageCount : 1;
                                viewer.SetScrollPage(PageWidth, (scrollLeft) =>
                                {
                                    SetCurrentPage(viewer, page, id, xpath, (pageNo) =>
                                    {
                                        SetCurrentPageFirstPageXpath(viewer, (currentChapterNo) => { });
                                    });

                                });
                            });
                        },
                        o =>
                        {
                            // Second callback: switches to the UI thread to hide the cover, marks
                            // the chapter open, then calls the caller's callback and after it the
                            // ChapterOpened listeners.
                            this.Dispatcher.Invoke(new Action(() =>
                            {
                                if (bdEmpty.Visibility != Visibility.Collapsed)
                                    bdEmpty.Visibility = Visibility.Collapsed;

                                IsChapterOpened = true;
                                if (callback != null)
                                    callback();
                                if (ChapterOpened != null)
                                    ChapterOpened(this, null);
                            }));
                        }
                    );
                }
            }
        }

        /// <summary>
        /// Measures a browser and scrolls it to its current page. Unlike OpenChapter, it checks
        /// only PageWidth, so a scroll width of 0 gives a page count of 0.
        /// </summary>
        private void SetBrowser(BorderedCefBrowser browser, Action callback)
        {
            browser.GetScrollWidth(scrollWidth =>
            {
                if (this.PageWidth > 0)
                {
                    browser.ScrollWidth = scrollWidth;
                    browser.PageCount = Convert.ToInt32(Math.Ceiling(browser.ScrollWidth / this.PageWidth));
                }
                else
                {
                    browser.PageCount = 1;
                }
                browser.SetScrollPage(this.PageWidth, (scrollLeft) =>
                {
                    if (callback != null)
                        callback();

                });
            });
        }

        /// <summary>
        /// Builds the markup for one chapter in this order: body column layout, fitted images,
        /// injected style and script, and, for the visible viewer only, link and image click
        /// handlers. isPaging selects the paging script and skips the click handlers. Each step
        /// parses and re-serialises the whole document, and the layout uses the control size and
        /// view mode at the time of the call.
        /// </summary>
        public string GetHtml(int chapterNo, bool isPaging = false)
        {
            string html = _package.Spine.Itemref[chapterNo].Html;
            html = SetBodyStyle(html);

            //이미지 처리
            html = SetImgStyle(html);

            //스크립트 적용.
            html = SetScripts(html, isPaging);
            
            //a태그 스타일적용.
            if(!isPaging)
                html = SetStyles(html);

            return html;
        }

        /// <summary>
        /// Stores a new style. When isOpenChapter is true, it reloads the current chapter at
        /// CurrentPageStartXpath so that the same text stays on screen. When it is false, the style
        /// takes effect only on the next chapter load, and the callback is not called.
        /// </summary>
        public void SetStyle(ViewerHtmlStyle style, bool isOpenChapter, Action callback)
        {
            this.ViewerHtmlStyle = style;

            if (isOpenChapter)
            {
                this.OpenChapter(viewer.ChapterNo, () =>
                {
                    if (callback != null)
                        callback();
                }, 0, null, (!string.IsNullOrEmpty(CurrentPageStartXpath) ? CurrentPageStartXpath : null));
            }
        }

        /// <summary>
        /// Book-wide number of the visible page: the summed counts of earlier chapters plus the
        /// page in this one. A total of 0 is reported as 1.
        /// </summary>
        public int GetCurrentPageNo()
        {
            int no = _package.Spine.Itemref.Take(viewer.ChapterNo).Sum(s => s.PageCount);
            no = no + viewer.PageNo;
            return no != 0 ? no : 1;
        }

        /// <summary>
        /// Reads the XPath of the first node at the current page's scroll offset, (PageNo - 1) *
        /// PageWidth. PageChanged is raised before CurrentPageStartXpath is stored, so its handlers
        /// still see the previous page's path. The page ids are requested last and arrive
        /// separately.
        /// </summary>
        private void SetCurrentPageFirstPageXpath(BorderedCefBrowser browser, Action<int> callback)
        {
            {
                browser.GetPageFirstXpath((browser.PageNo - 1) * (this.PageWidth), (xpath) =>
                {
                    if (this.PageChanged != null)
                        this.PageChanged(browser, new EpubViewerEventArgs { ChapterNo = browser.ChapterNo, PageNo = browser.PageNo });

                    this.CurrentPageStartXpath = xpath;
                    if (callback != null)
                        callback(browser.ChapterNo);

                    this.SetCurrentPageFirstId(browser);
                });
            }
        }

        /// <summary>
        /// Replaces CurrentPageFirstIdList only when the page reports at least one id.
        /// </summary>
        private void SetCurrentPageFirstId(BorderedCefBrowser browser)
        {
            {
                browser.GetPageFirstId(this.PageWidth, (id) =>
                {
                    if (id != null && id.Count > 0)
                    {
                        this.CurrentPageFirstIdList = id.Cast<string>().ToList();
                    }
                });
            }
        }

        /// <summary>
        /// Walks the spine, subtracting each chapter's page count until the remaining page fits.
        /// Example with counts 3, 5, 2 and page 6: chapter 0 takes 3 and leaves 3, which fits
        /// chapter 1, giving chapterNo 1, chapterPage 3 and currentPage 6. Page 0 selects the first
        /// chapter at its last page. If the page exceeds the total, only currentPage is assigned,
        /// and it ends as the total.
        /// </summary>
        private void FindChapter(int page, ref int chapterNo, ref int chapterPageCount, ref int chapterPage, ref int currentPage)
        {
            currentPage = 0;
            for (int i = 0; i < _package.Spine.Itemref.Count; i++)
            {
                if (page - _package.Spine.Itemref[i].PageCount <= 0)
                {
                    chapterNo = i;
                    chapterPageCount = _package.Spine.Itemref[i].PageCount;
                    chapterPage = page == 0 ? _package.Spine.Itemref[i].PageCount : page;
                    currentPage = currentPage + chapterPage;
                    break;
                }
                else
                {
                    currentPage = currentPage + _package.Spine.Itemref[i].PageCount;
                    page = page - _package.Spine.Itemref[i].PageCount;
                }
            }
        }

        /// <summary>
        /// Moves the browser to the requested spot and reports the resulting page. The positions of
        /// an id or an XPath are turned into pages from their left offset in the column layout.
        /// With no page, id or XPath, the page set earlier stays.
        /// </summary>
        private void SetCurrentPage(BorderedCefBrowser browser, int page, string id, string xpath, Action<int> callback)
        {
            if (page > 0 && string.IsNullOrEmpty(id))
            {
                browser.PageNo = page;
                browser.SetScrollPage(this.PageWidth, (scrollLeft) =>
                {
                    callback(browser.PageNo);
                });
            }
            else if (!string.IsNullOrEmpty(id))
            {
                browser.GetElementByIdLeft(id, left =>
                {
                    if (left > 0)
                    {
                        // Rounds down, then adds one when the element lies inside the page: a left
                        // of 1500 with PageWidth 1040 gives floor 1, and since 1500 >= 1040 the
                        // page is 2. Any positive left ends one past the floor, and a left of 0 or
                        // less stays on page 1.
                        page = Convert.ToInt32(Math.Floor(left / this.PageWidth));
                        if (left >= (page * this.PageWidth))
                            page++;

                        browser.PageNo = page;
                    }
                    else
                        browser.PageNo = 1;

                    browser.SetScrollPage(this.PageWidth, (scrollLeft) =>
                    {
                        callback(browser.PageNo);
                    });
                });
            }
            else if (!string.IsNullOrEmpty(xpath))
            {
                browser.GetNodeRectLeftWithXpath(xpath, left =>
                {
                    if (left > 0)
                    {
                        // Rounds up instead: a left of 1500 gives 2 and stays 2, while a left
                        // exactly on a boundary, such as 2080, gives 2 and then 3, since 2080 >= 2
                        // * 1040.
                        page = Convert.ToInt32(Math.Ceiling(left / PageWidth));
                        if (left >= (page * this.PageWidth))
                            page++;

                        browser.PageNo = page;
                    }
                    else
                        browser.PageNo = 1;

                    browser.SetScrollPage(this.PageWidth, (scrollLeft) =>
                    {
                        callback(browser.PageNo);
                    });
                });
            }
            else
            {
                callback(browser.PageNo);
            }
        }



        #region "스타일/리사이징/페이징"

        /// <summary>
        /// Applies a new size to the loaded page without reloading it, passing the current scroll
        /// offset, the width, the height and the column width to the page's resizing function. It
        /// runs synchronously on the UI thread at Render priority, and the invariant culture keeps
        /// decimals written with a dot in the script text.
        /// </summary>
        public void Resizing()
        {
            viewer.Browser.UiThreadRunSync(() =>
            {
                viewer.Browser.ExecuteScript(string.Format(CultureInfo.InvariantCulture, "ADVJS.DOMUtils.resizing({0}, '{1}px', '{2}px', '{3}px');", PageWidth * (viewer.PageNo - 1), this.ActualWidth, this.PageHeight, this.ColumnWidth));
            }, System.Windows.Threading.DispatcherPriority.Render);
        }

        /// <summary>
        /// Switches the view mode, then reloads the current chapter so that the column layout and
        /// image sizes are rebuilt for the new size. The chapter number and XPath are taken before
        /// reopening; an empty XPath is passed as null, so the reload then stays on page 1.
        /// </summary>
        public void ResizedAsync(bool isDualView, Action callback)
        {
            _isDualView = isDualView;
            int chapterNo = viewer.ChapterNo;
            string xpath = CurrentPageStartXpath;
            this.OpenChapter(chapterNo, () =>
            {
                if (callback != null)
                    callback();
            }, 0, null, !string.IsNullOrEmpty(xpath) ? xpath : null);
        }

        /// <summary>
        /// Counts the pages of each chapter one after another in the hidden pagingBrowser. Each
        /// finished chapter takes the next one from the queue and calls Paging again, so only one
        /// chapter is loaded at a time. A call with isFirst while a count is running, also on its
        /// last chapter, drains the queue, reports a cancel and starts again from the first
        /// chapter; the callbacks of the cancelled count see that their queue was replaced and stop.
        /// </summary>
        public void Paging(bool isFirst, Itemref itemref = null)
        {
            if (isFirst && _pagingQueue == null)
            {
                // Fresh start: queues every spine chapter and takes the first for this call.
                _pagingQueue = new ConcurrentQueue<Itemref>(_package.Spine.Itemref);
                _pagingQueue.TryDequeue(out itemref);
                pagingBrowser.OnPaging(this, new PagingEventArgs { PagingStatus = PagingStatus.START, IsCanceled = false});
            }
            else if (isFirst && _pagingQueue != null)
            {
                // Restart: empties the old queue, reports the cancel, then queues every chapter
                // again. The new queue object is what tells the old callbacks to stop.
                while (_pagingQueue.Count > 0)
                {
                    _pagingQueue.TryDequeue(out itemref);
                }
                pagingBrowser.OnPaging(this, new PagingEventArgs { PagingStatus = PagingStatus.PAGING, IsCanceled = true });
                _pagingQueue = new ConcurrentQueue<Itemref>(_package.Spine.Itemref);
                _pagingQueue.TryDequeue(out itemref);

                pagingBrowser.OnPaging(this, new PagingEventArgs { PagingStatus = PagingStatus.START, IsCanceled = false });
            }

            // Continuation calls must pass the dequeued itemref, since only isFirst calls take it
            // from the queue. The markup matches GetHtml with isPaging set, without click
            // handlers.
            string html = itemref.Html;
            html = this.SetBodyStyle(html);
            html = this.SetImgStyle(html);
            html = this.SetScripts(html, true);
            // Captures this run's queue; each callback compares it with _pagingQueue to detect a
            // restart.
            ConcurrentQueue<Itemref> pagingQueue = _pagingQueue;

            pagingBrowser.LoadHtml(itemref, html, this.PageWidth, (i) =>
            {

                if (_isPagingCancelRequested || pagingQueue != _pagingQueue)
                    return;

                pagingBrowser.GetScrollWidth(scrollWidth =>
                {
                    if (_isPagingCancelRequested || pagingQueue != _pagingQueue)
                        return;


                    //뷰어 페이쥐 개수 계산
                    itemref.ScrollWidth = scrollWidth;
                    // A scroll width of 5000 at PageWidth 1040 gives 5 pages. The count is stored
                    // on the Itemref, where FindChapter and the page numbering read it.
                    int pageCount = Convert.ToInt32(Math.Ceiling(scrollWidth / this.PageWidth));
                    itemref.PageCount = pageCount;
                    pagingBrowser.OnPaging(this, new PagingEventArgs { PagingStatus = PagingStatus.PAGING, IsCanceled = false, Itemref = itemref });

                    // Takes the next chapter from this run's queue. The recursive call starts
                    // inside a callback, so only one chapter is loaded at a time.
                    if (pagingQueue.TryDequeue(out itemref))
                    { 
                        //다음 챕터 페이징
                        this.Paging(false, itemref);
                    }
                    else
                    {
                        // FINISH is reported once per run, and clearing _pagingQueue lets the next
                        // isFirst call take the fresh-start path.
                        if (_pagingQueue == null || _pagingQueue.Count == 0)
                        {
                            pagingBrowser.OnPaging(this, new PagingEventArgs { PagingStatus = PagingStatus.FINISH, IsCanceled = false, ItemrefList = _package.Spine.Itemref });
                            _pagingQueue = null;
                        }
                    }
                });
            }, this.ViewerHtmlStyle);
        }

        /// <summary>
        /// Restores page counts from an earlier count instead of measuring. Entries are matched by
        /// Idref, and unmatched ones are skipped. FINISH is reported with the whole spine even when
        /// some chapters keep their previous counts.
        /// </summary>
        public void Paging(List<Itemref> pageList)
        {


            foreach (var item in pageList)
            {
                Itemref itemref = _package.Spine.Itemref.FirstOrDefault(s => string.Compare(s.Idref, item.Idref) == 0);
                if (itemref != null)
                    itemref.PageCount = item.PageCount;

            }


            pagingBrowser.OnPaging(this, new PagingEventArgs { PagingStatus = PagingStatus.FINISH, IsCanceled = false, ItemrefList = _package.Spine.Itemref });

        }
        #endregion
        #region "SetStyle"

        /// <summary>
        /// Lays the body out as fixed-height CSS columns so that the chapter scrolls sideways page
        /// by page. A leading closed XML declaration node is removed first, and any existing body
        /// style attribute is replaced. In dual view the body is ActualWidth wide with ColumnWidth
        /// columns and a 40 pixel gap; in single view the column is the full width with no gap.
        /// Without a body, the input is returned unchanged.
        /// </summary>
        private string SetBodyStyle(string html)
        {
            HtmlDocument doc = new HtmlDocument();
            doc.LoadHtml(html);
            if (doc.DocumentNode.FirstChild.Name.Equals("?xml") && doc.DocumentNode.FirstChild.Closed)
            {
                doc.DocumentNode.FirstChild.Remove();
            }

            //epub3
            HtmlNode bodyNode = doc.DocumentNode.SelectSingleNode(".//body");
            if (bodyNode != null)
            {
                if (_isDualView)
                    bodyNode.SetAttributeValue("style", string.Format(CultureInfo.InvariantCulture, "overflow: hidden; width: {0}px; height: {1}px; column-fill: auto; column-width: {2}px; column-gap: {3}px; padding: 0px !important; margin: 0px !important;", this.ActualWidth, this.PageHeight, this.ColumnWidth, _columnGap));
                else
                    bodyNode.SetAttributeValue("style", string.Format(CultureInfo.InvariantCulture, "overflow: hidden; width: {0}px; height: {1}px; column-fill: auto; column-width: {0}px; column-gap: 0px; padding: 0px !important; margin: 0px !important;", this.ActualWidth, this.PageHeight));
                return doc.DocumentNode.OuterHtml;
            }
            else
            {
                //epub2
                return html;
            }
        }

        /// <summary>
        /// Appends a style block and a script to the head. Both are added as text nodes holding raw
        /// markup, so they are written out as they are. The paging browser gets the paging script
        /// and the viewer gets the viewer script, both taken from the resources. Without a head,
        /// nothing is added, but the document is still re-serialised.
        /// </summary>
        private string SetScripts(string html, bool isPaging = false)
        {
            HtmlDocument doc = new HtmlDocument();
            doc.LoadHtml(html);
            HtmlNode headNode = doc.DocumentNode.SelectSingleNode(".//head");
            if (headNode != null)
            {
                HtmlTextNode styleNode = doc.CreateTextNode("<style>");
                if (isPaging)
                    styleNode.InnerHtml = "<style id='aladinviewerstyle'> div { text-align:center; !important;} p::selection { background: #a8d1ff; } </style>";
                else
                    styleNode.InnerHtml = "<style id='aladinviewerstyle'> div { text-align:center; !important;} p::selection { background: #a8d1ff; } </style>";

                headNode.AppendChild(styleNode);

                if (isPaging)
                {
                    HtmlTextNode node = doc.CreateTextNode("<script>");
                    node.InnerHtml = string.Format("<script type=\"text/javascript\">{0}</script>", Properties.Resources.paging_1_0_0_min);
                    headNode.AppendChild(node);
                }
                else
                {
                    HtmlTextNode node = doc.CreateTextNode("<script>");
                    node.InnerHtml = string.Format("<script type=\"text/javascript\">{0}</script>", Properties.Resources.aladinviewer_1_0_1_min);
                    headNode.AppendChild(node);
                }
            }
            return doc.DocumentNode.OuterHtml;
        }

        /// <summary>
        /// Rewrites anchors and images in the body for click handling. Without a body, the input is
        /// returned unchanged.
        /// </summary>
        private string SetStyles(string html)
        {
            HtmlDocument doc = new HtmlDocument();
            doc.LoadHtml(html);
            HtmlNode bodyNode = doc.DocumentNode.SelectSingleNode(".//body");
            if (bodyNode != null)
            {
                if (bodyNode.ChildNodes != null)
                {
                    foreach (var node in bodyNode.ChildNodes)
                    {
                        SetStyles(doc, node);
                    }
                    html = doc.DocumentNode.OuterHtml;
                }
            }
            return html;
        }

        /// <summary>
        /// Recursively visits the children of target, so a direct child of body is examined only as
        /// a parent and is not rewritten itself. An anchor with an href gets an onmousedown call to
        /// onChapterLink with the escaped href and a link look, and it loses the href, so the
        /// target reaches the page only through that call. An img with no href and exactly one
        /// non-blank src gets an onmousedown call to onImageClick.
        /// </summary>
        private void SetStyles(HtmlDocument htmlDoc, HtmlNode target)
        {
            if (target != null)
            {
                if (target.HasChildNodes)
                {
                    foreach (var childNode in target.ChildNodes)
                    {
                        if (childNode.NodeType == HtmlNodeType.Element && string.Compare(childNode.Name, "a") == 0 &&
                            childNode.Attributes != null && childNode.Attributes.Count > 0)
                        {
                            HtmlAttribute attr = childNode.Attributes.FirstOrDefault(s => string.Compare(s.Name.ToLower(), "href") == 0);
                            if (attr != null)
                            {
                                string linkHtml = attr.Value;
                                HtmlAttribute onMouseDownAttr = htmlDoc.CreateAttribute("onmousedown");
                                onMouseDownAttr.Value = string.Format("onChapterLink('{0}')", ToScriptAttributeLiteral(linkHtml));

                                HtmlAttribute styleAttr = htmlDoc.CreateAttribute("style");
                                styleAttr.Value = "cursor: pointer;text-decoration: underline; color:blue";
                                childNode.Attributes.Add(onMouseDownAttr);
                                childNode.Attributes.Add(styleAttr);
                                childNode.Attributes.Remove(attr);
                            }
                        }
                        else if (childNode.NodeType == HtmlNodeType.Element && string.Compare(childNode.Name, "img") == 0 && childNode.Attributes != null)
                        {
                            if (childNode.Attributes.Count(s => string.Compare(s.Name.ToLower(), "href") == 0) == 0)
                            {
                                if (childNode.Attributes.Count(s => string.Compare(s.Name.ToLower(), "src") == 0) == 1)
                                {
                                    HtmlAttribute attr = childNode.Attributes.FirstOrDefault(s => string.Compare(s.Name.ToLower(), "src") == 0);
                                    if (attr != null && !string.IsNullOrWhiteSpace(attr.Value))
                                    {
                                        HtmlAttribute onMouseDownAttr = htmlDoc.CreateAttribute("onmousedown");
                                        onMouseDownAttr.Value = string.Format("onImageClick('{0}')", ToScriptAttributeLiteral(attr.Value));
                                        childNode.Attributes.Add(onMouseDownAttr);
                                    }
                                }
                            }
                        }
                        SetStyles(htmlDoc, childNode);
                    }
                }
            }
        }

        private static string ToScriptAttributeLiteral(string attributeValue)
        {
            string value = HtmlEntity.DeEntitize(attributeValue ?? string.Empty);
            StringBuilder sb = new StringBuilder(value.Length);
            foreach (char c in value)
            {
                if (c < 0x20 || c == '\\' || c == '\'' || c == '"' || c == '&' || c == '<' || c == '>' || c == '\u2028' || c == '\u2029')
                    sb.AppendFormat("\\u{0:x4}", (int)c);
                else
                    sb.Append(c);
            }
            return sb.ToString();
        }

        /// <summary>
        /// Strips width, height, style, class and id from every div. Without any div, the input is
        /// returned unchanged.
        /// </summary>
        private string RemoveStyle(string html)
        {
            HtmlDocument doc = new HtmlDocument();
            doc.LoadHtml(html);
            HtmlNodeCollection divNodeList = doc.DocumentNode.SelectNodes(".//div");
            if (divNodeList != null && divNodeList.Count > 0)
            {
                foreach (HtmlNode divNode in divNodeList)
                {
                    if (divNode.Attributes.Contains("width"))
                        divNode.Attributes["width"].Remove();
                    if (divNode.Attributes.Contains("height"))
                        divNode.Attributes["height"].Remove();
                    if (divNode.Attributes.Contains("style"))
                        divNode.Attributes["style"].Remove();
                    if (divNode.Attributes.Contains("class"))
                        divNode.Attributes["class"].Remove();
                    if (divNode.Attributes.Contains("id"))
                        divNode.Attributes["id"].Remove();
                }
                return doc.DocumentNode.OuterHtml;
            }
            else
            {
                return html;
            }
        }


        /// <summary>
        /// Fits each image to the page. The image file's own size is read, then a walk from the
        /// image up to body collects at most one declared size per node. The sizes are replayed
        /// from the outermost inwards: the first fixes a size and each inner one scales or replaces
        /// it. The result is clamped by SetImageSize. Images inside svg or a table, images with svg
        /// in their src, and small images inside two nested divs keep their markup.
        /// </summary>
        private string SetImgStyle(string html)
        {
            // Limits are 50 pixels less than a column's width and the control's height. Example: a
            // ColumnWidth of 480 gives a marginWidth of 430.
            double marginWidth = this.ColumnWidth - 50;
            double marginHeight = this.ActualHeight - 50;

            string imageSizePattern = @"(\d*\.?\d+)";

            HtmlDocument doc = new HtmlDocument();
            doc.LoadHtml(html);
            // Falls back to SVG image elements only when the chapter has no img at all.
            HtmlNodeCollection imgNodeList = doc.DocumentNode.SelectNodes(".//img") == null ? doc.DocumentNode.SelectNodes(".//image") : doc.DocumentNode.SelectNodes(".//img");
            if (imgNodeList != null && imgNodeList.Count > 0)
            {
                foreach (var imgNode in imgNodeList)
                {
                    bool isBig = false;
                    Stack<ImageSize> sizeStack = new Stack<ImageSize>();
                    ImageSize size = null;
                    System.Drawing.Size imageSize = GetImageSize(imgNode);

                    // A file that can't be read gives an empty size, which is never big.
                    isBig = imageSize.Width > marginWidth || imageSize.Height > marginHeight;

                    HtmlNode node = imgNode;
                    bool isDiscard = false;

                    while (node != null)
                    {
                        // This looks at the image itself, so it matches on the first pass, and
                        // such an image keeps its markup.
                        if (imgNode.Attributes != null && imgNode.Attributes.Contains("src") && imgNode.Attributes["src"].Value.Contains("svg"))
                        {
                            sizeStack.Clear();
                            isDiscard = true;
                            break;
                        }

                        // For an image inside svg, the svg height is set to 10 pixels less than
                        // the control height, and the image markup is kept.
                        if (node.ParentNode != null && string.Compare(node.ParentNode.Name, "svg", StringComparison.OrdinalIgnoreCase) == 0)
                        {
                            if (node.ParentNode.HasAttributes && node.ParentNode.Attributes.Contains("height"))
                            {
                                node.ParentNode.Attributes["height"].Value = string.Format(CultureInfo.InvariantCulture, "{0}px", this.ActualHeight - 10);
                            }
                            sizeStack.Clear();
                            isDiscard = true;
                            break;
                        }

                        if (string.Compare(node.Name, "table", StringComparison.OrdinalIgnoreCase) == 0)
                        {
                            sizeStack.Clear();
                            isDiscard = true;
                            break;
                        }


                        // A small image two divs deep is kept as written; a big one continues so
                        // that it can be fitted.
                        if (!isBig && node.ParentNode != null && string.Compare(node.ParentNode.Name, "div", StringComparison.OrdinalIgnoreCase) == 0 &&
                            node.ParentNode.ParentNode != null && string.Compare(node.ParentNode.ParentNode.Name, "div", StringComparison.OrdinalIgnoreCase) == 0)
                        {
                            sizeStack.Clear();
                            isDiscard = true;
                            break;
                        }



                        // Each node takes its size from the first present source among width
                        // attribute, height attribute, inline style and class. Reaching body ends
                        // the walk.
                        if (string.Compare(node.Name, "body") != 0)
                        {
                            if (node.Attributes != null)
                            {
                                double width = 0;
                                double height = 0;

                                string widthUnit = string.Empty;
                                string heightUnit = string.Empty;

                                HtmlAttribute widthAttr = node.Attributes.FirstOrDefault(s => string.Compare(s.Name.ToLower(), "width") == 0);
                                HtmlAttribute heightAttr = node.Attributes.FirstOrDefault(s => string.Compare(s.Name.ToLower(), "height") == 0);
                                HtmlAttribute styleAttr = node.Attributes.FirstOrDefault(s => string.Compare(s.Name.ToLower(), "style") == 0);
                                HtmlAttribute classAttr = node.Attributes.FirstOrDefault(s => string.Compare(s.Name.ToLower(), "class") == 0);

                                if (widthAttr != null && !string.IsNullOrEmpty(widthAttr.Value))
                                {
                                    // Only the first number counts, and the rest of the text is
                                    // kept as the unit: "50%" gives 50 and "%". A bare number
                                    // defaults to px.
                                    if (double.TryParse(Regex.Match(widthAttr.Value.Trim(), imageSizePattern).Value, NumberStyles.Float, CultureInfo.InvariantCulture, out width))
                                    {
                                        widthUnit = Regex.Replace(widthAttr.Value.Trim(), imageSizePattern, "");
                                        sizeStack.Push(new ImageSize(width, height, (string.IsNullOrEmpty(widthUnit) ? "px" : widthUnit), ""));
                                    }
                                }
                                else if (heightAttr != null && !string.IsNullOrEmpty(heightAttr.Value))
                                {
                                    if (double.TryParse(Regex.Match(heightAttr.Value.Trim(), imageSizePattern).Value, NumberStyles.Float, CultureInfo.InvariantCulture, out height))
                                    {
                                        heightUnit = Regex.Replace(heightAttr.Value.Trim(), imageSizePattern, "");
                                        sizeStack.Push(new ImageSize(width, height, "", (string.IsNullOrEmpty(heightUnit) ? "px" : heightUnit)));
                                    }
                                }
                                else if (styleAttr != null && !string.IsNullOrEmpty(styleAttr.Value))
                                {
                                    // The inline style is wrapped in a dummy rule so that the
                                    // stylesheet parser can read it. A width or height of auto
                                    // counts as 100%.
                                    ExCSS.StyleRule styleRule = _stylesheetParser.Parse("style {" + styleAttr.Value + "}").StyleRules.FirstOrDefault() as ExCSS.StyleRule;
                                    if (styleRule != null && styleRule.Style != null)
                                    {
                                        if (!string.IsNullOrEmpty(styleRule.Style.Width))
                                        {
                                            if (double.TryParse(Regex.Match(styleRule.Style.Width.Trim(), imageSizePattern).Value, NumberStyles.Float, CultureInfo.InvariantCulture, out width))
                                            {
                                                widthUnit = Regex.Replace(styleRule.Style.Width.Trim(), imageSizePattern, "");
                                                sizeStack.Push(new ImageSize(width, height, widthUnit, ""));
                                            }
                                            else if (string.Compare(styleRule.Style.Width, "auto") == 0)
                                            {
                                                sizeStack.Push(new ImageSize(100, 0, "%", ""));
                                            }
                                        }
                                        else if (!string.IsNullOrEmpty(styleRule.Style.Height))
                                        {
                                            if (double.TryParse(Regex.Match(styleRule.Style.Height.Trim(), imageSizePattern).Value, NumberStyles.Float, CultureInfo.InvariantCulture, out height))
                                            {
                                                heightUnit = Regex.Replace(styleRule.Style.Height.Trim(), imageSizePattern, "");
                                                sizeStack.Push(new ImageSize(width, height, "", heightUnit));
                                            }
                                            else if (string.Compare(styleRule.Style.Height, "auto") == 0)
                                            {
                                                sizeStack.Push(new ImageSize(0, 100, "", "%"));
                                            }
                                        }
                                    }
                                }
                                else if (_styleList != null && _styleList.Count > 0 && classAttr != null && !string.IsNullOrEmpty(classAttr.Value))
                                {
                                    // Classes with max-width or max-height are removed from the
                                    // element so that they cannot cap the size set here. Only the
                                    // whole class name is removed.
                                    var classArray = classAttr.Value.Split(' ').Where(s => !string.IsNullOrWhiteSpace(s));
                                    foreach (var classItem in classArray)
                                    {
                                        // A class rule matches only when its selector text is
                                        // exactly .name or tag.name, and the first matching rule
                                        // in file order is used.
                                        StyleRule s = _styleList.FirstOrDefault(ss => string.Compare(ss.SelectorText, "." + classItem) == 0 ||
                                                                                      string.Compare(ss.SelectorText, node.Name + "." + classItem) == 0);
                                        if (s != null && s.Style != null)
                                        {
                                            if (!string.IsNullOrEmpty(s.Style.MaxWidth) || !string.IsNullOrEmpty(s.Style.MaxHeight))
                                            {
                                                classAttr.Value = string.Join(" ", classAttr.Value.Split(' ').Where(c => c != classItem));
                                            }
                                        }
                                    }

                                    // The remaining classes are scanned again, and the first one
                                    // with a width or height gives this node's size.
                                    classArray = classAttr.Value.Split(' ').Where(s => !string.IsNullOrWhiteSpace(s));
                                    foreach (var classItem in classArray)
                                    {
                                        StyleRule s = _styleList.FirstOrDefault(ss => string.Compare(ss.SelectorText, "." + classItem) == 0 ||
                                                                                      string.Compare(ss.SelectorText, node.Name + "." + classItem) == 0);

                                        if (s != null)
                                        {
                                            if (!string.IsNullOrEmpty(s.Style.Width))
                                            {
                                                if (double.TryParse(Regex.Match(s.Style.Width.Trim(), imageSizePattern).Value, NumberStyles.Float, CultureInfo.InvariantCulture, out width))
                                                {
                                                    widthUnit = Regex.Replace(s.Style.Width.Trim(), imageSizePattern, "");
                                                    sizeStack.Push(new ImageSize(width, height, widthUnit, ""));
                                                    break;
                                                }
                                                else if (string.Compare(s.Style.Width, "auto") == 0)
                                                {
                                                    sizeStack.Push(new ImageSize(100, 0, "%", ""));
                                                    break;
                                                }
                                            }
                                            else if (!string.IsNullOrEmpty(s.Style.Height))
                                            {
                                                if (double.TryParse(Regex.Match(s.Style.Height.Trim(), imageSizePattern).Value, NumberStyles.Float, CultureInfo.InvariantCulture, out height))
                                                {
                                                    heightUnit = Regex.Replace(s.Style.Height.Trim(), imageSizePattern, "");
                                                    sizeStack.Push(new ImageSize(width, height, "", heightUnit));
                                                    break;
                                                }
                                                else if (string.Compare(s.Style.Height, "auto") == 0)
                                                {
                                                    sizeStack.Push(new ImageSize(0, 100, "", "%"));
                                                    break;
                                                }
                                            }
                                        }
                                    }
                                }
                            }

                            // Continues with the parent, so the stack ends with the outer sizes on
                            // top of the inner ones.
                            node = node.ParentNode;
                        }
                        else
                        {
                            node = null;
                        }
                    }

                    // Popping returns the outermost declared size first.
                    if (sizeStack != null && sizeStack.Count > 0)
                    {
                        while (sizeStack.Count > 0)
                        {
                            ImageSize nodeSize = sizeStack.Pop();
                            if (size == null)
                            {
                                size = new ImageSize();
                                // An em size sets that side in pixels, and the other side follows
                                // the file's aspect ratio: a WidthPx of 300 for an 800 x 600 file
                                // gives a height of 225.
                                if (nodeSize.ImageUnit == ImageUnit.EM)
                                {
                                    if (nodeSize.WidthUnit != ImageUnit.NONE)
                                    {
                                        size.ImageWidth = nodeSize.WidthPx;
                                        size.ImageHeight = (imageSize.Height * nodeSize.WidthPx) / imageSize.Width;
                                    }
                                    else if (nodeSize.HeightUnit != ImageUnit.NONE)
                                    {
                                        size.ImageHeight = nodeSize.HeightPx;
                                        size.ImageWidth = (imageSize.Width * nodeSize.HeightPx) / imageSize.Height;
                                    }
                                }
                                else if (nodeSize.ImageUnit == ImageUnit.PERCENT)
                                {
                                    // For the first size, a percent is taken of the margin limits.
                                    // Example: marginWidth 430, a 50% width and an 800 x 600 file
                                    // give 215 x 161.25.
                                    double percent = nodeSize.WidthUnit != ImageUnit.NONE ? (nodeSize.Width / 100) : (nodeSize.Height / 100);
                                    if (nodeSize.WidthUnit != ImageUnit.NONE)
                                    {
                                        size.ImageWidth = marginWidth * percent;
                                        size.ImageHeight = (size.ImageWidth * imageSize.Height) / imageSize.Width;
                                    }
                                    else if (nodeSize.HeightUnit != ImageUnit.NONE)
                                    {
                                        size.ImageHeight = marginHeight * percent;
                                        size.ImageWidth = (imageSize.Width * size.ImageHeight) / imageSize.Height;
                                    }
                                }
                            }
                            else
                            {
                                // An inner em size replaces the size so far rather than scaling
                                // it.
                                if (nodeSize.ImageUnit == ImageUnit.EM)
                                {
                                    if (nodeSize.WidthUnit != ImageUnit.NONE)
                                    {
                                        size.ImageWidth = nodeSize.WidthPx;
                                        size.ImageHeight = (imageSize.Height * nodeSize.WidthPx) / imageSize.Width;
                                    }
                                    else if (nodeSize.HeightUnit != ImageUnit.NONE)
                                    {
                                        size.ImageHeight = nodeSize.HeightPx;
                                        size.ImageWidth = (imageSize.Width * nodeSize.HeightPx) / imageSize.Height;
                                    }
                                }
                                else if (nodeSize.ImageUnit == ImageUnit.PERCENT)
                                {
                                    // An inner percent scales the size so far and keeps its ratio:
                                    // 80% of 215 x 161.25 gives 172 x 129.
                                    double percent = nodeSize.WidthUnit != ImageUnit.NONE ? (nodeSize.Width / 100) : (nodeSize.Height / 100);
                                    if (nodeSize.WidthUnit != ImageUnit.NONE)
                                    {
                                        double width = size.ImageWidth;
                                        size.ImageWidth = size.ImageWidth * percent;
                                        size.ImageHeight = (size.ImageHeight * size.ImageWidth) / width;
                                    }
                                    else if (nodeSize.HeightUnit != ImageUnit.NONE)
                                    {
                                        double height = size.ImageHeight;
                                        size.ImageHeight = size.ImageHeight * percent;
                                        size.ImageWidth = (size.ImageWidth * size.ImageHeight) / height;
                                    }
                                }
                            }
                        }
                    }

                    // If no usable size was found, the file's own pixel size is used, and it is
                    // still clamped to the column. An image whose file can't be read keeps its own
                    // attributes.
                    if (!isDiscard && !imageSize.IsEmpty)
                    {
                        if (size != null && size.ImageWidth > 0 && size.ImageHeight > 0)
                        {
                            SetImageSize(imgNode, size, marginWidth, marginHeight);
                        }
                        else
                        {
                            SetImageSize(imgNode, new ImageSize(imageSize), marginWidth, marginHeight);
                        }
                    }
                }
                return doc.DocumentNode.OuterHtml;
            }
            else
            {
                return html;
            }
        }

        /// <summary>
        /// Shrinks the size to fit the limits, width first and then height, keeping the ratio; a
        /// size within both limits is kept. The passed ImageSize is changed. Example: 800 x 600
        /// with limits 430 x 700 gives 430 x 322.5. Existing width, height, style, class and id
        /// attributes are removed first, so class rules and inline styles no longer apply to the
        /// image.
        /// </summary>
        public void SetImageSize(HtmlNode node, ImageSize imageSize, double marginWidth, double marginHeight)
        {
            //width
            if (imageSize.ImageWidth > marginWidth)
            {
                double width = imageSize.ImageWidth;
                imageSize.ImageWidth = marginWidth;
                imageSize.ImageHeight = (imageSize.ImageHeight * imageSize.ImageWidth) / width;
            }
            if (imageSize.ImageHeight > marginHeight)
            {
                double height = imageSize.ImageHeight;
                imageSize.ImageHeight = marginHeight;
                imageSize.ImageWidth = (imageSize.ImageWidth * imageSize.ImageHeight) / height;
            }

            if (node.Attributes.Contains("width"))
                node.Attributes["width"].Remove();
            if (node.Attributes.Contains("height"))
                node.Attributes["height"].Remove();

            if (node.Attributes.Contains("style"))
                node.Attributes["style"].Remove();

            if (node.Attributes.Contains("class"))
                node.Attributes["class"].Remove();

            if (node.Attributes.Contains("id"))
                node.Attributes["id"].Remove();

            // Written with the invariant culture, for example "322.5px !important".
            node.SetAttributeValue("width", string.Format(CultureInfo.InvariantCulture, "{0}px !important", imageSize.ImageWidth));
            node.SetAttributeValue("height", string.Format(CultureInfo.InvariantCulture, "{0}px !important", imageSize.ImageHeight));
        }
        

        /// <summary>
        /// Collects style rules from each manifest item of media type text/css whose file exists,
        /// keeping only rules that contain declarations. It returns null when the manifest has no
        /// CSS item, and an empty list when none of the CSS files exist.
        /// </summary>
        private List<StyleRule> GetCssStyles()
        {
            List<StyleRule> result = null;
            if (_package != null && _package.Manifest != null && _package.Manifest.Item != null && _package.Manifest.Item.Count > 0)
            {
                IEnumerable<Item> cssList = _package.Manifest.Item.Where(s => string.Compare(s.Mediatype, "text/css") == 0);
                if (cssList != null && cssList.Count() > 0)
                {
                    if (result == null)
                        result = new List<StyleRule>();
                    foreach (var item in cssList)
                    {
                        string path = Path.Combine(_extractPath, _structure, item.Href);
                        if (File.Exists(path))
                        {
                            IEnumerable<StyleRule> styleList = _stylesheetParser.Parse(File.ReadAllText(path)).StyleRules.Where(s =>
                                                            s.Type == RuleType.Style &&
                                                            s.Children != null &&
                                                            s.Children.Count(c => c.GetType().Equals(typeof(ExCSS.StyleDeclaration))) > 0).Cast<StyleRule>();
                            result.AddRange(styleList);
                        }
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Reads an image's pixel size from the extracted files. Every "../" is removed from src,
        /// and the result is joined to the content folder; if that file is missing, the bare file
        /// name is tried in the same folder. SVG image elements use xlink:href without that
        /// fallback. Any failure, including a file that is not an image, gives an empty size.
        /// </summary>
        private Size GetImageSize(HtmlNode node)
        {
            Size result = new Size();
            try
            {
                if (node.Attributes.Contains("src"))
                {
                    string path = Path.Combine(_extractPath, _structure, node.Attributes["src"].Value.Replace("../", ""));
                    if (File.Exists(path))
                    {
                        // The image is disposed at once; only its size is kept.
                        Image img = Image.FromFile(path);
                        result = img.Size;
                        img.Dispose();
                    }
                    else
                    {
                        if (node.Attributes["src"].Value.Replace("../", "").Split('/').Length > 1)
                        {
                            path = Path.Combine(_extractPath, _structure, node.Attributes["src"].Value.Replace("../", "").Split('/').Last());
                            if (File.Exists(path))
                            {
                                Image img = Image.FromFile(path);
                                result = img.Size;
                                img.Dispose();
                            }
                        }
                    }
                }
                else if (node.Attributes.Contains("xlink:href"))
                {
                    string path = Path.Combine(_extractPath, _structure, node.Attributes["xlink:href"].Value.Replace("../", ""));
                    if (File.Exists(path))
                    {
                        Image img = Image.FromFile(path);
                        result = img.Size;
                        img.Dispose();
                    }
                }
            }
            catch (Exception)
            {
            }
            return result;
        }

        #endregion

        #region "스크랩 처리"

        /// <summary>
        /// Calls in this region are ignored while the viewer is loading; in that case this callback
        /// is never called.
        /// </summary>
        public void GetNodeRectLeftWithXpath(string xpath, Action<double> callback)
        {
            if (!viewer.IsLoading)
            {
                viewer.GetNodeRectLeftWithXpath(xpath, left =>
                {
                    if (callback != null)
                        callback(left);
                });
            }
        }

        public void RemoveScrap(int seq, int index, ScrapType type)
        {
            if (!viewer.IsLoading)
            {
                viewer.Browser.RemoveScrap(seq, index, type);
            }
        }

        public void ChangeScrapColor(int seq, int index, string color, ScrapType type)
        {
            if (!viewer.IsLoading)
            {
                viewer.Browser.SetBackground(seq, index, color, type);
            }
        }

        public void RemoveSearch()
        {
            if (!viewer.IsLoading)
            {
                viewer.Browser.RemoveSearch();
            }
        }

        /// <summary>
        /// Marks a search hit between two XPaths and their offsets.
        /// </summary>
        public void DrawSearch(string color, string startXpath, string endXpath, int startOffSet, int endOffset)
        {
            if (!viewer.IsLoading)
            {
                viewer.Browser.DrawSearchRect(color, startXpath, endXpath, startOffSet, endOffset);
            }
        }

        /// <summary>
        /// Removes the mark with the same seq, index and type first, so drawing again replaces it.
        /// ViewerHtmlStyle must be set, because its underline flag is read.
        /// </summary>
        public void DrawHighlight(int seq, int index, ScrapType type, string color, string startXpath, string endXpath, int startOffSet, int endOffset)
        {
            if (!viewer.IsLoading)
            {
                viewer.Browser.RemoveScrap(seq, index, type);
                viewer.Browser.DrawSelectedRect(seq, index, type, color, startXpath, endXpath, startOffSet, endOffset, Convert.ToInt32(this.ViewerHtmlStyle.IsHighlightUnderLine));
            }
        }

        /// <summary>
        /// Redraws every highlight and memo after clearing all marks. Clearing happens only when at
        /// least one list has entries, so two empty lists leave the existing marks on the page. It
        /// runs only when the viewer can execute script.
        /// </summary>
        public void DrawHighlightAsync(List<ScrapHighlight> highlightList, List<ScrapMemo> memoList)
        {
            if (viewer != null && viewer.CanExecuteScript)
            {
                if ((highlightList != null && highlightList.Count > 0) || (memoList != null && memoList.Count > 0))
                {
                    viewer.Browser.RemoveScrapAll();
                    if (highlightList != null && highlightList.Count > 0)
                    {
                        foreach (var item in highlightList)
                        {
                            viewer.Browser.DrawSelectedRect(item.highlightSeq, item.index, ScrapType.HIGHLIGHT, item.backColor, item.startPath, item.endPath, item.startOffSet, item.endOffSet, Convert.ToInt32(this.ViewerHtmlStyle.IsHighlightUnderLine));
                        }
                    }
                    if (memoList != null && memoList.Count > 0)
                    {
                        foreach (var item in memoList)
                        {
                            viewer.Browser.DrawSelectedRect(item.memoSeq, item.index, ScrapType.MEMO, item.backColor, item.startPath, item.endPath, item.startOffSet, item.endOffSet, Convert.ToInt32(this.ViewerHtmlStyle.IsHighlightUnderLine));
                        }
                    }
                }
            }
        }

        public void DrawHighlight(CefBrowser browser, List<ScrapHighlight> highlightList, List<ScrapMemo> memoList)
        {
            
        }

        /// <summary>
        /// Asks the page for its selected text. The scheduler is taken inside the UI-thread call,
        /// where a synchronization context exists. The callback gets the text, or null on failure,
        /// and nothing is called while loading.
        /// </summary>
        public void GetSelectedText(Action<string> callback)
        {
            if (!viewer.IsLoading)
            {
                viewer.Browser.UiThreadRunAsync(() =>
                {
                    // Get the TaskScheduler
                    TaskScheduler scheduler = TaskScheduler.FromCurrentSynchronizationContext();
                    viewer.Browser.GetSelectedText(scheduler, (isSuccess, result) =>
                    {
                        if (isSuccess)
                        {
                            if (callback != null)
                                callback(result);
                        }
                        else
                        {
                            if (callback != null)
                                callback(null);
                        }
                    });
                }, System.Windows.Threading.DispatcherPriority.DataBind);
            }
        }

        public void RemoveSelection()
        {
            if (!viewer.IsLoading)
            {
                viewer.Browser.RemoveSelection();
            }
        }

        #endregion

        #region "스타일변경"

        /// <summary>
        /// Escapes a value for a single-quoted script string. Backslashes are doubled before quotes
        /// are escaped, because the other order would double the backslash added for each quote.
        /// Example: it's becomes it\'s. Null stays null, which the concatenation then writes as
        /// nothing, so the script receives ''.
        /// </summary>
        private static string EscapeScriptString(string value)
        {
            return value == null ? null : value.Replace("\\", "\\\\").Replace("'", "\\'");
        }

        public void RemoveStyles(string style)
        {
            viewer.Browser.ExecuteScript("removeStyle(null, '" + EscapeScriptString(style) + "')");
        }

        public void RemoveBodyStyle(string style)
        {
            viewer.Browser.ExecuteScript("removeBodyStyle(null, '" + EscapeScriptString(style) + "')");
        }

        /// <summary>
        /// With isRemove set, the font-family style is cleared instead of set, and fontName is
        /// ignored.
        /// </summary>
        public void ChangeFontFamily(string fontName, bool isRemove = false)
        {
            if (isRemove)
            {
                viewer.Browser.ExecuteScript("removeStyle(null, 'font-family')");
            }
            else
            {
                viewer.Browser.ExecuteScript("changeFontFamily(null, '" + EscapeScriptString(fontName) + "')");
            }
        }

        /// <summary>
        /// Registers a font file under a name, then applies that font. Backslashes in the path
        /// become forward slashes first: C:\fonts\a.ttf becomes C:/fonts/a.ttf. Nothing happens
        /// when either argument is empty.
        /// </summary>
        public void ChangeFontFamily(string fontName, string fontPath)
        {
            if (!string.IsNullOrEmpty(fontName) && !string.IsNullOrEmpty(fontPath))
            {
                viewer.Browser.ExecuteScript("addFontStyle('" + EscapeScriptString(fontName) + "', '" + EscapeScriptString(fontPath.Replace('\\', '/')) + "')");
                viewer.Browser.ExecuteScript("changeFontFamily(null, '" + EscapeScriptString(fontName) + "')");
            }
        }

        /// <summary>
        /// The number is written with the invariant culture, so 1.5 stays "1.5" in the script call
        /// in a locale whose decimal separator is a comma.
        /// </summary>
        public void ChangeFontSize(double percent)
        {
            viewer.Browser.ExecuteScript(string.Format(CultureInfo.InvariantCulture, "changeFontSize(null, {0})", percent));
        }

        public void ChangeLineHeight(double percent)
        {
            viewer.Browser.ExecuteScript(string.Format(CultureInfo.InvariantCulture, "changeLineHeight(null, {0})", percent));
        }

        public void ChangeMargin(double percent)
        {
            viewer.Browser.ExecuteScript(string.Format(CultureInfo.InvariantCulture, "changeMargin(null, {0})", percent));
        }

        public void ChangeTextIndent(double percent)
        {
            viewer.Browser.ExecuteScript(string.Format(CultureInfo.InvariantCulture, "changeTextIndent(null, {0})", percent));
        }

        public void ChangeBottom(double percent)
        {
            viewer.Browser.ExecuteScript(string.Format(CultureInfo.InvariantCulture, "changeMarginBottom(null, {0})", percent));
        }

        public void ChangeParagraphAlign(string align)
        {
            viewer.Browser.ExecuteScript("changeParagraphAlign(null, '" + EscapeScriptString(align) + "')");
        }

        /// <summary>
        /// Runs the color change on the UI thread and calls back once the script has been
        /// evaluated. The callback is invoked without a null check, so one must be given.
        /// </summary>
        public void ChangeColor(string background, string foreground, Action callback)
        {
            viewer.Browser.UiThreadRunAsync(() =>
            {
                TaskScheduler scheduler = TaskScheduler.FromCurrentSynchronizationContext();
                viewer.Browser.EvaluateScript("changeColor(null, '" + EscapeScriptString(background) + "', '" + EscapeScriptString(foreground) + "')", scheduler, (b) =>
                {
                    callback();
                });
            }, System.Windows.Threading.DispatcherPriority.DataBind);
        }

        #endregion

        /// <summary>
        /// Opens the developer tools for both the visible and the paging browser.
        /// </summary>
        public void ShowDevTools()
        {
            viewer.Browser.ShowDevTools();
            this.pagingBrowser.ShowDevTools();
        }
    }
}
