using System;
using System.Collections.Generic;

namespace EasyWin
{
/// PLACEHOLDER (issue 7)
internal static partial class WinSetup
{
    public static void InstallToPartition(WinInstallPlan plan, WinProgress progress) { throw new NotImplementedException(); }
    public static void SetFirmwareBootNext() { throw new NotImplementedException(); }
    public static void RebootNow() { throw new NotImplementedException(); }
    public static int CleanBrokenWindowsEntries() { throw new NotImplementedException(); }
}
}
