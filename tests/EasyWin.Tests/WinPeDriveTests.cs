/*
 * Drives MainForm and UninstallForm end to end inside a Stand scope. The steps are a fast
 * partition scan, the rescue-source choice, creation of a 10 GB WinPE partition taken from D:, and
 * the uninstall that gives it back. CreateOnD needs a prior scan, since it takes D: from the
 * scan's list. The uninstall test first plants traces: a recorded partition, a boot entry, a
 * shortcut, a Start menu folder and the uninstall registry key. It then checks that none of them
 * is left.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

namespace EasyWin.Tests
{
    // A new WinPE drive, and Uninstall giving it back, on the stand-ins' seeded disks.
    public class WinPeDriveTests
    {
        const long GB = 1024L * 1024 * 1024;
        static readonly WinProgress Quiet = (pct, msg, important) => { };

        static string CreateOnD(List<PartInfo> parts)
        {
            PartInfo d = parts.Single(p => p.Letter == "D:");
            // The source is the scanned D: entry. The returned string is the new partition's drive
            // letter, which later lookups compare against Letter.
            return MainForm.CreatePartitionCore(new PrepareParams { Source = d, SizeBytes = 10 * GB, Label = "WinPE" }, Quiet);
        }

        [Fact]
        public void NewWinPeDriveListsTheDisksRecommendsOneAndCreatesIt()
        {
            using (new Stand())
            {
                List<PartInfo> parts = MainForm.ScanPartitionsFast("C:");
                Assert.True(parts.Single(p => p.IsUnallocated).Usable);
                Assert.Contains("USB", parts.Single(p => p.Letter == "F:").Reason);
                Assert.True(parts.Single(p => p.Letter == "C:").IsSystemDrive);
                // The fast scan is expected to mark NTFS volumes as pending yet usable rather than
                // exclude them.
                Assert.All(parts.Where(p => p.FileSystem == "NTFS"), p => Assert.True(p.IsPending && p.Usable));

                var best = (PartInfo)Priv.Call(typeof(MainForm), "PickRescueSource", parts, 10 * GB, null, null, 0L, null);
                Assert.Equal("D:", best.Letter);   // SSD, không phải ổ Windows

                string drive = CreateOnD(parts);
                // Creation records the new volume as a single line holding its \\?\Volume{...}
                // path, which is what lets uninstall find it later.
                string[] rec = File.ReadAllLines(MainForm.PartitionFile);
                Assert.StartsWith(@"\\?\Volume{", Assert.Single(rec));
                List<PartInfo> after = MainForm.ScanPartitionsFast("C:");
                PartInfo pe = after.Single(p => p.Letter == drive);
                Assert.True(pe.Label == "WinPE" && pe.DiskNumber == 0 && pe.Size == 10 * GB);
                // D: must lose at least the 10 GB handed to the new partition.
                Assert.True(after.Single(p => p.Letter == "D:").Size <= best.Size - 10 * GB);
            }
        }

        [Fact]
        public void UninstallRemovesAppTracesBootEntriesAndTheCreatedWinPeDrive()
        {
            using (var st = new Stand())
            using (RegistryKey hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
            {
                List<PartInfo> parts = MainForm.ScanPartitionsFast("C:");
                long dSize = parts.Single(p => p.Letter == "D:").Size;
                string drive = CreateOnD(parts);
                // Copying {bootmgr} yields a new entry, and its GUID is recorded so uninstall has
                // a boot entry to delete.
                string entry = MainForm.ExtractGuid(MainForm.Bcd("/copy {bootmgr} /d \"WinPE\"", true));
                MainForm.RecordGuids(new List<string> { entry });
                string shortcut = Path.Combine(st.Dir, "EasyWin.lnk"), startMenu = Path.Combine(st.Dir, "EasyWin");
                File.WriteAllText(shortcut, "");
                Directory.CreateDirectory(startMenu);
                // The uninstall key holds the shortcut and Start menu folder paths, which is how
                // uninstall is expected to find and remove them.
                using (RegistryKey k = hklm.CreateSubKey(UninstallForm.UninstallKey))
                {
                    k.SetValue("DesktopShortcut", shortcut);
                    k.SetValue("StartMenuFolder", startMenu);
                }

                using (var f = new UninstallForm())
                {
                    f.Show();
                    // Partitions load in the background. The loop pumps messages every 50 ms for
                    // up to 200 rounds (about 10 seconds) until loadingParts turns false.
                    for (int i = 0; i < 200 && Priv.Get<bool>(f, "loadingParts"); i++) { Application.DoEvents(); Thread.Sleep(50); }
                    WinPePart pe = Assert.Single(Priv.Get<List<WinPePart>>(f, "parts"));
                    // The created partition must come from D: and sit next to it, matching the
                    // card text that offers to give it back to drive D:.
                    Assert.True(pe.Letter + ":" == drive && pe.SourceLetter == "D" && pe.Adjacent && pe.Size == 10 * GB);
                    Assert.Contains("trả lại cho ổ D:", Priv.Get<ChoiceCard>(f, "chkPart").Description);

                    // What "Gỡ cài đặt" hands its worker once confirmed, everything ticked
                    var opt = new UninstallOptions { App = true, Boot = true };
                    opt.Partitions.Add(pe);
                    var e = new DoWorkEventArgs(opt);
                    // The worker is called directly on this thread, so the checks below run after
                    // it has finished, and an empty result list is expected.
                    Priv.Call(f, "Worker_DoWork", new BackgroundWorker { WorkerReportsProgress = true }, e);
                    Assert.Empty((List<string>)e.Result);
                }

                Assert.Empty(UninstallForm.FindCreatedPartitions());
                List<PartInfo> after = MainForm.ScanPartitionsFast("C:");
                Assert.DoesNotContain(after, p => p.Letter == drive);
                // D: must return to exactly its size before creation.
                Assert.Equal(dSize, after.Single(p => p.Letter == "D:").Size);
                Assert.DoesNotContain(entry, MainForm.Bcd("/enum all /v", false));
                Assert.False(Directory.Exists(Path.GetDirectoryName(MainForm.PartitionFile)));
                Assert.Null(hklm.OpenSubKey(UninstallForm.UninstallKey));
                Assert.False(File.Exists(shortcut) || Directory.Exists(startMenu));
            }
        }
    }
}
