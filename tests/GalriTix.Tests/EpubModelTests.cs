/*
 * Deserializes small hand-written EPUB documents (a container.xml, an OPF package and an NCX table
 * of contents) through XmlSerializer into the Container, Package and Ncx model classes, then
 * asserts the resulting object graph. Each test depends on the models' XML mapping matching the
 * element names and namespaces in the strings. A root element in the wrong namespace makes
 * Deserialize throw, while unmatched child elements are skipped and leave their members empty.
 */
using System.IO;
using System.Xml.Serialization;
using Xunit;

namespace GalriTix.Tests
{
    public class EpubModelTests
    {
        /// <summary>
        /// Shared helper that wraps the string in a StringReader and casts the deserialized result
        /// to T, so each test supplies only the root type and the XML.
        /// </summary>
        private static T Read<T>(string xml)
        {
            using (var reader = new StringReader(xml))
            {
                return (T)new XmlSerializer(typeof(T)).Deserialize(reader);
            }
        }

        [Fact]
        public void ContainerNamesTheRootfile()
        {
            var container = Read<Container>(
                "<?xml version=\"1.0\"?><container version=\"1.0\" xmlns=\"urn:oasis:names:tc:opendocument:xmlns:container\">" +
                "<rootfiles><rootfile full-path=\"OEBPS/content.opf\" media-type=\"application/oebps-package+xml\"/></rootfiles></container>");

            // Assert.Single returns the only rootfile and fails on zero or several; the hyphenated
            // attributes full-path and media-type land in Fullpath and Mediatype.
            var rootfile = Assert.Single(container.Rootfiles);
            Assert.Equal("OEBPS/content.opf", rootfile.Fullpath);
            Assert.Equal("application/oebps-package+xml", rootfile.Mediatype);
        }

        [Fact]
        public void PackageHoldsManifestAndSpineInOrder()
        {
            var package = Read<Package>(
                "<package xmlns=\"http://www.idpf.org/2007/opf\" version=\"2.0\" unique-identifier=\"id\">" +
                "<metadata xmlns:dc=\"http://purl.org/dc/elements/1.1/\"><dc:title>Book</dc:title></metadata>" +
                "<manifest><item id=\"ncx\" href=\"toc.ncx\" media-type=\"application/x-dtbncx+xml\"/>" +
                "<item id=\"c1\" href=\"Text/one.xhtml\" media-type=\"application/xhtml+xml\"/>" +
                "<item id=\"c2\" href=\"Text/two.xhtml\" media-type=\"application/xhtml+xml\"/>" +
                "<item id=\"css\" href=\"Styles/book.css\" media-type=\"text/css\"/></manifest>" +
                "<spine toc=\"ncx\"><itemref idref=\"c2\"/><itemref idref=\"c1\"/></spine></package>");

            // The manifest keeps document order and all four items whatever their media type, so
            // index 1 is the second item c1 and index 3 is the stylesheet.
            Assert.Equal(4, package.Manifest.Item.Count);
            Assert.Equal("c1", package.Manifest.Item[1].Id);
            Assert.Equal("Text/one.xhtml", package.Manifest.Item[1].Href);
            Assert.Equal("text/css", package.Manifest.Item[3].Mediatype);
            Assert.Equal("ncx", package.Spine.Toc);
            // Spine order is independent of manifest order: c2 is read before c1 here, although c1
            // is listed first in the manifest.
            Assert.Equal(new[] { "c2", "c1" }, package.Spine.Itemref.ConvertAll(i => i.Idref));
        }

        [Fact]
        public void NcxNavPointsNestWithTheirLabels()
        {
            var ncx = Read<Ncx>(
                "<ncx xmlns=\"http://www.daisy.org/z3986/2005/ncx/\" version=\"2005-1\"><head/><docTitle><text>Book</text></docTitle><navMap>" +
                "<navPoint id=\"n1\" playOrder=\"1\"><navLabel><text>Part One</text></navLabel><content src=\"Text/one.xhtml\"/>" +
                "<navPoint id=\"n2\" playOrder=\"2\"><navLabel><text>Chapter 1</text></navLabel><content src=\"Text/one.xhtml#c1\"/></navPoint></navPoint>" +
                "<navPoint id=\"n3\" playOrder=\"3\"><navLabel><text>Part Two</text></navLabel><content src=\"Text/two.xhtml\"/></navPoint>" +
                "</navMap></ncx>");

            // Only the two top-level navPoints are counted; the nested "Chapter 1" point belongs
            // to Part One's NavPointList instead.
            Assert.Equal(2, ncx.NavMap.NavPoint.Count);
            Assert.Equal("Part One", ncx.NavMap.NavPoint[0].NavLabel.Text);
            Assert.Equal("Chapter 1", Assert.Single(ncx.NavMap.NavPoint[0].NavPointList).NavLabel.Text);
            Assert.Equal("Part Two", ncx.NavMap.NavPoint[1].NavLabel.Text);
            // A navPoint without children must give an empty list, not null, because Assert.Empty
            // fails on null.
            Assert.Empty(ncx.NavMap.NavPoint[1].NavPointList);
        }
    }
}
