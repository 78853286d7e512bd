using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace EasyWin
{
    // Lớp Windows của MainForm: thông tin máy, PowerShell, phân vùng, tệp ghi lại
    public partial class MainForm : Form
    {
        // Dạng "C:". Hàm dựng gọi, kể cả khi chạy Mono: không được ném lỗi
        internal static string GetSystemDrive()
        {
            string s = Environment.GetEnvironmentVariable("SystemDrive");
            if (string.IsNullOrEmpty(s)) s = Environment.SystemDirectory;
            return s != null && s.Length >= 2 && s[1] == ':' ? s.Substring(0, 2).ToUpperInvariant() : "C:";
        }

        // Số ổ cứng vật lý chứa ổ "E:", -1 nếu không biết
        static int GetPhysicalDiskNumber(string letter)
        {
            try
            {
                IntPtr h = CreateFile(@"\\.\" + letter.Substring(0, 2), 0, 3, IntPtr.Zero, 3, 0, IntPtr.Zero);
                if (h == new IntPtr(-1)) return -1;
                int size = Marshal.SizeOf(typeof(STORAGE_DEVICE_NUMBER));
                IntPtr buf = Marshal.AllocHGlobal(size);
                try
                {
                    uint got;
                    if (!DeviceIoControl(h, 0x2D1080, IntPtr.Zero, 0, buf, (uint)size, out got, IntPtr.Zero)) return -1;   // IOCTL_STORAGE_GET_DEVICE_NUMBER
                    return ((STORAGE_DEVICE_NUMBER)Marshal.PtrToStructure(buf, typeof(STORAGE_DEVICE_NUMBER))).DeviceNumber;
                }
                finally
                {
                    Marshal.FreeHGlobal(buf);
                    CloseHandle(h);
                }
            }
            catch { return -1; }
        }

        internal static bool IsSystemUefi()
        {
            try
            {
                int type = 0;
                return GetFirmwareType(ref type) && type == 2;   // FirmwareTypeUefi
            }
            catch { return false; }
        }

        // Chạy script PowerShell (trao nguyên vẹn qua -EncodedCommand), mỗi dòng in ra (UTF-8) gửi tới onLine
        internal static void RunPowerShellLines(string script, Action<string> onLine)
        {
            string full = "[Console]::OutputEncoding = [System.Text.Encoding]::UTF8\n" + script;
            ProcessStartInfo si = new ProcessStartInfo();
            si.FileName = SysExe(@"WindowsPowerShell\v1.0\powershell.exe");
            si.Arguments = "-NoProfile -NonInteractive -ExecutionPolicy Bypass -EncodedCommand "
                + Convert.ToBase64String(Encoding.Unicode.GetBytes(full));
            si.UseShellExecute = false;
            si.RedirectStandardOutput = true;
            si.RedirectStandardError = true;
            si.StandardOutputEncoding = Encoding.UTF8;
            si.CreateNoWindow = true;
            using (Process proc = Process.Start(si))
            {
                proc.BeginErrorReadLine();
                string line;
                while ((line = proc.StandardOutput.ReadLine()) != null)
                    if (onLine != null) onLine(line);
                proc.WaitForExit();
            }
        }

        internal static string RunPowerShell(string script)
        {
            StringBuilder sb = new StringBuilder();
            RunPowerShellLines(script, line => sb.AppendLine(line));
            return sb.ToString();
        }

        // Đọc các dòng F|/D|/U|/P| của ScanPartitionsScript. Ổ NTFS để SizeMin = -2 (chưa hỏi Windows)
        internal static List<PartInfo> ScanPartitionsFast(string systemDrive)
        {
            var list = new List<PartInfo>();
            var diskSize = new Dictionary<int, long>();
            Func<string, long> num = s => long.Parse(s, CultureInfo.InvariantCulture);
            RunPowerShellLines(ScanPartitionsScript, line =>
            {
                string[] f = line.Trim().Split(new[] { '|' }, 16);
                PartInfo p = null;
                if (f[0] == "F" && f.Length == 2) EspFileSystem = f[1];
                else if (f[0] == "D" && f.Length == 3) diskSize[(int)num(f[1])] = num(f[2]);
                else if (f[0] == "U" && f.Length == 8)
                    p = new PartInfo
                    {
                        IsUnallocated = true, DiskNumber = (int)num(f[1]), Size = num(f[2]), PartitionStyle = f[3],
                        BusType = f[4], PrimaryCount = (int)num(f[5]), MediaType = f[6], OnSystemDisk = f[7] == "1"
                    };
                else if (f[0] == "P" && f.Length == 16)
                    p = new PartInfo
                    {
                        Letter = f[1] + ":", DiskNumber = (int)num(f[2]), PartitionNumber = (int)num(f[3]), Size = num(f[4]),
                        SizeMin = num(f[5]), Free = num(f[6]), FileSystem = f[7], PartitionStyle = f[8], BusType = f[9],
                        PrimaryCount = (int)num(f[10]), IsSystemDrive = f[11] == "1", MediaType = f[12],
                        OnSystemDisk = f[13] == "1", HasOtherWindows = f[14] == "1", Label = f[15]
                    };
                if (p == null) return;
                long size;
                diskSize.TryGetValue(p.DiskNumber, out size);
                p.DiskSize = size;
                Evaluate(p);
                list.Add(p);
            });
            return list;
        }

        // Như ScanPartitionsFast, rồi hỏi song song mức thu nhỏ được của từng ổ NTFS
        internal static List<PartInfo> ScanPartitions(string systemDrive)
        {
            List<PartInfo> list = ScanPartitionsFast(systemDrive);
            Parallel.ForEach(list.FindAll(p => p.IsPending), p =>
            {
                string o = RunPowerShell(QueryShrinkScript.Replace("__DN__", p.DiskNumber.ToString(CultureInfo.InvariantCulture))
                    .Replace("__PN__", p.PartitionNumber.ToString(CultureInfo.InvariantCulture)));
                Match m = Regex.Match(o, @"MIN\|(-?\d+)");
                p.SizeMin = m.Success ? long.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture) : -1;
                Evaluate(p);
            });
            return list;
        }

        // Điểm càng cao càng nên lấy chỗ: tránh ổ Windows đang chạy, ổ có Windows khác, ổ HDD
        static int Score(PartInfo p)
        {
            int s = 0;
            if (p.IsSystemDrive) s -= 8;
            if (p.HasOtherWindows) s -= 4;
            if (IsHdd(p)) s -= 2;
            if (p.IsUnallocated) s++;
            if (MediaText(p) == "SSD" || MediaText(p) == "NVMe") s++;
            return s;
        }

        static string MediaText(PartInfo p)
        {
            foreach (string m in new[] { "SSD", "HDD", "NVMe" })
                if (m.Equals(p.MediaType, IgnoreCase)) return m;
            return "Không rõ";
        }

        static bool IsHdd(PartInfo p) { return MediaText(p) == "HDD"; }

        static string BuildCreatePartitionScript(PartInfo src, long size, string label, string fs)
        {
            return CreatePartitionScript
                .Replace("__DN__", src.DiskNumber.ToString(CultureInfo.InvariantCulture))
                .Replace("__PN__", src.PartitionNumber.ToString(CultureInfo.InvariantCulture))
                .Replace("__WANT__", size.ToString(CultureInfo.InvariantCulture))
                .Replace("__MODE__", src.IsUnallocated ? "free" : "shrink")
                .Replace("__FS__", fs ?? "NTFS")
                .Replace("__LABEL__", label);
        }

        // Tệp ghi lại những gì EasyWin đã tạo: <ProgramData>\EasyWin
        static string RecordDir
        {
            get
            {
                string pd = Environment.GetEnvironmentVariable("ProgramData");
                if (string.IsNullOrEmpty(pd)) pd = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
                return Path.Combine(pd, "EasyWin");
            }
        }

        internal static string StateFile { get { return Path.Combine(RecordDir, "BootEntries.txt"); } }

        internal static string PartitionFile { get { return Path.Combine(RecordDir, "Partitions.txt"); } }

        internal static void RecordGuids(List<string> guids) { AppendRecord(StateFile, guids.ToArray()); }

        internal static void RecordCreatedPartition(string volInfo) { AppendRecord(PartitionFile, volInfo); }

        static void AppendRecord(string file, params string[] lines)
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(file));
                File.AppendAllLines(file, lines);
            }
            catch { }
        }
    }
}
