namespace EasyWin {
    public class WinPePart {
        public string Volume;      // \\?\Volume{guid}\ của phân vùng
        public string Letter;      // null nếu phân vùng chưa gán ký tự
        public long Size;
        public string SourceVolume;
        public string SourceLetter;
        public bool Adjacent;

        /// <summary>
        /// Without a drive letter a generic label is used.
        /// </summary>
        public string Name { get { return string.IsNullOrEmpty(Letter) ? "ổ WinPE" : ("ổ " + Letter + ":"); } }
    }
}
