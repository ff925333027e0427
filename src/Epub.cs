/*
 * XmlSerializer mappings for the EPUB files the reader parses: container.xml, the OPF package's
 * manifest and spine, and the NCX table of contents. Every element and attribute is named with its
 * namespace, so elements in another namespace do not bind to these properties. Program reads
 * Container to find the OPF path and Package to reach chapters through manifest ids. It then reads
 * the NCX item that the spine's toc id picks, whose NavPoint entries nest inside each other.
 */
using System.Collections.Generic;
using System.Xml.Serialization;

namespace GalriTix
{
    /// <summary>
    /// Maps META-INF/container.xml; its rootfiles point at the OPF package.
    /// </summary>
    [XmlRoot(ElementName = "container", Namespace = "urn:oasis:names:tc:opendocument:xmlns:container")]
    public class Container
    {
        /// <summary>
        /// The rootfile entries sit inside a rootfiles wrapper element; each becomes one list entry
        /// in document order, and Program reads index 0.
        /// </summary>
        [XmlArray(ElementName = "rootfiles", Namespace = "urn:oasis:names:tc:opendocument:xmlns:container")]
        [XmlArrayItem(ElementName = "rootfile", Namespace = "urn:oasis:names:tc:opendocument:xmlns:container")]
        public List<Rootfile> Rootfiles { get; set; }
    }

    [XmlRoot(ElementName = "package", Namespace = "http://www.idpf.org/2007/opf")]
    public class Package
    {
        [XmlElement(ElementName = "manifest", Namespace = "http://www.idpf.org/2007/opf")]
        public Manifest Manifest { get; set; }
        [XmlElement(ElementName = "spine", Namespace = "http://www.idpf.org/2007/opf")]
        public Spine Spine { get; set; }
    }

    [XmlRoot(ElementName = "item", Namespace = "http://www.idpf.org/2007/opf")]
    public class Item
    {
        /// <summary>
        /// Spine itemrefs' idref and the spine's toc value are matched against this id with ordinal
        /// string equality.
        /// </summary>
        [XmlAttribute(AttributeName = "id")]
        public string Id { get; set; }
        /// <summary>
        /// Program resolves it against the OPF file's folder, not the archive root.
        /// </summary>
        [XmlAttribute(AttributeName = "href")]
        public string Href { get; set; }
        [XmlAttribute(AttributeName = "media-type")]
        public string Mediatype { get; set; }
    }

    [XmlRoot(ElementName = "ncx", Namespace = "http://www.daisy.org/z3986/2005/ncx/")]
    public class Ncx
    {
        [XmlElement(ElementName = "navMap", Namespace = "http://www.daisy.org/z3986/2005/ncx/")]
        public NavMap NavMap { get; set; }
    }

    [XmlRoot(ElementName = "navMap", Namespace = "http://www.daisy.org/z3986/2005/ncx/")]
    public class NavMap
    {
        /// <summary>
        /// XmlElement on a list means navPoint elements sit straight under navMap with no wrapper,
        /// each becoming one entry.
        /// </summary>
        [XmlElement(ElementName = "navPoint", Namespace = "http://www.daisy.org/z3986/2005/ncx/")]
        public List<NavPoint> NavPoint { get; set; }
    }

    /// <summary>
    /// One table-of-contents entry with its nested entries. PageNo is not in the NCX: the PDF
    /// viewer fills it from the document's bookmarks.
    /// </summary>
    [XmlRoot(ElementName = "navPoint", Namespace = "http://www.daisy.org/z3986/2005/ncx/")]
    public class NavPoint
    {
        [XmlElement(ElementName = "navLabel", Namespace = "http://www.daisy.org/z3986/2005/ncx/")]
        public NavLabel NavLabel { get; set; }
        /// <summary>
        /// It uses the same element name as NavMap's list, so nested navPoints fill this list at
        /// any depth.
        /// </summary>
        [XmlElement(ElementName = "navPoint", Namespace = "http://www.daisy.org/z3986/2005/ncx/")]
        public List<NavPoint> NavPointList { get; set; }
        /// <summary>
        /// XmlIgnore keeps the serializer from reading or writing it, so after deserialisation it
        /// is 0 until code sets it.
        /// </summary>
        [XmlIgnore]
        public int PageNo { get; set; }
    }

    [XmlRoot(ElementName = "navLabel", Namespace = "http://www.daisy.org/z3986/2005/ncx/")]
    public class NavLabel
    {
        [XmlElement(ElementName = "text", Namespace = "http://www.daisy.org/z3986/2005/ncx/")]
        public string Text { get; set; }
    }
}
