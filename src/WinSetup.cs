/*
 * Opens a Windows installation source, either an ISO file that gets mounted or an existing folder.
 * It finds the install image under sources, reads the XML metadata block stored inside the WIM/ESD
 * file and turns each IMAGE element into a WinImage, keeping only installable editions. Other
 * helpers check a chosen image and target against this machine: architecture, free space for
 * installing and staging, the account name and BitLocker status. Failures surface as
 * WinSetupException with a short code ("source" or "user"), and OpenSource disposes a partly built
 * source before rethrowing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;

namespace EasyWin
{
internal static partial class WinSetup
{
    /// Kiến trúc thật của máy: "amd64", "x86" hoặc "arm64" (cả khi app chạy 32-bit trên Windows 64-bit).
    public static string MachineArch()
    {
        // PROCESSOR_ARCHITEW6432 exists only for a 32-bit process on 64-bit Windows, so it is read
        // first to get the real machine architecture; the runtime's OSArchitecture enum name is
        // the last fallback.
        string a = Environment.GetEnvironmentVariable("PROCESSOR_ARCHITEW6432")
                   ?? Environment.GetEnvironmentVariable("PROCESSOR_ARCHITECTURE")
                   ?? RuntimeInformation.OSArchitecture.ToString();
        a = a.ToLowerInvariant();
        // Lowercasing turns "AMD64" or "ARM64" from the environment into the ids used everywhere;
        // the OSArchitecture fallback "X64" becomes "x64" and is mapped to "amd64" here.
        return a == "x64" ? "amd64" : a;
    }

    /// <summary>
    /// Unknown ids come back unchanged, so messages still show something readable.
    /// </summary>
    public static string ArchText(string arch)
    {
        switch (arch)
        {
            case "amd64": return "64-bit";
            case "x86": return "32-bit";
            case "arm64": return "ARM64";
            default: return arch;
        }
    }

    /// "e", "E:", "E:\" -> "E:"
    public static string NormalizeDrive(string d)
    {
        // Example: " e:\ " trims to "e:" and uppercases to "E:"; "e" gains a colon; null yields
        // "".
        d = (d ?? "").Trim().TrimEnd('\\');
        if (d.Length == 1 && char.IsLetter(d[0])) d += ":";
        return d.ToUpperInvariant();
    }

    /// Các ảnh trong phần XML của tệp WIM/ESD.
    public static List<WinImage> ParseImages(string xml)
    {
        XmlDocument doc = new XmlDocument();
        doc.LoadXml(xml);
        var list = new List<WinImage>();
        foreach (XmlNode n in doc.SelectNodes("/WIM/IMAGE"))
        {
            WinImage im = new WinImage();
            // TryParse leaves 0 when the attribute or node is missing (XmlText returns null) or
            // the text is not a number.
            int.TryParse(XmlText(n, "@INDEX"), out im.Index);
            im.Name = XmlText(n, "NAME");
            im.DisplayName = XmlText(n, "DISPLAYNAME");
            im.Description = XmlText(n, "DESCRIPTION");
            im.EditionId = XmlText(n, "WINDOWS/EDITIONID");
            string arch = XmlText(n, "WINDOWS/ARCH");
            // The numeric ARCH code is mapped onto the same ids MachineArch returns, so
            // ArchProblem can compare with ==; any other value, including null, is kept as is.
            im.Arch = arch == "0" ? "x86" : arch == "9" ? "amd64" : arch == "12" ? "arm64" : arch;
            int.TryParse(XmlText(n, "WINDOWS/VERSION/MAJOR"), out im.Major);
            int.TryParse(XmlText(n, "WINDOWS/VERSION/MINOR"), out im.Minor);
            int.TryParse(XmlText(n, "WINDOWS/VERSION/BUILD"), out im.Build);
            long.TryParse(XmlText(n, "TOTALBYTES"), out im.TotalBytes);
            im.Language = XmlText(n, "WINDOWS/LANGUAGES/DEFAULT");
            list.Add(im);
        }
        return list;
    }

    static string XmlText(XmlNode n, string path)
    {
        // The path is XPath relative to the IMAGE node, so "@INDEX" reads an attribute and
        // "WINDOWS/ARCH" a nested element.
        XmlNode c = n.SelectSingleNode(path);
        return c == null ? null : c.InnerText.Trim();
    }

    /// Một phiên bản Windows cài được (không phải ảnh WinPE / Windows Setup của boot.wim).
    public static bool IsOsImage(WinImage im)
    {
        // An image with no EditionId is rejected as well as WindowsPE.
        return !string.IsNullOrEmpty(im.EditionId) && !im.EditionId.Equals("WindowsPE", StringComparison.OrdinalIgnoreCase);
    }

    /// Mở bộ cài: tệp ISO (tự Mount) hoặc thư mục gốc của bộ cài.
    public static WinSource OpenSource(string path, WinProgress progress)
    {
        WinSource src = new WinSource();
        src.InputPath = path;
        try
        {
            string root = path;
            // Any path that is not an existing directory is treated as an ISO file to mount.
            if (!Directory.Exists(path))
            {
                progress.ReportProgress(0, "Đang nạp (Mount) file ISO...");
                // WeMounted is recorded on the source, and an empty drive string means mounting
                // failed.
                string drive = MainForm.MountIso(path, out src.WeMounted);
                if (string.IsNullOrEmpty(drive))
                    throw new WinSetupException("source", "Không mở được file ISO. Hãy kiểm tra file có bị hỏng không.");
                src.IsoPath = path;
                root = drive + "\\";
            }
            src.Root = root;
            string sources = Path.Combine(root, "sources");
            // The first file found wins, in the order wim, esd, swm.
            foreach (string name in new string[] { "install.wim", "install.esd", "install.swm" })
            {
                string f = Path.Combine(sources, name);
                if (File.Exists(f)) { src.ImagePath = f; break; }
            }
            if (src.ImagePath == null)
                throw new WinSetupException("source", "Đây không phải bộ cài Windows: không có sources\\install.wim (hoặc install.esd, install.swm). Hãy chọn file ISO Windows 10 hoặc 11.");
            src.IsSplit = src.ImagePath.EndsWith(".swm", StringComparison.OrdinalIgnoreCase);
            string boot = Path.Combine(sources, "boot.wim"), sdi = Path.Combine(Path.Combine(root, "boot"), "boot.sdi");
            if (File.Exists(boot)) src.BootWimPath = boot;
            if (File.Exists(sdi)) src.BootSdiPath = sdi;

            // Only the metadata XML is read, not the image contents; non-OS images are dropped
            // before the count check.
            foreach (WinImage im in ParseImages(ReadImageXml(src.ImagePath)))
                if (IsOsImage(im)) src.Images.Add(im);
            if (src.Images.Count == 0)
                throw new WinSetupException("source", "Bộ cài không có phiên bản Windows nào để cài.");
            return src;
        }
        catch
        {
            // Any failure, including a mount that succeeded before a later check failed, disposes
            // the partial source and rethrows the original exception.
            src.Dispose();
            throw;
        }
    }

    // Phần XML của tệp WIM/ESD, đọc qua phần đầu tệp như WinDownload.OpenRemote.
    static string ReadImageXml(string file)
    {
        using (BinaryReader r = new BinaryReader(File.OpenRead(file)))
        {
            // The fixed 208-byte header must be complete and start with the ASCII "MSWIM" tag.
            byte[] hdr = r.ReadBytes(208);
            if (hdr.Length < 208 || Encoding.ASCII.GetString(hdr, 0, 5) != "MSWIM")
                throw new WinSetupException("source", "Tệp " + Path.GetFileName(file) + " không phải ảnh cài đặt Windows (WIM/ESD).");
            // The XML size comes from bytes 72–79 with the top byte masked off, leaving 56 bits;
            // the XML offset comes from bytes 80–87.
            long size = BitConverter.ToInt64(hdr, 72) & 0x00FFFFFFFFFFFFFFL, offset = BitConverter.ToInt64(hdr, 80);
            // The size is limited to 16 MiB and must lie inside the file, which also keeps the
            // (int) cast below in range.
            if (size <= 0 || size > 16L << 20 || offset <= 0 || offset + size > r.BaseStream.Length)
                throw new WinSetupException("source", "Không đọc được thông tin bộ cài trong tệp " + Path.GetFileName(file) + ".");
            r.BaseStream.Position = offset;
            // The XML is UTF-16LE; a leading BOM and trailing NULs are stripped so LoadXml accepts
            // it.
            return Encoding.Unicode.GetString(r.ReadBytes((int)size)).TrimStart('\uFEFF').TrimEnd('\0');
        }
    }

    /// null, hoặc lý do máy này không chạy / không khởi động được bản Windows này.
    public static string ArchProblem(WinImage im, bool isUefi)
    {
        string m = MachineArch();
        if (im.Arch == m) return null;
        // A 32-bit image on a 64-bit machine is accepted only for legacy BIOS boot. Any other
        // mismatch, such as amd64 on arm64, gives "...máy 64-bit, máy này là ARM64."
        if (im.Arch == "x86" && m == "amd64")
            return isUefi ? "Máy khởi động kiểu UEFI 64-bit không khởi động được Windows 32-bit." : null;
        return "Bản này dành cho máy " + ArchText(im.Arch) + ", máy này là " + ArchText(m) + ".";
    }

    /// Dung lượng ổ cài cần: Windows sau khi bung, thêm chỗ cho pagefile/hiberfil và bản cập nhật.
    public static long RequiredBytes(WinImage im)
    {
        // Example: TotalBytes of 15 GiB plus 12 GiB is 27 GiB, so the 30 GiB floor applies; 20 GiB
        // gives 32 GiB.
        return Math.Max(30L << 30, im.TotalBytes + (12L << 30));
    }

    /// Dung lượng ổ chứa bộ cài tạm cần: bộ cài (cả phần còn phải tải), boot.wim/boot.sdi, thêm chỗ dự phòng.
    public static long StagingBytesNeeded(WinSource src, bool withBoot)
    {
        // The 3 GiB margin is always added; boot.wim and boot.sdi sizes count only when withBoot
        // is set and the files exist.
        long t = src.ImageFilesBytes() + (3L << 30);
        if (withBoot)
            foreach (string f in new string[] { src.BootWimPath, src.BootSdiPath })
                if (f != null && File.Exists(f)) t += new FileInfo(f).Length;
        return t;
    }

    // Tên trùng tài khoản/nhóm có sẵn của Windows, hoặc bị cấm (NONE).
    static readonly string[] ReservedUserNames = {
        "NONE", "ADMINISTRATOR", "GUEST", "DEFAULTACCOUNT", "WDAGUTILITYACCOUNT", "DEFAULTUSER0",
        "ADMINISTRATORS", "USERS", "GUESTS", "SYSTEM",
    };

    /// Tên tài khoản đã bỏ khoảng trắng hai đầu, hoặc WinSetupException nói lý do.
    public static string CheckUserName(string name)
    {
        string n = (name ?? "").Trim();
        string why = null;
        // The checks run in order, and only the first failing rule supplies the message.
        if (n.Length == 0) why = "Hãy nhập tên tài khoản.";
        else if (n.Length > 20) why = "Tên tài khoản dài tối đa 20 ký tự.";
        else if (n.IndexOfAny("\"/\\[]:;|=,+*?<>@%".ToCharArray()) >= 0 || n.Any(char.IsControl))
            why = "Tên tài khoản không được chứa các ký tự \" / \\ [ ] : ; | = , + * ? < > @ %";
        else if (n.Trim('.', ' ').Length == 0) why = "Tên tài khoản không được chỉ gồm dấu chấm hoặc khoảng trắng.";
        else if (n.EndsWith(".")) why = "Tên tài khoản không được kết thúc bằng dấu chấm.";
        else if (Array.IndexOf(ReservedUserNames, n.ToUpperInvariant()) >= 0)
            why = "\"" + n + "\" là tên dành riêng của Windows. Hãy chọn tên khác.";
        if (why != null) throw new WinSetupException("user", why);
        return n;
    }

    /// null, hoặc hướng dẫn tắt BitLocker khi ổ đang (hoặc còn đang) được mã hoá.
    public static string BitLockerProblem(string drive)
    {
        string d = NormalizeDrive(drive);
        // The script prints "BL|" plus VolumeStatus and silences errors, so a missing cmdlet or
        // volume just produces no match.
        string o = MainForm.RunPowerShell("$ErrorActionPreference = 'SilentlyContinue'\n" +
                                          "'BL|' + (Get-BitLockerVolume -MountPoint '" + d + "').VolumeStatus") ?? "";
        Match m = Regex.Match(o, @"BL\|(\w+)");
        // No match counts as no problem; any status other than FullyDecrypted, including one still
        // decrypting, returns the instructions.
        if (!m.Success || m.Groups[1].Value == "FullyDecrypted") return null;
        return "Ổ " + d + " đang được mã hoá BitLocker nên không cài được Windows. Hãy tắt BitLocker cho ổ " + d +
               ": mở Control Panel > BitLocker Drive Encryption (hoặc Settings > Privacy & security > Device encryption), " +
               "bấm Turn off BitLocker, chờ giải mã xong (có thể mất khá lâu) rồi làm lại.\n" +
               "Hoặc chạy lệnh sau trong Command Prompt (Admin): manage-bde -off " + d;
    }
}

/// <summary>
/// Filled by ParseImages; numeric fields stay 0 and strings null when the XML lacks them.
/// </summary>
public class WinImage
{
    public int Index;
    public string Name;
    public string DisplayName;
    public string Description;
    public string EditionId;
    public string Arch;
    public int Major;
    public int Minor;
    public int Build;
    public long TotalBytes;
    public string Language;

    public string Title
    {
        // Falls back to Name when DisplayName is null or empty.
        get { return !string.IsNullOrEmpty(DisplayName) ? DisplayName : Name; }
    }

    public override string ToString()
    {
        return Title;
    }
}

/// <summary>Lỗi kèm mã.</summary>
public class WinSetupException : Exception
{
    /// <summary>
    /// Holds "source" for problems with the installation media and "user" for an invalid account
    /// name.
    /// </summary>
    public string Code;
    public WinSetupException(string code, string message)
        : base(message)
    {
        Code = code;
    }
}
}
