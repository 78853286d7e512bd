/*
 * Downloads a chosen set of Windows installers into one folder and writes an ASCII install.cmd
 * that installs them silently at first logon. Download drives the flow: for each app, FetchApp
 * resolves the real link (Resolve), streams the file (DownloadFile, wrapped in Retry), then checks
 * its header bytes and, when required, its Authenticode signature (CheckFile, SignatureValid). An
 * app that fails is removed from the folder and left out of the script, so the script lists only
 * files that passed every check. Progress goes through Report as a share of the caller's percent
 * range, weighted by each app's ApproxBytes. WinDownload.CancelRequested is polled between apps,
 * between retries and between read chunks.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace EasyWin {
    public enum PeKind { Strelec, Hirens }

    internal enum WinAppKind { Msi, Exe, Zip }

    /// <summary>
    /// important is true for milestone messages (start, skip, finish) and false for the frequent
    /// byte-count updates sent while a file streams.
    /// </summary>
    public delegate void WinProgress(int percent, string message, bool important);

    internal static class WinApps {
        public const string DirName = "EasyWinApps";
        public const string TempPrefix = "EasyWin_apps_";
        private const long MB = 1048576L;
        private const string Ua = "Mozilla/5.0 (Windows NT 10.0; Win64; x64) EasyWin/1.0";

        // Lệnh Windows Setup tự chạy ở lần đăng nhập đầu tiên.
        public const string FirstLogonCommand =
            "cmd.exe /c start \"EasyWin\" /min cmd.exe /c \"%WINDIR%\\Setup\\EasyWinApps\\install.cmd\"";

        /// <summary>
        /// Each entry has either a fixed Url or a Page plus Pattern that Resolve scrapes for the
        /// current link; Pattern may match a relative name, which Resolve joins to Page. Extra
        /// lists further fixed URLs installed with the same Args, and ApproxBytes only weights
        /// progress.
        /// </summary>
        public static readonly WinApp[] Catalog = new WinApp[] {
            new WinApp { Id = "chrome", Name = "Google Chrome", Kind = WinAppKind.Msi,
                ApproxBytes = 180L * MB,
                Url = "https://dl.google.com/dl/chrome/install/googlechromestandaloneenterprise64.msi" },
            new WinApp { Id = "coccoc", Name = "Cốc Cốc", Kind = WinAppKind.Exe, Args = "/silent /install",
                ApproxBytes = 140L * MB,
                Url = "https://files.coccoc.com/browser/coccoc_standalone_vi.exe" },
            new WinApp { Id = "firefox", Name = "Firefox", Kind = WinAppKind.Exe, Args = "/S",
                ApproxBytes = 100L * MB,
                Url = "https://download.mozilla.org/?product=firefox-latest-ssl&os=win64&lang=vi" },
            new WinApp { Id = "zalo", Name = "Zalo", Kind = WinAppKind.Exe, Args = "/S",
                ApproxBytes = 220L * MB,
                Url = "https://zalo.me/download/zalo-pc?utm=90000" },
            new WinApp { Id = "unikey", Name = "UniKey", Kind = WinAppKind.Zip, Signed = false,
                ApproxBytes = 2L * MB,
                Page = "https://www.unikey.org/download.html",
                Pattern = @"https://www\.unikey\.org/assets/release/unikey[\w.\-]*-win64\.zip" },
            new WinApp { Id = "7zip", Name = "7-Zip", Kind = WinAppKind.Exe, Args = "/S", Signed = false,
                ApproxBytes = 2L * MB,
                Page = "https://api.github.com/repos/ip7z/7zip/releases/latest",
                Pattern = @"https://github\.com/ip7z/7zip/releases/download/[^""]+-x64\.exe" },
            new WinApp { Id = "ultraviewer", Name = "UltraViewer", Kind = WinAppKind.Exe,
                Args = "/VERYSILENT /SUPPRESSMSGBOXES /NORESTART", ApproxBytes = 10L * MB,
                Page = "https://www.ultraviewer.net/vi/download.html",
                Pattern = @"https://[\w.]*ultraviewer\.net/UltraViewer_setup_[\d.]+_vi\.exe" },
            new WinApp { Id = "vlc", Name = "VLC", Kind = WinAppKind.Exe, Args = "/L=1066 /S", ApproxBytes = 50L * MB,
                Page = "https://download.videolan.org/pub/videolan/vlc/last/win64/",
                Pattern = @"vlc-[\d.]+-win64\.exe" },
            new WinApp { Id = "vcredist", Name = "Visual C++", Kind = WinAppKind.Exe,
                Args = "/install /quiet /norestart", ApproxBytes = 40L * MB,
                Url = "https://aka.ms/vs/17/release/vc_redist.x64.exe",
                Extra = new string[] { "https://aka.ms/vs/17/release/vc_redist.x86.exe" } }
        };

        static WinApps() {
            // The OR keeps protocols already enabled and adds TLS 1.2; a failure here is ignored
            // so the type still loads.
            try { ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12; } catch { }
        }

        private static HttpWebRequest Req(string url) {
            HttpWebRequest r = (HttpWebRequest)WebRequest.Create(url);
            r.UserAgent = Ua;
            // Timeout bounds getting the response (30 s); ReadWriteTimeout bounds each stream read
            // (60 s), so a stalled download fails rather than hanging.
            r.Timeout = 30000;
            r.ReadWriteTimeout = 60000;
            r.AllowAutoRedirect = true;
            r.MaximumAutomaticRedirections = 10;
            return r;
        }

        private static string GetText(string url) {
            using (HttpWebResponse rp = (HttpWebResponse)Req(url).GetResponse())
            using (StreamReader sr = new StreamReader(rp.GetResponseStream(), Encoding.UTF8))
                return sr.ReadToEnd();
        }

        // Lấy link tải thật. Trả về link tệp .exe/.zip/.msi cụ thể.
        private static string Resolve(WinApp a) {
            if (a.Page == null) return a.Url;
            string html = GetText(a.Page);
            // Every match on the page is collected, not just the first, so the choice below can
            // favour the highest version string.
            MatchCollection mc = Regex.Matches(html, a.Pattern, RegexOptions.IgnoreCase);
            if (mc.Count == 0) throw new IOException("không thấy link tải trên trang của hãng");
            // Lấy kết quả lớn nhất theo thứ tự chuỗi.
            string best = null;
            foreach (Match m in mc)
                if (best == null || string.CompareOrdinal(m.Value, best) > 0) best = m.Value;
            // Resolving against Page turns a bare match such as a file name into a full URL in
            // that page's folder; absolute matches pass through unchanged.
            return new Uri(new Uri(a.Page), best).AbsoluteUri;
        }

        // Tải các ứng dụng đã chọn vào dir rồi viết kịch bản cài im lặng.
        // Trả về danh sách ứng dụng cài được; ứng dụng lỗi thì bỏ qua.
        public static List<WinApp> Download(List<WinApp> apps, string dir,
                                            WinProgress progress, int pctFrom, int pctTo,
                                            List<string> failed) {
            List<WinApp> ok = new List<WinApp>();
            if (apps == null || apps.Count == 0) return ok;
            // The folder is wiped first so files from an earlier run cannot end up in the new
            // install.cmd.
            if (Directory.Exists(dir)) Directory.Delete(dir, true);
            Directory.CreateDirectory(dir);

            // Math.Max(1, …) avoids dividing by zero when every selected app has ApproxBytes 0.
            long total = Math.Max(1, ApproxBytes(apps));
            long done = 0;
            foreach (WinApp app in apps) {
                if (WinDownload.CancelRequested) throw new OperationCanceledException();
                long base0 = done;
                Action<long> sub = delegate(long got) {
                    // Capping at base0 + ApproxBytes keeps one app's bar from spilling into the
                    // next app's share. Example: pctFrom 10, pctTo 50, total 200 MB, base0 100 MB
                    // gives 10 + 40·100/200 = 30% at this app's start.
                    long d = Math.Min(base0 + got, base0 + app.ApproxBytes);
                    Report(progress, pctFrom + (int)((double)(pctTo - pctFrom) * d / total),
                           "Đang tải " + app.Name + "... " + WinDownload.SizeText(got), false);
                };
                Report(progress, pctFrom + (int)((double)(pctTo - pctFrom) * done / total),
                       "Đang tải " + app.Name + "...", true);
                try {
                    FetchApp(app, dir, sub);
                    ok.Add(app);
                } catch (OperationCanceledException) {
                    // Cancellation is rethrown before the general catch so it aborts the whole run
                    // instead of counting as one skipped app.
                    throw;
                } catch (Exception ex) {
                    // Bỏ sạch phần dở dang của ứng dụng này, không để tệp nửa vời lọt lên
                    // %WINDIR%\Setup\EasyWinApps.
                    CleanApp(app, dir);
                    if (failed != null) failed.Add(app.Name);
                    Report(progress, pctFrom + (int)((double)(pctTo - pctFrom) * done / total),
                           "Không tải được " + app.Name + " (" + ex.Message + "), bỏ qua.", true);
                }
                // done grows even for failed apps, so later apps still start at their planned
                // share of the bar.
                done += app.ApproxBytes;
            }

            // With nothing downloaded, no script is written and the empty folder is removed, so
            // the caller gets an empty list and no folder.
            if (ok.Count == 0) { try { Directory.Delete(dir, true); } catch { } return ok; }
            // ASCII suits cmd.exe, whose code page would garble other characters;
            // BuildInstallScript already strips diacritics.
            File.WriteAllText(Path.Combine(dir, "install.cmd"), BuildInstallScript(ok),
                              Encoding.ASCII);
            Report(progress, pctTo, "Đã tải " + ok.Count + " ứng dụng, sẽ tự cài khi vào Windows mới lần đầu.", true);
            return ok;
        }

        private static void CleanApp(WinApp a, string dir) {
            // Gom tệp của ứng dụng trong thư mục gốc, tệp cài thêm (id_2.exe) và thư mục
            // giải nén (UniKey).
            foreach (string f in Directory.GetFiles(dir, a.Id + "*")) {
                try { File.Delete(f); } catch { }
            }
            string sub = Path.Combine(dir, a.Id);
            if (Directory.Exists(sub)) { try { Directory.Delete(sub, true); } catch { } }
        }

        private static void FetchApp(WinApp a, string dir, Action<long> tick) {
            // Only link resolution is retried here; DownloadFile carries its own retry for the
            // transfer.
            string url = Retry(() => Resolve(a));
            string ext = a.Kind == WinAppKind.Msi ? ".msi" : (a.Kind == WinAppKind.Zip ? ".zip" : ".exe");
            string file = Path.Combine(dir, a.Id + ext);
            DownloadFile(url, file, tick);
            // The main file is checked before any extra is fetched, so a bad main file fails the
            // app without spending time on extras.
            CheckFile(a, file);

            if (a.Extra != null)
                for (int i = 0; i < a.Extra.Length; i++) {
                    string e = Path.Combine(dir, a.Id + "_" + (i + 2) + ext);
                    // Extras are fetched from their fixed URLs without Resolve and are named id_2,
                    // id_3 … to match what BuildInstallScript expects.
                    DownloadFile(a.Extra[i], e, tick);
                    CheckFile(a, e);
                }

            if (a.Kind == WinAppKind.Zip) {
                string sub = Path.Combine(dir, a.Id);
                ZipFile.ExtractToDirectory(file, sub);
                File.Delete(file);
                // UniKey giải nén ra đường dẫn có thư mục gốc, trỏ thẳng vào .exe cho đỡ tìm.
                string[] exes = Directory.GetFiles(sub, "*.exe", SearchOption.AllDirectories);
                if (exes.Length == 0) throw new IOException("tệp nén không có chương trình");
                // Only the folder of the first .exe found is considered; if it lies deeper than
                // sub, that folder becomes the new sub.
                string root = Path.GetDirectoryName(exes[0]);
                if (!root.Equals(sub, StringComparison.OrdinalIgnoreCase)) {
                    string tmp = sub + "_t";
                    // Moving through a sibling "_t" folder is needed because a folder cannot be
                    // moved onto its own parent. Example: dir\x\inner\app.exe becomes
                    // dir\x\app.exe.
                    Directory.Move(root, tmp);
                    Directory.Delete(sub, true);
                    Directory.Move(tmp, sub);
                }
            }
        }

        private static T Retry<T>(Func<T> f) {
            Exception last = null;
            // Three attempts in all, 1.5 s apart; after the third failure the last exception is
            // rethrown unchanged to the caller.
            for (int i = 0; i < 3; i++) {
                if (WinDownload.CancelRequested) throw new OperationCanceledException();
                try { return f(); }
                catch (OperationCanceledException) { throw; }
                catch (Exception e) { last = e; Thread.Sleep(1500); }
            }
            throw last;
        }

        private static void DownloadFile(string url, string file, Action<long> tick) {
            Retry<bool>(delegate {
                long got = 0;
                using (HttpWebResponse rp = (HttpWebResponse)Req(url).GetResponse()) {
                    string ct = rp.ContentType ?? "";
                    // A text/ content type usually means an error or landing page came back
                    // instead of a binary, so the attempt fails and Retry tries again.
                    if (ct.StartsWith("text/", StringComparison.OrdinalIgnoreCase))
                        throw new IOException("máy chủ trả về trang web thay vì tệp cài");
                    long len = rp.ContentLength;
                    using (Stream rs = rp.GetResponseStream())
                    using (FileStream fs = new FileStream(file, FileMode.Create, FileAccess.Write,
                                                          FileShare.None, 1 << 20)) {
                        byte[] buf = new byte[256 * 1024];
                        int n;
                        // Starting from MinValue makes the first chunk report at once; later
                        // reports are spaced at least 400 ms apart.
                        DateTime last = DateTime.MinValue;
                        while ((n = rs.Read(buf, 0, buf.Length)) > 0) {
                            if (WinDownload.CancelRequested) throw new OperationCanceledException();
                            fs.Write(buf, 0, n);
                            got += n;
                            if ((DateTime.UtcNow - last).TotalMilliseconds > 400) {
                                last = DateTime.UtcNow;
                                tick(got);
                            }
                        }
                    }
                    // The length check runs only when the server sent Content-Length; chunked
                    // replies report -1 and skip it.
                    if (len > 0 && got != len) throw new IOException("tải thiếu dữ liệu");
                    // Any installer under 100 KiB is treated as a failed download, whatever the
                    // server claims.
                    if (got < 100 * 1024) throw new IOException("tệp tải về quá nhỏ");
                }
                return true;
            });
        }

        // Bao gồm kiểm tra tệp tải về đúng loại và đúng là của hãng (chữ ký số WinVerifyTrust).
        // Sai thì báo lỗi, không cho vào install.cmd.
        private static void CheckFile(WinApp a, string file) {
            byte[] b = new byte[8];
            // Eight bytes are read, but only the first two (ZIP, EXE) or four (MSI) are compared
            // against the kind's signature.
            using (FileStream fs = File.OpenRead(file)) fs.Read(b, 0, b.Length);
            bool okType;
            if (a.Kind == WinAppKind.Zip)
                okType = b[0] == 0x50 && b[1] == 0x4B;            // PK
            else if (a.Kind == WinAppKind.Msi)
                okType = b[0] == 0xD0 && b[1] == 0xCF && b[2] == 0x11 && b[3] == 0xE0; // tệp OLE
            else
                okType = b[0] == 0x4D && b[1] == 0x5A;             // MZ
            if (!okType) throw new IOException("tệp tải về không phải bản cài");
            if (a.Signed && !SignatureValid(file))
                throw new IOException("chữ ký số không hợp lệ");
        }

        #region Chữ ký số (WinVerifyTrust)

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private class WintrustFileInfo {
            public uint cbStruct = (uint)Marshal.SizeOf(typeof(WintrustFileInfo));
            public string pcwszFilePath;
            public IntPtr hFile = IntPtr.Zero;
            public IntPtr pgKnownSubject = IntPtr.Zero;
        }

        [StructLayout(LayoutKind.Sequential)]
        private class WintrustData {
            public uint cbStruct = (uint)Marshal.SizeOf(typeof(WintrustData));
            public IntPtr pPolicyCallbackData = IntPtr.Zero;
            public IntPtr pSIPClientData = IntPtr.Zero;
            public uint dwUIChoice = 2;                  // WTD_UI_NONE
            public uint fdwRevocationChecks = 0;         // bỏ kiểm tra thu hồi để khỏi gọi mạng
            public uint dwUnionChoice = 1;               // WTD_CHOICE_FILE
            public IntPtr pFile;
            public uint dwStateAction = 0;
            public IntPtr hWVTStateData = IntPtr.Zero;
            public IntPtr pwszURLReference = IntPtr.Zero;
            public uint dwProvFlags = 0x00000080;        // WTD_REVOCATION_CHECK_CHAIN_EXCLUDE_ROOT
            public uint dwUIContext = 0;
            public IntPtr pSignatureSettings = IntPtr.Zero;
        }

        [DllImport("wintrust.dll", CharSet = CharSet.Unicode)]
        private static extern int WinVerifyTrust(IntPtr hwnd,
            [MarshalAs(UnmanagedType.LPStruct)] Guid action, WintrustData data);

        private static readonly Guid GenericVerifyV2 = new Guid("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");

        internal static bool SignatureValid(string file) {
            WintrustFileInfo fi = new WintrustFileInfo();
            fi.pcwszFilePath = file;
            // WintrustData.pFile is a raw pointer, so the file info is marshaled by hand into
            // unmanaged memory that must live for the whole call.
            IntPtr pFi = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(WintrustFileInfo)));
            try {
                Marshal.StructureToPtr(fi, pFi, false);
                WintrustData d = new WintrustData();
                d.pFile = pFi;
                // Only a zero return counts as valid; any nonzero status or any exception during
                // marshaling yields false.
                return WinVerifyTrust(new IntPtr(-1), GenericVerifyV2, d) == 0;
            } catch { return false; }
            finally { Marshal.DestroyStructure(pFi, typeof(WintrustFileInfo)); Marshal.FreeHGlobal(pFi); }
        }

        #endregion

        #region Kịch bản cài

        // Kịch bản viết bằng cú pháp CMD (không dùng PowerShell để khỏi vướng phiên bản).
        // Chỉ dùng chữ không dấu vì cmd dùng mã trang riêng, viết tiếng Việt sẽ thành chữ
        // rác trong ảnh WIM. Nhãn hiển thị lấy từ tên gốc ứng dụng đã đủ theo tên hãng.
        public static string BuildInstallScript(List<WinApp> apps) {
            StringBuilder sb = new StringBuilder();
            sb.AppendLine("@echo off");
            sb.AppendLine("rem EasyWin: cai ngam cac ung dung da chon, chay mot lan khi dang nhap lan dau");
            sb.AppendLine("title EasyWin - Dang cai ung dung, vui long khong tat may");
            // %~dp0 is the script's own folder with a trailing backslash, so "%D%id.exe" needs no
            // separator.
            sb.AppendLine("set \"D=%~dp0\"");
            sb.AppendLine("set \"L=%SystemRoot%\\Logs\\EasyWin\"");
            sb.AppendLine("if not exist \"%L%\\\" mkdir \"%L%\"");
            sb.AppendLine("set \"LOG=%L%\\ung_dung.txt\"");
            // The done.txt marker makes a rerun skip installing and go straight to removing the
            // folder.
            sb.AppendLine("if exist \"%D%done.txt\" goto :clean");
            sb.AppendLine(">>\"%LOG%\" echo [%date% %time%] Bat dau cai ung dung");
            sb.AppendLine("echo.");
            sb.AppendLine("echo   EasyWin dang cai ung dung. Vui long khong tat may...");
            sb.AppendLine("echo.");

            foreach (WinApp a in apps) {
                string name = Ascii(a.Name);
                sb.AppendLine("echo   - " + name);
                if (a.Kind == WinAppKind.Msi) {
                    // start /wait blocks until the installer exits, so installs run one at a time
                    // and :rc sees that installer's exit code.
                    sb.AppendLine("start \"\" /wait msiexec.exe /i \"%D%" + a.Id + ".msi\" /qn /norestart");
                    sb.AppendLine("call :rc \"" + name + "\"");
                } else if (a.Kind == WinAppKind.Exe) {
                    sb.AppendLine("start \"\" /wait \"%D%" + a.Id + ".exe\" " + a.Args);
                    sb.AppendLine("call :rc \"" + name + "\"");
                    if (a.Extra != null)
                        for (int i = 0; i < a.Extra.Length; i++) {
                            // Each extra is guarded by if exist so a missing file does not abort
                            // the script.
                            sb.AppendLine("if exist \"%D%" + a.Id + "_" + (i + 2) + ".exe\" start \"\" /wait \"%D%" + a.Id + "_" + (i + 2) + ".exe\" " + a.Args);
                            sb.AppendLine("call :rc \"" + name + " (" + (i + 2) + ")\"");
                        }
                } else {
                    // Ứng dụng giải nén (UniKey): copy vào Program Files rồi tạo lối tắt ở
                    // thư mục Start Menu xuất hiện cho mọi tài khoản.
                    string dest = "%ProgramFiles%\\" + a.Name;
                    // The for loop keeps only the first .exe name, because EXE_id is set once and
                    // then defined; the shortcuts and launch below use that name.
                    sb.AppendLine("for %%f in (\"%D%" + a.Id + "\\*.exe\") do if not defined EXE_" + a.Id + " set \"EXE_" + a.Id + "=%%~nxf\"");
                    sb.AppendLine("xcopy /e /i /y /q \"%D%" + a.Id + "\" \"" + dest + "\" >nul");
                    sb.AppendLine("call :rc \"" + name + "\"");
                    sb.AppendLine("call :lnk \"%ProgramData%\\Microsoft\\Windows\\Start Menu\\Programs\\" + a.Name + ".lnk\" \"" + dest + "\\%EXE_" + a.Id + "%\"");
                    // The second shortcut goes in the common Startup folder, so the program starts
                    // at every logon for every account.
                    sb.AppendLine("call :lnk \"%ProgramData%\\Microsoft\\Windows\\Start Menu\\Programs\\StartUp\\" + a.Name + ".lnk\" \"" + dest + "\\%EXE_" + a.Id + "%\"");
                    sb.AppendLine("start \"\" \"" + dest + "\\%EXE_" + a.Id + "%\"");
                }
            }

            sb.AppendLine(">>\"%LOG%\" echo [%date% %time%] Xong");
            sb.AppendLine("> \"%D%done.txt\" echo OK");
            sb.AppendLine(":clean");
            sb.AppendLine("rem Don thu muc cai (vai tram MB) sau khi kich ban nay thoat");
            // Leaving %D% as the current directory lets the folder be deleted.
            sb.AppendLine("cd /d \"%SystemRoot%\"");
            // A detached window waits about five seconds (ping count 6) so this script can exit
            // and release its file before rd runs; ":~0,-1" strips the trailing backslash.
            sb.AppendLine("start \"\" /min cmd.exe /c \"ping -n 6 127.0.0.1 >nul & rd /s /q \"%D:~0,-1%\"\"");
            sb.AppendLine("exit /b 0");
            sb.AppendLine("");
            sb.AppendLine(":rc");
            // Logs the caller's label with the errorlevel left by the last command, then returns
            // without changing the flow.
            sb.AppendLine(">>\"%LOG%\" echo   %~1: ma %errorlevel%");
            sb.AppendLine("exit /b 0");
            sb.AppendLine("");
            sb.AppendLine(":lnk");
            sb.AppendLine("powershell.exe -NoProfile -ExecutionPolicy Bypass -Command \"$s=(New-Object -ComObject WScript.Shell).CreateShortcut('%~1');$s.TargetPath='%~2';$s.WorkingDirectory='%~dp2';$s.Save()\" >nul 2>&1");
            sb.AppendLine("exit /b 0");
            // Newlines are normalised to CRLF whatever AppendLine produced, since cmd scripts are
            // read line by line.
            return sb.ToString().Replace("\r\n", "\n").Replace("\n", "\r\n");
        }

        private static string Ascii(string s) {
            // FormD splits accented letters into a base letter plus combining marks, which are at
            // or above 128 and dropped below, so "Tiếng Việt" becomes "Tieng Viet".
            string d = s.Normalize(NormalizationForm.FormD);
            StringBuilder sb = new StringBuilder();
            foreach (char c in d) {
                // đ and Đ have no decomposition, so they are mapped by hand or they would vanish.
                if (c == '\u0111') sb.Append('d');
                else if (c == '\u0110') sb.Append('D');
                else if (c < 128) sb.Append(c);
            }
            return sb.ToString();
        }

        #endregion

        #region Dọn dẹp

        /// <summary>
        /// Recursive copy that creates the target and overwrites existing files at each level.
        /// </summary>
        public static void CopyDir(string from, string to) {
            Directory.CreateDirectory(to);
            foreach (string f in Directory.GetFiles(from))
                File.Copy(f, Path.Combine(to, Path.GetFileName(f)), true);
            foreach (string d in Directory.GetDirectories(from))
                CopyDir(d, Path.Combine(to, Path.GetFileName(d)));
        }

        public static void CleanTemp() {
            try {
                // Only temp folders named with TempPrefix are removed; ones still locked are
                // skipped silently.
                foreach (string d in Directory.GetDirectories(Path.GetTempPath(), TempPrefix + "*")) {
                    try { Directory.Delete(d, true); } catch { }
                }
            } catch { }
        }

        #endregion

        /// <summary>
        /// A null sequence yields 0, which Download's Math.Max turns into 1.
        /// </summary>
        public static long ApproxBytes(IEnumerable<WinApp> apps) {
            long t = 0;
            if (apps != null) foreach (WinApp a in apps) t += a.ApproxBytes;
            return t;
        }

        public static string Names(IEnumerable<WinApp> apps) {
            List<string> n = new List<string>();
            foreach (WinApp a in apps) n.Add(a.Name);
            return string.Join(", ", n.ToArray());
        }

        private static void Report(WinProgress p, int pct, string msg, bool important) {
            // Messages are dropped when there is no listener or no text, and the percent is
            // clamped to 0–100 because the scaled math can fall outside it.
            if (p != null && msg != null) p(Math.Max(0, Math.Min(100, pct)), msg, important);
        }
    }
}
