namespace EasyWin {
    // Tệp .wim chọn được trong nguồn WinPE
    public class WimItem {
        public string DisplayName;
        public string RelativePath;       // vd: "\SSTR\x.wim", hoặc "AUTO" (tự tìm sau khi chép)
        public string FullPath;
        /// <summary>
        /// List controls display DisplayName through this override.
        /// </summary>
        public override string ToString() { return DisplayName; }
    }
}
