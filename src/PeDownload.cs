/*
 * Finds the newest WinPE build of the chosen PeKind by scraping the publisher's page (and, for
 * PeKind.Strelec, the file host's JSON API), then downloads, verifies and, for zip builds,
 * extracts it into a WinPE folder under the drive's download directory. Resolve or Check fill a
 * PeRelease that every later step reads. Fetch then runs DownloadToFile, CheckHash and
 * ZipAes.ExtractFirst in that order, and writes an ".ok" tag only after every check passes, so a
 * later call for the same release returns the ISO at once. Network reads retry a few times,
 * progress goes through Report, and failures surface as WinSetupException with a short category
 * code.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace EasyWin
{
    // Tải bộ WinPE (Strelec hoặc Hiren's BootCD) từ trang phát hành của tác giả rồi
    // kiểm tra trước khi dùng. Nguồn là sergeistrelec.name / hirensbootcd.org,
    // tệp Strelec lưu tại pixeldrain.com.
    internal static class PeDownload
    {
        /// <summary>
        /// Sent on every request that NewRequest builds.
        /// </summary>
        const string UserAgent = "EasyWin/1.0 (+WinPE downloader)";
        public const string StrelecSite = "https://sergeistrelec.name";
        public const string StrelecList = "https://sergeistrelec.name/winpe-10-8-sergei-strelec-english/";
        public const string HirensPage = "https://www.hirensbootcd.org/download/"; // HBCD_PE_x64.iso thẳng
        public const string DirName = "WinPE"; // thư mục con trong thư mục tải trên ổ chứa

        // Dung lượng phần ổ cần để chứa WinPE (tối thiểu 10 GB).
        public static int PartGb(PeRelease rel)
        {
            // Rounds the ISO size up to whole GiB and adds 2 GiB of headroom, with a floor of 10;
            // with no release it assumes 4 GiB. Example: 9.5 GiB rounds to 10, plus 2 gives 12; 5
            // GiB gives 7, which the floor lifts to 10.
            long size = rel != null ? rel.IsoSize : (long)4 * 1024 * 1024 * 1024;
            return (int)Math.Max(10, (size + (1L << 30) - 1) / (1L << 30) + 2);
        }

        public static string KindName(PeKind k)
        {
            return k == PeKind.Strelec ? "Sergei Strelec" : "Hiren's BootCD PE";
        }

        public static string ManualUrl(PeKind k)
        {
            return k == PeKind.Strelec ? StrelecList : HirensPage;
        }

        static HttpWebRequest NewRequest(string url)
        {
            // All requests share these settings: 30 s to get a response, 60 s per read or write,
            // and transparent gzip/deflate. The file transfers turn decompression off again so
            // that byte counts match the file size.
            HttpWebRequest req = (HttpWebRequest)WebRequest.Create(url);
            req.UserAgent = UserAgent;
            req.Timeout = 30000;
            req.ReadWriteTimeout = 60000;
            req.AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate;
            return req;
        }

        static string GetText(string url)
        {
            Exception last = null;
            // Makes up to three attempts one second apart. A 404 or 403 ends the loop at once
            // because retrying will not change it, and the last error feeds the message.
            for (int a = 0; a < 3; a++)
            {
                try
                {
                    using (HttpWebResponse resp = (HttpWebResponse)NewRequest(url).GetResponse())
                    using (StreamReader reader = new StreamReader(resp.GetResponseStream(), Encoding.UTF8))
                        return reader.ReadToEnd();
                }
                catch (WebException ex)
                {
                    last = ex;
                    HttpWebResponse er = ex.Response as HttpWebResponse;
                    if (er != null) er.GetResponseStream().Close();   // trả kết nối cho lần thử sau
                    if (er != null && (er.StatusCode == HttpStatusCode.NotFound || er.StatusCode == HttpStatusCode.Forbidden))
                        break;
                    Thread.Sleep(1000);
                }
                catch (Exception ex) { last = ex; Thread.Sleep(1000); }
            }
            // Only the host name goes into the user message, with ShortError turning the last
            // exception into a short phrase.
            throw new WinSetupException("network", "Không mở được trang " + new Uri(url).Host + " (" + ShortError(last) + ").");
        }

        static string ShortError(Exception ex)
        {
            // Maps a failure to a short user-facing phrase. It uses the HTTP status code when the
            // server answered, known transport states otherwise, and the raw exception message as
            // a fallback.
            if (ex == null) return "không rõ lỗi";
            WebException we = ex as WebException;
            if (we != null)
            {
                HttpWebResponse er = we.Response as HttpWebResponse;
                if (er != null) return "máy chủ báo lỗi " + (int)er.StatusCode;
                if (we.Status == WebExceptionStatus.NameResolutionFailure) return "không có mạng hoặc không tìm thấy máy chủ";
                if (we.Status == WebExceptionStatus.Timeout) return "máy chủ không trả lời";
                if (we.Status == WebExceptionStatus.ConnectFailure) return "không kết nối được";
            }
            return ex.Message;
        }

        // ---------- tra bản mới nhất ----------

        public static PeRelease Resolve(PeKind kind)
        {
            return kind == PeKind.Strelec ? ResolveStrelec() : ResolveHirens();
        }

        // Tra bản mới nhất rồi thử tải dòng đầu của tệp (không tải suốt) để xác nhận tệp còn sống.
        public static PeRelease Check(PeKind kind)
        {
            // Probe can throw after Resolve succeeds, so a release that resolves but cannot be
            // served never reaches the caller. Probe may also update rel.Host to the host reached
            // after redirects.
            PeRelease rel = Resolve(kind);
            Probe(rel);
            return rel;
        }

        static PeRelease ResolveStrelec()
        {
            string listHtml = GetText(StrelecList);
            // Collects every release post link on the list page; group 1 is the eight-digit stamp
            // inside the link.
            MatchCollection posts = Regex.Matches(listHtml,
                @"https?://sergeistrelec\.name/winpe-10-8-sergei-strelec-english/\d+-winpe-[0-9-]+-sergei-strelec-x64[a-z0-9-]*?-(\d{8})-english-version\.html",
                RegexOptions.IgnoreCase);
            string postUrl = null, stamp = null;
            foreach (Match m in posts)
            {
                // Keeps the link with the greatest stamp. All stamps are eight digits, so ordinal
                // comparison orders them like numbers, e.g. 12345679 beats 12345678.
                if (stamp == null || string.CompareOrdinal(m.Groups[1].Value, stamp) > 0) { stamp = m.Groups[1].Value; postUrl = m.Value; }
            }
            if (postUrl == null)
                throw new WinSetupException("pe-source", "Không tìm thấy bản Strelec trên trang của tác giả (trang có thể đã đổi cách trình bày).");

            PeRelease rel = new PeRelease();
            rel.Kind = PeKind.Strelec;
            rel.PageUrl = postUrl;
            // Splits the stamp into groups of 4, 2 and 2 digits: 12345678 becomes 1234.56.78.
            rel.Version = stamp.Substring(0, 4) + "." + stamp.Substring(4, 2) + "." + stamp.Substring(6, 2);
            rel.Password = "strelec"; // mặc định khi bài phát hành không ghi "Password for archive :"
            rel.Host = "pixeldrain.com";

            string html = GetText(postUrl);
            // Chỉ đọc phần trước khối "=====" ở cuối trang.
            int cut = html.IndexOf("=====", StringComparison.Ordinal);
            // When the marker is missing or sits at index 0, the whole page is searched.
            string body = cut > 0 ? html.Substring(0, cut) : html;
            // Chỉ nhận pixeldrain.com/u/...
            Match drain = Regex.Match(body, @"pixeldrain\.com/u/([A-Za-z0-9]+)");
            if (!drain.Success)
                throw new WinSetupException("pe-source", "Bài phát hành Strelec " + rel.Version + " không có link pixeldrain.");
            string id = drain.Groups[1].Value;
            // Builds the direct download address from the file id found in the post rather than
            // using the post link itself.
            rel.DownloadUrl = "https://pixeldrain.com/api/file/" + id + "?download";

            // Reads the checksum of the extracted ISO if the post gives one, skipping tags between
            // the label and the 40 hex digits. Without it, Fetch skips the ISO check.
            Match sha1 = Regex.Match(body, @"SHA-?1\s*:\s*(?:<[^>]*>\s*)*([0-9A-Fa-f]{40})");
            if (sha1.Success) rel.IsoSha1 = sha1.Groups[1].Value;
            // The default password stays unless the post names one; HTML entities in the value are
            // decoded.
            Match pw = Regex.Match(body, @"Password for archive\s*:\s*(?:<[^>]*>\s*)*([^<\s]+)", RegexOptions.IgnoreCase);
            if (pw.Success) rel.Password = WebUtility.HtmlDecode(pw.Groups[1].Value).Trim();

            // Tên / dung lượng / SHA-256 lấy từ API pixeldrain.
            string info = GetText("https://pixeldrain.com/api/file/" + id + "/info");
            rel.FileName = JsonString(info, "name");
            rel.FileSize = JsonLong(info, "size");
            rel.FileSha256 = JsonString(info, "hash_sha256");
            // These values are required: FileSize drives the space check and the download loop,
            // and only a zip is accepted for this kind.
            if (rel.FileSize <= 0 || string.IsNullOrEmpty(rel.FileName) || !rel.IsZip)
                throw new WinSetupException("pe-source", "Không đọc được thông tin tệp Strelec trên pixeldrain.");
            // A non-empty availability field is taken as the host refusing automatic downloads and
            // is reported as the captcha error.
            string avail = JsonString(info, "availability");
            if (!string.IsNullOrEmpty(avail))
                throw CaptchaError();
            return rel;
        }

        static PeRelease ResolveHirens()
        {
            string html = GetText(HirensPage);
            // Reduces the page to plain text. Script and style blocks are removed first so their
            // contents don't leak in, then every remaining tag becomes a space, entities are
            // decoded, and whitespace runs collapse so the patterns below can expect single
            // spaces.
            string text = WebUtility.HtmlDecode(Regex.Replace(Regex.Replace(html, @"(?s)<(script|style)[^>]*>.*?</\1>", " "), @"<[^>]+>", " "));
            text = Regex.Replace(text, @"\s+", " ");
            PeRelease rel = new PeRelease();
            rel.Kind = PeKind.Hirens;
            rel.PageUrl = HirensPage;
            Match ver = Regex.Match(text, @"Hiren'?s BootCD PE x64 \(v([0-9.]+)\)", RegexOptions.IgnoreCase);
            // The link is matched in the raw HTML because the href attribute no longer exists in
            // the stripped text.
            Match file = Regex.Match(html, "href=\"(https://[^\"]+/HBCD_PE_x64\\.iso)\"", RegexOptions.IgnoreCase);
            Match size = Regex.Match(text, @"Filesize [^()]*\((\d+) bytes\)", RegexOptions.IgnoreCase);
            Match sha = Regex.Match(text, @"SHA-?256 ([0-9A-Fa-f]{64})", RegexOptions.IgnoreCase);
            // Version, link and size are required. The SHA-256 is optional; without it, CheckHash
            // accepts the file unchecked.
            if (!ver.Success || !file.Success || !size.Success)
                throw new WinSetupException("pe-source", "Không đọc được thông tin bản Hiren's trên trang tải (trang có thể đã đổi cách trình bày).");
            rel.Version = ver.Groups[1].Value;
            rel.DownloadUrl = file.Groups[1].Value;
            rel.FileName = "HBCD_PE_x64.iso";
            rel.FileSize = long.Parse(size.Groups[1].Value, CultureInfo.InvariantCulture);
            if (sha.Success) rel.FileSha256 = sha.Groups[1].Value;
            rel.Host = new Uri(rel.DownloadUrl).Host;
            return rel;
        }

        static string JsonString(string json, string key)
        {
            // Finds the first quoted value after the key anywhere in the text, allowing backslash
            // escapes inside it, then unescapes them; it returns null when the key is absent. It
            // does not follow JSON structure, so a nested key with the same name can match.
            Match m = Regex.Match(json, "\"" + Regex.Escape(key) + "\"\\s*:\\s*\"((?:[^\"\\\\]|\\\\.)*)\"");
            return m.Success ? Regex.Unescape(m.Groups[1].Value) : null;
        }

        static long JsonLong(string json, string key)
        {
            // Only an unsigned integer matches. If the key is absent or the value is too large for
            // long, the result is 0, which callers treat as unknown.
            Match m = Regex.Match(json, "\"" + Regex.Escape(key) + "\"\\s*:\\s*(\\d+)");
            long v;
            return m.Success && long.TryParse(m.Groups[1].Value, out v) ? v : 0;
        }

        static WinSetupException CaptchaError()
        {
            return new WinSetupException("captcha", "Máy chủ pixeldrain đang đòi xác minh (captcha) vì tệp Strelec được tải quá nhiều, EasyWin không tự tải được lúc này.");
        }

        // Xem máy chủ có chịu phục vụ tệp hay đã gỡ/trả trang web (chỉ tải thử một đoạn nhỏ).
        static void Probe(PeRelease rel)
        {
            // Uses the same retry scheme as GetText but with 800 ms pauses. A WinSetupException
            // raised inside the try escapes at once instead of being retried.
            Exception last = null;
            for (int i = 0; i < 3; i++)
            {
                try
                {
                    // Dải nhỏ cho đỡ tốn: chỉ cần biết có kênh tải không. An toàn nếu kênh bỏ qua Range.
                    HttpWebRequest req = NewRequest(rel.DownloadUrl);
                    // Turning compression off and asking for a 64 KiB range keep the probe small.
                    // A server that ignores Range answers 200, and the code still reads only one
                    // buffer before closing.
                    req.AutomaticDecompression = DecompressionMethods.None;
                    req.AddRange(0, 65535);
                    using (HttpWebResponse resp = (HttpWebResponse)req.GetResponse())
                    {
                        // An HTML or JSON answer means a page came back instead of the file; for
                        // PeKind.Strelec this is taken as the captcha wall.
                        if (IsPageType(resp.ContentType))
                        {
                            if (rel.Kind == PeKind.Strelec) throw CaptchaError();
                            throw new WinSetupException("pe-source", "Máy chủ tải " + resp.ResponseUri.Host + " trả về trang web thay vì tệp.");
                        }
                        // A result of -1 means the size is unknown and is not compared; any known
                        // size must equal the one read from the page.
                        long total = TotalLength(resp);
                        if (total > 0 && total != rel.FileSize)
                            throw new WinSetupException("pe-source", "Tệp trên máy chủ khác với trang tải (dung lượng không khớp).");
                        rel.Host = resp.ResponseUri.Host;
                        using (Stream s = resp.GetResponseStream())
                        {
                            byte[] one = new byte[8192];
                            s.Read(one, 0, one.Length);
                        }
                        return;
                    }
                }
                catch (WinSetupException) { throw; }
                catch (WebException we)
                {
                    last = we;
                    HttpWebResponse er = we.Response as HttpWebResponse;
                    // The captcha check reads the error body, so it must run before the stream is
                    // closed.
                    if (er != null && rel.Kind == PeKind.Strelec && LooksLikeCaptcha(er)) throw CaptchaError();
                    if (er != null) er.GetResponseStream().Close();   // trả kết nối cho lần thử sau
                    // Only a 404 is final here; other statuses fall through to another attempt.
                    if (er != null && er.StatusCode == HttpStatusCode.NotFound)
                        throw new WinSetupException("pe-source", "Tệp " + rel.Name + " trên máy chủ đã bị gỡ.");
                    Thread.Sleep(800);
                }
                catch (Exception ex) { last = ex; Thread.Sleep(800); }
            }
            throw new WinSetupException("network", "Không tải thử được từ máy chủ (" + ShortError(last) + ").");
        }

        static bool IsPageType(string ctype)
        {
            // A missing header counts as not a page.
            ctype = ctype ?? "";
            return ctype.IndexOf("text/html", StringComparison.OrdinalIgnoreCase) >= 0 ||
                   ctype.IndexOf("json", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        static long TotalLength(HttpWebResponse resp)
        {
            // For a ranged reply the full size follows the slash, e.g. "bytes 0-65535/1048576"
            // gives 1048576. A non-numeric total falls through: a 200 reply then uses
            // Content-Length, and any other status gives -1.
            string cr = resp.Headers["Content-Range"];
            if (cr != null)
            {
                int s = cr.LastIndexOf('/');
                long n;
                if (s > 0 && long.TryParse(cr.Substring(s + 1).Trim(), out n)) return n;
            }
            if (resp.StatusCode != HttpStatusCode.OK) return -1;
            return resp.ContentLength;
        }

        // Phát hiện trang captcha/giới hạn của pixeldrain khi bị lỗi, để báo ngay chứ không tải vô ích.
        static bool LooksLikeCaptcha(HttpWebResponse er)
        {
            string body = "";
            // Any read failure leaves the body empty, so the answer is false.
            try { using (StreamReader r = new StreamReader(er.GetResponseStream())) body = r.ReadToEnd(); }
            catch { }
            return body.IndexOf("captcha", StringComparison.OrdinalIgnoreCase) >= 0 ||
                   body.IndexOf("rate_limit", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        // ---------- tải về ổ đã chọn, kiểm tra xong mới dùng ----------

        public static string DownloadDir(string drive)
        {
            // The WinPE folder sits inside the drive's general download folder, which
            // DeleteDownloads also removes when it is left empty.
            return Path.Combine(WinDownload.DownloadDir(drive), DirName);
        }

        public static long SpaceNeeded(PeRelease rel)
        {
            // A zip needs room for itself and the extracted ISO, so its size counts twice, plus 1
            // GiB spare. A missing release or unknown size assumes 4 GiB. Example: a 3 GiB zip
            // needs 7 GiB and a 3 GiB ISO needs 4 GiB.
            long file = rel != null && rel.FileSize > 0 ? rel.FileSize : (long)4 * 1024 * 1024 * 1024;
            return (rel == null || rel.IsZip ? file * 2 : file) + (1L << 30);
        }

        public static long HaveBytes(PeRelease rel, string drive)
        {
            // Returns the largest of the finished download, its partial file and the ISO already
            // in the folder, so the space check can credit bytes already on disk. Any error gives
            // 0.
            long have = 0;
            try
            {
                string dir = DownloadDir(drive);
                foreach (string name in new string[] { rel.FileName, rel.FileName + ".part", rel.IsoName })
                {
                    string f = Path.Combine(dir, name);
                    if (File.Exists(f)) have = Math.Max(have, new FileInfo(f).Length);
                }
            }
            catch { }
            return have;
        }

        // Trả về đường dẫn file ISO đã kiểm tra và giải nén xong (Strelec)
        // hoặc file .iso của tác giả (Hiren's).
        public static string Fetch(PeRelease rel, string dir, WinProgress progress, int pctFrom, int pctTo)
        {
            Directory.CreateDirectory(dir);
            string dl = Path.Combine(dir, rel.FileName);
            string part = dl + ".part";
            string iso = Path.Combine(dir, rel.IsoName);
            string okTag = iso + ".ok";
            // Với bản zip, phần sau tải còn dành cho giải nén; bản ISO thẳng chỉ còn kiểm tra mã.
            int pGot = pctFrom + (int)((pctTo - pctFrom) * (rel.IsZip ? 0.55 : 0.85));
            // Splits the progress range between steps. With pctFrom 10 and pctTo 90, a zip
            // downloads up to 54, hashes up to 62 and extracts into the rest; a plain ISO
            // downloads up to 78 and hashes up to 90.
            int pHash = pctFrom + (int)((pctTo - pctFrom) * (rel.IsZip ? 0.65 : 1.0));

            // The tag must match the current release exactly, so a new version, size or checksum
            // forces a fresh download even if an ISO is present.
            if (File.Exists(iso) && File.Exists(okTag) && ReadAll(okTag) == Tag(rel))
            {
                Report(progress, pctTo, "Đã có sẵn " + rel.Title + " tải từ lần trước.", true);
                return iso;
            }
            // Tệp không cùng tên gốc với bản này thì xoá đi trước khi tải
            string baseName = Path.GetFileNameWithoutExtension(rel.FileName);
            // Removes every file whose name does not begin with this release's base name. This
            // clears older releases while keeping this one's download, its .part file and any ISO
            // with the same base name. Deletion errors are ignored.
            foreach (string f in Directory.GetFiles(dir))
            {
                if (!Path.GetFileName(f).StartsWith(baseName, StringComparison.OrdinalIgnoreCase))
                    try { File.Delete(f); } catch { }
            }
            // The tag is removed before any work, so an interrupted run cannot leave an old tag
            // next to a new, unverified ISO.
            try { File.Delete(okTag); } catch { }

            // Bytes already on disk are added to free space because they will be reused or
            // replaced rather than written again.
            long have = HaveBytes(rel, WinSetup.NormalizeDrive(Path.GetPathRoot(dir)));
            DriveInfo drv = new DriveInfo(Path.GetPathRoot(dir));
            if (drv.AvailableFreeSpace + have < SpaceNeeded(rel))
                throw new WinSetupException("space", "Ổ " + drv.Name.Substring(0, 2)
                    + " không đủ chỗ để tải WinPE (cần trống khoảng " + WinDownload.SizeText(SpaceNeeded(rel)) + ").");

            // Tệp thiếu hoặc khác dung lượng thì mới tải lại
            if (!File.Exists(dl) || new FileInfo(dl).Length != rel.FileSize)
            {
                // A finished file of the wrong size is discarded, but the .part file is kept so
                // DownloadToFile can resume from it. The transfer goes to .part and is renamed
                // only after the SHA-256 check passes.
                if (File.Exists(dl)) File.Delete(dl);
                DownloadToFile(rel, part, progress, pctFrom, pGot);
                if (!CheckHash(part, rel.FileSha256, new SHA256Managed(), "Đang kiểm tra tệp tải về", progress, pGot, pHash))
                {
                    try { File.Delete(part); } catch { }
                    throw new WinSetupException("download", "Tệp " + rel.Name + " tải về bị lỗi (mã kiểm tra không khớp). Đã xoá tệp hỏng, hãy làm lại để tải lại.");
                }
                File.Move(part, dl);
            }
            // Tệp ISO thẳng (Hiren's) kiểm tra ngay khi đủ dung lượng, khỏi giải nén vô ích
            else if (!rel.IsZip && !CheckHash(dl, rel.FileSha256, new SHA256Managed(), "Đang kiểm tra tệp tải về", progress, pGot, pHash))
            {
                // A plain ISO that already has the right size is re-hashed here. A zip of the
                // right size goes straight to extraction and relies on the ISO checksum below.
                try { File.Delete(dl); } catch { }
                throw new WinSetupException("download", "Tệp " + rel.Name + " có sẵn bị lỗi. Đã xoá, hãy làm lại để tải lại.");
            }

            if (rel.IsZip)
            {
                Report(progress, pHash, "Đang giải nén " + rel.Title + " (vài phút)...", true);
                string tmpIso = iso + ".part";
                try
                {
                    // Extracts the first .iso entry with the archive password into a temporary
                    // file. The callback checks for cancel and maps progress from pHash up to four
                    // points before pctTo, leaving those four points for the SHA-1 check.
                    ZipAes.ExtractFirst(dl, ".iso", rel.Password, tmpIso, (done, total) =>
                    {
                        if (WinDownload.CancelRequested) throw new OperationCanceledException();
                        int pct = pHash + (int)((double)(pctTo - 4 - pHash) * done / Math.Max(1, total));
                        Report(progress, pct, "Đang giải nén WinPE... " + (100 * done / Math.Max(1, total)) + "%", false);
                    });
                }
                catch (InvalidDataException ex)
                {
                    // InvalidDataException is taken as a wrong password or a damaged archive. Both
                    // the partial ISO and the zip are deleted, so the next run downloads again.
                    try { File.Delete(tmpIso); } catch { }
                    try { File.Delete(dl); } catch { } // zip sai mật khẩu/hỏng: tải lại
                    throw new WinSetupException("download", "Không giải nén được tệp WinPE (" + ex.Message + "). Đã xoá tệp, hãy làm lại để tải lại.");
                }
                if (rel.IsoSha1 != null && !CheckHash(tmpIso, rel.IsoSha1, new SHA1Managed(), "Đang kiểm tra file ISO", progress, pctTo - 4, pctTo))
                {
                    try { File.Delete(tmpIso); } catch { }
                    try { File.Delete(dl); } catch { }
                    throw new WinSetupException("download", "File ISO giải nén ra không khớp mã của tác giả. Đã xoá, hãy làm lại để tải lại.");
                }
                // The verified ISO replaces any older one, and the zip is then deleted because
                // only the ISO is returned.
                if (File.Exists(iso)) File.Delete(iso);
                File.Move(tmpIso, iso);
                try { File.Delete(dl); } catch { }
            }

            // The tag is written last, so only a run that passed every check creates the tag that
            // the shortcut at the top looks for.
            File.WriteAllText(okTag, Tag(rel), Encoding.UTF8);
            Report(progress, pctTo, "Đã tải và kiểm tra xong " + rel.Title + ".", true);
            return iso;
        }

        static string Tag(PeRelease rel)
        {
            // Joins kind, version, size and both checksums with bars; a missing checksum becomes
            // an empty field, e.g. "Hirens|1.0|100|abc|".
            return rel.Kind + "|" + rel.Version + "|" + rel.FileSize + "|" + (rel.FileSha256 ?? "") + "|" + (rel.IsoSha1 ?? "");
        }

        static string ReadAll(string f)
        {
            // The text is trimmed so it still equals Tag despite trailing whitespace. A missing or
            // unreadable file gives null, which never equals a tag.
            try { return File.ReadAllText(f, Encoding.UTF8).Trim(); }
            catch { return null; }
        }

        public static void DeleteDownloads(string drive)
        {
            try
            {
                string d = DownloadDir(drive);
                // Removes the WinPE folder, then removes the parent download folder only if
                // nothing else remains in it; errors are swallowed.
                if (Directory.Exists(d)) Directory.Delete(d, true);
                string parent = WinDownload.DownloadDir(drive);
                if (Directory.Exists(parent) && Directory.GetFileSystemEntries(parent).Length == 0)
                    Directory.Delete(parent);
            }
            catch { }
        }

        static void DownloadToFile(PeRelease rel, string part, WinProgress progress, int pctFrom, int pctTo)
        {
            long total = rel.FileSize;
            // Resumes from an existing .part file. One longer than the expected size is discarded
            // and the download restarts from zero.
            long have = File.Exists(part) ? new FileInfo(part).Length : 0;
            if (have > total) { File.Delete(part); have = 0; }
            Report(progress, pctFrom, have > 0
                ? "Tải tiếp " + rel.Title + " (đã có " + WinDownload.SizeText(have) + ")..."
                : "Đang tải " + rel.Title + " (" + WinDownload.SizeText(total) + ") từ " + rel.Host + "...", true);
            // Each entry pairs elapsed seconds with bytes received; the queue is used to estimate
            // speed over a sliding window.
            Queue<KeyValuePair<double, long>> samples = new Queue<KeyValuePair<double, long>>();
            Stopwatch sw = Stopwatch.StartNew();
            double lastReport = -1;
            int stalls = 0;
            byte[] buf = new byte[1024 * 1024];
            while (have < total)
            {
                if (WinDownload.CancelRequested) throw new OperationCanceledException();
                long before = have;
                try
                {
                    HttpWebRequest req = NewRequest(rel.DownloadUrl);
                    req.AutomaticDecompression = DecompressionMethods.None;
                    // When resuming, the request asks for the rest of the file starting at the
                    // current length.
                    if (have > 0) req.AddRange(have);
                    HttpWebResponse resp;
                    try { resp = (HttpWebResponse)req.GetResponse(); }
                    catch (WebException we)
                    {
                        HttpWebResponse er = we.Response as HttpWebResponse;
                        if (er != null)
                        {
                            // On an error reply, the body is checked first for a captcha or
                            // rate-limit page, then the connection is released. A 404 becomes a
                            // final error; anything else is rethrown to the retry handler below.
                            if (rel.Kind == PeKind.Strelec && LooksLikeCaptcha(er)) throw CaptchaError();
                            er.GetResponseStream().Close();   // trả kết nối cho lần thử sau
                            if (er.StatusCode == HttpStatusCode.NotFound)
                                throw new WinSetupException("pe-source", "Tệp " + rel.Name + " trên máy chủ đã bị gỡ. Hãy chọn nguồn khác hoặc tự tải ở " + rel.PageUrl + ".");
                        }
                        throw;
                    }
                    using (resp)
                    {
                        if (IsPageType(resp.ContentType))
                        {
                            if (rel.Kind == PeKind.Strelec) throw CaptchaError();
                            throw new IOException("máy chủ " + resp.ResponseUri.Host + " trả về trang web thay vì tệp");
                        }
                        // A server that ignores Range sends the whole file with 200, so the count
                        // restarts at zero and the file is truncated below instead of getting a
                        // second copy appended.
                        if (have > 0 && resp.StatusCode != HttpStatusCode.PartialContent) have = 0;
                        long respTotal = TotalLength(resp);
                        if (respTotal > 0 && respTotal != total)
                            throw new WinSetupException("pe-source", "Tệp " + rel.Name + " trên máy chủ khác với trang tải (dung lượng không khớp). Hãy thử lại sau.");
                        using (Stream net = resp.GetResponseStream())
                        using (FileStream fs = new FileStream(part, have > 0 ? FileMode.Open : FileMode.Create, FileAccess.Write, FileShare.Read, 1024 * 1024))
                        {
                            // Truncating to the counted length drops any bytes past the last
                            // counted point; with a count of 0 and Create mode, the file starts
                            // empty.
                            fs.SetLength(have);
                            fs.Seek(have, SeekOrigin.Begin);
                            int n;
                            while ((n = net.Read(buf, 0, buf.Length)) > 0)
                            {
                                if (WinDownload.CancelRequested) throw new OperationCanceledException();
                                fs.Write(buf, 0, n);
                                have += n;
                                // Receiving more bytes than the page stated means a different
                                // file, so the download stops instead of growing the .part file.
                                if (have > total) throw new WinSetupException("pe-source", "Tệp " + rel.Name + " trên máy chủ lớn hơn dự kiến. Hãy thử lại sau.");
                                double now = sw.Elapsed.TotalSeconds;
                                // Progress updates at most twice a second. Samples older than 8 s
                                // are dropped while at least two remain, and speed is shown only
                                // once the window spans more than 1.5 s; e.g. 40 MiB gained since
                                // a sample 4 s old gives 10 MiB/s.
                                if (now - lastReport >= 0.5)
                                {
                                    lastReport = now;
                                    samples.Enqueue(new KeyValuePair<double, long>(now, have));
                                    while (samples.Count > 2 && now - samples.Peek().Key > 8.0) samples.Dequeue();
                                    KeyValuePair<double, long> first = samples.Peek();
                                    double bps = now - first.Key > 1.5 ? (have - first.Value) / (now - first.Key) : 0;
                                    Report(progress, pctFrom + (int)((pctTo - pctFrom) * (double)have / total),
                                        "Đang tải " + rel.Name + ": " + WinDownload.ProgressText(have, total, bps), false);
                                }
                            }
                        }
                    }
                }
                catch (OperationCanceledException) { throw; }
                catch (WinSetupException) { throw; }
                catch (Exception ex)
                {
                    // The stall counter resets whenever the failed attempt still added bytes, so
                    // it gives up only after six failures in a row with no progress.
                    if (have > before) stalls = 0; else stalls++;
                    if (stalls >= 6)
                        throw new WinSetupException("network", "Mất kết nối khi tải WinPE (" + ShortError(ex) + ").\nChưa có gì trên máy bị thay đổi. Kiểm tra mạng rồi làm lại, app sẽ tải tiếp phần còn lại.");
                    // Each stall adds 5 s to the wait, up to 30: one stall waits 10 s, two wait 15
                    // s, and five wait 30 s. The countdown is shown each second and checks for
                    // cancel.
                    int wait = Math.Min(30, 5 * (stalls + 1));
                    for (int s = wait; s > 0; s--)
                    {
                        if (WinDownload.CancelRequested) throw new OperationCanceledException();
                        Report(progress, pctFrom + (int)((pctTo - pctFrom) * (double)have / total),
                            "Mất kết nối, tự tải tiếp sau " + s + " giây... (đã tải " + WinDownload.SizeText(have) + " / " + WinDownload.SizeText(total) + ")", false);
                        Thread.Sleep(1000);
                    }
                    // Old samples are dropped so the speed after reconnecting is not averaged over
                    // the gap.
                    samples.Clear();
                    continue;
                }
                // A reply that ended without delivering any data also counts as a stall, with the
                // same limit of six.
                if (have < total && have == before) stalls++;
                if (stalls >= 6) throw new WinSetupException("network", "Máy chủ ngừng gửi dữ liệu. Hãy thử lại sau.");
            }
        }

        static bool CheckHash(string file, string want, HashAlgorithm h, string what, WinProgress progress, int pctFrom, int pctTo)
        {
            // An empty expected value leaves nothing to compare, so the file is accepted and the
            // unused algorithm is disposed.
            if (string.IsNullOrEmpty(want)) { h.Dispose(); return true; }
            using (HashAlgorithm hash = h)
            using (FileStream fs = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.Read, 4 * 1024 * 1024, FileOptions.SequentialScan))
            {
                byte[] buf = new byte[4 * 1024 * 1024];
                long total = fs.Length, done = 0;
                // MinValue makes the first block report at once; later reports come at most every
                // 300 ms.
                DateTime last = DateTime.MinValue;
                int n;
                while ((n = fs.Read(buf, 0, buf.Length)) > 0)
                {
                    if (WinDownload.CancelRequested) throw new OperationCanceledException();
                    hash.TransformBlock(buf, 0, n, null, 0);
                    done += n;
                    if ((DateTime.UtcNow - last).TotalMilliseconds > 300)
                    {
                        last = DateTime.UtcNow;
                        Report(progress, pctFrom + (int)((pctTo - pctFrom) * (double)done / Math.Max(1, total)),
                            what + "... " + (100 * done / Math.Max(1, total)) + "%", false);
                    }
                }
                // Transforming an empty final block completes the hash. The result is written as
                // lowercase hex and compared with the trimmed expected value, ignoring case.
                hash.TransformFinalBlock(buf, 0, 0);
                StringBuilder sb = new StringBuilder();
                foreach (byte b in hash.Hash) sb.Append(b.ToString("x2"));
                return sb.ToString().Equals(want.Trim(), StringComparison.OrdinalIgnoreCase);
            }
        }

        static void Report(WinProgress p, int pct, string msg, bool important)
        {
            // Percentages are clamped to 0..100, and nothing is sent without a callback or a
            // message.
            if (p != null && msg != null) p(Math.Max(0, Math.Min(100, pct)), msg, important);
        }
    }
}
