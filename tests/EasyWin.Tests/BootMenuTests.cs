using System;
using System.Collections.Generic;
using Xunit;

namespace EasyWin.Tests
{
    // Job 5: cleaning WinPE entries out of the boot menu, on the stand-in boot store.
    public class BootMenuTests
    {
        static readonly Type MF = typeof(MainForm);

        // Như ConfigureDualBoot: thiết bị ramdisk + loader WinPE của ổ drive
        static string AddWinPe(string drive, string name)
        {
            string dev = MainForm.ExtractGuid(MainForm.Bcd("/create /device", true));
            MainForm.Bcd("/set " + dev + " ramdisksdidevice partition=" + drive, true);
            MainForm.Bcd("/set " + dev + " ramdisksdipath \"\\SSTR\\boot.sdi\"", true);
            string os = MainForm.ExtractGuid(MainForm.Bcd("/create /application osloader /d \"" + name + "\"", true));
            string ramdisk = "\"ramdisk=[" + drive + "]\\SSTR\\strelec11x64Eng.wim," + dev + "\"";
            MainForm.Bcd("/set " + os + " device " + ramdisk, true);
            MainForm.Bcd("/set " + os + " osdevice " + ramdisk, true);
            MainForm.Bcd("/set " + os + " winpe Yes", true);
            MainForm.Bcd("/displayorder " + os + " /addlast", true);
            return dev;
        }

        static List<MainForm.BcdBlock> Menu() { return (List<MainForm.BcdBlock>)Priv.Call(MF, "FindMenuEntries"); }

        static bool InStore(string id) { return MainForm.Bcd("/enum all /v", false).Contains(id); }

        [Fact]
        public void CleaningTheBootMenuRemovesOnlyWinPeEntries()
        {
            using (new Stand())
            {
                string devE = AddWinPe("E:", "WinPE E");
                string devG = AddWinPe("G:", "WinPE G");
                List<MainForm.BcdBlock> loaders = MainForm.EnumBcd("/enum osloader");
                Assert.Equal(4, loaders.Count);   // Windows 11, WinRE, hai mục WinPE
                Assert.All(loaders, b => Assert.Matches(@"^\{[0-9a-f-]{36}\}$", b.Id));
                Assert.Equal(2, Menu().Count);
                Assert.True(MainForm.IsWellKnownId("{bootmgr}") && MainForm.IsWellKnownId("{9DEA862C-5CDD-4E70-ACC1-F32B344D4795}"));
                Assert.False(MainForm.IsWellKnownId(devE));

                Assert.Equal(1, MainForm.RemoveRamdiskEntries("E:"));
                Assert.Contains("WinPE G", Assert.Single(Menu()).Text);
                Assert.False(InStore(devE));
                Assert.True(InStore(devG));

                string orphan = MainForm.ExtractGuid(MainForm.Bcd("/create /device", true));
                MainForm.Bcd("/set " + orphan + " ramdisksdipath \\boot\\boot.sdi", true);
                Assert.Equal(1, MainForm.RemoveRamdiskEntries(null));
                Assert.Equal(1, (int)Priv.Call(MF, "RemoveOrphanRamdiskDevices"));
                Assert.Empty(Menu());
                Assert.False(InStore(devG) || InStore(orphan));
                Assert.Equal(2, MainForm.EnumBcd("/enum osloader").Count);   // Windows 11 và WinRE còn nguyên
                Assert.Contains("Windows Recovery", MainForm.Bcd("/enum device", false));
            }
        }
    }
}
