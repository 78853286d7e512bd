/*
 * Calls MainForm's private install and cleanup routines through Priv inside a Stand, which gives
 * each test a fresh temp folder and points the state environment variables at files in it. Each
 * test then reads the boot store back with Bcd and EnumBcd to check the result. InstallDualBoot
 * writes empty boot.sdi and wim files and runs the install worker with SkipCopy set. Menu lists
 * the WinPE entries, and Device pulls the ramdisk device GUID out of one. The second test depends
 * on its order of steps: removal by drive first, then removal of all entries, then the sweep of
 * unreferenced devices.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Xunit;

namespace EasyWin.Tests
{
    // The WinPE drive in the dual-boot menu, and cleaning WinPE entries out of the boot menu,
    // on the stand-in boot store.
    public class BootMenuTests
    {
        /// <summary>
        /// Passed to Priv.Call as a Type, so MainForm's static members are invoked with a null
        /// instance.
        /// </summary>
        static readonly Type MF = typeof(MainForm);

        // The install worker on a drive that already holds WinPE: only the boot menu is configured.
        // No drive letters here: "E:\SSTR\boot.sdi" is a file of that name in the current folder.
        static void InstallDualBoot(MainForm f, string drive, string name)
        {
            // Both paths must exist before the worker runs, and empty files are enough here; "E:"
            // is only part of a file name in the current folder.
            foreach (string file in new[] { @"\SSTR\boot.sdi", @"\SSTR\strelec11x64Eng.wim" }) File.WriteAllText(drive + file, "");
            // TimeoutSeconds 7 is the value the first test later expects as the timeout in the
            // {bootmgr} entry.
            var p = new InstallParams
            {
                TargetDrive = drive, TargetRoot = drive + "\\", SkipCopy = true, BootName = name, TimeoutSeconds = 7,
                SelectedWim = new WimItem { RelativePath = @"\SSTR\strelec11x64Eng.wim" }
            };
            // The progress callback discards every report; the cast gives the lambda the
            // WinProgress type, so Priv.Call gets a two-argument array to match against the
            // private method.
            Priv.Call(f, "RunWinPeInstall", p, (WinProgress)((pct, msg, important) => { }));
        }

        static List<MainForm.BcdBlock> Menu() { return (List<MainForm.BcdBlock>)Priv.Call(MF, "FindMenuEntries"); }

        /// <summary>
        /// A plain substring test over the whole verbose listing, so any mention of the id counts,
        /// not only its own entry.
        /// </summary>
        static bool InStore(string id) { return MainForm.Bcd("/enum all /v", false).Contains(id); }

        /// <summary>
        /// Takes the text from the first ".wim," onward, so the GUID found is the one after the wim
        /// path, as in ramdisk=[E:]\SSTR\x.wim,{guid}; Substring throws if the text has no ".wim,".
        /// </summary>
        static string Device(MainForm.BcdBlock loader) { return MainForm.ExtractGuid(loader.Text.Substring(loader.Text.IndexOf(".wim,"))); }

        [Fact]
        public void DualBootAddsOneMenuEntryPerDrive()
        {
            using (new Stand())
            using (var f = new MainForm())
            {
                InstallDualBoot(f, "E:", "WinPE Strelec");
                InstallDualBoot(f, "E:", "WinPE Strelec");   // cài lại: mục cũ của ổ được thay, không nhân đôi
                // After two installs on E:, Single fails if the second install added a new entry
                // instead of replacing the old one.
                MainForm.BcdBlock entry = Assert.Single(Menu());
                Assert.Contains(@"ramdisk=[E:]\SSTR\strelec11x64Eng.wim", entry.Text);
                Assert.Equal("WinPE Strelec", (string)Priv.Call(MF, "BcdDescription", entry));
                // The bootmgr entry must both list the loader's id and carry the timeout from
                // InstallParams.
                string bootmgr = MainForm.EnumBcd("/enum {bootmgr}")[0].Text;
                Assert.Contains(entry.Id, bootmgr);
                Assert.Matches(@"timeout\s+7", bootmgr);
                // The state file must hold both the loader id and its ramdisk device id, one per
                // line.
                string[] recorded = File.ReadAllLines(MainForm.StateFile);   // cho Gỡ cài đặt
                Assert.Contains(entry.Id, recorded);
                Assert.Contains(Device(entry), recorded);
            }
        }

        [Fact]
        public void CleaningTheBootMenuRemovesOnlyWinPeEntries()
        {
            using (new Stand())
            using (var f = new MainForm())
            {
                InstallDualBoot(f, "E:", "WinPE E");
                InstallDualBoot(f, "G:", "WinPE G");
                List<MainForm.BcdBlock> loaders = MainForm.EnumBcd("/enum osloader");
                Assert.Equal(4, loaders.Count);   // Windows 11, WinRE, hai mục WinPE
                // Every loader id must be a braced 36-character GUID rather than an alias.
                Assert.All(loaders, b => Assert.Matches(@"^\{[0-9a-f-]{36}\}$", b.Id));
                List<MainForm.BcdBlock> menu = Menu();
                Assert.Equal(2, menu.Count);
                string devE = Device(menu[0]), devG = Device(menu[1]);
                // IsWellKnownId must accept both the alias form and this literal GUID, yet reject
                // the device id of a drive's WinPE entry.
                Assert.True(MainForm.IsWellKnownId("{bootmgr}") && MainForm.IsWellKnownId("{9DEA862C-5CDD-4E70-ACC1-F32B344D4795}"));
                Assert.False(MainForm.IsWellKnownId(devE));

                // Removing for E: must count exactly one entry and take E's device with it, while
                // G's loader and device stay.
                Assert.Equal(1, MainForm.RemoveRamdiskEntries("E:"));
                Assert.Contains("WinPE G", Assert.Single(Menu()).Text);
                Assert.False(InStore(devE));
                Assert.True(InStore(devG));

                // Creates a ramdisk-style device that no loader references;
                // RemoveRamdiskEntries(null) must not count it, and the sweep that follows must
                // remove it.
                string orphan = MainForm.ExtractGuid(MainForm.Bcd("/create /device", true));
                MainForm.Bcd("/set " + orphan + " ramdisksdipath \"\\boot\\boot.sdi\"", true);
                // With null, every remaining WinPE loader goes, which here is only G's, so the
                // count is 1.
                Assert.Equal(1, MainForm.RemoveRamdiskEntries(null));
                Assert.Equal(1, (int)Priv.Call(MF, "RemoveOrphanRamdiskDevices"));
                Assert.Empty(Menu());
                Assert.False(InStore(devG) || InStore(orphan));
                Assert.Equal(2, MainForm.EnumBcd("/enum osloader").Count);   // Windows 11 và WinRE còn nguyên
                // WinRE's device entry must also survive the sweep of unreferenced devices.
                Assert.Contains("Windows Recovery", MainForm.Bcd("/enum device", false));
            }
        }
    }
}
