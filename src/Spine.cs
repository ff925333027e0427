/*
 * Maps an OPF spine element for XML serialization: its itemref children become a list and its toc
 * attribute becomes a string.
 */
using System.Collections.Generic;
using System.Xml.Serialization;

namespace GalriTix
{
    [XmlRoot(ElementName = "spine", Namespace = "http://www.idpf.org/2007/opf")]
    public class Spine
    {
        [XmlElement(ElementName = "itemref", Namespace = "http://www.idpf.org/2007/opf")]
        public List<Itemref> Itemref { get; set; }
        [XmlAttribute(AttributeName = "toc")]
        public string Toc { get; set; }
    }
}
