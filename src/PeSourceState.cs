/*
 * Plain data records for a Windows PE source, a PE add-on plan and an installable app. Only the PE
 * source class computes anything: it turns its public fields into a readiness flag, a display
 * label, a short description and a one-line status text.
 */
using System;

namespace EasyWin
{
    // Trạng thái một nguồn Windows PE.
    public class PeSourceState
    {
        public PeKind Kind;
        public PeRelease Release;
        public string Error;
        public bool Checking;
        public DateTime CheckedAt;
        /// <summary>
        /// Ready only when no check is running, no error is recorded and a release is set.
        /// </summary>
        public bool Ok { get { return !Checking && Error == null && Release != null; } }
        public string Label { get { return Kind == PeKind.Strelec ? "Sergei Strelec (khuyên dùng)" : "Hiren's BootCD PE"; } }
        public string About
        {
            get
            {
                return Kind == PeKind.Strelec
                    ? "Nhiều công cụ nhất: chia ổ, cứu dữ liệu, sửa lỗi khởi động, cài lại Windows..."
                    : "Gọn nhẹ, giao diện giống Windows 11, đủ công cụ cứu hộ cơ bản.";
            }
        }
        /// <summary>
        /// A running check takes precedence over a stored error, and an error over a known release,
        /// so a Release left set is hidden while Error is set. With none of the three, only the
        /// label is shown.
        /// </summary>
        public override string ToString()
        {
            string head = Label + "   ·   ";
            if (Checking) return head + "đang kiểm tra nguồn...";
            if (Error != null) return head + "nguồn đang bị lỗi";
            if (Release != null) return head + "bản " + Release.Version + ", " + WinDownload.SizeText(Release.FileSize);
            return Label;
        }
    }

    public class WinPeAddon
    {
        public PeRelease Release;
        public string DownloadDrive;
        public long SizeBytes;
        public string WinTarget;
        public string StageDrive;
        public long ReserveOnSystem;
        public string Note;
        public string DriveUsed;
    }

    public class WinApp
    {
        public string Id;
        public string Name;
        public bool Default;
        internal WinAppKind Kind;
        public string Args;
        public string Url;
        public string Page;
        public string Pattern;
        public long ApproxBytes;
        /// <summary>
        /// Starts true for every new app unless it is set otherwise.
        /// </summary>
        public bool Signed = true;
        public string[] Extra;
        public override string ToString() { return Name; }
    }
}
