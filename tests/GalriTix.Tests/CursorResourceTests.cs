/*
 * Checks that the assembly holding ImageSize embeds seven cursor files for the PDF viewer in its
 * compiled resource set, and that each one begins with the same fixed four header bytes.
 */
using System.Collections;
using System.IO;
using System.Linq;
using System.Resources;
using Xunit;

namespace GalriTix.Tests
{
    public class CursorResourceTests
    {
        /// <summary>
        /// PdfViewer loads these from pack://application:,,,/GalriTix;component/images/, which is
        /// the library's own GalriTix.g.resources.
        /// </summary>
        [Fact]
        public void LibraryCarriesThePdfViewersSevenCursors()
        {
            var assembly = typeof(ImageSize).Assembly;
            // GetManifestResourceStream returns null when no resource has this name, and the
            // ResourceReader constructor then throws, so a missing resource set fails the test
            // before any cursor is checked.
            using (var reader = new ResourceReader(assembly.GetManifestResourceStream("GalriTix.g.resources")))
            {
                // Keys are resource paths, so each cursor below must be looked up by its full
                // "images/<name>.cur" form.
                var cursors = reader.Cast<DictionaryEntry>().ToDictionary(e => (string)e.Key, e => (Stream)e.Value);
                foreach (var name in new[] { "eraser", "penred", "penorange", "pengreen", "penblue", "penviolet", "penblack" })
                {
                    var header = new byte[4];
                    // The cursor name is passed as the assertion message so a failure shows which
                    // cursor is absent.
                    Assert.True(cursors.ContainsKey("images/" + name + ".cur"), name);
                    cursors["images/" + name + ".cur"].Read(header, 0, 4);
                    Assert.Equal(new byte[] { 0, 0, 2, 0 }, header);
                }
            }
        }
    }
}
