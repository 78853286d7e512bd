using System;
using System.IO;
using System.Text;
using System.Windows.Forms;
using System.Drawing;
using System.Collections.Generic;

namespace EasyWin
{
    public partial class MainForm : Form
    {
        internal void ApplyDiskGroups(ListView lv, Func<ListViewItem, PartInfo> partOf)
        {
            // The disk list always comes from lvShrinkFrom, whatever lv is passed. An item in lv
            // whose partition is on a disk not present there falls into the "other" group.
            var all = new List<PartInfo>();
            foreach (ListViewItem it in lvShrinkFrom.Items)
            {
                var pp = it.Tag as PartInfo;
                if (pp != null) all.Add(pp);
            }
            var disks = new List<int>();
            foreach (var p in all) if (!disks.Contains(p.DiskNumber)) disks.Add(p.DiskNumber);
            // O he thong luon la "Oc cung 1"
            disks.Sort(delegate(int a, int b) {
                bool sa = all.Exists(q => q.DiskNumber == a && q.OnSystemDisk);
                bool sb = all.Exists(q => q.DiskNumber == b && q.OnSystemDisk);
                if (sa != sb) return sa ? -1 : 1;
                return a.CompareTo(b);
            });

            lv.Groups.Clear();
            var map = new Dictionary<int, ListViewGroup>();
            for (int i = 0; i < disks.Count; i++)
            {
                // The number in the title is the disk's position after sorting, not its
                // DiskNumber. For example, with system disk 2 and disk 0, disk 2 becomes "Ổ cứng
                // 1" and disk 0 becomes "Ổ cứng 2".
                var grp = new ListViewGroup(DiskTitle(disks[i], i + 1, all));
                lv.Groups.Add(grp);
                map[disks[i]] = grp;
            }
            ListViewGroup other = null;
            foreach (ListViewItem it in lv.Items)
            {
                var pp = partOf(it);
                ListViewGroup g;
                // Items with no PartInfo, or with a disk that has no group, share one fallback
                // group.
                if (pp == null || !map.TryGetValue(pp.DiskNumber, out g))
                {
                    // The fallback group is created at most once, only when first needed, and sits
                    // after all disk groups.
                    if (other == null) { other = new ListViewGroup("Ổ khác"); lv.Groups.Add(other); }
                    g = other;
                }
                it.Group = g;
            }
        }

        static string DiskTitle(int disk, int n, List<PartInfo> all)
        {
            PartInfo any = null;
            long size = 0;
            var letters = new List<string>();
            foreach (var p in all)
            {
                if (p.DiskNumber != disk) continue;
                if (any == null) any = p;
                // The size is taken from the last partition on the disk that reports a positive
                // DiskSize.
                if (p.DiskSize > 0) size = p.DiskSize;
                // Unallocated space and duplicate letters are not counted, and only two or more
                // letters are listed in the title.
                if (!p.IsUnallocated && p.Letter != null && !letters.Contains(p.Letter)) letters.Add(p.Letter);
            }
            letters.Sort(StringComparer.OrdinalIgnoreCase);
            // Media and bus type come from the first partition found on the disk.
            bool usb = any != null && "USB".Equals(any.BusType, StringComparison.OrdinalIgnoreCase);
            var parts = new List<string>();
            string media = any != null ? MediaText(any) : "Không rõ";
            // The unknown-media text is left out of the title, so this check must match
            // MediaText's text exactly.
            if (media != "Không rõ") parts.Add(media);
            if (usb) parts.Add("cắm ngoài USB");
            if (size > 0) parts.Add(FormatSize(size));
            string title = "Ổ cứng " + n + (parts.Count > 0 ? " (" + string.Join(", ", parts.ToArray()) + ")" : "");
            if (letters.Count >= 2) title += "  –  chia thành " + letters.Count + " phần: " + string.Join(", ", letters.ToArray());
            return title;
        }

        // Giai thich ro ly do mot o khong dung duoc (dung chung cho dong canh bao & tooltip).
        string WhyNotFit(PartInfo p)
        {
            // The order matters: an unusable partition explains itself first. Null means the
            // partition fits and there is nothing to explain.
            if (!p.Usable) return "Không dùng được ổ này vì " + p.Reason + ".";
            if (Fits(p)) return null;

            string wantedText = numNewSize.Value + " GB";
            if (p.IsUnallocated)
                return "Ổ đĩa WinPE cần tối thiểu " + wantedText + ", vùng trống này chỉ có " + FormatSize(p.Size) + ".";

            // The reserved part is what must stay free on the volume. For example, Free 40 GB with
            // Available 30 GB gives 10 GB reserved.
            long reserved = p.Free - p.Available;
            // This wording is used only when free space alone would be enough and the reserve is
            // what blocks it. Otherwise the plain free-space message below applies.
            if (p.Free >= WantedBytes && reserved > 0)
                return "Ổ đĩa WinPE cần tối thiểu " + wantedText + ". Ổ " + p.Letter
                    + " còn trống " + FormatSize(p.Free) + " nhưng phải chừa lại khoảng " + FormatSize(reserved)
                    + (p.IsSystemDrive ? " để Windows chạy ổn định" : " để ổ không bị đầy")
                    + ", nên chỉ lấy được " + FormatSize(p.Available) + ".";
            return "Ổ đĩa WinPE cần tối thiểu " + wantedText + ", ổ " + p.Letter + " chỉ còn trống " + FormatSize(p.Free) + ".";
        }

        PartInfo SelectedPart
        {
            get
            {
                if (lvShrinkFrom.SelectedItems.Count == 0) return null;
                // Only the first selected item counts. The result is null when nothing is selected
                // or the Tag is not a PartInfo.
                return lvShrinkFrom.SelectedItems[0].Tag as PartInfo;
            }
        }

        // Cap nhat dong mo ta + trang thai nut theo lua chon o buoc chuan bi o boot
        void UpdatePrepareUi()
        {
            // This can be called before these controls exist while the form is being built.
            if (lblPrepareInfo == null || btnPrimary == null) return;
            PartInfo p = SelectedPart;
            lvShrinkFrom.Enabled = !scanningParts && !isBusy;
            numNewSize.Enabled = !scanningParts && !isBusy;

            string text;
            Color color = TextSub;
            if (scanningParts)
            {
                text = "Đang phân tích các ổ đĩa trong máy, vui lòng chờ vài giây...";
            }
            else if (lvShrinkFrom.Items.Count == 0)
            {
                text = "Không đọc được thông tin ổ đĩa. Bấm \"Phân tích lại\", hoặc quay lại chọn \"Dùng ổ có sẵn\" nếu bạn đã có ổ trống / USB.";
                color = TextErr;
            }
            else if (p == null)
            {
                bool anyFits = false;
                foreach (ListViewItem it in lvShrinkFrom.Items)
                    if (Fits((PartInfo)it.Tag)) { anyFits = true; break; }
                if (anyFits)
                {
                    PartInfo rec = null;
                    foreach (ListViewItem it in lvShrinkFrom.Items)
                    {
                        PartInfo q = (PartInfo)it.Tag;
                        // If several partitions are marked recommended, the last one in the list
                        // is suggested.
                        if (q.IsRecommended) rec = q;
                    }
                    text = "Bấm chọn một ổ trong danh sách."
                        + (rec == null ? "" : (rec.IsUnallocated
                            ? " Nếu không chắc, hãy chọn \"Vùng trống chưa dùng\"."
                            : " Nếu không chắc, hãy chọn ổ " + rec.Letter + "."));
                }
                else
                {
                    // The USB suggestion is left out when the new partition is for Windows.
                    text = partForWindows
                        ? "Không có ổ nào còn đủ " + numNewSize.Value + " GB trống. Hãy xoá bớt dữ liệu rồi bấm \"Phân tích lại\", hoặc giảm dung lượng ổ mới."
                        : "Không có ổ nào còn đủ " + numNewSize.Value + " GB trống. Hãy xoá bớt dữ liệu rồi bấm \"Phân tích lại\", giảm dung lượng ổ WinPE, hoặc dùng USB (quay lại chọn \"Dùng ổ có sẵn\").";
                    color = TextErr;
                }
            }
            else if (!Fits(p))
            {
                text = WhyNotFit(p) + " Hãy chọn ổ khác.";
                color = TextErr;
            }
            else
            {
                string source = p.IsUnallocated ? "vùng trống chưa sử dụng" : "ổ " + p.Letter;
                string warn;
                // The other-Windows warning takes precedence over the HDD warning. Only one
                // warning line is shown.
                if (p.HasOtherWindows)
                {
                    warn = "• Ổ " + p.Letter + " đang chứa một Windows khác. Vẫn an toàn, nhưng nên chọn ổ khác nếu có.";
                    color = TextWarn;
                }
                else if (IsHdd(p))
                {
                    warn = "• Ổ HDD nên mỗi lần vào WinPE sẽ chậm hơn (30-60 giây). Nên chọn ổ SSD nếu có.";
                    color = TextWarn;
                }
                else
                    warn = "• Nên sao lưu dữ liệu quan trọng trước khi thay đổi ổ đĩa.";
                text = string.Format(
                    "Sẽ tạo ổ \"{0}\" {1} GB từ {2}.\r\n• Mất vài phút, không tắt máy trong lúc tạo ổ.\r\n{3}",
                    PartLabel, numNewSize.Value, source, warn);
            }
            lblPrepareInfo.Text = text;
            lblPrepareInfo.ForeColor = color;
            UpdateNavState();
        }

        void CreatePartition()
        {
            if (worker.IsBusy) return;
            PartInfo p = SelectedPart;
            if (p == null || !p.Usable) return;
            // The cast truncates any fractional GB before multiplying.
            long sizeBytes = (long)numNewSize.Value * GB;
            // The limit is Available, not Free, so the reserve explained in WhyNotFit is kept.
            if (sizeBytes > p.Available)
            {
                MessageBox.Show("Dung lượng tối đa có thể lấy từ lựa chọn này là "
                    + FormatSize(p.Available) + ".", "Thông báo",
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            string target = PartLabel;

            StringBuilder sb = new StringBuilder();
            if (p.IsUnallocated)
                sb.AppendFormat("Công cụ sẽ tạo ổ mới \"{0}\" ({1}) từ vùng trống chưa sử dụng trên ổ cứng số {2}.\n\n",
                    target, FormatSize(sizeBytes), p.DiskNumber);
            else
                sb.AppendFormat("Công cụ sẽ lấy {0} dung lượng còn trống của ổ {1} để tạo ổ mới \"{2}\".\n\n• Dữ liệu trên ổ {1} được giữ nguyên.\n",
                    FormatSize(sizeBytes), p.Letter, target);
            sb.Append("• Quá trình có thể mất vài phút. KHÔNG tắt máy hoặc rút điện trong lúc thực hiện.\n");
            sb.Append("• Nên sao lưu dữ liệu quan trọng trước khi thay đổi ổ đĩa.\n");
            // Unknown power status gives no warning. Only a confirmed Offline status adds the
            // battery line.
            PowerLineStatus power = PowerLineStatus.Unknown;
            try { power = SystemInformation.PowerStatus.PowerLineStatus; }
            catch (NotImplementedException) { }     // nen tang khong cho biet nguon dien (Mono)
            if (power == PowerLineStatus.Offline)
                sb.Append("• Máy đang chạy bằng pin: hãy cắm sạc trước khi tiếp tục.\n");
            sb.Append("\nBạn có muốn tiếp tục không?");

            DialogResult r = MessageBox.Show(sb.ToString(), "Xác nhận tạo ổ " + target,
                MessageBoxButtons.YesNo, MessageBoxIcon.Question);
            // Closing the dialog counts as No.
            if (r != DialogResult.Yes) return;

            // Everything the background run needs is captured here, so CreatePartitionCore never
            // touches controls.
            BeginRun(true, new PrepareParams { Source = p, SizeBytes = sizeBytes, Label = PartLabel });
        }

        // Tao o moi tu vung trong. Tra ve ky tu o (dang "E:") cho o moi.
        // Chi doc du lieu tu PrepareParams (khong dung control), chay duoc tren luong nen.
        internal static string CreatePartitionCore(PrepareParams pp, WinProgress bg)
        {
            string target = pp.Source.IsUnallocated
                ? "vùng trống trên ổ cứng số " + pp.Source.DiskNumber
                : "ổ " + pp.Source.Letter;
            // A null label falls back to WinPeLabel. Only a WinPE label records the created
            // volume.
            string label = pp.Label ?? WinPeLabel;
            bg.ReportProgress(5, string.Format("Bắt đầu tạo ổ {0} ({1}) từ {2}...",
                label, FormatSize(pp.SizeBytes), target));

            string letter = null;
            string err = null;
            string volInfo = null;
            // Each output line is matched by prefix. STEP lines map to fixed progress steps 8, 15,
            // 60, 75 and 90. For VOL, OK and ERR, a later line overwrites an earlier one.
            RunPowerShellLines(BuildCreatePartitionScript(pp.Source, pp.SizeBytes, label, pp.FileSystem), delegate(string line)
            {
                line = line.Trim();
                if (line == "STEP|check")   { bg.ReportProgress(8, "Đang kiểm tra ổ " + pp.Source.Letter + " có thu nhỏ được không (ổ HDD lớn có thể mất tới 1 phút)..."); }
                else if (line == "STEP|shrink") { bg.ReportProgress(15, "Đang thu nhỏ ổ " + pp.Source.Letter + " để lấy chỗ trống (có thể mất vài phút, KHÔNG tắt máy)..."); }
                else if (line == "STEP|create") { bg.ReportProgress(60, "Đang tạo phân vùng mới..."); }
                else if (line == "STEP|format") { bg.ReportProgress(75, "Đang định dạng ổ mới (" + (pp.FileSystem ?? "NTFS") + ", tên \"" + label + "\")..."); }
                else if (line == "STEP|letter") { bg.ReportProgress(90, "Đang gán ký tự ổ đĩa..."); }
                else if (line.StartsWith("VOL|")) { volInfo = line.Substring(4).Trim(); }
                else if (line.StartsWith("OK|"))     { letter = line.Substring(3).Trim(); }
                else if (line.StartsWith("ERR|"))    { err = line.Substring(4).Trim(); }
            });

            // ERR wins over OK. If the script printed both, the run still counts as failed.
            if (err != null) throw new Exception("Không tạo được ổ " + label + ": " + err);
            if (string.IsNullOrEmpty(letter)) throw new Exception("Không tạo được ổ " + label + " (Windows không trả về kết quả).");
            // Only the first character of the reported value is kept, uppercased, plus a colon.
            // For example, "e" becomes "E:". An empty value has already thrown above.
            string drive = letter.Substring(0, 1).ToUpperInvariant() + ":";
            // Chi ghi nho phan vung da tao khi do la o WinPE
            if (!string.IsNullOrEmpty(volInfo) && IsWinPeLabel(label)) RecordCreatedPartition(volInfo);
            bg.ReportProgress(100, "Đã tạo xong ổ " + label + " (" + drive + ").");
            return drive;
        }

        void SelectDrive(string driveLetter)
        {
            LoadDrives();
            for (int i = 0; i < cboDrives.Items.Count; i++)
            {
                DriveItem it = cboDrives.Items[i] as DriveItem;
                if (it != null && it.DriveLetter.Equals(driveLetter, StringComparison.OrdinalIgnoreCase))
                {
                    lastRecommendedDrive = null; // vua chon o vua tao -> khuyen nghi lai
                    cboDrives.SelectedIndex = i;
                    // Called explicitly because setting SelectedIndex to the index already
                    // selected raises no event. Clearing lastRecommendedDrive above makes the boot
                    // mode recommendation run again even for the same letter.
                    CboDrives_SelectedIndexChanged(cboDrives, EventArgs.Empty);
                    return;
                }
            }
        }

        static bool IsWinPeLabel(string label)
        {
            // Null never matches. Either label matches regardless of case.
            return label != null && (label.Equals(WinPeLabel, StringComparison.OrdinalIgnoreCase)
                || label.Equals("EasywinPE", StringComparison.OrdinalIgnoreCase));
        }

        // Tim o WinPE da co tren may.
        static string FindExistingWinPeDrive()
        {
            foreach (DriveInfo d in DriveInfo.GetDrives())
            {
                try
                {
                    // The first fixed, ready drive with a WinPE label wins, in GetDrives order.
                    // Drives that throw are skipped.
                    if (d.DriveType == DriveType.Fixed && d.IsReady
                        && IsWinPeLabel(d.VolumeLabel))
                        return d.Name.Substring(0, 2).ToUpperInvariant();
                }
                catch { }
            }
            return null;
        }

        static void PrimaryButton_EnabledChanged(object sender, EventArgs e)
        {
            if (sender is GlassButton) return; // GlassButton tu ve, khong bam mau co dinh
            Button b = (Button)sender;
            b.BackColor = b.Enabled
                ? Accent
                : Color.FromArgb(204, 204, 204);
        }
        void BootMode_CheckedChanged(object sender, EventArgs e)
        {
            // This is raised while controls are still being created.
            if (rbModeBoth == null || numTimeout == null) return; // dang khoi tao form, control chua san sang
            bool showTimeout = rbModeDualBoot.Checked || rbModeBoth.Checked;
            lblTimeout.Visible = showTimeout;
            numTimeout.Visible = showTimeout;
            UpdateNavState();
        }

        void CboDrives_SelectedIndexChanged(object sender, EventArgs e)
        {
            if (lblDriveHint != null) UpdateDriveHint();
            UpdateNavState();
            DriveItem item = cboDrives.SelectedItem as DriveItem;
            if (item == null) return;
            // The recommendation runs only when the selected letter changes. Repeated events for
            // the same drive, such as LoadDrives reselecting it, leave the user's chosen mode
            // alone.
            if (string.Equals(item.DriveLetter, lastRecommendedDrive, StringComparison.OrdinalIgnoreCase)) return;
            lastRecommendedDrive = item.DriveLetter;
            UpdateRecommendedBootMode(item);
        }

        bool IsOnSystemDisk(DriveItem item)
        {
            // A negative disk number means unknown and never matches. Removable drives never count
            // as on the system disk.
            return item != null && !item.IsRemovable && item.PhysicalDiskNumber >= 0 && systemDiskNumber >= 0
                && item.PhysicalDiskNumber == systemDiskNumber;
        }

        bool PrefersBootOption(DriveItem item)
        {
            if (item == null) return false;
            if (item.IsRemovable) return true;
            // On legacy BIOS, a non-removable drive is preferred only when it is not on the system
            // disk.
            if (!isUefi) return !IsOnSystemDisk(item);
            // On UEFI, FAT volumes are preferred. NTFS volumes are preferred only when
            // EspFileSystem is NTFS.
            return IsFat(item) || (FirmwareReadsNtfs && IsNtfs(item));
        }

        static bool FirmwareReadsNtfs { get { return "NTFS".Equals(EspFileSystem, StringComparison.OrdinalIgnoreCase); } }
        static bool IsNtfs(DriveItem item) { return "NTFS".Equals(item.FileSystem, StringComparison.OrdinalIgnoreCase); }
        static bool IsFat(DriveItem item)
        {
            return item.FileSystem != null && item.FileSystem.StartsWith("FAT", StringComparison.OrdinalIgnoreCase);
        }

        void UpdateRecommendedBootMode(DriveItem item)
        {
            ChoiceCard rec;
            // A null item gets DualBoot, because PrefersBootOption returns false for null.
            if (item != null && item.IsRemovable)
                rec = rbModeF11;
            else if (PrefersBootOption(item))
                rec = rbModeBoth;
            else
                rec = rbModeDualBoot;

            recommendedMode = rec;
            var cards = new ChoiceCard[] { rbModeF11, rbModeDualBoot, rbModeBoth };
            foreach (ChoiceCard c in cards)
            {
                c.Badge = c == rec ? "Khuyên dùng" : null;
                c.Invalidate();
            }
            // The handler is called explicitly so the timeout controls update even when this card
            // was already checked.
            rec.Checked = true;
            BootMode_CheckedChanged(rec, EventArgs.Empty);
        }

        void Log(string msg)
        {
            // Invoke waits until the line is appended on the UI thread.
            if (rtbLog.InvokeRequired)
            { rtbLog.Invoke(new Action<string>(Log), msg); return; }
            rtbLog.AppendText("[" + DateTime.Now.ToString("HH:mm:ss") + "] " + msg + "\r\n");
            rtbLog.SelectionStart = rtbLog.Text.Length; rtbLog.ScrollToCaret();
        }

        void LoadDrives()
        {
            // Giữ lại ổ người dùng đang chọn sau khi nạp lại danh sách
            DriveItem keep = cboDrives.SelectedItem as DriveItem;
            string keepLetter = keep != null ? keep.DriveLetter : null;

            cboDrives.BeginUpdate();
            cboDrives.Items.Clear();
            // -1 = không tìm được
            int keepIndex = -1, wpeIndex = -1, anyUsbIndex = -1, otherIndex = -1;
            foreach (DriveInfo d in DriveInfo.GetDrives())
            {
                try
                {
                    if ((d.DriveType != DriveType.Fixed && d.DriveType != DriveType.Removable) || !d.IsReady) continue;
                    bool removable = d.DriveType == DriveType.Removable;
                    string kind = removable ? "USB Drive" : "Local Disk";
                    string vol = string.IsNullOrEmpty(d.VolumeLabel) ? kind : d.VolumeLabel;
                    if (IsWinPeLabel(d.VolumeLabel)) vol += " - ổ WinPE";
                    // Name has the form "D:\". The first two characters give "D:".
                    string letter = d.Name.Substring(0, 2).ToUpperInvariant();
                    long free = d.AvailableFreeSpace;
                    string text = letter + " [" + vol + "]"
                        + (removable ? " (USB)" : "")
                        + " - Còn trống " + FormatSize(free) + " / " + FormatSize(d.TotalSize);
                    DriveItem item = new DriveItem
                    {
                        DriveLetter = letter,
                        DisplayText = text,
                        FreeSpaceBytes = free,
                        PhysicalDiskNumber = GetPhysicalDiskNumber(letter),
                        IsRemovable = removable,
                        FileSystem = d.DriveFormat
                    };
                    int idx = cboDrives.Items.Add(item);
                    if (keepLetter != null && item.DriveLetter.Equals(keepLetter, StringComparison.OrdinalIgnoreCase)) keepIndex = idx;
                    if (wpeIndex < 0 && IsWinPeLabel(d.VolumeLabel)) wpeIndex = idx;
                    if (anyUsbIndex < 0 && removable) anyUsbIndex = idx;  // USB nao cung duoc, uu tien hon o he thong
                    if (otherIndex < 0 && !item.DriveLetter.Equals(systemDrive, StringComparison.OrdinalIgnoreCase)) otherIndex = idx;
                }
                catch { }
            }
            // Selection priority: the previously selected drive, then the first WinPE-labelled
            // drive, then the first removable drive, then the first drive that is not the system
            // drive, then the first item.
            if (keepIndex < 0) keepIndex = wpeIndex;
            if (keepIndex < 0) keepIndex = anyUsbIndex;
            if (keepIndex < 0) keepIndex = otherIndex;
            if (keepIndex < 0 && cboDrives.Items.Count > 0) keepIndex = 0;
            cboDrives.EndUpdate();
            // The selection is set after EndUpdate, and it raises SelectedIndexChanged.
            if (keepIndex >= 0) cboDrives.SelectedIndex = keepIndex;
        }

        void SourceType_CheckedChanged(object sender, EventArgs e)
        {
            // Both the unchecked and the checked card raise this event. Only the checked one does
            // the work, so it runs once.
            if (!((ChoiceCard)sender).Checked) return;
            LayoutSourcePage();
            UpdateSourceCue();
            scanTimer.Stop();
            txtSourcePath.Text = "";
            cboWim.Items.Clear();
            if (rbPeDl.Checked)
            {
                CheckPeSources(false);
                UpdatePeStatus();
            }
            UpdateNavState();
        }

        void BtnBrowse_Click(object sender, EventArgs e)
        {
            string path = null;
            if (rbIso.Checked)
            {
                using (OpenFileDialog ofd = new OpenFileDialog())
                {
                    ofd.Title = "Chọn file ISO cứu hộ WinPE";
                    ofd.Filter = "File ISO (*.iso)|*.iso|Tất cả tệp (*.*)|*.*";
                    if (ofd.ShowDialog() == DialogResult.OK) path = ofd.FileName;
                }
            }
            else
            {
                using (FolderBrowserDialog fbd = new FolderBrowserDialog())
                {
                    fbd.Description = "Chọn thư mục chứa WinPE đã giải nén (có thư mục SSTR hoặc WIM)";
                    if (fbd.ShowDialog() == DialogResult.OK) path = fbd.SelectedPath;
                }
            }
            // Setting Text restarts the debounce timer through TextChanged. Stopping it afterwards
            // and scanning at once avoids a second, delayed scan.
            if (path != null) { txtSourcePath.Text = path; scanTimer.Stop(); ScanWimOptions(); }
        }

        void TxtSourcePath_TextChanged(object sender, EventArgs e)
        {
            // Stop then Start restarts the delay on every keystroke, so the scan runs only after
            // typing pauses.
            scanTimer.Stop();
            scanTimer.Start();
            UpdateBootNameFromSource();
        }

        void UpdateBootNameFromSource()
        {
            string path = txtSourcePath.Text.Trim();
            if (string.IsNullOrEmpty(path)) { txtBootName.Text = ""; return; }
            try
            {
                // For an ISO, this uses the file name without extension. For a folder, it uses the
                // last folder name after trimming trailing slashes, so "D:\PE\Tools\" gives
                // "Tools".
                string name = rbIso.Checked
                    ? Path.GetFileNameWithoutExtension(path)
                    : Path.GetFileName(path.TrimEnd('\\', '/'));
                if (!string.IsNullOrEmpty(name)) txtBootName.Text = SanitizeBootName(name);
            }
            catch { txtBootName.Text = ""; }
        }

        void ScanWimOptions()
        {
            cboWim.Items.Clear();
            string path = txtSourcePath.Text.Trim();
            if (string.IsNullOrEmpty(path)) return;
            if (rbFolder.Checked && Directory.Exists(path))
            {
                // When an SSTR folder exists, only its top-level .wim files are listed. Their
                // relative path is always "\SSTR\<name>".
                string sstr = Path.Combine(path, "SSTR");
                if (Directory.Exists(sstr))
                {
                    string[] wims;
                    try { wims = Directory.GetFiles(sstr, "*.wim"); }
                    catch { wims = new string[0]; }
                    foreach (string w in wims)
                    {
                        string fileName = Path.GetFileName(w);
                        string display = fileName;
                        // "11" is tested before "10", so a file name containing both is labelled
                        // 11. Both tests match the digits anywhere in the name.
                        if (fileName.IndexOf("11", StringComparison.OrdinalIgnoreCase) >= 0) display = "WinPE 11 64-bit (" + fileName + ") [Khuyên dùng]";
                        else if (fileName.IndexOf("10", StringComparison.OrdinalIgnoreCase) >= 0) display = "WinPE 10 64-bit (" + fileName + ")";
                        cboWim.Items.Add(new WimItem
                        {
                            DisplayName = display,
                            RelativePath = "\\SSTR\\" + fileName,
                            FullPath = w
                        });
                    }
                }
                else
                {
                    foreach (string w in FindFiles(path, "*.wim", 3))
                    {
                        string rel = ToRelative(path, w);
                        cboWim.Items.Add(new WimItem
                        {
                            DisplayName = Path.GetFileName(w) + " (" + rel + ")",
                            RelativePath = rel,
                            FullPath = w
                        });
                    }
                }
            }
            else if (rbIso.Checked && File.Exists(path))
            {
                // An ISO gets a single entry with RelativePath "AUTO" and an empty FullPath.
                cboWim.Items.Add(new WimItem { DisplayName = "Tự động nhận diện từ file ISO", RelativePath = "AUTO", FullPath = "" });
            }
            if (cboWim.Items.Count > 0) cboWim.SelectedIndex = 0;
        }

        bool ValidateSourceStep()
        {
            // A pending debounced scan runs now, so cboWim matches the path being validated.
            if (scanTimer.Enabled) { scanTimer.Stop(); ScanWimOptions(); }
            string path = txtSourcePath.Text.Trim();
            DriveItem target = cboDrives.SelectedItem as DriveItem;
            if (target == null)
            {
                MessageBox.Show("Vui lòng chọn ổ đĩa cài đặt!", "Thông báo", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return false;
            }
            string tgtRoot = target.DriveLetter + "\\"; // ổ đích cài WinPE

            if (rbPeDl.Checked)
            {
                // Tai & xac minh
                pendingSkipCopy = false;
                if (!ValidatePeDownload(target)) return false;
            }
            else if (!string.IsNullOrEmpty(path))
            {
                if (rbIso.Checked && !File.Exists(path))
                { MessageBox.Show("Không tìm thấy file ISO:\n" + path, "Thông báo", MessageBoxButtons.OK, MessageBoxIcon.Warning); return false; }
                if (rbFolder.Checked && !Directory.Exists(path))
                { MessageBox.Show("Không tìm thấy thư mục:\n" + path, "Thông báo", MessageBoxButtons.OK, MessageBoxIcon.Warning); return false; }
            }

            // Skip-copy is set only by the existing-WinPE branch below or by the download check.
            // Any other path starts from false.
            if (!rbPeDl.Checked) pendingSkipCopy = false;
            // With no source chosen, the target is accepted only if it already holds one of these
            // boot files. In that case only the boot part is reinstalled.
            if (!rbPeDl.Checked && string.IsNullOrEmpty(path))
            {
                // Không chọn nguồn — kiểm tra ổ đích có sẵn WinPE không
                bool hasWinPe = File.Exists(Path.Combine(tgtRoot, "EFI\\boot\\bootx64.efi")) ||
                                File.Exists(Path.Combine(tgtRoot, "bootmgr")) ||
                                File.Exists(Path.Combine(tgtRoot, "boot\\boot.sdi")) ||
                                File.Exists(Path.Combine(tgtRoot, "SSTR\\boot.sdi"));
                if (!hasWinPe)
                {
                    MessageBox.Show("Vui lòng chọn file ISO hoặc thư mục WinPE trước!", "Thông báo",
                        MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return false;
                }
                var existOpt = MessageBox.Show(
                    "Ổ đĩa " + target.DriveLetter + " đã có sẵn WinPE.\n\nBạn chỉ muốn cài lại phần khởi động (không chép lại file WinPE)?",
                    "Ổ đã có WinPE", MessageBoxButtons.YesNo, MessageBoxIcon.Question);
                if (existOpt != DialogResult.Yes) return false;
                pendingSkipCopy = true;
                if (string.IsNullOrEmpty(txtBootName.Text)) txtBootName.Text = WinPeLabel;
            }

            // The system drive confirmation applies to every source type and is asked last.
            if (target.DriveLetter.Equals(systemDrive, StringComparison.OrdinalIgnoreCase))
            {
                DialogResult dr = MessageBox.Show(
                    "Bạn đang chọn ổ " + systemDrive + " (ổ hệ điều hành Windows chính)!\nKhuyên bạn nên chọn ổ khác như D:, E: để làm ổ Boot riêng.\nBạn có chắc chắn muốn tiếp tục không?",
                    "Cảnh báo ổ hệ thống", MessageBoxButtons.YesNo, MessageBoxIcon.Warning);
                if (dr != DialogResult.Yes) return false;
            }
            return true;
        }
    }
}
