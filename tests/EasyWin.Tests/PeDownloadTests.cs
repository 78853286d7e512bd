/*
 * Tests PeDownload.Fetch and ZipAes against the checked-in data/strelec.zip. The zip is copied
 * into the folder named by EASYWIN_WWW and downloaded back from the URL base in EASYWIN_HTTP.
 * Serve builds the release with the zip's real size and a SHA-256 chosen by the caller. One test
 * passes the true hash and compares the extracted ISO byte for byte; another passes a wrong hash
 * and expects the folder to be left empty. The last test calls ZipAes directly with a wrong
 * password and then with a tampered copy of the zip.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using Xunit;

namespace EasyWin.Tests
{
    // data/strelec.zip: the Strelec shape, a WinZip-AES-256 zip (password "strelec", stored) holding
    // WinPE10_8_Sergei_Strelec_x64_2025.01.06_English.iso, 8000 bytes of i % 251.
    public class PeDownloadTests
    {
        /// <summary>
        /// Found by walking up to the folder that holds stubs, so the path does not depend on the
        /// current folder, which Stand changes.
        /// </summary>
        static readonly string Zip = Path.Combine(Stand.Repo, "tests", "EasyWin.Tests", "data", "strelec.zip");
        /// <summary>
        /// Byte i is i % 251, so byte 250 is 250 and byte 251 wraps to 0.
        /// </summary>
        static readonly byte[] Iso = Enumerable.Range(0, 8000).Select(i => (byte)(i % 251)).ToArray();

        // A release whose file is served by the local nginx.
        static PeRelease Serve(string sha256)
        {
            var rel = new PeRelease
            {
                Kind = PeKind.Strelec, Version = "2025.01.06", Password = "strelec",
                FileName = "WinPE10_8_Sergei_Strelec_x64_2025.01.06_English.zip",
                FileSize = new FileInfo(Zip).Length, FileSha256 = sha256
            };
            // Both variables must be set; Path.Combine throws on a null EASYWIN_WWW.
            string www = Path.Combine(Environment.GetEnvironmentVariable("EASYWIN_WWW"), "pe-test");
            Directory.CreateDirectory(www);
            // Overwrite is on, so a copy left by an earlier test is replaced.
            File.Copy(Zip, Path.Combine(www, rel.FileName), true);
            rel.DownloadUrl = Environment.GetEnvironmentVariable("EASYWIN_HTTP") + "/pe-test/" + rel.FileName;
            return rel;
        }

        [Fact]
        public void FetchLeavesTheIsoOfTheZip()
        {
            using (var st = new Stand())
            {
                // Uppercase hex with the dashes that BitConverter.ToString puts between bytes
                // removed.
                string sha = BitConverter.ToString(SHA256.Create().ComputeHash(File.ReadAllBytes(Zip))).Replace("-", "");
                PeRelease rel = Serve(sha);
                string dir = Path.Combine(st.Dir, "WinPE");
                // Fetch must return the .iso path inside dir, named after the zip entry, and
                // delete the downloaded zip.
                string iso = PeDownload.Fetch(rel, dir, null, 0, 100);
                Assert.Equal(Path.Combine(dir, "WinPE10_8_Sergei_Strelec_x64_2025.01.06_English.iso"), iso);
                Assert.Equal(Iso, File.ReadAllBytes(iso));
                Assert.False(File.Exists(Path.Combine(dir, rel.FileName)));
            }
        }

        [Fact]
        public void FetchDeletesADownloadWithAWrongHash()
        {
            using (var st = new Stand())
            {
                // Sixty-four zeros have the length of a SHA-256 hex string but will not match the
                // zip's hash.
                PeRelease rel = Serve(new string('0', 64));
                string dir = Path.Combine(st.Dir, "WinPE");
                var e = Assert.Throws<WinSetupException>(() => PeDownload.Fetch(rel, dir, null, 0, 100));
                Assert.Equal("download", e.Code);
                // Directory.GetFiles throws if dir is missing, so this also requires Fetch to
                // leave the folder in place.
                Assert.Empty(Directory.GetFiles(dir));
            }
        }

        [Fact]
        public void ZipAesRefusesAWrongPasswordAndABadMac()
        {
            using (var st = new Stand())
            {
                string outFile = Path.Combine(st.Dir, "out.iso");
                // Messages are compared exactly, so any change to the wording in ZipAes breaks
                // these asserts.
                var e = Assert.Throws<InvalidDataException>(() => ZipAes.ExtractFirst(Zip, ".iso", "wrong", outFile, null));
                Assert.Equal("sai mật khẩu giải nén", e.Message);

                // One flipped byte of the stored ciphertext (after the local header, the 16-byte salt and the 2-byte check).
                byte[] z = File.ReadAllBytes(Zip);
                // The local header is 30 bytes plus the name length at offset 26 and the extra
                // length at offset 28; for example, a 60-byte name and an 11-byte extra give
                // 30+60+11+18+100 = 219.
                z[30 + BitConverter.ToUInt16(z, 26) + BitConverter.ToUInt16(z, 28) + 18 + 100] ^= 1;
                string bad = Path.Combine(st.Dir, "bad.zip");
                File.WriteAllBytes(bad, z);
                // With the right password the check bytes still match, so the failure must come
                // from the MAC over the altered ciphertext.
                e = Assert.Throws<InvalidDataException>(() => ZipAes.ExtractFirst(bad, ".iso", "strelec", outFile, null));
                Assert.Equal("mã xác thực không khớp (tệp hỏng hoặc sai mật khẩu)", e.Message);
            }
        }
    }
}
