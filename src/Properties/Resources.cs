using System.IO;

namespace GalriTix.Properties
{
    /// <summary>
    /// The chapter scripts, read from the files embedded under Resources/. The viewer script is
    /// the paging script followed by the viewer's own part.
    /// </summary>
    internal static class Resources
    {
        private static string _paging;
        private static string _aladinviewer;

        internal static string paging_1_0_0_min
        {
            get { return _paging ?? (_paging = Read("paging_1_0_0_min.js")); }
        }

        internal static string aladinviewer_1_0_1_min
        {
            get { return _aladinviewer ?? (_aladinviewer = paging_1_0_0_min + "\n" + Read("aladinviewer_1_0_1_min.js")); }
        }

        private static string Read(string fileName)
        {
            using (var stream = typeof(Resources).Assembly.GetManifestResourceStream("GalriTix.Resources." + fileName))
            using (var reader = new StreamReader(stream))
            {
                return reader.ReadToEnd();
            }
        }
    }
}
