using System;
using System.IO;

namespace EasyWin {
    // Một bản WinPE trên trang của tác giả (PeDownload.ResolveStrelec / ResolveHirens).
    public class PeRelease {
        public PeKind Kind;
        public string PageUrl;
        public string Version;
        public string Password;       // mật khẩu tệp zip (Strelec)
        public string Host;
        public string DownloadUrl;
        public string FileName;       // tệp trên máy chủ: .zip (Strelec) hoặc .iso (Hiren's)
        public long FileSize;
        public string FileSha256;
        public string IsoSha1;        // mã của tệp .iso trong zip

        /// <summary>
        /// Returns false when FileName is null. The ".zip" check ignores case, so "X.ZIP" also
        /// counts.
        /// </summary>
        public bool IsZip { get { return FileName != null && FileName.EndsWith(".zip", StringComparison.OrdinalIgnoreCase); } }

        // Tệp .iso mà PeDownload.Fetch để lại
        public string IsoName { get { return IsZip ? Path.ChangeExtension(FileName, ".iso") : FileName; } }

        // Dung lượng .iso chiếm trên ổ WinPE; ISO trong zip gần như không nén được (WIM đã nén sẵn)
        public long IsoSize { get { return IsZip ? FileSize + FileSize / 20 : FileSize; } }

        public string Name { get { return FileName; } }
        public string Title { get { return PeDownload.KindName(Kind) + " " + Version; } }

        // Tên trong menu khởi động: có chữ WinPE để Dọn dẹp Menu Boot nhận ra
        public string BootName { get { return "WinPE " + PeDownload.KindName(Kind); } }
    }
}
