using System;
using System.Collections.Generic;
using System.Windows.Forms;

namespace EasyWin
{
    // PLACEHOLDER (issue 5): Windows layer of MainForm
    public partial class MainForm : Form
    {
        internal static string GetSystemDrive() { return "C:"; }
        static int GetPhysicalDiskNumber(string letter) { return -1; }
        internal static bool IsSystemUefi() { return false; }
        internal static void RunPowerShellLines(string script, Action<string> onLine) { throw new NotImplementedException(); }
        internal static string RunPowerShell(string script) { throw new NotImplementedException(); }
        internal static List<PartInfo> ScanPartitionsFast(string systemDrive) { throw new NotImplementedException(); }
        internal static List<PartInfo> ScanPartitions(string systemDrive) { throw new NotImplementedException(); }
        static int Score(PartInfo p) { throw new NotImplementedException(); }
        static string MediaText(PartInfo p) { throw new NotImplementedException(); }
        static bool IsHdd(PartInfo p) { throw new NotImplementedException(); }
        static string BuildCreatePartitionScript(PartInfo src, long size, string label, string fs) { throw new NotImplementedException(); }
        internal static string StateFile { get { throw new NotImplementedException(); } }
        internal static string PartitionFile { get { throw new NotImplementedException(); } }
        internal static void RecordGuids(List<string> guids) { throw new NotImplementedException(); }
        internal static void RecordCreatedPartition(string volInfo) { throw new NotImplementedException(); }
        internal static void DeleteRecordedEntries() { throw new NotImplementedException(); }
        internal static string Bcd(string args, bool throwOnError) { throw new NotImplementedException(); }
        internal static List<BcdBlock> EnumBcd(string args) { throw new NotImplementedException(); }
        internal static bool IsWellKnownId(string id) { throw new NotImplementedException(); }
        internal static int RemoveRamdiskEntries(string drive) { throw new NotImplementedException(); }
        internal static bool IsSecureBootEnabled() { throw new NotImplementedException(); }
        internal static string MountIso(string iso, out bool mounted) { throw new NotImplementedException(); }
        internal static void DismountIso(string iso) { throw new NotImplementedException(); }
        static CopyPlan BuildCopyPlan(string srcRoot, string targetRoot) { throw new NotImplementedException(); }
        static void ExecuteCopyPlan(CopyPlan plan, WinProgress bg, int from, int to) { throw new NotImplementedException(); }
        static void ActivatePartition(string drive) { throw new NotImplementedException(); }
        static void ConfigureUefiBootName(string drive, string name, WinProgress bg) { throw new NotImplementedException(); }
    }
}
