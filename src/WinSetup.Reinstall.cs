using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace EasyWin
{
/// Cài lại Windows đang chạy: chuẩn bị sẵn trên ổ bộ cài tạm, lần khởi động sau WinPE mới cài đè.
///
/// Ổ bộ cài tạm (S:) có thư mục \EasyWin_Job: job.txt (bản ghi: JobId, Target, From khi ổ được mượn,
/// Entry/Device của mục khởi động, Armed), log.txt và result.txt do bước cài đè viết, lock (app đang làm
/// việc với bộ cài này), files\ (bộ cài, boot.wim, boot.sdi, driver, ứng dụng, unattend.xml).
/// Ổ Windows (T:) có tệp đánh dấu \EasyWin_<JobId>.txt.
internal static partial class WinSetup
{
    const string JobDirName = "EasyWin_Job";
    const string FilesPath = @"\" + JobDirName + @"\files";
    internal const string RecordFile = "job.txt", ResultFile = "result.txt", LogFile = "log.txt";
    const string LockFile = "lock";
    const string StageLabel = "Bộ cài tạm";

    /// <summary>
    /// Prints "OK", then the first \\?\Volume path of the staging letter and of the borrowed-from
    /// letter, joined by '|'. Any failure prints "ERR|" with the message kept on one line.
    /// </summary>
    const string VolumesScript = @"
try {
  $v = foreach ($l in '__S__', '__F__') { @((Get-Partition -DriveLetter $l -ErrorAction Stop).AccessPaths | Where-Object { $_ -like '\\?\Volume*' })[0] }
  Write-Output ('OK|' + ($v -join '|'))
} catch { Write-Output ('ERR|' + ($_.Exception.Message -replace '[\r\n]+', ' ')) }";

    /// <summary>
    /// At most one job lock per process: OpenJob releases the previous handle before it takes a new
    /// one.
    /// </summary>
    static FileStream jobLock;

    /// <summary>
    /// Carves a staging partition out of fromDrive and returns its letter. Unallocated entries are
    /// skipped, so the source must be a lettered partition.
    /// </summary>
    public static string CreateTempStagePartition(string fromDrive, long bytes, WinProgress progress)
    {
        string from = NormalizeDrive(fromDrive);
        PartInfo src = MainForm.ScanPartitionsFast(MainForm.GetSystemDrive())
                               .Find(p => !p.IsUnallocated && from.Equals(p.Letter, StringComparison.OrdinalIgnoreCase));
        if (src == null) throw new WinSetupException("stage", "Không tìm thấy ổ " + from + " để mượn chỗ chứa bộ cài.");
        string drive = MainForm.CreatePartitionCore(new PrepareParams { Source = src, SizeBytes = bytes, Label = StageLabel }, progress);
        // Ghi ngay lên ổ mới: dù app bị tắt ngang, lần chạy sau vẫn thấy và trả ổ này lại cho ổ gốc.
        AddRecord(OpenJob(drive), "From", from);
        return drive;
    }

    // Xoá ổ tạm rồi nới ổ gốc ra phần vừa trả (theo mã định danh ổ, như trình gỡ cài đặt).
    public static void RemoveTempStagePartition(string stagingDrive, string fromDrive)
    {
        // The lock file is held open with no sharing, so it is released before the volume that
        // holds it is deleted.
        UnlockJob();
        string s = NormalizeDrive(stagingDrive), from = NormalizeDrive(fromDrive);
        // Only the first character of each normalized drive is substituted. A null script result
        // becomes "", which still splits into one element.
        string[] v = (MainForm.RunPsResult(VolumesScript.Replace("__S__", s.Substring(0, 1)).Replace("__F__", from.Substring(0, 1))) ?? "")
            .Split('|');
        string o = Ps(UninstallForm.BuildDeletePartitionScript(v[0], v.Length > 1 ? v[1] : ""));
        // This marker is read as "the delete went through but the extension did not", so the
        // message asks the user to merge the space by hand.
        if (o.Contains("EXT|fail|"))
            throw new WinSetupException("disk", "Đã xoá ổ tạm " + s + " nhưng chưa trả được dung lượng cho ổ " + from +
                                                ". Có thể gộp lại bằng Disk Management (Extend Volume).");
    }

    /// <summary>
    /// Lays out everything the WinPE step needs on the staging drive. The record and the target
    /// marker are written before any long step, so an interrupted run still leaves a job that
    /// FindStagedJobs can see and CancelReinstall can undo.
    /// </summary>
    public static void StageReinstall(WinReinstallPlan plan, WinProgress progress)
    {
        string s = NormalizeDrive(plan.StagingDrive), t = NormalizeDrive(plan.TargetDrive);
        plan.IsUefi = MainForm.IsSystemUefi();
        // A fresh 32-hex-digit id on every run, so a record or marker left by an earlier staging
        // never matches the script built here.
        plan.JobId = Guid.NewGuid().ToString("N");
        string dir = OpenJob(s), files = Path.Combine(dir, "files");   // = s + FilesPath
        // Rewrites job.txt from scratch, which drops the From line added by
        // CreateTempStagePartition. From survives only if plan.AutoStageFrom is set.
        WriteJob(dir, plan);
        if (Directory.Exists(files)) Directory.Delete(files, true);   // còn sót từ lần trước
        Directory.CreateDirectory(files);
        // Drive letters can differ inside WinPE, so the script finds the Windows volume by this
        // marker rather than by T.
        File.WriteAllText(TargetMarker(t, plan.JobId), plan.JobId);

        // 1. Bộ cài: bản tải về cho lần này thì chuyển sang (cùng ổ, không tốn chỗ), còn lại chép.
        List<string> parts = plan.Source.ImageFiles();
        // ImageFiles sorts the parts, so for a split image this is the first part, e.g.
        // install.swm before install2.swm. An empty list throws here.
        string image = Path.GetFileName(parts[0]);
        // Max(1, ...) avoids dividing by zero. For example, 4 GB total with 1 GB copied reports 35
        // * 1 / 4 = 8 on the bar and 25% in the text.
        long total = Math.Max(1, plan.Source.ImageFilesBytes()), done = 0;
        progress.ReportProgress(0, "Đang chép bộ cài sang ổ " + s + "...");
        foreach (string f in parts)
        {
            string dest = Path.Combine(files, Path.GetFileName(f));
            // Moved parts leave their download location and report no byte progress.
            if (plan.Source.Remote != null) { File.Move(f, dest); continue; }
            using (FileStream i = File.OpenRead(f))
            using (FileStream o = File.Create(dest))
            {
                // 4 MiB buffer.
                byte[] buf = new byte[4 << 20];
                int n;
                while ((n = i.Read(buf, 0, buf.Length)) > 0)
                {
                    o.Write(buf, 0, n);
                    done += n;
                    progress.ReportProgress((int)(35 * done / total), new MainForm.StatusOnly("Đang chép bộ cài sang ổ " + s + "... " + 100 * done / total + "%"));
                }
            }
        }

        // 2. Môi trường chạy bước cài đè: WinPE của chính bộ cài (boot.wim, bộ tải về thì lấy trong install.esd).
        progress.ReportProgress(35, "Đang chuẩn bị môi trường cài đặt (WinPE)...");
        // Without a separate boot.wim, the WinPE image is read from the staged image itself.
        string peFrom = plan.Source.BootWimPath ?? Path.Combine(files, image);
        WinImage pe = ParseImages(ReadImageXml(peFrom)).Find(i => "WindowsPE".Equals(i.EditionId, StringComparison.OrdinalIgnoreCase));
        if (pe == null) throw new WinSetupException("source", "Bộ cài không có WinPE để chạy bước cài lại Windows.");
        string bootWim = Path.Combine(files, "boot.wim");
        // The export produces a single-image boot.wim, which is why it is mounted at index 1
        // below.
        Dism("/Export-Image /SourceImageFile:\"" + peFrom + "\" /SourceIndex:" + pe.Index + " /DestinationImageFile:\"" + bootWim +
             "\" /Compress:max /Bootable", progress, 35, 48, "Đang chuẩn bị WinPE");
        // Falls back to the running Windows' boot.sdi for the current firmware type.
        File.Copy(plan.Source.BootSdiPath ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows),
                  plan.IsUefi ? @"Boot\DVD\EFI\boot.sdi" : @"Boot\DVD\PCAT\boot.sdi"), Path.Combine(files, "boot.sdi"), true);

        // 3. Driver bên thứ ba của máy này.
        if (plan.KeepDrivers)
        {
            progress.ReportProgress(48, "Đang lưu driver của máy này...");
            string drivers = Path.Combine(files, "drivers");
            Directory.CreateDirectory(drivers);
            Dism("/Online /Export-Driver /Destination:\"" + drivers + "\"", progress, 48, 55, "Đang lưu driver");
        }

        // 4. Ứng dụng và tệp trả lời, như khi cài sang ổ khác.
        PrepareFirstBoot(plan.Setup, plan.Image.Arch, Path.Combine(files, WinApps.DirName), Path.Combine(files, "unattend.xml"),
                         progress, 55, 78);

        // 5. Mục khởi động ramdisk (như ConfigureDualBoot), chưa hẹn giờ: ArmReboot mới hẹn cho lần khởi động tới.
        progress.ReportProgress(78, "Đang tạo mục khởi động \"" + plan.BootName + "\"...");
        // Order matters: created[0] is the ramdisk device and created[1] the loader entry, which
        // is how the records and the script below read them. If any call throws, every GUID made
        // so far is deleted before the exception is rethrown.
        var created = new List<string>();
        try
        {
            string dev = MainForm.ExtractGuid(MainForm.Bcd("/create /device", true));
            if (dev == null) throw new WinSetupException("boot", "Không tạo được thiết bị RAMDISK trong BCD.");
            created.Add(dev);
            MainForm.Bcd("/set " + dev + " ramdisksdidevice partition=" + s, true);
            MainForm.Bcd("/set " + dev + " ramdisksdipath \"" + FilesPath + "\\boot.sdi\"", true);
            string os = MainForm.ExtractGuid(MainForm.Bcd("/create /application osloader /d \"" + plan.BootName + "\"", true));
            if (os == null) throw new WinSetupException("boot", "Không tạo được mục khởi động trong BCD.");
            created.Add(os);
            string ramdisk = "\"ramdisk=[" + s + "]" + FilesPath + "\\boot.wim," + dev + "\"";
            MainForm.Bcd("/set " + os + " device " + ramdisk, true);
            MainForm.Bcd("/set " + os + " osdevice " + ramdisk, true);
            MainForm.Bcd("/set " + os + " path " + (plan.IsUefi ? @"\windows\system32\boot\winload.efi" : @"\windows\system32\boot\winload.exe"), true);
            MainForm.Bcd("/set " + os + " systemroot \\Windows", true);
            MainForm.Bcd("/set " + os + " detecthal Yes", false);
            MainForm.Bcd("/set " + os + " winpe Yes", true);
        }
        catch
        {
            foreach (string g in created) MainForm.Bcd("/delete " + g + " /f", false);
            throw;
        }
        MainForm.RecordGuids(created);
        AddRecord(dir, "Device", created[0]);
        AddRecord(dir, "Entry", created[1]);

        // 6. Đưa bước cài đè vào boot.wim làm startnet.cmd. Theo tài liệu WinPE, khi không có Winpeshl.ini thì
        // Winpeshl.exe chạy cmd với Startnet.cmd, cách đơn giản nhất để tự chạy một kịch bản có cửa sổ lệnh;
        // kịch bản nằm sẵn trong RAM nên vẫn chạy tiếp được khi ổ tạm bị xoá để trả lại dung lượng.
        string mount = Path.Combine(files, "mount");
        Directory.CreateDirectory(mount);
        Dism("/Mount-Image /ImageFile:\"" + bootWim + "\" /Index:1 /MountDir:\"" + mount + "\"", progress, 82, 88, "Đang mở boot.wim");
        bool saved = false;
        try
        {
            string sys = Path.Combine(mount, @"Windows\System32");
            // Deleting a file that is not there does not throw.
            File.Delete(Path.Combine(sys, "winpeshl.ini"));
            // Encoding.ASCII writes any non-ASCII character, such as one in TargetLabel, as '?'.
            File.WriteAllText(Path.Combine(sys, "startnet.cmd"), BuildPromoteScript(plan, image, created[1], created[0]), Encoding.ASCII);
            // saved is set only after a successful commit. Otherwise the finally block discards
            // the mount so boot.wim is not left mounted.
            Dism("/Unmount-Image /MountDir:\"" + mount + "\" /Commit", progress, 88, 99, "Đang lưu boot.wim");
            saved = true;
        }
        finally
        {
            int x;
            if (!saved) MainForm.RunCommand(MainForm.SysExe("dism.exe"), "/Unmount-Image /MountDir:\"" + mount + "\" /Discard", out x);
        }
        // This is a non-recursive delete, so the folder must be empty, which holds only after an
        // unmount.
        Directory.Delete(mount);
        progress.ReportProgress(100, plan.TestMode ? "Đã chuẩn bị xong (chạy thử: sẽ không khởi động vào bước cài đè)."
                                                   : "Đã chuẩn bị xong, khởi động lại để cài lại Windows.");
    }

    // Hẹn mục khởi động của bộ cài cho đúng lần khởi động tới. Chạy thử thì không bao giờ hẹn.
    public static void ArmReboot(WinReinstallPlan plan, WinProgress progress)
    {
        string dir = JobDir(plan.StagingDrive);
        string entry;
        if (!ReadRecord(dir).TryGetValue("Entry", out entry))
            throw new WinSetupException("stage", "Không thấy mục khởi động của bộ cài tạm. Hãy làm lại từ đầu.");
        // /bootsequence applies to the next boot only. Armed is recorded in test mode too, so
        // ReadJob reports the job as armed either way.
        if (!plan.TestMode) MainForm.Bcd("/bootsequence " + entry, true);
        AddRecord(dir, "Armed", "1");
        progress.ReportProgress(100, "Đã hẹn cài lại Windows ở lần khởi động tới.");
    }

    public static void CancelReinstall(string stagingDrive, WinProgress progress)
    {
        string dir = JobDir(stagingDrive);
        // The record is read before the job folder is deleted, since every later step depends on
        // it. A missing key just skips its step.
        Dictionary<string, string> rec = ReadRecord(dir);
        UnlockJob();
        progress.ReportProgress(10, "Đang xoá mục khởi động của bộ cài tạm...");
        string v;
        foreach (string key in new[] { "Entry", "Device" })
            if (rec.TryGetValue(key, out v)) MainForm.Bcd("/delete " + v + " /f", false);
        if (rec.ContainsKey("JobId") && rec.ContainsKey("Target")) File.Delete(TargetMarker(rec["Target"], rec["JobId"]));
        progress.ReportProgress(30, "Đang xoá bộ cài tạm...");
        if (Directory.Exists(dir)) Directory.Delete(dir, true);
        // From exists only when the staging partition was borrowed. The volume is removed last,
        // after its contents.
        if (rec.TryGetValue("From", out v))
        {
            progress.ReportProgress(60, "Đang trả lại dung lượng cho ổ " + v + "...");
            RemoveTempStagePartition(stagingDrive, v);
        }
        progress.ReportProgress(100, "Đã huỷ cài lại Windows.");
    }

    /// <summary>
    /// Scans fixed, ready drives for staged jobs. Errors on one drive are swallowed so the other
    /// drives are still listed.
    /// </summary>
    public static List<WinStagedJob> FindStagedJobs()
    {
        var list = new List<WinStagedJob>();
        foreach (DriveInfo d in DriveInfo.GetDrives())
        {
            try
            {
                if (d.DriveType != DriveType.Fixed || !d.IsReady) continue;
                WinStagedJob job = ReadJob(d.Name);
                if (job != null) list.Add(job);
            }
            catch { }
        }
        return list;
    }

    /// <summary>
    /// Returns null only when job.txt is missing. JobId may still be null if the record lacks it.
    /// </summary>
    internal static WinStagedJob ReadJob(string drive)
    {
        string dir = JobDir(drive);
        if (!File.Exists(Path.Combine(dir, RecordFile))) return null;
        Dictionary<string, string> rec = ReadRecord(dir);
        var job = new WinStagedJob { StagingDrive = NormalizeDrive(drive) };
        rec.TryGetValue("JobId", out job.JobId);
        job.Armed = rec.ContainsKey("Armed");
        string f = Path.Combine(dir, ResultFile);
        // Trimmed because the script writes OK, SAFE or FAIL with echo, which adds a line break.
        if (File.Exists(f)) job.Result = File.ReadAllText(f).Trim();
        f = Path.Combine(dir, LogFile);
        if (File.Exists(f)) job.LogText = File.ReadAllText(f);
        f = Path.Combine(dir, LockFile);
        if (File.Exists(f))
        {
            // The exclusive open fails while any handle holds the lock, including this process's
            // own jobLock.
            try { using (new FileStream(f, FileMode.Open, FileAccess.ReadWrite, FileShare.None)) { } }
            catch (IOException) { job.InUse = true; }
        }
        return job;
    }

    internal static string JobDir(string drive) { return NormalizeDrive(drive) + @"\" + JobDirName; }

    static string TargetMarker(string drive, string jobId) { return NormalizeDrive(drive) + @"\EasyWin_" + jobId + ".txt"; }

    internal static void WriteJob(string dir, WinReinstallPlan plan)
    {
        File.WriteAllText(Path.Combine(dir, RecordFile), "JobId=" + plan.JobId + "\r\nTarget=" + NormalizeDrive(plan.TargetDrive) + "\r\n" +
                          (plan.AutoStageFrom != null ? "From=" + NormalizeDrive(plan.AutoStageFrom) + "\r\n" : ""), Encoding.ASCII);
    }

    internal static void AddRecord(string dir, string key, string value)
    {
        File.AppendAllText(Path.Combine(dir, RecordFile), key + "=" + value + "\r\n", Encoding.ASCII);
    }

    /// <summary>
    /// Keys compare case-insensitively, and a later line overwrites an earlier one, so values
    /// appended by AddRecord win. Lines without '=', or starting with it, are ignored.
    /// </summary>
    static Dictionary<string, string> ReadRecord(string dir)
    {
        var rec = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        string f = Path.Combine(dir, RecordFile);
        if (File.Exists(f))
            foreach (string line in File.ReadAllLines(f))
            {
                int i = line.IndexOf('=');
                if (i > 0) rec[line.Substring(0, i).Trim()] = line.Substring(i + 1).Trim();
            }
        return rec;
    }

    // Giữ khoá ổ bộ cài khi app này còn làm việc với nó: app khác mở lên thấy InUse và để yên.
    static string OpenJob(string drive)
    {
        string dir = JobDir(drive);
        Directory.CreateDirectory(dir);
        UnlockJob();
        jobLock = new FileStream(Path.Combine(dir, LockFile), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
        return dir;
    }

    static void UnlockJob()
    {
        if (jobLock != null) jobLock.Dispose();
        jobLock = null;
    }

    // Bước cài đè, chạy trong WinPE. Cú pháp CMD, chỉ chữ không dấu (như WinApps.BuildInstallScript).
    // Mọi kiểm tra đứng trước lệnh định dạng: còn nghi ngờ thì ghi SAFE và khởi động lại vào Windows cũ.
    internal static string BuildPromoteScript(WinReinstallPlan plan, string image, string entry, string device)
    {
        // %TEMP% is on WinPE's RAM drive, so the diskpart script is never written to either volume
        // being changed.
        string dp = "\"%TEMP%\\easywin_dp.txt\"";
        // Split images also need /SWMFile; for example, install.swm gives the pattern
        // install*.swm.
        string img = "/ImageFile:\"%F%\\" + image + "\"" +
                     (image.EndsWith(".swm", StringComparison.OrdinalIgnoreCase) ? " /SWMFile:\"%F%\\" + WinSource.SplitBase(image) + "*.swm\"" : "") +
                     " /Index:" + plan.Image.Index;
        StringBuilder sb = new StringBuilder();
        sb.AppendLine("@echo off");
        sb.AppendLine("rem EasyWin: cai lai Windows tu bo cai da chuan bi san (startnet.cmd cua WinPE)");
        sb.AppendLine("title EasyWin - Dang cai lai Windows, vui long khong tat may");
        sb.AppendLine("wpeinit");
        sb.AppendLine("set \"S=\"");
        sb.AppendLine("set \"T=\"");
        sb.AppendLine("rem O bo cai: co ban ghi cua lan cai nay. O Windows: co tep danh dau.");
        // Letters A, B and X are not scanned. When several drives match, the last one wins.
        sb.AppendLine("for %%d in (C D E F G H I J K L M N O P Q R S T U V W Y Z) do (");
        // /x requires the whole line to equal JobId=<id>.
        sb.AppendLine("  findstr /x /c:\"JobId=" + plan.JobId + "\" \"%%d:\\" + JobDirName + "\\" + RecordFile + "\" >nul 2>&1 && set \"S=%%d:\"");
        sb.AppendLine("  if exist \"%%d:\\EasyWin_" + plan.JobId + ".txt\" set \"T=%%d:\"");
        sb.AppendLine(")");
        // Without S there is nowhere to log, so the script reboots quietly.
        sb.AppendLine("if not defined S goto :reboot");
        sb.AppendLine("set \"J=%S%\\" + JobDirName + "\"");
        sb.AppendLine("set \"F=%S%" + FilesPath + "\"");
        sb.AppendLine("set \"LOG=%J%\\" + LogFile + "\"");
        sb.AppendLine("call :log \"Bat dau cai lai Windows\"");
        sb.AppendLine("set \"MSG=Khong tim thay o Windows can cai lai\"");
        // Every check up to the format goes to :safe, which reports that nothing was changed.
        sb.AppendLine("if not defined T goto :safe");
        sb.AppendLine("set \"MSG=O %T% khong chua Windows\"");
        sb.AppendLine("if not exist \"%T%\\Windows\\System32\\\" goto :safe");
        sb.AppendLine("set \"MSG=Thieu tep tra loi\"");
        sb.AppendLine("if not exist \"%F%\\unattend.xml\" goto :safe");
        sb.AppendLine("set \"MSG=Bo cai bi thieu hoac hong\"");
        sb.AppendLine("dism /Get-ImageInfo " + img + " >>\"%LOG%\" 2>&1");
        sb.AppendLine("if errorlevel 1 goto :safe");
        sb.AppendLine("");
        Step(sb, "Dinh dang o %T%", "Khong dinh dang duoc o %T%",
             "> " + dp + " echo select volume %T:~0,1%",
             ">> " + dp + " echo format fs=ntfs label=\"" + plan.TargetLabel + "\" quick",
             "diskpart /s " + dp + " >>\"%LOG%\" 2>&1");
        Step(sb, "Bung bo cai vao o %T%", "Khong bung duoc bo cai", "dism /Apply-Image " + img + " /ApplyDir:%T%\\");
        if (plan.KeepDrivers)
        {
            sb.AppendLine("call :log \"Them lai driver cua may\"");
            sb.AppendLine("dism /Image:%T%\\ /Add-Driver /Driver:\"%F%\\drivers\" /Recurse >>\"%LOG%\" 2>&1");
            // A driver failure only logs a warning, and setup continues.
            sb.AppendLine("if errorlevel 1 call :log \"Canh bao: chua them lai duoc driver\"");
        }
        Step(sb, "Dat tep tra loi va ung dung", "Khong chep duoc tep tra loi",
             "mkdir \"%T%\\Windows\\Panther\" 2>nul",
             "copy /y \"%F%\\unattend.xml\" \"%T%\\Windows\\Panther\\unattend.xml\" >nul");
        // Apps are copied only when install.cmd exists, and a copy failure is not checked.
        sb.AppendLine("if exist \"%F%\\" + WinApps.DirName + "\\install.cmd\" xcopy /e /i /y /q \"%F%\\" + WinApps.DirName +
                      "\" \"%T%\\Windows\\Setup\\" + WinApps.DirName + "\" >nul");
        Step(sb, "Tao muc khoi dong", "Khong tao duoc muc khoi dong cho Windows moi", "bcdboot %T%\\Windows >>\"%LOG%\" 2>&1");
        // Ramdisk entries are removed only after bcdboot has succeeded. Errors here are logged but
        // not acted on.
        sb.AppendLine("bcdedit /delete " + entry + " /f >>\"%LOG%\" 2>&1");
        sb.AppendLine("bcdedit /delete " + device + " /f >>\"%LOG%\" 2>&1");
        sb.AppendLine("rd /s /q \"%F%\"");
        if (plan.AutoStageFrom != null)
        {
            sb.AppendLine("rem O bo cai muon tu o Windows: chuyen nhat ky sang o Windows, xoa o tam, noi o Windows ra");
            // The staging volume is about to be deleted, so the log and a JobId-only record move
            // to T. J and LOG are repointed so result.txt lands on T, where FindStagedJobs will
            // find it.
            sb.AppendLine("mkdir \"%T%\\" + JobDirName + "\" 2>nul");
            sb.AppendLine("copy /y \"%LOG%\" \"%T%\\" + JobDirName + "\\" + LogFile + "\" >nul");
            sb.AppendLine("> \"%T%\\" + JobDirName + "\\" + RecordFile + "\" echo JobId=" + plan.JobId);
            sb.AppendLine("set \"J=%T%\\" + JobDirName + "\"");
            sb.AppendLine("set \"LOG=%J%\\" + LogFile + "\"");
            sb.AppendLine("call :log \"Tra lai dung luong cho o %T%\"");
            sb.AppendLine("> " + dp + " echo select volume %S:~0,1%");
            sb.AppendLine(">> " + dp + " echo delete volume");
            sb.AppendLine(">> " + dp + " echo select volume %T:~0,1%");
            sb.AppendLine(">> " + dp + " echo extend");
            sb.AppendLine("diskpart /s " + dp + " >>\"%LOG%\" 2>&1");
            sb.AppendLine("if errorlevel 1 call :log \"Canh bao: chua tra lai duoc dung luong, hay gop lai bang Disk Management\"");
        }
        sb.AppendLine("call :log \"Da cai xong, khoi dong lai vao Windows moi\"");
        sb.AppendLine("> \"%J%\\" + ResultFile + "\" echo OK");
        sb.AppendLine("goto :reboot");
        sb.AppendLine("");
        sb.AppendLine(":safe");
        sb.AppendLine("call :log \"Dung lai, chua thay doi gi tren may: %MSG%\"");
        sb.AppendLine("> \"%J%\\" + ResultFile + "\" echo SAFE");
        sb.AppendLine("goto :reboot");
        sb.AppendLine("");
        // Unlike :safe, :fail does not reboot, so the message and the log path stay on screen.
        sb.AppendLine(":fail");
        sb.AppendLine("call :log \"LOI: %MSG%\"");
        sb.AppendLine("> \"%J%\\" + ResultFile + "\" echo FAIL");
        sb.AppendLine("echo   Cai lai Windows chua xong. Nhat ky: %LOG%");
        sb.AppendLine("exit /b 1");
        sb.AppendLine("");
        sb.AppendLine(":reboot");
        sb.AppendLine("wpeutil reboot");
        sb.AppendLine("exit");
        sb.AppendLine("");
        sb.AppendLine(":log");
        sb.AppendLine(">>\"%LOG%\" echo [%date% %time%] %~1");
        sb.AppendLine("echo   %~1");
        sb.AppendLine("exit /b 0");
        // Makes every line end in CRLF, including line breaks that came in as a bare LF.
        return sb.ToString().Replace("\r\n", "\n").Replace("\n", "\r\n");
    }

    // Một bước sau khi đã định dạng: ghi nhật ký, chạy lệnh, lỗi thì dừng với kết quả FAIL.
    static void Step(StringBuilder sb, string log, string msg, params string[] commands)
    {
        // Only the errorlevel of the last command is checked, e.g. diskpart's and not that of the
        // echo lines that build its script.
        sb.AppendLine("call :log \"" + log + "\"");
        sb.AppendLine("set \"MSG=" + msg + "\"");
        foreach (string c in commands) sb.AppendLine(c);
        sb.AppendLine("if errorlevel 1 goto :fail");
    }
}
}
