using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using Microsoft.Win32;

namespace EasyWin
{
    // Lớp Windows của MainForm: BCD, ISO, sao chép, khởi động
    public partial class MainForm : Form
    {
        // GUID cố định của Windows: bootmgr, fwbootmgr, memdiag, ntldr, current, default, ramdiskoptions,
        // globalsettings, bootloadersettings, resumeloadersettings, dbgsettings, emssettings, badmemory,
        // hypervisorsettings, kerneldbgsettings, mục Windows Setup
        static readonly string[] WellKnownGuids =
        {
            "{9dea862c-5cdd-4e70-acc1-f32b344d4795}", "{a5a30fa2-3d06-4e9f-b5f4-a01df9d1fcba}",
            "{b2721d73-1db4-4c62-bf78-c548a880142d}", "{466f5a88-0af2-4f76-9038-095b170dc21c}",
            "{fa926493-6f1c-4193-a414-58f0b2456d1e}", "{1cae1eb7-a0df-4d4d-9851-4860e34ef535}",
            "{ae5534e0-a924-466c-b836-758539a3ee3a}", "{7ea2e1ac-2e61-4728-aaa3-896d9d0a9f0e}",
            "{6efb52bf-1766-41db-a6b3-0ee5eff72bd7}", "{1afa9c49-16ab-4a5c-901b-212802da9460}",
            "{4636856e-540f-4170-a130-a84776f4c654}", "{0ce4991b-e6b3-4b16-b23c-5e0d9250e5d9}",
            "{5189b25c-5558-4bf2-bca4-289b11bd29e2}", "{7ff607e0-4395-11db-b0de-0800200c9a66}",
            "{313e8eed-7098-4586-a9bf-309c61f8d449}", "{7619dcc9-fafe-11d9-b411-000476eba25f}"
        };

        const string MountIsoScript = @"
$ErrorActionPreference = 'Stop'
try {
  $iso = '__ISO__'
  $img = Get-DiskImage -ImagePath $iso
  if (-not $img.Attached) { $img = Mount-DiskImage -ImagePath $iso -PassThru; Write-Output 'MNT|1' }
  for ($i = 0; $i -lt 20; $i++) {
    $l = @($img | Get-Volume)[0].DriveLetter
    if ([int][char]$l -ge 65) { Write-Output ('OK|' + $l); break }
    Start-Sleep -Milliseconds 500
  }
} catch { Write-Output ('ERR|' + ($_.Exception.Message -replace '[\r\n]+', ' ')) }";

        internal static string Bcd(string args, bool throwOnError)
        {
            int exit;
            string o = RunCommand(SysExe("bcdedit.exe"), args, out exit);
            if (exit != 0 && throwOnError) throw new Exception(FirstLine(o));
            return o;
        }

        // Mỗi đối tượng của "bcdedit <args> /v": dòng tiêu đề, dòng gạch, rồi dòng đầu là mã định danh
        internal static List<BcdBlock> EnumBcd(string args)
        {
            var list = new List<BcdBlock>();
            foreach (string raw in Regex.Split(Bcd(args + " /v", false), @"\r?\n[ \t]*\r?\n"))
            {
                string text = raw.Trim();
                string[] lines = text.Split('\n');
                if (lines.Length < 3 || !lines[1].Trim().StartsWith("-")) continue;
                string id = ExtractGuid(lines[2]);
                if (id != null) list.Add(new BcdBlock { Id = id, Text = text });
            }
            return list;
        }

        internal static bool IsWellKnownId(string id)
        {
            return ExtractGuid(id) == null || Array.IndexOf(WellKnownGuids, id.ToLowerInvariant()) >= 0;
        }

        // Xoá loader ramdisk WinPE của ổ drive (null: mọi ổ) và thiết bị ramdisk của chúng khi không còn ai dùng
        internal static int RemoveRamdiskEntries(string drive)
        {
            int removed = 0;
            var devices = new List<string>();
            foreach (BcdBlock b in EnumBcd("/enum osloader"))
            {
                if (!IsWinPeRamdiskLoader(b)) continue;
                if (drive != null && b.Text.IndexOf("ramdisk=[" + drive + "]", IgnoreCase) < 0) continue;
                foreach (Match m in Regex.Matches(b.Text, @"ramdisk=\[[^\]]*\][^,\r\n]*,(\{[0-9a-fA-F-]{36}\})"))
                    if (!devices.Contains(m.Groups[1].Value)) devices.Add(m.Groups[1].Value);
                if (BcdDelete(b.Id)) removed++;
            }
            string rest = Bcd("/enum all /v", false);
            foreach (string dev in devices)
                if (Regex.Matches(rest, Regex.Escape(dev), RegexOptions.IgnoreCase).Count <= 1) BcdDelete(dev);
            return removed;
        }

        static bool BcdDelete(string id)
        {
            int x;
            RunCommand(SysExe("bcdedit.exe"), "/delete " + id + " /f", out x);
            return x == 0;
        }

        // Trình gỡ cài đặt: xoá các mục EasyWin đã ghi lại còn trong BCD
        internal static void DeleteRecordedEntries()
        {
            string cur = Bcd("/enum all", false);
            foreach (string g in RecordedGuids())
                if (cur.IndexOf(g, IgnoreCase) >= 0) BcdDelete(g);
            PruneStateFile();
        }

        internal static bool IsSecureBootEnabled()
        {
            try
            {
                using (RegistryKey k = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Control\SecureBoot\State"))
                    return k != null && Convert.ToInt32(k.GetValue("UEFISecureBootEnabled", 0)) == 1;
            }
            catch { return false; }
        }

        // Ổ "E:" của ISO đã nạp, null nếu không được. mounted = true khi chính lần này nạp ISO
        internal static string MountIso(string iso, out bool mounted)
        {
            bool mnt = false;
            string letter = null;
            RunPowerShellLines(MountIsoScript.Replace("__ISO__", iso.Replace("'", "''")), line =>
            {
                line = line.Trim();
                if (line == "MNT|1") mnt = true;
                else if (line.StartsWith("OK|")) letter = line.Substring(3).Trim();
            });
            mounted = mnt;
            return string.IsNullOrEmpty(letter) ? null : letter.Substring(0, 1).ToUpperInvariant() + ":";
        }

        internal static void DismountIso(string iso)
        {
            RunPowerShell("Dismount-DiskImage -ImagePath '" + iso.Replace("'", "''") + "' | Out-Null");
        }

        // Mọi tệp trong srcRoot (bỏ System Volume Information, thư mục $...); tệp đích cùng kích thước thì bỏ qua
        static CopyPlan BuildCopyPlan(string srcRoot, string targetRoot)
        {
            var plan = new CopyPlan();
            var files = new List<string>();
            FindFilesRec(srcRoot, "*", int.MaxValue, files);
            foreach (string f in files)
            {
                long len = new FileInfo(f).Length;
                string dest = Path.Combine(targetRoot, f.Substring(srcRoot.Length).TrimStart('\\', '/'));
                FileInfo old = new FileInfo(dest);
                if (old.Exists && old.Length == len) { plan.SkippedCount++; continue; }
                plan.Items.Add(new CopyItem { Source = f, Dest = dest, Length = len });
                plan.CopyBytes += len;
                plan.ExtraBytesNeeded += len - (old.Exists ? old.Length : 0);
            }
            return plan;
        }

        static void ExecuteCopyPlan(CopyPlan plan, WinProgress bg, int from, int to)
        {
            long done = 0;
            int last = -1;
            byte[] buf = new byte[4 * 1024 * 1024];
            foreach (CopyItem it in plan.Items)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(it.Dest));
                using (FileStream src = File.OpenRead(it.Source))
                using (FileStream dst = File.Create(it.Dest))
                {
                    int n;
                    while ((n = src.Read(buf, 0, buf.Length)) > 0)
                    {
                        dst.Write(buf, 0, n);
                        done += n;
                        int pct = from + (int)((to - from) * done / Math.Max(1, plan.CopyBytes));
                        if (pct == last) continue;
                        last = pct;
                        bg(pct, "Đang sao chép " + Path.GetFileName(it.Dest) + "...", false);
                    }
                }
            }
        }

        // Legacy BIOS: đánh dấu Active phân vùng của ổ (đĩa GPT không có cờ này: diskpart báo lỗi, bỏ qua)
        static void ActivatePartition(string drive)
        {
            string script = Path.Combine(Path.GetTempPath(), "easywin-active.txt");
            File.WriteAllText(script, "select volume=" + drive.Substring(0, 1) + "\r\nactive\r\n");
            try
            {
                int exit;
                RunCommand(SysExe("diskpart.exe"), "/s \"" + script + "\"", out exit);
            }
            finally { File.Delete(script); }
        }

        // Ổ drive hiện trong Boot Menu của máy với tên name: bản sao {bootmgr} trỏ tới \EFI\boot\bootx64.efi của ổ
        static void ConfigureUefiBootName(string drive, string name, WinProgress bg)
        {
            bg.ReportProgress(90, "Thêm \"" + name + "\" vào Menu Boot (Boot Option) của máy...");
            foreach (BcdBlock b in EnumBcd("/enum firmware"))
                if (!IsWellKnownId(b.Id) && b.Text.IndexOf("partition=" + drive, IgnoreCase) >= 0
                    && b.Text.IndexOf(@"\EFI\boot\bootx64.efi", IgnoreCase) >= 0)
                    BcdDelete(b.Id);   // mục cũ của chính ổ này

            string id = ExtractGuid(Bcd("/copy {bootmgr} /d \"" + name + "\"", true));
            if (id == null) throw new Exception("Không thể tạo mục Boot Option trong BCD");
            try
            {
                Bcd("/set " + id + " device partition=" + drive, true);
                Bcd("/set " + id + @" path ""\EFI\boot\bootx64.efi""", true);
                Bcd("/set {fwbootmgr} displayorder " + id + " /addlast", true);
            }
            catch
            {
                BcdDelete(id);
                throw;
            }
            RecordGuids(new List<string> { id });

            // BCD của chính ổ WinPE phải biết mục mới này
            try
            {
                RunPsResult(LinkBootmgrScript.Replace("__ID__", id).Replace("__FILE__", drive + @"\EFI\Microsoft\Boot\BCD"));
                bg.ReportProgress(94, "Đã thêm \"" + name + "\" vào Menu Boot.");
            }
            catch (Exception ex)
            {
                bg.ReportProgress(94, "Cảnh báo: chưa liên kết được BCD trên ổ " + drive + " (" + ex.Message + "). Mục \"" + name + "\" có thể không khởi động được.");
            }
        }
    }
}
