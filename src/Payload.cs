/*
 * Finds and reads a file archive appended to the running setup executable and unpacks it. TryRead
 * locates a 24-byte footer just before the Authenticode signature or the file end, then reads an
 * entry table at the payload start into Entries. Extract and TryReadReleaseInfo reopen SourcePath
 * and inflate one entry from Start plus its Offset. WriteStub copies everything before Start and
 * blanks the signature directory entry and checksum in the copy's PE header. CertificateTable
 * serves both directions: it locates the signature when reading and the directory slot when
 * patching.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Text;

namespace EmberSetup
{
    /// <summary>Die Huan-Nutzlast am Ende der Setup-Datei.</summary>
    public sealed class Payload
    {
        // Fußzeile: Position(8) + Länge(8) + Marker "EMBRSETP" → 24 Byte.
        public const string Magic = "EMBRSETP";
        /// <summary>
        /// Entry name whose mere presence switches IsUpdate on; it is left out of Files.
        /// </summary>
        public const string UpdateMarker = "huan-update.mode";
        /// <summary>
        /// Entry holding a version line followed by change lines, parsed by TryReadReleaseInfo and
        /// also left out of Files.
        /// </summary>
        public const string ReleaseInfo = "huan-release.txt";
        public const int FooterSize = 24;

        public string SourcePath { get; private set; } = "";
        /// <summary>
        /// Absolute file position of the entry table; every Entry.Offset is added to this.
        /// </summary>
        public long Start { get; private set; }
        public List<Entry> Entries { get; } = new();

        public bool IsUpdate
        {
            get { foreach (var e in Entries) if (e.Name == UpdateMarker) return true; return false; }
        }

        public IEnumerable<Entry> Files
        {
            get { foreach (var e in Entries) if (e.Name != UpdateMarker && e.Name != ReleaseInfo) yield return e; }
        }

        /// <summary>
        /// Sum of uncompressed sizes over all entries, including the marker and release-info
        /// entries that Files skips.
        /// </summary>
        public long TotalSize
        {
            get { long s = 0; foreach (var e in Entries) s += e.Size; return s; }
        }

        /// <summary>Nutzlast aus der eigenen Datei lesen; null, wenn keine dranhängt.</summary>
        public static Payload? TryRead(string exePath)
        {
            using var fs = new FileStream(exePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
            var r = new BinaryReader(fs, Encoding.UTF8);
            // Defaults to the file end; moved back to the signature start only when the security
            // entry points wholly inside the file.
            long imageEnd = fs.Length;
            var cert = CertificateTable(fs, r);
            if (cert.offset > 0 && cert.offset + cert.size <= fs.Length) imageEnd = cert.offset;

            // Die Nutzlast endet vor der Authenticode-Signatur bzw. dem Dateiende,
            // mit bis zu 7 Byte Auffüllung dazwischen.
            long footerStart = 0, payloadLen = 0;
            bool found = false;
            // Tries footer end positions imageEnd, imageEnd-1 … imageEnd-7. With imageEnd 10000,
            // shift 0 reads the footer at 9976 and shift 3 at 9973.
            for (int shift = 0; shift < 8 && !found; shift++)
            {
                long pos = imageEnd - shift - FooterSize;
                if (pos < 0) break;
                fs.Seek(pos, SeekOrigin.Begin);
                footerStart = r.ReadInt64();
                payloadLen = r.ReadInt64();
                string magic = Encoding.ASCII.GetString(r.ReadBytes(8));
                // The payload must end exactly where the footer starts, so start 5000 with length
                // 4976 only matches a footer at 9976.
                if (magic == Magic && footerStart > 0 && payloadLen > 0 && footerStart + payloadLen == pos) found = true;
            }
            if (!found) return null;

            fs.Seek(footerStart, SeekOrigin.Begin);
            var p = new Payload { SourcePath = exePath, Start = footerStart };
            int count = r.ReadInt32();
            // A count outside 1 to 1000 rejects the payload instead of reading a nonsensical
            // table.
            if (count <= 0 || count > 1000) return null;
            for (int i = 0; i < count; i++)
            {
                // Each record is a 4-byte name length, the UTF-8 name, then uncompressed size,
                // compressed size and offset as 8-byte values.
                int nameLen = r.ReadInt32();
                string name = Encoding.UTF8.GetString(r.ReadBytes(nameLen));
                long size = r.ReadInt64(), comp = r.ReadInt64(), offset = r.ReadInt64();
                p.Entries.Add(new Entry { Name = name, Size = size, CompressedSize = comp, Offset = offset });
            }
            return p;
        }

        /// <summary>
        /// Der Security-Eintrag aus dem PE-Header: Position des Eintrags sowie Position + Länge der Signatur.
        /// </summary>
        static (long tableOffset, long offset, long size) CertificateTable(Stream fs, BinaryReader r)
        {
            try
            {
                // Any file too small, any non-PE layout, or any read exception yields all zeros,
                // which callers treat as no signature.
                if (fs.Length < 0x40) return (0, 0, 0);
                // 0x3C holds the offset of the PE signature.
                fs.Seek(0x3C, SeekOrigin.Begin);
                int e = r.ReadInt32();
                if (e <= 0 || e + 24 + 0x90 > fs.Length) return (0, 0, 0);
                fs.Seek(e, SeekOrigin.Begin);
                if (r.ReadUInt32() != 0x00004550) return (0, 0, 0); // "PE\0\0"
                // Optional header follows the 4-byte signature and the 20-byte COFF header.
                int opt = e + 24;
                fs.Seek(opt, SeekOrigin.Begin);
                ushort magic = r.ReadUInt16();
                // 0x20B is PE32+ with directories at 0x70, 0x10B is PE32 with directories at 0x60;
                // any other magic is rejected.
                int dirStart = magic == 0x20B ? opt + 0x70 : magic == 0x10B ? opt + 0x60 : -1;
                if (dirStart < 0) return (0, 0, 0);
                // Security ist Eintrag 4: Offset(4) + Größe(4).
                int sec = dirStart + 4 * 8;
                fs.Seek(sec, SeekOrigin.Begin);
                uint offset = r.ReadUInt32(), size = r.ReadUInt32();
                // For the security directory the offset is a file position, not an RVA, so it can
                // be compared with the file length directly.
                return (sec, offset, size);
            }
            catch { return (0, 0, 0); }
        }

        /// <summary>Eine Datei direkt aufs Ziel entpacken (Puffer streamt, RAM wächst nicht).</summary>
        public void Extract(Entry e, string targetPath, Action<long>? progress)
        {
            using var fs = new FileStream(SourcePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
            fs.Seek(Start + e.Offset, SeekOrigin.Begin);
            // leaveOpen keeps fs alive for its own using, so disposal order does not matter.
            using var def = new DeflateStream(fs, CompressionMode.Decompress, leaveOpen: true);
            using var outFs = new FileStream(targetPath, FileMode.Create, FileAccess.Write, FileShare.None, 1024 * 1024);
            var buf = new byte[1024 * 1024];
            // Stops after exactly e.Size bytes rather than at stream end, so data following the
            // entry is never written.
            long remaining = e.Size;
            while (remaining > 0)
            {
                int want = (int)Math.Min(buf.Length, remaining);
                int read = def.Read(buf, 0, want);
                // A stream ending before e.Size bytes means the data is truncated or corrupt.
                if (read <= 0) throw new InvalidDataException($"Setup-Datei ist beschädigt ({e.Name}).");
                outFs.Write(buf, 0, read);
                remaining -= read;
                // Reports the bytes of this chunk, not a running total; the caller accumulates.
                progress?.Invoke(read);
            }
        }

        /// <summary>
        /// Versionsnummer und Änderungsliste aus der Nutzlast.
        /// </summary>
        public bool TryReadReleaseInfo(out string version, out List<string> changes)
        {
            version = "";
            changes = new List<string>();
            Entry? e = null;
            // No break, so with duplicate names the last matching entry wins.
            foreach (var x in Entries) if (x.Name == ReleaseInfo) e = x;
            // Caps the text at 64 KiB before reading it whole into memory.
            if (e == null || e.Size <= 0 || e.Size > 64 * 1024) return false;
            try
            {
                using var fs = new FileStream(SourcePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
                fs.Seek(Start + e.Offset, SeekOrigin.Begin);
                using var def = new DeflateStream(fs, CompressionMode.Decompress, leaveOpen: true);
                using var sr = new StreamReader(def, Encoding.UTF8);
                // Example: "1.2.3\r\n- fix\r\n\r\n" gives version "1.2.3" and changes ["- fix"].
                var lines = sr.ReadToEnd().Replace("\r", "").Split('\n');
                version = lines[0].Trim();
                for (int i = 1; i < lines.Length; i++)
                    if (lines[i].Trim().Length > 0) changes.Add(lines[i].Trim());
                // Returns false for an unparsable first line, but version still holds that text.
                return Version.TryParse(version, out _);
            }
            catch { return false; }
        }

        /// <summary>Die Setup-Datei ohne Nutzlast nach targetPath kopieren.</summary>
        public void WriteStub(string targetPath)
        {
            using (var src = new FileStream(SourcePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
            using (var dst = new FileStream(targetPath, FileMode.Create, FileAccess.Write))
            {
                var buf = new byte[81920];
                // Start equals the byte count before the payload, so the stub keeps the executable
                // image and drops the entry table, data and footer.
                long remaining = Start;
                while (remaining > 0)
                {
                    int n = src.Read(buf, 0, (int)Math.Min(buf.Length, remaining));
                    if (n <= 0) break;
                    dst.Write(buf, 0, n);
                    remaining -= n;
                }
            }

            // Die Kopie endet vor der Nutzlast; die Original-Signatur passt nicht mehr
            // und wird aus dem Header ausgetragen.
            using var fs = new FileStream(targetPath, FileMode.Open, FileAccess.ReadWrite);
            var r = new BinaryReader(fs);
            var cert = CertificateTable(fs, r);
            // Patches only when the header is readable and a signature entry is actually set.
            if (cert.tableOffset > 0 && (cert.offset != 0 || cert.size != 0))
            {
                var w = new BinaryWriter(fs);
                fs.Seek(cert.tableOffset, SeekOrigin.Begin);
                w.Write((uint)0);
                w.Write((uint)0);
                fs.Seek(0x3C, SeekOrigin.Begin);
                int e = r.ReadInt32();
                // Prüfsumme im Optional Header löschen.
                fs.Seek(e + 24 + 0x40, SeekOrigin.Begin);
                w.Write((uint)0);
                w.Flush();
            }
        }

        /// <summary>
        /// Offset is relative to Payload.Start; sizes are in bytes.
        /// </summary>
        public sealed class Entry
        {
            public string Name = "";
            public long Size, CompressedSize, Offset;
        }
    }
}
