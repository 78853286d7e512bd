using System;
using System.Collections.Generic;

namespace EasyWin
{
/// PLACEHOLDER (issue 8)
internal static partial class WinSetup
{
    public static string CreateTempStagePartition(string fromDrive, long bytes, WinProgress progress) { throw new NotImplementedException(); }
    public static void RemoveTempStagePartition(string stagingDrive, string fromDrive) { throw new NotImplementedException(); }
    public static void StageReinstall(WinReinstallPlan plan, WinProgress progress) { throw new NotImplementedException(); }
    public static void ArmReboot(WinReinstallPlan plan, WinProgress progress) { throw new NotImplementedException(); }
    public static void CancelReinstall(string stagingDrive, WinProgress progress) { throw new NotImplementedException(); }
    public static List<WinStagedJob> FindStagedJobs() { throw new NotImplementedException(); }
}
}
