/*
 * Holds MainForm's shared state and setup: page indices, size constants, PowerShell scripts for
 * BCD, partition and drive tasks, and fields for every page's controls. The constructor reads the
 * system drive, its disk number and the firmware type, then builds the UI, loads drives, looks for
 * an existing WinPE drive and shows the welcome page. Work that touches disks or the BCD waits for
 * the Shown event. InitializeComponent creates one panel per page index plus shared navigation
 * buttons, and wires the install BackgroundWorker to the handlers of the WinPE install flow. Most
 * scripts report their outcome as an OK| or ERR| line.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using System.Collections.Generic;

namespace EasyWin
{
    public partial class MainForm : Form
    {
        /// <summary>
        /// Indices into pages. PgWelcome through PgProgress belong to the WinPE wizard and PgWin*
        /// (6–10) to the Windows branch; PageCount must stay one above the highest index because
        /// pages is sized by it.
        /// </summary>
        const int PgWelcome = 0, PgChoose = 1, PgPartition = 2, PgSource = 3, PgBoot = 4, PgProgress = 5;

        /// <summary>
        /// Written with long operands so the products cannot overflow int; GB is 1,073,741,824.
        /// CreatePartitionScript uses its own 1MB the same way: the requested size is rounded down
        /// to whole MB, so 10 GB + 300 KB becomes 10240 MB. A new partition that gets no drive
        /// letter after 20 polls of 300 ms is removed again, so the space can be reused on a retry.
        /// </summary>
        const long GB = 1024L * 1024 * 1024, MB = 1024L * 1024;
        const int MinWinPeGb = 4, DefaultWinPeGb = 10;
        /// <summary>
        /// Used as the boot name when the user leaves it empty. FindF11Entries and RemoveF11Entries
        /// also search firmware entries for this text.
        /// </summary>
        const string WinPeLabel = "WinPE";
        const StringComparison IgnoreCase = StringComparison.OrdinalIgnoreCase;

        readonly string systemDrive;
        readonly int systemDiskNumber;
        /// <summary>
        /// Chooses between winload.efi and winload.exe for dual boot, and enables the UEFI-only
        /// steps and warnings during install.
        /// </summary>
        readonly bool isUefi;
        /// <summary>
        /// One state object per downloadable WinPE kind.
        /// </summary>
        readonly PeSourceState[] peSources = new PeSourceState[]
        {
            new PeSourceState { Kind = PeKind.Strelec },
            new PeSourceState { Kind = PeKind.Hirens }
        };
        string lastRecommendedDrive;
        string partPreselect;
        /// <summary>
        /// Static and volatile, so a value written on one thread is seen by readers on another.
        /// </summary>
        internal static volatile string EspFileSystem;
        bool isBusy;
        /// <summary>
        /// Win32 message that sets the grey placeholder text of a TextBox, sent through the
        /// SendMessage import with the text as lParam.
        /// </summary>
        const int EM_SETCUEBANNER = 0x1501;
        /// <summary>
        /// Object ID that FindF11Entries never returns and that LinkBootmgrScript copies. That
        /// script opens the BCD file named by __FILE__ through WMI. If object __ID__ already exists
        /// it prints "OK|exists", so reruns change nothing. Otherwise it creates the object, copies
        /// each element of the six handled element classes, counts the successful copies and
        /// rereads the new object before printing "OK|created n". Any failure becomes a single
        /// "ERR|" line with line breaks removed.
        /// </summary>
        const string WellKnownBootmgr = "{9dea862c-5cdd-4e70-acc1-f32b344d4795}";

        // Tạo mục Boot Manager riêng cho EasyWin trong BCD của chính ổ WinPE, sao chép từ Windows Boot Manager.
        // WMI BcdStore đọc/ghi BCD offline.
        const string LinkBootmgrScript = @"
try {
  $ErrorActionPreference = 'Stop'
  $id = '__ID__'
  function Call($obj, [string]$m, $a) {
    if ($a) { Invoke-CimMethod -InputObject $obj -MethodName $m -Arguments $a } else { Invoke-CimMethod -InputObject $obj -MethodName $m }
  }
  $os = Invoke-CimMethod -Namespace root/WMI -ClassName BcdStore -MethodName OpenStore -Arguments @{ File = '__FILE__' }
  if (-not $os.ReturnValue) { throw 'không mở được BCD trên ổ WinPE' }
  $store = $os.Store
  $chk = Call $store 'OpenObject' @{ Id = $id }
  if ($chk.ReturnValue) { Write-Output 'OK|exists'; return }
  $src = Call $store 'OpenObject' @{ Id = '{9dea862c-5cdd-4e70-acc1-f32b344d4795}' }
  if (-not $src.ReturnValue) { throw 'BCD trên ổ WinPE không có Windows Boot Manager' }
  $new = Call $store 'CreateObject' @{ Id = $id; Type = [uint32]0x10100002 }
  if (-not $new.ReturnValue) { throw 'không tạo được mục Boot Manager mới' }
  $dst = $new.Object
  $n = 0
  foreach ($e in @((Call $src.Object 'EnumerateElements' $null).Elements)) {
    $r = $null
    $t = [uint32]$e.Type
    switch ($e.CimClass.CimClassName) {
      'BcdStringElement'      { $r = Call $dst 'SetStringElement'      @{ Type = $t; String = $e.String } }
      'BcdObjectElement'      { $r = Call $dst 'SetObjectElement'      @{ Type = $t; Id = $e.Id } }
      'BcdObjectListElement'  { $r = Call $dst 'SetObjectListElement'  @{ Type = $t; Ids = [string[]]$e.Ids } }
      'BcdIntegerElement'     { $r = Call $dst 'SetIntegerElement'     @{ Type = $t; Integer = [uint64]$e.Integer } }
      'BcdIntegerListElement' { $r = Call $dst 'SetIntegerListElement' @{ Type = $t; Integers = [uint64[]]$e.Integers } }
      'BcdBooleanElement'     { $r = Call $dst 'SetBooleanElement'     @{ Type = $t; Boolean = [bool]$e.Boolean } }
    }
    if ($r -and $r.ReturnValue) { $n++ }
  }
  $ver = Call $store 'OpenObject' @{ Id = $id }
  if (-not $ver.ReturnValue) { throw 'đã tạo nhưng không đọc lại được mục mới' }
  Write-Output ('OK|created ' + $n)
} catch {
  Write-Output ('ERR|' + ($_.Exception.Message -replace '[\r\n]+', ' '))
}";

        // Mọi dòng đều tách bằng '|'.
        // F|<fs>             : định dạng phân vùng EFI trên đĩa chứa Windows
        // D|<disk#>|<size>
        // U|<disk#>|<vùng trống lớn nhất>|<pstyle>|<busType>|<số phân vùng chính>|<loại ổ>|<cùng đĩa Windows>
        // P|<letter>|<disk#>|<partNum>|<size>|<min>|<free>|<fs>|<pstyle>|<busType>|<số phân vùng chính>|<isSystem>|<loại ổ>|<cùng đĩa Windows>|<có Windows?>|<nhãn>
        const string ScanPartitionsScript = @"
$sys = $env:SystemDrive.Substring(0,1)
$sysDisk = -1
try { $sysDisk = (Get-Partition -DriveLetter $sys -ErrorAction Stop).DiskNumber } catch {}
# Định dạng phân vùng EFI của Windows: là NTFS nghĩa là firmware máy này đọc được NTFS => F11 chạy được trên ổ NTFS
try {
  $esp = @(Get-Partition -DiskNumber $sysDisk -ErrorAction Stop | Where-Object { ""$($_.GptType)"" -eq '{c12a7328-f81f-11d2-ba4b-00a0c93ec93b}' })[0]
  if ($esp) { Write-Output ('F|' + (Get-Volume -Partition $esp -ErrorAction Stop).FileSystem) }
} catch {}
$media = @{}
foreach ($pd in @(Get-PhysicalDisk -ErrorAction SilentlyContinue)) {
  $m = ""$($pd.MediaType)""
  if (""$($pd.BusType)"" -eq 'NVMe') { $m = 'NVMe' }
  $media[""$($pd.DeviceId)""] = $m
}
foreach ($d in @(Get-Disk -ErrorAction SilentlyContinue)) {
  if ($d.IsOffline -or $d.IsReadOnly -or ""$($d.PartitionStyle)"" -eq 'RAW') { continue }
  $mt = $media[""$($d.Number)""]
  if (-not $mt) { $mt = 'Unspecified' }
  if (""$($d.BusType)"" -eq 'NVMe') { $mt = 'NVMe' }
  $same = [int]($d.Number -eq $sysDisk)
  Write-Output ('D|{0}|{1}' -f $d.Number, $d.Size)
  $parts = @(Get-Partition -DiskNumber $d.Number -ErrorAction SilentlyContinue)
  $prim = @($parts | Where-Object { ""$($_.Type)"" -ne 'Logical' }).Count
  if ([uint64]$d.LargestFreeExtent -ge 4GB) {
    Write-Output ('U|{0}|{1}|{2}|{3}|{4}|{5}|{6}' -f $d.Number, $d.LargestFreeExtent, $d.PartitionStyle, $d.BusType, $prim, $mt, $same)
  }
  foreach ($p in $parts) {
    if ([int][char]$p.DriveLetter -lt 65) { continue }
    $v = Get-Volume -DriveLetter $p.DriveLetter -ErrorAction SilentlyContinue
    if (-not $v) { continue }
    $min = -1
    if (""$($v.FileSystem)"" -eq 'NTFS') { $min = -2 }  # -2: chưa tính, sẽ hỏi riêng (chạy song song)
    $isSys = [int](""$($p.DriveLetter)"" -eq $sys)
    $hasWin = 0
    if (-not $isSys -and (Test-Path -LiteralPath ""$($p.DriveLetter):\Windows\explorer.exe"")) { $hasWin = 1 }
    $lbl = ""$($v.FileSystemLabel)"" -replace '\|', '/'
    Write-Output ('P|{0}|{1}|{2}|{3}|{4}|{5}|{6}|{7}|{8}|{9}|{10}|{11}|{12}|{13}|{14}' -f $p.DriveLetter, $d.Number, $p.PartitionNumber, $p.Size, $min, $v.SizeRemaining, $v.FileSystem, $d.PartitionStyle, $d.BusType, $prim, $isSys, $mt, $same, $hasWin, $lbl)
  }
}";

        // Tự tạo phân vùng từ vùng chưa phân vùng HOẶC cắt bớt từ ổ đang có, định dạng rồi gán ký tự ổ.
        const string CreatePartitionScript = @"
$ErrorActionPreference = 'Stop'
$np = $null; $letter = $null
try {
  $dn = __DN__; $pn = __PN__; $want = [uint64]__WANT__; $mode = '__MODE__'
  $MB = [uint64]1MB
  $size = [uint64]([math]::Floor($want / $MB)) * $MB
  if ($mode -eq 'shrink') {
    $p = Get-Partition -DiskNumber $dn -PartitionNumber $pn
    $end = [uint64]$p.Offset + [uint64]$p.Size
    $next = Get-Partition -DiskNumber $dn | Where-Object { [uint64]$_.Offset -gt [uint64]$p.Offset } | Sort-Object Offset | Select-Object -First 1
    if ($next) { $limit = [uint64]$next.Offset } else { $limit = [uint64](Get-Disk -Number $dn).Size }
    $gap = [uint64]0
    if ($limit -gt $end) { $gap = $limit - $end }
    $need = $size + 16 * $MB
    if ($gap -lt $need) {
      $newSize = [uint64]([math]::Floor(([uint64]$p.Size - ($need - $gap)) / $MB)) * $MB
      Write-Output 'STEP|check'
      $sup =Get-PartitionSupportedSize -DiskNumber $dn -PartitionNumber $pn
      if ($newSize -lt ([uint64]$sup.SizeMin + 512 * $MB)) { throw 'Ổ nguồn không thể thu nhỏ thêm. Hãy chọn dung lượng nhỏ hơn hoặc chọn ổ khác.' }  # vd: tệp hệ thống nằm cuối ổ, Windows không dời được
      Write-Output 'STEP|shrink'
      Resize-Partition -DiskNumber $dn -PartitionNumber $pn -Size $newSize
      $p = Get-Partition -DiskNumber $dn -PartitionNumber $pn
      $end = [uint64]$p.Offset + [uint64]$p.Size
    }
    $off = [uint64]([math]::Ceiling($end / $MB)) * $MB
    Write-Output 'STEP|create'
    $np = New-Partition -DiskNumber $dn -Offset $off -Size $size
  } else {
    Write-Output 'STEP|create'
    $np = New-Partition -DiskNumber $dn -Size $size
  }
  Write-Output 'STEP|format'
  $null = $np | Format-Volume -FileSystem __FS__ -NewFileSystemLabel '__LABEL__' -Confirm:$false -Force
  Write-Output 'STEP|letter'
  $np | Add-PartitionAccessPath -AssignDriveLetter
  for ($i = 0; $i -lt 20 -and -not $letter; $i++) {
    $q = Get-Partition -DiskNumber $dn -PartitionNumber $np.PartitionNumber
    if ([int][char]$q.DriveLetter -ge 65) { $letter = $q.DriveLetter } else { Start-Sleep -Milliseconds 300 }
  }
  if (-not $letter) { throw 'Đã tạo ổ nhưng Windows không gán được ký tự ổ đĩa. Hãy mở Disk Management để gán thủ công.' }
  # Mã định danh ổ (không đổi khi đổi ký tự ổ) để trình gỡ cài đặt biết chính xác ổ nào do EasyWin tạo
  try {
    $peVol = @((Get-Partition -DiskNumber $dn -PartitionNumber $np.PartitionNumber).AccessPaths | Where-Object { $_ -like '\\?\Volume*' })[0]
    $srcVol = ''
    if ($mode -eq 'shrink') { $srcVol = @((Get-Partition -DiskNumber $dn -PartitionNumber $pn).AccessPaths | Where-Object { $_ -like '\\?\Volume*' })[0] }
    if ($peVol) { Write-Output ('VOL|' + $peVol + '|' + $srcVol) }
  } catch {}
  Write-Output ('OK|' + $letter)
} catch {
  $msg = $_.Exception.Message
  # Tạo ổ hỏng giữa chừng (chưa format / chưa có ký tự): xoá đi để trả lại vùng trống, lần sau làm lại được
  if ($np -and -not $letter) {
    try { Remove-Partition -DiskNumber $dn -PartitionNumber $np.PartitionNumber -Confirm:$false } catch {}
  }
  Write-Output ('ERR|' + ($msg -replace '[\r\n]+', ' '))
}";

        /// <summary>
        /// Prints a partition's smallest possible size, or MIN|-1 on failure. The -2 that
        /// ScanPartitionsScript prints for NTFS volumes means this value still has to be asked for
        /// separately. CreatePartitionScript applies the same limit when shrinking: with a 102400
        /// MB source, a 4 MB gap behind it and a 10240 MB request, it needs 10256 MB, so the source
        /// shrinks to 92148 MB. That size must be at least SizeMin + 512 MB, and the new partition
        /// starts at the next whole MB after the source.
        /// </summary>
        const string QueryShrinkScript = @"
try { $m = (Get-PartitionSupportedSize -DiskNumber __DN__ -PartitionNumber __PN__ -ErrorAction Stop).SizeMin; Write-Output ('MIN|' + $m) }
catch { Write-Output 'MIN|-1' }";

        /// <summary>
        /// ShowHiddenRescueScript looks for this label and also for "EasywinPE".
        /// </summary>
        const string RescueLabel = "WINPE";

        /// <summary>
        /// Gives a drive letter back to the first fixed volume that has no letter and is labelled
        /// WINPE or EasywinPE. The letter can appear late, so it polls up to 20 times at 300 ms
        /// (about 6 s) and then prints OK|letter. If there is no such volume or no letter shows up,
        /// nothing is printed.
        /// </summary>
        const string ShowHiddenRescueScript = @"
try {
  $v = @(Get-Volume | Where-Object { $_.DriveType -eq 'Fixed' -and -not $_.DriveLetter -and @('WINPE','EasywinPE') -contains $_.FileSystemLabel })[0]
  if ($v) {
    $p = Get-Partition -Volume $v
    $p | Add-PartitionAccessPath -AssignDriveLetter
    for ($i = 0; $i -lt 20; $i++) {
      $q = Get-Partition -DiskNumber $p.DiskNumber -PartitionNumber $p.PartitionNumber
      if ([int][char]$q.DriveLetter -ge 65) { Write-Output ('OK|' + $q.DriveLetter); break }
      Start-Sleep -Milliseconds 300
    }
  }
} catch { Write-Output ('ERR|' + ($_.Exception.Message -replace '[\r\n]+', ' ')) }";

        /// <summary>
        /// Hides the drive whose letter replaces __L__. On GPT partitions NoDefaultDriveLetter is
        /// set first so Windows does not assign a letter again automatically; a failure there is
        /// ignored. Then the letter's access path is removed, and a failure of that step prints
        /// ERR|.
        /// </summary>
        const string HideDriveScript = @"
try {
  $p = Get-Partition -DriveLetter '__L__'
  if ($p.GptType) { try { $p | Set-Partition -NoDefaultDriveLetter $true } catch {} }
  $p | Remove-PartitionAccessPath -AccessPath '__L__:\'
  Write-Output 'OK|'
} catch { Write-Output ('ERR|' + ($_.Exception.Message -replace '[\r\n]+', ' ')) }";

        ChoiceCard rbFolder, rbIso;
        TextBox txtSourcePath;
        Button btnBrowse;
        ComboBox cboWim;

        ComboBox cboDrives;
        Label lblDriveTitle, lblDriveHint;

        ChoiceCard rbModeF11, rbModeDualBoot, rbModeBoth;   // Ba ChoiceCard cho ba chế độ
        ChoiceCard recommendedMode;                          // Chế độ được gợi ý, rbModeF11 | rbModeDualBoot | rbModeBoth

        TextBox txtBootName;
        NumericUpDown numTimeout;
        Label lblTimeout;

        const int PgWinSource = 6, PgWinTarget = 7, PgWinSetup = 8, PgWinConfirm = 9, PgWinDrive = 10;
        const int PageCount = 11;
        const int WinRunNone = 0, WinRunInstall = 1, WinRunStage = 2;   // Việc đang làm trên trang tiến trình

        ProgressBar progressBar;
        Label lblProgressStatus, lblProgressPercent;
        Label lblRunIcon, lblRunTitle;
        Spinner runSpinner;
        Label lblResult;
        RichTextBox rtbLog;
        Button btnPrimary, btnClean;

        /// <summary>
        /// Runs WinPE installs, partition creation and Windows runs, which Worker_DoWork tells
        /// apart by argument type. partWorker only scans partitions.
        /// </summary>
        BackgroundWorker worker;
        /// <summary>
        /// One-shot timer: its Tick handler stops it first, so each start leads to a single
        /// ScanWimOptions call 400 ms later.
        /// </summary>
        System.Windows.Forms.Timer scanTimer;
        Panel[] pages;
        int currentPage = PgWelcome;
        StepBar stepBar;
        Button btnBack;
        Button btnRefreshParts;
        /// <summary>
        /// runIsPrepare, winBranch and partForWindows together pick the title of the error message
        /// after a run.
        /// </summary>
        bool runIsPrepare;
        bool runFailed;
        bool winBranch;

        bool choiceTouched;
        string createdDrive;
        /// <summary>
        /// When set and no source path is typed, the install skips copying and only configures
        /// booting.
        /// </summary>
        bool pendingSkipCopy;
        /// <summary>
        /// Also set to the new drive after a partition is created successfully.
        /// </summary>
        string existingWinPeDrive;   // Ổ WinPE đã cài từ trước

        // Tạo phân vùng mới trên ổ trống hoặc co bớt từ ổ NTFS đang có
        ChoiceCard rbCreateNew, rbUseExisting;
        ListView lvShrinkFrom;
        NumericUpDown numNewSize;
        Label lblPrepareInfo;
        BackgroundWorker partWorker;
        bool scanningParts;

        bool bootModeRefined;

        ChoiceCard rbGoWindows, rbGoWinPe;
        TextBox txtWinIso;
        Button btnWinBrowse;
        Label lblWinIsoInfo;
        ComboBox cboWinEdition;
        Label lblWinEditionHint;
        BackgroundWorker winOpenWorker;
        WinSource winSource;
        bool winOpening;
        ChoiceCard rbWinDl, rbWinIsoMode;
        Label lblWinIsoTitle, lblWinProductTitle, lblWinLangTitle;
        ComboBox cboWinProduct, cboWinLang;
        Button btnWinDlRetry;
        Label lblWinLangNote;
        WinSource winIsoSource;
        WinSource winDlSource;
        int winDlReq;
        bool winDlLoading;
        bool winFillingLang;
        string winDlDrive;
        Button btnWinDlCancel;
        ChoiceCard rbWinReinstall, rbWinOther;
        Label lblWinDriveTitle;
        ComboBox cboWinDrive;
        Label lblWinDriveHint;
        Button btnWinNewPart;
        bool winDriveOk;
        ListView lvWinDrive;
        Label lblWinPickHint;
        bool winFillingDriveList;
        CheckBox chkWinSkipOobe;
        TextBox txtWinUser;
        TextBox txtWinPass;
        CheckBox chkWinDrivers;
        Label lblWinDrvNote;
        Panel pnlWinSummary;
        /// <summary>
        /// Starts as an empty two-column table so it is never null.
        /// </summary>
        string[,] winSummaryRows = new string[0, 2];
        Panel pnlWinWarn;
        Label lblWinWarnTitle, lblWinWarnText;
        CheckBox chkWinBackedUp;
        Label lblWinAfter;
        /// <summary>
        /// Holds one of WinRunNone, WinRunInstall or WinRunStage; Worker_RunWorkerCompleted uses it
        /// to choose titles and messages.
        /// </summary>
        int winRunKind;
        WinReinstallPlan winStagedPlan;
        bool winArmed;
        /// <summary>
        /// When set, a finished partition creation goes to WinPartitionCreated instead of back to
        /// the WinPE source page.
        /// </summary>
        bool partForWindows;
        bool partForWinTarget;
        Label lblPartTitle, lblPartSub, lblPartSize, lblPartSizeNote;
        static string licEdition;
        static bool licOem;
        static bool licStarted;
        CheckBox chkWinApps;
        readonly List<CheckBox> chkWinAppItems = new List<CheckBox>();
        string winAppsBlocked;
        bool winAppsSetting;
        ChoiceCard rbPeDl;
        Label lblPeKindTitle;
        ComboBox cboPeKind;
        Label lblPeStatus;
        Button btnPeRetry;
        Spinner peSpin;
        Spinner winPeSpin;
        Label lblPeLoading;
        Label lblWinPeLoading;
        bool peKindTouched;
        bool winPeKindTouched;
        bool peFilling;
        CheckBox chkWinPe;
        ComboBox cboWinPeKind;
        WinPeAddon winPeAddon;
        string winPeBlocked;
        bool winPeUserOff;
        bool winPeAutoOff;
        bool winPeBlockedBySource;
        bool winPeSetting;

        public MainForm()
        {
            // systemDrive, systemDiskNumber and isUefi are readonly, so they are set here before
            // InitializeComponent builds the pages.
            systemDrive = GetSystemDrive();
            systemDiskNumber = GetPhysicalDiskNumber(systemDrive);
            isUefi = IsSystemUefi();
            InitializeComponent();
            Icon appIcon = AppAssets.LoadIcon();
            if (appIcon != null) Icon = appIcon;
            LoadDrives();
            // The existing WinPE drive is looked up before UpdateChooseCards runs.
            existingWinPeDrive = FindExistingWinPeDrive();
            UpdateChooseCards();
            ShowPage(PgWelcome);
            StartLicenseCheck();
            // Cleaning broken Windows entries, checking leftover jobs and scanning partitions wait
            // until the window is shown, so the form appears first.
            Shown += (s, e) =>
            {
                CleanBrokenWinEntries();
                CheckLeftoverWinJobs();
                StartPartitionScan();
            };
            // Releases the Windows source when the form closes.
            FormClosed += (s, e) => DisposeWinSource();
        }

        #region Xây giao diện

        /// <summary>
        /// Fixed 620×602 window. The welcome panel starts at y 76 and is taller so it also covers
        /// the step bar area; the other pages start at y 156. btnBack and btnClean are placed at
        /// the same spot. AcceptButton is null, so Enter does not press the primary button. While
        /// worker is busy, closing is refused with a message; otherwise ConfirmCloseWithStagedJob
        /// may still cancel the close.
        /// </summary>
        void InitializeComponent()
        {
            Text = "EasyWin";
            ClientSize = new Size(620, 602);
            StartPosition = FormStartPosition.CenterScreen;
            FormBorderStyle = FormBorderStyle.FixedSingle;
            MaximizeBox = false;
            Font = new Font("Segoe UI", 9F);
            BackColor = Color.FromArgb(243, 243, 243);

            GlassPanel header = new GlassPanel();
            header.Dock = DockStyle.Top;
            header.Height = 72;

            Label lblTitle = new Label();
            lblTitle.Text = "EasyWin";
            lblTitle.Font = new Font("Segoe UI", 15F, FontStyle.Bold);
            lblTitle.ForeColor = Glass.HeaderFore;
            lblTitle.Location = new Point(26, 12);
            lblTitle.AutoSize = true;

            Label lblSub = new Label();
            lblSub.Text = "Cài Windows & WinPE siêu đơn giản";
            lblSub.UseMnemonic = false;
            lblSub.ForeColor = Glass.HeaderSub;
            lblSub.Location = new Point(29, 40);
            lblSub.AutoSize = true;

            header.Controls.Add(lblTitle);
            header.Controls.Add(lblSub);
            Controls.Add(header);

            stepBar = new StepBar();
            stepBar.Location = new Point(28, 100);
            stepBar.Size = new Size(564, 44);
            Controls.Add(stepBar);

            pages = new Panel[PageCount];
            for (int i = 0; i < pages.Length; i++)
            {
                Panel page = new GlassPanel();
                if (i == PgWelcome)
                {
                    page.Location = new Point(8, 76);
                    page.Size = new Size(604, 456);
                }
                else
                {
                    page.Location = new Point(8, 156);
                    page.Size = new Size(604, 360);
                }
                pages[i] = page;
                Controls.Add(page);
            }

            BuildWelcomePage(pages[PgWelcome]);
            BuildChoosePage(pages[PgChoose]);
            BuildPartitionPage(pages[PgPartition]);
            BuildSourcePage(pages[PgSource]);
            BuildBootPage(pages[PgBoot]);
            BuildProgressPage(pages[PgProgress]);
            BuildWinPages();

            Glass.ApplyBackground(this, 72, 544);
            btnBack = CreateSecondaryButton("‹ Quay lại", 28, 556, 110, 34);
            btnBack.Click += new EventHandler(BtnBack_Click);
            btnClean = CreateSecondaryButton("Dọn dẹp Menu Boot", 28, 556, 170, 34);
            ((GlassButton)btnClean).Glyph = "\uE74D";
            btnClean.Click += new EventHandler(BtnRemove_Click);
            btnRefreshParts = CreateSecondaryButton("Phân tích lại", 312, 556, 120, 34);
            btnRefreshParts.Click += (s, e) => StartPartitionScan();
            btnPrimary = new GlassButton { Primary = true };
            btnPrimary.Font = new Font("Segoe UI", 9.5F, FontStyle.Bold);
            btnPrimary.Size = new Size(152, 34);
            btnPrimary.Location = new Point(440, 556);
            btnPrimary.Click += new EventHandler(BtnPrimary_Click);
            btnPrimary.EnabledChanged += new EventHandler(PrimaryButton_EnabledChanged);
            Controls.Add(btnBack);
            Controls.Add(btnClean);
            Controls.Add(btnRefreshParts);
            Controls.Add(btnPrimary);
            AcceptButton = null;

            partWorker = new BackgroundWorker();
            partWorker.DoWork += (s, e) => { e.Result = ScanPartitionsFast((string)e.Argument); };
            partWorker.RunWorkerCompleted += PartWorker_RunWorkerCompleted;

            worker = new BackgroundWorker();
            worker.WorkerReportsProgress = true;
            worker.DoWork += new DoWorkEventHandler(Worker_DoWork);
            worker.ProgressChanged += new ProgressChangedEventHandler(Worker_ProgressChanged);
            worker.RunWorkerCompleted += new RunWorkerCompletedEventHandler(Worker_RunWorkerCompleted);
            FormClosing += (s, e) => {
                if (!worker.IsBusy)
                {
                    if (!ConfirmCloseWithStagedJob()) e.Cancel = true;
                    return;
                }
                e.Cancel = true;
                MessageBox.Show(lblRunTitle.Text.TrimEnd('.') + ", vui lòng chờ xong rồi hãy đóng.",
                    "EasyWin", MessageBoxButtons.OK, MessageBoxIcon.Information);
            };

            scanTimer = new System.Windows.Forms.Timer();
            scanTimer.Interval = 400;
            scanTimer.Tick += (s, e) => { scanTimer.Stop(); ScanWimOptions(); };
        }

        /// <summary>
        /// Adds a bold title and a one-line subtitle at fixed positions. The subtitle label is
        /// returned so callers can change its text later, and AutoEllipsis shortens text wider than
        /// 564 px.
        /// </summary>
        static Label CreatePageTitle(Panel page, string title, string sub)
        {
            Label lblTitle = new Label();
            lblTitle.Text = title;
            lblTitle.Font = new Font("Segoe UI", 13F, FontStyle.Bold);
            lblTitle.ForeColor = TextMain;
            lblTitle.Location = new Point(18, 0);
            lblTitle.AutoSize = true;
            page.Controls.Add(lblTitle);

            Label lblSub = new Label();
            lblSub.Text = sub;
            lblSub.ForeColor = TextSub;
            lblSub.Location = new Point(20, 30);
            lblSub.Size = new Size(564, 20);
            lblSub.AutoEllipsis = true;
            page.Controls.Add(lblSub);
            return lblSub;
        }

        /// <summary>
        /// Adds a bold label at the given position to the page and returns it.
        /// </summary>
        static Label CreateFieldLabel(Panel page, string text, int x, int y)
        {
            Label lbl = new Label();
            lbl.Text = text;
            lbl.Font = new Font("Segoe UI", 9F, FontStyle.Bold);
            lbl.ForeColor = TextMain;
            lbl.Location = new Point(x, y);
            lbl.AutoSize = true;
            page.Controls.Add(lbl);
            return lbl;
        }
        #endregion

        #region API không quản lý

        /// <summary>
        /// String overload with the Unicode character set, matching EM_SETCUEBANNER, whose lParam
        /// is a text pointer.
        /// </summary>
        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        static extern IntPtr SendMessage(IntPtr hWnd, int msg, IntPtr wParam, string lParam);

        /// <summary>
        /// SetLastError is on, so Marshal.GetLastWin32Error holds the reason after a failed call.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Auto)]
        static extern IntPtr CreateFile(string lpFileName, uint dwDesiredAccess, uint dwShareMode,
            IntPtr lpSecurityAttributes, uint dwCreationDisposition, uint dwFlagsAndAttributes,
            IntPtr hTemplateFile);

        [DllImport("kernel32.dll", SetLastError = true)]
        static extern bool DeviceIoControl(IntPtr hDevice, uint dwIoControlCode,
            IntPtr lpInBuffer, uint nInBufferSize,
            IntPtr lpOutBuffer, uint nOutBufferSize,
            out uint lpBytesReturned, IntPtr lpOverlapped);

        [DllImport("kernel32.dll", SetLastError = true)]
        static extern bool CloseHandle(IntPtr hObject);

        /// <summary>
        /// Writes the firmware type into its ref argument and returns false on failure.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true)]
        static extern bool GetFirmwareType(ref int FirmwareType);
        #endregion
    }
}
