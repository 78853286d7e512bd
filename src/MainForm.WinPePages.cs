/*
 * Builds the WinPE wizard pages on the main form and moves the user through them. The pages are:
 * choose how to get a drive, pick a partition to shrink, pick the WinPE source and target drive,
 * pick a boot mode, then watch progress and see the result. ShowPage switches the visible panel,
 * sets the step bar and sets the button captions. UpdateNavState enables the primary button only
 * when the current page is valid. The two click handlers route between pages, but first give the
 * Windows-install handlers a chance to take the click. Shared fields carry state between these
 * paths: currentPage, choiceTouched, isBusy, runFailed, runIsPrepare and scanningParts. Long work
 * runs on two BackgroundWorkers: worker for prepare and install runs, and partWorker for the
 * partition scan. When the scan completes it refills the list, marks the recommended partition and
 * refreshes the choice cards.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace EasyWin {
    public partial class MainForm : Form {
        /// <summary>
        /// Lays out two equal 276×200 cards side by side. Their descriptions and badges are filled
        /// in later by UpdateChooseCards.
        /// </summary>
        private void BuildChoosePage(Panel page) {
            CreatePageTitle(page, "Chuẩn bị ổ đĩa cho WinPE", "WinPE cần một ổ riêng để chứa dữ liệu. Bạn muốn:");

            rbCreateNew = new ChoiceCard();
            rbCreateNew.Glyph = "\uEDA2";
            rbCreateNew.Title = "Tạo ổ WinPE mới";
            rbCreateNew.Description = "Lấy bớt chỗ trống của một ổ có sẵn để tạo ổ mới (khoảng 10 GB). Dữ liệu hiện có được giữ nguyên.";
            rbCreateNew.Location = new Point(20, 64);
            rbCreateNew.Size = new Size(276, 200);
            // A change only counts as the user's choice while this page is on screen. Either way,
            // the nav state is recomputed so Continue enables as soon as a card is checked.
            rbCreateNew.CheckedChanged += (s, e) => { if (currentPage == PgChoose) choiceTouched = true; UpdateNavState(); };
            page.Controls.Add(rbCreateNew);

            // This card gets no Description here, because its text depends on whether a WinPE
            // drive already exists (see UpdateChooseCards).
            rbUseExisting = new ChoiceCard();
            rbUseExisting.Glyph = "\uE88E";
            rbUseExisting.Title = "Dùng ổ có sẵn";
            rbUseExisting.Location = new Point(308, 64);
            rbUseExisting.Size = new Size(276, 200);
            rbUseExisting.CheckedChanged += (s, e) => { if (currentPage == PgChoose) choiceTouched = true; UpdateNavState(); };
            page.Controls.Add(rbUseExisting);
        }

        // Tóm tắt trong mỗi thẻ phụ thuộc vào máy đang có gì
        private void UpdateChooseCards() {
            // The scan-completed handler also calls this, so it returns early if the cards have
            // not been built yet.
            if (rbUseExisting == null) return;
            // existingWinPeDrive is refreshed after each partition scan. The "recommended" badge
            // goes to reusing that drive when one exists, and otherwise to creating a new one.
            if (existingWinPeDrive != null) {
                rbUseExisting.Description = "Máy đã có ổ WinPE (" + existingWinPeDrive + "). Chọn để cài mới hoặc cập nhật WinPE trên ổ này.";
                rbUseExisting.Badge = "Khuyên dùng";
                rbCreateNew.Badge = null;
            } else {
                rbUseExisting.Description = "Đã có ổ trống hoặc USB. Bỏ qua bước tạo ổ, chọn ổ ở bước sau.";
                rbUseExisting.Badge = null;
                rbCreateNew.Badge = "Khuyên dùng";
            }
            // The preselection only applies while the user has not picked a card or pressed
            // Continue, so later scans never override a real choice.
            if (!choiceTouched) {
                if (existingWinPeDrive != null) rbUseExisting.Checked = true; else rbCreateNew.Checked = true;
                // This reset is needed because setting Checked while this page is current fires
                // the handler above, which would otherwise mark the choice as touched.
                choiceTouched = false;   // chọn sẵn bằng code, người dùng chưa chọn
            }
            // Repaints both cards so the new description and badge appear.
            rbCreateNew.Invalidate();
            rbUseExisting.Invalidate();
        }

        private void BuildPartitionPage(Panel page) {
            lblPartSub = CreatePageTitle(page, "Lấy dung lượng từ ổ nào?", "Chọn một ổ còn trống. Dữ liệu trên ổ được giữ nguyên.");
            // Takes the page title label as the panel's first control. The cast assumes that
            // control is a Label.
            lblPartTitle = (Label)page.Controls[0];

            lvShrinkFrom = new ListView();
            lvShrinkFrom.View = View.Details;
            lvShrinkFrom.FullRowSelect = true;
            lvShrinkFrom.MultiSelect = false;
            lvShrinkFrom.HideSelection = false;
            lvShrinkFrom.HeaderStyle = ColumnHeaderStyle.Nonclickable;
            lvShrinkFrom.ShowItemToolTips = true;
            lvShrinkFrom.BorderStyle = BorderStyle.FixedSingle;
            lvShrinkFrom.Location = new Point(20, 62);
            lvShrinkFrom.Size = new Size(564, 150);
            lvShrinkFrom.Columns.Add("Ổ", 54);
            lvShrinkFrom.Columns.Add("Tên", 300);
            lvShrinkFrom.Columns.Add("Dung lượng", 92);
            lvShrinkFrom.Columns.Add("Còn trống", 92);
            // Each selection change calls UpdatePrepareUi.
            lvShrinkFrom.SelectedIndexChanged += (s, e) => { UpdatePrepareUi(); };
            page.Controls.Add(lvShrinkFrom);

            lblPartSize = CreateFieldLabel(page, "Dung lượng ổ WinPE:", 20, 226);
            numNewSize = new NumericUpDown();
            numNewSize.Location = new Point(166, 223);
            numNewSize.Size = new Size(64, 24);
            // The size is in whole GB, from MinWinPeGb up to 2000. WantedBytes multiplies it by
            // GB.
            numNewSize.Minimum = MinWinPeGb; numNewSize.Maximum = 2000; numNewSize.Value = DefaultWinPeGb;
            // Which rows fit, and which one is recommended, depend on the wanted size, so every
            // change re-scores the rows.
            numNewSize.ValueChanged += (s, e) => RefreshPartRows();
            page.Controls.Add(numNewSize);
            Glass.Field(numNewSize);
            lblPartSizeNote = new Label();
            lblPartSizeNote.Text = "GB  (10 GB là đủ cho hầu hết bản WinPE)";
            lblPartSizeNote.Location = new Point(234, 226);
            lblPartSizeNote.AutoSize = true;
            lblPartSizeNote.ForeColor = TextSub;
            page.Controls.Add(lblPartSizeNote);

            lblPrepareInfo = new Label();
            lblPrepareInfo.Location = new Point(20, 260);
            lblPrepareInfo.Size = new Size(564, 100);
            lblPrepareInfo.ForeColor = TextSub;
            page.Controls.Add(lblPrepareInfo);
        }

        private void BuildSourcePage(Panel page) {
            CreatePageTitle(page, "Chọn bản WinPE", "Tự tải bản WinPE cứu hộ từ trang của tác giả, hoặc dùng file đã có.");
            // LayoutSourcePage at the end of this method reads rbPeDl and the download controls
            // (cboPeKind, lblPeStatus, btnPeRetry), so they must exist by then.
            BuildPeDownloadUi(page);

            rbIso = new ChoiceCard();
            rbIso.Glyph = "\uE958";
            rbIso.Title = "File ISO";
            rbIso.Description = "File .iso có sẵn";
            // The ISO and folder cards share row y=62 and one CheckedChanged handler.
            rbIso.Location = new Point(211, 62);
            rbIso.Size = new Size(182, 62);
            rbIso.CheckedChanged += SourceType_CheckedChanged;
            page.Controls.Add(rbIso);

            rbFolder = new ChoiceCard();
            rbFolder.Glyph = "\uE8B7";
            rbFolder.Title = "Thư mục";
            rbFolder.Description = "ISO đã giải nén";
            rbFolder.Location = new Point(402, 62);
            rbFolder.Size = new Size(182, 62);
            rbFolder.CheckedChanged += SourceType_CheckedChanged;
            page.Controls.Add(rbFolder);

            txtSourcePath = new TextBox();
            txtSourcePath.Location = new Point(20, 138);
            txtSourcePath.Size = new Size(466, 26);
            txtSourcePath.TextChanged += TxtSourcePath_TextChanged;
            // Setting a cue banner needs a window handle, so it is applied again once the handle
            // exists. UpdateSourceCue skips silently before that.
            txtSourcePath.HandleCreated += (s, e) => UpdateSourceCue();
            page.Controls.Add(txtSourcePath);
            Glass.Field(txtSourcePath);

            btnBrowse = CreateSecondaryButton("Duyệt...", 494, 137, 90, 26);
            btnBrowse.Click += BtnBrowse_Click;
            page.Controls.Add(btnBrowse);

            cboWim = new GlassComboBox();
            cboWim.DropDownStyle = ComboBoxStyle.DropDownList;
            cboWim.Location = new Point(20, 172);
            cboWim.Size = new Size(564, 24);
            page.Controls.Add(cboWim);

            // Created at y=0. LayoutSourcePage gives this label, the drive combo and the hint
            // their real positions, none of which are set here.
            lblDriveTitle = CreateFieldLabel(page, "Cài vào ổ", 20, 0);
            cboDrives = new GlassComboBox();
            cboDrives.DropDownStyle = ComboBoxStyle.DropDownList;
            cboDrives.Size = new Size(564, 24);
            cboDrives.SelectedIndexChanged += CboDrives_SelectedIndexChanged;
            // The drive list is reloaded every time the dropdown opens, so a USB drive plugged in
            // meanwhile shows up.
            cboDrives.DropDown += (s, e) => LoadDrives();
            page.Controls.Add(cboDrives);

            lblDriveHint = new Label();
            lblDriveHint.Size = new Size(564, 36);
            lblDriveHint.ForeColor = TextSub;
            page.Controls.Add(lblDriveHint);

            LayoutSourcePage();
        }

        // Bố trí lại trang chọn nguồn: phần tải tự động chỉ hiện khi chọn tải về, danh sách
        // Source WIM chỉ hiện khi chọn thư mục; ô chọn ổ dời lên/xuống theo đó.
        private void LayoutSourcePage() {
            bool dl = rbPeDl.Checked, fol = rbFolder.Checked;
            txtSourcePath.Visible = btnBrowse.Visible = !dl;
            lblPeKindTitle.Visible = cboPeKind.Visible = lblPeStatus.Visible = dl;
            // The retry button is only forced hidden here, when leaving download mode.
            if (!dl) btnPeRetry.Visible = false;
            UpdatePeStatus();
            cboWim.Visible = fol;
            // Worked out: in ISO mode the path box ends at 164, so the title sits at 182, the
            // combo at 204 and the hint at 234. Folder mode moves everything below cboWim (172+24)
            // to 214. Download mode uses 220.
            int y = dl ? 220 : (fol ? 214 : 182);
            lblDriveTitle.Location = new Point(20, y);
            cboDrives.Location = new Point(20, y + 22);
            lblDriveHint.Location = new Point(20, y + 52);
        }

        private void UpdateSourceCue() {
            if (!txtSourcePath.IsHandleCreated) return;
            string cue = rbIso.Checked ? "Bấm \"Duyệt...\" để chọn file ISO" : "Bấm \"Duyệt...\" để chọn thư mục WinPE";
            // For EM_SETCUEBANNER a nonzero wParam keeps the cue visible even while the box has
            // focus. The text depends on whether ISO or folder is checked.
            SendMessage(txtSourcePath.Handle, EM_SETCUEBANNER, (IntPtr)1, cue);
        }

        // Ngay bên cạnh ổ đích đang chọn phải ghi rõ ổ đó là gì thì mới dám bấm.
        private void UpdateDriveHint() {
            // The checks run in order and the first match wins. For example, the drive just
            // created is reported in green even if its label also contains the WinPE text or it is
            // the system drive.
            DriveItem d = cboDrives.SelectedItem as DriveItem;
            string t = "";
            Color c = TextSub;
            if (d == null) {
                t = "Không tìm thấy ổ nào. Hãy cắm USB hoặc quay lại Bước 1 để tạo ổ WinPE.";
                c = TextErr;
            } else if (createdDrive != null && d.DriveLetter.Equals(createdDrive, StringComparison.OrdinalIgnoreCase)) {
                t = "Ổ WinPE vừa tạo ở bước trước.";
                c = TextOk;
            } else if (d.DisplayText.IndexOf("ổ WinPE", StringComparison.OrdinalIgnoreCase) >= 0) {
                t = "Ổ WinPE có sẵn. Cài lại sẽ cập nhật WinPE trên ổ này.";
            } else if (d.DriveLetter.Equals(systemDrive, StringComparison.OrdinalIgnoreCase)) {
                t = "Đây là ổ Windows. Nên chọn ổ riêng cho WinPE.";
                c = TextWarn;
            } else if (d.IsRemovable) {
                t = "USB: vào WinPE bằng phím Boot Menu khi bật máy (F12, F11, Esc... tuỳ máy).";
            } else {
                t = "Nên dùng ổ riêng, không chứa dữ liệu quan trọng.";
            }
            lblDriveHint.Text = t;
            lblDriveHint.ForeColor = c;
        }

        private void BuildBootPage(Panel page) {
            CreatePageTitle(page, "Chọn cách vào WinPE", "Cách phù hợp với ổ bạn chọn đã được chọn sẵn.");

            rbModeF11 = new ChoiceCard();
            rbModeF11.Glyph = "\uE765";
            rbModeF11.Title = "Boot Option";
            rbModeF11.Description = "Nhấn phím Boot Menu khi bật máy. Vào được cả khi Windows hỏng.";
            rbModeF11.Location = new Point(20, 62);
            rbModeDualBoot = new ChoiceCard();
            rbModeDualBoot.Glyph = "\uE8FD";
            rbModeDualBoot.Title = "Dual-Boot Windows";
            rbModeDualBoot.Description = "Bật máy hiện menu chọn Windows hoặc WinPE.";
            rbModeDualBoot.Location = new Point(212, 62);
            rbModeBoth = new ChoiceCard();
            rbModeBoth.Glyph = "\uECAA";
            rbModeBoth.Title = "Cả hai";
            rbModeBoth.Description = "Có menu khi bật máy, và Boot Menu khi Windows hỏng.";
            rbModeBoth.Location = new Point(404, 62);
            // All three boot cards share the same 180×190 size and one handler.
            foreach (ChoiceCard r in new ChoiceCard[]{rbModeF11, rbModeDualBoot, rbModeBoth}) {
                r.Size = new Size(180, 190);
                r.CheckedChanged += BootMode_CheckedChanged;
                page.Controls.Add(r);
            }

            CreateFieldLabel(page, "Tên hiển thị khi khởi động", 20, 268);
            txtBootName = new TextBox();
            txtBootName.Location = new Point(20, 290);
            txtBootName.Size = new Size(372, 24);
            // The boot display name is capped at 60 characters.
            txtBootName.MaxLength = 60;
            page.Controls.Add(txtBootName);
            Glass.Field(txtBootName);

            lblTimeout = CreateFieldLabel(page, "Chờ menu (giây)", 404, 268);
            numTimeout = new NumericUpDown();
            numTimeout.Location = new Point(404, 290);
            numTimeout.Size = new Size(80, 24);
            // The menu timeout ranges from 3 to 60 seconds and defaults to 10.
            numTimeout.Minimum = 3; numTimeout.Maximum = 60; numTimeout.Value = 10;
            page.Controls.Add(numTimeout);
            Glass.Field(numTimeout);

            rbModeF11.Checked = true;
            // Calls the handler directly as well, so whatever it adjusts starts in the F11 state
            // even if setting Checked raised no event.
            BootMode_CheckedChanged(rbModeF11, EventArgs.Empty);
        }

        private void BuildProgressPage(Panel page) {
            // Biểu tượng + tiêu đề kết quả
            lblRunIcon = new Label();
            // The icon label and the spinner occupy the same top-left slot. LayoutProgressPage
            // shows at most one of them at a time.
            lblRunIcon.Font = new Font("Segoe MDL2 Assets", 20, FontStyle.Regular);
            lblRunIcon.Location = new Point(18, 0);
            lblRunIcon.Size = new Size(32, 36);
            lblRunIcon.TextAlign = ContentAlignment.MiddleCenter;
            page.Controls.Add(lblRunIcon);

            runSpinner = new Spinner();
            runSpinner.Location = new Point(20, 6);
            runSpinner.Size = new Size(24, 24);
            page.Controls.Add(runSpinner);

            lblRunTitle = new Label();
            lblRunTitle.Font = new Font("Segoe UI", 13F, FontStyle.Bold);
            lblRunTitle.ForeColor = TextMain;
            // Starts at x=20. LayoutProgressPage shifts it to 52 whenever the spinner or the icon
            // is visible.
            lblRunTitle.Location = new Point(20, 3);
            lblRunTitle.AutoSize = true;
            page.Controls.Add(lblRunTitle);

            lblProgressStatus = new Label();
            lblProgressStatus.Location = new Point(20, 44);
            lblProgressStatus.Size = new Size(510, 18);
            // Long status lines are cut with an ellipsis instead of wrapping past the 18-pixel
            // height.
            lblProgressStatus.AutoEllipsis = true;
            lblProgressStatus.ForeColor = TextSub;
            page.Controls.Add(lblProgressStatus);

            lblProgressPercent = new Label();
            lblProgressPercent.TextAlign = ContentAlignment.TopRight;
            lblProgressPercent.Size = new Size(54, 18);
            lblProgressPercent.Location = new Point(530, 44);
            lblProgressPercent.ForeColor = Accent;
            lblProgressPercent.Font = new Font("Segoe UI", 9F, FontStyle.Bold);
            page.Controls.Add(lblProgressPercent);

            progressBar = new ProgressBar();
            progressBar.Location = new Point(20, 66);
            progressBar.Size = new Size(564, 6);
            progressBar.Minimum = 0; progressBar.Maximum = 100;
            page.Controls.Add(progressBar);

            // Kết quả cài đặt
            lblResult = new Label();
            lblResult.Location = new Point(20, 86);
            lblResult.Size = new Size(564, 96);
            lblResult.Font = new Font("Segoe UI", 9.5F);
            lblResult.UseMnemonic = false;           // ở Form: & là phím tắt, "&" trong lỗi sẽ mất
            lblResult.ForeColor = TextMain;
            lblResult.Visible = false;
            page.Controls.Add(lblResult);

            rtbLog = new RichTextBox();
            rtbLog.Font = new Font("Consolas", 8.8F, FontStyle.Regular);
            rtbLog.BackColor = Color.White;
            rtbLog.ForeColor = Color.FromArgb(70, 70, 70);
            rtbLog.BorderStyle = BorderStyle.None;
            rtbLog.ReadOnly = true;
            page.Controls.Add(rtbLog);
            // These bounds are replaced right away by LayoutProgressPage(false).
            rtbLog.Bounds = new Rectangle(20, 86, 564, 274);
            Glass.Field(rtbLog);
            LayoutProgressPage(false);
        }

        // Tiêu đề và trạng thái đang chạy đóng vai trò của lblResult khi có kết quả nên phải dồn
        // chỗ: khi đang chạy thì kết quả biến mất, khi có kết quả thì tiến trình ẩn đi. Log luôn
        // lấp chỗ còn lại thay vì chừa ra một khoảng trống thừa.
        private void LayoutProgressPage(bool showResult) {
            lblResult.Visible = showResult;
            // The result icon only shows when there is a result and ShowRunResult has put a glyph
            // in it. BeginRun empties it.
            bool mark = showResult && !string.IsNullOrEmpty(lblRunIcon.Text);
            runSpinner.Visible = !showResult;
            lblRunIcon.Visible = mark;
            // Leaves room for the spinner (while running) or the icon (with a result). Otherwise
            // the title moves back to the left margin.
            lblRunTitle.Left = (!showResult || mark) ? 52 : 20;
            lblProgressStatus.Visible = lblProgressPercent.Visible = progressBar.Visible = !showResult;
            lblResult.Location = new Point(20, 46);
            int logTop = 86;
            if (showResult) {
                TextFormatFlags f = TextFormatFlags.NoPrefix | TextFormatFlags.WordBreak;
                // NoPrefix matches UseMnemonic=false, so "&" in the text is measured the same way
                // it is drawn. A width of 564 with height 0 measures the wrapped height.
                Size sz = TextRenderer.MeasureText(lblResult.Text ?? "", lblResult.Font, new Size(564, 0), f);
                // The label height is clamped to 20..110. Example: a measured height of 40 gives
                // 44, so the label's Bottom is 90, logTop is 102, and the log sits at y=110 with
                // height 360-102-16 = 242.
                lblResult.Height = Math.Max(20, Math.Min(110, sz.Height + 4));
                logTop = lblResult.Bottom + 12;
            }
            // Without a result, logTop stays 86, so the log is at (30, 94) and 258 pixels tall.
            rtbLog.Location = new Point(30, logTop + 8);
            rtbLog.Size = new Size(544, 360 - logTop - 16);
        }

        private void BeginRun(bool prepare, object arg) {
            // Any run that is not a prepare run and carries no Windows plan clears winRunKind.
            // This keeps an earlier Windows run from changing the progress page buttons in
            // ShowPage.
            if (!(arg is WinInstallPlan) && !(arg is WinReinstallPlan) && !prepare) winRunKind = WinRunNone;
            BeginRun(prepare, arg, null);
        }

        private void BeginRun(bool prepare, object arg, string title) {
            // Resets the run flags that ShowPage and BtnPrimary_Click read to choose captions and
            // the retry target.
            runIsPrepare = prepare;
            runFailed = false;
            lblRunIcon.Text = "";
            lblRunIcon.ForeColor = Accent;
            // With no title given, prepare runs say they are creating a drive (a new drive when
            // partForWindows is set, else a WinPE drive). Other runs say they are installing
            // WinPE.
            lblRunTitle.Text = title ?? (prepare ? (partForWindows ? "Đang tạo ổ mới..." : "Đang tạo ổ WinPE...") : "Đang cài đặt WinPE...");
            lblProgressStatus.Text = "Đang chuẩn bị...";
            lblProgressStatus.ForeColor = TextSub;
            LayoutProgressPage(false);
            rtbLog.Clear();
            progressBar.Value = 0;
            // Prepare runs report no percentage, so they get a marquee bar and an empty percent
            // label. Install runs use block style starting at 0%.
            if (prepare) {
                progressBar.Style = ProgressBarStyle.Marquee;
                progressBar.MarqueeAnimationSpeed = 30;
                lblProgressPercent.Text = "";
            } else {
                progressBar.Style = ProgressBarStyle.Blocks;
                lblProgressPercent.Text = "0%";
            }
            // ShowPage comes after SetBusy, and it reads isBusy to hide Back and the primary
            // button during a run.
            SetBusy(true);
            ShowPage(PgProgress);
            // BackgroundWorker.RunWorkerAsync throws if the worker is already busy. The click
            // handlers check worker.IsBusy before reaching here.
            worker.RunWorkerAsync(arg);
        }

        private void ShowRunResult(bool ok, string title, string text) {
            runFailed = !ok;
            // The icon text must be set before LayoutProgressPage, which shows the icon only when
            // this text is non-empty.
            lblRunIcon.Text = ok ? "\uE73E" : "\uE783";
            lblRunIcon.ForeColor = ok ? TextOk : TextErr;
            lblRunTitle.Text = title;
            lblResult.Text = text;
            LayoutProgressPage(true);
            ShowPage(PgProgress);
        }

        // ---------------------------------------------------------------------
        // Điều hướng, sự kiện
        // ---------------------------------------------------------------------
        private void ShowPage(int n) {
            currentPage = n;
            // Exactly one page panel is visible, the one whose index equals n.
            for (int i = 0; i < pages.Length; i++) pages[i].Visible = (i == n);

            bool trackInstall = winBranch && n != PgWelcome;
            // done means a Windows-branch install (not a prepare run) has finished without failure
            // and nothing is running. It selects the reboot-style captions below.
            bool done = trackInstall && n == PgProgress && !isBusy && !runFailed && !runIsPrepare;
            stepBar.Steps = trackInstall ? WinSteps : WinPeSteps;
            stepBar.Visible = (n != PgWelcome);
            if (trackInstall) {
                switch (n) {
                    case PgWinSource: stepBar.Current = 0; break;
                    // Target, drive and partition pages all count as step 1 of the Windows
                    // install. Any page not listed, including progress, shows step 4.
                    case PgWinTarget: case PgWinDrive: case PgPartition: stepBar.Current = 1; break;
                    case PgWinSetup: stepBar.Current = 2; break;
                    case PgWinConfirm: stepBar.Current = 3; break;
                    default: stepBar.Current = 4; break;
                }
            } else
                stepBar.Current = n <= PgPartition ? 0 : (n == PgSource ? 1 : (n == PgBoot ? 2 : 3));
            // A staged Windows run does not mark the bar finished, even after success.
            stepBar.Finished = (n == PgProgress && !isBusy && !runFailed && !runIsPrepare && !(trackInstall && winRunKind == WinRunStage));

            btnClean.Visible = (n == PgWelcome);
            btnRefreshParts.Visible = (n == PgPartition);
            btnBack.Visible = (n != PgWelcome && !(n == PgProgress && isBusy));
            btnPrimary.Visible = !(n == PgProgress && isBusy);
            // On the progress page a finished staged run offers cancelling, a finished install
            // offers "later", and every other case returns to the first page.
            btnBack.Text = (n != PgProgress) ? "‹ Quay lại" : (done && winRunKind == WinRunStage ? "Huỷ cài lại" : (done && winRunKind == WinRunInstall ? "Để sau" : "Về trang đầu"));

            switch (n) {
                case PgWelcome: btnPrimary.Text = "Bắt đầu ›"; break;
                case PgChoose: btnPrimary.Text = "Tiếp tục ›"; UpdateChooseCards(); break;
                case PgPartition: btnPrimary.Text = (partForWindows) ? "Tạo ổ ›" : "Tạo ổ WinPE ›"; break;
                case PgSource: btnPrimary.Text = "Tiếp tục ›"; UpdateDriveHint();
                        // Re-checks the download sources on entry only when the download option is
                        // selected, passing false.
                        if (rbPeDl.Checked) CheckPeSources(false); break;
                case PgBoot: btnPrimary.Text = "Bắt đầu cài đặt"; break;
                case PgWinSource: case PgWinTarget: case PgWinSetup: case PgWinDrive: btnPrimary.Text = "Tiếp tục ›"; break;
                case PgWinConfirm: btnPrimary.Text = "Cài đặt"; break;
                case PgProgress: btnPrimary.Text = runFailed ? "‹ Thử lại" : (done && winRunKind == WinRunStage ? "Khởi động lại để cài" : (done && winRunKind == WinRunInstall ? "Khởi động lại ngay" : "Đóng")); break;
            }
            // Runs after the caption switch so the partition page's info reflects the current
            // selection.
            if (n == PgPartition) UpdatePrepareUi();
            UpdateNavState();
        }

        // Chặn bước tiếp tục khi chưa chọn/chưa nhập hợp lệ
        private void UpdateNavState() {
            // May be called from control events before the buttons and pages exist, so it does
            // nothing until then.
            if (btnPrimary == null || pages == null) return;
            bool e = !isBusy;
            switch (currentPage) {
                case PgChoose: e = e && (rbCreateNew.Checked || rbUseExisting.Checked); break;
                // Continue on the partition page stays disabled during a scan and until the
                // selected row can supply WantedBytes.
                case PgPartition: e = e && !scanningParts && Fits(SelectedPart); break;
                // The source page needs a target drive. If download is chosen it also needs a
                // selected PE entry whose Ok is true.
                case PgSource: e = e && cboDrives.SelectedItem != null && (!rbPeDl.Checked || (SelectedPe != null && SelectedPe.Ok)); break;
                case PgBoot: e = e && (rbModeF11.Checked || rbModeDualBoot.Checked || rbModeBoth.Checked); break;
                // Every other page, including the Windows-install pages and progress, is judged by
                // WinNavOk.
                default: e = e && WinNavOk(currentPage); break;
            }
            btnPrimary.Enabled = e;
            btnBack.Enabled = !isBusy;
            // Refresh is disabled during a scan, which also keeps StartPartitionScan from being
            // asked twice.
            btnRefreshParts.Enabled = !isBusy && !scanningParts;
        }

        private void BtnPrimary_Click(object sender, EventArgs e) {
            // Ignores clicks while a run is in progress. This also keeps RunWorkerAsync from being
            // called on a busy worker.
            if (worker.IsBusy) return;
            // The Windows-install flow gets first chance. A true result means it handled the
            // click.
            if (WinPrimaryClick()) return;
            switch (currentPage) {
                case PgChoose:
                    // Pressing Continue counts as a choice even if the card was only preselected,
                    // so later scans keep it.
                    choiceTouched = true;
                    if (rbCreateNew.Checked) {
                        ShowPage(PgPartition);
                        // Starts a scan only if none is running and the list is empty, so going
                        // back and forth keeps the earlier results.
                        if (!scanningParts && lvShrinkFrom.Items.Count == 0) StartPartitionScan();
                    } else {
                        // When reusing a drive, the detected WinPE drive is preselected in the
                        // source page's drive list.
                        if (existingWinPeDrive != null) SelectDrive(existingWinPeDrive);
                        ShowPage(PgSource);
                    }
                    break;
                case PgPartition: CreatePartition(); break;
                case PgSource:
                    if (ValidateSourceStep()) ShowPage(PgBoot);
                    break;
                case PgBoot: BtnInstall_Click(sender, e); break;
                case PgProgress:
                    if (runFailed) {
                        // Retry goes back to where the failed run started. A failed prepare
                        // returns to the partition page with a fresh scan, a Windows run to its
                        // confirm page, and a WinPE install to the boot page.
                        if (runIsPrepare) { ShowPage(PgPartition); StartPartitionScan(); }
                        else if (winBranch) ShowPage(PgWinConfirm);
                        else ShowPage(PgBoot);
                    } else if (winBranch && !runIsPrepare && winRunKind != WinRunNone) {
                        // After a successful Windows run the primary button is the reboot action.
                        // In every other successful case it closes the form.
                        WinRebootClicked();
                    } else Close();
                    break;
            }
        }

        private void BtnBack_Click(object sender, EventArgs e) {
            if (worker.IsBusy) return;
            if (WinBackClick()) return;
            switch (currentPage) {
                case PgChoose: ShowPage(PgWelcome); break;
                case PgPartition: ShowPage(PgChoose); break;
                case PgSource: ShowPage(PgChoose); break;
                case PgBoot: ShowPage(PgSource); break;
                case PgProgress:
                    if (WinStagedWaiting) CancelWinStaged();   // huỷ lịch cài, không khởi động lại
                    // Returning to the start clears the failure, then reloads drives and rescans
                    // partitions so the first page reflects any changes the run made.
                    runFailed = false;
                    LoadDrives();
                    StartPartitionScan();
                    ShowPage(PgWelcome);
                    break;
            }
        }


        // =====================================================================
        // FLUENT GLASS UI
        // =====================================================================

        private Panel CreateCardPanel(int x, int y, int width, int height) {
            return new GlassPanel { Card = true, Location = new Point(x, y), Size = new Size(width, height) };
        }

        private Button CreateSecondaryButton(string text, int x, int y, int width, int height) {
            return new GlassButton { Text = text, Size = new Size(width, height), Location = new Point(x, y) };
        }

        // =====================================================================
        // LOGIC TẠO PHÂN VÙNG
        // =====================================================================

        private void StartPartitionScan() {
            // The scan does not start while either worker is running.
            if (partWorker.IsBusy || worker.IsBusy) return;
            scanningParts = true;
            // Clearing the list and setting the flag first lets UpdatePrepareUi and UpdateNavState
            // show the scanning state (Continue disabled) until completion.
            lvShrinkFrom.Items.Clear();
            UpdatePrepareUi();
            // The system drive letter is passed as the worker argument.
            partWorker.RunWorkerAsync(systemDrive);
        }

        private void PartWorker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e) {
            // The flag is cleared first so the nav and refresh updates below see the scan as
            // finished.
            scanningParts = false;
            lvShrinkFrom.BeginUpdate();
            lvShrinkFrom.Items.Clear();
            // The result is only read when there is no error. RunWorkerCompletedEventArgs.Result
            // throws if the worker raised one. An error is logged and leaves the list empty.
            List<PartInfo> list = (e.Error == null) ? (e.Result as List<PartInfo>) : null;
            if (list != null) foreach (PartInfo p in list) lvShrinkFrom.Items.Add(CreatePartRow(p));
            else if (e.Error != null) Log("Lỗi phân tích ổ đĩa: " + e.Error.Message);
            lvShrinkFrom.EndUpdate();
            // Disk grouping is applied only after a successful scan, using each row's PartInfo
            // tag.
            if (list != null) ApplyDiskGroups(lvShrinkFrom, it => it.Tag as PartInfo);

            // The recommended boot mode is adjusted once, after the first completed scan, and only
            // if a target drive is selected and nothing is running.
            if (!bootModeRefined) {
                bootModeRefined = true;
                DriveItem d = cboDrives.SelectedItem as DriveItem;
                if (d != null && !isBusy) UpdateRecommendedBootMode(d);
            }
            // Each scan re-detects an existing WinPE drive, then refreshes the choice cards that
            // depend on it.
            existingWinPeDrive = FindExistingWinPeDrive();
            UpdateChooseCards();
            RefreshPartRows();
            if (currentPage == PgWinDrive) FillWinDriveList();
            UpdateWinPeNote();
            // partPreselect is a one-shot request. The first row whose letter matches
            // (case-insensitively) is selected and scrolled into view, and the request is cleared
            // whether or not any row matched.
            if (partPreselect != null) {
                foreach (ListViewItem it in lvShrinkFrom.Items) {
                    PartInfo p = it.Tag as PartInfo;
                    if (p != null && p.Letter != null && p.Letter.Equals(partPreselect, StringComparison.OrdinalIgnoreCase)) {
                        it.Selected = true; it.Focused = true; it.EnsureVisible();
                        break;
                    }
                }
                partPreselect = null;
            }
        }

        /// <summary>
        /// For example, a size of 10 yields 10 * GB bytes. The cast to long happens before the
        /// multiplication.
        /// </summary>
        private long WantedBytes { get { return (long)numNewSize.Value * GB; } }

        private bool Fits(PartInfo p) {
            // A null partition, an unusable one, or one with less Available than WantedBytes does
            // not fit.
            return p != null && p.Usable && p.Available >= WantedBytes;
        }

        private void RefreshPartRows() {
            if (lvShrinkFrom == null) return;
            PartInfo best = null;
            foreach (ListViewItem it in lvShrinkFrom.Items) {
                // Every row's Tag is a PartInfo set in CreatePartRow, which the hard cast relies
                // on.
                PartInfo p = (PartInfo)it.Tag;
                p.IsRecommended = false;
                // Among fitting rows the highest Score wins, and equal scores go to the larger
                // Available. For example, two rows with the same score and 50 GB and 80 GB
                // available pick the 80 GB one. Full ties keep the earlier row.
                if (Fits(p) && (best == null || Score(p) > Score(best) || (Score(p) == Score(best) && p.Available > best.Available)))
                    best = p;
            }
            // At most one row is recommended, since all flags were cleared in the loop above. If
            // nothing fits, none is.
            if (best != null) best.IsRecommended = true;
            lvShrinkFrom.BeginUpdate();
            foreach (ListViewItem it in lvShrinkFrom.Items)
                UpdatePartRow(it);
            lvShrinkFrom.EndUpdate();
            UpdatePrepareUi();
        }

        private ListViewItem CreatePartRow(PartInfo p) {
            // Four empty cells match the four columns. UpdatePartRow fills them from the tag.
            ListViewItem it = new ListViewItem(new string[] { "", "", "", "" });
            it.Tag = p;
            UpdatePartRow(it);
            return it;
        }

        private void UpdatePartRow(ListViewItem it) {
            PartInfo p = (PartInfo)it.Tag;
            // Unallocated space has no letter, so it shows "-". Its free column shows the whole
            // region size.
            string letter = p.IsUnallocated ? "-" : p.Letter;
            string name;
            if (p.IsUnallocated) name = "Vùng trống chưa dùng";
            else {
                // Without a volume label, the name falls back to "Windows" for the system drive
                // and "Local Disk" otherwise, then adds a system or other-Windows note.
                name = string.IsNullOrEmpty(p.Label) ? (p.IsSystemDrive ? "Windows" : "Local Disk") : p.Label;
                if (p.IsSystemDrive) name += " (ổ hệ thống)";
                else if (p.HasOtherWindows) name += " (Windows khác)";
            }
            it.SubItems[0].Text = letter;
            it.SubItems[1].Text = name;
            it.SubItems[2].Text = FormatSize(p.Size);
            it.SubItems[3].Text = p.IsUnallocated ? FormatSize(p.Size) : FormatSize(p.Free);
            // WhyNotFit returns null for rows that can be used. Any other value becomes the
            // tooltip, and the row is drawn grey.
            string why = WhyNotFit(p);
            it.ToolTipText = why;
            it.ForeColor = (why == null) ? SystemColors.WindowText : Color.FromArgb(160, 160, 160);
        }

    }
}
