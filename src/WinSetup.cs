using System;
using System.Collections.Generic;

namespace EasyWin
{
/// PLACEHOLDER (issue 6)
internal static partial class WinSetup
{
    public static string MachineArch() { throw new NotImplementedException(); }
    public static string ArchText(string arch) { throw new NotImplementedException(); }
    public static string NormalizeDrive(string d) { throw new NotImplementedException(); }
    public static List<WinImage> ParseImages(string xml) { throw new NotImplementedException(); }
    public static bool IsOsImage(WinImage im) { throw new NotImplementedException(); }
    public static WinSource OpenSource(string path, WinProgress progress) { throw new NotImplementedException(); }
    public static string ArchProblem(WinImage im, bool isUefi) { throw new NotImplementedException(); }
    public static long RequiredBytes(WinImage im) { throw new NotImplementedException(); }
    public static long StagingBytesNeeded(WinSource src, bool withBoot) { throw new NotImplementedException(); }
    public static string CheckUserName(string name) { throw new NotImplementedException(); }
    public static string BitLockerProblem(string drive) { throw new NotImplementedException(); }
}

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
    public string Code;
    public WinSetupException(string code, string message)
        : base(message)
    {
        Code = code;
    }
}
}
