/*
 * Exercises WinSetup's staged reinstall job: writing a job to a staging drive, reading it back,
 * arming a one-time boot and cancelling. It also covers borrowing space from C: for staging and
 * the text of the batch script that applies the image. Job state lives in the folder JobDir
 * returns, so ReadJob reflects whatever result and log files are placed there. CancelReinstall is
 * expected to remove both that folder and the recorded boot entry.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;

namespace EasyWin.Tests
{
    public class WinSetupReinstallTests
    {
        [Fact]
        public void StagedJobIsFoundArmedAndCancelled()
        {
            using (new Stand())
            {
                var plan = new WinReinstallPlan { StagingDrive = "E:", TargetDrive = "C:", JobId = "job1" };
                string dir = WinSetup.JobDir("E:");
                Directory.CreateDirectory(dir);
                WinSetup.WriteJob(dir, plan);
                string entry = MainForm.ExtractGuid(MainForm.Bcd("/create /d \"EasyWin\" /application osloader", true));
                // Recording the entry's GUID in the job folder ties this boot entry to the job for
                // arming and cancelling.
                WinSetup.AddRecord(dir, "Entry", entry);

                WinStagedJob job = WinSetup.ReadJob("E:");
                Assert.Equal("job1", job.JobId);
                Assert.Null(job.Result);
                // A freshly written job has no result and is neither armed nor in use.
                Assert.False(job.Armed || job.InUse);

                WinSetup.ArmReboot(plan, null);
                Assert.Contains(entry, MainForm.EnumBcd("/enum {bootmgr}")[0].Text);   // bootsequence
                // The trailing space and line break are expected to be trimmed, leaving Result as
                // SAFE.
                File.WriteAllText(Path.Combine(dir, WinSetup.ResultFile), "SAFE \r\n");
                File.WriteAllText(Path.Combine(dir, WinSetup.LogFile), "[1/1/2025 10:00] Dung lai\r\n");
                job = WinSetup.ReadJob("E:");
                Assert.True(job.Armed);
                Assert.Equal("SAFE", job.Result);
                Assert.Contains("Dung lai", job.LogText);

                WinSetup.CancelReinstall("E:", null);
                Assert.False(Directory.Exists(dir));
                Assert.DoesNotContain(entry, MainForm.Bcd("/enum all /v", false));
            }
        }

        /// <summary>
        /// Returns 0 when the letter is not found, which lets tests check that a partition has
        /// gone.
        /// </summary>
        static long SizeOf(string letter)
        {
            PartInfo p = MainForm.ScanPartitionsFast("C:").Find(x => x.Letter == letter);
            return p == null ? 0 : p.Size;
        }

        [Fact]
        public void SpaceBorrowedFromCIsRecordedAndGivenBackOnCancel()
        {
            using (new Stand())
            {
                long c = SizeOf("C:");
                // 16L << 30 is 16 × 2^30 bytes, or 16 GiB, taken from C:. The returned letter
                // names the new staging partition.
                string s = WinSetup.CreateTempStagePartition("C:", 16L << 30, null);
                Assert.Equal(16L << 30, SizeOf(s));
                Assert.True(SizeOf("C:") <= c - (16L << 30));
                Assert.NotNull(WinSetup.ReadJob(s));          // found at the next start even if the app stops here

                WinSetup.CancelReinstall(s, null);
                Assert.Equal(0, SizeOf(s));
                // Cancelling must return C: to exactly its earlier size.
                Assert.Equal(c, SizeOf("C:"));
            }
        }

        [Fact]
        public void PromoteScriptChecksBeforeFormattingAndFollowsThePlan()
        {
            var plan = new WinReinstallPlan { JobId = "job1", Image = new WinImage { Index = 6 }, KeepDrivers = false };
            string plain = WinSetup.BuildPromoteScript(plan, "install.esd", "{e}", "{d}");
            // The last jump to :safe must come before the first format command, so every check
            // that can abort runs before anything is erased.
            Assert.True(plain.LastIndexOf("goto :safe") < plain.IndexOf("format fs=ntfs"));
            Assert.Contains("dism /Get-ImageInfo /ImageFile:\"%F%\\install.esd\" /Index:6", plain);
            Assert.DoesNotContain("/Add-Driver", plain);
            // Without KeepDrivers or AutoStageFrom, the script has no driver step and deletes no
            // volume.
            Assert.DoesNotContain("delete volume", plain);
            // Every character of the script must be ASCII.
            Assert.True(plain.All(c => c < 128));

            plan.KeepDrivers = true;
            plan.AutoStageFrom = "C:";
            string full = WinSetup.BuildPromoteScript(plan, "install.swm", "{e}", "{d}");
            Assert.Contains("/SWMFile:\"%F%\\install*.swm\"", full);
            Assert.True(full.IndexOf("/Apply-Image") < full.IndexOf("/Add-Driver"));
            // With AutoStageFrom set, the staging volume is deleted only after bcdboot has written
            // the boot files. The {e} entry passed in is then deleted with /f.
            Assert.True(full.IndexOf("bcdboot") < full.IndexOf("delete volume"));
            Assert.Contains("bcdedit /delete {e} /f", full);
        }

        // A split image whose first part is install1.swm: every part is staged and DISM is given all of them.
        [Fact]
        public void SplitImageWithNumberedFirstPartKeepsEveryPart()
        {
            using (var st = new Stand())
            {
                foreach (string n in new[] { "install1.swm", "install2.swm", "install3.swm" })
                    File.WriteAllText(Path.Combine(st.Dir, n), "part");
                var src = new WinSource { ImagePath = Path.Combine(st.Dir, "install1.swm"), IsSplit = true };
                Assert.Equal(new[] { "install1.swm", "install2.swm", "install3.swm" }, src.ImageFiles().Select(Path.GetFileName));
                // Three parts of four bytes each give 12 bytes.
                Assert.Equal(12, src.ImageFilesBytes());
                var plan = new WinReinstallPlan { JobId = "job1", Image = new WinImage { Index = 1 } };
                // Even when given install1.swm, DISM receives the install*.swm pattern so that
                // every part is applied.
                Assert.Contains("/SWMFile:\"%F%\\install*.swm\"", WinSetup.BuildPromoteScript(plan, "install1.swm", "{e}", "{d}"));
            }
        }
    }
}
