/*
 * Builds the Windows-install wizard pages and the helpers they use to judge disk space, run system
 * tools and find image files. Evaluate works out, for one scanned partition or unallocated region,
 * how much space can be taken and why it might be unusable, and writes the text shown for it. The
 * Build* methods create each page's controls once, hidden where a mode hides them, and wire events
 * to shared handlers such as UpdateNavState. Several bool fields (winFillingLang,
 * winFillingDriveList, winAppsSetting) are raised while code changes a control, so the control's
 * change handlers skip their work during that time. FillWinDriveList keeps lvWinDrive row indices
 * equal to cboWinDrive item indices, so one index selects the same drive in both.
 */
using System;
using System.Drawing;
using System.IO;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace EasyWin
{
    public partial class MainForm : Form
    {
        /// <summary>
        /// Sets Available, Reason and DisplayText on p; a null Reason means the region can be used.
        /// Reasons are checked in a fixed priority, and the first match wins.
        /// </summary>
        static void Evaluate(PartInfo p)
        {
            // On an MBR disk that already holds 4 primary partitions no new primary partition can
            // be added, so the region is refused for that reason.
            bool needsPrimary = "MBR".Equals(p.PartitionStyle, StringComparison.OrdinalIgnoreCase)
                                && p.PrimaryCount >= 4;
            bool usbBus = "USB".Equals(p.BusType, StringComparison.OrdinalIgnoreCase);

            // Unallocated space can be used almost whole. Only 16 MB is held back, and Available
            // is clamped at 0 for tiny regions.
            if (p.IsUnallocated)
            {
                // Vùng chưa cấp: chừa ~16 MB (phân vùng MSR Windows tự tạo)
                p.Available = Math.Max(0, p.Size - 16 * MB);
                if (usbBus)
                    p.Reason = "nằm trên ổ cắm ngoài (USB)";
                else if (needsPrimary)
                    p.Reason = "ổ cứng kiểu MBR đã đủ 4 phân vùng chính";
                p.DisplayText = "Vùng trống chưa sử dụng trên ổ cứng số " + p.DiskNumber
                                + " - " + FormatSize(p.Size);
            }
            else
            {
                // Free space to leave on the shrunk volume: 20 GB on the system drive, 2 GB on any
                // other drive.
                long keepFree = p.IsSystemDrive ? 20 * GB : 2 * GB;
                // Giữ đệm 0,5 GB dưới mức phương án tồi nhất Windows cho biết
                long byMin = p.SizeMin >= 0 ? p.Size - p.SizeMin - 512 * MB
                                            : (p.IsPending ? long.MaxValue : 0);
                // Example: Size 100 GB, SizeMin 60 GB, Free 30 GB on a data drive gives byMin 39.5
                // GB and byMax 28 GB, so Available is 28 GB. The outer Math.Max keeps the result
                // from going negative.
                long byMax = p.Free - keepFree;
                p.Available = Math.Max(0, Math.Min(byMin, byMax));

                // USB wins over every other reason, then a file system other than NTFS, then
                // SizeMin == -1, then a full MBR disk. Only the first match is recorded.
                if (usbBus)
                    p.Reason = "là ổ cắm ngoài (USB)";
                else if (!"NTFS".Equals(p.FileSystem, StringComparison.OrdinalIgnoreCase))
                    p.Reason = "chỉ thu nhỏ được ổ định dạng NTFS";
                else if (p.SizeMin == -1)
                    p.Reason = "Windows không cho phép thu nhỏ ổ này";
                else if (needsPrimary)
                    p.Reason = "ổ cứng kiểu MBR đã đủ 4 phân vùng chính";

                // A blank label is shown as "Windows" on the system drive and "Local Disk" on any
                // other drive.
                string lab = string.IsNullOrEmpty(p.Label)
                             ? (p.IsSystemDrive ? "Windows" : "Local Disk") : p.Label;
                p.DisplayText = p.Letter + " [" + lab + "] - còn trống "
                                + FormatSize(p.Free);
            }

            // The 4 GB floor only applies when no earlier reason was set, so the more specific
            // reason is kept. A pending region can pass here only if its provisional Available
            // already reaches 4 GB.
            if (p.Reason == null && p.Available < 4 * GB)
                p.Reason = "không đủ dung lượng trống";

            // The suffix is a "still calculating" note when pending, the maximum size when usable,
            // or the reason in parentheses when refused.
            p.DisplayText += p.Reason == null
                ? (p.IsPending ? " - đang tính dung lượng có thể lấy"
                               : " - có thể lấy tối đa " + FormatSize(p.Available))
                : "   (không dùng được: " + p.Reason + ")";
        }

        /// <summary>
        /// Returns the full path of a tool in the real system folder, or just its bare file name
        /// when that file is missing there. Process.Start can then look the bare name up on the
        /// search path.
        /// </summary>
        internal static string SysExe(string name)
        {
            string dir = Environment.SystemDirectory;
            // Đang chạy ở tiến trình 32-bit trên Windows 64-bit
            if (!Environment.Is64BitProcess && Environment.Is64BitOperatingSystem)
                dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "Sysnative");
            string p = Path.Combine(dir, name);
            // Turning backslashes into slashes first lets GetFileName take the last segment
            // whichever separator the caller used.
            return File.Exists(p) ? p : Path.GetFileName(name.Replace('\\', '/'));
        }

        /// <summary>
        /// Runs exe without a window and returns its standard output. When that output is blank or
        /// whitespace, it returns standard error instead. exitCode receives the process exit code.
        /// </summary>
        internal static string RunCommand(string exe, string args, out int exitCode)
        {
            ProcessStartInfo si = new ProcessStartInfo();
            si.FileName = exe;
            si.Arguments = args;
            si.UseShellExecute = false;
            si.RedirectStandardOutput = true;
            si.RedirectStandardError = true;
            si.CreateNoWindow = true;
            using (Process proc = Process.Start(si))
            {
                StringBuilder err = new StringBuilder();
                // Standard error is read asynchronously while standard output is read to its end
                // on this thread. Reading both pipes this way stops a full pipe from blocking the
                // child process. The handler runs on another thread, so access to err is locked.
                proc.ErrorDataReceived += delegate(object s, DataReceivedEventArgs e)
                {
                    if (e.Data != null) lock (err) err.AppendLine(e.Data);
                };
                proc.BeginErrorReadLine();
                string output = proc.StandardOutput.ReadToEnd();
                // WaitForExit with no timeout also waits for the asynchronous stderr handlers to
                // finish, so err is complete before it is read.
                proc.WaitForExit();
                exitCode = proc.ExitCode;
                string stderr;
                lock (err) stderr = err.ToString();
                return string.IsNullOrEmpty(output.Trim()) ? stderr : output;
            }
        }

        /// <summary>
        /// Returns the first braced GUID found in text, such as one printed by a tool, or null if
        /// there is none. A null text is searched as an empty string.
        /// </summary>
        internal static string ExtractGuid(string text)
        {
            Match m = Regex.Match(text ?? "", @"\{[a-fA-F0-9]{8}\-[a-fA-F0-9]{4}\-[a-fA-F0-9]{4}\-[a-fA-F0-9]{4}\-[a-fA-F0-9]{12}\}");
            return m.Success ? m.Value : null;
        }

        /// <summary>
        /// Returns the first line that is not blank, with its surrounding whitespace trimmed.
        /// Returns "" for null, empty or all-blank text.
        /// </summary>
        internal static string FirstLine(string text)
        {
            if (string.IsNullOrEmpty(text)) return "";
            foreach (string l in text.Split(new char[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries))
                if (l.Trim().Length > 0) return l.Trim();
            return "";
        }

        // Tên mục khởi động: bỏ dấu nháy kép và ký tự điều khiển, tối đa 60 ký tự
        internal static string SanitizeBootName(string s)
        {
            // Example: "  My \"Win\" 11 " becomes "My Win 11". When the result is longer than 60
            // characters it is cut at 60 and trimmed again, so no trailing space is left.
            if (string.IsNullOrEmpty(s)) return "";
            StringBuilder sb = new StringBuilder();
            foreach (char c in s) if (c != '"' && !char.IsControl(c)) sb.Append(c);
            string clean = sb.ToString().Trim();
            return clean.Length > 60 ? clean.Substring(0, 60).Trim() : clean;
        }

        /// <summary>
        /// Negative values show as "0 KB". From 1 GB upward the value gets one decimal, for example
        /// "1.5 GB", using the current culture's decimal mark. From 1 MB upward it is a whole
        /// number of MB, and below that a whole number of KB.
        /// </summary>
        internal static string FormatSize(long bytes)
        {
            if (bytes < 0) bytes = 0;
            if (bytes >= GB) return ((double)bytes / GB).ToString("0.0") + " GB";
            if (bytes >= MB) return ((double)bytes / MB).ToString("0") + " MB";
            return ((double)bytes / 1024d).ToString("0") + " KB";
        }

        /// <summary>
        /// Turns a full path under root into a path that starts with a backslash. Example: root
        /// "D:\" and full "D:\sources\install.wim" give "\sources\install.wim". full must start
        /// with the full form of root.
        /// </summary>
        static string ToRelative(string root, string full)
        {
            string r = Path.GetFullPath(root).TrimEnd('\\');
            string rel = full.Substring(r.Length);
            return rel.StartsWith("\\") ? rel : "\\" + rel;
        }

        /// <summary>
        /// Collects files that match pattern in root and up to maxDepth levels of subfolders below
        /// it.
        /// </summary>
        static List<string> FindFiles(string root, string pattern, int maxDepth)
        {
            List<string> found = new List<string>();
            FindFilesRec(root, pattern, maxDepth, found);
            return found;
        }

        static void FindFilesRec(string dir, string pattern, int depth, List<string> result)
        {
            // Files in the current folder are always collected, even at depth 0. If the folder
            // can't be listed, this whole branch is skipped, subfolders included.
            try { result.AddRange(Directory.GetFiles(dir, pattern)); } catch { return; }
            if (depth <= 0) return;
            string[] subs;
            try { subs = Directory.GetDirectories(dir); } catch { return; }
            foreach (string sub in subs)
            {
                string name = Path.GetFileName(sub);
                // Folders whose names start with "$" and "System Volume Information" are never
                // searched.
                if (name.StartsWith("$") || name.Equals("System Volume Information", StringComparison.OrdinalIgnoreCase))
                    continue;
                FindFilesRec(sub, pattern, depth - 1, result);
            }
        }

        // Chọn file WIM phù hợp nhất theo tên (ưu tiên Win 11, rồi Win 10, bản 64-bit)
        static string FindBestWimRelative(string root)
        {
            // Looks first in SSTR, sources and boot under root, in that order. The two-level
            // recursive search runs only if those folders yield no .wim file at all.
            List<string> all = new List<string>();
            foreach (string d in new string[] { "SSTR", "sources", "boot" })
            {
                string dir = Path.Combine(root, d);
                if (Directory.Exists(dir))
                    try { all.AddRange(Directory.GetFiles(dir, "*.wim")); } catch { }
            }
            if (all.Count == 0)
                all = FindFiles(root, "*.wim", 2);
            if (all.Count == 0) return null;
            string best = null;
            int score = int.MinValue;
            foreach (string f in all)
            {
                string name = Path.GetFileName(f);
                // Scoring: a name containing "11" gets 4, else one containing "10" gets 2. "64"
                // adds 1, and the exact name boot.wim adds 1. Example: "win11_x64.wim" scores 5
                // and "boot.wim" scores 1. Because the comparison is strict, a tie keeps the file
                // found first.
                int s = 0;
                if (name.IndexOf("11", StringComparison.OrdinalIgnoreCase) >= 0) s += 4;
                else if (name.IndexOf("10", StringComparison.OrdinalIgnoreCase) >= 0) s += 2;
                if (name.IndexOf("64", StringComparison.OrdinalIgnoreCase) >= 0) s += 1;
                if (name.Equals("boot.wim", StringComparison.OrdinalIgnoreCase)) s += 1;
                if (s > score) { score = s; best = f; }
            }
            return ToRelative(root, best);
        }

        private string PartLabel
        {
            get
            {
                // "Windows" only when both partForWindows and partForWinTarget are set. Otherwise
                // the label comes from WinPeLabel.
                if (partForWindows && partForWinTarget)
                    return "Windows";
                return WinPeLabel;
            }
        }

        void BuildWelcomePage(Panel page)
        {
            Label title = new Label();
            title.Text = "Xin chào!";
            title.Font = new Font("Segoe UI", 18f, FontStyle.Bold);
            title.ForeColor = TextMain;
            title.Location = new Point(18, 24);
            title.AutoSize = true;
            page.Controls.Add(title);

            Label sub = new Label();
            sub.Text = "Bạn muốn cài gì hôm nay?";
            sub.Font = new Font("Segoe UI", 10f);
            sub.ForeColor = TextSub;
            sub.Location = new Point(21, 62);
            sub.AutoSize = true;
            page.Controls.Add(sub);

            // Two cards choose between the Windows and WinPE paths. Each change re-runs
            // UpdateNavState so the navigation buttons follow the choice.
            rbGoWindows = new ChoiceCard();
            rbGoWindows.Glyph = "\uE770";
            rbGoWindows.Title = "Cài đặt Windows";
            rbGoWindows.Description = "Cài mới Windows 10/11, giữ bản quyền";
            rbGoWindows.Location = new Point(20, 112);
            rbGoWindows.Size = new Size(276, 150);
            page.Controls.Add(rbGoWindows);

            rbGoWinPe = new ChoiceCard();
            rbGoWinPe.Glyph = "\uE90F";
            rbGoWinPe.Title = "Cài đặt WinPE";
            rbGoWinPe.Description = "Cài WinPE cứu hộ khi Windows bị lỗi";
            rbGoWinPe.Location = new Point(308, 112);
            rbGoWinPe.Size = new Size(276, 150);
            page.Controls.Add(rbGoWinPe);

            rbGoWindows.CheckedChanged += delegate(object s, EventArgs e) { UpdateNavState(); };
            rbGoWinPe.CheckedChanged += delegate(object s, EventArgs e) { UpdateNavState(); };
        }

        void BuildWinPages()
        {
            // Each page panel must already exist in pages at its Pg* index before these builders
            // run.
            BuildWinSourcePage(pages[PgWinSource]);
            BuildWinTargetPage(pages[PgWinTarget]);
            BuildWinDrivePage(pages[PgWinDrive]);
            BuildWinSetupPage(pages[PgWinSetup]);
            BuildWinConfirmPage(pages[PgWinConfirm]);

            btnWinDlCancel = CreateSecondaryButton("Huỷ tải", 494, 4, 90, 28);
            btnWinDlCancel.Visible = false;
            // Cancelling only sets WinDownload.CancelRequested. The button is disabled at once so
            // the request can't be repeated while the download winds down.
            btnWinDlCancel.Click += delegate(object s, EventArgs e)
            {
                WinDownload.CancelRequested = true;
                btnWinDlCancel.Enabled = false;
                btnWinDlCancel.Text = "Đang huỷ...";
            };
            pages[PgProgress].Controls.Add(btnWinDlCancel);
            btnWinDlCancel.BringToFront();

            winOpenWorker = new BackgroundWorker();
            // e.Argument is an object[]: [0] the path to open, [1] the previous WinSource or null.
            // The previous source is disposed before the new one is opened. Any exception is
            // passed back as e.Result, so WinOpenWorker_Completed must check whether Result is a
            // WinSource or an Exception.
            winOpenWorker.DoWork += delegate(object s, DoWorkEventArgs e)
            {
                object[] args = (object[])e.Argument;
                WinSource prevSrc = args[1] as WinSource;
                if (prevSrc != null) prevSrc.Dispose();
                try { e.Result = WinSetup.OpenSource((string)args[0], null); }
                catch (Exception ex) { e.Result = ex; }
            };
            winOpenWorker.RunWorkerCompleted += new RunWorkerCompletedEventHandler(WinOpenWorker_Completed);
        }

        void BuildWinSourcePage(Panel page)
        {
            CreatePageTitle(page, "Chọn bộ cài Windows", "Tải bản gốc từ Microsoft ngay trong app, hoặc dùng file ISO đã có.");

            rbWinDl = new ChoiceCard();
            rbWinDl.Glyph = "\uE896";
            rbWinDl.Title = "Tải từ Microsoft";
            rbWinDl.Description = "Bản gốc mới nhất";
            rbWinDl.Location = new Point(20, 62);
            rbWinDl.Size = new Size(276, 64);
            page.Controls.Add(rbWinDl);

            rbWinIsoMode = new ChoiceCard();
            rbWinIsoMode.Glyph = "\uE8B7";
            rbWinIsoMode.Title = "Dùng file ISO có sẵn";
            rbWinIsoMode.Description = "File ISO Windows đã tải về máy";
            rbWinIsoMode.Location = new Point(308, 62);
            rbWinIsoMode.Size = new Size(276, 64);
            page.Controls.Add(rbWinIsoMode);

            // Each handler reacts only for the card that became checked. Unchecking the other card
            // does not start a second mode change.
            rbWinDl.CheckedChanged += delegate(object s, EventArgs e) { if (rbWinDl.Checked) WinSourceModeChanged(); };
            rbWinIsoMode.CheckedChanged += delegate(object s, EventArgs e) { if (rbWinIsoMode.Checked) WinSourceModeChanged(); };

            // Bộ cài Microsoft tải: Windows + ngôn ngữ
            lblWinProductTitle = CreateFieldLabel(page, "Windows", 20, 140);
            // The product and language fields share their position with the ISO fields below. Only
            // one set is shown at a time, and all of them start hidden.
            cboWinProduct = new GlassComboBox();
            cboWinProduct.DropDownStyle = ComboBoxStyle.DropDownList;
            cboWinProduct.Location = new Point(20, 162);
            cboWinProduct.Size = new Size(270, 24);
            cboWinProduct.Items.AddRange(new object[] { "Windows 11", "Windows 10" });
            cboWinProduct.SelectedIndex = 0;
            cboWinProduct.SelectedIndexChanged += delegate(object s, EventArgs e) { if (rbWinDl.Checked) LoadWinCatalog(); };
            page.Controls.Add(cboWinProduct);

            lblWinLangTitle = CreateFieldLabel(page, "Ngôn ngữ", 314, 140);
            cboWinLang = new GlassComboBox();
            cboWinLang.DropDownStyle = ComboBoxStyle.DropDownList;
            cboWinLang.Location = new Point(314, 162);
            cboWinLang.Size = new Size(270, 24);
            cboWinLang.SelectedIndexChanged += delegate(object s, EventArgs e)
            {
                // winFillingLang skips reloads while code is filling the language list. Reloads
                // also run only in download mode.
                if (!winFillingLang && rbWinDl.Checked) LoadWinRemote();
            };
            page.Controls.Add(cboWinLang);

            btnWinDlRetry = CreateSecondaryButton("Thử lại", 494, 192, 90, 26);
            btnWinDlRetry.Visible = false;
            btnWinDlRetry.Click += delegate(object s, EventArgs e)
            {
                // An empty language list means the catalog itself failed, so the catalog is loaded
                // again. Otherwise only the remote step for the chosen language is retried.
                if (cboWinLang.Items.Count == 0) LoadWinCatalog();
                else LoadWinRemote();
            };
            page.Controls.Add(btnWinDlRetry);

            // File ISO có sẵn
            lblWinIsoTitle = CreateFieldLabel(page, "File ISO", 20, 140);
            txtWinIso = new TextBox();
            txtWinIso.Location = new Point(20, 162);
            txtWinIso.Size = new Size(466, 26);
            txtWinIso.ReadOnly = true;
            txtWinIso.BackColor = Color.White;
            txtWinIso.HandleCreated += delegate(object s, EventArgs e)
            {
                // The cue banner can only be sent once the control has a window handle. A wParam
                // of 1 keeps the hint visible while the box has focus.
                SendMessage(txtWinIso.Handle, EM_SETCUEBANNER, (IntPtr)1, "Bấm \"Duyệt...\" để chọn file ISO Windows");
            };
            page.Controls.Add(txtWinIso);
            Glass.Field(txtWinIso);

            btnWinBrowse = CreateSecondaryButton("Duyệt...", 494, 161, 90, 26);
            btnWinBrowse.Click += new EventHandler(BtnWinBrowse_Click);
            page.Controls.Add(btnWinBrowse);

            lblWinIsoInfo = new Label();
            lblWinIsoInfo.Location = new Point(20, 196);
            lblWinIsoInfo.Size = new Size(466, 20);
            lblWinIsoInfo.AutoEllipsis = true;
            lblWinIsoInfo.ForeColor = TextSub;
            page.Controls.Add(lblWinIsoInfo);

            // Chọn phiên bản trong file (chung cho cả hai chế độ)
            CreateFieldLabel(page, "Phiên bản Windows", 20, 226);
            cboWinEdition = new GlassComboBox();
            cboWinEdition.DropDownStyle = ComboBoxStyle.DropDownList;
            cboWinEdition.Location = new Point(20, 248);
            cboWinEdition.Size = new Size(564, 24);
            cboWinEdition.Enabled = false;
            // A change of edition refreshes the hint under the list and the navigation state.
            cboWinEdition.SelectedIndexChanged += delegate(object s, EventArgs e)
            {
                UpdateWinEditionHint();
                UpdateNavState();
            };
            page.Controls.Add(cboWinEdition);

            lblWinEditionHint = new Label();
            lblWinEditionHint.Location = new Point(20, 282);
            lblWinEditionHint.Size = new Size(564, 56);
            lblWinEditionHint.ForeColor = TextSub;
            page.Controls.Add(lblWinEditionHint);

            // Việt hoá Windows sẽ phải làm sau, vì Microsoft không có bộ cài tiếng Việt
            lblWinLangNote = new Label();
            lblWinLangNote.Location = new Point(20, 338);
            lblWinLangNote.Size = new Size(564, 20);
            lblWinLangNote.ForeColor = TextSub;
            lblWinLangNote.Text = "Microsoft không có bộ cài tiếng Việt. Cài xong muốn dùng tiếng Việt: Settings \u203a Time & language \u203a Language.";
            lblWinLangNote.Visible = false;
            page.Controls.Add(lblWinLangNote);

            // Both modes' fields start hidden and are shown later by WinSourceModeChanged.
            lblWinIsoTitle.Visible = txtWinIso.Visible = btnWinBrowse.Visible = false;
            lblWinProductTitle.Visible = cboWinProduct.Visible = lblWinLangTitle.Visible = cboWinLang.Visible = false;
        }

        void BuildWinTargetPage(Panel page)
        {
            CreatePageTitle(page, "Cài Windows vào đâu?", "Chọn một cách cài.");

            rbWinReinstall = new ChoiceCard();
            rbWinReinstall.Glyph = "\uE72C";
            rbWinReinstall.Title = "Cài lại ổ " + systemDrive;
            rbWinReinstall.Description = "Thay Windows đang dùng bằng bản mới. Toàn bộ dữ liệu trên ổ " + systemDrive + " sẽ bị xoá.";
            rbWinReinstall.Location = new Point(20, 62);
            rbWinReinstall.Size = new Size(276, 150);
            page.Controls.Add(rbWinReinstall);

            rbWinOther = new ChoiceCard();
            rbWinOther.Glyph = "\uEDA2";
            rbWinOther.Title = "Cài sang ổ khác";
            rbWinOther.Description = "Giữ Windows đang dùng. Khi bật máy sẽ có menu để chọn Windows.";
            rbWinOther.Location = new Point(308, 62);
            rbWinOther.Size = new Size(276, 150);
            page.Controls.Add(rbWinOther);

            // Changing the install mode clears the drive list and refills it, since each mode
            // lists different drives.
            rbWinReinstall.CheckedChanged += delegate(object s, EventArgs e)
            {
                if (rbWinReinstall.Checked) { cboWinDrive.Items.Clear(); FillWinDrives(null); }
            };
            rbWinOther.CheckedChanged += delegate(object s, EventArgs e)
            {
                if (rbWinOther.Checked) { cboWinDrive.Items.Clear(); FillWinDrives(null); }
            };

            lblWinDriveTitle = CreateFieldLabel(page, "", 20, 228);
            cboWinDrive = new GlassComboBox();
            cboWinDrive.DropDownStyle = ComboBoxStyle.DropDownList;
            cboWinDrive.Location = new Point(20, 250);
            cboWinDrive.Size = new Size(564, 24);
            cboWinDrive.SelectedIndexChanged += delegate(object s, EventArgs e) { UpdateWinDriveHint(); };
            page.Controls.Add(cboWinDrive);

            lblWinDriveHint = new Label();
            lblWinDriveHint.Location = new Point(20, 232);
            lblWinDriveHint.Size = new Size(564, 80);
            lblWinDriveHint.ForeColor = TextSub;
            page.Controls.Add(lblWinDriveHint);

            // The drive fields start hidden.
            lblWinDriveTitle.Visible = cboWinDrive.Visible = lblWinDriveHint.Visible = false;
        }

        void BuildWinDrivePage(Panel page)
        {
            CreatePageTitle(page, "Chọn ổ để cài Windows", "Ổ được chọn sẽ bị xoá toàn bộ dữ liệu.");

            lvWinDrive = new ListView();
            lvWinDrive.View = View.Details;
            lvWinDrive.FullRowSelect = true;
            lvWinDrive.MultiSelect = false;
            lvWinDrive.HideSelection = false;
            lvWinDrive.HeaderStyle = ColumnHeaderStyle.Nonclickable;
            lvWinDrive.ShowItemToolTips = true;
            lvWinDrive.BorderStyle = BorderStyle.FixedSingle;
            lvWinDrive.Location = new Point(20, 62);
            lvWinDrive.Size = new Size(564, 170);
            lvWinDrive.Columns.Add("Ổ", 54);
            lvWinDrive.Columns.Add("Tên", 300);
            lvWinDrive.Columns.Add("Dung lượng", 92);
            lvWinDrive.Columns.Add("Đã dùng", 92);
            // Rows match cboWinDrive items index for index, so a row selection is copied straight
            // to the combo. Clearing the selection sets the combo to -1. The handler does nothing
            // while FillWinDriveList is rebuilding the list.
            lvWinDrive.SelectedIndexChanged += delegate(object s, EventArgs e)
            {
                if (winFillingDriveList) return;
                int i = lvWinDrive.SelectedIndices.Count > 0 ? lvWinDrive.SelectedIndices[0] : -1;
                if (cboWinDrive.SelectedIndex != i) cboWinDrive.SelectedIndex = i;
            };
            page.Controls.Add(lvWinDrive);

            lblWinPickHint = new Label();
            lblWinPickHint.Location = new Point(20, 244);
            lblWinPickHint.Size = new Size(430, 100);
            lblWinPickHint.ForeColor = TextSub;
            page.Controls.Add(lblWinPickHint);

            btnWinNewPart = CreateSecondaryButton("Tạo ổ mới...", 460, 242, 124, 28);
            btnWinNewPart.Click += delegate(object s, EventArgs e) { GoCreateWinPartition(); };
            page.Controls.Add(btnWinNewPart);
        }

        /// <summary>
        /// Finds the PartInfo from the shrink-source list whose letter matches, ignoring case.
        /// Returns null when that list hasn't been built or has no match.
        /// </summary>
        PartInfo ScannedPart(string letter)
        {
            if (lvShrinkFrom == null) return null;
            foreach (ListViewItem it in lvShrinkFrom.Items)
            {
                PartInfo p = it.Tag as PartInfo;
                if (p != null && p.Letter != null && p.Letter.Equals(letter, StringComparison.OrdinalIgnoreCase))
                    return p;
            }
            return null;
        }

        /// <summary>
        /// Rebuilds the list from cboWinDrive.Items in the same order and puts back the combo's
        /// current selection. winFillingDriveList stays set the whole time, so these selection
        /// changes don't feed back into the combo.
        /// </summary>
        void FillWinDriveList()
        {
            if (lvWinDrive == null) return;
            long need = WinTargetNeed;
            int pick = cboWinDrive.SelectedIndex;
            winFillingDriveList = true;
            lvWinDrive.BeginUpdate();
            lvWinDrive.Items.Clear();
            foreach (WinDriveItem it in cboWinDrive.Items)
            {
                ScannedPart(it.Letter);
                string label = string.IsNullOrEmpty(it.Label) ? "(không tên)" : it.Label;
                bool otherWin = false;
                // A drive that has a Windows\System32 folder is marked as another Windows. Access
                // errors count as not found.
                try { otherWin = Directory.Exists(it.Letter + "\\Windows\\System32"); } catch { }
                if (otherWin) label += " (Windows khác)";
                else if (IsWinPeLabel(it.Label)) label += " (ổ WinPE)";
                ListViewItem row = new ListViewItem(new string[] {
                    it.Letter, label, FormatSize(it.Total), FormatSize(it.Total - it.Free) });
                row.Tag = it;
                // Drives smaller than WinTargetNeed are greyed and get a tooltip, but they stay in
                // the list and can still be selected.
                if (it.Total < need)
                {
                    row.ForeColor = Color.FromArgb(160, 160, 160);
                    row.ToolTipText = "Ổ quá nhỏ: cần tối thiểu " + FormatSize(need) + ".";
                }
                lvWinDrive.Items.Add(row);
            }
            if (pick >= 0 && pick < lvWinDrive.Items.Count)
            {
                lvWinDrive.Items[pick].Selected = true;
                lvWinDrive.Items[pick].Focused = true;
                lvWinDrive.Items[pick].EnsureVisible();
            }
            lvWinDrive.EndUpdate();
            // Rows are grouped by disk through the scanned PartInfo for their letter. Rows with no
            // match get null.
            ApplyDiskGroups(lvWinDrive, delegate(ListViewItem it)
            {
                WinDriveItem wd = it.Tag as WinDriveItem;
                return wd == null ? null : ScannedPart(wd.Letter);
            });
            winFillingDriveList = false;
        }

        void BuildWinSetupPage(Panel page)
        {
            CreatePageTitle(page, "Thiết lập Windows mới", "Dùng cho lần khởi động đầu tiên của Windows mới.");

            chkWinSkipOobe = new CheckBox();
            chkWinSkipOobe.Text = "Tự động hoàn tất thiết lập ban đầu (khuyên dùng)";
            chkWinSkipOobe.Font = new Font("Segoe UI", 9f, FontStyle.Bold);
            chkWinSkipOobe.Location = new Point(20, 58);
            chkWinSkipOobe.Size = new Size(564, 22);
            chkWinSkipOobe.Checked = true;
            // The account and password fields can be edited only while automatic setup is checked.
            chkWinSkipOobe.CheckedChanged += delegate(object s, EventArgs e)
            {
                txtWinUser.Enabled = txtWinPass.Enabled = chkWinSkipOobe.Checked;
            };
            page.Controls.Add(chkWinSkipOobe);
            AddNote(page, "Không hỏi tài khoản Microsoft, mạng, quyền riêng tư... Vào thẳng màn hình chính.", 38, 81);

            CreateFieldLabel(page, "Tên tài khoản", 20, 114);
            txtWinUser = new TextBox();
            txtWinUser.Location = new Point(20, 136);
            txtWinUser.Size = new Size(270, 24);
            // Account names are capped at 20 characters and passwords at 64. The account name
            // defaults to "Admin", and the password may be left blank.
            txtWinUser.MaxLength = 20;
            txtWinUser.Text = "Admin";
            page.Controls.Add(txtWinUser);
            Glass.Field(txtWinUser);

            CreateFieldLabel(page, "Mật khẩu", 314, 114);
            txtWinPass = new TextBox();
            txtWinPass.Location = new Point(314, 136);
            txtWinPass.Size = new Size(270, 24);
            txtWinPass.MaxLength = 64;
            txtWinPass.UseSystemPasswordChar = true;
            page.Controls.Add(txtWinPass);
            Glass.Field(txtWinPass);

            AddNote(page, "Để trống mật khẩu nếu không cần. Tài khoản có quyền quản trị (Administrator).", 20, 164);

            chkWinDrivers = new CheckBox();
            chkWinDrivers.Text = "Giữ driver của máy này";
            chkWinDrivers.Font = new Font("Segoe UI", 9f, FontStyle.Bold);
            chkWinDrivers.Location = new Point(20, 198);
            chkWinDrivers.Size = new Size(564, 22);
            chkWinDrivers.Checked = true;
            page.Controls.Add(chkWinDrivers);
            lblWinDrvNote = AddNote(page, "Wi-Fi, âm thanh, card màn hình... dùng được ngay, không phải cài lại driver.", 38, 221);

            BuildWinAppsUi(page);
            BuildWinPeAddonUi(page);
        }

        void BuildWinAppsUi(Panel page)
        {
            chkWinApps = new CheckBox();
            chkWinApps.Text = "Cài thêm ứng dụng";
            chkWinApps.Font = new Font("Segoe UI", 9f, FontStyle.Bold);
            chkWinApps.Location = new Point(20, 256);
            chkWinApps.Size = new Size(564, 22);
            // When the user checks the box while winAppsBlocked holds a message, the box is
            // unchecked again and the message is shown. The layout is refreshed after every change
            // made by the user.
            chkWinApps.CheckedChanged += delegate(object s, EventArgs e)
            {
                if (winAppsSetting) return;
                if (chkWinApps.Checked && winAppsBlocked != null)
                {
                    SetWinAppsChecked(false);
                    MessageBox.Show(winAppsBlocked, "Cài thêm ứng dụng",
                                    MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
                LayoutWinSetup();
            };
            page.Controls.Add(chkWinApps);

            // One hidden checkbox per catalog entry, with the WinApp in Tag and its Default as the
            // first state. The boxes are added to chkWinAppItems. Their position is not set here.
            foreach (WinApp a in WinApps.Catalog)
            {
                CheckBox c = new CheckBox();
                c.Text = a.Name;
                c.Tag = a;
                c.Checked = a.Default;
                c.Visible = false;
                c.Size = new Size(104, 22);
                page.Controls.Add(c);
                chkWinAppItems.Add(c);
            }
        }

        /// <summary>
        /// Sets the checkbox without running its user handler. The finally block clears
        /// winAppsSetting even if setting Checked throws.
        /// </summary>
        void SetWinAppsChecked(bool v)
        {
            winAppsSetting = true;
            try { chkWinApps.Checked = v; }
            finally { winAppsSetting = false; }
        }
    }
}
