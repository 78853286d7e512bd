/*
 * Runs the Windows-install branch of the wizard. The user picks a drive, the choice is checked, a
 * summary is built, the work runs on a background worker, and a reboot or cancel is handled at the
 * end. There are two paths. A reinstall of the running Windows stages setup on another drive, or
 * on a temporary partition taken from the system drive, and then arms a reboot. An install to
 * another partition writes the image straight onto that partition. WinPrimaryClick and
 * WinBackClick call the Prepare and Validate methods in page order, so fields such as winDriveOk,
 * winDlDrive and winSummaryRows are set before later pages read them. WinPE download sources are
 * polled on pool threads, and their results are applied on the UI thread.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Threading;
using System.Windows.Forms;

namespace EasyWin
{
    public partial class MainForm : Form
    {
        // Cap nhat dong goi y cho buoc chon o.
        private void UpdateWinDriveHint()
        {
            // Returns before any field or nav state changes when the hint label does not exist
            // yet.
            if (lblWinDriveHint == null) return;
            bool reinstall = rbWinReinstall.Checked;
            WinDriveItem chosen = cboWinDrive.SelectedItem as WinDriveItem;

            string hint;
            // Every case starts as neutral colour and not OK. Only the branches that set ok let
            // the user move past this step.
            Color col = TextSub;
            bool ok = false;

            if (reinstall)
            {
                // In reinstall mode a null selection means no staging choice exists. The hint asks
                // for WinStageNewGb + 10 GB free on the system drive, so a WinStageNewGb of 12
                // would show 22 GB.
                if (chosen == null)
                {
                    hint = "Ổ " + systemDrive + " cần còn trống ít nhất " + (WinStageNewGb + 10) +
                           " GB để app chép bộ cài trước khi cài lại. Hãy xoá bớt tệp trên ổ " + systemDrive +
                           " rồi bấm Quay lại, sau đó bấm Tiếp tục.";
                    col = TextErr;
                }
                else if (chosen.ShrinkSystem)
                {
                    // A ShrinkSystem item means staging uses a temporary partition borrowed from
                    // the system drive. The user has nothing else to do, so the step is OK.
                    hint = "App sẽ tự mượn tạm " + WinStageNewGb + " GB của ổ " + systemDrive + " để chứa bộ cài trong lúc cài (phần này không bị xoá cùng ổ " + systemDrive + "). Cài xong, " + WinStageNewGb + " GB được tự trả lại cho ổ " + systemDrive + ". Bạn không cần làm gì thêm.";
                    ok = true;
                }
                else
                {
                    // Staging goes to an existing drive whose data stays. The label is added in
                    // brackets only when it is non-empty.
                    hint = "Ổ " + systemDrive + " còn ít chỗ trống nên bộ cài (khoảng " + FormatSize(WinStageNeed) +
                           ") sẽ được chép tạm sang ổ " + chosen.Letter + (string.IsNullOrEmpty(chosen.Label) ? "" : " (" + chosen.Label + ")") +
                           ". Dữ liệu trên ổ " + chosen.Letter + " giữ nguyên, bộ cài tự xoá sau khi cài xong.";
                    ok = true;
                }
            }
            else
            {
                // The selected drive will be wiped in this mode. Hard errors are checked first
                // (nothing to pick, too small, ISO on the target, no room to download), then
                // warnings about what will be lost.
                long need = WinTargetNeed;
                if (cboWinDrive.Items.Count == 0)
                {
                    hint = "Không có ổ nào khác ổ " + systemDrive + ". Bấm \"Tạo ổ mới...\" để lấy bớt chỗ trống của một ổ (cần tối thiểu " + FormatSize(need) + ").";
                    col = TextErr;
                }
                else if (chosen == null)
                {
                    hint = "Bấm vào một ổ trong danh sách (cần ổ tối thiểu " + FormatSize(need) + "). Muốn giữ dữ liệu các ổ đang có thì bấm \"Tạo ổ mới...\" để lấy bớt chỗ trống của một ổ.";
                }
                else if (chosen.Total < need)
                {
                    hint = "Ổ " + chosen.Letter + " quá nhỏ (" + FormatSize(chosen.Total) + "). Cần tối thiểu " + FormatSize(need) + ".";
                    col = TextErr;
                }
                else if (winSource != null && winSource.Remote == null && txtWinIso.Text.Length > 1 &&
                         txtWinIso.Text.Substring(0, 2).Equals(chosen.Letter, StringComparison.OrdinalIgnoreCase))
                {
                    hint = "File ISO đang nằm trên ổ " + chosen.Letter + " (ổ sẽ bị xoá). Hãy chép ISO sang ổ khác rồi chọn lại.";
                    col = TextErr;
                }
                else if (winSource != null && winSource.NeedsDownload && PickWinDownloadDrive(chosen.Letter) == null)
                {
                    hint = "Cần một ổ khác ổ " + chosen.Letter + " còn trống ít nhất " + FormatSize(WinDlNeed) + " để tải bộ cài. Hãy xoá bớt tệp trên ổ " + systemDrive + ".";
                    col = TextErr;
                }
                else
                {
                    // Used space is total minus free. Anything over one GB counts as data worth a
                    // warning, so a drive with 0.4 GB used gets the "nearly empty" text.
                    long used = chosen.Total - chosen.Free;
                    // An existing Windows\System32 folder is taken as the sign of an installed
                    // Windows on that drive.
                    bool hasWin = Directory.Exists(chosen.Letter + "\\Windows\\System32");
                    if (hasWin)
                    {
                        hint = "Ổ " + chosen.Letter + " đang chứa một Windows khác. Windows đó và toàn bộ dữ liệu trên ổ sẽ bị xoá.";
                        col = TextWarn;
                    }
                    else if (IsWinPeLabel(chosen.Label))
                    {
                        hint = "Đây là ổ WinPE. WinPE và toàn bộ dữ liệu trên ổ sẽ bị xoá.";
                        col = TextWarn;
                    }
                    else if (used > GB)
                    {
                        hint = "Ổ " + chosen.Letter + " đang có " + FormatSize(used) + " dữ liệu. Toàn bộ sẽ bị xoá.";
                        col = TextWarn;
                    }
                    else
                    {
                        hint = "Ổ " + chosen.Letter + " gần như trống. Sẽ được xoá trắng rồi cài Windows.";
                    }
                    // All the warning cases still allow continuing. They differ from the plain
                    // case only in colour and text.
                    ok = true;
                }
            }

            // Moi buoc co dong goi y rieng.
            Label hintLabel = reinstall ? lblWinDriveHint : lblWinPickHint;
            // Each step has its own label: reinstall writes to lblWinDriveHint, the other-drive
            // page to lblWinPickHint.
            hintLabel.Text = hint;
            hintLabel.ForeColor = col;
            // In reinstall mode the hint is shown only when the step is not OK. The pick-hint
            // label's visibility is left as it is.
            if (reinstall) lblWinDriveHint.Visible = !ok;
            // WinNavOk reads winDriveOk for PgWinTarget and PgWinDrive, so UpdateNavState has to
            // run after it is set.
            winDriveOk = ok;
            UpdateNavState();
        }

        private void GoCreateWinPartition()
        {
            // Opens the partition page with no drive preselected.
            GoCreateWinPartition(null);
        }

        private void GoCreateWinPartition(string preselect)
        {
            // The preselect value is stored before the page is shown and the scan starts, so it is
            // in place for the partition page.
            partPreselect = preselect;
            // Windows mode is always set here. The target flag is true when installing to another
            // drive; otherwise the new partition is for staging.
            SetPartitionMode(true, rbWinOther.Checked);
            ShowPage(PgPartition);
            StartPartitionScan();
        }

        private void SetPartitionMode(bool forWindows, bool target)
        {
            partForWindows = forWindows;
            // partForWinTarget can only be true in Windows mode. WinBackClick and
            // WinPartitionCreated use it to choose which page to return to.
            partForWinTarget = forWindows && target;
            // The mode flags are set even when the labels do not exist yet, so navigation still
            // sees the right mode.
            if (lblPartTitle == null) return;
            if (!forWindows)
            {
                lblPartTitle.Text = "Lấy dung lượng từ ổ nào?";
                lblPartSub.Text = "Chọn một ổ còn trống. Dữ liệu trên ổ được giữ nguyên.";
                lblPartSize.Text = "Dung lượng ổ WinPE:";
                lblPartSizeNote.Text = "GB  (10 GB là đủ cho hầu hết bản WinPE)";
                numNewSize.Value = DefaultWinPeGb;
            }
            else if (target)
            {
                lblPartTitle.Text = "Tạo ổ mới để cài Windows";
                lblPartSub.Text = "Lấy dung lượng từ ổ nào? Dữ liệu trên ổ đó được giữ nguyên.";
                lblPartSize.Text = "Dung lượng ổ Windows:";
                // Ceiling division turns bytes into whole GB, so 20.5 GB becomes 21. The default
                // size is at least 64 GB, clamped to numNewSize's Minimum and Maximum so setting
                // Value stays in range.
                long minGb = (WinTargetNeed + GB - 1) / GB;
                lblPartSizeNote.Text = "GB  (tối thiểu " + minGb + " GB, nên dùng 64 GB trở lên)";
                numNewSize.Value = Math.Max(numNewSize.Minimum, Math.Min(numNewSize.Maximum, Math.Max(64, minGb)));
            }
            else
            {
                lblPartTitle.Text = "Tạo ổ chứa bộ cài tạm";
                lblPartSub.Text = "Lấy dung lượng từ ổ nào? Dữ liệu trên ổ đó được giữ nguyên. Sau này dùng làm ổ WinPE được.";
                lblPartSize.Text = "Dung lượng ổ mới:";
                // The staging minimum is the rounded-up stage size plus one GB of headroom, so 6.2
                // GB gives 7 + 1 = 8. The default size is WinStageNewGb, clamped to the control's
                // range.
                long minGb = (WinStageNeed + GB - 1) / GB + 1;
                lblPartSizeNote.Text = "GB  (cần tối thiểu " + minGb + " GB)";
                numNewSize.Value = Math.Max(numNewSize.Minimum, Math.Min(numNewSize.Maximum, WinStageNewGb));
            }
        }

        private bool ValidateWinTarget()
        {
            WinDriveItem d = cboWinDrive.SelectedItem as WinDriveItem;
            // A missing selection always fails. The other-drive mode needs no further checks here
            // and passes.
            if (d == null) return false;
            if (!rbWinReinstall.Checked) return true;

            try
            {
                // DoEvents lets the wait cursor show before the slower drive and BitLocker
                // queries. The finally block restores the cursor on every return path.
                UseWaitCursor = true;
                Application.DoEvents();

                // A reinstall writes onto the system drive itself, so its total size, not its free
                // space, must reach WinTargetNeed.
                var sysInfo = new DriveInfo(systemDrive);
                if (sysInfo.TotalSize < WinTargetNeed)
                {
                    MessageBox.Show("Ổ " + systemDrive + " quá nhỏ (" + FormatSize(sysInfo.TotalSize) +
                                    ") cho bản Windows này. Cần tối thiểu " + FormatSize(WinTargetNeed) + ".",
                        "Không cài được", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return false;
                }

                // The system drive and the staging drive letter are both checked. The first
                // BitLocker problem message found is shown and stops the step.
                string[] candidates = new string[] { systemDrive, d.Letter };
                foreach (string c in candidates)
                {
                    string badBitLocker = WinSetup.BitLockerProblem(c);
                    if (badBitLocker != null)
                    {
                        MessageBox.Show(badBitLocker, "Cần tắt mã hoá BitLocker", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                        return false;
                    }
                }
            }
            finally { UseWaitCursor = false; }
            return true;
        }

        private void PrepareWinSetupPage()
        {
            bool reinstall = rbWinReinstall.Checked;
            // Keeping drivers applies only when reinstalling the current Windows, so the checkbox
            // and its note are hidden otherwise.
            chkWinDrivers.Visible = lblWinDrvNote.Visible = reinstall;

            WinImage img = SelectedWinImage;
            string arch = img == null ? null : img.Arch;
            // Extra apps are allowed when the architecture is unknown or amd64. Any other
            // architecture gets the blocking message, and an already ticked box is cleared.
            winAppsBlocked = arch == null || arch.Equals("amd64", StringComparison.OrdinalIgnoreCase)
                             ? null
                             : "Ứng dụng cài thêm chỉ dùng được cho Windows 64-bit.";
            if (winAppsBlocked != null && chkWinApps.Checked) SetWinAppsChecked(false);
            // The box is greyed out while apps are blocked and uses the normal text colour when
            // they are allowed.
            chkWinApps.ForeColor = winAppsBlocked != null ? Color.FromArgb(160, 160, 160) : TextMain;
            PrepareWinPeAddonUi(reinstall);
        }

        private bool ValidateWinSetup()
        {
            if (chkWinSkipOobe.Checked)
            {
                // CheckUserName returns the name to use, which is written back into the box. A
                // WinSetupException carries a message for the user and keeps focus on the field.
                try { txtWinUser.Text = WinSetup.CheckUserName(txtWinUser.Text); }
                catch (WinSetupException ex)
                {
                    MessageBox.Show(ex.Message, "Tên tài khoản", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    txtWinUser.Focus();
                    return false;
                }
            }
            // The WinPE add-on is validated only after the account check has passed or been
            // skipped.
            return ValidateWinPeAddon();
        }

        // ------------------------------------------------------------
        // Buoc cuoi
        // ------------------------------------------------------------

        private void PrepareWinConfirmPage()
        {
            // This relies on an image and a target being selected, which the earlier navigation
            // checks require before this page can open.
            bool reinstall = rbWinReinstall.Checked;
            WinImage img = SelectedWinImage;
            WinDriveItem target = cboWinDrive.SelectedItem as WinDriveItem;

            // Each row is a label and value pair. They are copied into winSummaryRows at the end
            // for pnlWinSummary to paint.
            var rows = new List<string[]>();
            rows.Add(new string[] { "Phiên bản", img.Title + " (" + WinSetup.ArchText(img.Arch) + ")" });

            bool dl = winSource != null && winSource.NeedsDownload;
            if (dl)
            {
                // In other-drive mode the download drive is picked now so the summary can name it.
                // Reinstall downloads into the staging drive, so the field is null.
                // StartWinInstall picks the drive again before running.
                winDlDrive = reinstall ? null : PickWinDownloadDrive(target.Letter);
                rows.Add(new string[] {
                    "Bộ cài",
                    "Tải từ Microsoft (" + WinDownload.SizeText(winSource.Remote.Size) + ", " + winSource.Remote.LanguageText + ")" +
                    (reinstall ? ", lưu trong ổ chứa bộ cài tạm" : " vào ổ " + winDlDrive + ", cài xong tự xoá")
                });
            }
            else if (winSource != null && winSource.Remote == null)
                rows.Add(new string[] { "Bộ cài", Path.GetFileName(winSource.InputPath) });

            if (reinstall)
            {
                rows.Add(new string[] { "Cài vào", "Ổ " + systemDrive + " (cài lại Windows đang dùng)" +
                                                  (chkWinDrivers.Checked ? ", giữ driver của máy này" : "") });
                rows.Add(new string[] { "Bộ cài tạm", target.ShrinkSystem
                    ? "Ổ tạm " + WinStageNewGb + " GB mượn từ ổ " + systemDrive + ", cài xong tự xoá và trả lại"
                    : "Ổ " + target.Letter + (string.IsNullOrEmpty(target.Label) ? "" : " (" + target.Label + ")") + ", tự xoá sau khi cài" });
            }
            else
            {
                rows.Add(new string[] { "Cài vào", "Ổ " + target.Letter + (string.IsNullOrEmpty(target.Label) ? "" : " (" + target.Label + ")") +
                                                   ", " + FormatSize(target.Total) });
                rows.Add(new string[] { "Khởi động", "Menu chọn Windows khi bật máy (chọn sẵn Windows mới)" });
            }
            // The WinPE row appears only when an add-on object is set.
            if (winPeAddon != null)
                rows.Add(new string[] { "WinPE cứu hộ", winPeAddon.Release.Title + " (" +
                    WinDownload.SizeText(winPeAddon.Release.FileSize) + "), " + winPeAddon.Note });

            // A null app list adds no row.
            List<WinApp> apps = SelectedWinApps();
            if (apps != null) rows.Add(new string[] { "Ứng dụng", WinApps.Names(apps) });

            // The summary shows only whether a password was entered, never the password itself.
            rows.Add(new string[] { "Tài khoản", chkWinSkipOobe.Checked
                                                 ? (txtWinUser.Text + (txtWinPass.Text.Length == 0 ? ", không mật khẩu" : ", có mật khẩu"))
                                                 : "Tự thiết lập khi khởi động lần đầu" });

            // Panel height is 18 px plus 22 px per row, so 6 rows give 150 px. Invalidate repaints
            // it with the new rows.
            winSummaryRows = new string[rows.Count, 2];
            for (int i = 0; i < rows.Count; i++) { winSummaryRows[i, 0] = rows[i][0]; winSummaryRows[i, 1] = rows[i][1]; }
            pnlWinSummary.Height = 18 + rows.Count * 22;
            pnlWinSummary.Invalidate();

            // The drive that will be erased: the system drive for a reinstall, otherwise the
            // chosen target.
            string bad = reinstall ? systemDrive : target.Letter;
            lblWinWarnTitle.Text = "Toàn bộ dữ liệu trên ổ " + bad + " sẽ bị xoá";
            if (reinstall)
            {
                lblWinWarnText.Text = "Desktop, Documents, Downloads, ảnh và các phần mềm đã cài trên ổ " + bad +
                                      " sẽ mất hết. Vui lòng sao lưu sang ổ khác hoặc USB trước khi cài đặt.";
            }
            else
            {
                // For the other-drive case the warning includes used space, total minus free, and
                // says the running Windows drive is untouched.
                lblWinWarnText.Text = "Mọi tệp trên ổ " + bad + " (đang dùng " + FormatSize(target.Total - target.Free) +
                                      ") sẽ mất hết. Vui lòng sao lưu trước khi cài đặt. Windows đang dùng (ổ " + systemDrive + ") không bị ảnh hưởng.";
            }

            // With seven or more rows the spacing drops from 10 to 6 px, so the warning and
            // checkbox stay closer below the taller summary.
            int paddingY = rows.Count >= 7 ? 6 : 10;
            int top = pnlWinSummary.Bottom + paddingY;
            pnlWinWarn.Location = new Point(20, top);
            // The checkbox is placed after the warning panel has moved, so it sits below that
            // panel's new bottom edge.
            chkWinBackedUp.Location = new Point(20, pnlWinWarn.Bottom + paddingY);
            chkWinBackedUp.Checked = false;   // xac nhan sao luu phai lam moi, khong giu tu luc truoc
            lblWinAfter.Visible = false;
        }

        // ------------------------------------------------------------
        // Run phia worker
        // ------------------------------------------------------------

        private void StartWinInstall()
        {
            WinImage img = SelectedWinImage;
            WinDriveItem drv = cboWinDrive.SelectedItem as WinDriveItem;
            // Nothing starts unless an image, a drive and a source are all present.
            if (img == null || drv == null || winSource == null) return;

            var setup = new WinUserSetup();
            setup.SkipOobe = chkWinSkipOobe.Checked;
            setup.UserName = txtWinUser.Text;
            setup.Password = txtWinPass.Text;
            setup.Apps = SelectedWinApps();

            // State from any earlier run is cleared, so WinStagedWaiting and the reboot logic
            // cannot act on a stale plan.
            winArmed = false; winStagedPlan = null;
            // The add-on is dropped unless its checkbox exists and is ticked. A kept add-on has
            // DriveUsed reset for this run.
            if (chkWinPe == null || !chkWinPe.Checked) winPeAddon = null;
            if (winPeAddon != null) winPeAddon.DriveUsed = null;
            if (rbWinReinstall.Checked)
            {
                var plan = new WinReinstallPlan();
                plan.Source = winSource; plan.Image = img;
                plan.TargetDrive = systemDrive;
                // With ShrinkSystem no staging drive exists yet. AutoStageFrom and AutoStageBytes
                // (WinStageNewGb times GB bytes) tell DoWinRun to create one, and the null
                // StagingDrive is the signal that it must.
                if (drv.ShrinkSystem) { plan.AutoStageFrom = systemDrive; plan.AutoStageBytes = WinStageNewGb * GB; }
                else plan.StagingDrive = drv.Letter;
                plan.KeepDrivers = chkWinDrivers.Checked;
                plan.Setup = setup;
                // winRunKind tells WinRunCompleted's follow-ups, WinRebootClicked and
                // WinStagedWaiting which path ran.
                winRunKind = WinRunStage;
                BeginRun(false, plan, "Đang chuẩn bị cài lại Windows...");
            }
            else
            {
                // Cai vao o ngoai: neu se phai tai bo cai, o tai bat buoc la o KHAC o dich - thieu o nhu vay thi bao ngay,
                // khong de den luc tai xong roi moi bao loi.
                if (winSource.NeedsDownload && (winDlDrive = PickWinDownloadDrive(drv.Letter)) == null)
                {
                    MessageBox.Show("Không có ổ nào (khác ổ " + drv.Letter + ") còn trống " + FormatSize(WinDlNeed) +
                                    " để tải bộ cài.", "Không đủ chỗ", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }
                var plan = new WinInstallPlan();
                plan.Source = winSource; plan.Image = img; plan.TargetDrive = drv.Letter;
                plan.Setup = setup;
                // The boot menu entry uses the image title plus a fixed suffix.
                plan.BootName = img.Title + " (moi)";
                winRunKind = WinRunInstall;
                BeginRun(false, plan, "Đang cài Windows...");
            }
        }

        /// <summary>
        /// Runs on the BackgroundWorker thread. e.Argument is one of the two plan types; e.Result
        /// becomes that plan on success or the exception on failure.
        /// </summary>
        private void DoWinRun(BackgroundWorker bg, DoWorkEventArgs e)
        {
            // Important messages are reported as plain strings. Everything else is wrapped in
            // StatusOnly so the progress handler can tell the two apart.
            WinProgress progress = (pct, msg, important) => bg.ReportProgress(pct, important ? (object)msg : new StatusOnly(msg));
            var plan = e.Argument as WinInstallPlan;
            var reins = e.Argument as WinReinstallPlan;
            bool madeTemp = false;
            string dlDrive = null;
            // The static cancel flag is reset so a cancel from an earlier download does not abort
            // this run.
            WinDownload.CancelRequested = false;
            // The add-on field is copied to a local so the cleanup below uses the same object the
            // run started with.
            WinPeAddon addon = winPeAddon;
            try
            {
                // With an add-on, WinPE work takes 0–30% and all later progress is squeezed into
                // 30–100.
                if (addon != null) { RunWinPeAddon(addon, ScaleProgress(progress, 0, 30)); progress = ScaleProgress(progress, 30, 100); }
                if (plan != null)
                {
                    WinProgress wp = progress;
                    // A download takes 0–50 of the current scale and the install 50–100. With an
                    // add-on, an install report of 50 maps to 75 and then 30 + 70*75/100 = 82.
                    if (plan.Source.NeedsDownload)
                    {
                        // The download drive is kept in a local so both the success path and the
                        // cancel path can delete the files.
                        dlDrive = winDlDrive;
                        ShowWinDlCancel(true);
                        WinDownload.Download(plan.Source, WinDownload.DownloadDir(dlDrive), progress, 0, 50);
                        ShowWinDlCancel(false);
                        wp = ScaleProgress(progress, 50, 100);
                    }
                    WinSetup.InstallToPartition(plan, wp);
                    // Downloaded setup files are deleted only after the install succeeds.
                    if (dlDrive != null) WinDownload.DeleteDownloads(dlDrive);
                }
                else
                {
                    // When auto staging was requested, the temporary partition is created first.
                    // madeTemp records this so a failure can remove it.
                    if (reins.StagingDrive == null && reins.AutoStageFrom != null)
                    {
                        reins.StagingDrive = WinSetup.CreateTempStagePartition(reins.AutoStageFrom, reins.AutoStageBytes, progress);
                        madeTemp = true;
                    }
                    WinProgress wp = progress;
                    if (reins.Source.NeedsDownload)
                    {
                        dlDrive = reins.StagingDrive;
                        ShowWinDlCancel(true);
                        // The download is scaled from 2 rather than 0 on this path; staging then
                        // uses 50–100.
                        WinDownload.Download(reins.Source, WinDownload.DownloadDir(dlDrive), progress, 2, 50);
                        ShowWinDlCancel(false);
                        wp = ScaleProgress(progress, 50, 100);
                    }
                    WinSetup.StageReinstall(reins, wp);
                }
                // On success the worker returns the plan itself, which WinRunCompleted
                // type-checks.
                e.Result = e.Argument;
            }
            catch (Exception ex)
            {
                ShowWinDlCancel(false);
                // A cancel becomes a WinSetupException with code "cancel". Partial setup and WinPE
                // downloads are deleted first.
                if (ex is OperationCanceledException)
                {
                    if (dlDrive != null) WinDownload.DeleteDownloads(dlDrive);
                    if (addon != null && addon.DownloadDrive != null) PeDownload.DeleteDownloads(addon.DownloadDrive);
                    ex = new WinSetupException("cancel", "Đã huỷ tải bộ cài. Chưa có gì trên máy bị thay đổi.");
                }
                // A job with a JobId is undone through CancelReinstall; otherwise a temporary
                // partition made here is removed. Cleanup errors are swallowed so the original
                // error is what gets reported.
                if (reins != null && reins.JobId != null)
                {
                    try { WinSetup.CancelReinstall(reins.StagingDrive, null); } catch { }
                }
                else if (madeTemp)
                    { try { WinSetup.RemoveTempStagePartition(reins.StagingDrive, reins.AutoStageFrom); } catch { } }
                e.Result = ex;
            }
        }

        private static WinProgress ScaleProgress(WinProgress p, int from, int to)
        {
            // Maps 0–100 linearly into from..to using integer maths, so from 30 to 100 with pct 50
            // gives 30 + 70*50/100 = 65.
            return (pct, msg, important) => p(from + (to - from) * pct / 100, msg, important);
        }

        // Nut huy tai rieng, chi xuat hien khi dang tai bo cai.
        private void ShowWinDlCancel(bool show)
        {
            if (btnWinDlCancel == null) return;
            // Each call restores Enabled and the button text as well as visibility. It uses
            // BeginInvoke when called from the worker thread.
            Action set = () => { btnWinDlCancel.Visible = show; btnWinDlCancel.Enabled = true; btnWinDlCancel.Text = "Huỷ tải"; };
            if (InvokeRequired) BeginInvoke(set); else set();
        }

        private void WinRunCompleted(object result)
        {
            // The bar is forced to 100% whatever the last reported value was.
            progressBar.Value = 100; lblProgressPercent.Text = "100%";
            var inst = result as WinInstallPlan;
            if (inst != null)
            {
                ShowRunResult(true, "Đã cài xong Windows!", inst.Image.Title + " đã được cài vào ổ " + inst.TargetDrive + ", khởi động lại máy để bắt đầu sử dụng.");
            }
            else
            {
                // Any result that is not an install plan is treated as the reinstall plan and kept
                // for the reboot, cancel and close prompts.
                winStagedPlan = (WinReinstallPlan)result;
                ShowRunResult(true, "Sẵn sàng cài lại Windows", "Bộ cài Windows đã chuẩn bị đầy đủ, bấm \"Khởi động lại để cài\" để tiến hành cài đặt.");
            }
        }

        // Da chuan bi xong nhung chua khoi dong lai: bo cai tam dang chiem dung luong.
        private bool WinStagedWaiting
        {
            // True only after a successful staging run in the Windows branch that has not yet been
            // armed for reboot.
            get { return winBranch && winStagedPlan != null && !winArmed && !runFailed && !runIsPrepare && winRunKind == WinRunStage; }
        }

        private void WinRebootClicked()
        {
            try
            {
                UseWaitCursor = true;
                // A staging run arms the job, and winArmed turns WinStagedWaiting off. An install
                // run only sets the next firmware boot.
                if (winRunKind == WinRunStage)
                {
                    WinSetup.ArmReboot(winStagedPlan, null);
                    winArmed = true;
                }
                else WinSetup.SetFirmwareBootNext();
                WinSetup.RebootNow();
                lblResult.Text = "Đang khởi động lại máy...";
                // The buttons are disabled only after the reboot call returns. On any exception an
                // error box appears and the buttons stay usable.
                btnPrimary.Enabled = false; btnBack.Enabled = false;
            }
            catch (Exception ex) { MessageBox.Show(ex.Message, "Lỗi", MessageBoxButtons.OK, MessageBoxIcon.Error); }
            finally { UseWaitCursor = false; }
        }

        // Huy khi da chuan bi xong nhung chua khoi dong lai: xoa bo cai tam va tra lai o C bi muon.
        private void CancelWinStaged()
        {
            if (winStagedPlan == null) return;
            try
            {
                UseWaitCursor = true;
                WinSetup.CancelReinstall(winStagedPlan.StagingDrive, null);
            }
            catch (Exception ex)
            {
                MessageBox.Show("Không xoá hết được bộ cài tạm: " + ex.Message, "Huỷ cài lại", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
            finally { UseWaitCursor = false; }
            // The plan is cleared even if cleanup failed, so the close prompt does not ask again.
            winStagedPlan = null;
        }

        private bool ConfirmCloseWithStagedJob()
        {
            // Returns true to allow closing. Answering No keeps the form open and the staged job
            // in place.
            if (!WinStagedWaiting) return true;
            DialogResult rs = MessageBox.Show("Đã chuẩn bị xong nhưng chưa khởi động lại để cài.\n\n" +
                "Đóng app sẽ huỷ cài lại Windows và xoá bộ cài tạm. Ổ " + systemDrive + " chưa bị thay đổi.\n\nĐóng và huỷ?",
                "Huỷ cài lại Windows?", MessageBoxButtons.YesNo, MessageBoxIcon.Question);
            if (rs != DialogResult.Yes) return false;
            CancelWinStaged();
            return true;
        }

        // Don cac lan cai lai con sot lai tu lan chay truoc.
        private void CheckLeftoverWinJobs()
        {
            CleanOldWinDownloads();
            List<WinStagedJob> jobs;
            // If finding jobs fails, the method gives up silently after cleaning old downloads.
            try { jobs = WinSetup.FindStagedJobs(); }
            catch { return; }

            foreach (WinStagedJob job in jobs)
            {
                try
                {
                    // Jobs marked in use are skipped entirely.
                    if (job.InUse) continue;
                    // "SAFE" jobs are reported with their last three log lines and then cancelled.
                    // Armed jobs with no result ask first, and No keeps the schedule. All other
                    // jobs are cancelled without asking.
                    if (job.Result == "SAFE")
                    {
                        MessageBox.Show("Lần cài lại Windows trước đã dừng lại, chưa xoá gì.\n\n" + LastLogLines(job.LogText, 3),
                            "Cài lại Windows", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    }
                    else if (job.Result == null && job.Armed)
                    {
                        DialogResult rs = MessageBox.Show("Máy đang được hẹn cài lại Windows ở lần khởi động tới (ổ " + systemDrive +
                            " sẽ bị xoá).\n\nBấm \"Yes\" để HUỶ lịch cài lại. Bấm \"No\" để giữ.",
                            "Cài lại Windows", MessageBoxButtons.YesNo, MessageBoxIcon.Warning);
                        if (rs != DialogResult.Yes) continue;
                    }
                    WinSetup.CancelReinstall(job.StagingDrive, null);
                }
                catch (Exception ex)
                {
                    // Failures are shown only for armed, pending jobs; errors on other jobs are
                    // ignored.
                    if (job.Result == null && job.Armed)
                        MessageBox.Show("Không huỷ hết được lịch cài lại Windows: " + ex.Message, "Cài lại Windows", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
            }
        }

        private void CleanBrokenWinEntries()
        {
            try
            {
                int removed = WinSetup.CleanBrokenWindowsEntries();
                // A log line is written only when at least one entry was removed, and any error is
                // ignored.
                if (removed > 0) Log("Đã xoá " + removed + " mục khởi động trỏ tới Windows không còn tồn tại.");
            }
            catch { }
        }

        // Lay n dong cuoi cua log, bo phan [thoi gian] o dau dong.
        private static string LastLogLines(string log, int n)
        {
            // A null or empty log gives an empty string.
            if (string.IsNullOrEmpty(log)) return "";
            var lines = new List<string>();
            foreach (string raw in log.Split(new char[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries))
            {
                string line = raw.Trim();
                int close = line.IndexOf(']');
                // A leading bracketed part is removed, so "[t] Copy done" becomes "Copy done".
                // Lines that do not start with a bracket are kept whole, and lines left empty are
                // dropped.
                if (line.StartsWith("[") && close > 0) line = line.Substring(close + 1).Trim();
                if (line.Length > 0) lines.Add(line);
            }
            // With fewer than n lines, all of them are returned, joined by newlines.
            int start = Math.Max(0, lines.Count - n);
            return string.Join("\n", lines.GetRange(start, lines.Count - start).ToArray());
        }

        // ------------------------------------------------------------
        // Dieu huong cac trang
        // ------------------------------------------------------------

        private bool WinNavOk(int page)
        {
            switch (page)
            {
                case PgWelcome:
                    // The welcome page needs the radio buttons to exist and one of the two
                    // branches to be chosen.
                    return rbGoWindows != null && (rbGoWindows.Checked || rbGoWinPe.Checked);
                case PgWinSource:
                    // The source page is blocked while an ISO is opening or the download list is
                    // loading. It also needs an image whose ArchProblem for the current firmware
                    // mode is null.
                    if (winOpening || (winDlLoading && rbWinDl.Checked)) return false;
                    if (winSource == null || SelectedWinImage == null) return false;
                    return WinSetup.ArchProblem(SelectedWinImage, isUefi) == null;
                case PgWinTarget:
                    // Reinstall needs a valid staging choice. The other-drive mode can always
                    // continue to the drive page.
                    return rbWinReinstall != null && ((rbWinReinstall.Checked && winDriveOk) || rbWinOther.Checked);
                case PgWinDrive:
                    return winDriveOk;
                case PgWinConfirm:
                    // Starting needs the backup confirmation box, which PrepareWinConfirmPage
                    // clears every time.
                    return chkWinBackedUp != null && chkWinBackedUp.Checked;
                default:
                    return true;
            }
        }

        private bool WinPrimaryClick()
        {
            switch (currentPage)
            {
                case PgWelcome:
                    // Partition mode is reset to WinPE here, so that is its default until a
                    // Windows path sets it again.
                    winBranch = rbGoWindows.Checked;
                    SetPartitionMode(false, false);
                    if (winBranch)
                    {
                        ShowPage(PgWinSource);
                        // A source radio button is selected if none was, defaulting to download.
                        if (!rbWinDl.Checked && !rbWinIsoMode.Checked) rbWinDl.Checked = true;
                    }
                    else ShowPage(PgChoose);
                    return true;
                case PgWinSource:
                    ShowPage(PgWinTarget);
                    // The drive list is refreshed with no preselection on entering the target
                    // page.
                    FillWinDrives(null);
                    return true;
                case PgWinTarget:
                    // Other-drive mode goes to the drive page. Reinstall validates first and moves
                    // on only if that passes.
                    if (rbWinOther.Checked)
                    {
                        ShowPage(PgWinDrive);
                        FillWinDrives(null);
                    }
                    else if (ValidateWinTarget())
                    {
                        PrepareWinSetupPage();
                        ShowPage(PgWinSetup);
                    }
                    // Returns true to mean the click was handled, even when validation kept the
                    // user on the page.
                    return true;
                case PgWinDrive:
                    if (ValidateWinTarget())
                    {
                        PrepareWinSetupPage();
                        ShowPage(PgWinSetup);
                    }
                    return true;
                case PgWinSetup:
                    if (ValidateWinSetup())
                    {
                        PrepareWinConfirmPage();
                        ShowPage(PgWinConfirm);
                    }
                    return true;
                case PgWinConfirm:
                    StartWinInstall();
                    return true;
                default:
                    return false;
            }
        }

        private bool WinBackClick()
        {
            switch (currentPage)
            {
                case PgWinSource:
                    ShowPage(PgWelcome);
                    return true;
                case PgWinTarget:
                    ShowPage(PgWinSource);
                    return true;
                case PgWinSetup:
                    // Back from setup returns to whichever page led there.
                    ShowPage(rbWinOther.Checked ? PgWinDrive : PgWinTarget);
                    return true;
                case PgWinDrive:
                    ShowPage(PgWinTarget);
                    FillWinDrives(null);
                    return true;
                case PgWinConfirm:
                    ShowPage(PgWinSetup);
                    return true;
                case PgPartition:
                    // A WinPE-mode partition page returns false so another handler deals with it.
                    if (!partForWindows) return false;
                    ShowPage(partForWinTarget ? PgWinDrive : PgWinTarget);
                    FillWinDrives(null);
                    return true;
                default:
                    return false;
            }
        }

        private void WinPartitionCreated(string drive)
        {
            // A new staging partition is remembered as existingWinPeDrive; a partition made for a
            // Windows target is not.
            if (!partForWinTarget) existingWinPeDrive = drive;
            StartPartitionScan();
            ShowPage(partForWinTarget ? PgWinDrive : PgWinTarget);
            // The new drive is passed in so the refreshed list selects it.
            FillWinDrives(drive);
        }

        // ------------------------------------------------------------
        // Nguon WinPE
        // ------------------------------------------------------------

        // Kiem tra lai cac nguon WinPE: nguon tot kiem tra lai sau 30 phut, nguon loi sau 1 phut.
        private void CheckPeSources(bool force)
        {
            foreach (PeSourceState s in peSources)
            {
                // Sources already being checked are skipped so only one check runs per source.
                if (s.Checking) continue;
                double ageMin = (DateTime.UtcNow - s.CheckedAt).TotalMinutes;
                // Skipped unless forced, never checked, or stale. OK sources are rechecked after
                // 30 minutes and failed ones after 1, so a failure 40 seconds old is left alone.
                if (!force && s.CheckedAt != DateTime.MinValue && (s.Ok ? ageMin < 30 : ageMin < 1)) continue;

                s.Checking = true;
                // The network check runs on a pool thread. Results are applied on the UI thread
                // through BeginInvoke, so the source state and combos change only there.
                ThreadPool.QueueUserWorkItem(_ =>
                {
                    PeRelease rel = null;
                    string err = null;
                    try { rel = PeDownload.Check(s.Kind); }
                    catch (Exception ex) { err = ex.Message.Replace("\n", " ").Trim(); }
                    Action done = () =>
                    {
                        s.Release = rel;
                        s.Error = err;
                        s.Checking = false;
                        s.CheckedAt = DateTime.UtcNow;
                        OnPeSourcesChanged();
                    };
                    // BeginInvoke is skipped once the form is closed, and errors are swallowed in
                    // case the handle goes away between the check and the call.
                    try { if (IsHandleCreated && !IsDisposed) BeginInvoke(done); } catch { }
                });
            }
            // Called at once so the "checking" state shows before any result arrives.
            OnPeSourcesChanged();
        }

        private void OnPeSourcesChanged()
        {
            // peFilling stays true while items and selections change, and is reset in finally even
            // if something throws.
            peFilling = true;
            try
            {
                foreach (ComboBox cbo in new ComboBox[] { cboPeKind, cboWinPeKind })
                {
                    if (cbo == null) continue;
                    // The first call fills the list and selects the first item. Later calls set
                    // each item to itself so the combo redraws its text.
                    if (cbo.Items.Count == 0)
                    {
                        foreach (PeSourceState s in peSources) cbo.Items.Add(s);
                        cbo.SelectedIndex = 0;
                    }
                    else
                    {
                        // Gan lai tung muc de ComboBox ve lai trang thai moi
                        for (int i = 0; i < cbo.Items.Count; i++) cbo.Items[i] = cbo.Items[i];
                    }

                    bool touched = cbo == cboPeKind ? peKindTouched : winPeKindTouched;
                    PeSourceState sel = cbo.SelectedItem as PeSourceState;
                    // A selected source that failed moves to the first OK one. If none is OK, the
                    // selection stays.
                    if (sel != null && sel.Error != null)
                    {
                        for (int i = 0; i < cbo.Items.Count; i++)
                        {
                            if (((PeSourceState)cbo.Items[i]).Ok) { cbo.SelectedIndex = i; break; }
                        }
                    }
                    // Unless the user chose a source, the first one is preferred whenever it is
                    // OK.
                    if (!touched && peSources[0].Ok && cbo.SelectedIndex != 0) cbo.SelectedIndex = 0;
                }
            }
            finally { peFilling = false; }
            // The status, note and nav updates run after peFilling has been reset.
            UpdatePeStatus();
            UpdateWinPeNote();
            UpdateNavState();
        }

        private PeSourceState SelectedPe
        {
            get { return cboPeKind != null ? cboPeKind.SelectedItem as PeSourceState : null; }
        }

        private PeSourceState SelectedWinPe
        {
            get { return cboWinPeKind != null ? cboWinPeKind.SelectedItem as PeSourceState : null; }
        }

        private bool AnyPeChecking
        {
            get
            {
                foreach (PeSourceState s in peSources) if (s.Checking) return true;
                return false;
            }
        }

        private bool AnyPeError
        {
            get
            {
                foreach (PeSourceState s in peSources) if (s.Error != null) return true;
                return false;
            }
        }

        private string PeStatusText(PeSourceState s, out Color color)
        {
            color = TextSub;
            if (s == null) return "";
            // A source never checked counts as still being checked.
            if (s.Checking || s.CheckedAt == DateTime.MinValue) return "Đang kiểm tra nguồn...";
            if (s.Error != null)
            {
                color = TextErr;
                return "Nguồn đang bị lỗi";
            }
            color = TextOk;
            return "Nguồn đang hoạt động";
        }
    }
}
