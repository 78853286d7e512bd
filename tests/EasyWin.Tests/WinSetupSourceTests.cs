/*
 * Checks how WinSetup and WinDownload open a Windows installation source and read its editions. It
 * also checks the rules applied to user input: user names, machine architecture and drive letters.
 * Installer builds a temporary folder in an installer's layout (sources/install.wim,
 * sources/boot.wim, boot/boot.sdi) from the test data files. Each folder test deletes its copy at
 * the end.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;

namespace EasyWin.Tests
{
    // data/install.wim: made with wimlib-imagex, three images: "Windows 10 Pro" (Professional, ARCH 9,
    // 10.0.19045, vi-VN), "Windows 10 Home" (Core, ARCH 0), "Microsoft Windows Setup (x64)" (WindowsPE).
    // data/boot.wim: only the WindowsPE image.
    public class WinSetupSourceTests
    {
        static string Data(string name)
        {
            // Data files are resolved beside the test binaries, so they must be copied to the
            // output folder.
            return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data", name);
        }

        static string Installer(string installWim)
        {
            string root = Path.Combine(Path.GetTempPath(), "easywin-src-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(root, "sources"));
            Directory.CreateDirectory(Path.Combine(root, "boot"));
            File.Copy(Data(installWim), Path.Combine(root, "sources", "install.wim"));
            File.Copy(Data("boot.wim"), Path.Combine(root, "sources", "boot.wim"));
            File.WriteAllText(Path.Combine(root, "boot", "boot.sdi"), "sdi");
            return root;
        }

        // The catalog (local stand-in of Microsoft's products.xml) and the editions read from the remote ESD.
        [Fact]
        public void MicrosoftDownloadListsLanguagesAndEditions()
        {
            List<WinDownloadItem> cat = WinDownload.LoadCatalog(11);
            Assert.Equal(new[] { "en-us", "fr-fr" }, cat.Select(i => i.LanguageCode));
            // cat[1] is the fr-fr item. Opening it lists editions but leaves the source marked as
            // still needing a download.
            WinSource src = WinDownload.OpenRemote(cat[1]);
            Assert.True(src.NeedsDownload);
            Assert.Equal(new[] { "Professional", "Core" }, src.Images.Select(i => i.EditionId));
            // Remote images are expected to carry the machine's own architecture.
            Assert.Equal(WinSetup.MachineArch(), src.Images[0].Arch);
            Assert.Equal("fr-fr", src.Images[0].Language);
        }

        [Fact]
        public void FolderInstallerGivesItsEditionsAndBootFiles()
        {
            string root = Installer("install.wim");
            using (WinSource src = WinSetup.OpenSource(root, null))
            {
                Assert.Equal(Path.Combine(root, "sources", "install.wim"), src.ImagePath);
                // A single install.wim is not treated as split.
                Assert.False(src.IsSplit);
                Assert.Equal(Path.Combine(root, "sources", "boot.wim"), src.BootWimPath);
                Assert.Equal(Path.Combine(root, "boot", "boot.sdi"), src.BootSdiPath);
                // The Setup (WindowsPE) image is not an edition.
                Assert.Equal(new[] { "Professional", "Core" }, src.Images.Select(i => i.EditionId));
                WinImage pro = src.Images[0];
                Assert.Equal(1, pro.Index);
                Assert.Equal("Windows 10 Pro", pro.Title);
                // The WIM's ARCH value 9 is reported as amd64, and 0, on the Home image, as x86.
                Assert.Equal("amd64", pro.Arch);
                Assert.Equal(new[] { 10, 0, 19045 }, new[] { pro.Major, pro.Minor, pro.Build });
                Assert.Equal("vi-VN", pro.Language);
                Assert.True(pro.TotalBytes > 0);
                Assert.Equal("x86", src.Images[1].Arch);
                Assert.Equal("Windows 10 Home", src.Images[1].Title);
            }
            Directory.Delete(root, true);
        }

        [Fact]
        public void NotAnInstallerIsRefused()
        {
            // Three folders must all be refused with code "source": an empty one, one whose
            // install.wim holds only the WindowsPE image, and one whose install.wim is not a WIM
            // at all.
            string empty = Path.Combine(Path.GetTempPath(), "easywin-src-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(empty);
            string peOnly = Installer("boot.wim");
            string notWim = Installer("boot.wim");
            File.WriteAllText(Path.Combine(notWim, "sources", "install.wim"), "not a wim");
            foreach (string dir in new[] { empty, peOnly, notWim })
            {
                Assert.Equal("source", Assert.Throws<WinSetupException>(() => WinSetup.OpenSource(dir, null)).Code);
                Directory.Delete(dir, true);
            }
        }

        [Fact]
        public void UserNameRules()
        {
            // Surrounding spaces are trimmed, and letters with diacritics are accepted.
            Assert.Equal("Nam", WinSetup.CheckUserName("  Nam "));
            Assert.Equal("Nguyễn Văn An", WinSetup.CheckUserName("Nguyễn Văn An"));
            // Twenty characters pass while the 21-character name in the list below fails, placing
            // the limit at 20.
            Assert.Equal("12345678901234567890", WinSetup.CheckUserName("12345678901234567890"));
            // One name per rule: empty, too long, a refused character, only dots/spaces, a final dot, reserved.
            string[] bad = { "   ", "123456789012345678901", "a@b", ". .", "abc.", "guest" };
            foreach (string n in bad)
                Assert.Equal("user", Assert.Throws<WinSetupException>(() => WinSetup.CheckUserName(n)).Code);
        }

        [Fact]
        public void ArchProblemFollowsTheMachine()
        {
            string m = WinSetup.MachineArch();
            Assert.Contains(m, new[] { "amd64", "x86", "arm64" });
            Assert.Null(WinSetup.ArchProblem(new WinImage { Arch = m }, true));
            // Picks an architecture different from the machine's: arm64, unless the machine itself
            // is arm64.
            string other = m == "arm64" ? "amd64" : "arm64";
            // The message is expected to name the foreign architecture in its ArchText form.
            Assert.Contains(WinSetup.ArchText(other), WinSetup.ArchProblem(new WinImage { Arch = other }, false));
            if (m == "amd64")
            {
                // 32-bit Windows runs on a 64-bit PC, but 64-bit UEFI firmware can't start it.
                Assert.Null(WinSetup.ArchProblem(new WinImage { Arch = "x86" }, false));
                // Only the call with true refuses x86, matching the firmware case described above.
                Assert.NotNull(WinSetup.ArchProblem(new WinImage { Arch = "x86" }, true));
            }
        }

        [Fact]
        public void DriveLettersAreNormalized()
        {
            // Lower case, a missing colon, a trailing backslash and surrounding spaces all
            // normalize to E:.
            foreach (string d in new[] { "e", "E:", "e:\\", " E:\\ " })
                Assert.Equal("E:", WinSetup.NormalizeDrive(d));
            // DownloadDir normalizes the drive first and then adds the EasyWin_Tai folder at its
            // root.
            Assert.Equal(@"E:\EasyWin_Tai", WinDownload.DownloadDir("e:\\"));
            // Input that is not a drive letter is returned unchanged.
            Assert.Equal("/", WinSetup.NormalizeDrive("/"));
        }
    }
}
