using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using Xunit;

namespace EasyWin.Tests
{
    // Job 2 (a new WinPE drive) and job 10 (Uninstall gives it back), on the stand-ins' seeded disks.
    public class WinPeDriveTests
    {
        const long GB = 1024L * 1024 * 1024;
        static readonly WinProgress Quiet = (pct, msg, important) => { };

        static string CreateOnD(List<PartInfo> parts)
        {
            PartInfo d = parts.Single(p => p.Letter == "D:");
            return MainForm.CreatePartitionCore(new PrepareParams { Source = d, SizeBytes = 10 * GB, Label = "WinPE" }, Quiet);
        }

        [Fact]
        public void NewWinPeDriveListsTheDisksRecommendsOneAndCreatesIt()
        {
            using (new Stand())
            {
                List<PartInfo> parts = MainForm.ScanPartitionsFast("C:");
                Assert.Equal("FAT32", MainForm.EspFileSystem);
                Assert.Equal(new[] { "C:", "D:", "E:", "F:" }, parts.Where(p => !p.IsUnallocated).Select(p => p.Letter));
                Assert.Equal(new[] { 0, 0, 1, 1, 2 }, parts.Select(p => p.DiskNumber).OrderBy(n => n));
                PartInfo free = parts.Single(p => p.IsUnallocated);
                Assert.True(free.Usable && free.Size >= 20 * GB && free.DiskNumber == 1);
                Assert.Contains("USB", parts.Single(p => p.Letter == "F:").Reason);
                Assert.True(parts.Single(p => p.Letter == "C:").IsSystemDrive);
                Assert.All(parts.Where(p => p.FileSystem == "NTFS"), p => Assert.True(p.IsPending && p.Usable));

                var best = (PartInfo)Priv.Call(typeof(MainForm), "PickRescueSource", parts, 10 * GB, null, null, 0L, null);
                Assert.Equal("D:", best.Letter);   // SSD, không phải ổ Windows

                string drive = CreateOnD(parts);
                string[] rec = File.ReadAllLines(MainForm.PartitionFile);
                Assert.StartsWith(@"\\?\Volume{", Assert.Single(rec));
                List<PartInfo> after = MainForm.ScanPartitionsFast("C:");
                PartInfo pe = after.Single(p => p.Letter == drive);
                Assert.True(pe.Label == "WinPE" && pe.DiskNumber == 0 && pe.Size == 10 * GB);
                Assert.True(after.Single(p => p.Letter == "D:").Size <= best.Size - 10 * GB);
            }
        }

        [Fact]
        public void UninstallDeletesTheCreatedWinPeDriveAndGivesItsSpaceBack()
        {
            using (new Stand())
            {
                List<PartInfo> parts = MainForm.ScanPartitionsFast("C:");
                long dSize = parts.Single(p => p.Letter == "D:").Size;
                string drive = CreateOnD(parts);

                List<WinPePart> found = UninstallForm.FindCreatedPartitions();
                WinPePart pe = Assert.Single(found);
                Assert.True(pe.Letter + ":" == drive && pe.SourceLetter == "D" && pe.Adjacent && pe.Size == 10 * GB);

                var form = (UninstallForm)FormatterServices.GetUninitializedObject(typeof(UninstallForm));
                GC.SuppressFinalize(form);
                Priv.Set(form, "parts", found);
                var opt = new UninstallOptions { Boot = true };
                opt.Partitions.AddRange(found);
                var e = new DoWorkEventArgs(opt);
                Priv.Call(form, "Worker_DoWork", new BackgroundWorker { WorkerReportsProgress = true }, e);

                Assert.Empty((List<string>)e.Result);
                Assert.Empty(UninstallForm.FindCreatedPartitions());
                List<PartInfo> after = MainForm.ScanPartitionsFast("C:");
                Assert.DoesNotContain(after, p => p.Letter == drive);
                Assert.Equal(dSize, after.Single(p => p.Letter == "D:").Size);
                Assert.False(Directory.Exists(Path.GetDirectoryName(MainForm.PartitionFile)));
            }
        }
    }
}
