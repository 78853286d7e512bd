using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Security;
using System.Text;
using System.Text.RegularExpressions;

namespace EasyWin
{
/// Cài Windows sang ổ khác; khởi động lại; dọn mục khởi động hỏng.
internal static partial class WinSetup
{
    /// <summary>
    /// __L__ and __LABEL__ are filled in before running. The output is one line, OK| or ERR| with
    /// the message's line breaks flattened.
    /// </summary>
    const string FormatScript = @"
try {
  $null = Format-Volume -DriveLetter '__L__' -FileSystem NTFS -NewFileSystemLabel '__LABEL__' -Confirm:$false -Force -ErrorAction Stop
  Write-Output 'OK|'
} catch { Write-Output ('ERR|' + ($_.Exception.Message -replace '[\r\n]+', ' ')) }";

    public static void InstallToPartition(WinInstallPlan plan, WinProgress progress)
    {
        string t = NormalizeDrive(plan.TargetDrive);
        // Refuses the drive the running Windows is on.
        if (t == NormalizeDrive(MainForm.GetSystemDrive()))
            throw new WinSetupException("target", "Không cài được vào ổ " + t + " vì Windows đang chạy trên ổ này. Hãy chọn ổ khác.");

        if (plan.FormatTarget)
        {
            progress.ReportProgress(1, "Đang định dạng ổ " + t + " (NTFS, tên \"" + plan.TargetLabel + "\")...");
            // Single quotes in the label are doubled because it sits inside a single-quoted
            // PowerShell string.
            MainForm.RunPsResult(FormatScript.Replace("__L__", t.Substring(0, 1)).Replace("__LABEL__", plan.TargetLabel.Replace("'", "''")));
        }

        progress.ReportProgress(3, "Đang bung " + plan.Image.Title + " vào ổ " + t + " (mất 10-30 phút, KHÔNG tắt máy)...");
        // For a split image, DISM also gets the base*.swm pattern from the same folder.
        string swm = plan.Source.IsSplit
            ? " /SWMFile:\"" + Path.Combine(Path.GetDirectoryName(plan.Source.ImagePath), WinSource.SplitBase(plan.Source.ImagePath) + "*.swm") + "\""
            : "";
        Dism("/Apply-Image /ImageFile:\"" + plan.Source.ImagePath + "\"" + swm + " /Index:" + plan.Image.Index + " /ApplyDir:" + t + "\\",
             progress, 3, 80, "Đang bung bộ cài");

        string win = t + "\\Windows";
        // Apps and the answer file are written into the applied Windows, using progress 80-94.
        PrepareFirstBoot(plan.Setup, plan.Image.Arch, Path.Combine(win, @"Setup\" + WinApps.DirName),
                         Path.Combine(win, @"Panther\unattend.xml"), progress, 80, 94);

        progress.ReportProgress(95, "Đang tạo mục khởi động \"" + plan.BootName + "\"...");
        // With an offline ESP, the boot files go there as UEFI. /d keeps the existing default
        // entry unless MakeDefault is set.
        string args = "\"" + win + "\"" + (plan.OfflineEsp != null ? " /s " + NormalizeDrive(plan.OfflineEsp) + " /f UEFI" : "") +
                      (plan.MakeDefault ? "" : " /d");
        int code;
        string o = MainForm.RunCommand(MainForm.SysExe("bcdboot.exe"), args, out code);
        if (code != 0) throw new WinSetupException("boot", "Đã bung xong Windows nhưng chưa tạo được mục khởi động: " + MainForm.FirstLine(o));
        string store = plan.BcdStore != null ? "/store \"" + plan.BcdStore + "\" " : "";
        // Every loader entry whose device line is exactly the target partition gets the chosen
        // name.
        foreach (MainForm.BcdBlock b in MainForm.EnumBcd(store + "/enum osloader"))
            if (Regex.IsMatch(b.Text, @"(?im)^device\s+partition=" + t + @"\s*$"))
                MainForm.Bcd(store + "/set " + b.Id + " description \"" + plan.BootName + "\"", false);
        MainForm.Bcd(store + "/timeout " + plan.TimeoutSeconds, false);
        progress.ReportProgress(100, "Đã cài xong Windows vào ổ " + t + ".");
    }

    // Lần khởi động tới đi qua Windows Boot Manager (UEFI); máy BIOS không cần làm gì.
    public static void SetFirmwareBootNext()
    {
        // Sets only a one-time boot sequence in the firmware.
        if (MainForm.IsSystemUefi()) MainForm.Bcd("/set {fwbootmgr} bootsequence {bootmgr}", true);
    }

    public static void RebootNow()
    {
        int code;
        string o = MainForm.RunCommand(MainForm.SysExe("shutdown.exe"), "/r /t 0", out code);
        if (code != 0) throw new WinSetupException("reboot", "Không khởi động lại được máy: " + MainForm.FirstLine(o));
    }

    // Xoá mục Windows trỏ tới ổ không còn Windows đó (ổ đã xoá: "unknown"; ổ còn nhưng mất tệp nạp).
    // Không đụng {current}, mục ramdisk/WinPE và mục well-known.
    public static int CleanBrokenWindowsEntries()
    {
        string current = null;
        // The last {current} block listed gives the running entry's id.
        foreach (MainForm.BcdBlock b in MainForm.EnumBcd("/enum {current}")) current = b.Id;
        int removed = 0;
        foreach (MainForm.BcdBlock b in MainForm.EnumBcd("/enum osloader"))
        {
            // Well-known entries and the running Windows are never deleted.
            if (MainForm.IsWellKnownId(b.Id) || b.Id.Equals(current, StringComparison.OrdinalIgnoreCase)) continue;
            Match dev = Regex.Match(b.Text, @"(?im)^device\s+(unknown|partition=([a-z]:))\s*$");
            Match path = Regex.Match(b.Text, @"(?im)^path\s+(.+?)\s*$");
            if (!dev.Success) continue;                                  // ramdisk, ổ không ký tự...
            // A drive letter whose root cannot be read is left alone.
            if (dev.Groups[2].Success && !Directory.Exists(dev.Groups[2].Value + "\\")) continue;   // ổ khoá (BitLocker): không đọc được, để nguyên
            // Gone means the device is "unknown", or the loader file is missing. An entry with no
            // path line is kept.
            bool gone = !dev.Groups[2].Success                           // "unknown": phân vùng đã mất
                        || (path.Success && !File.Exists(dev.Groups[2].Value + path.Groups[1].Value));
            if (!gone) continue;
            // A failed delete is skipped and not counted.
            try { MainForm.Bcd("/delete " + b.Id + " /f", true); removed++; }
            catch { }
        }
        return removed;
    }

    // Dùng chung cho cài sang ổ khác và cài lại: tải ứng dụng vào appsDir rồi viết tệp trả lời.
    static void PrepareFirstBoot(WinUserSetup setup, string arch, string appsDir, string answerFile,
                                 WinProgress progress, int from, int to)
    {
        bool apps = false;
        if (setup.Apps != null && setup.Apps.Count > 0)
        {
            // Each call gets its own temp folder. CleanTemp runs even when downloading throws.
            string tmp = Path.Combine(Path.GetTempPath(), WinApps.TempPrefix + Guid.NewGuid().ToString("N"));
            try
            {
                // Ứng dụng tải lỗi được WinApps.Download ghi vào nhật ký và bỏ khỏi install.cmd.
                apps = WinApps.Download(setup.Apps, tmp, progress, from, to, null).Count > 0;
                // Copied only when at least one app downloaded. The same flag decides whether
                // first-logon commands are written.
                if (apps) WinApps.CopyDir(tmp, appsDir);
            }
            finally { WinApps.CleanTemp(); }
        }
        Directory.CreateDirectory(Path.GetDirectoryName(answerFile));
        // Written as UTF-8 without a byte order mark. arch falls back to the machine's
        // architecture.
        File.WriteAllText(answerFile, BuildAnswerFile(setup, arch ?? MachineArch(), apps), new UTF8Encoding(false));
    }

    // Tệp trả lời cho lần khởi động đầu (specialize + oobeSystem), đặt ở Windows\Panther\unattend.xml.
    static string BuildAnswerFile(WinUserSetup s, string arch, bool apps)
    {
        StringBuilder sb = new StringBuilder();
        sb.AppendLine("<?xml version=\"1.0\" encoding=\"utf-8\"?>");
        sb.AppendLine("<unattend xmlns=\"urn:schemas-microsoft-com:unattend\">");
        // The specialize pass is emitted only when it has at least one setting.
        bool specialize = !string.IsNullOrEmpty(s.ComputerName) || s.PreventDeviceEncryption;
        if (specialize) sb.AppendLine("  <settings pass=\"specialize\">");
        if (!string.IsNullOrEmpty(s.ComputerName))
        {
            Component(sb, "Microsoft-Windows-Shell-Setup", arch);
            sb.AppendLine("      <ComputerName>" + X(s.ComputerName) + "</ComputerName>");
            sb.AppendLine("    </component>");
        }
        if (s.PreventDeviceEncryption)
        {
            Component(sb, "Microsoft-Windows-SecureStartup-FilterDriver", arch);
            sb.AppendLine("      <PreventDeviceEncryption>true</PreventDeviceEncryption>");
            sb.AppendLine("    </component>");
        }
        if (specialize) sb.AppendLine("  </settings>");
        sb.AppendLine("  <settings pass=\"oobeSystem\">");
        Component(sb, "Microsoft-Windows-International-Core", arch);
        sb.AppendLine("      <InputLocale>" + X(s.InputLocale) + "</InputLocale>");
        sb.AppendLine("      <UserLocale>" + X(s.UserLocale) + "</UserLocale>");
        sb.AppendLine("    </component>");
        Component(sb, "Microsoft-Windows-Shell-Setup", arch);
        string password = "<Password><Value>" + X(s.Password) + "</Value><PlainText>true</PlainText></Password>";
        // SkipOobe also turns on one automatic logon, hides the setup screens and creates a local
        // administrator with the same name and password.
        if (s.SkipOobe)
        {
            sb.AppendLine("      <AutoLogon>");
            sb.AppendLine("        <Enabled>true</Enabled>");
            sb.AppendLine("        <LogonCount>1</LogonCount>");
            sb.AppendLine("        <Username>" + X(s.UserName) + "</Username>");
            sb.AppendLine("        " + password);
            sb.AppendLine("      </AutoLogon>");
        }
        if (apps)
        {
            sb.AppendLine("      <FirstLogonCommands>");
            sb.AppendLine("        <SynchronousCommand wcm:action=\"add\">");
            sb.AppendLine("          <Order>1</Order>");
            sb.AppendLine("          <CommandLine>" + X(WinApps.FirstLogonCommand) + "</CommandLine>");
            sb.AppendLine("          <Description>EasyWin apps</Description>");
            sb.AppendLine("        </SynchronousCommand>");
            sb.AppendLine("      </FirstLogonCommands>");
        }
        if (s.SkipOobe)
        {
            sb.AppendLine("      <OOBE>");
            sb.AppendLine("        <HideEULAPage>true</HideEULAPage>");
            sb.AppendLine("        <HideOEMRegistrationScreen>true</HideOEMRegistrationScreen>");
            sb.AppendLine("        <HideOnlineAccountScreens>true</HideOnlineAccountScreens>");
            sb.AppendLine("        <HideWirelessSetupInOOBE>true</HideWirelessSetupInOOBE>");
            sb.AppendLine("        <ProtectYourPC>3</ProtectYourPC>");
            sb.AppendLine("      </OOBE>");
        }
        sb.AppendLine("      <TimeZone>" + X(s.TimeZone) + "</TimeZone>");
        if (s.SkipOobe)
        {
            sb.AppendLine("      <UserAccounts>");
            sb.AppendLine("        <LocalAccounts>");
            sb.AppendLine("          <LocalAccount wcm:action=\"add\">");
            sb.AppendLine("            <Name>" + X(s.UserName) + "</Name>");
            sb.AppendLine("            <DisplayName>" + X(s.UserName) + "</DisplayName>");
            sb.AppendLine("            <Group>Administrators</Group>");
            sb.AppendLine("            " + password);
            sb.AppendLine("          </LocalAccount>");
            sb.AppendLine("        </LocalAccounts>");
            sb.AppendLine("      </UserAccounts>");
        }
        sb.AppendLine("    </component>");
        sb.AppendLine("  </settings>");
        sb.AppendLine("</unattend>");
        return sb.ToString();
    }

    static void Component(StringBuilder sb, string name, string arch)
    {
        // wcm is declared on every component because FirstLogonCommands uses wcm:action.
        sb.AppendLine("    <component name=\"" + name + "\" processorArchitecture=\"" + arch + "\" publicKeyToken=\"31bf3856ad364e35\"" +
                      " language=\"neutral\" versionScope=\"nonSxS\" xmlns:wcm=\"http://schemas.microsoft.com/WMIConfig/2002/State\"" +
                      " xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\">");
    }

    /// <summary>
    /// A null value becomes an empty element. XML special characters are escaped.
    /// </summary>
    static string X(string s) { return SecurityElement.Escape(s ?? ""); }

    // Chạy DISM, đọc các dòng phần trăm ngay khi DISM in ra để báo tiến độ giữa from và to.
    static void Dism(string args, WinProgress progress, int from, int to, string what)
    {
        ProcessStartInfo si = new ProcessStartInfo(MainForm.SysExe("dism.exe"), args);
        si.UseShellExecute = false;
        si.RedirectStandardOutput = true;
        si.RedirectStandardError = true;
        si.CreateNoWindow = true;
        List<string> said = new List<string>();
        using (Process p = Process.Start(si))
        {
            // stderr is collected asynchronously so a full stderr pipe cannot stall the stdout
            // loop.
            p.ErrorDataReceived += (s, e) => { if (!string.IsNullOrWhiteSpace(e.Data)) lock (said) said.Add(e.Data.Trim()); };
            p.BeginErrorReadLine();
            string line;
            int last = -1;
            while ((line = p.StandardOutput.ReadLine()) != null)
            {
                // Accepts "45.0%" or "45,0%" and keeps only the integer part. A repeated
                // percentage is not reported again.
                Match m = Regex.Match(line, @"(\d{1,3})(?:[.,]\d+)?%");
                if (m.Success)
                {
                    int pct = Math.Min(100, int.Parse(m.Groups[1].Value));
                    // Maps DISM's 0-100 onto from..to. From 3 to 80 at 50%, that is 3 + 77 × 50 /
                    // 100 = 41.
                    if (pct != last) progress.ReportProgress(from + (to - from) * pct / 100, new MainForm.StatusOnly(what + "... " + pct + "%"));
                    last = pct;
                }
                else if (line.Trim().Length > 0) lock (said) said.Add(line.Trim());
            }
            // Called after stdout ends. Waiting without a timeout also lets the async stderr reads
            // finish.
            p.WaitForExit();
            if (p.ExitCode != 0)
            {
                string tail;
                // The last two non-progress lines become the error message.
                lock (said) tail = string.Join(" ", said.GetRange(Math.Max(0, said.Count - 2), Math.Min(2, said.Count)).ToArray());
                throw new WinSetupException("dism", what + " không thành công (DISM mã " + p.ExitCode + "): " + tail);
            }
        }
    }

    // Như MainForm.RunPsResult nhưng trả về toàn bộ đầu ra (các dòng EXT| của kịch bản xoá ổ), ERR| thành lỗi cho người dùng.
    static string Ps(string script)
    {
        string o = MainForm.RunPowerShell(script) ?? "";
        // Only the first ERR| line is used, up to the end of that line.
        Match m = Regex.Match(o, @"ERR\|(.*)");
        if (m.Success) throw new WinSetupException("disk", m.Groups[1].Value.Trim());
        return o;
    }
}
}
