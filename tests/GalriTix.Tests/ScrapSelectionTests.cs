/*
 * Calls OnScrapSelected and OnTextSelected on BraroliaSharp.Util.JavascriptBoundObject directly
 * and records its ScrapSelected events to check how inputs are parsed into JavascriptEventArgs.
 * Mark ids take the form prefix_seq_index, and selection positions join an XPath and an offset
 * with a colon. Input that fails to parse raises no event.
 */
using System.Collections.Generic;
using BraroliaSharp.Util;
using Xunit;

namespace GalriTix.Tests
{
    public class ScrapSelectionTests
    {
        /// <summary>
        /// Returns the live list, so events raised by later calls on the same object appear in it.
        /// </summary>
        private static List<JavascriptEventArgs> Record(JavascriptBoundObject bound)
        {
            var raised = new List<JavascriptEventArgs>();
            bound.ScrapSelected += (s, e) => raised.Add(e);
            return raised;
        }

        [Fact]
        public void ClickOnMarkRaisesItsTypeSeqAndIndex()
        {
            var bound = new JavascriptBoundObject();
            var raised = Record(bound);

            // The prefix picks the type ("h" gives HIGHLIGHT, "m" gives MEMO), and "h_3_12" yields
            // Seq 3 and Index 12.
            bound.OnScrapSelected("h_3_12");
            bound.OnScrapSelected("m_4_7");
            // An unknown prefix still raises an event, with ScrapType NONE.
            bound.OnScrapSelected("x_1_2");

            Assert.Equal(3, raised.Count);
            Assert.Equal(ScrapType.HIGHLIGHT, raised[0].ScrapType);
            Assert.Equal(3, raised[0].Seq);
            Assert.Equal(12, raised[0].Index);
            Assert.False(raised[0].IsNew);
            Assert.Equal(ScrapType.MEMO, raised[1].ScrapType);
            Assert.Equal(7, raised[1].Index);
            Assert.Equal(ScrapType.NONE, raised[2].ScrapType);
        }

        [Theory]
        [InlineData("h_3")]
        [InlineData("h_a_12")]
        [InlineData("")]
        public void MarkIdThatWontParseRaisesNothing(string id)
        {
            var bound = new JavascriptBoundObject();
            var raised = Record(bound);

            bound.OnScrapSelected(id);

            Assert.Empty(raised);
        }

        [Fact]
        public void NewSelectionRaisesBothPositionsAndText()
        {
            var bound = new JavascriptBoundObject();
            var raised = Record(bound);

            // Each position splits at its colon, so "/html/body/p[1]/text()[1]:4" gives that XPath
            // and offset 4; IsNew marks a fresh selection as opposed to a click on an existing
            // mark.
            bound.OnTextSelected("/html/body/p[1]/text()[1]:4", "/html/body/p[2]/text()[1]:9", "some text");

            var e = Assert.Single(raised);
            Assert.True(e.IsNew);
            Assert.Equal("/html/body/p[1]/text()[1]", e.StartXPath);
            Assert.Equal(4, e.StartOffSet);
            Assert.Equal("/html/body/p[2]/text()[1]", e.EndXPath);
            Assert.Equal(9, e.EndOffSet);
            Assert.Equal("some text", e.SelectedText);
        }

        [Theory]
        [InlineData("/html/body/p[1]/text()[1]:4", "/html/body/p[1]/text()[1]:4")]
        [InlineData("/html/body/svg:g/text()[1]:4", "/html/body/p[1]/text()[1]:9")]
        [InlineData("/html/body/p[1]/text()[1]:x", "/html/body/p[1]/text()[1]:9")]
        [InlineData(":4", "/html/body/p[1]/text()[1]:9")]
        [InlineData("/html/body/p[1]/text()[1]:4", null)]
        public void SelectionThatIsEmptyOrWontParseRaisesNothing(string start, string end)
        {
            var bound = new JavascriptBoundObject();
            var raised = Record(bound);

            bound.OnTextSelected(start, end, "text");

            Assert.Empty(raised);
        }
    }
}
