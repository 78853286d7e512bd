/*
 * Removes what the installer and main program set up: leftover files and registry entries, boot
 * menu entries, and, if the user opts in, the WinPE partitions listed in a record file. On load, a
 * thread-pool job asks PowerShell which recorded partitions still exist and hands the list back to
 * the UI thread, where UpdateUi recomputes every option's state and the status line. Clicking the
 * button checks that no other EasyWin process is open, asks for confirmation, and starts a
 * BackgroundWorker. The worker clears the boot menu, deletes partitions, removes app traces and
 * then the state folder, in that order, collecting failures as warnings instead of stopping. When
 * the window closes, the install folder is deleted by a separate cmd process that waits a few
 * seconds first.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;

namespace EasyWin
{
// ============================================================
// Gỡ cài đặt — đưa máy về như trước khi dùng EasyWin.
//
// Chỉ đụng đến thứ EasyWin tự tạo:
//   • Thư mục cài đặt + Uninstall.exe
//   • Mục trong Settings > Apps (khoá Uninstall\EasyWin)
//   • Lối tắt trên Desktop (khoá DesktopShortcut) + thư mục Start Menu
//   • Entry WinPE trong Menu khởi động
//   • Ổ WinPE do EasyWin tạo; chỉ khi người dùng tích vào và xác nhận —
//     dung lượng trả về cho ổ Windows liền kề.
// ============================================================
public class UninstallForm : Form
{
    /// <summary>
    /// ReadValue checks these two keys in this order, so the current key wins over the legacy one,
    /// and RemoveAppTraces deletes both.
    /// </summary>
    internal const string UninstallKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\EasyWin";
    internal const string LegacyUninstallKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\EasywinPE";

    /// <summary>
    /// chkPart implies chkBoot: while chkPart is ticked, UpdateUi keeps chkBoot ticked and
    /// disabled.
    /// </summary>
    ChoiceCard chkApp, chkBoot, chkPart;
    Label lblWarn, lblStatus;
    ProgressBar progressBar;
    Button btnCancel, btnUninstall;
    System.ComponentModel.BackgroundWorker worker;

    /// <summary>
    /// Replaced as a whole on the UI thread when the scan returns; the worker's boot step reads
    /// this field directly, not the options snapshot.
    /// </summary>
    List<WinPePart> parts = new List<WinPePart>();
    /// <summary>
    /// Stays true until the background scan delivers its result, and keeps chkPart disabled until
    /// then.
    /// </summary>
    bool loadingParts = true;
    string installDir;
    /// <summary>
    /// Set once the worker completes; from then on the main button closes the form and every option
    /// stays locked.
    /// </summary>
    bool finished;
    /// <summary>
    /// Decided at completion from chkApp, and read in FormClosed to trigger the delayed folder
    /// removal.
    /// </summary>
    bool removeFolderOnClose;

    public UninstallForm()
    {
        InitializeComponent();
        try { Icon = AppAssets.LoadIcon(); } catch { }

        // Read here, before any uninstall runs, because RemoveAppTraces deletes the registry key
        // that holds InstallLocation.
        installDir = ReadInstallDir();
        UpdateUi();

        // Ket qua tra ve qua BeginInvoke: chi bat dau khi cua so da co handle.
        Load += delegate { ThreadPool.QueueUserWorkItem(delegate
        {
            // Runs off the UI thread because it starts PowerShell; it returns an empty list on any
            // error rather than throwing.
            List<WinPePart> found = FindCreatedPartitions();
            try
            {
                // BeginInvoke throws if the window handle is already gone, for example when the
                // form was closed during the scan; the result is then dropped.
                BeginInvoke((Action)delegate
                {
                    parts = found;
                    loadingParts = false;
                    UpdateUi();
                });
            }
            catch { }
        }); };
    }

    /// <summary>
    /// Besides layout, this wires the rule that the form cannot close while the worker runs, and
    /// the hook that schedules folder removal after it closes.
    /// </summary>
    void InitializeComponent()
    {
        Text = "Gỡ cài đặt EasyWin";
        ClientSize = new Size(544, 492);
        StartPosition = FormStartPosition.CenterScreen;
        FormBorderStyle = FormBorderStyle.FixedSingle;
        MaximizeBox = false;
        Font = new Font("Segoe UI", 9F);
        BackColor = Color.FromArgb(243, 243, 243);
        Glass.ApplyBackground(this, 72, 434);

        GlassPanel main = new GlassPanel();
        main.Bounds = new Rectangle(8, 0, ClientSize.Width - 16, ClientSize.Height);
        Controls.Add(main);

        Label header = new Label();
        header.Text = "Gỡ cài đặt EasyWin";
        header.Font = new Font("Segoe UI", 15f, FontStyle.Bold);
        header.ForeColor = Glass.HeaderFore;
        header.Location = new Point(18, 12);
        header.AutoSize = true;
        main.Controls.Add(header);
        Label headerSub = new Label();
        headerSub.Text = "Đưa máy về như trước khi dùng EasyWin";
        headerSub.ForeColor = Glass.HeaderSub;
        headerSub.Location = new Point(21, 40);
        headerSub.AutoSize = true;
        main.Controls.Add(headerSub);

        Label lblOpt = new Label();
        lblOpt.Text = "Chọn những gì muốn gỡ";
        lblOpt.Font = new Font("Segoe UI", 11f, FontStyle.Bold);
        lblOpt.ForeColor = MainForm.TextMain;
        lblOpt.Location = new Point(18, 100);
        lblOpt.AutoSize = true;
        main.Controls.Add(lblOpt);

        chkApp = AddOption(main, 134, "\uE71D",
            "Phần mềm EasyWin",
            "Thư mục cài đặt, biểu tượng và mục trong Settings > Apps.");
        chkBoot = AddOption(main, 206, "\uE7F4",
            "WinPE trong menu khởi động",
            "Bật máy vào thẳng Windows. Không xoá dữ liệu.");
        chkPart = AddOption(main, 278, "\uEDA2", "Ổ WinPE", "");
        chkApp.Checked = true;
        chkBoot.Checked = true;
        chkPart.Checked = false;
        chkApp.CheckedChanged += delegate { UpdateUi(); };
        chkBoot.CheckedChanged += delegate { UpdateUi(); };
        chkPart.CheckedChanged += delegate { UpdateUi(); };

        lblWarn = new Label();
        lblWarn.Text = "Dữ liệu trên ổ WinPE sẽ bị xoá vĩnh viễn. Hãy chép ra chỗ khác trước nếu cần.";
        lblWarn.Font = new Font("Segoe UI", 9f, FontStyle.Bold);
        lblWarn.ForeColor = Color.FromArgb(196, 43, 28);
        lblWarn.Location = new Point(22, 350);
        lblWarn.Size = new Size(484, 20);
        main.Controls.Add(lblWarn);

        lblStatus = new Label();
        lblStatus.Location = new Point(22, 376);
        lblStatus.Size = new Size(484, 20);
        lblStatus.ForeColor = MainForm.TextSub;
        lblStatus.AutoEllipsis = true;
        main.Controls.Add(lblStatus);

        progressBar = new ProgressBar();
        progressBar.Location = new Point(20, 400);
        progressBar.Size = new Size(488, 6);
        progressBar.Visible = false;
        main.Controls.Add(progressBar);

        btnCancel = new GlassButton();
        btnCancel.Text = "Huỷ";
        btnCancel.Size = new Size(100, 34);
        btnCancel.Location = new Point(250, 446);
        btnCancel.Click += delegate { Close(); };
        main.Controls.Add(btnCancel);

        btnUninstall = new GlassButton { Primary = true };
        btnUninstall.Text = "Gỡ cài đặt";
        btnUninstall.Font = new Font("Segoe UI", 9.5f, FontStyle.Bold);
        btnUninstall.Size = new Size(150, 34);
        btnUninstall.Location = new Point(358, 446);
        btnUninstall.Click += BtnUninstall_Click;
        main.Controls.Add(btnUninstall);

        worker = new System.ComponentModel.BackgroundWorker();
        worker.WorkerReportsProgress = true;
        worker.DoWork += Worker_DoWork;
        worker.ProgressChanged += delegate(object s, System.ComponentModel.ProgressChangedEventArgs e)
        {
            progressBar.Value = Math.Max(0, Math.Min(100, e.ProgressPercentage));
            if (e.UserState != null) lblStatus.Text = e.UserState.ToString();
        };
        worker.RunWorkerCompleted += Worker_RunWorkerCompleted;

        FormClosing += delegate(object s, FormClosingEventArgs e)
        {
            if (worker.IsBusy) e.Cancel = true;
        };
        FormClosed += delegate
        {
            if (removeFolderOnClose) ScheduleFolderRemoval(installDir);
        };
    }

    /// <summary>
    /// Builds one multi-select card at a fixed x and the given y, adds it to the parent and returns
    /// it for wiring.
    /// </summary>
    static ChoiceCard AddOption(Panel parent, int y, string glyph, string title, string desc)
    {
        ChoiceCard c = new ChoiceCard();
        c.Multi = true;
        c.Glyph = glyph;
        c.Title = title;
        c.Description = desc;
        c.Location = new Point(20, y);
        c.Size = new Size(488, 66);
        parent.Controls.Add(c);
        return c;
    }

    /// <summary>
    /// Called from the constructor, the scan callback, every checkbox change, the click handler and
    /// completion. It never starts work; it only syncs enablement, the partition description and
    /// the status text with the current state.
    /// </summary>
    void UpdateUi()
    {
        bool busy = worker.IsBusy;
        if (loadingParts)
        {
            SetPartText("Đang tìm ổ WinPE do EasyWin tạo...");
            chkPart.Enabled = false;
        }
        else if (parts.Count == 0)
        {
            SetPartText("Không có ổ WinPE do EasyWin tạo. Ổ có sẵn từ trước không bị đụng tới.");
            // Forced off so that opt.Partitions stays empty when there is nothing to delete.
            chkPart.Checked = false;
            chkPart.Enabled = false;
        }
        else
        {
            StringBuilder sb = new StringBuilder();
            foreach (WinPePart p in parts)
            {
                if (sb.Length > 0) sb.Append("; ");
                // Capitalizes only the first character of the name, so a name "x drive" is shown
                // as "X drive", followed by its size and where the space will go.
                sb.Append(char.ToUpper(p.Name[0]) + p.Name.Substring(1) + " (" + MainForm.FormatSize(p.Size) + ") → ");
                sb.Append(p.Adjacent && !string.IsNullOrEmpty(p.SourceLetter)
                    ? "trả lại cho ổ " + p.SourceLetter + ":" : "thành vùng trống");
            }
            SetPartText(sb.ToString());
            chkPart.Enabled = !busy && !finished;
        }

        // Partition deletion always brings boot menu removal with it, because the worker must drop
        // boot entries before the partition they point to disappears.
        if (chkPart.Checked) chkBoot.Checked = true;
        chkBoot.Enabled = !busy && !finished && !chkPart.Checked;
        chkApp.Enabled = !busy && !finished;
        lblWarn.Visible = chkPart.Checked;

        if (!finished)
        {
            // The button needs at least one ticked option and an idle worker.
            btnUninstall.Enabled = !busy && (chkApp.Checked || chkBoot.Checked || chkPart.Checked);
            if (!busy)
            {
                if (!chkApp.Checked && !chkBoot.Checked && !chkPart.Checked)
                    lblStatus.Text = "Hãy chọn ít nhất một mục để gỡ.";
                else if (!chkBoot.Checked && chkApp.Checked)
                    lblStatus.Text = "WinPE vẫn còn trong Menu khởi động, chỉ gỡ phần mềm.";
                else
                    lblStatus.Text = "Sẵn sàng gỡ cài đặt.";
            }
        }
    }

    /// <summary>
    /// Skips the redraw when the text is unchanged, since UpdateUi runs on every checkbox change.
    /// </summary>
    void SetPartText(string text)
    {
        if (chkPart.Description == text) return;
        chkPart.Description = text;
        chkPart.Invalidate();
    }

    /// <summary>
    /// After completion the same button reads "Đóng" and simply closes the form.
    /// </summary>
    void BtnUninstall_Click(object sender, EventArgs e)
    {
        if (finished) { Close(); return; }
        if (worker.IsBusy) return;

        // This process is excluded, so only another running instance under either name blocks the
        // uninstall.
        int self = Process.GetCurrentProcess().Id;
        List<Process> running = new List<Process>(Process.GetProcessesByName("EasyWin"));
        running.AddRange(Process.GetProcessesByName("EasywinPE"));
        foreach (Process p in running)
        {
            if (p.Id != self)
            {
                MessageBox.Show("EasyWin đang mở. Hãy đóng cửa sổ EasyWin rồi bấm \"Gỡ cài đặt\" lại.",
                    "Thông báo", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
        }

        // A snapshot of the checkboxes is passed to the worker, so the background thread does not
        // read them.
        UninstallOptions opt = new UninstallOptions();
        opt.App = chkApp.Checked;
        opt.Boot = chkBoot.Checked;

        StringBuilder confirm = new StringBuilder("Công cụ sẽ:\n");
        if (opt.App) confirm.Append("• Gỡ phần mềm EasyWin khỏi máy.\n");
        if (opt.Boot) confirm.Append("• Xoá WinPE khỏi Menu khởi động.\n");
        MessageBoxIcon iconLevel = MessageBoxIcon.Question;
        if (chkPart.Checked)
        {
            // All found partitions are included; there is no per-partition choice.
            opt.Partitions.AddRange(parts);
            foreach (WinPePart p in parts)
            {
                confirm.Append("• XOÁ " + p.Name + " (" + MainForm.FormatSize(p.Size) + ")" +
                    (p.Adjacent && !string.IsNullOrEmpty(p.SourceLetter) ? " và trả dung lượng lại cho ổ " + p.SourceLetter + ":" : "") + ".\n");
            }
            confirm.Append("\nTOÀN BỘ DỮ LIỆU TRÊN Ổ WINPE SẼ BỊ XOÁ VĨNH VIỄN, không khôi phục được.\n");
            confirm.Append("Dữ liệu trên các ổ khác được giữ nguyên.\n");
            confirm.Append("Không tắt máy trong lúc thực hiện (có thể mất vài phút).\n");
            iconLevel = MessageBoxIcon.Warning;
        }
        confirm.Append("\nBạn có chắc chắn muốn tiếp tục không?");

        // Button2 (No) is the default, so pressing Enter cancels.
        if (MessageBox.Show(confirm.ToString(), "Xác nhận gỡ cài đặt",
            MessageBoxButtons.YesNo, iconLevel, MessageBoxDefaultButton.Button2) != DialogResult.Yes)
            return;

        // Disabled before RunWorkerAsync; the UpdateUi that follows sees IsBusy as true and locks
        // every option.
        btnCancel.Enabled = false;
        btnUninstall.Enabled = false;
        progressBar.Visible = true;
        UseWaitCursor = true;
        worker.RunWorkerAsync(opt);
        UpdateUi();
    }

    /// <summary>
    /// Runs on a worker thread. Each step catches its own errors into warnings, so a failed step
    /// does not stop the later ones, and the list becomes e.Result.
    /// </summary>
    void Worker_DoWork(object sender, System.ComponentModel.DoWorkEventArgs e)
    {
        UninstallOptions opt = (UninstallOptions)e.Argument;
        System.ComponentModel.BackgroundWorker bg = (System.ComponentModel.BackgroundWorker)sender;
        List<string> warnings = new List<string>();

        // 1. Menu khởi động — phải làm TRƯỚC khi xoá ổ WinPE.
        if (opt.Boot)
        {
            bg.ReportProgress(10, "Đang xoá WinPE khỏi Menu khởi động...");
            try
            {
                MainForm.DeleteRecordedEntries();
                // Iterates every found partition, not only those chosen for deletion, so RAM-disk
                // entries are removed for any recorded partition that still has a letter.
                foreach (WinPePart p in parts)
                {
                    if (!string.IsNullOrEmpty(p.Letter))
                        MainForm.RemoveRamdiskEntries(p.Letter + ":");
                }
            }
            catch (Exception ex)
            {
                warnings.Add("Menu khởi động: " + ex.Message);
            }
        }

        // 2. Ổ WinPE.
        int idx = 0;
        foreach (WinPePart p in opt.Partitions)
        {
            // Integer math with post-increment: with three partitions the steps start at 25, 41
            // and 58 percent; with two, at 25 and 50.
            int basePct = 25 + 50 * idx++ / Math.Max(1, opt.Partitions.Count);
            bg.ReportProgress(basePct, "Đang xoá " + p.Name + "...");

            string err = null, extendErr = null;
            bool ok = false;
            // The script reports through tagged lines: STEP|extend updates progress, EXT|fail|msg
            // records a failed extend, OK| marks success and ERR|msg a failure. STEP|delete,
            // EXT|ok and EXT|none are ignored here.
            MainForm.RunPowerShellLines(BuildDeletePartitionScript(p.Volume, p.SourceVolume), delegate(string line)
            {
                line = line.Trim();
                if (line == "STEP|extend")
                {
                    bg.ReportProgress(basePct + 10, "Đang trả dung lượng lại cho ổ " + p.SourceLetter + ": (có thể mất vài phút, KHÔNG tắt máy)...");
                }
                else if (line.StartsWith("EXT|fail|"))
                {
                    extendErr = line.Substring("EXT|fail|".Length);
                }
                else if (line.StartsWith("OK|"))
                {
                    ok = true;
                }
                else if (line.StartsWith("ERR|"))
                {
                    err = line.Substring("ERR|".Length);
                }
            });

            // OK|gone also sets ok, so a partition that has already vanished is still removed from
            // the record file.
            if (ok)
            {
                ForgetPartition(p.Volume);
                if (extendErr != null)
                    warnings.Add("Đã xoá " + p.Name + " nhưng chưa trả được dung lượng cho ổ " + p.SourceLetter +
                        ": (" + extendErr + "). Phần dung lượng này thành vùng trống, có thể gộp lại bằng Disk Management (Extend Volume).");
            }
            else
            {
                // With neither OK nor ERR seen, the warning says Windows returned no result.
                warnings.Add("Không xoá được " + p.Name + ": " + (err != null ? err : "Windows không trả về kết quả") + ".");
            }
        }

        // 3. Phần mềm — lối tắt, Start Menu, registry.
        if (opt.App)
        {
            bg.ReportProgress(85, "Đang gỡ phần mềm EasyWin...");
            RemoveAppTraces();
        }

        // Thư mục trạng thái: chỉ xoá khi không còn ổ WinPE nào được ghi lại.
        if (opt.Boot)
        {
            try
            {
                // The state folder is deleted only when the record file is missing or blank.
                // ForgetPartition deletes the file once its last line is removed, so this succeeds
                // only after every recorded partition is gone.
                bool left = File.Exists(MainForm.PartitionFile) &&
                    File.ReadAllText(MainForm.PartitionFile).Trim().Length > 0;
                string dir = Path.GetDirectoryName(MainForm.StateFile);
                if (!left && Directory.Exists(dir)) Directory.Delete(dir, true);
            }
            catch { }
        }

        bg.ReportProgress(100, "Xong.");
        e.Result = warnings;
    }

    /// <summary>
    /// Runs on the UI thread. An unhandled exception from DoWork arrives as e.Error and is shown as
    /// a single warning.
    /// </summary>
    void Worker_RunWorkerCompleted(object sender, System.ComponentModel.RunWorkerCompletedEventArgs e)
    {
        UseWaitCursor = false;
        finished = true;

        List<string> warnings = e.Error == null ? (e.Result as List<string>) : new List<string> { e.Error.Message };
        if (warnings == null) warnings = new List<string>();
        // The folder is removed at close only if the app option was ticked, even when other steps
        // reported warnings.
        removeFolderOnClose = chkApp.Checked;

        btnCancel.Visible = false;
        btnUninstall.Text = "Đóng";
        btnUninstall.Enabled = true;
        lblStatus.Font = new Font("Segoe UI", 9f, FontStyle.Bold);

        if (warnings.Count == 0)
        {
            lblStatus.Text = "Đã gỡ cài đặt xong. Bấm \"Đóng\" để kết thúc.";
            lblStatus.ForeColor = Color.FromArgb(15, 123, 15);
        }
        else
        {
            lblStatus.Text = "Đã gỡ xong, nhưng có " + warnings.Count + " việc chưa làm được.";
            lblStatus.ForeColor = Color.FromArgb(196, 43, 28);
            MessageBox.Show(string.Join("\n\n", warnings.ToArray()), "Gỡ cài đặt chưa trọn vẹn",
                MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
        UpdateUi();
    }

    // ---- Đọc vết còn sót ---------------------------------------------------

    static RegistryKey OpenHklm()
    {
        // An explicit view is used so that a 32-bit process reads the 64-bit Uninstall keys
        // instead of the redirected WOW6432Node copies.
        return RegistryKey.OpenBaseKey(RegistryHive.LocalMachine,
            Environment.Is64BitOperatingSystem ? RegistryView.Registry64 : RegistryView.Registry32);
    }

    /// <summary>
    /// Returns the first non-empty value found across the two keys, or null when both lack it or
    /// the registry cannot be read.
    /// </summary>
    static string ReadValue(string name)
    {
        try
        {
            using (RegistryKey hklm = OpenHklm())
            {
                // Tên hiện tại EasyWin, tên cũ EasywinPE.
                string[] keys = { UninstallKey, LegacyUninstallKey };
                foreach (string k in keys)
                {
                    using (RegistryKey sk = hklm.OpenSubKey(k))
                    {
                        object v = sk == null ? null : sk.GetValue(name);
                        if (v != null && v.ToString().Length > 0)
                            return v.ToString();
                    }
                }
                return null;
            }
        }
        catch { return null; }
    }

    static string ReadInstallDir()
    {
        // Chuẩn hoá: giá trị đã ghi có thể có dấu "\" cuối — kiểm tra
        // "gốc ổ" phải làm trên đường dẫn thật, không phải chuỗi thô.
        string raw = ReadValue("InstallLocation");
        if (string.IsNullOrEmpty(raw)) return null;
        string path;
        // Example: "\"C:\\Program Files\\EasyWin\\\"" has its quotes stripped, is resolved and
        // loses the trailing backslash, giving C:\Program Files\EasyWin; a bare C:\ becomes C:.
        try { path = Path.GetFullPath(raw.Trim().Trim('"')); }
        catch { return null; }
        return path.TrimEnd('\\');
    }

    static void TryDeleteFile(string path)
    {
        try
        {
            if (!string.IsNullOrEmpty(path) && File.Exists(path))
            {
                // Clears read-only and similar attributes first, because File.Delete fails on a
                // read-only file.
                File.SetAttributes(path, FileAttributes.Normal);
                File.Delete(path);
            }
        }
        catch { }
    }

    static void TryDeleteDir(string path)
    {
        try
        {
            if (!string.IsNullOrEmpty(path) && Directory.Exists(path))
                Directory.Delete(path, true);
        }
        catch { }
    }

    // ---- Gỡ vết phần mềm ---------------------------------------------------

    void RemoveAppTraces()
    {
        // The shortcut path recorded at install comes first; then both current and legacy shortcut
        // names are tried on the user and public desktops.
        TryDeleteFile(ReadValue("DesktopShortcut"));
        string[] shortcuts = { "EasywinPE.lnk", "EasyWin.lnk" };
        foreach (string shortcut in shortcuts)
        {
            TryDeleteFile(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), shortcut));
            TryDeleteFile(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonDesktopDirectory), shortcut));
        }

        // Thư mục Start Menu: đường dẫn ghi lúc cài là chuẩn nhất, nhưng
        // nếu nó không còn (đổi cách cài, dọn tay) thì đoán theo tên.
        string startMenu = ReadValue("StartMenuFolder");
        // && binds tighter than ||: the recorded folder is deleted only when its last segment is
        // EasywinPE or EasyWin.
        if (!string.IsNullOrEmpty(startMenu) && Path.GetFileName(startMenu.TrimEnd('\\')).Equals("EasywinPE", StringComparison.OrdinalIgnoreCase) ||
            !string.IsNullOrEmpty(startMenu) && Path.GetFileName(startMenu.TrimEnd('\\')).Equals("EasyWin", StringComparison.OrdinalIgnoreCase))
            TryDeleteDir(startMenu);
        string[] menuFolders = { "EasywinPE", "EasyWin" };
        foreach (string menuFolder in menuFolders)
        {
            TryDeleteDir(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), menuFolder));
            TryDeleteDir(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonPrograms), menuFolder));
        }

        // Registry cuối cùng — Settings > Apps. Làm SAU khi đã đọc xong
        // các đường dẫn trên.
        try
        {
            using (RegistryKey hklm = OpenHklm())
            {
                // Passing false means a missing key is not an error, so running the uninstall
                // twice is harmless.
                hklm.DeleteSubKeyTree(UninstallKey, false);
                hklm.DeleteSubKeyTree(LegacyUninstallKey, false);
            }
        }
        catch { }
    }

    /// <summary>
    /// Xoá thư mục cài đặt: Uninstall.exe đang chạy nên không tự xoá
    /// được; trình nền chờ một chút cho tiến trình này thoát rồi `rmdir`.
    /// </summary>
    static void ScheduleFolderRemoval(string dir)
    {
        try
        {
            if (string.IsNullOrEmpty(dir) || !Directory.Exists(dir)) return;

            // Tuyệt đối không rmdir một thư mục ngẫu nhiên chỉ vì giá trị
            // registry sai (ví dụ C:\).
            string root = Path.GetPathRoot(dir);
            // Example: C: or C:\ matches its own root after trimming, so a drive root is never
            // removed.
            if (string.IsNullOrEmpty(root) || dir.TrimEnd('\\').Equals(root.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase)) return;
            // Also requires one of the two executables to be inside, as evidence that this is
            // really the install folder.
            if (!File.Exists(Path.Combine(dir, "EasyWin.exe")) &&
                !File.Exists(Path.Combine(dir, "EasywinPE.exe"))) return;

            string name = Path.GetFileName(dir);

            // Chỉ dọn cả thư mục khi nó mang đúng tên app, KHÔNG bao giờ
            // `rmdir /s /q` thư mục tuỳ ý. Thư mục tên khác → chỉ
            // xoá file do ứng dụng này tạo.
            string cmd;
            if (name.Equals("EasyWin", StringComparison.OrdinalIgnoreCase) ||
                name.Equals("EasywinPE", StringComparison.OrdinalIgnoreCase))
                cmd = "rmdir /s /q \"" + dir + "\"";
            else
            {
                StringBuilder del = new StringBuilder("del /f /q");
                string[] own = { "EasyWin.exe", "EasywinPE.exe", "Uninstall.exe", "app.ico", "logo.png", "README.txt", "Go_Cai_Dat.bat" };
                foreach (string f in own) del.Append(" \"" + Path.Combine(dir, f) + "\"");
                // rmdir without /s fails if anything besides the listed files remains, so user
                // files keep the folder alive.
                cmd = del + " & rmdir \"" + dir + "\"";
            }

            ProcessStartInfo psi = new ProcessStartInfo();
            psi.FileName = Path.Combine(Environment.SystemDirectory, "cmd.exe");
            // Four pings to the loopback address take about three seconds, giving this process
            // time to exit and release its executable before deletion.
            psi.Arguments = "/c ping 127.0.0.1 -n 4 >nul & " + cmd;
            // The temp folder is used as the working directory so that cmd does not hold the
            // install folder open as its current directory.
            psi.WorkingDirectory = Path.GetTempPath();
            psi.CreateNoWindow = true;
            psi.UseShellExecute = false;
            Process.Start(psi);
        }
        catch { }
    }

    // ---- PowerShell --------------------------------------------------------

    static string PsQuote(string s)
    {
        // Doubles single quotes for a PowerShell single-quoted literal, so a'b becomes a''b; null
        // becomes an empty literal.
        return (s ?? "").Replace("'", "''");
    }

    /// <summary>
    /// Xoá ổ WinPE theo tên thiết bị (\\?\Volume{GUID}\) rồi — nếu ổ
    /// nguồn cùng đĩa — mở rộng ổ đó sát lên.
    /// </summary>
    internal static string BuildDeletePartitionScript(string peVolume, string srcVolume)
    {
        // An empty srcVolume gives $sv = '', which is false in PowerShell, so the script skips the
        // extend step.
        return DeletePartitionScript
            .Replace("__PV__", PsQuote(peVolume))
            .Replace("__SV__", PsQuote(srcVolume));
    }

    /// <summary>
    /// Stop makes any failed cmdlet jump to the outer catch, which emits ERR|. Extend errors are
    /// caught separately and emitted as EXT|fail, still followed by OK|done. The source volume is
    /// grown only on the same disk, and only when at least 64MB more space is available. Line
    /// breaks are removed from messages so each tag stays on one output line.
    /// </summary>
    const string DeletePartitionScript = @"
$ErrorActionPreference = 'Stop'
try {
  $pv = '__PV__'; $sv = '__SV__'
  $pe = @(Get-Partition | Where-Object { $_.AccessPaths -contains $pv })[0]
  if (-not $pe) { Write-Output 'OK|gone' }
  else {
    $dn = $pe.DiskNumber
    Write-Output 'STEP|delete'
    Remove-Partition -DiskNumber $dn -PartitionNumber $pe.PartitionNumber -Confirm:$false
    if ($sv) {
      $src = @(Get-Partition | Where-Object { $_.AccessPaths -contains $sv })[0]
      if ($src -and $src.DiskNumber -eq $dn) {
        Write-Output 'STEP|extend'
        try {
          try { Update-Disk -Number $dn } catch {}
          $sup = Get-PartitionSupportedSize -DiskNumber $dn -PartitionNumber $src.PartitionNumber
          if ([uint64]$sup.SizeMax -gt ([uint64]$src.Size + 64MB)) {
            Resize-Partition -DiskNumber $dn -PartitionNumber $src.PartitionNumber -Size $sup.SizeMax
            Write-Output 'EXT|ok'
          } else { Write-Output 'EXT|none' }
        } catch { Write-Output ('EXT|fail|' + ($_.Exception.Message -replace '[\r\n]+', ' ')) }
      }
    }
    Write-Output 'OK|done'
  }
} catch {
  Write-Output ('ERR|' + ($_.Exception.Message -replace '[\r\n]+', ' '))
}";

    /// <summary>Dò ổ WinPE do EasyWin tạo, theo tệp ghi lại lúc tạo.</summary>
    internal static List<WinPePart> FindCreatedPartitions()
    {
        // Uses the record file path that the main form also writes to.
        return FindCreatedPartitions(MainForm.PartitionFile);
    }

    /// <summary>
    /// Returns an empty list if the record file is absent or anything throws. Lines with fewer than
    /// seven fields, or not tagged PE, are skipped, and a size that fails to parse stays 0.
    /// </summary>
    internal static List<WinPePart> FindCreatedPartitions(string recordFile)
    {
        List<WinPePart> list = new List<WinPePart>();
        try
        {
            if (!File.Exists(recordFile)) return list;
            string script = FindPartitionsScript.Replace("__FILE__", PsQuote(recordFile));
            MainForm.RunPowerShellLines(script, delegate(string line)
            {
                string[] f = line.Trim().Split('|');
                if (f.Length < 7 || f[0] != "PE") return;
                long size;
                long.TryParse(f[3], NumberStyles.Integer, CultureInfo.InvariantCulture, out size);
                // The lock guards the list in case the line callback runs on another thread.
                lock (list)
                {
                    list.Add(new WinPePart { Volume = f[1], Letter = f[2].Trim().ToUpperInvariant(), Size = size,
                        SourceVolume = f[4], SourceLetter = f[5].Trim().ToUpperInvariant(), Adjacent = f[6].Trim() == "1" });
                }
            });
        }
        catch { }
        return list;
    }

    /// <summary>
    /// Each record line is "peVolume|sourceVolume", and records whose WinPE partition no longer
    /// exists are skipped. A drive letter counts only if its char code is at least 65 ('A').
    /// Adjacent means the same disk and the WinPE partition starting at most 64MB after the
    /// source's end, for example an end 16MB before the partition's offset. The output has seven
    /// fields, matching the C# parser.
    /// </summary>
    const string FindPartitionsScript = @"
$recs = @(Get-Content -LiteralPath '__FILE__' -ErrorAction SilentlyContinue)
$all = @(Get-Partition -ErrorAction SilentlyContinue)
foreach ($r in $recs) {
  $f = ""$r"".Split('|')
  $pv = $f[0].Trim(); $sv = ''
  if ($f.Length -gt 1) { $sv = $f[1].Trim() }
  if (-not $pv) { continue }
  $pe = @($all | Where-Object { $_.AccessPaths -contains $pv })[0]
  if (-not $pe) { continue }
  $src = $null
  if ($sv) { $src = @($all | Where-Object { $_.AccessPaths -contains $sv })[0] }
  $adj = 0; $sl = ''
  if ($src) {
    if ([int][char]$src.DriveLetter -ge 65) { $sl = ""$($src.DriveLetter)"" }
    $end = [uint64]$src.Offset + [uint64]$src.Size
    if ($src.DiskNumber -eq $pe.DiskNumber -and [uint64]$pe.Offset -ge $end -and ([uint64]$pe.Offset - $end) -le 64MB) { $adj = 1 }
  }
  $pl = ''
  if ([int][char]$pe.DriveLetter -ge 65) { $pl = ""$($pe.DriveLetter)"" }
  Write-Output ('PE|{0}|{1}|{2}|{3}|{4}|{5}' -f $pv, $pl, $pe.Size, $sv, $sl, $adj)
}";

    /// <summary>Xoá dòng của một ổ vừa bị xoá khỏi tệp ghi lại.</summary>
    static void ForgetPartition(string volume)
    {
        // Keeps only the lines whose first field differs from volume, which also drops blank
        // lines; when nothing is left the file is deleted rather than emptied.
        try
        {
            string path = MainForm.PartitionFile;
            if (!File.Exists(path)) return;
            List<string> kept = new List<string>();
            foreach (string line in File.ReadAllLines(path))
            {
                string v = line.Split('|')[0].Trim();
                if (v.Length > 0 && !v.Equals(volume, StringComparison.OrdinalIgnoreCase))
                    kept.Add(line);
            }
            if (kept.Count == 0) File.Delete(path);
            else File.WriteAllLines(path, kept.ToArray());
        }
        catch { }
    }
}
}
