/*
 * A request to prepare a partition from Source with a size, label and file system. The result
 * returns its drive letter.
 */
namespace EasyWin {
    public class PrepareParams {
        public PartInfo Source { get; set; }
        public long SizeBytes { get; set; }
        public string Label { get; set; }
        public string FileSystem { get; set; }
    }
    public class PrepareResult {
        public string DriveLetter { get; set; }
    }
}
