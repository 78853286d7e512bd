namespace EasyWin {
    // Ổ đích cài WinPE trong combobox
    public class DriveItem {
        public string DriveLetter;        // vd: "E:"
        public string DisplayText;
        public long FreeSpaceBytes;
        public int PhysicalDiskNumber;    // -1 nếu không rõ
        public bool IsRemovable;
        public string FileSystem;         // NTFS / FAT32 / exFAT...
        public override string ToString() { return DisplayText; }
    }
}
