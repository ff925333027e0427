/*
 * Creates the Itemref and ScrapBookmark tables in an in-memory SQLite database through sqlite-net
 * and checks the uniqueness their mappings enforce: one Itemref row per book and chapter id, and
 * one bookmark per book, chapter and start position.
 */
using SQLite;
using Xunit;

namespace GalriTix.Tests
{
    public class ScrapTableTests
    {
        [Fact]
        public void EbookPageHoldsOnePageCountPerChapterOfABook()
        {
            // A ":memory:" database exists only for this connection and is discarded when it is
            // disposed, so the tests share no rows.
            using (var db = new SQLiteConnection(":memory:"))
            {
                db.CreateTable<Itemref>();
                db.Insert(new Itemref { EbookId = "book", Idref = "c1", PageCount = 10, Url = "file:///c1.xhtml" });
                db.Insert(new Itemref { EbookId = "book", Idref = "c2", PageCount = 12 });
                db.Insert(new Itemref { EbookId = "other", Idref = "c1", PageCount = 3 });

                // Repeating the first row's EbookId and Idref violates the key and Insert throws,
                // although the same Idref under book "other" was accepted.
                Assert.Throws<SQLiteException>(() => db.Insert(new Itemref { EbookId = "book", Idref = "c1", PageCount = 11 }));
                // InsertOrReplace replaces the whole row: PageCount becomes 11, and Url, not set
                // on this object, becomes null.
                db.InsertOrReplace(new Itemref { EbookId = "book", Idref = "c1", PageCount = 11 });

                var pages = db.Table<Itemref>().Where(i => i.EbookId == "book").OrderBy(i => i.Idref).ToList();
                Assert.Equal(new[] { 11, 12 }, pages.ConvertAll(i => i.PageCount));
                Assert.Null(pages[0].Url);
            }
        }

        [Fact]
        public void BookmarkIsUniquePerBookChapterAndStartPosition()
        {
            using (var db = new SQLiteConnection(":memory:"))
            {
                db.CreateTable<ScrapBookmark>();
                var first = new ScrapBookmark { ebookId = "book", chapterNo = 1, startPath = "/html/body/p[1]/text()[1]", startOffSet = 4 };
                db.Insert(first);
                db.Insert(new ScrapBookmark { ebookId = "book", chapterNo = 1, startPath = "/html/body/p[1]/text()[1]", startOffSet = 5 });
                db.Insert(new ScrapBookmark { ebookId = "book", chapterNo = 2, startPath = "/html/body/p[1]/text()[1]", startOffSet = 4 });

                // Insert writes the auto-incremented index back into the object, so the first row
                // gets 1.
                Assert.Equal(1, first.index);
                // Rows that differ only in start offset or only in chapter were accepted; an exact
                // repeat throws and leaves the count at 3.
                Assert.Throws<SQLiteException>(() => db.Insert(new ScrapBookmark { ebookId = "book", chapterNo = 1, startPath = "/html/body/p[1]/text()[1]", startOffSet = 4 }));
                Assert.Equal(3, db.Table<ScrapBookmark>().Count());
            }
        }
    }
}
