/*
 * Checks the chapter scripts in headless Chromium by way of ChapterPage.Run. Each test gives body
 * HTML and a script that stores what it measures on r, and the asserts compare those values and
 * the BraroliaViewerBound calls the page made. Positions are CSS pixels from the chapter's start,
 * so with 640px pages a left of 1300 lies on the third page. Positions in the form "xpath:offset"
 * are checked by resolving them again with Resolve and comparing the text found.
 */
using System;
using System.Linq;
using Xunit;

namespace GalriTix.Tests
{
    /// <summary>
    /// The chapter scripts in headless Chromium, through the calls that the C# side builds.
    /// </summary>
    public class ChapterScriptTests
    {
        /// <summary>
        /// node takes the part of "xpath:offset" before the colon and returns the first node it
        /// matches. text builds a range between two such positions and returns its text, so
        /// "/html/body/p[2]/text()[1]:3" means the second paragraph's text from its fourth
        /// character.
        /// </summary>
        private const string Resolve =
            "function node(p) { return document.evaluate(p.split(':')[0], document, null, XPathResult.FIRST_ORDERED_NODE_TYPE, null).singleNodeValue; }" +
            "function text(s, e) { var r = document.createRange(); r.setStart(node(s), +s.split(':')[1]); r.setEnd(node(e), +e.split(':')[1]); return r.toString(); }";

        /// <summary>
        /// The loop stops once scrollWidth mod 640 is above 0 and at most 300. For example, 1880
        /// leaves 600 and another paragraph is added, while 2200 leaves 280, so pages = ceil(2200 /
        /// 640) = 4. Each page is then scrolled to in turn, and both scrollPage's return value and
        /// pageXOffset are recorded.
        /// </summary>
        [Fact]
        public void ChapterLoadsCountsItsPagesAndShowsEachOneLastToo()
        {
            // Paragraphs are added until the text ends in the first column of its last page.
            var result = ChapterPage.Run("", ChapterPage.Paragraphs(12),
                "var d = ADVJS.DOMUtils, n = 12;" +
                "while (d.scrollWidth() % 640 > 300 || d.scrollWidth() % 640 === 0) { var p = document.createElement('p'); p.textContent = 'More text ' + (++n); document.body.appendChild(p); }" +
                "r.scrollWidth = d.scrollWidth(); r.pages = Math.ceil(r.scrollWidth / 640);" +
                "r.returned = []; r.shown = [];" +
                "for (var i = 0; i < r.pages; i++) { r.returned.push(d.scrollPage(i)); r.shown.push(window.pageXOffset); }" +
                "r.scrollWidthAfter = d.scrollWidth();" +
                "d.setEmptyPage(); r.pagesWithEmpty = Math.ceil(d.scrollWidth() / 640);" +
                "d.scrollPage(r.pagesWithEmpty - 1); r.emptyShown = window.pageXOffset;");

            Assert.Single(result.Calls("onLoaded"));
            double pages = result.Number("pages");
            Assert.True(pages >= 3, "a chapter of several pages");
            Assert.True(result.Number("scrollWidth") % ChapterPage.PageWidth < 300, "the last page is not full");
            var expected = Enumerable.Range(0, (int)pages).Select(i => i * ChapterPage.PageWidth).ToList();
            // Page i is shown at i × 640, the partly filled last page included: 0, 640, 1280 and
            // 1920 for four pages.
            Assert.Equal(expected, result.Numbers("returned"));
            Assert.Equal(expected, result.Numbers("shown"));
            Assert.Equal(result.Number("scrollWidth"), result.Number("scrollWidthAfter"));
            // Scrolling does not change scrollWidth, while setEmptyPage adds exactly one page,
            // which scrollPage reaches at pages × 640 (2560 in the four-page case).
            Assert.Equal(pages + 1, result.Number("pagesWithEmpty"));
            Assert.Equal(pages * ChapterPage.PageWidth, result.Number("emptyShown"));
        }

        /// <summary>
        /// After scrolling to page 2, the first text node there is taken by XPath. After
        /// changeFontSize(null, 1.5), xPathNodeLeft gives its new left and floor(left / 640) gives
        /// its page, e.g. a left of 2100 gives page 3. The asserts require the same text at the
        /// path, and that text showing on screen after scrolling there.
        /// </summary>
        [Fact]
        public void FirstPathOfAPageIsFoundAgainAfterTheFontGrows()
        {
            var result = ChapterPage.Run("", ChapterPage.Paragraphs(20),
                "var d = ADVJS.DOMUtils;" + Resolve +
                "d.scrollPage(2); r.path = d.pageFirstXPath(2 * 640); r.text = node(r.path).data;" +
                "r.ids = d.pageFirstId(640); r.idLefts = r.ids.map(function (id) { return d.idNodeLeft(id); });" +
                "changeFontSize(null, 1.5);" +
                "var left = d.xPathNodeLeft(r.path); r.page = Math.floor(left / 640); d.scrollPage(r.page);" +
                "r.textAfter = node(r.path).data;" +
                "var range = document.createRange(); range.selectNodeContents(node(r.path)); r.textLeft = range.getClientRects()[0].left;");

            Assert.StartsWith("/html/body/p[", (string)result["path"]);
            Assert.Equal(result["text"], result["textAfter"]);
            Assert.True(result.Number("page") > 2, "the larger font moves the text to a later page");
            // The range's first rect is relative to the viewport, so 0..599 means the text starts
            // inside the 600px body on the page scrolled to.
            Assert.InRange(result.Number("textLeft"), 0, 599);

            // pageFirstId(640) is asked while page 2 is shown, and every id it returns must lie on
            // that page, between 1280 and 1919.
            var lefts = result.Numbers("idLefts");
            Assert.NotEmpty(lefts);
            Assert.All(lefts, l => Assert.InRange(l, 2 * ChapterPage.PageWidth, 3 * ChapterPage.PageWidth - 1));
        }

        /// <summary>
        /// look() joins ten computed values: the first paragraph's line height, colour, indent,
        /// alignment and font size, the span's font size, the paragraph's left and bottom margins
        /// and font family, and the body's background colour. It is read for the book's own style,
        /// after a set of changes, after some removals and after removeStyleAll.
        /// </summary>
        [Fact]
        public void StyleSetAndRemovedLeavesTheBooksOwn()
        {
            var result = ChapterPage.Run(
                "<style>p { line-height: 30px; color: rgb(0, 128, 0); text-indent: 0px; text-align: left; font-size: 20px; margin: 0 0 4px 0; } span { font-size: 10px; }</style>",
                "<p>One <span>small</span> line.</p><p>Two.</p>",
                "var p = document.querySelector('p'), s = document.querySelector('span');" +
                "function look() { var c = getComputedStyle(p); return [c.lineHeight, c.color, c.textIndent, c.textAlign, c.fontSize, getComputedStyle(s).fontSize, c.marginLeft, c.marginBottom, c.fontFamily, getComputedStyle(document.body).backgroundColor].join('|'); }" +
                "r.book = look();" +
                "changeLineHeight(null, 2); changeColor(null, 'rgb(0, 0, 0)', 'rgb(255, 0, 0)'); changeTextIndent(null, 2); changeParagraphAlign(null, 'right');" +
                "changeFontSize(null, 1.5); changeFontSize(null, 1.2); changeMargin(null, 10); changeMarginBottom(null, 3); addFontStyle('Reader', 'C:\\\\Fonts\\\\reader.ttf'); changeFontFamily(null, 'Reader');" +
                "r.set = look(); r.fontFace = document.getElementById('advjs-style').textContent;" +
                "removeStyle(null, 'line-height'); removeStyle(null, 'font-size'); removeBodyStyle(null, 'background-color'); r.removed = look();" +
                "changeColor(null, '', 'rgb(0, 0, 255)'); r.foregroundOnly = look(); setEmptyColor(); r.emptyColor = look();" +
                "changeLineHeight(null, 2); changeFontSize(null, 2); changeColor(null, 'rgb(1, 2, 3)', 'rgb(4, 5, 6)'); removeStyleAll(null); r.all = look();");

            string[] book = ((string)result["book"]).Split('|');
            string[] set = ((string)result["set"]).Split('|');
            // The expected values follow from the book's 20px font. The second changeFontSize
            // gives 24px, so the factors do not compound (20 × 1.5 × 1.2 would be 36), and the
            // 10px span becomes 12px. Line height 2, indent 2 and bottom margin 3 give 48px, 48px
            // and 72px at 24px. changeColor sets the paragraph colour from its second argument and
            // the body background from its first.
            Assert.Equal(new[] { "48px", "rgb(255, 0, 0)", "48px", "right", "24px", "12px", "28px", "72px", "Reader", "rgb(0, 0, 0)" }, set);

            string[] removed = ((string)result["removed"]).Split('|');
            // With font size and line height removed, the book's 20px and 30px return. The indent
            // and bottom margin stay set and are recomputed at 20px: 2 × 20 = 40px and 3 × 20 =
            // 60px. Removing the body background restores the book's.
            Assert.Equal(new[] { book[0], set[1], "40px", set[3], book[4], book[5], set[6], "60px", set[8], book[9] }, removed);
            // An empty background argument changes only the paragraph colour; setEmptyColor then
            // gives back the book's colour.
            Assert.Equal("rgb(0, 0, 255)", ((string)result["foregroundOnly"]).Split('|')[1]);
            Assert.Equal(book[9], ((string)result["foregroundOnly"]).Split('|')[9]);
            Assert.Equal(book[1], ((string)result["emptyColor"]).Split('|')[1]);
            Assert.Equal(result["book"], result["all"]);
            // The C# literal "\\\\" reaches the script as an escaped backslash, so addFontStyle
            // gets C:\Fonts\reader.ttf, and the style it writes holds this as a file URL with
            // forward slashes.
            Assert.Contains("file:///C:/Fonts/reader.ttf", (string)result["fontFace"]);
        }

        /// <summary>
        /// draw takes an id, a colour, start and end XPaths, start and end offsets, and a final
        /// flag. Here 'h_3_12' covers offsets 20 to 40 of paragraph 2, and 'm_4_1' spans paragraphs
        /// 4 to 5 with the flag set. positions() and body.innerHTML are taken before, during and
        /// after, and must come out the same each time.
        /// </summary>
        [Fact]
        public void HighlightIsDrawnRecolouredClickedAndRemovedWithoutMovingTheText()
        {
            var result = ChapterPage.Run("", ChapterPage.Paragraphs(6),
                "var d = ADVJS.DOMUtils, s = ADVJS.ScrapUtils, t = '/html/body/p[2]/text()[1]';" +
                "function positions() { return [d.xPathNodeLeft(t), d.selectionNodeLeft(t, t, 20, 40), d.selectionNodeRight(t, t, 20, 40), d.xPathNodeLeft('/html/body/p[5]/text()[1]')].join('|'); }" +
                "function marks(id) { return document.querySelectorAll('.advjs-mark[data-id=\"' + id + '\"]'); }" +
                "r.before = positions(); r.html = document.body.innerHTML;" +
                "s.draw('h_3_12', 'rgb(255, 255, 0)', t, t, 20, 40, 0); s.draw('m_4_1', 'rgb(0, 0, 255)', '/html/body/p[4]/text()[1]', '/html/body/p[5]/text()[1]', 5, 10, 1);" +
                "r.drawn = marks('h_3_12').length; r.color = marks('h_3_12')[0].style.backgroundColor;" +
                "var line = marks('m_4_1')[0].getBoundingClientRect(); r.lineHeight = line.height;" +
                "s.setBackground('h_3_12', 'rgb(0, 255, 0)'); r.recoloured = marks('h_3_12')[0].style.backgroundColor;" +
                "var box = marks('h_3_12')[0].getBoundingClientRect();" +
                "document.elementFromPoint(box.left + box.width / 2, box.top + box.height / 2).dispatchEvent(new MouseEvent('click', { bubbles: true, clientX: box.left + box.width / 2, clientY: box.top + box.height / 2 }));" +
                "document.body.dispatchEvent(new MouseEvent('click', { bubbles: true, clientX: 1, clientY: 399 }));" +
                "r.during = positions(); r.htmlDuring = document.body.innerHTML;" +
                "s.remove('h_3_12'); r.afterRemove = marks('h_3_12').length; r.memoLeft = marks('m_4_1').length;" +
                "s.removeAll(); r.afterRemoveAll = document.querySelectorAll('.advjs-mark').length; r.after = positions();");

            Assert.True(result.Number("drawn") >= 1);
            Assert.Equal("rgb(255, 255, 0)", result["color"]);
            Assert.True(result.Number("lineHeight") < 5, "isLine draws an underline");
            Assert.Equal("rgb(0, 255, 0)", result["recoloured"]);
            // The click at the highlight's centre reports its id, and Assert.Single expects the
            // second click, at (1, 399) near the body's bottom-left corner, to report nothing.
            Assert.Equal(new[] { "h_3_12" }, Assert.Single(result.Calls("onScrapSelected")));
            Assert.Equal(0, result.Number("afterRemove"));
            Assert.True(result.Number("memoLeft") >= 1);
            Assert.Equal(0, result.Number("afterRemoveAll"));
            // Equal markup while marks exist means drawing leaves the body's HTML as it was; the
            // marks that querySelectorAll finds lie outside body.innerHTML.
            Assert.Equal(result["html"], result["htmlDuring"]);
            Assert.Equal(result["before"], result["during"]);
            Assert.Equal(result["before"], result["after"]);
        }

        /// <summary>
        /// select() sets a range and sends mouseup, which the script answers with
        /// onTextSelected(start, end, text) in "xpath:offset" form. The second range is given at
        /// element level, children 1 to 2 of the last paragraph, which is exactly the b element. It
        /// comes back as offsets 0 and 4 of the text inside that element, "bold" being four
        /// characters long.
        /// </summary>
        [Fact]
        public void SelectionIsReportedAsTwoPositionsThatFindTheSameText()
        {
            var result = ChapterPage.Run("", ChapterPage.Paragraphs(4, 20) + "<div><p>Last <b>bold</b> words</p></div>",
                Resolve +
                "function select(sc, so, ec, eo) { var g = getSelection(); g.removeAllRanges(); var x = document.createRange(); x.setStart(sc, so); x.setEnd(ec, eo); g.addRange(x);" +
                " document.body.dispatchEvent(new MouseEvent('mouseup', { bubbles: true })); return x.toString(); }" +
                "var ps = document.querySelectorAll('p');" +
                "r.rangeText = select(ps[1].firstChild, 3, ps[2].firstChild, 10); r.selected = ADVJS.ScrapUtils.selectedText();" +
                "var b = document.querySelector('b'); select(b.parentNode, 1, b.parentNode, 2);" +
                "var c = calls.filter(function (x) { return x[0] === 'onTextSelected'; });" +
                "r.found = c.map(function (x) { return text(x[1], x[2]); });" +
                "ADVJS.ScrapUtils.removeSelection(); r.afterRemove = getSelection().toString();");

            var calls = result.Calls("onTextSelected");
            Assert.Equal(2, calls.Count);
            Assert.Matches(@"^/html/body/p\[2\]/text\(\)\[1\]:3$", calls[0][0]);
            Assert.Matches(@"^/html/body/p\[3\]/text\(\)\[1\]:10$", calls[0][1]);
            Assert.Equal(result["selected"], calls[0][2]);
            // The wrapping div shows in the path as div[1], and every step carries an index, [1]
            // included.
            Assert.Equal("/html/body/div[1]/p[1]/b[1]/text()[1]:0", calls[1][0]);
            Assert.Equal("/html/body/div[1]/p[1]/b[1]/text()[1]:4", calls[1][1]);
            // Resolving each reported pair with Resolve's text() gives back the selected text, so
            // the positions round-trip.
            Assert.Equal(new object[] { result["rangeText"], "bold" }, (object[])result["found"]);
            Assert.Equal("", result["afterRemove"]);
        }

        [Fact]
        public void LinkAndImageReportTheirTargets()
        {
            // The attributes as SetStyles writes them, with a quote escaped for the script.
            var result = ChapterPage.Run("",
                "<p><a onmousedown=\"onChapterLink('chapter\\u00272.xhtml#part')\" style=\"cursor: pointer;text-decoration: underline; color:blue\">next</a></p>" +
                "<p><img src=\"data:image/gif;base64,R0lGODlhAQABAAAAACw=\" onmousedown=\"onImageClick('../Images/map.png')\" width=\"20px\" height=\"20px\"></p>",
                "document.querySelector('a').dispatchEvent(new MouseEvent('mousedown', { bubbles: true }));" +
                "document.querySelector('img').dispatchEvent(new MouseEvent('mousedown', { bubbles: true }));");

            Assert.Equal(new[] { "chapter'2.xhtml#part" }, Assert.Single(result.Calls("onChapterLink")));
            Assert.Equal(new[] { "../Images/map.png" }, Assert.Single(result.Calls("onImageClick")));
        }

        /// <summary>
        /// Marks are counted by data-id prefix, so 'search_' matches every search mark whatever
        /// follows it. SearchUtils.remove and TtsUtils.remove each clear only their own marks,
        /// leaving the scrap h_1_1. The read-aloud range lies in paragraph 9, past the first page.
        /// </summary>
        [Fact]
        public void SearchAndReadAloudMarksAreDrawnAndCleared()
        {
            var result = ChapterPage.Run("", ChapterPage.Paragraphs(12),
                "var d = ADVJS.DOMUtils, a = '/html/body/p[1]/text()[1]', b = '/html/body/p[9]/text()[1]';" +
                "function count(id) { return document.querySelectorAll('.advjs-mark[data-id^=\"' + id + '\"]').length; }" +
                "ADVJS.ScrapUtils.draw('h_1_1', 'yellow', a, a, 0, 5, 0);" +
                "ADVJS.SearchUtils.draw('orange', a, a, 10, 15, 1); ADVJS.SearchUtils.draw('orange', b, b, 10, 15, 1); r.search = count('search_');" +
                "ADVJS.SearchUtils.remove(); r.searchAfter = count('search_'); r.scrapAfterSearch = count('h_1_1');" +
                "r.ttsX = ADVJS.TtsUtils.draw('skyblue', b, b, 20, 60, 0); r.ttsLeft = d.selectionNodeLeft(b, b, 20, 60); r.tts = count('tts');" +
                "ADVJS.TtsUtils.draw('skyblue', a, a, 20, 30, 0); r.ttsAgain = count('tts');" +
                "ADVJS.TtsUtils.remove(); r.ttsAfter = count('tts'); r.scrapAfterTts = count('h_1_1');");

            Assert.Equal(2, result.Number("search"));
            Assert.Equal(0, result.Number("searchAfter"));
            Assert.Equal(1, result.Number("scrapAfterSearch"));
            Assert.True(result.Number("ttsX") > ChapterPage.PageWidth, "the read-aloud text lies on a later page");
            // TtsUtils.draw returns the same left that selectionNodeLeft gives for its range.
            Assert.Equal(result.Number("ttsLeft"), result.Number("ttsX"));
            Assert.True(result.Number("tts") >= 1);
            // A second read-aloud draw leaves a single mark, so the first range's marks do not
            // remain.
            Assert.Equal(1, result.Number("ttsAgain"));
            Assert.Equal(0, result.Number("ttsAfter"));
            Assert.Equal(1, result.Number("scrapAfterTts"));
        }

        /// <summary>
        /// With paging: true, only the paging script is loaded, so scrollPage, ScrapUtils and
        /// onChapterLink are undefined and no callback is recorded, yet the position functions
        /// still answer.
        /// </summary>
        [Fact]
        public void PagingScriptAloneAnswersPositions()
        {
            var result = ChapterPage.Run("", ChapterPage.Paragraphs(12),
                "var d = ADVJS.DOMUtils, t = '/html/body/p[9]/text()[1]';" +
                "r.viewerParts = typeof d.scrollPage + typeof ADVJS.ScrapUtils + typeof window.onChapterLink;" +
                "r.node = d.xPathNodeLeft(t); r.id = d.idNodeLeft('p9'); r.first = d.xPathNodeLeft('/html/body/p[1]/text()[1]');" +
                "r.missing = [d.xPathNodeLeft('/html/body/p[99]/text()[1]'), d.xPathNodeLeft('html/body'), d.idNodeLeft('none'), d.selectionNodeLeft(t, t, 5, 5)];" +
                "r.left = d.selectionNodeLeft(t, t, 13, 18); r.right = d.selectionNodeRight(t, t, 13, 18);" +
                "r.spanLeft = d.selectionNodeLeft('/html/body/p[8]/text()[1]', t, 3, 18); r.p8 = d.xPathNodeLeft('/html/body/p[8]/text()[1]');",
                paging: true);

            Assert.Equal("undefinedundefinedundefined", result["viewerParts"]);
            Assert.Empty((object[])result["calls"]);
            Assert.True(result.Number("node") > ChapterPage.PageWidth, "the ninth paragraph lies past the first page");
            Assert.Equal(result.Number("node"), result.Number("id"));
            Assert.Equal(0, result.Number("first"));
            // A path that matches nothing, one without its leading slash, an unknown id and an
            // empty selection (5..5) all give 0, the same value as the first paragraph's real
            // left.
            Assert.Equal(new double[] { 0, 0, 0, 0 }, result.Numbers("missing"));
            Assert.True(result.Number("left") > result.Number("node"));
            Assert.True(result.Number("right") > result.Number("left"));
            // A selection from paragraph 8 to paragraph 9 starts at or after paragraph 8's left
            // and before the paragraph 9 selection that starts at offset 13.
            Assert.True(result.Number("spanLeft") >= result.Number("p8"));
            Assert.True(result.Number("spanLeft") < result.Number("left"));
        }
    }
}
