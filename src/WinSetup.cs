using System;

namespace EasyWin
{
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
