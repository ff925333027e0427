/*
 * Opens the EPUB or PDF named on the command line in a WPF window, where the Right and Left arrow
 * keys turn its pages. Main checks the argument and picks the PDF path by extension; every other
 * file is treated as EPUB. For EPUB, the archive is extracted to a new temp folder and
 * container.xml leads to the OPF package. Each spine chapter's URL and text are then put on its
 * itemref, and the viewer is set up on Loaded. For PDF, the file is registered and loaded once the
 * viewer's browser reports it is initialised.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Xml.Serialization;
using BraroliaSharp.Util;
using GalriTix;
using GalriTix.Pdf;

namespace Reader
{
    /// <summary>
    /// Reader &lt;file.epub|file.pdf&gt;: shows the book in one window; the Right and Left arrows
    /// page it.
    /// </summary>
    public static class Program
    {
        [STAThread]
        public static int Main(string[] args)
        {
            // A wrong argument count, or a path that is not an existing file, ends with exit code
            // 2 before any window is made.
            if (args.Length != 1 || !File.Exists(args[0]))
            {
                Console.Error.WriteLine("usage: Reader <file.epub|file.pdf>");
                return 2;
            }

            var window = new Window { Title = Path.GetFileName(args[0]), Width = 1000, Height = 700 };
            // The comparison ignores case, so "Book.PDF" opens as a PDF; any other extension, or
            // none, goes down the EPUB path.
            if (string.Equals(Path.GetExtension(args[0]), ".pdf", StringComparison.OrdinalIgnoreCase))
                ShowPdf(window, args[0]);
            else
                ShowEpub(window, args[0]);

            // Run blocks until the application shuts down and returns its exit code, which Main
            // passes on.
            return new Application().Run(window);
        }

        private static T Read<T>(string path)
        {
            using (var stream = File.OpenRead(path))
            {
                return (T)new XmlSerializer(typeof(T)).Deserialize(stream);
            }
        }

        private static void ShowEpub(Window window, string file)
        {
            string path = Path.Combine(Path.GetTempPath(), "Reader-" + Guid.NewGuid().ToString("N"));
            ZipFile.ExtractToDirectory(file, path);

            var container = Read<Container>(Path.Combine(path, "META-INF", "container.xml"));
            // Only the first rootfile is used. Its path is relative to the archive root, and its
            // folder is the base for every manifest href: "OEBPS/content.opf" gives "OEBPS", while
            // an OPF at the root gives an empty folder.
            string opf = container.Rootfiles[0].Fullpath;
            string structure = Path.GetDirectoryName(opf);
            var package = Read<Package>(Path.Combine(path, opf));
            // The table of contents is the manifest item whose id equals the spine's toc value;
            // with no such item, ncx stays null and is passed to the viewer as null.
            var toc = package.Manifest.Item.FirstOrDefault(i => i.Id == package.Spine.Toc);
            var ncx = toc != null ? Read<Ncx>(Path.Combine(path, structure, toc.Href)) : null;

            foreach (var itemref in package.Spine.Itemref)
            {
                // First throws if an itemref names an id that no manifest item has. Each chapter's
                // file URI and text are stored on its own itemref, so the viewer receives them
                // through package.
                string chapter = Path.Combine(path, structure, package.Manifest.Item.First(i => i.Id == itemref.Idref).Href);
                itemref.Url = new Uri(chapter).AbsoluteUri;
                itemref.Html = File.ReadAllText(chapter);
            }

            var viewer = new EpubCefViewer();
            window.Content = viewer;
            window.Loaded += (s, e) =>
            {
                viewer.Initialize(container, package, ncx, path, structure, true);
                viewer.ViewerHtmlStyle = new ViewerHtmlStyle { FontName = "Origin", FontSize = 1, LineHeight = 1, Margin = 0, TextIndent = 1, Bottom = 1, TextAlign = TextAlign.DEFAULT };
                viewer.Paging(true);
                viewer.OpenChapter(0, null);
            };
            window.KeyDown += (s, e) =>
            {
                if (e.Key == Key.Right) viewer.GoNextPage(page => { });
                else if (e.Key == Key.Left) viewer.GoPreviousPage(page => { });
            };
        }

        private static void ShowPdf(Window window, string file)
        {
            var viewer = new PdfViewer();
            window.Content = viewer;
            // Registering and loading wait for BrowserInitialized, and Load asks for the same file
            // name that RegisterResource stored the stream under.
            viewer.BrowserInitialized += (s, e) =>
            {
                string name = Path.GetFileName(file);
                viewer.RegisterResource(name, File.OpenRead(file));
                viewer.Load(name, null, null, null);
            };
            window.KeyDown += (s, e) =>
            {
                if (e.Key == Key.Right) viewer.GoNextPage(page => { });
                else if (e.Key == Key.Left) viewer.GoPreviousPage(page => { });
            };
        }
    }
}
