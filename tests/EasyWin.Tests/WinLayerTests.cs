/*
 * Checks, through MainForm's private members, three things: when a volume is judged fit to give
 * space to a new partition, which volume is picked as the rescue source, and how a folder copy
 * plan is built and run. Vol builds one baseline volume that passes every check, changes a single
 * field and runs Evaluate on it, so each assertion isolates one rule. The copy test works in its
 * own temp tree and deletes it in finally.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using Xunit;

namespace EasyWin.Tests
{
    public class WinLayerTests
    {
        const long GB = 1024L * 1024 * 1024;
        static readonly Type MF = typeof(MainForm);

        static PartInfo Vol(string letter, Action<PartInfo> set)
        {
            // Baseline volume: 200 GB NTFS on a SATA SSD, with 100 GB free, a 20 GB minimum and
            // three primary partitions. It passes every rule, so the one field a case changes is
            // what produces the Reason.
            var p = new PartInfo { Letter = letter, Size = 200 * GB, Free = 100 * GB, SizeMin = 20 * GB, FileSystem = "NTFS",
                PartitionStyle = "GPT", BusType = "SATA", MediaType = "SSD", PrimaryCount = 3 };
            set(p);
            // Evaluate is reached by its name as a string, so renaming it in MainForm fails these
            // tests only when they run.
            Priv.Call(MF, "Evaluate", p);
            return p;
        }

        [Fact]
        public void EvaluateGivesTheReasonAVolumeCannotBeUsed()
        {
            Assert.Contains("USB", Vol("F:", p => p.BusType = "USB").Reason);
            Assert.Contains("USB", Vol(null, p => { p.IsUnallocated = true; p.BusType = "USB"; }).Reason);
            Assert.Contains("NTFS", Vol("F:", p => p.FileSystem = "FAT32").Reason);
            // A SizeMin of -1 is expected to give the "Windows does not allow" reason. A SizeMin
            // of -2, below, instead marks the minimum as still being computed.
            Assert.Contains("Windows không cho phép", Vol("D:", p => p.SizeMin = -1).Reason);
            Assert.Contains("4 phân vùng chính", Vol("D:", p => { p.PartitionStyle = "MBR"; p.PrimaryCount = 4; }).Reason);
            Assert.Contains("4 phân vùng chính", Vol(null, p => { p.IsUnallocated = true; p.PartitionStyle = "MBR"; p.PrimaryCount = 4; }).Reason);
            Assert.Contains("không đủ dung lượng", Vol("D:", p => p.Free = 5 * GB).Reason);
            // C: keeps a reserve, so 23 GB free minus the 20 GB held back leaves about 3 GB, short
            // of what is needed.
            Assert.Contains("không đủ dung lượng", Vol("C:", p => { p.IsSystemDrive = true; p.Free = 23 * GB; }).Reason);   // C: giữ lại 20 GB
            // Free space is ample here, but a 197 GB minimum on a 200 GB volume leaves only 3 GB
            // that can be shrunk off.
            Assert.Contains("không đủ dung lượng", Vol("D:", p => p.SizeMin = 197 * GB).Reason);

            PartInfo pending = Vol("D:", p => p.SizeMin = -2);
            Assert.True(pending.Usable);
            Assert.Contains("đang tính", pending.DisplayText);
            // The 190 GB of free space is not the limit here. The expected 179 GB follows the
            // shrink bound: size minus minimum, less a half-gigabyte margin.
            Assert.Equal(179 * GB, Vol("D:", p => { p.Free = 190 * GB; p.SizeMin = 20 * GB + GB / 2; }).Available);   // 200 - 20,5 - 0,5
        }

        [Fact]
        public void RescueSourcePrefersFreeSpaceThenHddThenOtherWindowsThenSystemDrive()
        {
            var parts = new List<PartInfo>
            {
                Vol("C:", p => p.IsSystemDrive = true),
                Vol("W:", p => p.HasOtherWindows = true),
                Vol("H:", p => p.MediaType = "HDD"),
                Vol(null, p => { p.IsUnallocated = true; p.DiskNumber = 1; })
            };
            // Each pass takes the current best and removes it, so the next pass checks the
            // runner-up. The expected order is unallocated space, then the HDD, then the volume
            // with another Windows, then the system drive.
            foreach (string expected in new[] { null, "H:", "W:", "C:" })
            {
                var best = (PartInfo)Priv.Call(MF, "PickRescueSource", parts, 10 * GB, null, null, 0L, null);
                Assert.Equal(expected, best.Letter);
                Assert.Equal(expected == null, best.IsUnallocated);
                parts.Remove(best);
            }
            // A 500 GB request exceeds the 200 GB volume, so no source is expected.
            Assert.Null(Priv.Call(MF, "PickRescueSource", new List<PartInfo> { Vol("D:", p => { }) }, 500 * GB, null, null, 0L, null));
        }

        [Fact]
        public void CopyPlanSkipsSameSizeFilesAndCountsOnlyTheExtraBytes()
        {
            string dir = Path.Combine(Path.GetTempPath(), "easywin-copy-" + Guid.NewGuid().ToString("N"));
            string src = Path.Combine(dir, "src"), dst = Path.Combine(dir, "dst");
            try
            {
                Write(Path.Combine(src, "a.txt"), 10, 1);
                Write(Path.Combine(src, "SSTR", "big.wim"), 100, 2);
                Write(Path.Combine(src, "new", "c.txt"), 5, 3);
                // Recycle bin and System Volume Information content must stay out of the plan, so
                // neither is among the two counted items.
                Write(Path.Combine(src, "$RECYCLE.BIN", "x"), 7, 4);
                Write(Path.Combine(src, "System Volume Information", "y"), 7, 4);
                Write(Path.Combine(dst, "a.txt"), 10, 9);            // cùng kích thước: bỏ qua
                Write(Path.Combine(dst, "SSTR", "big.wim"), 40, 9);  // bị thay: chỉ cần thêm 60

                // Expected figures: a.txt matches in size and is skipped. big.wim (100) and c.txt
                // (5) make 105 bytes to copy. Since big.wim replaces a 40-byte file, the extra
                // space needed is 60 + 5 = 65.
                object plan = Priv.Call(MF, "BuildCopyPlan", src, dst);
                Assert.Equal(1, Priv.Get<int>(plan, "SkippedCount"));
                Assert.Equal(2, Priv.Get<IList>(plan, "Items").Count);
                Assert.Equal(105L, Priv.Get<long>(plan, "CopyBytes"));
                Assert.Equal(65L, Priv.Get<long>(plan, "ExtraBytesNeeded"));

                var pcts = new List<int>();
                WinProgress bg = (pct, msg, important) => pcts.Add(pct);
                Priv.Call(MF, "ExecuteCopyPlan", plan, bg, 15, 80);
                Assert.Equal(File.ReadAllBytes(Path.Combine(src, "SSTR", "big.wim")), File.ReadAllBytes(Path.Combine(dst, "SSTR", "big.wim")));
                Assert.Equal(File.ReadAllBytes(Path.Combine(src, "new", "c.txt")), File.ReadAllBytes(Path.Combine(dst, "new", "c.txt")));
                // a.txt keeps its first byte 9 from the destination fill, which shows the skipped
                // file was not overwritten.
                Assert.Equal(9, File.ReadAllBytes(Path.Combine(dst, "a.txt"))[0]);
                Assert.False(Directory.Exists(Path.Combine(dst, "$RECYCLE.BIN")));
                Assert.Equal(80, pcts[pcts.Count - 1]);
                // Progress is mapped into the 15–80 window passed in and ends at its top.
                Assert.All(pcts, p => Assert.InRange(p, 15, 80));
            }
            finally { Directory.Delete(dir, true); }
        }

        /// <summary>
        /// Byte i is filled with fill + i, wrapping past 255, so source and destination files of
        /// equal length still differ in content.
        /// </summary>
        static void Write(string path, int length, byte fill)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            var b = new byte[length];
            for (int i = 0; i < length; i++) b[i] = (byte)(fill + i);
            File.WriteAllBytes(path, b);
        }
    }
}
