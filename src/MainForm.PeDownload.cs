/*
 * Builds and drives the WinPE parts of a WinForms setup wizard: the download-source picker, a
 * spinner shown while a source is still being checked, and an optional rescue WinPE that is
 * installed before Windows. PlanWinPeAddon puts together the selected source state, the targets
 * from WinTargets, a download drive from PickPeDownloadDrive, and either a reusable WinPE drive or
 * a partition from PickRescueSource. UpdateWinPeNote uses that plan to grey out and auto-untick
 * the add-on checkbox, ValidateWinPeAddon stores the plan in winPeAddon, and RunWinPeAddon carries
 * it out. The checkbox handler and UpdateWinPeNote share winPeSetting, winPeAutoOff and
 * winPeUserOff, so ticks made by code are not taken as user choices. Spinner and StepBar are
 * self-painted controls used for the loading indicator and the step header.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Threading;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace EasyWin
{
    public partial class MainForm : Form
    {
        // ===== GIAO DIỆN =====
        internal static readonly Color Accent = Color.FromArgb(0x00, 0x67, 0xC0);
        internal static readonly Color TextMain = Glass.TextMain;
        internal static readonly Color TextSub = Glass.TextSub;
        static readonly Color TextOk = Color.FromArgb(0x0F, 0x7B, 0x0F);
        static readonly Color TextWarn = Color.FromArgb(0x9D, 0x5D, 0x00);
        static readonly Color TextErr = Color.FromArgb(0xC4, 0x2B, 0x1C);

        /// <summary>
        /// Step labels for the two wizards. The WinPE list matches StepBar's default steps.
        /// </summary>
        static readonly string[] WinPeSteps = { "Ổ đĩa", "Bản WinPE", "Cách vào WinPE", "Cài đặt" };
        static readonly string[] WinSteps = { "Bộ cài", "Nơi cài", "Thiết lập", "Xác nhận", "Cài đặt" };

        static readonly ManualResetEvent licReady = new ManualResetEvent(false);
        static readonly int[] WinAppColX = { 38, 158, 266, 374, 482 };

        /// <summary>
        /// Wraps a plain text entry so that a list or combo shows only that text through ToString.
        /// </summary>
        internal class StatusOnly
        {
            public readonly string Text;
            public StatusOnly(string text) { Text = text; }
            public override string ToString() { return Text; }
        }

        /// <summary>
        /// One file to copy: where it comes from, where it goes, and its size in bytes.
        /// </summary>
        class CopyItem
        {
            public string Source;
            public string Dest;
            public long Length;
        }

        /// <summary>
        /// Totals for a copy run: bytes to copy, extra bytes needed, number of skipped files, and
        /// the per-file items.
        /// </summary>
        class CopyPlan
        {
            public long CopyBytes;
            public long ExtraBytesNeeded;
            public int SkippedCount;
            public readonly List<CopyItem> Items = new List<CopyItem>();
        }

        internal class BcdBlock
        {
            public string Id;
            public string Text;
        }

        /// <summary>
        /// Entry in the Windows target combo. ToString returns Text, so the combo shows Text.
        /// WinTargets reads ShrinkSystem to decide whether staging space comes from the system
        /// drive.
        /// </summary>
        class WinDriveItem
        {
            public string Letter;
            public string Label;
            public string Text;
            public long Free;
            public long Total;
            public bool ShrinkSystem;
            public override string ToString() { return Text; }
        }

        /// <summary>
        /// Mirrors the Windows STORAGE_DEVICE_NUMBER structure. Sequential layout keeps the three
        /// ints in native order for marshalling.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        struct STORAGE_DEVICE_NUMBER { public int DeviceType; public int DeviceNumber; public int PartitionNumber; }

        /// <summary>
        /// Adds the download choice card (checked at start), the WinPE kind combo with its loader
        /// overlay, the retry button and the status line to the page.
        /// </summary>
        void BuildPeDownloadUi(Panel page)
        {
            rbPeDl = new ChoiceCard();
            rbPeDl.Glyph = "\uE896";
            rbPeDl.Title = "Tự tải về";
            rbPeDl.Description = "Strelec, Hiren's";
            rbPeDl.Location = new Point(20, 62);
            rbPeDl.Size = new Size(182, 62);
            rbPeDl.Checked = true;
            rbPeDl.CheckedChanged += SourceType_CheckedChanged;
            page.Controls.Add(rbPeDl);

            lblPeKindTitle = CreateFieldLabel(page, "Bản WinPE", 20, 138);
            cboPeKind = new GlassComboBox();
            cboPeKind.DropDownStyle = ComboBoxStyle.DropDownList;
            cboPeKind.Location = new Point(20, 160);
            cboPeKind.Size = new Size(466, 24);
            cboPeKind.SelectedIndexChanged += (s, e) =>
            {
                // peFilling is set while code refills the list, so those changes don't count as
                // user choices or trigger refreshes.
                if (peFilling) return;
                peKindTouched = true;
                UpdatePeStatus();
                UpdateNavState();
            };
            page.Controls.Add(cboPeKind);
            // The spinner and "loading" label sit on top of the combo, and UpdatePeStatus switches
            // between them and the combo.
            MakeLoader(page, cboPeKind, out peSpin, out lblPeLoading);

            btnPeRetry = CreateSecondaryButton("Thử lại", 494, 159, 90, 26);
            btnPeRetry.Click += (s, e) => CheckPeSources(true);
            page.Controls.Add(btnPeRetry);

            lblPeStatus = new Label();
            lblPeStatus.Location = new Point(20, 190);
            lblPeStatus.Size = new Size(564, 20);
            lblPeStatus.ForeColor = TextSub;
            page.Controls.Add(lblPeStatus);
        }

        void MakeLoader(Panel page, ComboBox anchor, out Spinner sp, out Label lbl)
        {
            sp = new Spinner();
            sp.ArcColor = Color.FromArgb(140, 140, 140);
            sp.Stroke = 2f;
            sp.Size = new Size(18, 18);
            sp.Visible = false;
            page.Controls.Add(sp);

            lbl = new Label();
            lbl.AutoSize = true;
            lbl.Text = "Đang tải dữ liệu";
            lbl.ForeColor = TextSub;
            lbl.BackColor = Color.Transparent;
            lbl.Visible = false;
            page.Controls.Add(lbl);

            PlaceLoader(anchor, sp, lbl);
        }

        /// <summary>
        /// Centres the spinner and label on the combo's middle row. For example, with Top 160,
        /// Height 24 and Left 20, mid is 172, the 18px spinner goes to (22,163), and the label
        /// starts at x 46.
        /// </summary>
        static void PlaceLoader(ComboBox anchor, Spinner sp, Label lbl)
        {
            int mid = anchor.Top + anchor.Height / 2;
            sp.Location = new Point(anchor.Left + 2, mid - sp.Height / 2);
            lbl.Location = new Point(sp.Right + 6, mid - lbl.PreferredHeight / 2);
        }

        /// <summary>
        /// A missing state, a check in progress, or a state whose CheckedAt is still MinValue
        /// (never finished a check) all count as still loading.
        /// </summary>
        static bool IsLoading(PeSourceState s)
        {
            return s == null || s.Checking || s.CheckedAt == DateTime.MinValue;
        }

        /// <summary>
        /// Shows the combo and status only when the download card is chosen and the source check is
        /// done; otherwise it shows the spinner. Retry appears only for a source with an error
        /// while no check is running.
        /// </summary>
        void UpdatePeStatus()
        {
            if (lblPeStatus == null) return;
            PeSourceState st = SelectedPe;
            bool download = rbPeDl.Checked;
            bool loading = IsLoading(st);
            cboPeKind.Visible = lblPeStatus.Visible = download && !loading;
            peSpin.Visible = lblPeLoading.Visible = download && loading;
            Color color;
            lblPeStatus.Text = PeStatusText(st, out color);
            lblPeStatus.ForeColor = color;
            btnPeRetry.Visible = download && st != null && st.Error != null && !AnyPeChecking;
            // Once the source is OK, the release's boot name overwrites whatever is in
            // txtBootName.
            if (download && st != null && st.Ok && txtBootName != null)
                txtBootName.Text = st.Release.BootName;
        }

        /// <summary>
        /// Chooses a fixed, ready NTFS drive that is not excluded and whose free space plus bytes
        /// already downloaded there covers SpaceNeeded. The first such drive that holds partial
        /// data wins; otherwise the one with the most free space wins. Example: need 10 GB, C: has
        /// 8 GB free with 3 GB partial, D: has 50 GB free with none, so C: is returned. Returns
        /// null if rel is null or no drive qualifies.
        /// </summary>
        static string PickPeDownloadDrive(PeRelease rel, params string[] exclude)
        {
            if (rel == null) return null;
            string best = null;
            string resume = null;
            long bestFree = 0;
            foreach (DriveInfo d in DriveInfo.GetDrives())
            {
                try
                {
                    if (d.DriveType != DriveType.Fixed || !d.IsReady ||
                        !d.DriveFormat.Equals("NTFS", StringComparison.OrdinalIgnoreCase)) continue;
                    // A drive Name such as "D:\" becomes "D:", the form used in the exclude list.
                    string letter = d.Name.Substring(0, 2).ToUpperInvariant();
                    bool skip = false;
                    foreach (string x in exclude)
                        if (x != null && letter.Equals(x, StringComparison.OrdinalIgnoreCase)) skip = true;
                    if (skip) continue;
                    long have = PeDownload.HaveBytes(rel, letter);
                    // Bytes already on the drive are added because that partial download is reused
                    // and needs no new space.
                    if (d.AvailableFreeSpace + have < PeDownload.SpaceNeeded(rel)) continue;
                    // Ưu tiên ổ đã có sẵn một phần tệp tải.
                    if (have > 0 && resume == null) resume = letter;
                    // The free-space pick also counts the resume drive, but resume takes priority
                    // at the return.
                    if (d.AvailableFreeSpace > bestFree)
                    {
                        bestFree = d.AvailableFreeSpace;
                        best = letter;
                    }
                }
                catch { }
            }
            return resume ?? best;
        }

        /// <summary>
        /// Checks that the selected source is ready, that the target drive's total size holds the
        /// ISO plus 256 MB, that a FAT target isn't given an ISO of 4000 MB or more, and that some
        /// other drive can hold the download. Each failure shows a message and returns false.
        /// Errors while reading the drive skip only the size and format checks.
        /// </summary>
        bool ValidatePeDownload(DriveItem drive)
        {
            PeSourceState st = SelectedPe;
            if (st == null || !st.Ok)
            {
                string msg = st != null && st.Error != null
                    ? "Nguồn tải " + PeDownload.KindName(st.Kind) + " đang lỗi:\n" + st.Error +
                      "\n\nHãy chọn bản còn lại, bấm \"Thử lại\", hoặc chọn \"File ISO\" nếu đã có sẵn."
                    : "Đang kiểm tra nguồn tải, vui lòng chờ vài giây rồi bấm lại.";
                MessageBox.Show(msg, "Chưa tải được", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                return false;
            }
            long need = st.Release.IsoSize + 256 * MB;
            try
            {
                DriveInfo di = new DriveInfo(drive.DriveLetter);
                if (di.TotalSize < need)
                {
                    MessageBox.Show("Ổ " + drive.DriveLetter + " quá nhỏ cho " + st.Release.Name +
                        " (cần khoảng " + FormatSize(need) + ").", "Ổ quá nhỏ",
                        MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                    return false;
                }
                if (IsFat(drive) && st.Release.IsoSize >= 4000 * MB)
                {
                    MessageBox.Show("Ổ " + drive.DriveLetter + " dùng FAT32 nên không chứa được tệp trên 4 GB của bản này. Hãy chọn ổ NTFS.",
                        "Không chép được", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                    return false;
                }
            }
            catch { }
            // The target letter is excluded, so the download must go to a different drive.
            if (PickPeDownloadDrive(st.Release, drive.DriveLetter) == null)
            {
                MessageBox.Show("Cần một ổ (khác ổ " + drive.DriveLetter + ") còn trống khoảng " +
                    FormatSize(PeDownload.SpaceNeeded(st.Release)) + " để tải " + st.Release.Name +
                    ". Hãy xoá bớt tệp rồi thử lại.", "Không đủ chỗ để tải",
                    MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Builds the add-on checkbox (ticked at start) and its WinPE kind combo, with a loader
        /// overlay like the download page.
        /// </summary>
        void BuildWinPeAddonUi(Panel page)
        {
            chkWinPe = new CheckBox();
            chkWinPe.Text = "Cài thêm WinPE cứu hộ";
            chkWinPe.Font = new Font("Segoe UI", 9f, FontStyle.Bold);
            chkWinPe.Location = new Point(20, 276);
            chkWinPe.Size = new Size(190, 22);
            chkWinPe.Checked = true;
            chkWinPe.CheckedChanged += (s, e) =>
            {
                // Ticks made through SetWinPeChecked set winPeSetting and are ignored here.
                if (winPeSetting) return;
                // A user tick while blocked is undone and marked as automatic, not user, so
                // UpdateWinPeNote can tick it again once the block clears. If the block came from
                // the source, the sources are checked again after the message.
                if (chkWinPe.Checked && winPeBlocked != null)
                {
                    SetWinPeChecked(false);
                    winPeUserOff = false;
                    winPeAutoOff = true;
                    bool bySource = winPeBlockedBySource;
                    MessageBox.Show(winPeBlocked, "Cài thêm WinPE cứu hộ", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
                    if (bySource) CheckPeSources(false);
                }
                else
                {
                    // Manual ticking records the user's choice; winPeUserOff stops UpdateWinPeNote
                    // from ticking it again.
                    winPeUserOff = !chkWinPe.Checked;
                }
                UpdateWinPeNote();
            };
            page.Controls.Add(chkWinPe);

            cboWinPeKind = new GlassComboBox();
            cboWinPeKind.DropDownStyle = ComboBoxStyle.DropDownList;
            cboWinPeKind.Location = new Point(214, 275);
            cboWinPeKind.Size = new Size(370, 24);
            cboWinPeKind.SelectedIndexChanged += (s, e) =>
            {
                if (peFilling) return;
                winPeKindTouched = true;
                UpdateWinPeNote();
            };
            page.Controls.Add(cboWinPeKind);
            MakeLoader(page, cboWinPeKind, out winPeSpin, out lblWinPeLoading);
        }

        /// <summary>
        /// Order matters: the layout is set first, then a source check starts, then the note
        /// reflects the current state.
        /// </summary>
        void PrepareWinPeAddonUi(bool reinstall)
        {
            if (chkWinPe == null) return;
            LayoutWinSetup();
            CheckPeSources(false);
            UpdateWinPeNote();
        }

        /// <summary>
        /// For a new install, target is the chosen letter and there is no stage. For a reinstall,
        /// target is null; a ShrinkSystem entry reserves WinStageNewGb GB plus 10 GB on the system
        /// drive, otherwise the chosen letter becomes the stage drive. If WinStageNewGb were 8, the
        /// reserve is 18 GB. With no selection, all outputs stay null or 0.
        /// </summary>
        void WinTargets(out string target, out string stage, out long reserveOnSystem)
        {
            WinDriveItem item = cboWinDrive.SelectedItem as WinDriveItem;
            target = null;
            stage = null;
            reserveOnSystem = 0;
            if (item == null) return;
            if (rbWinReinstall.Checked)
            {
                target = null;
                if (item.ShrinkSystem)
                {
                    reserveOnSystem = WinStageNewGb * GB + 10 * GB;
                    return;
                }
                stage = item.Letter;
                return;
            }
            target = item.Letter;
        }

        /// <summary>
        /// Skips unusable partitions, the target and stage letters, and partitions already carrying
        /// a WinPE label. On the system drive it subtracts the reserve before comparing with size,
        /// then keeps the highest Score, with the earlier one winning ties. Example: 40 GB
        /// available on the system drive, 18 GB reserve and a 10 GB size leave 22 GB, so it
        /// qualifies.
        /// </summary>
        static PartInfo PickRescueSource(IEnumerable<PartInfo> parts, long size, string target, string stage,
            long reserveOnSystem, out string why)
        {
            why = null;
            PartInfo best = null;
            int bestScore = int.MinValue;
            foreach (PartInfo p in parts)
            {
                if (!p.Usable) continue;
                if (p.Letter != null)
                {
                    // A null target or stage is compared as "", so it matches no letter.
                    if (p.Letter.Equals(target ?? "", StringComparison.OrdinalIgnoreCase)) continue;
                    if (p.Letter.Equals(stage ?? "", StringComparison.OrdinalIgnoreCase)) continue;
                }
                if (IsWinPeLabel(p.Label)) continue;
                long avail = p.Available - (p.IsSystemDrive ? reserveOnSystem : 0);
                if (avail < size) continue;
                int score = Score(p);
                if (score > bestScore)
                {
                    bestScore = score;
                    best = p;
                }
            }
            if (best == null)
                why = "Không còn đủ dung lượng để tạo ổ WINPE (cần " + (size / GB) + " GB trống).";
            return best;
        }

        /// <summary>
        /// Collects the PartInfo objects held in the Tag of each row of lvShrinkFrom. The list is
        /// empty if that list view isn't built yet or holds no tagged rows.
        /// </summary>
        List<PartInfo> ScannedParts()
        {
            var list = new List<PartInfo>();
            if (lvShrinkFrom != null)
            {
                foreach (ListViewItem it in lvShrinkFrom.Items)
                {
                    PartInfo p = it.Tag as PartInfo;
                    if (p != null) list.Add(p);
                }
            }
            return list;
        }

        /// <summary>
        /// Returns the existing WinPE drive only if it is neither the target nor the stage, is at
        /// least ISO size plus 256 MB, and is not FAT when the ISO is 4000 MB or more. These are
        /// the same limits ValidatePeDownload applies. Any error while reading the drive gives
        /// null.
        /// </summary>
        static string ReusableRescueDrive(PeRelease rel, string target, string stage)
        {
            string letter = FindExistingWinPeDrive();
            if (letter == null ||
                letter.Equals(target ?? "", StringComparison.OrdinalIgnoreCase) ||
                letter.Equals(stage ?? "", StringComparison.OrdinalIgnoreCase))
                return null;
            try
            {
                DriveInfo d = new DriveInfo(letter);
                if (d.TotalSize < rel.IsoSize + 256 * MB) return null;
                if (d.DriveFormat.StartsWith("FAT", StringComparison.OrdinalIgnoreCase) && rel.IsoSize >= 4000 * MB)
                    return null;
            }
            catch { return null; }
            return letter;
        }

        /// <summary>
        /// Builds the add-on plan or returns null with a reason in why. It first checks that the
        /// source is loaded and OK, then that a download drive exists, then prefers reusing an
        /// existing WinPE drive over carving out a new partition.
        /// </summary>
        WinPeAddon PlanWinPeAddon(out string why)
        {
            why = null;
            PeSourceState st = SelectedWinPe;
            // This is the same test as IsLoading.
            if (st == null || st.Checking || st.CheckedAt == DateTime.MinValue)
            {
                why = "Đang kiểm tra nguồn tải...";
                return null;
            }
            if (!st.Ok)
            {
                why = "Nguồn tải " + PeDownload.KindName(st.Kind) + " đang lỗi: " + st.Error;
                return null;
            }
            string target, stage;
            long reserve;
            WinTargets(out target, out stage, out reserve);
            WinPeAddon addon = new WinPeAddon();
            addon.Release = st.Release;
            addon.WinTarget = target;
            addon.StageDrive = stage;
            addon.ReserveOnSystem = reserve;
            addon.SizeBytes = PeDownload.PartGb(st.Release) * GB;
            // Only the Windows target is excluded from the download, not the stage drive.
            addon.DownloadDrive = PickPeDownloadDrive(st.Release, target);
            if (addon.DownloadDrive == null)
            {
                why = "Không còn đủ dung lượng để tải WinPE (cần " + FormatSize(PeDownload.SpaceNeeded(st.Release)) + " trống).";
                return null;
            }
            string reuse = ReusableRescueDrive(st.Release, target, stage);
            if (reuse != null)
            {
                addon.Note = "dùng lại ổ WinPE có sẵn (" + reuse + ")";
            }
            else
            {
                List<PartInfo> parts = ScannedParts();
                // Without a finished partition scan, the plan gives an optimistic note and leaves
                // the real space check to RunWinPeAddon, which scans again.
                if (parts.Count == 0 || scanningParts)
                {
                    addon.Note = "tạo ổ WINPE " + (addon.SizeBytes / GB) + " GB";
                }
                else
                {
                    PartInfo src = PickRescueSource(parts, addon.SizeBytes, target, stage, reserve, out why);
                    // PickRescueSource has already filled why when it returns null.
                    if (src == null) return null;
                    addon.Note = "tạo ổ WINPE " + (addon.SizeBytes / GB) + " GB từ " +
                        (src.IsUnallocated ? "vùng trống" : "ổ " + src.Letter);
                }
            }
            return addon;
        }

        /// <summary>
        /// try/finally clears winPeSetting even if a CheckedChanged handler throws, so later user
        /// ticks are still handled.
        /// </summary>
        void SetWinPeChecked(bool v)
        {
            winPeSetting = true;
            try { chkWinPe.Checked = v; }
            finally { winPeSetting = false; }
        }

        /// <summary>
        /// Refreshes the add-on controls: the spinner while loading, otherwise a check of whether a
        /// plan can be built. A source error replaces the plan's reason with a generic message.
        /// </summary>
        void UpdateWinPeNote()
        {
            if (chkWinPe == null) return;
            string why;
            PeSourceState st = SelectedWinPe;
            bool loading = IsLoading(st);
            cboWinPeKind.Visible = !loading;
            winPeSpin.Visible = lblWinPeLoading.Visible = loading;
            winPeBlocked = null;
            winPeBlockedBySource = false;
            if (!loading && PlanWinPeAddon(out why) == null)
            {
                // st is not null here, because loading would be true for a null state.
                winPeBlockedBySource = st.Error != null;
                winPeBlocked = winPeBlockedBySource ? "Nguồn WinPE đang bị lỗi, vui lòng thử lại sau." : why;
            }
            if (winPeBlocked != null)
            {
                // Only a tick that was set is removed automatically, and winPeAutoOff remembers
                // that it was the code, not the user, that removed it.
                if (chkWinPe.Checked)
                {
                    SetWinPeChecked(false);
                    winPeAutoOff = true;
                }
                chkWinPe.ForeColor = Color.FromArgb(160, 160, 160);
            }
            else
            {
                chkWinPe.ForeColor = TextMain;
                // The tick returns only if the code removed it and the user didn't.
                if (winPeAutoOff && !winPeUserOff) SetWinPeChecked(true);
                winPeAutoOff = false;
            }
            cboWinPeKind.Enabled = chkWinPe.Checked && winPeBlocked == null;
        }

        /// <summary>
        /// Clears winPeAddon first so no old plan survives. Returns true with no add-on when the
        /// box is unticked. When no plan is possible, it asks whether to drop WinPE and continue.
        /// </summary>
        bool ValidateWinPeAddon()
        {
            winPeAddon = null;
            if (chkWinPe == null || !chkWinPe.Checked) return true;
            string why;
            WinPeAddon addon = PlanWinPeAddon(out why);
            if (addon == null)
            {
                // While the chosen source is still being checked, the user is told to wait instead
                // of being offered to drop WinPE.
                if (AnyPeChecking && SelectedWinPe != null && SelectedWinPe.Checking)
                {
                    MessageBox.Show("Đang kiểm tra nguồn tải WinPE, vui lòng chờ vài giây rồi bấm lại.",
                        "Cài thêm WinPE", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
                    return false;
                }
                DialogResult r = MessageBox.Show("Chưa cài thêm WinPE cứu hộ được:\n" + why +
                    "\n\nBỏ WinPE và tiếp tục cài Windows?", "Cài thêm WinPE",
                    MessageBoxButtons.YesNo, MessageBoxIcon.Exclamation);
                if (r != DialogResult.Yes) return false;
                // This untick goes through the handler with winPeSetting false, so it is recorded
                // as the user's choice (winPeUserOff).
                chkWinPe.Checked = false;
                return true;
            }
            winPeAddon = addon;
            return true;
        }

        /// <summary>
        /// Reads the script's output lines: the text after the last "OK|" line is returned and the
        /// text after the last "ERR|" line is thrown. An error wins even if an OK line was also
        /// printed. Example: " OK| E: " returns "E:". With neither kind of line, it returns null.
        /// </summary>
        internal static string RunPsResult(string script)
        {
            string ok = null;
            string err = null;
            RunPowerShellLines(script, line =>
            {
                line = line.Trim();
                if (line.StartsWith("OK|"))
                {
                    ok = line.Substring(3).Trim();
                    return;
                }
                if (line.StartsWith("ERR|")) err = line.Substring(4).Trim();
            });
            if (err != null) throw new Exception(err);
            return ok;
        }

        /// <summary>
        /// Looks the letter up in a fast partition scan. A letter that isn't found is treated as
        /// being on the system disk.
        /// </summary>
        bool IsLetterOnSystemDisk(string letter)
        {
            foreach (PartInfo p in ScanPartitionsFast(systemDrive))
                if (p.Letter != null && p.Letter.Equals(letter, StringComparison.OrdinalIgnoreCase))
                    return p.OnSystemDisk;
            return true;
        }

        /// <summary>
        /// Progress bands: download 0–50 (with the cancel button shown), looking for space 51–52,
        /// partition creation 52–62, install 62–97, hiding 100. Failures after the download become
        /// a "winpe" WinSetupException whose message says Windows has not been installed yet.
        /// </summary>
        void RunWinPeAddon(WinPeAddon addon, WinProgress prog)
        {
            PeRelease rel = addon.Release;
            ShowWinDlCancel(true);
            string iso = PeDownload.Fetch(rel, PeDownload.DownloadDir(addon.DownloadDrive), prog, 0, 50);
            ShowWinDlCancel(false);
            string drive = null;
            try
            {
                prog(51, "Đang tìm chỗ cho ổ WINPE...", true);
                // ShowHiddenRescueScript runs before the reuse lookup, and any failure is ignored.
                try { RunPsResult(ShowHiddenRescueScript); } catch { }
                drive = ReusableRescueDrive(rel, addon.WinTarget, addon.StageDrive);
                if (drive != null)
                {
                    prog(52, "Dùng lại ổ WinPE có sẵn (" + drive + ").", true);
                }
                else
                {
                    string why;
                    // A full new partition scan is used here instead of the list view rows the
                    // plan was built from.
                    PartInfo src = PickRescueSource(ScanPartitions(systemDrive), addon.SizeBytes,
                        addon.WinTarget, addon.StageDrive, addon.ReserveOnSystem, out why);
                    if (src == null) throw new Exception(why);
                    // FAT32 is used only on UEFI with an ISO under 4000 MB; every other case uses
                    // NTFS.
                    string fs = isUefi && rel.IsoSize < 4000 * MB ? "FAT32" : "NTFS";
                    drive = CreatePartitionCore(new PrepareParams
                    {
                        Source = src,
                        SizeBytes = addon.SizeBytes,
                        Label = RescueLabel,
                        FileSystem = fs
                    }, ScaleProgress(prog, 52, 62));
                }
                bool onSystemDisk = IsLetterOnSystemDisk(drive);
                InstallParams ip = new InstallParams
                {
                    IsIso = true,
                    SourcePath = iso,
                    TargetDrive = drive,
                    TargetRoot = drive + "\\",
                    TargetOnSystemDisk = onSystemDisk,
                    IsF11Standalone = isUefi || !onSystemDisk,
                    AlsoDualBoot = true,
                    BootName = rel.BootName,
                    TimeoutSeconds = 5
                };
                RunWinPeInstall(ip, ScaleProgress(prog, 62, 97));
            }
            catch (OperationCanceledException)
            {
                // Cancellation is rethrown as is, so it isn't turned into a setup error.
                throw;
            }
            catch (Exception ex)
            {
                throw new WinSetupException("winpe", "Chưa cài được WinPE cứu hộ: " + ex.Message.Trim() +
                    "\nWindows chưa được cài, máy chưa bị xoá gì. Bỏ tick \"Cài thêm WinPE cứu hộ\" ở bước Thiết lập nếu muốn cài Windows trước.");
            }
            // This is reached only after a successful install, because every failure above throws,
            // so downloads are deleted only on success.
            PeDownload.DeleteDownloads(addon.DownloadDrive);
            addon.DriveUsed = drive;
            try
            {
                // The drive letter without its colon goes into HideDriveScript. A failure to hide
                // is reported in the final progress text and does not stop the setup.
                RunPsResult(HideDriveScript.Replace("__L__", drive.Substring(0, 1)));
                prog(100, "Đã cài WinPE cứu hộ và ẩn ổ " + drive + ".", true);
            }
            catch (Exception ex)
            {
                prog(100, "Đã cài WinPE cứu hộ (chưa ẩn được ổ " + drive + ": " + ex.Message + ").", true);
            }
        }

        /// <summary>
        /// On load it cleans broken entries first, then checks leftover jobs, then starts the
        /// partition scan.
        /// </summary>
        void MainForm_Load(object s, EventArgs e)
        {
            CleanBrokenWinEntries();
            CheckLeftoverWinJobs();
            StartPartitionScan();
        }

        void MainForm_FormClosed(object s, FormClosedEventArgs e)
        {
            DisposeWinSource();
        }
    }

    /// <summary>
    /// Spinner whose arc grows and shrinks while it rotates, repainted by a WinForms timer and
    /// timed by a stopwatch so the speed doesn't depend on how often ticks arrive.
    /// </summary>
    public class Spinner : Control
    {
        // Con quay: cung sáng chạy quanh tâm, dùng đồng hồ thật để tốc độ luôn đều.
        public Color ArcColor = MainForm.Accent;
        public float Stroke = 2.6f;
        readonly System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer();
        readonly System.Diagnostics.Stopwatch clock = System.Diagnostics.Stopwatch.StartNew();

        public Spinner()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.SupportsTransparentBackColor
                | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            SetStyle(ControlStyles.Selectable, false);
            BackColor = Color.Transparent;
            TabStop = false;
            timer.Interval = 33; // ~30 khung/giây
            timer.Tick += (s, e) => Invalidate();
        }

        /// <summary>
        /// The timer runs only while the control is visible, so hidden spinners don't keep
        /// repainting.
        /// </summary>
        protected override void OnVisibleChanged(EventArgs e)
        {
            base.OnVisibleChanged(e);
            timer.Enabled = Visible;
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing) timer.Dispose();
            base.Dispose(disposing);
        }

        /// <summary>
        /// phase repeats every 1500 ms. The sweep eases by cosine from 20° to 270° and back, and
        /// start turns 0.36° per ms (one turn a second) plus half a turn per phase. Example: at 750
        /// ms, phase is 0.5, sweep is 270 and start is 270 + 90.
        /// </summary>
        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            float pen = Stroke;
            // The rectangle is inset by the pen width so the stroke stays inside the control.
            RectangleF r = new RectangleF(pen, pen, Width - pen * 2f - 1f, Height - pen * 2f - 1f);
            double ms = clock.Elapsed.TotalMilliseconds;
            double phase = (ms % 1500.0) / 1500.0;
            float sweep = (float)(20 + 250 * (0.5 - 0.5 * Math.Cos(phase * 2 * Math.PI))); // 20°..270°
            float start = (float)(ms * 0.36 % 360 + phase * 180);
            // A faint full circle (alpha 40) is drawn under the moving arc as its track.
            using (Pen track = new Pen(Color.FromArgb(40, ArcColor), pen))
                g.DrawEllipse(track, r);
            using (Pen arc = new Pen(ArcColor, pen))
            {
                arc.StartCap = arc.EndCap = LineCap.Round;
                g.DrawArc(arc, r, start, sweep);
            }
        }
    }

    public class StepBar : Control
    {
        /// <summary>
        /// The fonts are static and shared by every StepBar, so they are never disposed.
        /// </summary>
        private static readonly Font NumFont = new Font("Segoe UI", 8.5f, FontStyle.Bold);
        private static readonly Font CheckFont = new Font("Segoe MDL2 Assets", 8.0f);
        private static readonly Font LabelFont = new Font("Segoe UI", 8.5f);
        private static readonly Font LabelFontBold = new Font("Segoe UI", 8.5f, FontStyle.Bold);

        private int current;
        private bool finished;
        private string[] steps = { "Ổ đĩa", "Bản WinPE", "Cách vào WinPE", "Cài đặt" };
        public string[] Steps
        {
            get { return steps; }
            // Null and the same array reference are ignored, so changing the current array in
            // place doesn't repaint.
            set { if (value != null && value != steps) { steps = value; Invalidate(); } }
        }

        public StepBar()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.SupportsTransparentBackColor
                | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            BackColor = Color.Transparent;
        }

        public int Current
        {
            get { return current; }
            set { current = value; Invalidate(); }
        }

        public bool Finished
        {
            get { return finished; }
            set { finished = value; Invalidate(); }
        }

        /// <summary>
        /// Each step gets an equal column with a 22px circle centred in it and a label below.
        /// Connectors run from 17px (radius 11 plus a 6px gap) past one centre to 17px before the
        /// next. Example: Width 400 with 4 steps gives colW 100, so segment 0 runs from x 67 to x
        /// 133.
        /// </summary>
        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            int n = Steps.Length;
            float colW = Width / (float)n;
            Color inactive = Color.FromArgb(70, 60, 70, 100);

            // Nối các bước bằng vạch, tô đậm phần đã qua.
            for (int seg = 0; seg < n - 1; seg++)
            {
                float x1 = colW * seg + colW / 2f + 11f + 6f;
                float x2 = colW * (seg + 1) + colW / 2f - 11f - 6f;
                // Every segment counts as done when Finished is set; otherwise only segments
                // before Current do.
                bool segDone = finished || seg < current;
                using (Pen link = new Pen(segDone ? MainForm.Accent : inactive, 2f))
                    g.DrawLine(link, x1, 11f, x2, 11f);
            }

            for (int i = 0; i < n; i++)
            {
                // Done steps show a check glyph on an accent circle, the current step shows its
                // number on an accent circle, and later steps get a light circle with a grey rim.
                bool done = finished || i < current;
                bool active = !finished && i == current;
                Rectangle circle = new Rectangle((int)(colW * i + colW / 2f - 11), 0, 22, 22);
                if (done || active)
                {
                    using (SolidBrush fill = new SolidBrush(MainForm.Accent))
                        g.FillEllipse(fill, circle);
                    if (done)
                        TextRenderer.DrawText(g, "\uE73E", CheckFont, circle, Color.White,
                            TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
                    else
                        TextRenderer.DrawText(g, (i + 1).ToString(), NumFont, circle, Color.White,
                            TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
                }
                else
                {
                    // Bước sau: hình tròn trắng, viền xám.
                    using (SolidBrush fill = new SolidBrush(Color.FromArgb(210, 255, 255, 255)))
                        g.FillEllipse(fill, circle);
                    using (Pen rim = new Pen(inactive, 1.5f))
                        g.DrawEllipse(rim, circle);
                    TextRenderer.DrawText(g, (i + 1).ToString(), NumFont, circle, Color.FromArgb(140, 140, 140),
                        TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
                }

                // The label takes the full column width at y 26, in bold for the current step and
                // grey for steps not reached yet.
                Rectangle labelBounds = new Rectangle((int)(colW * i), 26, (int)colW, 18);
                TextRenderer.DrawText(g, Steps[i], active ? LabelFontBold : LabelFont, labelBounds,
                    active ? MainForm.TextMain : (done ? MainForm.TextSub : Color.FromArgb(150, 150, 150)),
                    TextFormatFlags.HorizontalCenter);
            }
        }
    }
}
