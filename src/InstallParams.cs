/*
 * Holds the choices for one install run as plain get/set properties. Nothing here checks or links
 * them, so callers must keep related values consistent.
 */
namespace EasyWin {
    public class InstallParams {
        public bool IsIso { get; set; }
        public string SourcePath { get; set; }
        public string TargetDrive { get; set; }      // vd: "D:"
        /// <summary>
        /// The same drive as TargetDrive, written as a root path with a trailing backslash.
        /// </summary>
        public string TargetRoot { get; set; }       // vd: "D:\" 
        public bool TargetOnSystemDisk { get; set; } // true = ghi vào đĩa chứa Windows
        public WimItem SelectedWim { get; set; }
        public bool IsF11Standalone { get; set; }
        public bool AlsoDualBoot { get; set; }
        public string BootName { get; set; }
        public int TimeoutSeconds { get; set; }
        public bool SkipCopy { get; set; }
        public PeRelease Download { get; set; }
        public string DownloadDrive { get; set; }
    }
}
