/*
 * Reads ZIP archives straight from a seekable stream, including WinZip AES entries.
 * ReadCentralDirectory finds the end-of-central-directory record, and the ZIP64 record when the
 * 32-bit fields are saturated, then parses each central header into an Entry; the three public
 * methods choose entries from that list. Extract reads the local header and checks the AES
 * password when present. It then wraps the data in LimitedStream or AesCtrStream, inflates Deflate
 * or copies Stored data, and verifies size, HMAC and CRC. Every step moves the shared stream
 * position by seeking, so one stream cannot serve two calls at once.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.IO.Compression;

namespace EasyWin
{
    // Đọc tệp ZIP, hỗ trợ mã hoá WinZip AES.
    internal static class ZipAes
    {
        // Thu tệp có đuôi suffix bên trong zip (bỏ qua mục là thư mục).
        public static void ExtractFirst(string zipFile, string suffix, string password,
                                        string outFile, Action<long, long> progress)
        {
            // The first matching entry in central directory order wins. Names ending in "/" are
            // skipped, so a suffix of "/" never matches.
            using (FileStream fs = new FileStream(zipFile, FileMode.Open, FileAccess.Read, FileShare.Read, 1 << 20))
            {
                List<Entry> entries = ReadCentralDirectory(fs);
                Entry pick = null;
                foreach (Entry e in entries)
                {
                    if (e.Name.EndsWith(suffix, StringComparison.OrdinalIgnoreCase) && !e.Name.EndsWith("/"))
                    { pick = e; break; }
                }
                if (pick == null) throw new InvalidDataException("trong tệp zip không có tệp " + suffix);
                // FileMode.Create truncates an existing outFile, and a partly written file stays
                // behind if extraction throws.
                using (FileStream outFs = new FileStream(outFile, FileMode.Create, FileAccess.Write, FileShare.None, 1 << 22))
                    Extract(fs, pick, password, outFs, progress);
            }
        }

        // Thu một tệp có tên chính xác vào luồng output.
        public static void ExtractNamed(Stream zip, string name, string password, Stream output)
        {
            // The name comparison is ordinal and case-sensitive, unlike ExtractFirst, and no
            // progress is reported.
            foreach (Entry e in ReadCentralDirectory(zip))
            {
                if (e.Name == name) { Extract(zip, e, password, output, null); return; }
            }
            throw new InvalidDataException("không có tệp " + name);
        }

        // Danh sách tên (tên | dung lượng | phương pháp) phục vụ báo lỗi khi tệp lạ.
        public static List<string> ListNames(Stream zip)
        {
            List<string> r = new List<string>();
            // USize already holds any ZIP64 value, and Method shows 99 for AES entries rather than
            // the inner compression method.
            foreach (Entry e in ReadCentralDirectory(zip))
                r.Add(e.Name + " | " + e.USize + " | m" + e.Method);
            return r;
        }

        // ------------------------------------------------------------------

        private class Entry
        {
            /// <summary>
            /// Values copied from one central header. For AES entries, CSize includes the salt, the
            /// check bytes and the MAC.
            /// </summary>
            public string Name;
            public int Method;
            public int Flags;
            public uint Crc;
            public long CSize;
            public long USize;
            public long LocalOffset;
        }

        // Lấy một khối dữ liệu tại một vị trí tuyệt đối.
        private static byte[] ReadAt(Stream s, long pos, int count)
        {
            byte[] b = new byte[count];
            s.Seek(pos, SeekOrigin.Begin);
            int off = 0;
            // Loops because Stream.Read may return fewer bytes than asked; a zero read before
            // count is reached means the archive ends early. This leaves the position at pos +
            // count.
            while (off < count)
            {
                int n = s.Read(b, off, count - off);
                if (n <= 0) throw new InvalidDataException("tệp zip bị cụt");
                off += n;
            }
            return b;
        }

        // Đọc danh mục trung tâm (central directory).
        private static List<Entry> ReadCentralDirectory(Stream s)
        {
            long len = s.Length;
            // EOCD nằm ở cuối tệp; quét ngược tìm chữ ký.
            int tail = (int)Math.Min(len, 66000L);
            // The EOCD record is 22 bytes plus a comment of at most 65535 bytes, so the last 66000
            // bytes, or the whole file if smaller, cover it.
            byte[] tailB = ReadAt(s, len - tail, tail);
            int eocd = -1;
            // Starting at length − 22 keeps the fixed 22-byte record inside the buffer. The first
            // hit found from the end is taken.
            for (int i = tailB.Length - 22; i >= 0; i--)
            {
                if (tailB[i] == 0x50 && tailB[i + 1] == 0x4B && tailB[i + 2] == 0x05 && tailB[i + 3] == 0x06)
                { eocd = i; break; }
            }
            if (eocd < 0) throw new InvalidDataException("không phải tệp zip");
            // EOCD offsets 10, 12 and 16 hold the total entry count, the central directory size
            // and its offset.
            long count = BitConverter.ToUInt16(tailB, eocd + 10);
            long cdSize = BitConverter.ToUInt32(tailB, eocd + 12);
            long cdOff = BitConverter.ToUInt32(tailB, eocd + 16);
            // A field at its 16- or 32-bit maximum marks ZIP64, and then all three values are
            // reread as 64-bit.
            if (cdOff == 0xFFFFFFFFL || cdSize == 0xFFFFFFFFL || count == 0xFFFF)
            {
                // ZIP64: tìm EOCD64 locator ngay trước EOCD.
                int loc = eocd - 20;
                // The 20-byte ZIP64 locator must sit in the tail buffer just before the EOCD. Its
                // offset 8 gives the absolute position of the ZIP64 record, whose offsets 32, 40
                // and 48 hold the count, size and offset.
                if (loc < 0 || BitConverter.ToUInt32(tailB, loc) != 0x07064b50)
                    throw new InvalidDataException("thiếu thông tin ZIP64");
                long d64 = BitConverter.ToInt64(tailB, loc + 8);
                byte[] l64 = ReadAt(s, d64, 56);
                if (BitConverter.ToUInt32(l64, 0) != 0x06064b50)
                    throw new InvalidDataException("thông tin ZIP64 hỏng");
                count = BitConverter.ToInt64(l64, 32);
                cdSize = BitConverter.ToInt64(l64, 40);
                cdOff = BitConverter.ToInt64(l64, 48);
            }
            // The 64 MiB cap keeps the int cast and the single buffer bounded.
            if (cdSize > (64 << 20)) throw new InvalidDataException("danh mục zip quá lớn");
            byte[] cd = ReadAt(s, cdOff, (int)cdSize);
            List<Entry> list = new List<Entry>();
            int pos = 0;
            // Stops after count entries or once fewer than 46 bytes (one fixed header) remain, so
            // an inflated count yields a shorter list.
            for (long n = 0; n < count && pos + 46 <= cd.Length; n++)
            {
                if (BitConverter.ToUInt32(cd, pos) != 0x02014b50) throw new InvalidDataException("danh mục zip hỏng");
                Entry e = new Entry();
                // Fixed header offsets: 8 flags, 10 method, 16 CRC, 20 and 24 compressed and
                // uncompressed size, 28–32 the name, extra and comment lengths, and 42 the local
                // header offset.
                e.Flags = BitConverter.ToUInt16(cd, pos + 8);
                e.Method = BitConverter.ToUInt16(cd, pos + 10);
                e.Crc = BitConverter.ToUInt32(cd, pos + 16);
                e.CSize = BitConverter.ToUInt32(cd, pos + 20);
                e.USize = BitConverter.ToUInt32(cd, pos + 24);
                int nameLen = BitConverter.ToUInt16(cd, pos + 28);
                int extraLen = BitConverter.ToUInt16(cd, pos + 30);
                int commentLen = BitConverter.ToUInt16(cd, pos + 32);
                e.LocalOffset = BitConverter.ToUInt32(cd, pos + 42);
                // Tên tệp: UTF-8 nếu cờ 0x800, còn không là CP437.
                Encoding enc = (e.Flags & 0x800) != 0 ? Encoding.UTF8 : Encoding.GetEncoding(437);
                e.Name = enc.GetString(cd, pos + 46, nameLen);
                // Trường mở rộng: ZIP64 sizes/offset, AES (0x9901).
                int ep = pos + 46 + nameLen, em = ep + extraLen;
                // Walks the extra area as id/size records, stopping when fewer than 4 bytes
                // remain.
                while (ep + 4 <= em)
                {
                    int id = BitConverter.ToUInt16(cd, ep);
                    int sz = BitConverter.ToUInt16(cd, ep + 2);
                    int p = ep + 4;
                    if (id == 0x0001)
                    {
                        // The ZIP64 field lists only saturated values, in the order uncompressed
                        // size, compressed size, local offset. p therefore advances only past
                        // values actually used; if only the offset is saturated, it is read at the
                        // field's start.
                        if (e.USize == 0xFFFFFFFFL && p + 8 <= ep + 4 + sz) { e.USize = BitConverter.ToInt64(cd, p); p += 8; }
                        if (e.CSize == 0xFFFFFFFFL && p + 8 <= ep + 4 + sz) { e.CSize = BitConverter.ToInt64(cd, p); p += 8; }
                        if (e.LocalOffset == 0xFFFFFFFFL && p + 8 <= ep + 4 + sz) { e.LocalOffset = BitConverter.ToInt64(cd, p); p += 8; }
                    }
                    else if (id == 0x9901 && sz >= 7)
                    {
                        // The real compression method comes later, from the local copy of this
                        // field in Extract.
                        e.Method = 99; // AES
                    }
                    ep += 4 + sz;
                }
                list.Add(e);
                // The next header follows this one's name, extra field and comment.
                pos += 46 + nameLen + extraLen + commentLen;
            }
            return list;
        }

        private static void Extract(Stream s, Entry e, string password, Stream output, Action<long, long> progress)
        {
            // The local header is 30 bytes. Its own name and extra lengths at 26 and 28 may differ
            // from the central ones, so the data start is computed from them.
            byte[] lh = ReadAt(s, e.LocalOffset, 30);
            if (BitConverter.ToUInt32(lh, 0) != 0x04034b50) throw new InvalidDataException("tệp zip hỏng (local header)");
            int lnLen = BitConverter.ToUInt16(lh, 26);
            int leLen = BitConverter.ToUInt16(lh, 28);
            byte[] lex = ReadAt(s, e.LocalOffset + 30 + lnLen, leLen);
            long dataStart = e.LocalOffset + 30 + lnLen + leLen;

            int method = e.Method;
            int strength = 0, aeVer = 0;
            if (method == 99)
            {
                // In the local 0x9901 field, offset 4 gives the AE version, offset 8 the strength
                // and offset 9 the real method; a later duplicate field overwrites an earlier one.
                for (int p = 0; p + 4 <= lex.Length; )
                {
                    int id = BitConverter.ToUInt16(lex, p);
                    int sz = BitConverter.ToUInt16(lex, p + 2);
                    if (id == 0x9901 && sz >= 7)
                    {
                        aeVer = BitConverter.ToUInt16(lex, p + 4);
                        strength = lex[p + 8];
                        method = BitConverter.ToUInt16(lex, p + 9);
                    }
                    p += 4 + sz;
                }
                // A strength outside 1..3 is rejected, including 0 when no AES field was found.
                if (strength < 1 || strength > 3)
                    throw new InvalidDataException("kiểu mã hoá zip không hỗ trợ");
            }
            else if ((e.Flags & 0x1) != 0)
                throw new InvalidDataException("kiểu mã hoá zip không hỗ trợ (chỉ hỗ trợ AES)");
            // Checked after any AES method has been replaced by the inner one, so only Stored (0)
            // or Deflate (8) pass.
            if (method != 8 && method != 0)
                throw new InvalidDataException("kiểu nén " + method + " không hỗ trợ");

            Stream inStream;
            AesCtrStream aes = null;
            long payload = e.CSize;
            s.Seek(dataStart, SeekOrigin.Begin);
            if (strength > 0)
            {
                // Strength 1, 2 or 3 gives a 16-, 24- or 32-byte key with a salt half as long; for
                // example, strength 3 means a 32-byte key and a 16-byte salt.
                int keyLen = 8 + strength * 8;
                int saltLen = keyLen / 2;
                byte[] salt = ReadAt(s, dataStart, saltLen);
                byte[] check = ReadAt(s, dataStart + saltLen, 2);
                byte[] material;
                // PBKDF2 with 1000 iterations yields the encryption key, the MAC key and a 2-byte
                // password check, 2·keyLen + 2 bytes in all (66 for strength 3). A null password
                // is hashed as empty.
                using (Rfc2898DeriveBytes kdf = new Rfc2898DeriveBytes(Encoding.UTF8.GetBytes(password ?? ""), salt, 1000))
                    material = kdf.GetBytes(keyLen * 2 + 2);
                if (material[keyLen * 2] != check[0] || material[keyLen * 2 + 1] != check[1])
                    throw new InvalidDataException("sai mật khẩu giải nén");
                byte[] encKey = new byte[keyLen], macKey = new byte[keyLen];
                Buffer.BlockCopy(material, 0, encKey, 0, keyLen);
                Buffer.BlockCopy(material, keyLen, macKey, 0, keyLen);
                // The payload excludes the salt, the 2 check bytes and the trailing 10-byte MAC.
                // For example, CSize 1000 at strength 3 leaves 1000 − 16 − 2 − 10 = 972.
                payload = e.CSize - saltLen - 2 - 10;
                if (payload < 0) throw new InvalidDataException("tệp zip hỏng");
                // The reads of the salt and check bytes left the position elsewhere, so the stream
                // must be repositioned at the ciphertext.
                s.Seek(dataStart + saltLen + 2, SeekOrigin.Begin);
                aes = new AesCtrStream(s, payload, encKey, macKey, progress);
                inStream = aes;
            }
            else
            {
                // Không mã hoá: chỉ giới hạn số byte đọc.
                inStream = new LimitedStream(s, payload, progress);
            }

            Crc32 crc = new Crc32();
            byte[] buf = new byte[1 << 20];
            // DeflateStream gets leaveOpen true so disposing it does not close the wrapper;
            // disposing a wrapper directly does not touch the zip stream.
            using (Stream inner = method == 8 ? (Stream)new DeflateStream(inStream, CompressionMode.Decompress, true) : inStream)
            {
                int r;
                long total = 0;
                while ((r = inner.Read(buf, 0, buf.Length)) > 0)
                {
                    output.Write(buf, 0, r);
                    // The CRC is computed over the decompressed output.
                    crc.Update(buf, 0, r);
                    total += r;
                }
                // Catches payloads that decompress short or long against the header's size.
                if (total != e.USize) throw new InvalidDataException("kích thước sau giải nén không khớp");
            }
            if (aes != null)
            {
                // Đọc hết phần dữ liệu còn lại để HMAC tính đủ.
                aes.Drain();
                // The MAC lies right after the payload. Only the first 10 bytes of the HMAC-SHA1
                // result are compared, and Drain must run first so FinalMac covers every
                // ciphertext byte.
                byte[] mac = ReadAt(s, dataStart + e.CSize - 10, 10);
                byte[] calc = aes.FinalMac();
                for (int i = 0; i < 10; i++) if (calc[i] != mac[i])
                    throw new InvalidDataException("mã xác thực không khớp (tệp hỏng hoặc sai mật khẩu)");
            }
            // The CRC is checked for Stored or Deflate entries without AES and for AE-1; only AE-2
            // skips it.
            if (!(strength > 0 && aeVer == 2) && crc.Value != e.Crc)
            {
                // AE-2 không dùng CRC, độ toàn vẹn do HMAC đảm nhiệm.
                throw new InvalidDataException("CRC không khớp (tệp hỏng)");
            }
        }

        // Giới hạn số byte đọc và báo tiến độ.
        private class LimitedStream : Stream
        {
            /// <summary>
            /// Reads from Base's current position, so the caller seeks to the data first. Left
            /// counts the bytes still allowed.
            /// </summary>
            protected readonly Stream Base;
            protected long Left;
            private readonly long total;
            private readonly Action<long, long> progress;
            private DateTime last = DateTime.MinValue;
            public LimitedStream(Stream b, long count, Action<long, long> progress)
            { Base = b; Left = count; total = count; this.progress = progress; }
            public override int Read(byte[] buffer, int offset, int count)
            {
                if (Left <= 0) return 0;
                int r = Base.Read(buffer, offset, (int)Math.Min(count, Left));
                // A truncated archive throws instead of returning 0, so it is not mistaken for the
                // end of the entry.
                if (r <= 0) throw new InvalidDataException("tệp zip bị cụt");
                Left -= r;
                // The hook lets AesCtrStream decrypt the buffer in place before the caller sees
                // it.
                OnData(buffer, offset, r);
                // Progress is reported at most once per 300 ms. The first read always reports
                // because last starts at MinValue.
                if (progress != null && (DateTime.UtcNow - last).TotalMilliseconds > 300)
                { last = DateTime.UtcNow; progress(total - Left, total); }
                return r;
            }
            protected virtual void OnData(byte[] b, int off, int n) { }
            /// <summary>
            /// Reads out whatever Deflate left unread, so OnData sees every remaining byte.
            /// </summary>
            public void Drain() { byte[] tmp = new byte[1 << 20]; while (Read(tmp, 0, tmp.Length) > 0) { } }
            public override bool CanRead { get { return true; } }
            public override bool CanSeek { get { return false; } }
            public override bool CanWrite { get { return false; } }
            public override long Length { get { throw new NotSupportedException(); } }
            public override long Position { get { throw new NotSupportedException(); } set { throw new NotSupportedException(); } }
            public override void Flush() { }
            public override long Seek(long o, SeekOrigin so) { throw new NotSupportedException(); }
            public override void SetLength(long v) { throw new NotSupportedException(); }
            public override void Write(byte[] b, int o, int c) { throw new NotSupportedException(); }
        }

        // AES-CTR đúng kiểu WinZip (bộ đếm little-endian bắt đầu từ 1) + HMAC-SHA1 trên ciphertext.
        private class AesCtrStream : LimitedStream
        {
            private readonly ICryptoTransform ecb;
            private readonly HMACSHA1 hmac;
            /// <summary>
            /// counter starts at zero and is incremented before each use, so the first keystream
            /// block encrypts counter value 1. ks holds the keystream and ksPos the next unused
            /// byte in it.
            /// </summary>
            private byte[] counter = new byte[16], ks = new byte[0];
            private int ksPos;
            private byte[] ctrBuf = new byte[0];
            public AesCtrStream(Stream b, long count, byte[] encKey, byte[] macKey, Action<long, long> progress)
                : base(b, count, progress)
            {
                // CTR is built from ECB encryption of counter blocks with no padding. Decryption
                // uses the encryptor too, because it only XORs the keystream.
                Aes a = new AesCryptoServiceProvider();
                a.Mode = CipherMode.ECB;
                a.Padding = PaddingMode.None;
                a.Key = encKey;
                ecb = a.CreateEncryptor();
                hmac = new HMACSHA1(macKey);
            }
            protected override void OnData(byte[] b, int off, int n)
            {
                // HMAC tính trên ciphertext, trước khi giải mã.
                hmac.TransformBlock(b, off, n, null, 0);
                int i = 0;
                while (i < n)
                {
                    // Keystream left from a previous read is used first, so no counter block is
                    // skipped. New keystream covers what this chunk still needs, at least one
                    // block.
                    if (ksPos >= ks.Length) MakeKeystream(Math.Max(n - i, 16));
                    int use = Math.Min(n - i, ks.Length - ksPos);
                    for (int k = 0; k < use; k++) b[off + i + k] ^= ks[ksPos + k];
                    ksPos += use; i += use;
                }
            }
            private void MakeKeystream(int bytes)
            {
                // Rounds up, so 20 bytes give 2 blocks. The buffers are reallocated only when the
                // block count changes.
                int blocks = (bytes + 15) / 16;
                if (ctrBuf.Length != blocks * 16) { ctrBuf = new byte[blocks * 16]; ks = new byte[blocks * 16]; }
                for (int k = 0; k < blocks; k++)
                {
                    // Little-endian increment: byte 0 goes first and carries into the next byte
                    // only when it wraps to 0.
                    for (int p = 0; p < 16; p++) if (++counter[p] != 0) break;
                    Buffer.BlockCopy(counter, 0, ctrBuf, k * 16, 16);
                }
                ecb.TransformBlock(ctrBuf, 0, ctrBuf.Length, ks, 0);
                ksPos = 0;
            }
            public byte[] FinalMac()
            {
                // Closes the HMAC, so this is called once, after all data has passed through.
                hmac.TransformFinalBlock(new byte[0], 0, 0);
                return hmac.Hash;
            }
        }

        // CRC-32 chuẩn zip.
        private class Crc32
        {
            private static uint[] MakeTable()
            {
                uint[] t = new uint[256];
                for (uint i = 0; i < 256; ++i)
                {
                    uint c = i;
                    for (int k = 0; k < 8; ++k)
                        c = (c & 1) != 0 ? 0xEDB88320U ^ (c >> 1) : (c >> 1);
                    t[i] = c;
                }
                return t;
            }
            private static readonly uint[] Table = MakeTable();
            /// <summary>
            /// Starts at all ones, and Value inverts the result, so input with no bytes gives 0.
            /// </summary>
            private uint c = 0xFFFFFFFFU;
            public void Update(byte[] b, int off, int n)
            {
                uint cc = c;
                for (int i = off; i < off + n; ++i) cc = Table[(cc ^ b[i]) & 0xFF] ^ (cc >> 8);
                c = cc;
            }
            public uint Value { get { return c ^ 0xFFFFFFFFU; } }
        }
    }
}
