using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;
using Xunit;

namespace EasyWin.Tests
{
    public class WinSetupInstallTests
    {
        // What InstallToPartition and StageReinstall both do: the apps, then the answer file.
        static XmlDocument FirstBoot(WinUserSetup setup, string dir)
        {
            string answer = Path.Combine(dir, "Panther", "unattend.xml");
            // Writes the app files into EasyWinApps and the answer file under Panther.
            Priv.Call(typeof(WinSetup), "PrepareFirstBoot", setup, "amd64", Path.Combine(dir, "EasyWinApps"), answer, null, 0, 100);
            var doc = new XmlDocument();
            doc.Load(answer);
            return doc;
        }

        static string Text(XmlDocument doc, string localName)
        {
            // Elements are looked up in the unattend namespace. A missing element reads as null,
            // which the asserts use to show a section was left out.
            XmlNodeList n = doc.GetElementsByTagName(localName, "urn:schemas-microsoft-com:unattend");
            return n.Count == 0 ? null : n[0].InnerText;
        }

        [Fact]
        public void AnswerFileFollowsTheUserSetup()
        {
            using (var st = new Stand())
            {
                // A password with < and & checks escaping. Written raw, it would make Load fail.
                XmlDocument skip = FirstBoot(new WinUserSetup { UserName = "Lan", Password = "a<b&c" }, st.Dir);
                Assert.Equal("Lan", Text(skip, "Name"));
                Assert.Equal("Administrators", Text(skip, "Group"));
                Assert.Equal("a<b&c", Text(skip, "Value"));                        // password, escaped and read back
                Assert.Equal("Lan", Text(skip, "Username"));                       // AutoLogon
                // With the default setup, OOBE is skipped, device encryption is prevented, and a
                // Vietnamese locale and time zone are used.
                Assert.Equal("true", Text(skip, "HideOnlineAccountScreens"));
                Assert.Equal("true", Text(skip, "PreventDeviceEncryption"));
                Assert.Equal("SE Asia Standard Time", Text(skip, "TimeZone"));
                Assert.Equal("vi-VN", Text(skip, "UserLocale"));
                Assert.Null(Text(skip, "FirstLogonCommands"));                     // no apps
                Assert.Null(Text(skip, "ComputerName"));

                // With SkipOobe off, the account, AutoLogon and OOBE sections are dropped, but the
                // time zone is still written.
                XmlDocument oobe = FirstBoot(new WinUserSetup { SkipOobe = false, PreventDeviceEncryption = false, ComputerName = "MAY-1" }, st.Dir);
                Assert.Null(Text(oobe, "UserAccounts"));
                Assert.Null(Text(oobe, "AutoLogon"));
                Assert.Null(Text(oobe, "OOBE"));
                Assert.Null(Text(oobe, "PreventDeviceEncryption"));
                Assert.Equal("MAY-1", Text(oobe, "ComputerName"));
                Assert.Equal("SE Asia Standard Time", Text(oobe, "TimeZone"));
            }
        }

        [Fact]
        public void AppsThatDownloadAreInstalledAtFirstLogonTheOthersAreLeftOut()
        {
            using (var st = new Stand())
            {
                string www = Environment.GetEnvironmentVariable("EASYWIN_WWW"), http = Environment.GetEnvironmentVariable("EASYWIN_HTTP");
                // A 200 KB file starting with the "MZ" executable header.
                byte[] exe = new byte[200 * 1024];
                exe[0] = (byte)'M';
                exe[1] = (byte)'Z';
                File.WriteAllBytes(Path.Combine(www, "easywin-test-good.exe"), exe);
                var apps = new List<WinApp>
                {
                    new WinApp { Id = "good", Name = "Good App", Kind = WinAppKind.Exe, Args = "/S", Signed = false, ApproxBytes = exe.Length,
                                 Url = http + "/easywin-test-good.exe" },
                    new WinApp { Id = "gone", Name = "Gone App", Kind = WinAppKind.Exe, Args = "/S", Signed = false, ApproxBytes = exe.Length,
                                 Url = http + "/easywin-test-missing.exe" }
                };
                try
                {
                    XmlDocument doc = FirstBoot(new WinUserSetup { Apps = apps }, st.Dir);
                    Assert.Equal(WinApps.FirstLogonCommand, Text(doc, "CommandLine"));
                    string script = File.ReadAllText(Path.Combine(st.Dir, "EasyWinApps", "install.cmd"));
                    Assert.Contains("good.exe\" /S", script);
                    // The app whose download fails is left out of the script instead of failing
                    // the whole setup.
                    Assert.DoesNotContain("gone", script);
                    Assert.True(File.Exists(Path.Combine(st.Dir, "EasyWinApps", "good.exe")));
                    // No temporary download folders may be left behind.
                    Assert.Empty(Directory.GetDirectories(Path.GetTempPath(), WinApps.TempPrefix + "*"));
                }
                finally { File.Delete(Path.Combine(www, "easywin-test-good.exe")); }
            }
        }

        [Fact]
        public void BrokenWindowsEntriesGoCurrentAndRamdiskStay()
        {
            using (new Stand())
            {
                // G: is readable but holds no loader; H: can't be read at all (locked by BitLocker); the third one's partition is gone.
                Directory.CreateDirectory("G:\\");
                var entries = new Dictionary<string, string>();
                foreach (string dev in new[] { "partition=G:", "partition=H:", "unknown" })
                {
                    string id = entries[dev] = MainForm.ExtractGuid(MainForm.Bcd("/create /d \"Windows 10\" /application osloader", true));
                    foreach (string e in new[] { "device " + dev, "osdevice " + dev, "path \\Windows\\system32\\winload.efi" })
                        MainForm.Bcd("/set " + id + " " + e, true);
                }
                string pe = MainForm.ExtractGuid(MainForm.Bcd("/create /d \"WinPE\" /application osloader", true));
                // A ramdisk entry pointing at G: must survive even though G: holds no loader.
                MainForm.Bcd("/set " + pe + " device \"ramdisk=[G:]\\SSTR\\pe.wim,{7619dcc8-fafe-11d9-b411-000476eba25f}\"", true);
                MainForm.Bcd("/set " + pe + " path \\windows\\system32\\boot\\winload.efi", true);

                // Two entries go: the one on G: and the one with an unknown device. H: stays,
                // since an unreadable volume can't show its loader is missing.
                Assert.Equal(2, WinSetup.CleanBrokenWindowsEntries());
                string all = MainForm.Bcd("/enum all /v", false);
                Assert.DoesNotContain(entries["partition=G:"], all);
                Assert.DoesNotContain(entries["unknown"], all);
                Assert.Contains(entries["partition=H:"], all);
                Assert.Contains(pe, all);
                // Exactly one {current} entry remains.
                Assert.Single(MainForm.EnumBcd("/enum {current}"));
            }
        }

        [Fact]
        public void InstallRefusesTheRunningSystemDrive()
        {
            // "c" without a colon is still taken as the running system drive, and the message
            // names it as C:.
            var e = Assert.Throws<WinSetupException>(() => WinSetup.InstallToPartition(new WinInstallPlan { TargetDrive = "c" }, null));
            Assert.Contains("C:", e.Message);
        }
    }
}
