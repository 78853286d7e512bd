/*
 * Drives the Windows-installer source page: the user either opens a local ISO, which winOpenWorker
 * reads, or picks download, which fetches a language catalogue and then a remote edition list on
 * short-lived background workers. Both paths end in FillWinEditions, which fills the edition combo
 * and marks as recommended the edition matching the machine's licence (found once by a background
 * PowerShell query) or Pro. winSource follows the active mode, while winIsoSource and winDlSource
 * keep each mode's own result so switching back reuses it without reloading. Drive helpers size
 * the download, staging and target space from the chosen source and image, and they fill the drive
 * combo.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;

namespace EasyWin
{
    public partial class MainForm : Form
    {
        /// <summary>
        /// Combo entry for one edition; the ComboBox shows ToString, so the friendly edition name
        /// and the recommended suffix are what the user sees.
        /// </summary>
        class EditionItem
        {
            /// <summary>
            /// Image behind this entry; SelectedWinImage and the hint logic read it back from the
            /// selected item.
            /// </summary>
            public WinImage Image;
            /// <summary>
            /// True when this edition equals the licensed edition, or Pro if there is none;
            /// FillWinEditions selects the first such entry.
            /// </summary>
            public bool Recommended;
            public override string ToString()
            {
                return EditionName(Image.EditionId) + (Recommended ? "   —   đề xuất" : "");
            }
        }

        /// <summary>
        /// Stacks the app checkboxes in a grid under chkWinApps and moves the PE row below it, so
        /// it must run again whenever the mode or chkWinApps changes. It returns early until both
        /// controls have been created.
        /// </summary>
        void LayoutWinSetup()
        {
            if (chkWinApps == null || chkWinPe == null)
            {
                return;
            }
            // Reinstall mode shows extra controls above, so the block starts lower (256) than in
            // the other modes (198).
            int y = rbWinReinstall.Checked ? 256 : 198;
            chkWinApps.Top = y;
            y += 24;
            bool vis = chkWinApps.Checked;
            for (int i = 0; i < chkWinAppItems.Count; i++)
            {
                // Items fill row by row across WinAppColX columns; with 3 columns, item 4 lands at
                // col 1, row 1.
                int col = i % WinAppColX.Length;
                int row = i / WinAppColX.Length;
                // Each cell stretches to the next column's x, and the last column stretches to the
                // 584 right edge, with a 4 px gap.
                int right = col + 1 < WinAppColX.Length ? WinAppColX[col + 1] : 584;
                CheckBox c = chkWinAppItems[i];
                c.SetBounds(WinAppColX[col], y + row * 22, right - WinAppColX[col] - 4, 22);
                c.Visible = vis;
            }
            if (vis)
            {
                // Ceiling division gives the row count, e.g. 7 items in 3 columns gives (7+2)/3 =
                // 3 rows, or 66 px. Hidden items take no space.
                y += 22 * ((chkWinAppItems.Count + WinAppColX.Length - 1) / WinAppColX.Length);
            }
            y += 6;
            chkWinPe.Top = y;
            // The combo sits 1 px higher than the checkbox so their text lines up.
            cboWinPeKind.Top = y - 1;
            PlaceLoader(cboWinPeKind, winPeSpin, lblWinPeLoading);
        }

        /// <summary>
        /// Returns null instead of an empty list when apps are off, blocked (winAppsBlocked set) or
        /// none are ticked, so callers only need a null test.
        /// </summary>
        List<WinApp> SelectedWinApps()
        {
            if (chkWinApps == null || !chkWinApps.Checked || winAppsBlocked != null)
            {
                return null;
            }
            List<WinApp> r = new List<WinApp>();
            foreach (CheckBox c in chkWinAppItems)
            {
                if (c.Checked)
                {
                    // Each checkbox carries its WinApp in Tag.
                    r.Add((WinApp)c.Tag);
                }
            }
            return r.Count > 0 ? r : null;
        }

        /// <summary>
        /// Adds a grey single-line note whose width runs from x to the 584 page edge; long text is
        /// cut with an ellipsis.
        /// </summary>
        Label AddNote(Panel page, string text, int x, int y)
        {
            Label l = new Label();
            l.Text = text;
            l.ForeColor = TextSub;
            l.Location = new Point(x, y);
            l.Size = new Size(584 - x, 18);
            l.AutoEllipsis = true;
            page.Controls.Add(l);
            return l;
        }

        /// <summary>
        /// Builds the confirmation page: a summary card painted from winSummaryRows, a red warning
        /// card, a backup checkbox that gates navigation, and an after-install note. Only sizes are
        /// set for the last three controls.
        /// </summary>
        void BuildWinConfirmPage(Panel page)
        {
            CreatePageTitle(page, "Kiểm tra lại trước khi cài", "Bấm \"Cài đặt\" khi đã sẵn sàng.");

            pnlWinSummary = new GlassPanel();
            pnlWinSummary.Location = new Point(20, 62);
            pnlWinSummary.Size = new Size(564, 120);
            ((GlassPanel)pnlWinSummary).Card = true;
            // Fonts are created once here and captured by the paint handler, so repaints don't
            // allocate new ones.
            Font fKey = new Font("Segoe UI", 9f);
            Font fVal = new Font("Segoe UI", 9f, FontStyle.Bold);
            pnlWinSummary.Paint += delegate (object s, PaintEventArgs e)
            {
                // Each row of winSummaryRows is a key/value pair drawn 22 px apart; the 120 px
                // card fits five rows (the last at y = 98).
                for (int i = 0; i < winSummaryRows.GetLength(0); i++)
                {
                    int y = 10 + i * 22;
                    TextRenderer.DrawText(e.Graphics, winSummaryRows[i, 0], fKey,
                        new Point(16, y), TextSub);
                    // The value is clipped to 430 px with an ellipsis, and NoPrefix keeps an
                    // ampersand in paths or names from being drawn as an underline.
                    TextRenderer.DrawText(e.Graphics, winSummaryRows[i, 1], fVal,
                        new Rectangle(120, y, 430, 20), TextMain,
                        TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix);
                }
            };
            page.Controls.Add(pnlWinSummary);

            // Warning card with a light red tint; the glyph is painted at the left and the labels
            // start at x = 48 to clear it.
            pnlWinWarn = new GlassPanel { Card = true, Tint = Color.FromArgb(253, 232, 230), FillAlpha = 215, Border = Color.FromArgb(240, 190, 185) };
            pnlWinWarn.Size = new Size(564, 88);
            Font fWarn = new Font("Segoe MDL2 Assets", 16f);
            pnlWinWarn.Paint += delegate (object s, PaintEventArgs e)
            {
                TextRenderer.DrawText(e.Graphics, "\uE7BA",
                    fWarn, new Point(14, 13), TextErr);
            };
            lblWinWarnTitle = new Label();
            lblWinWarnTitle.Font = new Font("Segoe UI", 10f, FontStyle.Bold);
            lblWinWarnTitle.ForeColor = TextErr;
            lblWinWarnTitle.BackColor = Color.Transparent;
            lblWinWarnTitle.Location = new Point(48, 12);
            lblWinWarnTitle.Size = new Size(504, 20);
            pnlWinWarn.Controls.Add(lblWinWarnTitle);
            lblWinWarnText = new Label();
            lblWinWarnText.ForeColor = TextMain;
            lblWinWarnText.BackColor = Color.Transparent;
            lblWinWarnText.Location = new Point(48, 36);
            lblWinWarnText.Size = new Size(504, 44);
            pnlWinWarn.Controls.Add(lblWinWarnText);
            page.Controls.Add(pnlWinWarn);

            chkWinBackedUp = new CheckBox();
            chkWinBackedUp.Text = "Tôi đã sao lưu dữ liệu quan trọng";
            chkWinBackedUp.Font = new Font("Segoe UI", 9f, FontStyle.Bold);
            chkWinBackedUp.Size = new Size(564, 22);
            // Ticking or unticking the backup box re-runs UpdateNavState, so the install button
            // can follow it.
            chkWinBackedUp.CheckedChanged += delegate (object s, EventArgs e) { UpdateNavState(); };
            page.Controls.Add(chkWinBackedUp);
            lblWinAfter = new Label();
            lblWinAfter.ForeColor = TextSub;
            lblWinAfter.Size = new Size(564, 36);
            page.Controls.Add(lblWinAfter);
        }

        /// <summary>
        /// Lets the user pick an ISO and hands the path to OpenWinIso; a cancelled dialog changes
        /// nothing.
        /// </summary>
        void BtnWinBrowse_Click(object sender, EventArgs e)
        {
            using (OpenFileDialog dlg = new OpenFileDialog())
            {
                dlg.Title = "Chọn file ISO Windows";
                dlg.Filter = "File ISO Windows (*.iso)|*.iso|Tất cả các tệp (*.*)|*.*";
                if (!string.IsNullOrEmpty(txtWinIso.Text))
                {
                    // Starts the dialog in the folder of the current path; a malformed path throws
                    // here and is ignored, so the dialog opens at its default location.
                    try { dlg.InitialDirectory = Path.GetDirectoryName(txtWinIso.Text); }
                    catch { }
                }
                if (dlg.ShowDialog(this) != DialogResult.OK)
                {
                    return;
                }
                OpenWinIso(dlg.FileName);
            }
        }

        /// <summary>
        /// Starts reading an ISO in the background. The call is ignored while either worker is
        /// busy, so two opens or an open during setup cannot overlap.
        /// </summary>
        void OpenWinIso(string path)
        {
            if (winOpenWorker.IsBusy || worker.IsBusy)
            {
                return;
            }
            txtWinIso.Text = path;
            // winOpening lets WinSourceModeChanged keep showing the reading message if the user
            // flips modes mid-read.
            winOpening = true;
            cboWinEdition.Items.Clear();
            cboWinEdition.Enabled = false;
            lblWinEditionHint.Text = "";
            lblWinIsoInfo.ForeColor = TextSub;
            lblWinIsoInfo.Text = "Đang đọc bộ cài...";
            btnWinBrowse.Enabled = false;
            UseWaitCursor = true;
            // Both source fields are cleared before the worker starts, so navigation sees no
            // source; the previous source goes to the worker together with the path instead of
            // staying on the form.
            WinSource old = winIsoSource;
            winIsoSource = null;
            winSource = null;
            UpdateNavState();
            winOpenWorker.RunWorkerAsync(new object[] { path, old });
        }

        /// <summary>
        /// Runs when the ISO read ends. The worker may fail by throwing (e.Error) or by returning
        /// an Exception as its result, so both are checked.
        /// </summary>
        void WinOpenWorker_Completed(object sender, RunWorkerCompletedEventArgs e)
        {
            winOpening = false;
            btnWinBrowse.Enabled = true;
            UseWaitCursor = false;
            Exception failed = e.Error ?? e.Result as Exception;
            if (failed != null)
            {
                lblWinIsoInfo.ForeColor = TextErr;
                // Newlines are flattened because the info label shows a single line.
                lblWinIsoInfo.Text = failed.Message.Replace("\n", " ");
                UpdateNavState();
                return;
            }
            // The source is always kept in winIsoSource, but it becomes winSource and fills the
            // editions only if ISO mode is still selected; otherwise it waits for a switch back.
            winIsoSource = (WinSource)e.Result;
            if (rbWinIsoMode.Checked)
            {
                winSource = winIsoSource;
                FillWinEditions(winIsoSource);
            }
            UpdateNavState();
        }

        /// <summary>
        /// Switches between download and ISO mode: swaps the visible controls, then reuses a source
        /// the mode already loaded, starts loading one, or shows a prompt.
        /// </summary>
        void WinSourceModeChanged()
        {
            bool dl = rbWinDl.Checked;
            lblWinProductTitle.Visible = cboWinProduct.Visible = lblWinLangTitle.Visible = cboWinLang.Visible = dl;
            lblWinIsoTitle.Visible = txtWinIso.Visible = btnWinBrowse.Visible = !dl;
            btnWinDlRetry.Visible = false;
            ClearWinEditions();
            winSource = dl ? winDlSource : winIsoSource;
            if (winSource != null)
            {
                FillWinEditions(winSource);
            }
            else if (dl)
            {
                // An empty language list means the catalogue was never fetched (or was cleared),
                // so the whole chain starts again; otherwise only the edition list for the
                // selected language is reloaded.
                if (cboWinLang.Items.Count == 0)
                {
                    LoadWinCatalog();
                }
                else
                {
                    LoadWinRemote();
                }
            }
            else
            {
                lblWinIsoInfo.ForeColor = TextSub;
                lblWinIsoInfo.Text = winOpening ? "Đang đọc bộ cài..." : "Bấm \"Duyệt...\" để chọn file ISO Windows 10 hoặc 11.";
            }
            UpdateNavState();
        }

        void ClearWinEditions()
        {
            cboWinEdition.Items.Clear();
            cboWinEdition.Enabled = false;
            lblWinEditionHint.Text = "";
            lblWinLangNote.Visible = false;
        }

        /// <summary>
        /// Shows the source summary and fills the edition combo. src.Images must not be empty,
        /// since the first image supplies the build and architecture shown.
        /// </summary>
        void FillWinEditions(WinSource src)
        {
            ClearWinEditions();
            WinImage first = src.Images[0];
            // Build 22000 and later is reported as Windows 11, e.g. 22631 gives 11 and 19045 gives
            // 10.
            int major = first.Build >= 22000 ? 11 : 10;
            lblWinIsoInfo.ForeColor = TextOk;
            if (src.Remote != null)
            {
                // Download sources show the remote build string if present (else the image build)
                // and the download size; ISO sources show the edition count.
                lblWinIsoInfo.Text = string.Format(
                    "Windows {0} (bản {1}) · {2} · tải khoảng {3}",
                    major,
                    string.IsNullOrEmpty(src.Remote.Build) ? first.Build.ToString() : src.Remote.Build,
                    WinSetup.ArchText(first.Arch),
                    WinDownload.SizeText(src.Remote.Size));
            }
            else
            {
                lblWinIsoInfo.Text = string.Format("Windows {0} (bản {1}) · {2} · {3} phiên bản",
                    major, first.Build, WinSetup.ArchText(first.Arch), src.Images.Count);
            }
            // May block the UI for up to 4 s on the first call while the licence check finishes.
            string lic = LicensedEdition();
            bool have = false;
            foreach (WinImage im in src.Images)
            {
                // The licence only counts if this source actually carries that edition, compared
                // without regard to case.
                if (lic != null && lic.Equals(im.EditionId, StringComparison.OrdinalIgnoreCase))
                {
                    have = true;
                }
            }
            if (!have)
            {
                // No licence, or the licence is for an edition this source does not
                // carry (e.g. Home): show the recommended Pro, explain in the hint.
                lic = "Professional";
            }
            int pick = -1;
            {
                int i;
                for (i = 0; i < src.Images.Count; i++)
                {
                    WinImage im = src.Images[i];
                    bool rec = lic.Equals(im.EditionId, StringComparison.OrdinalIgnoreCase);
                    EditionItem it = new EditionItem { Image = im, Recommended = rec };
                    cboWinEdition.Items.Add(it);
                    // If several images share the recommended edition id, the first one is
                    // selected; with no match at all, index 0 is used.
                    if (rec && pick < 0)
                    {
                        pick = i;
                    }
                }
                cboWinEdition.Enabled = true;
                cboWinEdition.SelectedIndex = pick < 0 ? 0 : pick;
                // The language note appears only when the user's preferred language starts with
                // "vi" but the download is in another language.
                lblWinLangNote.Visible = src.Remote != null && WinDownload.PreferredLanguage().StartsWith("vi")
                    && !src.Remote.LanguageCode.StartsWith("vi");
            }
        }

        // --- download ---

        void LoadWinCatalog()
        {
            // Fetches the language catalogue for the product chosen: index 1 means Windows 10,
            // anything else 11. Taking a new request number makes any earlier download request
            // stale.
            int major = cboWinProduct.SelectedIndex == 1 ? 10 : 11;
            int req = ++winDlReq;
            // The old download source is dropped, and winSource is only cleared when download mode
            // is active, so an ISO source in use is left alone.
            winDlLoading = true;
            winDlSource = null;
            if (rbWinDl.Checked)
            {
                winSource = null;
            }
            // winFillingLang is raised around the clear, and again around the refill below, so
            // anything checking it can tell the list is being rebuilt rather than changed by the
            // user.
            winFillingLang = true;
            cboWinLang.Items.Clear();
            winFillingLang = false;
            cboWinLang.Enabled = false;
            btnWinDlRetry.Visible = false;
            ClearWinEditions();
            lblWinIsoInfo.ForeColor = TextSub;
            lblWinIsoInfo.Text = "Đang lấy danh sách Windows " + major + " từ Microsoft...";
            UpdateNavState();
            // LoadCatalog runs on the worker thread; the callback runs only if this request is
            // still the latest and did not fail.
            RunWinDl(req, delegate { return WinDownload.LoadCatalog(major); }, delegate (object r)
            {
                List<WinDownloadItem> items = (List<WinDownloadItem>)r;
                string pref = WinDownload.PreferredLanguage();
                int pick = -1;
                int eng = -1;
                winFillingLang = true;
                for (int i = 0; i < items.Count; i++)
                {
                    cboWinLang.Items.Add(items[i]);
                    // If the catalogue repeats a language code, the last match wins because pick
                    // is overwritten.
                    if (items[i].LanguageCode.Equals(pref, StringComparison.OrdinalIgnoreCase))
                    {
                        pick = i;
                    }
                    if (items[i].LanguageCode.Equals("en-us", StringComparison.OrdinalIgnoreCase))
                    {
                        eng = i;
                    }
                }
                // Fallback order: the preferred language, then en-us, then the first entry.
                if (pick < 0)
                {
                    pick = eng >= 0 ? eng : 0;
                }
                cboWinLang.SelectedIndex = pick;
                winFillingLang = false;
                cboWinLang.Enabled = true;
                // Chains straight into loading the editions for the chosen language; that call
                // takes a newer request number of its own.
                LoadWinRemote();
            });
        }

        /// <summary>
        /// Loads the edition list for the selected language. It does nothing when no language item
        /// is selected.
        /// </summary>
        void LoadWinRemote()
        {
            WinDownloadItem item = cboWinLang.SelectedItem as WinDownloadItem;
            if (item == null)
            {
                return;
            }
            int req = ++winDlReq;
            winDlLoading = true;
            winDlSource = null;
            if (rbWinDl.Checked)
            {
                winSource = null;
            }
            btnWinDlRetry.Visible = false;
            ClearWinEditions();
            lblWinIsoInfo.ForeColor = TextSub;
            lblWinIsoInfo.Text = "Đang đọc danh sách phiên bản (" + item.LanguageText + ")...";
            UpdateNavState();
            RunWinDl(req, delegate { return WinDownload.OpenRemote(item); }, delegate (object r)
            {
                // The result is always stored for download mode, but it only becomes winSource and
                // fills the combo if download mode is still selected.
                winDlSource = (WinSource)r;
                if (rbWinDl.Checked)
                {
                    winSource = winDlSource;
                    FillWinEditions(winDlSource);
                }
            });
        }

        /// <summary>
        /// Runs work on a fresh BackgroundWorker and hands its result to done. req is checked
        /// against winDlReq on completion, so only the most recent request updates the UI and
        /// clears winDlLoading.
        /// </summary>
        void RunWinDl(int req, Func<object> work, Action<object> done)
        {
            BackgroundWorker w = new BackgroundWorker();
            w.DoWork += delegate (object s, DoWorkEventArgs e)
            {
                // Exceptions are passed back as the result so the completion handler treats thrown
                // and returned failures the same way.
                try { e.Result = work(); }
                catch (Exception ex) { e.Result = ex; }
            };
            w.RunWorkerCompleted += delegate (object s, RunWorkerCompletedEventArgs e)
            {
                if (req != winDlReq)
                {
                    return;   // superseded
                }
                winDlLoading = false;
                Exception failed = e.Error ?? e.Result as Exception;
                if (failed != null)
                {
                    // A failed load only reports an error and shows the retry button when download
                    // mode is showing; in ISO mode it stays silent.
                    if (rbWinDl.Checked)
                    {
                        lblWinIsoInfo.ForeColor = TextErr;
                        lblWinIsoInfo.Text = failed.Message.Replace("\n", " ");
                        btnWinDlRetry.Visible = true;
                    }
                }
                else
                {
                    // An exception thrown while the UI consumes the result is also shown, and
                    // retry is offered even outside download mode.
                    try { done(e.Result); }
                    catch (Exception ex)
                    {
                        lblWinIsoInfo.ForeColor = TextErr;
                        lblWinIsoInfo.Text = ex.Message.Replace("\n", " ");
                        btnWinDlRetry.Visible = true;
                    }
                }
                UpdateNavState();
            };
            w.RunWorkerAsync();
        }

        // --- Windows drive plan ---

        long WinDlNeed
        {
            // Space needed to download: the remote size plus 1 GB headroom, e.g. a 5 GB image
            // needs 6 GB. ISO sources need nothing, hence 0.
            get
            {
                return winSource != null && winSource.Remote != null
                    ? winSource.Remote.Size + GB   // download + filesystem scale headroom
                    : 0;
            }
        }

        /// <summary>
        /// Chooses a fixed, ready NTFS drive other than exclude (the install drive) to download to,
        /// and returns null for ISO sources. The preference order is: a drive holding a resumable
        /// partial download of the same file, then the system drive, then the drive with the most
        /// free space.
        /// </summary>
        string PickWinDownloadDrive(string exclude)
        {
            if (winSource == null || winSource.Remote == null)
            {
                return null;
            }
            long need = WinDlNeed;
            string pick = null;
            string syskeep = null;
            string partial = null;
            long best = 0;
            foreach (DriveInfo di in DriveInfo.GetDrives())
            {
                try
                {
                    if (di.DriveType != DriveType.Fixed || !di.IsReady
                        || !di.DriveFormat.Equals("NTFS", StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }
                    string l = di.Name.Substring(0, 2).ToUpperInvariant();
                    if (exclude != null && l.Equals(exclude, StringComparison.OrdinalIgnoreCase))
                    {
                        continue;   // the install drive
                    }
                    // A marker file records which remote file the download folder holds; existing
                    // bytes only count if it names the current file.
                    string marker = Path.Combine(WinDownload.DownloadDir(l), "install.esd.src");
                    long head = 0;
                    if (File.Exists(marker) && File.ReadAllText(marker).Trim() == winSource.Remote.FileName)
                    {
                        foreach (string leaf in new string[] { "install.esd", "install.esd.part" })
                        {
                            string f = Path.Combine(WinDownload.DownloadDir(l), leaf);
                            if (File.Exists(f))
                            {
                                // head is the larger of the finished and the partial file sizes,
                                // i.e. space already used by this download.
                                head = Math.Max(head, new FileInfo(f).Length);
                            }
                        }
                    }
                    // Existing bytes count toward the need: with 6 GB needed, 2 GB free plus a 4.5
                    // GB partial file (6.5 GB) qualifies.
                    if (di.AvailableFreeSpace + head < need)
                    {
                        continue;
                    }
                    // Only the first qualifying drive with a partial download is kept.
                    if (head > 0 && partial == null)
                    {
                        partial = l;    // resume where it was interrupted
                    }
                    if (l.Equals(systemDrive, StringComparison.OrdinalIgnoreCase))
                    {
                        syskeep = l;
                    }
                    if (di.AvailableFreeSpace > best)
                    {
                        best = di.AvailableFreeSpace;
                        pick = l;
                    }
                }
                catch
                {
                }
            }
            return partial ?? syskeep ?? pick;
        }

        /// <summary>
        /// Deletes download folders on fixed drives not written to for over three days, and removes
        /// the legacy download folder whatever its age. Errors on one drive are swallowed so the
        /// rest are still cleaned.
        /// </summary>
        void CleanOldWinDownloads()
        {
            foreach (DriveInfo di in DriveInfo.GetDrives())
            {
                try
                {
                    if (di.DriveType != DriveType.Fixed || !di.IsReady)
                    {
                        continue;
                    }
                    string d = WinDownload.DownloadDir(di.Name.Substring(0, 2));
                    if (Directory.Exists(d) && Directory.GetLastWriteTime(d) < DateTime.Now.AddDays(-3))
                    {
                        Directory.Delete(d, true);
                    }
                    string legacyDir = WinSetup.NormalizeDrive(di.Name.Substring(0, 2)) + "\\" + WinDownload.LegacyDownloadDirName;
                    if (Directory.Exists(legacyDir))
                    {
                        Directory.Delete(legacyDir, true);
                    }
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Image of the selected edition entry, or null if the combo doesn't exist yet or nothing
        /// is selected.
        /// </summary>
        WinImage SelectedWinImage
        {
            get
            {
                EditionItem it = cboWinEdition == null ? null : cboWinEdition.SelectedItem as EditionItem;
                return it == null ? null : it.Image;
            }
        }

        /// <summary>
        /// Sets the hint under the edition combo. Checks run in priority order: architecture
        /// mismatch, matches the licence, licence for another edition, recommended with no licence,
        /// differs from the running edition, otherwise blank.
        /// </summary>
        void UpdateWinEditionHint()
        {
            EditionItem it = cboWinEdition.SelectedItem as EditionItem;
            if (it == null)
            {
                lblWinEditionHint.Text = "";
                return;
            }
            string archProblem = WinSetup.ArchProblem(it.Image, isUefi);
            // WaitOne(0) never blocks: if the licence check hasn't finished, the hint behaves as
            // if there were no licence.
            string lic = licReady.WaitOne(0) ? licEdition : null;
            string conE = CurrentEditionId();
            lblWinEditionHint.ForeColor = TextSub;
            if (archProblem != null)
            {
                // The advice to use the right ISO is only added for ISO sources, since the
                // download source isn't a file the user chose.
                lblWinEditionHint.Text = string.Concat(archProblem,
                    winSource != null && winSource.Remote != null ? "" : " Hãy dùng đúng bản ISO.");
                lblWinEditionHint.ForeColor = TextErr;
            }
            else if (lic != null && lic.Equals(it.Image.EditionId, StringComparison.OrdinalIgnoreCase))
            {
                lblWinEditionHint.Text = (licOem ? "Đúng bản quyền có sẵn trong máy" : "Đúng phiên bản đang có bản quyền trên máy")
                    + ": Windows tự kích hoạt sau khi cài.";
                lblWinEditionHint.ForeColor = TextOk;
            }
            else if (lic != null)
            {
                // Tells apart a licensed edition the source carries, where the user can pick it,
                // from one it lacks, where a new key is needed.
                bool have = false;
                foreach (object o in cboWinEdition.Items)
                {
                    EditionItem e = o as EditionItem;
                    if (e != null && lic.Equals(e.Image.EditionId, StringComparison.OrdinalIgnoreCase))
                    {
                        have = true;
                    }
                }
                lblWinEditionHint.Text = have
                    ? "Máy có bản quyền " + EditionName(lic) + ": bản này sẽ chưa được kích hoạt. Chọn "
                      + EditionName(lic) + " để tự kích hoạt."
                    : "Máy có bản quyền " + EditionName(lic) + " nhưng bộ cài không có bản này: cần mã bản quyền mới.";
                lblWinEditionHint.ForeColor = TextWarn;
            }
            else if (it.Recommended)
            {
                lblWinEditionHint.Text = "Máy chưa có bản quyền Windows. Pro đầy đủ tính năng nhất cho máy cá nhân.";
            }
            else if (conE != null && !conE.Equals(it.Image.EditionId, StringComparison.OrdinalIgnoreCase))
            {
                lblWinEditionHint.Text = "Khác phiên bản đang dùng (" + EditionName(conE)
                    + "): có thể cần mã bản quyền mới.";
                lblWinEditionHint.ForeColor = TextWarn;
            }
            else
            {
                lblWinEditionHint.Text = "";
            }
        }

        /// <summary>
        /// Starts the licence check once per process on a pool thread; later calls return at once.
        /// The result lands in the static licEdition and licOem fields, and licReady is signalled
        /// when done.
        /// </summary>
        static void StartLicenseCheck()
        {
            if (licStarted)
            {
                return;
            }
            licStarted = true;
            ThreadPool.QueueUserWorkItem(delegate (object _)
            {
                try
                {
                    // The script prints one line with the count of activated products, tagged
                    // ACT|, and one with the firmware key description, tagged OA3|; a null output
                    // becomes empty so the regexes simply fail to match.
                    string o = RunPowerShell(
                        "$ErrorActionPreference = 'SilentlyContinue'\n" +
                        "$a = @(Get-CimInstance SoftwareLicensingProduct -Filter \"ApplicationID='55c92734-d682-4d71-983e-d6ec3f16059f' AND PartialProductKey IS NOT NULL\" | Where-Object { $_.LicenseStatus -eq 1 }).Count\n" +
                        "'ACT|' + $a\n" +
                        "'OA3|' + (Get-CimInstance SoftwareLicensingService).OA3xOriginalProductKeyDescription") ?? "";
                    Match act = Regex.Match(o, @"ACT\|(\d+)");
                    // Takes the word after the closing bracket and before "OEM" in the firmware
                    // key description as the edition id.
                    Match oa3 = Regex.Match(o, @"OA3\|.*?\]\s*([A-Za-z]+)\s+OEM", RegexOptions.IgnoreCase);
                    string con = CurrentEditionId();
                    // An active licence on this install wins and means the running edition;
                    // otherwise a firmware OEM key is used. If neither applies, licEdition keeps
                    // its earlier value.
                    if (act.Success && act.Groups[1].Value != "0" && con != null)
                    {
                        licEdition = con;
                        licOem = false;
                    }
                    else if (oa3.Success)
                    {
                        licEdition = oa3.Groups[1].Value;
                        licOem = true;
                    }
                }
                catch
                {
                }
                finally
                {
                    // Signalled in finally so waiters are released whether detection succeeded,
                    // failed or threw.
                    licReady.Set();
                }
            });
        }

        /// <summary>
        /// Starts the check if needed and waits up to 4 s; on timeout it returns null, as if there
        /// were no licence.
        /// </summary>
        static string LicensedEdition()
        {
            StartLicenseCheck();
            if (!licReady.WaitOne(4000))
            {
                return null;
            }
            return licEdition;
        }

        /// <summary>
        /// Reads the running Windows EditionID from the registry; a missing value or access error
        /// gives null.
        /// </summary>
        static string CurrentEditionId()
        {
            try
            {
                object v = Microsoft.Win32.Registry.GetValue(
                    @"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows NT\CurrentVersion",
                    "EditionID", null);
                return v as string;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Maps known edition ids to display names without regard to case, e.g. "CoreN" gives "Home
        /// N". Unknown ids are returned unchanged, and null stays null.
        /// </summary>
        static string EditionName(string id)
        {
            string l = (id ?? "").ToLowerInvariant();
            switch (l)
            {
                case "core": return "Home";
                case "coren": return "Home N";
                case "coresinglelanguage": return "Home Single Language";
                case "professional": return "Pro";
                case "professionaln": return "Pro N";
                case "education": return "Education";
                case "enterprise": return "Enterprise";
                case "professionalworkstation": return "Pro for Workstations";
            }
            return id;
        }

        /// <summary>
        /// Disposes both cached sources, each in its own try, so a failure in one doesn't skip the
        /// other.
        /// </summary>
        void DisposeWinSource()
        {
            if (winIsoSource != null)
            {
                try { winIsoSource.Dispose(); } catch { }
            }
            if (winDlSource != null)
            {
                try { winDlSource.Dispose(); } catch { }
            }
        }

        long WinStageNeed
        {
            get
            {
                // Staging space for the current source; before a source is chosen, 12 GB is
                // assumed.
                return winSource != null ? WinSetup.StagingBytesNeeded(winSource, true) : 12 * GB;
            }
        }

        long WinTargetNeed
        {
            // Target drive space for the selected image; 30 GB is assumed when none is selected.
            get { return SelectedWinImage != null ? WinSetup.RequiredBytes(SelectedWinImage) : 30 * GB; }
        }

        long WinStageNewGb
        {
            // Staging need rounded up to whole GB plus 1 GB, at least 16, e.g. 20.5 GB gives 21 +
            // 1 = 22; the 12 GB default gives 13, raised to 16.
            get { return Math.Max(16, (WinStageNeed + GB - 1) / GB + 1); }
        }

        /// <summary>
        /// Refills the drive combo for reinstall or install-to-other-drive mode; in any other mode
        /// it hides the hint, clears winDriveOk and stops. select chooses a drive letter, and null
        /// keeps the current one.
        /// </summary>
        void FillWinDrives(string select)
        {
            if (cboWinDrive == null)
            {
                return;
            }
            bool on = rbWinReinstall.Checked || rbWinOther.Checked;
            lblWinDriveTitle.Visible = cboWinDrive.Visible = false;
            lblWinDriveHint.Visible = on;
            if (!on)
            {
                winDriveOk = false;
                UpdateNavState();
                return;
            }
            bool reinstall = rbWinReinstall.Checked;
            lblWinDriveTitle.Text = reinstall ?
                "Ổ chứa bộ cài tạm (không bị xoá)" : "Cài Windows vào ổ (ổ này sẽ bị xoá trắng)";
            if (select == null)
            {
                WinDriveItem cur = cboWinDrive.SelectedItem as WinDriveItem;
                if (cur != null)
                {
                    select = cur.Letter;
                }
            }
            long need = WinStageNeed;
            List<WinDriveItem> list = new List<WinDriveItem>();
            foreach (DriveInfo di in DriveInfo.GetDrives())
            {
                try
                {
                    if (di.DriveType != DriveType.Fixed || !di.IsReady)
                    {
                        continue;
                    }
                    string l = di.Name.Substring(0, 2).ToUpperInvariant();
                    // The running system drive is never listed here; reinstall mode may add it
                    // back below as a shrink entry.
                    if (l.Equals(systemDrive, StringComparison.OrdinalIgnoreCase))
                    {
                        continue;   // the running system drive
                    }
                    // For reinstall the drive only stages files, so it must be NTFS with room for
                    // WinStageNeed. For the other mode any fixed drive is listed, because it gets
                    // wiped.
                    if (reinstall && (!di.DriveFormat.Equals("NTFS", StringComparison.OrdinalIgnoreCase)
                        || di.AvailableFreeSpace < need))
                    {
                        continue;
                    }
                    WinDriveItem it = new WinDriveItem { Letter = l, Label = di.VolumeLabel, Free = di.AvailableFreeSpace, Total = di.TotalSize };
                    it.Text = string.Format("{0}   {1}   —   {2}, còn trống {3}", l,
                        string.IsNullOrEmpty(it.Label) ? "(không tên)" : it.Label,
                        FormatSize(it.Total), FormatSize(it.Free));
                    list.Add(it);
                }
                catch
                {
                }
            }
            if (reinstall)
            {
                // Drives labelled as PE media go first, then by most free space.
                list.Sort(delegate (WinDriveItem a, WinDriveItem b)
                {
                    // PE-labelled drives sort first (group 0), and within a group larger free
                    // space comes first.
                    int ga = IsWinPeLabel(a.Label) ? 0 : 1;
                    int gb = IsWinPeLabel(b.Label) ? 0 : 1;
                    return ga == gb ? b.Free.CompareTo(a.Free) : ga.CompareTo(gb);
                });
                // Offer the running system drive, with space borrowed temporarily,
                // when it has enough room.
                try
                {
                    DriveInfo boot = new DriveInfo(systemDrive);
                    // The system drive is offered only if its free space exceeds the borrowed
                    // amount plus 10 GB, e.g. 16 GB borrowed needs more than 26 GB free.
                    long keep = WinStageNewGb;
                    if (boot.IsReady && boot.DriveFormat.Equals("NTFS", StringComparison.OrdinalIgnoreCase)
                        && boot.AvailableFreeSpace > keep * GB + 10 * GB)
                    {
                        WinDriveItem it = new WinDriveItem
                        {
                            Letter = systemDrive, Label = boot.VolumeLabel,
                            Free = boot.AvailableFreeSpace, Total = boot.TotalSize, ShrinkSystem = true
                        };
                        it.Text = string.Format("{0}   {1}   —   tự động: mượn tạm {2} GB, cài xong trả lại",
                            systemDrive, string.IsNullOrEmpty(it.Label) ? "(ổ hệ thống)" : it.Label, keep);
                        list.Add(it);
                    }
                }
                catch
                {
                }
                WinDriveItem chosen = null;
                foreach (WinDriveItem it in list)
                {
                    // The shrink entry, if added, beats the sorted order, and the list is then cut
                    // to this one drive, so reinstall mode never offers a choice.
                    if (it.ShrinkSystem)
                    {
                        chosen = it;
                    }
                }
                if (chosen == null && list.Count > 0)
                {
                    chosen = list[0];
                }
                list.Clear();
                if (chosen != null)
                {
                    list.Add(chosen);
                }
            }
            cboWinDrive.BeginUpdate();
            cboWinDrive.Items.Clear();
            int pick = -1;
            foreach (WinDriveItem it in list)
            {
                int i = cboWinDrive.Items.Add(it);
                // Reselects the requested letter; in the other mode no match leaves nothing
                // selected (-1), so the user must choose.
                if (select != null && it.Letter.Equals(select, StringComparison.OrdinalIgnoreCase))
                {
                    pick = i;
                }
            }
            if (pick < 0)
            {
                if (reinstall && list.Count > 0)
                {
                    pick = 0;
                }
            }
            cboWinDrive.SelectedIndex = pick;
            cboWinDrive.EndUpdate();
            lblWinDriveHint.Visible = reinstall;
            if (!reinstall)
            {
                // Install-to-other-drive mode goes on to FillWinDriveList.
                FillWinDriveList();
            }
            UpdateWinDriveHint();
        }
    }
}
