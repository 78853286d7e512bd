namespace EasyWin {
    // Thông tin ổ hiển thị trong combobox
    public class PartInfo {
        public bool IsUnallocated;   // vùng trống, chưa có ổ
        public string Letter;             // null nếu không có ký tự ổ
        public int DiskNumber;
        public long DiskSize;
        public int PartitionNumber;
        public long Size;
        public long Free;
        public string FileSystem;
        public string Label;
        public string PartitionStyle;     // GPT / MBR
        public string BusType;            // USB, NVMe, SATA...
        public int PrimaryCount;
        public bool IsSystemDrive;
        public string MediaType;
        public bool OnSystemDisk;
        public bool HasOtherWindows;      // đĩa này đã có Windows khác
        public bool IsRecommended;
        public long Available;
        public long SizeMin = -1;
        public string Reason;             // null = dùng được; ngược lại là lý do bị loại
        public string DisplayText;
        /// <summary>
        /// A partition counts as usable only while Reason is null. Any text in Reason excludes it.
        /// </summary>
        public bool Usable { get { return Reason == null; } }
        /// <summary>
        /// SizeMin starts at -1, and -2 marks a pending partition. Unallocated space is never
        /// reported as pending, whatever SizeMin holds.
        /// </summary>
        public bool IsPending { get { return !IsUnallocated && SizeMin == -2; } }
        /// <summary>
        /// The combobox shows DisplayText, so an entry whose DisplayText is unset shows no text.
        /// </summary>
        public override string ToString() { return DisplayText; }
    }
}
