/*
 * Posts dictionary messages to GalriTix.Pdf.JavascriptBoundObject.GetData and records every Data
 * event it raises. Most messages carry a "type" key and a "data" key. The tests pin how each type
 * maps to a BoundDataType and to typed fields of JavascriptBoundEventArgs, and which malformed
 * posts raise no event.
 */
using System.Collections.Generic;
using GalriTix.Pdf;
using Xunit;

namespace GalriTix.Tests
{
    public class PdfBoundDataTests
    {
        /// <summary>
        /// Uses a fresh bound object for each post so events never carry over between cases; the
        /// handler is attached before GetData so an event raised during the call is captured.
        /// </summary>
        private static List<JavascriptBoundEventArgs> Post(object data)
        {
            var bound = new Pdf.JavascriptBoundObject();
            var raised = new List<JavascriptBoundEventArgs>();
            bound.Data += (s, e) => raised.Add(e);
            bound.GetData(data);
            return raised;
        }

        private static Dictionary<string, object> Message(string type, object data)
        {
            return new Dictionary<string, object> { { "type", type }, { "data", data } };
        }

        /// <summary>
        /// Values are typed as object so a test can mix ints and doubles, such as 600.5, in one
        /// rect.
        /// </summary>
        private static Dictionary<string, object> Rect(object x, object y, object width, object height)
        {
            return new Dictionary<string, object> { { "x", x }, { "y", y }, { "width", width }, { "height", height } };
        }

        [Fact]
        public void PageNumberPost()
        {
            var e = Assert.Single(Post(Message("pageNumber", 7)));
            Assert.Equal(BoundDataType.PAGENUMBER, e.DataType);
            Assert.Equal(7, e.PageNumber);

            // A non-numeric page number raises no event at all, rather than an event carrying 0.
            Assert.Empty(Post(Message("pageNumber", "seven")));
        }

        [Fact]
        public void PageLengthPostSkipsABadEntry()
        {
            // The third entry has only x, so it is dropped: four entries give PageLength 3, and
            // index 2 then holds the fourth entry with Y 1620.
            var pages = new List<object> { Rect(0, 0, 600, 800), Rect(0, 810, 600.5, 800), new Dictionary<string, object> { { "x", 0 } }, Rect(0, 1620, 600, 800) };

            var e = Assert.Single(Post(Message("pageLength", pages)));

            Assert.Equal(BoundDataType.PAGELENGTH, e.DataType);
            Assert.Equal(3, e.PageLength);
            Assert.Equal(600.5, e.PageRectList[1].Width);
            Assert.Equal(1620, e.PageRectList[2].Y);
        }

        [Fact]
        public void PageLengthPostWithoutAListCountsNoPage()
        {
            // Unlike pageNumber, a pageLength whose data is not a list still raises an event, with
            // PageLength 0.
            var e = Assert.Single(Post(Message("pageLength", "none")));
            Assert.Equal(BoundDataType.PAGELENGTH, e.DataType);
            Assert.Equal(0, e.PageLength);
        }

        [Fact]
        public void PageScreenRectPost()
        {
            var e = Assert.Single(Post(Message("pageScreenRect", Rect(10, 20, 300, 400))));
            Assert.Equal(BoundDataType.PAGERECT, e.DataType);
            Assert.Equal(10, e.PageRect.X);
            Assert.Equal(20, e.PageRect.Y);
            Assert.Equal(300, e.PageRect.Width);
            Assert.Equal(400, e.PageRect.Height);
        }

        [Fact]
        public void ViewportPostCarriesItsFieldsAtTheTop()
        {
            // Viewport fields sit beside "type" at the top level instead of under a "data" key.
            var data = new Dictionary<string, object>
            {
                { "type", "viewport" }, { "zoom", 1.5 }, { "pageX", 1 }, { "pageY", 2 }, { "pageWidth", 3 },
                { "pageHeight", 4 }, { "viewportWidth", 5 }, { "viewportHeight", 6 }
            };

            var e = Assert.Single(Post(data));

            Assert.Equal(BoundDataType.VIEWPORT, e.DataType);
            Assert.Equal(1.5, e.PageRect.Zoom);
            Assert.Equal(1, e.PageRect.X);
            Assert.Equal(2, e.PageRect.Y);
            Assert.Equal(3, e.PageRect.Width);
            Assert.Equal(4, e.PageRect.Height);
            Assert.Equal(5, e.PageRect.ViewPortWidth);
            Assert.Equal(6, e.PageRect.ViewPortHeight);
        }

        [Fact]
        public void BookmarksPost()
        {
            var bookmarks = new List<object> { new Dictionary<string, object> { { "title", "One" }, { "page", 0 } } };

            var e = Assert.Single(Post(Message("bookmarks", bookmarks)));

            Assert.Equal(BoundDataType.BOOKMARKS, e.DataType);
            // Assert.Same shows the bookmark list is handed through as the same object.
            Assert.Same(bookmarks, e.Bookmarks);
        }

        [Theory]
        [InlineData("success", 100, true)]
        [InlineData("success", 99, false)]
        [InlineData("loading", 100, false)]
        public void LoadProgressCompletesOnlyOnSuccessAtHundred(string state, int progress, bool completed)
        {
            // Completion needs both loadState "success" and progress of exactly 100; with 99 or
            // another state LoadCompleted stays false while LoadProgress still reports the posted
            // value.
            var e = Assert.Single(Post(Message("loadProgress", new Dictionary<string, object> { { "loadState", state }, { "progress", progress } })));

            Assert.Equal(BoundDataType.LOADPROGRESS, e.DataType);
            Assert.Equal(completed, e.LoadCompleted);
            Assert.Equal(progress, e.LoadProgress);
        }

        [Fact]
        public void LoadProgressThatIsNotADictionaryIsNotComplete()
        {
            // Data that is not a dictionary still raises a loadProgress event, marked not complete
            // and with progress 0.
            var e = Assert.Single(Post(Message("loadProgress", 100)));
            Assert.Equal(BoundDataType.LOADPROGRESS, e.DataType);
            Assert.False(e.LoadCompleted);
            Assert.Equal(0, e.LoadProgress);
        }

        [Fact]
        public void PostsWithoutTypeOrDataRaiseNothing()
        {
            // Each case fails a different check: no message, a value that is not a dictionary, a
            // known type without a "data" key, and a type no branch handles.
            Assert.Empty(Post(null));
            Assert.Empty(Post(42));
            Assert.Empty(Post(new Dictionary<string, object> { { "type", "pageNumber" } }));
            Assert.Empty(Post(Message("unknown", 1)));
        }
    }
}
