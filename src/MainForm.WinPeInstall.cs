/*
 * Drives the WinPE install from the install button to the result screen, and also runs the
 * boot-menu cleanup dialog. BtnInstall_Click checks the chosen drive and mode, packs an
 * InstallParams and passes it to BeginRun. Worker_DoWork then runs on the BackgroundWorker: it may
 * download a WinPE ISO first, copies files in RunWinPeInstall and writes boot entries through
 * ConfigureStandaloneBoot and/or ConfigureDualBoot. Progress flows through the WinProgress
 * delegate to Worker_ProgressChanged. Every outcome, exceptions included, reaches
 * Worker_RunWorkerCompleted as e.Result. The cleanup path finds WinPE RAM-disk loaders in the BCD,
 * plus firmware entries that are recorded in the state file or named WinPE, and deletes the ones
 * the user picks.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using System.ComponentModel;

namespace EasyWin
{
    public partial class MainForm : Form
    {
        /// <summary>
        /// Checks the options once more before starting. Some mode and drive combinations are
        /// redirected or need confirmation, and each early return leaves the form usable so the
        /// user can click again.
        /// </summary>
        void BtnInstall_Click(object sender, EventArgs e)
        {
            if (worker.IsBusy) return;
            // If no DriveItem is selected, the user is sent back to the source page instead of
            // starting.
            if (!(cboDrives.SelectedItem is DriveItem target)) { ShowPage(PgSource); return; }

            var src = txtSourcePath.Text.Trim();

            // SanitizeBootName may return an empty name. The default WinPeLabel is then used,
            // which is also the text FindF11Entries searches firmware entries for.
            var boot = SanitizeBootName(txtBootName.Text);
            if (string.IsNullOrEmpty(boot)) boot = WinPeLabel;

            // Both mode counts as wanting the Boot Option part, so IsF11Standalone is true in F11
            // and Both modes; AlsoDualBoot then tells the two apart.
            bool wantF11 = rbModeF11.Checked || rbModeBoth.Checked;
            // The mode is switched to Dual-Boot and the method returns without installing, so the
            // user sees the change and has to press install again.
            if (wantF11 && !isUefi && IsOnSystemDisk(target))
            {   // Legacy BIOS + chung ổ cứng với Windows: chuyển sang Dual-Boot thay vì làm hỏng khởi động
                MessageBox.Show("Máy đang chạy chế độ Legacy BIOS và ổ " + target.DriveLetter + " nằm chung ổ cứng với Windows.\n\n" +
                    "Boot Option không dùng được trong trường hợp này, nên công cụ chuyển sang \"Dual-Boot Windows\".\n" +
                    "Bấm \"Bắt đầu cài đặt\" lần nữa để cài.", "Không hỗ trợ", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                rbModeDualBoot.Checked = true;
                return;
            }
            // Applies only to the pure F11 mode on a fixed, non-FAT drive under UEFI. Removable
            // drives and Both mode skip this check.
            if (rbModeF11.Checked && isUefi && !target.IsRemovable && !IsFat(target))
            {   // Ổ cứng trong không phải FAT: đa số firmware UEFI không đọc được NTFS
                // The warning is skipped only when FirmwareReadsNtfs is true and the drive is
                // NTFS; any other file system always asks. Any answer but Yes cancels.
                if (!FirmwareReadsNtfs || !IsNtfs(target))
                {
                    var answer = MessageBox.Show("Ổ " + target.DriveLetter + " đang dùng định dạng " + target.FileSystem + ". Đa số máy UEFI không nhận ổ NTFS trong Boot Menu, nên chế độ Boot Option có thể không khởi động được.\n\n" +
                        "Khuyên dùng: chọn \"Dual-Boot Windows\".\n\n" +
                        "Bạn vẫn muốn tiếp tục với Boot Option?", "Cảnh báo", MessageBoxButtons.YesNo, MessageBoxIcon.Warning);
                    if (answer != DialogResult.Yes) return;
                }
            }

            // SkipCopy holds only when an existing WinPE drive was marked for reuse
            // (pendingSkipCopy), no source path was typed and no download is chosen. In that case
            // RunWinPeInstall only configures booting.
            var p = new InstallParams
            {
                IsIso = rbIso.Checked,
                SourcePath = src,
                TargetDrive = target.DriveLetter,
                TargetRoot = target.DriveLetter + "\\",
                TargetOnSystemDisk = IsOnSystemDisk(target),
                SelectedWim = cboWim.SelectedItem as WimItem,
                IsF11Standalone = wantF11,
                AlsoDualBoot = rbModeBoth.Checked,
                BootName = boot,
                TimeoutSeconds = (int)numTimeout.Value,
                SkipCopy = pendingSkipCopy && string.IsNullOrEmpty(src) && !rbPeDl.Checked
            };
            // For a download the ISO path is not known yet, so the params are turned into an ISO
            // run with an empty source and no WIM. ConfigureDualBoot then falls back to
            // FindBestWimRelative. The target drive is excluded when choosing where to save the
            // download.
            if (rbPeDl.Checked)
            {   // ISO được tải trong worker; ở đây chỉ chọn nơi lưu
                var pe = SelectedPe;
                // SelectedPe being null or not Ok means no usable release is available, so the
                // user goes back to the source page.
                if (pe == null || !pe.Ok) { ShowPage(PgSource); return; }
                p.Download = pe.Release;
                // Tìm ổ khác ổ đích đủ chỗ để lưu bản tải về.
                p.DownloadDrive = PickPeDownloadDrive(pe.Release, new[] { target.DriveLetter });
                p.IsIso = true;            // sau tải chạy đúng luồng ISO: mount, quét wim, cài
                p.SourcePath = "";
                p.SelectedWim = null;        // chọn lại wim từ ISO vừa tải
                // No drive other than the target has PeDownload.SpaceNeeded free, so nothing is
                // started.
                if (p.DownloadDrive == null)
                {
                    MessageBox.Show("Không ổ nào (khác ổ " + target.DriveLetter + ") còn trống " + FormatSize(PeDownload.SpaceNeeded(pe.Release)) + " để tải WinPE.", "Không đủ chỗ", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }
            }
            BeginRun(false, p);
        }

        /// <summary>
        /// Besides setting the flag, disables the cleanup button and shows the wait cursor during a
        /// run. UpdateNavState is refreshed only when entering the busy state.
        /// </summary>
        void SetBusy(bool busy)
        {
            isBusy = busy;
            btnClean.Enabled = !busy;
            UseWaitCursor = busy;
            if (busy) UpdateNavState();
        }

        /// <summary>
        /// Runs on the worker thread and dispatches on the argument type. Windows install plans go
        /// to DoWinRun, PrepareParams creates a partition, and any other argument is cast to
        /// InstallParams. Exceptions are stored in e.Result instead of being rethrown, so
        /// Worker_RunWorkerCompleted picks them up there.
        /// </summary>
        void Worker_DoWork(object sender, DoWorkEventArgs e)
        {
            var bg = (BackgroundWorker)sender;
            if (e.Argument is WinInstallPlan || e.Argument is WinReinstallPlan)
            {   // cài/cài lại Windows chạy luồng riêng
                DoWinRun(bg, e);
                return;
            }
            // Important messages are passed as plain strings so Worker_ProgressChanged also logs
            // them; other messages are wrapped in StatusOnly and only update the status label.
            WinProgress report = (pct, msg, important) => bg.ReportProgress(pct, important ? (object)msg : new StatusOnly(msg));

            var pp = e.Argument as PrepareParams;
            if (pp != null)
            {
                // The new drive letter comes back inside PrepareResult, which
                // Worker_RunWorkerCompleted uses to preselect that drive.
                try { e.Result = new PrepareResult { DriveLetter = CreatePartitionCore(pp, report) }; }
                catch (Exception ex) { e.Result = ex; }
                return;
            }

            InstallParams p = (InstallParams)e.Argument;
            string tmp = null;
            // CancelRequested is a static flag shared with the download code. Clearing it here
            // stops a cancel from an earlier run from aborting this one.
            WinDownload.CancelRequested = false;  // xoá cờ huỷ của lần trước
            try
            {
                var wp = report;
                if (p.Download != null)
                {   // tải WinPE từ mạng: bước chờ lâu, cho phép huỷ
                    // tmp keeps the download drive so the downloaded files can be deleted after a
                    // successful install or after a cancel. On other failures they are left in
                    // place.
                    tmp = p.DownloadDrive;
                    ShowWinDlCancel(true);
                    // The download reports within 0–60%; the install that follows gets its
                    // progress through ScaleProgress with the range 60–100.
                    p.SourcePath = PeDownload.Fetch(p.Download, PeDownload.DownloadDir(tmp), report, 0, 60);
                    ShowWinDlCancel(false);
                    p.IsIso = true;
                    wp = ScaleProgress(report, 60, 100);
                }
                RunWinPeInstall(p, wp);
                // Downloads are removed only after RunWinPeInstall returns without throwing.
                if (tmp != null) PeDownload.DeleteDownloads(tmp);  // xong việc thì xoá bản tải về
                e.Result = p;
            }
            catch (Exception ex)
            {
                ShowWinDlCancel(false);
                // OperationCanceledException is turned into a WinSetupException with code
                // "cancel". Worker_RunWorkerCompleted shows that as a cancellation, not as an
                // error.
                if (ex is OperationCanceledException)
                {   // người dùng bấm "huỷ tải": dừng lần này, dọn bản tải dở
                    if (tmp != null) PeDownload.DeleteDownloads(tmp);
                    ex = new WinSetupException("cancel", "Đã huỷ tải WinPE. Chưa có gì trên máy bị thay đổi.");
                }
                e.Result = ex;
            }
        }

        /// <summary>
        /// Copies the WinPE files onto the target unless SkipCopy is set, then writes the boot
        /// configuration for the chosen mode. Progress runs 5–10 for mounting, 12–15 for planning,
        /// 15–80 for copying and 83–100 in the boot configuration.
        /// </summary>
        void RunWinPeInstall(InstallParams p, WinProgress bg)
        {
            // Tracks whether this run mounted the ISO, so the finally block can dismount it if
            // anything throws between mounting and the explicit dismount.
            bool isoMounted = false;
            try
            {
                if (!p.SkipCopy)   // ổ WinPE đã có sẵn -> bỏ qua bước sao chép, chỉ cấu hình khởi động
                {
                    string effectiveSrc = p.SourcePath;

                    if (p.IsIso)
                    {
                        bg.ReportProgress(5, "Đang nạp (Mount) file ảnh đĩa ISO...");
                        string drive = MountIso(p.SourcePath, out isoMounted);
                        if (string.IsNullOrEmpty(drive)) throw new Exception("Không thể mount file ISO! Hãy kiểm tra file có bị hỏng không.");
                        // The copy source becomes the root of the mounted drive, for example
                        // "E:\", so the plan reads the ISO's contents instead of the ISO file.
                        effectiveSrc = drive + "\\";
                        bg.ReportProgress(10, "Đã nạp ISO vào ổ ảo " + drive);
                    }

                    // Duyệt cây tệp nguồn trước để biết khối lượng cần chép và dung lượng còn thiếu
                    bg.ReportProgress(12, "Đang phân tích dữ liệu nguồn...");
                    // BuildCopyPlan walks the source first. Files already on the target are
                    // counted as skipped, and ExtraBytesNeeded is the additional space the copy
                    // needs.
                    var plan = BuildCopyPlan(effectiveSrc, p.TargetRoot);
                    bg.ReportProgress(15, $"Cần sao chép {plan.Items.Count} tệp ({FormatSize(plan.CopyBytes)}), bỏ qua {plan.SkippedCount} tệp đã có sẵn.");

                    long free = new DriveInfo(p.TargetRoot).AvailableFreeSpace;
                    // A 64 MB margin is added. If ExtraBytesNeeded is 3 GB, at least 3 GB + 64 MB
                    // must be free; otherwise the run stops before anything is copied.
                    if (plan.ExtraBytesNeeded + 64 * MB > free)
                        throw new Exception($"Ổ {p.TargetDrive} không đủ dung lượng: cần thêm khoảng {FormatSize(plan.ExtraBytesNeeded + 64 * MB)}, hiện chỉ còn trống {FormatSize(free)}.");

                    ExecuteCopyPlan(plan, bg, 15, 80);
                    bg.ReportProgress(80, "Sao chép tệp tin hoàn tất!");

                    if (isoMounted)
                    {
                        bg.ReportProgress(81, "Đang tháo ổ ảo ISO...");
                        DismountIso(p.SourcePath);
                        // Reset so the finally block does not dismount a second time.
                        isoMounted = false;
                    }
                }
                else bg.ReportProgress(80, "Ổ đĩa đã có sẵn dữ liệu WinPE, bỏ qua bước sao chép.");

                // F11 only runs ConfigureStandaloneBoot. Dual-Boot only runs ConfigureDualBoot.
                // Both runs the standalone setup first and then dual boot.
                if (p.IsF11Standalone) ConfigureStandaloneBoot(p, bg);
                // Cấu hình đồng thời: cả 2 chế độ làm nối tiếp trong cùng một lần cài
                if (!p.IsF11Standalone || p.AlsoDualBoot) ConfigureDualBoot(p, bg);
            }
            finally
            {
                // Errors from this dismount are swallowed so the original exception reaches the
                // worker unchanged.
                if (isoMounted) { try { DismountIso(p.SourcePath); } catch { } }
            }
        }

        // ==================== Current-Boot / Boot-Option configuration ====================

        void ConfigureStandaloneBoot(InstallParams p, WinProgress bg)
        {
            // Prepares the target to start by itself from the firmware boot menu: boot code and
            // the active flag for Legacy BIOS, and a named entry under UEFI.
            bg.ReportProgress(83, "Thiết lập khởi động độc lập (tương thích cả Legacy BIOS & UEFI)...");

            // On the Windows disk, writing the MBR or changing the active partition would affect
            // how Windows itself starts, so both steps are skipped.
            if (p.TargetOnSystemDisk)
            {   // Chung ổ cứng với Windows: bootsect /mbr + Active sẽ ảnh hưởng khởi động Windows
                bg.ReportProgress(86, "Ổ đích nằm chung ổ cứng với Windows: bỏ qua nạp MBR/Active để không ảnh hưởng khởi động Windows.");
            }
            else
            {   // Kích hoạt phân vùng & bootsect cho cả MBR/BIOS
                bg.ReportProgress(86, "Kích hoạt phân vùng Active và nạp mã NT60 cho Legacy BIOS...");
                ActivatePartition(p.TargetDrive);
                int bExit;
                // bootsect /nt60 with /mbr writes boot code to the volume and to the disk's MBR. A
                // nonzero exit code only adds a warning, and the run continues.
                string bOut = RunCommand(SysExe("bootsect.exe"), $"/nt60 {p.TargetDrive} /mbr", out bExit);
                if (bExit != 0) bg.ReportProgress(88, "Cảnh báo: bootsect không thành công (" + FirstLine(bOut) + "). Chế độ Legacy có thể không khởi động được.");
            }

            // Under UEFI, a missing EFI\boot\bootx64.efi only produces a warning before the boot
            // name is set.
            if (isUefi)
            {
                if (!File.Exists(Path.Combine(p.TargetRoot, @"EFI\boot\bootx64.efi")))
                    bg.ReportProgress(89, "Cảnh báo: không thấy EFI\\boot\\bootx64.efi trên ổ đích, chế độ UEFI có thể không khởi động được.");
                ConfigureUefiBootName(p.TargetDrive, p.BootName, bg);
            }

            // Xóa các entry RAM Disk cũ của đĩa này khỏi Menu Boot BCD (nếu có)
            bg.ReportProgress(96, "Gỡ các mục Dual-Boot cũ của ổ " + p.TargetDrive + " khỏi Menu Windows...");
            // Old RAM-disk menu entries for this drive are removed. In Both mode,
            // ConfigureDualBoot runs next and creates fresh ones.
            RemoveRamdiskEntries(p.TargetDrive);

            // In Both mode the run is not finished yet, so 100% is reported only when nothing
            // follows.
            if (p.AlsoDualBoot)
                bg.ReportProgress(90, "Xong phần Boot Option. Tiếp tục thêm WinPE vào Menu khởi động của Windows...");
            else
                bg.ReportProgress(100, "CẤU HÌNH THÀNH CÔNG! Ổ ĐĨA HỖ TRỢ CẢ 2 CHUẨN LEGACY & UEFI.");
        }

        // ==================== Dual-boot / Current-OS configuration ====================

        void ConfigureDualBoot(InstallParams p, WinProgress bg)
        {
            // Nhận diện loader phù hợp
            bg.ReportProgress(83, "Nhận diện chuẩn Windows: " + (isUefi ? "UEFI (winload.efi)" : "Legacy BIOS (winload.exe)"));

            // Gỡ mục cũ của ổ này trước để không bị trùng
            bg.ReportProgress(84, "Gỡ mục WinPE cũ của ổ " + p.TargetDrive + " trong BCD (tránh trùng lặp)...");
            // Removing this drive's existing entries first means a repeated install replaces them
            // instead of adding a second menu item.
            RemoveRamdiskEntries(p.TargetDrive);

            // boot.sdi: trong SSTR\, boot\ hoặc ở gốc ổ
            string sdiPath = null;
            // Candidates are checked in order and the first match wins. The stored path is
            // relative to the drive, for example "\SSTR\boot.sdi" when D:\SSTR\boot.sdi exists.
            foreach (var sdiCand in new[] { @"\SSTR\boot.sdi", @"\boot\boot.sdi", @"\boot.sdi" })
                if (File.Exists(p.TargetDrive + sdiCand)) { sdiPath = sdiCand; break; }
            if (sdiPath == null)
                throw new Exception("Không tìm thấy boot.sdi trên ổ " + p.TargetDrive + " (cần có trong SSTR\\ hoặc boot\\).");

            // wim: dùng file đã chọn nếu có trên ổ, không thì tự tìm
            string wimPath = null;
            // "AUTO" means no particular WIM was chosen. A chosen WIM is used only if it exists on
            // the target; otherwise FindBestWimRelative searches the drive.
            if (p.SelectedWim != null && p.SelectedWim.RelativePath != "AUTO"
                && File.Exists(p.TargetDrive + p.SelectedWim.RelativePath))
                wimPath = p.SelectedWim.RelativePath;
            if (wimPath == null)
                wimPath = FindBestWimRelative(p.TargetRoot);
            if (wimPath == null) throw new Exception("Không tìm thấy file .wim nào trên ổ " + p.TargetDrive + "!");

            bg.ReportProgress(86, "Sử dụng: " + wimPath + $" + {sdiPath}");

            // ==================== CẤU HÌNH BCD ====================
            var created = new List<string>();
            // Each GUID is added to created right after bcdedit makes it, so the catch block
            // deletes exactly the objects this run added.
            try
            {
                // The device object holds the SDI device and path; the loader created below refers
                // to it by GUID.
                var devGuid = ExtractGuid(Bcd("/create /device", true));
                if (devGuid == null) throw new Exception("Không thể tạo RAMDISK device trong BCD");
                created.Add(devGuid);
                Bcd($"/set {devGuid} ramdisksdidevice partition={p.TargetDrive}", true);
                Bcd($"/set {devGuid} ramdisksdipath \"{sdiPath}\"", true);

                var osGuid = ExtractGuid(Bcd($"/create /application osloader /d \"{p.BootName}\"", true));
                if (osGuid == null) throw new Exception("Không thể tạo OS Loader trong BCD");
                created.Add(osGuid);

                // For drive D:, WIM \sources\boot.wim and device {g}, this builds
                // "ramdisk=[D:]\sources\boot.wim,{g}". It is quoted so bcdedit receives it as a
                // single argument.
                string ramdiskOpt = $"\"ramdisk=[{p.TargetDrive}]{wimPath},{devGuid}\"";
                Bcd($"/set {osGuid} device {ramdiskOpt}", true);
                Bcd($"/set {osGuid} osdevice {ramdiskOpt}", true);
                // The loader file follows how this PC booted: winload.efi under UEFI, winload.exe
                // under Legacy BIOS.
                string pePath = isUefi ? @"\windows\system32\boot\winload.efi" : @"\windows\system32\boot\winload.exe";
                Bcd($"/set {osGuid} path {pePath}", true);
                Bcd($"/set {osGuid} systemroot \\Windows", true);
                Bcd($"/set {osGuid} detecthal Yes", false);

                // Cờ báo cho WinPE là đang chạy dưới dạng RAMDISK
                Bcd($"/set {osGuid} winpe Yes", true);

                // Nếu Secure Boot đang bật, không set testsigning để tránh "Access denied"
                bool sbOn = IsSecureBootEnabled();
                // testsigning is set only when IsSecureBootEnabled returns false.
                if (sbOn) bg.ReportProgress(92, "Secure Boot đang bật: không bật testsigning cho mục WinPE.");
                else Bcd($"/set {osGuid} testsigning on", false);

                // The entry is appended at the end of the Windows boot menu, and the menu timeout
                // is set to the seconds chosen on the boot page.
                Bcd($"/displayorder {osGuid} /addlast", true);
                Bcd($"/timeout {p.TimeoutSeconds}", false);
            }
            catch
            {   // Lỗi giữa chừng: xoá các mục vừa tạo để BCD không còn mục dở dang
                // Deletes every object created so far, then rethrows so the worker still reports
                // the failure.
                foreach (var g in created) Bcd("/delete " + g + " /f", false);
                throw;
            }
            // Called only after every step succeeded, so GUIDs that were rolled back are never
            // recorded.
            RecordGuids(created);

            bg.ReportProgress(100, p.AlsoDualBoot
                ? "CÀI ĐẶT THÀNH CÔNG CẢ HAI: MENU WINDOWS + BOOT OPTION!"
                : "CÀI ĐẶT THÀNH CÔNG DUAL-BOOT!");
        }

        // ==================== Giao tiếp Progress ====================

        void Worker_ProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            // Clamped to 0–100 because ProgressBar.Value rejects values outside its range; a
            // report of 105 shows as 100.
            int pct = Math.Max(0, Math.Min(100, e.ProgressPercentage));
            progressBar.Value = pct;
            lblProgressPercent.Text = pct + "%";

            // StatusOnly messages change the label but are not written to the log.
            var so = e.UserState as StatusOnly;
            if (so != null) { lblProgressStatus.Text = so.Text; return; }

            if (e.UserState != null)
            {
                string msg = e.UserState.ToString();
                lblProgressStatus.Text = msg;
                Log(msg);
            }
        }


        void Worker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            // Resets the progress bar from Marquee back to Blocks.
            progressBar.Style = ProgressBarStyle.Blocks;  // Style Marquee trở về Blocks khi xong
            SetBusy(false);

            // Errors arrive either as an unhandled worker exception (e.Error) or as the exception
            // Worker_DoWork stored in e.Result; both take the same path.
            Exception err = e.Error != null ? e.Error : e.Result as Exception;
            if (err != null)
            {
                lblProgressStatus.Text = "Có lỗi xảy ra";
                lblProgressStatus.ForeColor = TextErr;
                Log("LỖI: " + err.Message);

                // The title depends on what ran: partition creation (for Windows or for WinPE),
                // Windows staging, Windows install, or the WinPE install.
                string title = runIsPrepare ? (partForWindows ? "Chưa tạo được ổ mới" : "Chưa tạo được ổ WinPE")
                    : winBranch && winRunKind == WinRunStage ? "Chưa chuẩn bị được"
                    : winBranch && winRunKind == WinRunInstall ? "Cài Windows chưa thành công"
                    : "Cài đặt chưa thành công";
                var wsx = err as WinSetupException;
                // A cancel gets a neutral icon and an early return, so it is reported neither as
                // an error nor as a success.
                if (wsx != null && wsx.Code == "cancel")
                {
                    lblProgressStatus.Text = "Đã huỷ";
                    ShowRunResult(false, winBranch ? "Đã huỷ tải bộ cài" : "Đã huỷ tải WinPE", "Máy chưa bị thay đổi gì.");
                    lblRunIcon.Text = "\uE946";
                    lblRunIcon.ForeColor = TextSub;
                    return;   // "huỷ" là BỎ, không phải thành công
                }
                // Only for a Windows staging run, the message adds that the system drive is
                // unchanged, unless the error text already says so.
                string extra = winBranch && !runIsPrepare && winRunKind == WinRunStage ? "Ổ " + systemDrive + " chưa bị thay đổi." : "";
                string detail = err.Message.Trim();
                if (extra.Length > 0 && detail.IndexOf("chưa bị thay đổi", StringComparison.OrdinalIgnoreCase) < 0) detail += "\r\n" + extra;
                ShowRunResult(false, title, detail);
                return;
            }

            // The result type selects the follow-up, matching the dispatch in Worker_DoWork.
            if (e.Result is WinInstallPlan || e.Result is WinReinstallPlan) { WinRunCompleted(e.Result); return; }   // cài/cài lại Windows
            var pr = e.Result as PrepareResult;
            // A partition made for the Windows branch goes to WinPartitionCreated. Otherwise the
            // new drive becomes the existing WinPE drive, "use existing" is selected, partitions
            // are rescanned, and the user returns to the source page.
            if (pr != null && partForWindows) { progressBar.Value = 100; WinPartitionCreated(pr.DriveLetter); return; }
            if (pr != null)
            {   // Tạo ổ xong -> chọn sẵn ổ vừa tạo
                progressBar.Value = 100;
                existingWinPeDrive = pr.DriveLetter;
                createdDrive = pr.DriveLetter;
                choiceTouched = true;
                rbUseExisting.Checked = true;
                StartPartitionScan();
                SelectDrive(pr.DriveLetter);
                ShowPage(PgSource);
                return;
            }

            // Any other result is the InstallParams that Worker_DoWork returned.
            InstallParams p = (InstallParams)e.Result;
            progressBar.Value = 100;
            lblProgressPercent.Text = "100%";
            // Both mode explains the Windows menu and the firmware boot menu. F11 only explains
            // the firmware boot menu. Dual-Boot only explains the Windows menu and its timeout.
            string how = p.AlsoDualBoot
                ? "Có 2 cách vào WinPE \"" + p.BootName + "\":\r\n" +
                  "• Bật máy, chọn \"" + p.BootName + "\" trong menu (sau " + p.TimeoutSeconds + " giây không chọn thì vào Windows).\r\n" +
                  "• Khi Windows hỏng: bật máy, nhấn phím Boot Menu (F12, F11, Esc... tuỳ máy) rồi chọn \"" + p.BootName + "\"."
                : p.IsF11Standalone
                    ? "Máy vẫn vào thẳng Windows như bình thường.\r\nKhi cần cứu hộ: bật máy, nhấn phím Boot Menu (F12, F11, Esc... tuỳ máy) rồi chọn \"" + p.BootName + "\"."
                    : "Bật máy sẽ hiện menu, chọn \"" + p.BootName + "\" để vào WinPE.\r\nKhông chọn gì thì sau " + p.TimeoutSeconds + " giây máy tự vào Windows.";
            ShowRunResult(true, "Cài đặt thành công!", how);
        }

        /// <summary>
        /// Removes WinPE from the Windows boot menu, the firmware boot list, or both. Only BCD
        /// entries and the state file are changed.
        /// </summary>
        void BtnRemove_Click(object sender, EventArgs e)
        {
            List<BcdBlock> menu, byF11;
            try
            {
                this.UseWaitCursor = true; menu = FindMenuEntries(); byF11 = FindF11Entries();
            }
            finally { this.UseWaitCursor = false; }
            // When nothing is found, only an information box is shown and no dialog opens.
            if (menu.Count == 0 && byF11.Count == 0)
            {
                MessageBox.Show("Menu khởi động không có mục WinPE nào cần xoá.", "Dọn dẹp Menu Boot", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            // Returns when the dialog is cancelled or nothing is checked.
            if (!AskCleanupChoice(menu, byF11, out bool delMenu, out bool delF11)) return;
            try
            {
                this.UseWaitCursor = true;
                int removed = 0;
                if (delMenu)
                {
                    // With null, RAM-disk loaders of every drive are removed. Then devices that no
                    // entry references any more are deleted, and the menu timeout goes back to 3
                    // seconds.
                    removed += RemoveRamdiskEntries(null);          // mục ramdisk của mọi ổ
                    removed += RemoveOrphanRamdiskDevices();        // thiết bị ramdisk không còn mục nào dùng
                    Bcd("/timeout 3", false);
                }
                // RemoveF11Entries counts only successful deletions from the firmware list.
                if (delF11) removed += RemoveF11Entries();
                // Runs after both kinds of deletion so GUIDs that were just removed are dropped
                // from the state file.
                PruneStateFile();
                // remLoc and after describe exactly which of the two places were cleaned.
                string remLoc = delMenu && delF11 ? "Menu khởi động Windows và Menu Boot (Boot Option)" : delMenu ? "Menu khởi động Windows" : "Menu Boot (Boot Option)";
                Log(string.Format("Đã xoá {0} mục WinPE khỏi {1}.", removed, remLoc));
                string after = delMenu && delF11 ? "Bật máy sẽ vào thẳng Windows." : delMenu ? "Bật máy sẽ vào thẳng Windows. WinPE vẫn có trong Menu Boot (Boot Option)." : "WinPE vẫn có trong menu khi bật máy.";
                MessageBox.Show("Đã xoá WinPE khỏi " + remLoc + ".\n" + after, "Dọn dẹp Menu Boot", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show("Chưa xoá được: " + ex.Message, "Dọn dẹp Menu Boot", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally { this.UseWaitCursor = false; }
        }

        // Dọn Menu Boot: một hộp chọn các mục đang có
        bool AskCleanupChoice(List<BcdBlock> menu, List<BcdBlock> f11, out bool delMenu, out bool delF11)
        {
            // Both out values stay false unless the dialog ends with OK.
            delMenu = delF11 = false;
            using (var f = new Form())
            {
                f.Text = "Dọn dẹp Menu Boot";
                f.ClientSize = new Size(460, 300);
                f.StartPosition = FormStartPosition.CenterParent;
                f.FormBorderStyle = FormBorderStyle.FixedDialog;    // k có min/max/resize 
                f.MaximizeBox = f.MinimizeBox = false;
                f.ShowInTaskbar = false;
                f.Font = new Font("Segoe UI", 9F);
                f.BackColor = Color.FromArgb(243, 243, 243);
                f.Icon = Icon;
                Glass.ApplyBackground(f, 0, 244);

                var lblTitle = new Label
                {
                    Text = "Dọn dẹp Menu Boot",
                    Font = new Font("Segoe UI", 13F, FontStyle.Bold),
                    ForeColor = TextMain,
                    BackColor = Color.Transparent,
                    Location = new Point(18, 16),
                    AutoSize = true
                };
                f.Controls.Add(lblTitle);

                var lblHint = new Label
                {
                    Text = "Chọn nơi muốn xoá WinPE. Dữ liệu trên ổ được giữ nguyên.",
                    ForeColor = TextSub,
                    BackColor = Color.Transparent,
                    Location = new Point(20, 46),
                    AutoSize = true
                };
                f.Controls.Add(lblHint);

                var chkMenu = CleanupOption(f, 78, "\uE7F4", "Menu khởi động Windows", menu);
                var chkF11 = CleanupOption(f, 154, "\uE7F8", "Menu Boot (Boot Option)", f11);

                var ok = new GlassButton { Primary = true, Text = "Xoá mục đã chọn", Font = new Font("Segoe UI", 9.5F, FontStyle.Bold), Size = new Size(150, 34), Location = new Point(292, 256), DialogResult = DialogResult.OK };
                f.Controls.Add(ok);
                var cancel = CreateSecondaryButton("Huỷ", 182, 256, 100, 34);
                cancel.DialogResult = DialogResult.Cancel;
                f.Controls.Add(cancel);
                f.AcceptButton = ok;
                f.CancelButton = cancel;

                // OK is enabled only while at least one card is checked. Calling sync once here
                // sets the starting state; OK starts disabled when both lists are empty.
                EventHandler sync = (s, ev) => ok.Enabled = chkMenu.Checked || chkF11.Checked;
                chkMenu.CheckedChanged += sync;
                chkF11.CheckedChanged += sync;
                sync(null, EventArgs.Empty);
                // Closing the dialog or pressing Cancel returns false, leaving both flags false.
                if (f.ShowDialog(this) != DialogResult.OK) return false;
                delMenu = chkMenu.Checked;
                delF11 = chkF11.Checked;
                return delMenu || delF11;
            }
        }

        static ChoiceCard CleanupOption(Form f, int y, string glyph, string title, List<BcdBlock> entries)
        {
            // Each entry is shown by its BCD description, or by its GUID if it has none.
            var names = new List<string>();
            foreach (var b in entries) names.Add(BcdDescription(b));

            var card = new ChoiceCard
            {   // Thẻ chọn hiện tên các mục đang có; không có mục nào thì tắt
                Multi = true,
                Glyph = glyph,
                Title = title,
                Description = entries.Count == 0 ? "Không có mục WinPE" : "Đang có: " + string.Join(", ", names.ToArray()),
                Location = new Point(20, y),
                Size = new Size(420, 66),
                Enabled = entries.Count > 0
            };
            f.Controls.Add(card);
            // Cards that have entries start checked, so by default OK deletes everything found. An
            // empty card stays unchecked and disabled.
            card.Checked = entries.Count > 0;
            return card;
        }

        // Tên mục (description trong BCD), không có thì dùng GUID
        static string BcdDescription(BcdBlock b)
        {
            // Multiline and case-insensitive: a line such as "description    WinPE" yields "WinPE"
            // with trailing spaces trimmed.
            var m = Regex.Match(b.Text, @"(?im)^description\s+(.+?)\s*$");
            return m.Success ? m.Groups[1].Value : b.Id;
        }

        // Nhận diện mục WinPE ram disk: loader ramdisk không phải well-known
        // Mục ramdisk CỦA HỆ THỐNG (WinRE \Recovery\winre.wim, $WINDOWS.~BT) phải để yên
        static bool IsWinPeRamdiskLoader(BcdBlock b)
        {
            // Well-known IDs never count as WinPE. The entry must boot from a RAM disk
            // ("ramdisk=[") and must not mention \Recovery\, winre.wim or $WINDOWS.~BT.
            if (IsWellKnownId(b.Id)) return false;
            if (b.Text.IndexOf("ramdisk=[", StringComparison.OrdinalIgnoreCase) < 0) return false;
            return b.Text.IndexOf(@"\Recovery\", StringComparison.OrdinalIgnoreCase) < 0
                && b.Text.IndexOf("winre.wim", StringComparison.OrdinalIgnoreCase) < 0
                && b.Text.IndexOf(@"$WINDOWS.~BT", StringComparison.OrdinalIgnoreCase) < 0;
        }

        // Menu khởi động (BCD osloader): các loader ramdisk WinPE
        static List<BcdBlock> FindMenuEntries()
        {
            // Only osloader entries are scanned, so RAM-disk device objects are not returned here;
            // RemoveOrphanRamdiskDevices handles those.
            var found = new List<BcdBlock>();
            foreach (var b in EnumBcd("/enum osloader"))
                if (IsWinPeRamdiskLoader(b)) found.Add(b);
            return found;
        }

        // GUID do công cụ ghi lại trong state file
        static HashSet<string> RecordedGuids()
        {
            // Builds a case-insensitive set from the lines of StateFile shaped like a braced
            // 36-character GUID; other lines are ignored. A read error returns whatever was
            // collected before it.
            var g = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            try
            {
                if (File.Exists(StateFile))
                    foreach (var ln in File.ReadAllLines(StateFile))
                        if (Regex.IsMatch(ln.Trim(), @"^\{[0-9a-fA-F\-]{36}\}$")) g.Add(ln.Trim());
            }
            catch { }
            return g;
        }

        // Boot Option (NVRAM): GUID ghi trong state file hoặc mục có chữ WinPE
        static List<BcdBlock> FindF11Entries()
        {
            // A firmware entry matches if its GUID is recorded or its text contains WinPeLabel in
            // any letter case. An entry with a custom boot name is therefore found only through
            // the record, unless that name itself contains the label.
            var recorded = RecordedGuids();
            var f11Found = new List<BcdBlock>();
            foreach (var b in EnumBcd("/enum firmware"))
            {   // mục well-known và bootmgr không bao giờ đụng tới
                // Well-known IDs and the WellKnownBootmgr object are always skipped.
                if (IsWellKnownId(b.Id) || b.Id.Equals(WellKnownBootmgr, StringComparison.OrdinalIgnoreCase)) continue;
                if (recorded.Contains(b.Id) || b.Text.IndexOf(WinPeLabel, StringComparison.OrdinalIgnoreCase) >= 0) f11Found.Add(b);
            }
            return f11Found;
        }

        /// <summary>
        /// Deletes each entry that FindF11Entries returns and counts those where bcdedit exits with
        /// 0. The bootapp pass below also deletes entries but does not add to the count.
        /// </summary>
        static int RemoveF11Entries()
        {
            int f11Removed = 0;
            foreach (var b in FindF11Entries())
            {
                int x; RunCommand(SysExe("bcdedit.exe"), "/delete " + b.Id + " /f", out x);
                if (x == 0) f11Removed++;
            }

            // Mục bootapp có chữ WinPE trỏ tới \EFI\boot\bootx64.efi cũng xoá
            foreach (var b in EnumBcd("/enum bootapp"))
            {
                // A bootapp entry is deleted only if it is not well-known, contains WinPeLabel and
                // points at \EFI\boot\bootx64.efi.
                if (IsWellKnownId(b.Id) || b.Text.IndexOf(WinPeLabel, StringComparison.OrdinalIgnoreCase) < 0
                    || b.Text.IndexOf(@"\EFI\boot\bootx64.efi", StringComparison.OrdinalIgnoreCase) < 0) continue;
                int bx; RunCommand(SysExe("bcdedit.exe"), "/delete " + b.Id + " /f", out bx);
            }
            return f11Removed;
        }

        // Xoá thiết bị ramdisk (.sdi) không còn mục nào khác tham chiếu
        static int RemoveOrphanRamdiskDevices()
        {
            int removed = 0;
            // cur is the full BCD listing. Before searching it for a device's GUID, that device's
            // own block is cut out, so only references from other entries keep it alive, such as a
            // loader's "ramdisk=[D:]…,{guid}".
            string cur = Bcd("/enum all", false);
            foreach (var b in EnumBcd("/enum device"))
            {
                if (IsWellKnownId(b.Id)) continue;
                // IDs starting with {ramdiskoptions are never deleted here.
                if (b.Id.StartsWith("{ramdiskoptions", StringComparison.OrdinalIgnoreCase)) continue;
                if (b.Text.IndexOf(".sdi", StringComparison.OrdinalIgnoreCase) < 0) continue;            // chỉ thiết bị ramdisk
                if (b.Text.IndexOf(@"\Recovery\", StringComparison.OrdinalIgnoreCase) >= 0) continue;    // ramdisk WinRE của hệ thống
                if (b.Text.IndexOf(@"$WINDOWS.~BT", StringComparison.OrdinalIgnoreCase) >= 0) continue;   // Windows Setup tự dọn
                // còn mục khác dùng thiết bị này thì giữ
                if (cur.Replace(b.Text, "").IndexOf(b.Id, StringComparison.OrdinalIgnoreCase) >= 0) continue;
                int x; RunCommand(SysExe("bcdedit.exe"), "/delete " + b.Id + " /f", out x);
                if (x == 0) removed++;
            }
            return removed;
        }

        // Bỏ GUID quá hạn để state file k phình
        static void PruneStateFile()
        {
            try
            {
                // Without a state file there is nothing to prune. Otherwise a GUID is kept only
                // while it still appears anywhere in the BCD, and the file is deleted when none
                // remain. Errors are ignored.
                if (!File.Exists(StateFile)) return;
                // chỉ giữ GUID còn có trong BCD
                string cur = Bcd("/enum all", false);
                var keep = new List<string>();
                foreach (var g in RecordedGuids())
                    if (cur.IndexOf(g, StringComparison.OrdinalIgnoreCase) >= 0) keep.Add(g);
                if (keep.Count == 0) File.Delete(StateFile);
                else File.WriteAllLines(StateFile, keep.ToArray());
            }
            catch { }
        }
    }
}
