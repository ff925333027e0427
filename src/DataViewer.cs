/*
 * Maps parts of an EPUB package for XmlSerializer: the container's rootfile entry, which gives the
 * package path and media type, and the OPF manifest's item list. Itemref doubles as a SQLite row
 * in the EbookPage table and stores a page count for each spine item of a book.
 */
using System.Collections.Generic;
using System.Xml.Serialization;
using SQLite;

namespace GalriTix
{
    [XmlRoot(ElementName = "rootfile", Namespace = "urn:oasis:names:tc:opendocument:xmlns:container")]
    public class Rootfile
    {
        [XmlAttribute(AttributeName = "full-path")]
        public string Fullpath { get; set; }
        [XmlAttribute(AttributeName = "media-type")]
        public string Mediatype { get; set; }
    }

    [XmlRoot(ElementName = "manifest", Namespace = "http://www.idpf.org/2007/opf")]
    public class Manifest
    {
        [XmlElement(ElementName = "item", Namespace = "http://www.idpf.org/2007/opf")]
        public List<Item> Item { get; set; }
    }

    /// <summary>
    /// The unique index ebookPageIdx on EbookId then Idref allows one page count per spine entry
    /// per book. ScrollWidth, Url and Html are Ignore and exist only on the object.
    /// </summary>
    [Table("EbookPage")]
    [XmlRoot(ElementName = "itemref", Namespace = "http://www.idpf.org/2007/opf")]
    public class Itemref
    {
        [Column("idref"), Indexed(Name = "ebookPageIdx", Order = 2, Unique = true)]
        [XmlAttribute(AttributeName = "idref")]
        public string Idref { get; set; }
        [Column("pageCount")]
        public int PageCount { get; set; }
        [Ignore()]
        public int ScrollWidth { get; set; }
        [Ignore()]
        public string Url { get; set; }
        [Ignore()]
        public string Html { get; set; }
        [Column("ebookId"), Indexed(Name = "ebookPageIdx", Order = 1, Unique = true)]
        public string EbookId { get; set; }
    }

}
