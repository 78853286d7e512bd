/*
 * Finds Windows 10 or 11 installer files in Microsoft's published catalogs, lets setup read their
 * edition list straight from the server, and downloads a chosen file to a local drive with resume
 * and hash checking. LoadCatalog fetches the catalog XML, unpacking a cab when needed.
 * ParseCatalog turns it into one WinDownloadItem per language for the machine's architecture, and
 * the result is cached per major version. OpenRemote reads only the file header and the XML block
 * through HTTP range requests to build a WinSource, and Download later fills that source's
 * ImagePath. The long loops poll the shared CancelRequested flag and report through WinProgress.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Xml;

namespace EasyWin
{
    // Tải bộ cài gốc Microsoft (Windows 10/11) và cài thẳng từ tệp trên máy chủ,
    // không cần tải cả bộ ISO.
    public class WinDownloadItem
    {
        public int Major;            // 10 hoặc 11
        public string FileName;      // install.esd hoặc install.wim
        public string Url;
        /// <summary>
        /// Byte length taken from the catalog's Size element, which ParseCatalog only accepts when
        /// positive. Download uses it as the target length, the resume bound and the free-space
        /// requirement.
        /// </summary>
        public long Size;
        /// <summary>
        /// Both hash fields are null when the catalog value is missing, has the wrong length or
        /// contains a non-hex character. CheckHash then treats the file as unchecked and accepts
        /// it.
        /// </summary>
        public string Sha1;          // hex (cũ, vẫn có trong danh mục)
        public string Sha256;        // hex (danh mục mới hơn)
        public string LanguageCode;  // vi-vn, en-us...
        public string LanguageName;  // tên trong danh mục (Anh|Inggris|English...)
        public string Arch;          // amd64, x86, arm64
        public string Edition;
        public string Build;         // 26100.1 hoặc rỗng

        /// <summary>
        /// Prefers the Vietnamese name from LangVi, then the catalog's own name, then the raw code.
        /// For example, "vi-vn" shows "Tiếng Việt", and an unlisted code with no Language element
        /// shows the code itself. The same text is used for sorting in ParseCatalog.
        /// </summary>
        public string LanguageText { get { string vi = WinDownload.LanguageVi(LanguageCode); return vi ?? (string.IsNullOrEmpty(LanguageName) ? LanguageCode : LanguageName); } }
        public override string ToString() { return LanguageText; }
    }

    /// <summary>
    /// Static helpers with shared state: the catalog cache, the cancel flag and HTTP settings
    /// applied once in the static constructor.
    /// </summary>
    internal static class WinDownload
    {
        /// <summary>
        /// Folder created under the chosen drive's root by DownloadDir. DeleteDownloads removes
        /// only this name, not the legacy one.
        /// </summary>
        public const string DownloadDirName = "EasyWin_Tai";
        public const string LegacyDownloadDirName = "EasywinPE_Tai";   // tương thích thư mục cũ
        /// <summary>
        /// Set from another thread to stop a download or hash check. Loops test it between reads
        /// and throw OperationCanceledException. It is never reset here, so the caller must clear
        /// it before the next run.
        /// </summary>
        public static volatile bool CancelRequested;

        // Tên ngôn ngữ trên thanh chọn, dùng luôn mã trong bộ cài (vi-vn...) vì
        // tên hiển thị Microsoft trộn nhiều ngôn ngữ và có tên chưa dịch.
        static readonly Dictionary<string, string> LangVi = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase) {
            {"vi-vn","Tiếng Việt"}, {"en-us","Tiếng Anh (Mỹ)"}, {"en-gb","Tiếng Anh (Anh)"}, {"zh-cn","Tiếng Trung (giản thể)"},
            {"zh-tw","Tiếng Trung (phồn thể)"}, {"ja-jp","Tiếng Nhật"}, {"ko-kr","Tiếng Hàn"}, {"fr-fr","Tiếng Pháp"},
            {"de-de","Tiếng Đức"}, {"th-th","Tiếng Thái"}, {"ru-ru","Tiếng Nga"}, {"es-es","Tiếng Tây Ban Nha"},
            {"pt-br","Tiếng Bồ Đào Nha (Brazil)"}, {"es-mx","Tiếng Tây Ban Nha (Mexico)"}, {"pt-pt","Tiếng Bồ Đào Nha"},
            {"fr-ca","Tiếng Pháp (Canada)"}, {"it-it","Tiếng Ý"}, {"nl-nl","Tiếng Hà Lan"}, {"pl-pl","Tiếng Ba Lan"},
            {"tr-tr","Tiếng Thổ Nhĩ Kỳ"}, {"uk-ua","Tiếng Ukraina"}, {"ar-sa","Tiếng Ả Rập"}, {"he-il","Tiếng Do Thái"},
            {"el-gr","Tiếng Hy Lạp"}, {"cs-cz","Tiếng Séc"}, {"sk-sk","Tiếng Slovakia"}, {"hu-hu","Tiếng Hungary"},
            {"ro-ro","Tiếng Romania"}, {"bg-bg","Tiếng Bulgaria"}, {"hr-hr","Tiếng Croatia"}, {"sl-si","Tiếng Slovenia"},
            {"sr-latn-rs","Tiếng Serbia"}, {"da-dk","Tiếng Đan Mạch"}, {"fi-fi","Tiếng Phần Lan"}, {"nb-no","Tiếng Na Uy"},
            {"sv-se","Tiếng Thụy Điển"}, {"et-ee","Tiếng Estonia"}, {"lv-lv","Tiếng Latvia"}, {"lt-lt","Tiếng Litva"},
        };

        // Danh mục bộ cài của chính Microsoft.
        static readonly string[] Win11Catalogs = {
            "https://download.microsoft.com/download/eb1cc454-1c9a-4c94-adf8-b30c7f3d03d1/products.xml",
            "https://go.microsoft.com/fwlink/?LinkId=2156292",
        };
        /// <summary>
        /// Used only when major is exactly 10. Any other value, including 11, falls back to
        /// Win11Catalogs. The first list entry that parses to a non-empty list wins.
        /// </summary>
        static readonly string[] Win10Catalogs = { "https://go.microsoft.com/fwlink/?LinkId=841361" };

        /// <summary>
        /// Adds TLS 1.2 to the enabled protocols without removing others, ignoring platforms that
        /// reject the flag. It also raises the per-host connection limit to at least 8.
        /// </summary>
        static WinDownload()
        {
            try { ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12; } catch { }
            ServicePointManager.DefaultConnectionLimit = Math.Max(ServicePointManager.DefaultConnectionLimit, 8);
        }

        /// <summary>
        /// Example: on an OS reporting version 10.0 this yields "EasyWin/1.0 (Windows NT 10.0)".
        /// </summary>
        static string UserAgent { get { return "EasyWin/1.0 (Windows NT " + Environment.OSVersion.Version.Major + "." + Environment.OSVersion.Version.Minor + ")"; } }

        /// <summary>
        /// Returns null for a null or unlisted code, so callers can fall back to another name.
        /// Lookups ignore case.
        /// </summary>
        public static string LanguageVi(string code) { string v; return code != null && LangVi.TryGetValue(code, out v) ? v : null; }

        public static string PreferredLanguage()
        {
            try
            {
                // Lowercased to match the lowercased LanguageCode values built by ParseCatalog.
                // For example, "vi-VN" becomes "vi-vn".
                return CultureInfo.InstalledUICulture.Name.ToLowerInvariant();
            }
            catch { return "en-us"; }
        }

        // Tiến độ tải: dung lượng · tốc độ · ước tính thời gian còn lại
        public static string ProgressText(long done, long total, double bytesPerSec)
        {
            // Example: done 512 MiB, total 4 GiB, 2,500,000 bytes/s. That gives "512 MB / 4,0 GB ·
            // 20 Mb/s", then the remaining time for about 1,503 s.
            StringBuilder t = new StringBuilder();
            t.Append(SizeText(done)).Append(" / ").Append(SizeText(total));
            if (bytesPerSec > 0)
            {
                // Converts bytes per second to megabits per second. Below 10 it shows one decimal
                // with a Vietnamese comma, otherwise a whole number.
                double mbps = bytesPerSec * 8 / 1e6;
                t.Append(" · ").Append(mbps >= 10 ? mbps.ToString("0", CultureInfo.InvariantCulture) : mbps.ToString("0.0", new CultureInfo("vi-VN"))).Append(" Mb/s");
                t.Append(" · ").Append(EtaText((total - done) / bytesPerSec));
            }
            return t.ToString();
        }
        /// <summary>
        /// Uses binary units with Vietnamese formatting. For example, 1,610,612,736 bytes gives
        /// "1,5 GB", and 300 MiB gives "300 MB", rounded to whole megabytes below 1 GiB.
        /// </summary>
        public static string SizeText(long b) { CultureInfo vi = new CultureInfo("vi-VN"); if (b >= (1L << 30)) { double g = b / (double)(1L << 30); return g.ToString("0.0", vi) + " GB"; } return (b / (double)(1L << 20)).ToString("0", vi) + " MB"; }
        public static string EtaText(double seconds)
        {
            // NaN, infinity and negative values come from a zero or invalid rate. They show a
            // "still calculating" message instead of a number.
            if (double.IsNaN(seconds) || double.IsInfinity(seconds) || seconds < 0) { return "đang tính thời gian còn lại"; }
            if (seconds < 60) { return "còn dưới 1 phút"; }
            // Rounds up to whole minutes. For example, 3,700 s gives 62 minutes, shown as "1 giờ 2
            // phút". 120 s gives exactly 2 minutes.
            int min = (int)Math.Ceiling(seconds / 60);
            if (min < 60) { return "còn khoảng " + min + " phút"; }
            return "còn khoảng " + (min / 60) + " giờ " + (min % 60) + " phút";
        }

        // ---------- HTTP ----------

        static HttpWebRequest Request(string url, long from, long to)
        {
            // Builds a GET with 30 s connect and 60 s read timeouts. Redirects are followed
            // because the fwlink catalog addresses redirect.
            HttpWebRequest r = (HttpWebRequest)WebRequest.Create(url);
            r.UserAgent = UserAgent; r.Timeout = 30000; r.ReadWriteTimeout = 60000; r.AllowAutoRedirect = true;
            // Decompression is off so the byte counts and Range offsets refer to the raw file
            // bytes.
            r.AutomaticDecompression = DecompressionMethods.None;
            // from=0 with to=-1 sends no Range header and asks for the whole body. to=-1 with
            // from>0 asks for everything from that offset. Otherwise an inclusive from..to range
            // is sent.
            if (from > 0 || to >= 0) { if (to >= 0) { r.AddRange(from, to); } else { r.AddRange(from); } }
            return r;
        }

        /// <summary>
        /// Reads exactly count bytes starting at from, with three attempts one second apart. A
        /// short body raises IOException, which is retried.
        /// </summary>
        public static byte[] GetRange(string url, long from, int count)
        {
            Exception last = null;
            for (int i = 0; i < 3; i++)
            {
                try
                {
                    HttpWebRequest r = Request(url, from, from + count - 1);
                    using (HttpWebResponse resp = (HttpWebResponse)r.GetResponse())
                    using (Stream s = resp.GetResponseStream())
                    {
                        // With from=0 a plain 200 response is acceptable, because its first count
                        // bytes are the wanted range. For later offsets, a server that ignores
                        // Range would return the wrong bytes, so this error is raised and not
                        // retried.
                        if (resp.StatusCode != HttpStatusCode.PartialContent && from > 0) { throw new WinSetupException("download", "Máy chủ không cho đọc từng phần tệp."); }
                        byte[] b = new byte[count]; int got = 0;
                        while (got < count) { int n = s.Read(b, got, count - got); if (n <= 0) { break; } got += n; }
                        if (got < count) { throw new IOException("Thiếu dữ liệu (" + got + "/" + count + ")."); }
                        return b;
                    }
                }
                catch (WinSetupException) { throw; }
                catch (Exception ex) { last = ex; Thread.Sleep(1000); }
            }
            // Reached after three failed attempts. The message carries the last exception's text.
            throw new WinSetupException("network", "Không kết nối được máy chủ Microsoft: " + (last != null ? last.Message : "") + "\nHãy kiểm tra kết nối mạng rồi thử lại.");
        }

        /// <summary>
        /// Downloads a whole body into memory with the same three-attempt, one-second retry pattern
        /// as GetRange. It is used for catalog files.
        /// </summary>
        public static byte[] GetAll(string url)
        {
            Exception last = null;
            for (int i = 0; i < 3; i++)
            {
                try { using (WebClientEx c = new WebClientEx()) { c.Headers[HttpRequestHeader.UserAgent] = UserAgent; return c.DownloadData(url); } }
                catch (Exception ex) { last = ex; Thread.Sleep(1000); }
            }
            throw new WinSetupException("network", "Không kết nối được máy chủ Microsoft: " + (last != null ? last.Message : "") + "\nHãy kiểm tra kết nối mạng rồi thử lại.");
        }

        /// <summary>
        /// WebClient exposes no timeout setting, so the request it creates is given a 30 s Timeout
        /// here.
        /// </summary>
        class WebClientEx : WebClient { protected override WebRequest GetWebRequest(Uri address) { WebRequest r = base.GetWebRequest(address); r.Timeout = 30000; return r; } }

        // ---------- Danh mục Microsoft ----------

        static readonly Dictionary<int, List<WinDownloadItem>> catalogCache = new Dictionary<int, List<WinDownloadItem>>();

        /// <summary>
        /// Returns the cached list for the major version when present. The lock covers only the
        /// dictionary, not the network fetch.
        /// </summary>
        public static List<WinDownloadItem> LoadCatalog(int major)
        {
            List<WinDownloadItem> cached;
            lock (catalogCache) { if (catalogCache.TryGetValue(major, out cached)) { return cached; } }
            // An environment variable EASYWIN_CATALOG10 or EASYWIN_CATALOG11 replaces the built-in
            // URL list with a single address.
            string fromEnv = Environment.GetEnvironmentVariable("EASYWIN_CATALOG" + major);
            string[] urls = !string.IsNullOrEmpty(fromEnv) ? new[] { fromEnv } : (major == 10 ? Win10Catalogs : Win11Catalogs);
            Exception last = null;
            foreach (string url in urls)
            {
                try
                {
                    string xml = ReadCatalogXml(url);
                    List<WinDownloadItem> list = ParseCatalog(xml, major, WinSetup.MachineArch());
                    // An empty list is raised inside the try, so the loop records it and still
                    // tries the next catalog URL.
                    if (list.Count == 0) { throw new WinSetupException("download", "Danh mục của Microsoft không có bộ cài cho máy " + WinSetup.ArchText(WinSetup.MachineArch()) + "."); }
                    lock (catalogCache) { catalogCache[major] = list; }
                    return list;
                }
                catch (Exception ex) { last = ex; }
            }
            // A WinSetupException from the last URL, such as the no-files-for-this-architecture
            // error, is passed on with its own message. Other failures are wrapped as a network
            // error.
            if (last is WinSetupException) { throw last; }
            throw new WinSetupException("network", "Không lấy được danh sách Windows " + major + " từ Microsoft: " + (last != null ? last.Message : "") + "\nHãy kiểm tra kết nối mạng rồi bấm Thử lại.");
        }

        static string ReadCatalogXml(string url)
        {
            byte[] data = GetAll(url);
            // Data beginning with the four bytes "MSCF" is a cabinet archive and is unpacked
            // first. Plain XML passes through unchanged.
            if (data.Length >= 4 && data[0] == 'M' && data[1] == 'S' && data[2] == 'C' && data[3] == 'F') { data = ExtractCab(data); }
            // The reader detects a byte-order mark and defaults to UTF-8.
            using (MemoryStream ms = new MemoryStream(data)) using (StreamReader sr = new StreamReader(ms, Encoding.UTF8, true)) { return sr.ReadToEnd(); }
        }

        // Giải nén .cab chứa XML của Microsoft bằng công cụ có sẵn trong Windows
        static byte[] ExtractCab(byte[] cab)
        {
            // A temporary folder name built from the process id and tick count, so separate
            // processes or calls do not share files.
            string dir = Path.Combine(Path.GetTempPath(), "EasyWin_cat_" + Process.GetCurrentProcess().Id + "_" + Environment.TickCount);
            Directory.CreateDirectory(dir);
            try
            {
                string cabFile = Path.Combine(dir, "products.cab"); string outDir = Path.Combine(dir, "out");
                File.WriteAllBytes(cabFile, cab);
                string sys = Environment.GetFolderPath(Environment.SpecialFolder.System);
                // Tries tar.exe first, then expand.exe, both from the system folder. A tool that
                // does not exist is skipped.
                string[][] tools = { new[] { Path.Combine(sys, "tar.exe"), "-xf \"" + cabFile + "\" -C \"" + outDir + "\"" }, new[] { Path.Combine(sys, "expand.exe"), "-F:* \"" + cabFile + "\" \"" + outDir + "\"" } };
                foreach (string[] tool in tools)
                {
                    if (!File.Exists(tool[0])) { continue; }
                    // Recreates the output folder before each tool so files from a failed attempt
                    // cannot be picked up.
                    if (Directory.Exists(outDir)) { Directory.Delete(outDir, true); } Directory.CreateDirectory(outDir);
                    ProcessStartInfo psi = new ProcessStartInfo(tool[0], tool[1]); psi.UseShellExecute = false; psi.CreateNoWindow = true; psi.RedirectStandardOutput = true; psi.RedirectStandardError = true;
                    // Both output streams are drained before waiting so the child cannot block on
                    // a full pipe. The wait is capped at 60 s.
                    using (Process p = Process.Start(psi)) { p.StandardOutput.ReadToEnd(); p.StandardError.ReadToEnd(); p.WaitForExit(60000); }
                    foreach (string f in Directory.GetFiles(outDir, "*", SearchOption.AllDirectories))
                    {
                        byte[] b = File.ReadAllBytes(f);
                        string head = Encoding.UTF8.GetString(b, 0, Math.Min(b.Length, 400));
                        // Returns the first extracted file whose first 400 bytes contain a catalog
                        // root tag. If neither tool yields one, the error below is raised.
                        if (head.Contains("<MCT") || head.Contains("<PublishedMedia")) { return b; }
                    }
                }
                throw new WinSetupException("download", "Không giải nén được danh mục của Microsoft.");
            }
            finally { try { Directory.Delete(dir, true); } catch { } }
        }

        /// <summary>
        /// Keeps only .esd files whose name contains CLIENTCONSUMER, that have no Key element, that
        /// match machineArch after normalisation, and that have a positive numeric Size. Only the
        /// first matching file per language code is kept, compared without case.
        /// </summary>
        public static List<WinDownloadItem> ParseCatalog(string xml, int major, string machineArch)
        {
            XmlDocument doc = new XmlDocument(); doc.LoadXml(xml);
            Dictionary<string, WinDownloadItem> byLang = new Dictionary<string, WinDownloadItem>(StringComparer.OrdinalIgnoreCase);
            foreach (XmlNode f in doc.SelectNodes("//File"))
            {
                string name = Child(f, "FileName"), url = Child(f, "FilePath"), lang = Child(f, "LanguageCode");
                if (string.IsNullOrEmpty(name) || string.IsNullOrEmpty(url) || string.IsNullOrEmpty(lang)) { continue; }
                if (!name.EndsWith(".esd", StringComparison.OrdinalIgnoreCase) || name.IndexOf("CLIENTCONSUMER", StringComparison.OrdinalIgnoreCase) < 0) { continue; }
                if (!string.IsNullOrEmpty(Child(f, "Key"))) { continue; }   // bỏ qua tệp có Key
                string arch = CatalogArch(Child(f, "Architecture"));
                if (arch != machineArch) { continue; }
                long size; if (!long.TryParse(Child(f, "Size"), out size) || size <= 0) { continue; }
                if (byLang.ContainsKey(lang)) { continue; }     // mỗi ngôn ngữ một bản
                WinDownloadItem it = new WinDownloadItem();
                it.Major = major; it.FileName = name; it.Url = url; it.Size = size;
                it.Sha1 = Hex(Child(f, "Sha1"), 40); it.Sha256 = Hex(Child(f, "Sha256"), 64);
                it.LanguageCode = lang.ToLowerInvariant(); it.LanguageName = Child(f, "Language");
                it.Arch = arch; it.Edition = Child(f, "Edition");
                // Takes the build from a dotted name whose first part is at least five characters
                // and starts with a digit. For example, "26100.1.x_CLIENTCONSUMER_RET.esd" gives
                // "26100.1". Other names leave Build null.
                string[] parts = name.Split('.'); if (parts.Length > 2 && parts[0].Length >= 5 && char.IsDigit(parts[0][0])) { it.Build = parts[0] + "." + parts[1]; }
                byLang[lang] = it;
            }
            List<WinDownloadItem> list = new List<WinDownloadItem>(byLang.Values);
            CompareInfo ci = new CultureInfo("vi-VN").CompareInfo;
            // Sorted by the displayed language text using Vietnamese collation, ignoring case.
            list.Sort(delegate(WinDownloadItem a, WinDownloadItem b) { return ci.Compare(a.LanguageText, b.LanguageText, CompareOptions.IgnoreCase); });
            return list;
        }

        /// <summary>
        /// Returns the trimmed text of the first matching child, or null when it is absent.
        /// </summary>
        static string Child(XmlNode n, string name) { XmlNode c = n.SelectSingleNode(name); return c != null ? c.InnerText.Trim() : null; }
        /// <summary>
        /// "x64" and "amd64" both map to "amd64". Unknown values pass through lowercased, and
        /// missing ones become "", which will not equal a normal machine architecture.
        /// </summary>
        static string CatalogArch(string a) { a = (a ?? "").ToLowerInvariant(); if (a == "x64" || a == "amd64") { return "amd64"; } if (a == "arm64") { return "arm64"; } if (a == "x86") { return "x86"; } return a; }
        /// <summary>
        /// Accepts only a string of exactly len hex characters and returns it lowercased. Anything
        /// else gives null.
        /// </summary>
        static string Hex(string s, int len) { if (string.IsNullOrEmpty(s)) { return null; } s = s.Trim().ToLowerInvariant(); if (s.Length != len) { return null; } foreach (char c in s) { if (!Uri.IsHexDigit(c)) { return null; } } return s; }

        // ---------- Cài thẳng từ tệp trên máy chủ Microsoft ----------

        // Đọc tên các phiên bản trong esd/wim trên máy chủ (phần đầu tệp và phần XML),
        // chuyển thành nguồn cài như tệp ISO.
        public static WinSource OpenRemote(WinDownloadItem item)
        {
            // Fetches only the first 208 bytes of the file. The five-byte "MSWIM" signature is
            // checked before anything else is trusted.
            byte[] hdr = GetRange(item.Url, 0, 208);
            if (Encoding.ASCII.GetString(hdr, 0, 5) != "MSWIM") { throw new WinSetupException("download", "Tệp trên máy chủ không phải bộ cài Windows."); }
            // Reads two little-endian 64-bit values at offsets 72 and 80 as the XML size and
            // offset. The mask keeps the low seven bytes of the size value.
            long xmlSize = BitConverter.ToInt64(hdr, 72) & 0x00FFFFFFFFFFFFFFL, xmlOffset = BitConverter.ToInt64(hdr, 80);
            // Caps the XML block at 16 MiB and requires it to end within the catalog size. This
            // keeps the int cast and the buffer allocation on the next line bounded.
            if (xmlSize <= 0 || xmlSize > 16L << 20 || xmlOffset <= 0 || (item.Size > 0 && xmlOffset + xmlSize > item.Size)) { throw new WinSetupException("download", "Không đọc được thông tin bộ cài trên máy chủ."); }
            byte[] xml = GetRange(item.Url, xmlOffset, (int)xmlSize);
            // The block is decoded as UTF-16LE, with a leading byte-order mark and trailing zero
            // characters removed before parsing.
            string text = Encoding.Unicode.GetString(xml).TrimStart('\uFEFF').TrimEnd('\0');
            WinSource src = new WinSource(); src.InputPath = item.Url; src.Remote = item;
            // Only images that WinSetup.IsOsImage accepts become selectable editions. If none
            // remain, the source is rejected.
            foreach (WinImage it in WinSetup.ParseImages(text)) { if (WinSetup.IsOsImage(it)) { src.Images.Add(it); } }
            if (src.Images.Count == 0) { throw new WinSetupException("download", "Tệp trên máy chủ không có phiên bản Windows nào."); }
            return src;
        }

        public static string DownloadDir(string drive) { return WinSetup.NormalizeDrive(drive) + @"\" + DownloadDirName; }

        // Tải bộ cài vào ổ đã chọn (tải tiếp phần đã có),
        // kiểm tra mã hash rồi đặt lại thành install.esd
        public static void Download(WinSource src, string dir, WinProgress progress, int pctFrom, int pctTo)
        {
            WinDownloadItem it = src.Remote;
            if (it == null) { throw new ArgumentException("Không phải bộ cài tải từ Microsoft."); }
            Directory.CreateDirectory(dir);
            string final = Path.Combine(dir, "install.esd"), part = final + ".part", tag = final + ".src";

            // A finished file from an earlier run is reused only if its tag names the same catalog
            // file, its length matches and the hash passes. Otherwise it is deleted and downloaded
            // again.
            if (File.Exists(final) && File.Exists(tag) && ReadTag(tag) == it.FileName && new FileInfo(final).Length == it.Size)
            {
                Report(progress, pctFrom, "Đã có sẵn bộ cài tải từ lần trước, đang kiểm tra lại...", true);
                if (CheckHash(final, it, progress, pctFrom, pctTo)) { Done(src, final); return; }
                File.Delete(final);
            }
            if (File.Exists(final)) { File.Delete(final); }
            if (File.Exists(part))
            {
                // A partial file is resumed only when the tag shows it came from the same catalog
                // file. Without this, bytes of a different language or build would be appended.
                if (!File.Exists(tag) || ReadTag(tag) != it.FileName) { File.Delete(part); }
            }
            // The tag is written before any data, so an interrupted run can be resumed next time.
            File.WriteAllText(tag, it.FileName, Encoding.UTF8);

            // Example: pctFrom=10, pctTo=60 gives tFrom=10+46=56. The transfer reports 10–56 and
            // the hash check reports 56–60.
            int tFrom = pctFrom + (int)((pctTo - pctFrom) * 0.92);
            DriveInfo di = new DriveInfo(Path.GetPathRoot(dir));
            long have = File.Exists(part) ? new FileInfo(part).Length : 0;
            if (have > it.Size) { File.Delete(part); have = 0; }
            // Bytes already in the part file count toward the need, and 200 MiB of headroom is
            // required. For example, a 5 GiB file with 1 GiB already downloaded needs 4.2 GiB
            // free.
            if (di.AvailableFreeSpace + have < it.Size + (200L << 20)) { throw new WinSetupException("space", "Ổ " + di.Name.Substring(0, 2) + " không đủ chỗ để tải bộ cài (cần " + SizeText(it.Size) + ")."); }

            Report(progress, pctFrom, (have > 0 ? "Tải tiếp" : "Đang tải") + " Windows " + it.Major + " từ Microsoft (" + (have > 0 ? "đã có " + SizeText(have) : SizeText(it.Size)) + ")...", true);
            // samples holds (time, bytes) pairs taken at most every 0.5 s and forms the window for
            // the speed estimate.
            Queue<KeyValuePair<double, long>> samples = new Queue<KeyValuePair<double, long>>(); Stopwatch sw = Stopwatch.StartNew(); double lastThrottle = -1;
            int stalls = 0; byte[] buf = new byte[1048576];
            while (have < it.Size)
            {
                if (CancelRequested) { throw new OperationCanceledException(); }
                long before = have;
                try
                {
                    // Each pass requests from the current length to the end. A dropped connection
                    // just leads to another pass from the new offset.
                    HttpWebRequest r = Request(it.Url, have, -1);
                    using (HttpWebResponse resp = (HttpWebResponse)r.GetResponse())
                    {
                        // If the server ignores the Range header and sends the whole file, the
                        // download restarts from zero. FileMode.Create and SetLength(0) then
                        // discard the old part.
                        if (have > 0 && resp.StatusCode != HttpStatusCode.PartialContent) { have = 0; }
                        using (Stream s = resp.GetResponseStream())
                        using (FileStream fs = new FileStream(part, have > 0 ? FileMode.Open : FileMode.Create, FileAccess.Write, FileShare.Read, 1 << 20))
                        {
                            fs.SetLength(have); fs.Seek(have, SeekOrigin.Begin);
                            int n;
                            while ((n = s.Read(buf, 0, buf.Length)) > 0)
                            {
                                if (CancelRequested) { throw new OperationCanceledException(); }
                                fs.Write(buf, 0, n); have += n;
                                // Receiving more bytes than the catalog size aborts without
                                // retrying, before the file can be accepted.
                                if (have > it.Size) { throw new WinSetupException("download", "Bộ cài trên máy chủ lớn hơn dự kiến. Chưa có gì trên máy bị thay đổi. Hãy thử lại sau."); }
                                double now = sw.Elapsed.TotalSeconds;
                                if (now - lastThrottle >= 0.5)
                                {
                                    lastThrottle = now;
                                    samples.Enqueue(new KeyValuePair<double, long>(now, have));
                                    // Drops samples older than 8 s but always keeps at least two.
                                    while (samples.Count > 2 && now - samples.Peek().Key > 8) { samples.Dequeue(); }
                                    // The rate is measured over the window and is 0 until it spans
                                    // more than 1.5 s. For example, 40 MB over 4 s gives 10 MB/s,
                                    // shown as 80 Mb/s.
                                    KeyValuePair<double, long> old = samples.Peek(); double bps = now - old.Key > 1.5 ? (have - old.Value) / (now - old.Key) : 0;
                                    int pct = pctFrom + (int)((tFrom - pctFrom) * (double)have / it.Size);
                                    Report(progress, pct, "Đang tải Windows " + it.Major + ": " + ProgressText(have, it.Size, bps), false);
                                }
                            }
                        }
                    }
                }
                catch (OperationCanceledException) { throw; }
                catch (WinSetupException) { throw; }
                catch (Exception e)
                {
                    // A failed pass that still added data resets the stall count. Six failures in
                    // a row with no progress end the download.
                    if (have > before) { stalls = 0; } else { stalls++; }
                    if (stalls >= 6) { throw new WinSetupException("network", "Mất kết nối khi tải bộ cài: " + e.Message + "\nChưa có gì trên máy bị thay đổi. Kiểm tra mạng rồi làm lại."); }
                    // The wait grows with consecutive stalls. One stall waits 10 s, two wait 15 s,
                    // and four or more wait the 30 s cap. A countdown is shown each second.
                    int wait = Math.Min(30, 5 * (stalls + 1));
                    for (int k = wait; k > 0; k--)
                    {
                        if (CancelRequested) { throw new OperationCanceledException(); }
                        Report(progress, pctFrom + (int)((tFrom - pctFrom) * (double)have / it.Size), "Mất kết nối mạng, tự tải tiếp sau " + k + " giây... (đã tải " + SizeText(have) + " / " + SizeText(it.Size) + ")", false);
                        Thread.Sleep(1000);
                    }
                    // The speed window is cleared so the pause does not pull down the next rate
                    // estimate.
                    samples.Clear();
                    continue;
                }
                // A pass that ended normally but added nothing also counts as a stall. This stops
                // an endless loop when the server keeps closing empty responses.
                if (have < it.Size && have == before) { stalls++; }
                if (stalls >= 6) { throw new WinSetupException("network", "Máy chủ ngừng gửi dữ liệu. Hãy thử lại sau."); }
            }

            Report(progress, tFrom, "Đã tải xong " + SizeText(it.Size) + ". Đang kiểm tra bộ cài có đúng bản gốc của Microsoft không...", true);
            // A hash mismatch deletes the part file, so the next attempt starts from zero instead
            // of resuming corrupt data.
            if (!CheckHash(part, it, progress, tFrom, pctTo)) { try { File.Delete(part); } catch { } throw new WinSetupException("download", "Bộ cài tải về bị lỗi (mã kiểm tra không khớp với Microsoft). Đã xoá tệp hỏng, chưa có gì trên máy bị thay đổi. Hãy làm lại để tải lại."); }
            // The part file is renamed only after the hash passes. A file named install.esd
            // therefore always passed CheckHash, unless the catalog gave no hash.
            File.Move(part, final);
            Done(src, final);
        }

        /// <summary>
        /// HashVerified records whether any hash was available. CheckHash returns true without
        /// reading when both are null, so true here means a real comparison happened.
        /// </summary>
        static void Done(WinSource src, string file) { src.ImagePath = file; src.IsSplit = false; src.HashVerified = (src.Remote.Sha1 != null || src.Remote.Sha256 != null); }
        /// <summary>
        /// Returns null when the tag cannot be read, which never equals a catalog file name.
        /// </summary>
        static string ReadTag(string f) { try { return File.ReadAllText(f, Encoding.UTF8).Trim(); } catch { return null; } }

        static bool CheckHash(string file, WinDownloadItem it, WinProgress progress, int pctFrom, int pctTo)
        {
            // SHA-256 is used when present, otherwise SHA-1. If neither was valid in the catalog,
            // the file is accepted unchecked.
            string expect = it.Sha256 ?? it.Sha1;
            if (expect == null) { return true; }
            using (HashAlgorithm h = it.Sha256 != null ? (HashAlgorithm)SHA256.Create() : SHA1.Create())
            using (FileStream fs = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.Read, 1 << 22, FileOptions.SequentialScan))
            {
                byte[] buf = new byte[1 << 22]; long total = fs.Length, done = 0; int n; DateTime last = DateTime.MinValue;
                while ((n = fs.Read(buf, 0, buf.Length)) > 0)
                {
                    if (CancelRequested) { throw new OperationCanceledException(); }
                    h.TransformBlock(buf, 0, n, null, 0); done += n;
                    // Progress is reported at most every 300 ms. Math.Max avoids dividing by zero
                    // for an empty file.
                    if ((DateTime.UtcNow - last).TotalMilliseconds > 300) { last = DateTime.UtcNow; Report(progress, pctFrom + (int)((pctTo - pctFrom) * (double)done / Math.Max(1L, total)), "Đang kiểm tra bộ cài... " + (100 * done / Math.Max(1L, total)) + "%", false); }
                }
                h.TransformFinalBlock(buf, 0, 0);
                StringBuilder sb = new StringBuilder(); foreach (byte b in h.Hash) { sb.Append(b.ToString("x2")); }
                bool ok = sb.ToString().Equals(expect.Trim(), StringComparison.OrdinalIgnoreCase);
                Report(progress, pctTo, ok ? "Đã kiểm tra: đúng bộ cài gốc của Microsoft." : "Mã kiểm tra không khớp.", true);
                return ok;
            }
        }

        /// <summary>
        /// Clamps the percentage to 0–100 and does nothing when there is no callback or message.
        /// </summary>
        static void Report(WinProgress p, int pct, string msg, bool important) { if (p != null && msg != null) { p(Math.Max(0, Math.Min(100, pct)), msg, important); } }

        /// <summary>
        /// Removes the whole download folder on the given drive, including any part and tag files.
        /// Errors are ignored.
        /// </summary>
        public static void DeleteDownloads(string drive) { try { string d = DownloadDir(drive); if (Directory.Exists(d)) { Directory.Delete(d, true); } } catch { } }
    }
}
