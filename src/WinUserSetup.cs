using System.Collections.Generic;

namespace EasyWin
{
    /// User settings for the first-boot (oobeSystem) pass.
    public class WinUserSetup
    {
        public string UserName = "Admin";
        /// <summary>
        /// An empty string means a blank password.
        /// </summary>
        public string Password = "";                  // "" = blank
        public string ComputerName;                   // optional
        public string TimeZone = "SE Asia Standard Time";
        public string UserLocale = "vi-VN";
        public string InputLocale = "0409:00000409";
        /// <summary>
        /// Null unless a caller sets it.
        /// </summary>
        public List<WinApp> Apps;
        public bool SkipOobe = true;
        public bool PreventDeviceEncryption = true;   // yes: don't lock target
    }

    /// The full fresh-install plan.
    public class WinInstallPlan
    {
        public WinSource Source;
        public WinImage Image;                        // chosen edition (or null)
        public string TargetDrive;                    // "C" (no colon)
        public bool FormatTarget = true;
        public string TargetLabel = "Windows";
        public string BootName;                       // BCD description
        public int TimeoutSeconds = 10;
        public bool MakeDefault = true;
        public string BcdStore;
        public string OfflineEsp;                     // explicit ESP for UEFI
        /// <summary>
        /// Each plan builds its own WinUserSetup, so changing one plan's settings never touches
        /// another plan's. The field is non-null unless it is reassigned.
        /// </summary>
        public WinUserSetup Setup = new WinUserSetup();
    }

    /// The in-place re-install plan: stage the image on a separate volume,
    /// then promote it onto the Windows drive.
    public class WinReinstallPlan
    {
        public WinSource Source;
        public WinImage Image;

        public string TargetDrive;                    // letter (no colon) Windows is presently on
        public string StagingDrive;                   // letter (no colon) the image staged on
        /// <summary>
        /// When this is null, no auto-staging is done. AutoStageBytes belongs with this volume.
        /// </summary>
        public string AutoStageFrom;                  // non-null = stage from this data volume
        public long AutoStageBytes;                   // data usage of the auto-stage volume
        public bool IsUefi;
        public string JobId;                          // id tying the job records together
        public bool TestMode;                         // proof runs: never reboot into the promote
        public bool KeepDrivers = true;               // keep target's third-party drivers

        public string TargetLabel = "Windows";
        public string BootName = "EasyWin - Cai lai Windows";
        /// <summary>
        /// As in WinInstallPlan, every plan starts with its own non-null settings object.
        /// </summary>
        public WinUserSetup Setup = new WinUserSetup();
    }

    /// A leftover staged-job row (from a broken run).
    public class WinStagedJob
    {
        public string StagingDrive;
        public string JobId;
        /// <summary>
        /// Only these four text values are used.
        /// </summary>
        public string Result;       /* pass / fail / unknown / more_processing_required */
        public string LogText;
        public bool Armed;
        public bool InUse;
    }
}
