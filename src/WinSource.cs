using System;
using System.Collections.Generic;
using System.IO;

namespace EasyWin
{
    /// A referenced import/install source: its own boot files plus every
    /// image it contains. Construction does no disk or network I/O.
    public class WinSource : IDisposable
    {
        public string InputPath;          // as referenced
        public List<WinImage> Images = new List<WinImage>();

        // Operation-level (from the source's own root)
        public string Root;
        public string ImagePath;          // install.wim / install1.swm ...
        public bool IsSplit;
        public string BootWimPath;
        public string BootSdiPath;
        public WinDownloadItem Remote;    /* non-null = remote source */
        public bool HashVerified;

        internal string IsoPath;
        internal bool WeMounted;

        public bool NeedsDownload
        {
            // True for a remote source whose image is not on disk yet.
            get { return Remote != null && (ImagePath == null || !File.Exists(ImagePath)); }
        }

        /// The main image file(s) this source contributes.
        public List<string> ImageFiles()
        {
            var f = new List<string>();
            if (ImagePath == null) return f;
            if (!IsSplit) { f.Add(ImagePath); return f; }
            string dir = Path.GetDirectoryName(ImagePath);
            // Parts are found by name prefix in the image's folder and sorted, so the unnumbered
            // install.swm comes first.
            foreach (var x in Directory.GetFiles(dir, SplitBase(ImagePath) + "*.swm")) f.Add(x);
            f.Sort(StringComparer.OrdinalIgnoreCase);
            return f;
        }

        /// "install" for install.swm and for install1.swm: the parts share it, DISM's /SWMFile pattern takes it.
        public static string SplitBase(string part)
        {
            // Trailing digits are stripped; for example, install12.swm gives install.
            return Path.GetFileNameWithoutExtension(part).TrimEnd('0', '1', '2', '3', '4', '5', '6', '7', '8', '9');
        }

        public long ImageFilesBytes()
        {
            // Before the download, the remote item's size is used.
            if (NeedsDownload) return Remote.Size;
            long t = 0;
            foreach (var f in ImageFiles()) t += new FileInfo(f).Length;
            return t;
        }

        public void Dispose()
        {
            // Only an ISO that this source mounted is dismounted, and errors are ignored.
            if (WeMounted && IsoPath != null)
            {
                try { MainForm.DismountIso(IsoPath); } catch { }
            }
            WeMounted = false;
        }
    }
}
