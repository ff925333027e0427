/*
 * Defines the SQLite row types that hold per-ebook reading state and the user's annotations:
 * bookmarks, highlights, memos and PDF ink marks. ScrapEbook keeps one row per ebookId and carries
 * the four annotation arrays only in memory, because those properties are marked Ignore. Each
 * annotation type lives in its own table and links back to its book through an ebookId column.
 * ScrapPdf keeps its ink points in memory as a list of [style, x, y] triples. It can flatten those
 * triples into ScrapPdfCoordinates rows, rebuild them from such rows, and convert them to and from
 * WPF ink strokes. A style-0 point starts a stroke, and the points that follow, up to the next
 * style-0 point, belong to that stroke.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SQLite;

namespace GalriTix
{
    /// <summary>
    /// Holds the reading position, completion state and per-kind sync stamps for one ebook. No
    /// property is marked PrimaryKey, so the unique index on ebookId is the only thing that ties a
    /// row to its book.
    /// </summary>
    [Table("ScrapEbook")]
    public class ScrapEbook
    {
        /// <summary>
        /// These are backing fields only. sqlite-net maps the public properties below, and the
        /// column names come from their Column attributes.
        /// </summary>
        private string statusCdField;

        private int ebookSeqField;

        private string ebookIdField;

        private int lastReadPercentField;

        private int lastReadChapterNoField;

        private string lastReadStartPathField;

        private int lastReadStartOffSetField;

        private int favorField;

        private bool isCompleteReadingField;

        private int completeReadingCountField;

        private string completeReadingDateField;

        private string bookmarkLastSyncDateField;

        private string highlightLastSyncDateField;

        private string memoLastSyncDateField;

        private string pdfLastSyncDateField;

        private string lastSyncDateField;

        private string lastSyncDeviceIdField;

        private string lastSyncDeviceNameField;

        private string lastSyncDeviceTypeField;

        private ScrapBookmark[] scrapBookmarkListField;

        private ScrapHighlight[] scrapHighlightListField;

        private ScrapMemo[] scrapMemoListField;

        private ScrapPdf[] scrapPdfListField;

        private string firstReadDateField;

        private int lastReadTypeField;

        [Column("statusCd")]
        public string statusCd
        {
            get
            {
                return this.statusCdField;
            }
            set
            {
                this.statusCdField = value;
            }
        }

        /// <summary>
        /// Unlike most neighbours, this is an auto-property with no backing field. It is still
        /// mapped to the seq column.
        /// </summary>
        [Column("seq")]
        public int seq { get; set; }

        [Column("ebookSeq")]
        public int ebookSeq
        {
            get
            {
                return this.ebookSeqField;
            }
            set
            {
                this.ebookSeqField = value;
            }
        }

        /// <summary>
        /// scrapEbookIdx covers this column alone and is unique, so inserting a second ScrapEbook
        /// for the same ebookId fails with a constraint error. A null ebookId does not collide,
        /// because SQLite treats NULLs in a unique index as distinct.
        /// </summary>
        [Column("ebookId"), Indexed(Name = "scrapEbookIdx", Order = 1, Unique = true)]
        public string ebookId
        {
            get
            {
                return this.ebookIdField;
            }
            set
            {
                this.ebookIdField = value;
            }
        }

        [Column("lastReadSeq")]
        public int lastReadSeq { get; set; }

        [Column("lastReadPercent")]
        public int lastReadPercent
        {
            get
            {
                return this.lastReadPercentField;
            }
            set
            {
                this.lastReadPercentField = value;
            }
        }

        [Column("lastReadChapterNo")]
        public int lastReadChapterNo
        {
            get
            {
                return this.lastReadChapterNoField;
            }
            set
            {
                this.lastReadChapterNoField = value;
            }
        }

        /// <summary>
        /// Together with lastReadChapterNo and lastReadStartOffSet, this holds the last reading
        /// position. The annotation tables below key their positions on the same chapter, path and
        /// offset trio.
        /// </summary>
        [Column("lastReadStartPath")]
        public string lastReadStartPath
        {
            get
            {
                return this.lastReadStartPathField;
            }
            set
            {
                this.lastReadStartPathField = value;
            }
        }

        [Column("lastReadStartOffSet")]
        public int lastReadStartOffSet
        {
            get
            {
                return this.lastReadStartOffSetField;
            }
            set
            {
                this.lastReadStartOffSetField = value;
            }
        }

        [Column("favor")]
        public int favor
        {
            get
            {
                return this.favorField;
            }
            set
            {
                this.favorField = value;
            }
        }

        [Column("isCompleteReading")]
        public bool isCompleteReading
        {
            get
            {
                return this.isCompleteReadingField;
            }
            set
            {
                this.isCompleteReadingField = value;
            }
        }

        [Column("completeReadingCount")]
        public int completeReadingCount
        {
            get
            {
                return this.completeReadingCountField;
            }
            set
            {
                this.completeReadingCountField = value;
            }
        }

        /// <summary>
        /// All dates in this class are plain strings, and no format is enforced here. Any ordering
        /// or parsing depends on whatever code writes them.
        /// </summary>
        [Column("completeReadingDate")]
        public string completeReadingDate
        {
            get
            {
                return this.completeReadingDateField;
            }
            set
            {
                this.completeReadingDateField = value;
            }
        }

        /// <summary>
        /// The three LastSeq counters are auto-properties stored next to the per-kind sync dates.
        /// Nothing in this class keeps them in step with the arrays below.
        /// </summary>
        [Column("bookmarkLastSeq")]
        public int bookmarkLastSeq { get; set; }

        [Column("highlightLastSeq")]
        public int highlightLastSeq { get; set; }

        [Column("memoLastSeq")]
        public int memoLastSeq { get; set; }

        [Column("bookmarkLastSyncDate")]
        public string bookmarkLastSyncDate
        {
            get
            {
                return this.bookmarkLastSyncDateField;
            }
            set
            {
                this.bookmarkLastSyncDateField = value;
            }
        }

        [Column("highlightLastSyncDate")]
        public string highlightLastSyncDate
        {
            get
            {
                return this.highlightLastSyncDateField;
            }
            set
            {
                this.highlightLastSyncDateField = value;
            }
        }

        [Column("memoLastSyncDate")]
        public string memoLastSyncDate
        {
            get
            {
                return this.memoLastSyncDateField;
            }
            set
            {
                this.memoLastSyncDateField = value;
            }
        }

        [Column("pdfLastSyncDate")]
        public string pdfLastSyncDate
        {
            get
            {
                return this.pdfLastSyncDateField;
            }
            set
            {
                this.pdfLastSyncDateField = value;
            }
        }

        /// <summary>
        /// lastSyncDate and the three lastSyncDevice properties are independent columns. Setting
        /// one does not update the others.
        /// </summary>
        [Column("lastSyncDate")]
        public string lastSyncDate
        {
            get
            {
                return this.lastSyncDateField;
            }
            set
            {
                this.lastSyncDateField = value;
            }
        }

        [Column("lastSyncDeviceId")]
        public string lastSyncDeviceId
        {
            get
            {
                return this.lastSyncDeviceIdField;
            }
            set
            {
                this.lastSyncDeviceIdField = value;
            }
        }

        [Column("lastSyncDeviceName")]
        public string lastSyncDeviceName
        {
            get
            {
                return this.lastSyncDeviceNameField;
            }
            set
            {
                this.lastSyncDeviceNameField = value;
            }
        }

        [Column("lastSyncDeviceType")]
        public string lastSyncDeviceType
        {
            get
            {
                return this.lastSyncDeviceTypeField;
            }
            set
            {
                this.lastSyncDeviceTypeField = value;
            }
        }

        /// <summary>
        /// Ignore keeps these four arrays out of the ScrapEbook table. They exist only on the
        /// object and stay null until assigned, while their items have their own tables and carry
        /// their own ebookId.
        /// </summary>
        [Ignore()]
        public ScrapBookmark[] scrapBookmarkList
        {
            get
            {
                return this.scrapBookmarkListField;
            }
            set
            {
                this.scrapBookmarkListField = value;
            }
        }

        [Ignore()]
        public ScrapHighlight[] scrapHighlightList
        {
            get
            {
                return this.scrapHighlightListField;
            }
            set
            {
                this.scrapHighlightListField = value;
            }
        }

        [Ignore()]
        public ScrapMemo[] scrapMemoList
        {
            get
            {
                return this.scrapMemoListField;
            }
            set
            {
                this.scrapMemoListField = value;
            }
        }

        [Ignore()]
        public ScrapPdf[] scrapPdfList
        {
            get
            {
                return this.scrapPdfListField;
            }
            set
            {
                this.scrapPdfListField = value;
            }
        }

        /// <summary>
        /// Stored as a string, like the other dates.
        /// </summary>
        [Column("firstReadDate")]
        public string firstReadDate
        {
            get
            {
                return this.firstReadDateField;
            }
            set
            {
                this.firstReadDateField = value;
            }
        }

        [Column("lastReadType")]
        public int lastReadType
        {
            get
            {
                return this.lastReadTypeField;
            }
            set
            {
                this.lastReadTypeField = value;
            }
        }
    }

    /// <summary>
    /// One bookmark row. The autoincrement index is the primary key and is assigned by SQLite on
    /// insert. The unique index scrapBookmarkIdx spans ebookId, chapterNo, startPath and
    /// startOffSet, so a book can hold only one bookmark per position.
    /// </summary>
    [Table("ScrapBookmark")]
    public class ScrapBookmark
    {

        private string statusCdField;

        private int bookmarkSeqField;

        private int chapterNoField;

        private string startPathField;

        private int startOffSetField;

        private string memoField;

        private int pagePercentField;

        private string lastSyncDateField;

        private bool isSync;

        [PrimaryKey]
        [AutoIncrement]
        [Column("index")]
        public int index { get; set; }

        [Column("ebookId"), Indexed(Name = "scrapBookmarkIdx", Order = 1, Unique = true)]
        public string ebookId { get; set; }

        [Column("statusCd")]
        public string statusCd
        {
            get
            {
                return this.statusCdField;
            }
            set
            {
                this.statusCdField = value;
            }
        }

        /// <summary>
        /// Has no Column attribute, so sqlite-net maps it under its property name. The same holds
        /// for memo below.
        /// </summary>
        public int bookmarkSeq
        {
            get
            {
                return this.bookmarkSeqField;
            }
            set
            {
                this.bookmarkSeqField = value;
            }
        }

        [Column("chapterNo"), Indexed(Name = "scrapBookmarkIdx", Order = 2, Unique = true)]
        public int chapterNo
        {
            get
            {
                return this.chapterNoField;
            }
            set
            {
                this.chapterNoField = value;
            }
        }

        /// <summary>
        /// If startPath is null, two bookmarks at the same chapter and offset do not conflict,
        /// because SQLite treats NULLs in a unique index as distinct.
        /// </summary>
        [Column("startPath"), Indexed(Name = "scrapBookmarkIdx", Order = 3, Unique = true)]
        public string startPath
        {
            get
            {
                return this.startPathField;
            }
            set
            {
                this.startPathField = value;
            }
        }

        [Column("startOffSet"), Indexed(Name = "scrapBookmarkIdx", Order = 4, Unique = true)]
        public int startOffSet
        {
            get
            {
                return this.startOffSetField;
            }
            set
            {
                this.startOffSetField = value;
            }
        }

        public string memo
        {
            get
            {
                return this.memoField;
            }
            set
            {
                this.memoField = value;
            }
        }

        /// <summary>
        /// pagePercent is outside the unique index. Two bookmarks at the same position with
        /// different percentages therefore still collide.
        /// </summary>
        [Column("pagePercent")]
        public int pagePercent
        {
            get
            {
                return this.pagePercentField;
            }
            set
            {
                this.pagePercentField = value;
            }
        }

        [Column("lastSyncDate")]
        public string lastSyncDate
        {
            get
            {
                return this.lastSyncDateField;
            }
            set
            {
                this.lastSyncDateField = value;
            }
        }

        /// <summary>
        /// SQLite has no boolean type, so sqlite-net stores this as an integer 0 or 1 in the isSync
        /// column.
        /// </summary>
        [Column("isSync")]
        public bool IsSync
        {
            get
            {
                return this.isSync;
            }
            set
            {
                this.isSync = value;
            }
        }
    }

    /// <summary>
    /// One highlighted range. The unique index scrapHighlightIdx spans seven columns: ebookId,
    /// chapterNo, both ends of the range and selectedText. Because backColor and pagePercent are
    /// outside it, re-highlighting the same range and text in another colour is a duplicate. The
    /// same range with different selectedText is not.
    /// </summary>
    [Table("ScrapHighlight")]
    public class ScrapHighlight
    {

        private string statusCdField;

        private int highlightSeqField;

        private int chapterNoField;

        private string backColorField;

        private string startPathField;

        private int startOffSetField;

        private string endPathField;

        private int endOffSetField;

        private string selectedTextField;

        private int pagePercentField;

        private string lastSyncDateField;

        private bool isSync;

        [PrimaryKey]
        [AutoIncrement()]
        [Column("index")]
        public int index { get; set; }

        [Column("ebookId"), Indexed(Name = "scrapHighlightIdx", Order = 1, Unique = true)]
        public string ebookId { get; set; }

        [Column("statusCd")]
        public string statusCd
        {
            get
            {
                return this.statusCdField;
            }
            set
            {
                this.statusCdField = value;
            }
        }

        [Column("highlightSeq")]
        public int highlightSeq
        {
            get
            {
                return this.highlightSeqField;
            }
            set
            {
                this.highlightSeqField = value;
            }
        }

        [Column("chapterNo"), Indexed(Name = "scrapHighlightIdx", Order = 2, Unique = true)]
        public int chapterNo
        {
            get
            {
                return this.chapterNoField;
            }
            set
            {
                this.chapterNoField = value;
            }
        }

        /// <summary>
        /// Not part of scrapHighlightIdx, so changing a highlight's colour must update the existing
        /// row rather than insert a new one.
        /// </summary>
        [Column("backColor")]
        public string backColor
        {
            get
            {
                return this.backColorField;
            }
            set
            {
                this.backColorField = value;
            }
        }

        [Column("startPath"), Indexed(Name = "scrapHighlightIdx", Order = 3, Unique = true)]
        public string startPath
        {
            get
            {
                return this.startPathField;
            }
            set
            {
                this.startPathField = value;
            }
        }

        [Column("startOffSet"), Indexed(Name = "scrapHighlightIdx", Order = 4, Unique = true)]
        public int startOffSet
        {
            get
            {
                return this.startOffSetField;
            }
            set
            {
                this.startOffSetField = value;
            }
        }

        [Column("endPath"), Indexed(Name = "scrapHighlightIdx", Order = 5, Unique = true)]
        public string endPath
        {
            get
            {
                return this.endPathField;
            }
            set
            {
                this.endPathField = value;
            }
        }

        [Column("endOffSet"), Indexed(Name = "scrapHighlightIdx", Order = 6, Unique = true)]
        public int endOffSet
        {
            get
            {
                return this.endOffSetField;
            }
            set
            {
                this.endOffSetField = value;
            }
        }

        /// <summary>
        /// selectedText is the last key column, so the whole text is part of uniqueness. A null in
        /// any of the string key columns lets otherwise identical rows coexist.
        /// </summary>
        [Column("selectedText"), Indexed(Name = "scrapHighlightIdx", Order = 7, Unique = true)]
        public string selectedText
        {
            get
            {
                return this.selectedTextField;
            }
            set
            {
                this.selectedTextField = value;
            }
        }

        [Column("pagePercent")]
        public int pagePercent
        {
            get
            {
                return this.pagePercentField;
            }
            set
            {
                this.pagePercentField = value;
            }
        }

        [Column("lastSyncDate")]
        public string lastSyncDate
        {
            get
            {
                return this.lastSyncDateField;
            }
            set
            {
                this.lastSyncDateField = value;
            }
        }

        [Column("isSync")]
        public bool IsSync
        {
            get
            {
                return this.isSync;
            }
            set
            {
                this.isSync = value;
            }
        }
    }

    /// <summary>
    /// Has the same columns as ScrapHighlight, plus the memo text.
    /// </summary>
    [Table("ScrapMemo")]
    public class ScrapMemo
    {

        private string statusCdField;

        private int memoSeqField;

        private int chapterNoField;

        private string backColorField;

        private string startPathField;

        private int startOffSetField;

        private string endPathField;

        private int endOffSetField;

        private string selectedTextField;

        private string memoField;

        private int pagePercentField;

        private string lastSyncDateField;

        private bool isSync;

        [PrimaryKey]
        [AutoIncrement()]
        [Column("index")]
        public int index { get; set; }

        [Column("ebookId"), Indexed(Name = "scrapMemoIdx", Order = 1, Unique = true)]
        public string ebookId { get; set; }

        [Column("statusCd")]
        public string statusCd
        {
            get
            {
                return this.statusCdField;
            }
            set
            {
                this.statusCdField = value;
            }
        }

        [Column("memoSeq")]
        public int memoSeq
        {
            get
            {
                return this.memoSeqField;
            }
            set
            {
                this.memoSeqField = value;
            }
        }

        [Column("chapterNo"), Indexed(Name = "scrapMemoIdx", Order = 2, Unique = true)]
        public int chapterNo
        {
            get
            {
                return this.chapterNoField;
            }
            set
            {
                this.chapterNoField = value;
            }
        }

        [Column("backColor")]
        public string backColor
        {
            get
            {
                return this.backColorField;
            }
            set
            {
                this.backColorField = value;
            }
        }

        [Column("startPath"), Indexed(Name = "scrapMemoIdx", Order = 3, Unique = true)]
        public string startPath
        {
            get
            {
                return this.startPathField;
            }
            set
            {
                this.startPathField = value;
            }
        }
        [Column("startOffSet"), Indexed(Name = "scrapMemoIdx", Order = 4, Unique = true)]
        public int startOffSet
        {
            get
            {
                return this.startOffSetField;
            }
            set
            {
                this.startOffSetField = value;
            }
        }

        [Column("endPath"), Indexed(Name = "scrapMemoIdx", Order = 5, Unique = true)]
        public string endPath
        {
            get
            {
                return this.endPathField;
            }
            set
            {
                this.endPathField = value;
            }
        }

        [Column("endOffSet"), Indexed(Name = "scrapMemoIdx", Order = 6, Unique = true)]
        public int endOffSet
        {
            get
            {
                return this.endOffSetField;
            }
            set
            {
                this.endOffSetField = value;
            }
        }

        [Column("selectedText"), Indexed(Name = "scrapMemoIdx", Order = 7, Unique = true)]
        public string selectedText
        {
            get
            {
                return this.selectedTextField;
            }
            set
            {
                this.selectedTextField = value;
            }
        }

        /// <summary>
        /// memo is the eighth and last column of scrapMemoIdx. Two memos on the same range and text
        /// are both kept as long as their memo text differs, and an edited memo with new text no
        /// longer conflicts with its old row.
        /// </summary>
        [Column("memo"), Indexed(Name = "scrapMemoIdx", Order = 8, Unique = true)]
        public string memo
        {
            get
            {
                return this.memoField;
            }
            set
            {
                this.memoField = value;
            }
        }

        [Column("pagePercent")]
        public int pagePercent
        {
            get
            {
                return this.pagePercentField;
            }
            set
            {
                this.pagePercentField = value;
            }
        }

        [Column("lastSyncDate")]
        public string lastSyncDate
        {
            get
            {
                return this.lastSyncDateField;
            }
            set
            {
                this.lastSyncDateField = value;
            }
        }

        [Column("isSync")]
        public bool IsSync
        {
            get
            {
                return this.isSync;
            }
            set
            {
                this.isSync = value;
            }
        }
    }

    /// <summary>
    /// One ink annotation on a PDF page, holding page, type, pen width, colour and the stroke
    /// points. Unlike the other annotation tables, ebookId has no unique index, so any number of
    /// rows may share a book and page. data, ScrapPdfCoordinates, Strokes and Stroke are all
    /// Ignore, so the points are not stored in this table.
    /// </summary>
    [Table("ScrapPdf")]
    public class ScrapPdf
    {
        private int seqField;

        private string annotationIDField;
        
        private string statusCdField;

        private int pageField;

        private int typeField;

        private double widthField;

        private string colorField;

        /// <summary>
        /// Each inner list is a triple [style, x, y]. The Stroke setter writes style 0 for the
        /// first point of a stroke and 1 for the rest.
        /// </summary>
        private List<List<double>> dataField;

        private string lastSyncDateField;

        private bool isSync;

        /// <summary>
        /// Cache that the Strokes getter fills. Nothing in this class clears it.
        /// </summary>
        private System.Windows.Ink.StrokeCollection strokes;

        /// <summary>
        /// SQLite assigns this on insert, and it is 0 before then. The ScrapPdfCoordinates getter
        /// copies whatever value it holds at that moment into pdfIndex.
        /// </summary>
        [PrimaryKey]
        [AutoIncrement()]
        [Column("index")]
        public int index { get; set; }

        [Column("ebookId")]
        public string ebookId { get; set; }

        [Column("seq")]
        public int seq
        {
            get
            {
                return this.seqField;
            }
            set
            {
                this.seqField = value;
            }
        }

        [Column("annotationID")]
        public string annotationID
        {
            get
            {
                return this.annotationIDField;
            }
            set
            {
                this.annotationIDField = value;
            }
        }

        [Column("statusCd")]
        public string statusCd
        {
            get
            {
                return this.statusCdField;
            }
            set
            {
                this.statusCdField = value;
            }
        }

        [Column("page")]
        public int page
        {
            get
            {
                return this.pageField;
            }
            set
            {
                this.pageField = value;
            }
        }

        [Column("type")]
        public int type
        {
            get
            {
                return this.typeField;
            }
            set
            {
                this.typeField = value;
            }
        }

        /// <summary>
        /// The Strokes getter uses this for both width and height of the pen tip. The Stroke setter
        /// fills it from DrawingAttributes.Width only.
        /// </summary>
        [Column("width")]
        public double width
        {
            get
            {
                return this.widthField;
            }
            set
            {
                this.widthField = value;
            }
        }

        /// <summary>
        /// Holds the text that Color.ToString produces in the Stroke setter, for example #FFFF0000
        /// for opaque red. The Strokes getter parses it back with ColorConverter.
        /// </summary>
        [Column("color")]
        public string color
        {
            get
            {
                return this.colorField;
            }
            set
            {
                this.colorField = value;
            }
        }

        /// <summary>
        /// Lives on the object only. The ScrapPdfCoordinates property exposes the same points as
        /// storable rows.
        /// </summary>
        [Ignore()]
        public List<List<double>> data
        {
            get
            {
                return this.dataField;
            }
            set
            {
                this.dataField = value;
            }
        }

        [Ignore()]
        public List<ScrapPdfCoordinates> ScrapPdfCoordinates
        {
            // Flattens data into one ScrapPdfCoordinates per triple and tags each with this row's
            // index, seq and ebookId so the point can be stored on its own. It returns null, not
            // an empty list, when data is null or empty. Every inner list must hold at least three
            // values, or the indexer below throws.
            get
            {
                List<ScrapPdfCoordinates> ScrapPdfCoordinateList = null;
                if (dataField != null && dataField.Count > 0)
                {
                    ScrapPdfCoordinateList = new List<ScrapPdfCoordinates>();
                    foreach (List<double> data in dataField)
                    {
                        // data[0] is style, data[1] is x and data[2] is y. For example, [0, 10.5,
                        // 20] becomes style 0, x 10.5, y 20.
                        ScrapPdfCoordinateList.Add(new ScrapPdfCoordinates { pdfIndex = index, pdfSeq = seq, ebookId = ebookId, style = data[0], x = data[1], y = data[2] });
                    }
                }

                return ScrapPdfCoordinateList;
            }
            set
            {
                // Appends rather than replaces: assigning two lists of three rows leaves six
                // points in data. A null or empty value leaves data untouched. The incoming
                // pdfIndex, pdfSeq and ebookId are not read. Row order is kept as given, and it
                // decides where strokes break.
                if (value != null && value.Count > 0)
                {
                    // Creates the list only on first need, so an empty assignment leaves data
                    // null.
                    if (dataField == null) dataField = new List<List<double>>();
                    foreach(ScrapPdfCoordinates scrapCoordinates in value)
                    {
                        List<double> data = new List<double>();
                        data.Add(scrapCoordinates.style);
                        data.Add(scrapCoordinates.x);
                        data.Add(scrapCoordinates.y);
                        dataField.Add(data);
                    }
                }
            }
        }

        [Column("lastSyncDate")]
        public string lastSyncDate
        {
            get
            {
                return this.lastSyncDateField;
            }
            set
            {
                this.lastSyncDateField = value;
            }
        }

        [Column("isSync")]
        public bool IsSync
        {
            get
            {
                return this.isSync;
            }
            set
            {
                this.isSync = value;
            }
        }

        [Ignore()]
        public System.Windows.Ink.StrokeCollection Strokes
        {
            // Builds the WPF strokes only while the cache is null. Once built, later changes to
            // data, color, width or the Stroke setter do not show in it. If no stroke can be
            // built, because there are no points or no style-0 point, it returns null and retries
            // on the next read.
            get
            {
                if (strokes == null)
                {
                    List<ScrapPdfCoordinates> scrapPdfCoordinatesList = this.ScrapPdfCoordinates;

                    if (scrapPdfCoordinatesList != null && scrapPdfCoordinatesList.Count > 0)
                    {
                        // startPoints is a deferred query, so each Count and ElementAt below
                        // re-scans the list. IndexOf then finds each start point by reference,
                        // because ScrapPdfCoordinates does not override Equals and these are the
                        // very objects in scrapPdfCoordinatesList.
                        var startPoints = scrapPdfCoordinatesList.Where(s => s.style == 0);

                        if (startPoints != null && startPoints.Count() > 0)
                        {

                            System.Windows.Ink.DrawingAttributes drawingattributes = new System.Windows.Ink.DrawingAttributes();
                            // ConvertFromString throws if color is not a colour string it can
                            // parse.
                            drawingattributes.Color = (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(this.color);
                            drawingattributes.Width = this.width;
                            // Every stroke built from this row shares this single
                            // DrawingAttributes instance, with a round tip whose diameter is
                            // width.
                            drawingattributes.Height = this.width;

                            drawingattributes.StylusTip = System.Windows.Ink.StylusTip.Ellipse;

                            int pointStartIndex = 0;
                            int pointIndex = 0;

                            // Each stroke runs from a style-0 point up to, but not including, the
                            // next style-0 point or the end of the list. For example, styles
                            // 0,1,1,0,1 give starts at indices 0 and 3, so stroke one takes points
                            // 0 to 2 and stroke two takes points 3 and 4. Points before the first
                            // style-0 point belong to no stroke and are dropped.
                            for (int i = 0; i < startPoints.Count(); i++)
                            {
                                pointStartIndex = scrapPdfCoordinatesList.IndexOf(startPoints.ElementAt(i));
                                // ElementAtOrDefault returns null past the last start point. That
                                // is how the final stroke is closed at the end of the list.
                                pointIndex = startPoints.ElementAtOrDefault(i + 1) == null ? scrapPdfCoordinatesList.Count() : scrapPdfCoordinatesList.IndexOf(startPoints.ElementAt(i + 1));

                                if (pointIndex > 0 && pointStartIndex < pointIndex)
                                {
                                    System.Windows.Input.StylusPointCollection stylusPoints = new System.Windows.Input.StylusPointCollection();

                                    for (int j = pointStartIndex; j < pointIndex; j++)
                                    {
                                        stylusPoints.Add(new System.Windows.Input.StylusPoint(scrapPdfCoordinatesList[j].x, scrapPdfCoordinatesList[j].y));
                                    }

                                    // Created only when a stroke is added, so the getter still
                                    // returns null if nothing was built.
                                    if (strokes == null) strokes = new System.Windows.Ink.StrokeCollection();
                                    strokes.Add(new System.Windows.Ink.Stroke(stylusPoints, drawingattributes));
                                }

                            }

                        }

                    }

                }

                return this.strokes;
            }
        }

        [Ignore()]
        public System.Windows.Ink.Stroke Stroke
        {
            // Write-only. Converts one WPF stroke into this row and replaces data, color and
            // width. Only X and Y of each stylus point are kept, so pressure and the pen height
            // are lost. A null stroke, or one without drawing attributes or points, changes
            // nothing.
            set
            {
                if (value != null && value.DrawingAttributes != null && value.StylusPoints != null && value.StylusPoints.Count > 0)
                {
                    // A new list is created here, so any earlier points are discarded, unlike the
                    // append done by the ScrapPdfCoordinates setter.
                    dataField = new List<List<double>>();

                    color = value.DrawingAttributes.Color.ToString();
                    width = value.DrawingAttributes.Width;

                    for(int i = 0; i < value.StylusPoints.Count; i++)
                    {
                        List<double> data = new List<double>();

                        // Marks only the first point as a stroke start. Three points become
                        // [0,x0,y0], [1,x1,y1] and [1,x2,y2], so reading Strokes on an uncached
                        // object yields this one stroke.
                        data.Add(i == 0 ? 0 : 1);
                        data.Add(value.StylusPoints[i].X);
                        data.Add(value.StylusPoints[i].Y);

                        dataField.Add(data);
                    }
                }

            }
        }

    }

    /// <summary>
    /// One stored ink point. pdfIndex, pdfSeq and ebookId refer back to the owning ScrapPdf's
    /// index, seq and ebookId. No primary key, index or ordinal column is declared, so the order in
    /// which rows are fed back to ScrapPdf decides how its strokes are rebuilt.
    /// </summary>
    [Table("ScrapPdfCoordinates")]
    public class ScrapPdfCoordinates
    {

        [Column("pdfIndex")]
        public int pdfIndex { get; set; }

        [Column("pdfSeq")]
        public int pdfSeq { get; set; }

        [Column("ebookId")]
        public string ebookId { get; set; }

        /// <summary>
        /// 0 starts a stroke and 1 continues it. It is a double because it comes from the same
        /// triple as x and y.
        /// </summary>
        [Column("style")]
        public double style { get; set; }

        [Column("x")]
        public double x { get; set; }

        [Column("y")]
        public double y { get; set; }

    }

}
