using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Text;

namespace EmberSetup.Tests
{
    /// <summary>
    /// Writes setups with a payload in the format Payload reads, from a copy of the built HuanSetup.exe.
    /// </summary>
    internal static class TestPayload
    {
        public static string SetupExe => typeof(Setup).Assembly.Location;

        public static string TempDir()
        {
            string dir = Path.Combine(Path.GetTempPath(), "huan-test-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }

        public static byte[] Text(string s) => Encoding.UTF8.GetBytes(s);

        /// <summary>
        /// Table, data and footer for a payload at position start; sizeExtra is added to each
        /// recorded size.
        /// </summary>
        public static byte[] Build(long start, IList<(string name, byte[] data)> entries, long sizeExtra = 0)
        {
            var blobs = new List<byte[]>();
            foreach (var e in entries)
            {
                var ms = new MemoryStream();
                using (var def = new DeflateStream(ms, CompressionMode.Compress, true)) def.Write(e.data, 0, e.data.Length);
                blobs.Add(ms.ToArray());
            }
            var table = new MemoryStream();
            var w = new BinaryWriter(table);
            long offset = 4;
            foreach (var e in entries) offset += 4 + Encoding.UTF8.GetByteCount(e.name) + 24;
            w.Write(entries.Count);
            for (int i = 0; i < entries.Count; i++)
            {
                byte[] name = Encoding.UTF8.GetBytes(entries[i].name);
                w.Write(name.Length); w.Write(name);
                w.Write(entries[i].data.Length + sizeExtra); w.Write((long)blobs[i].Length); w.Write(offset);
                offset += blobs[i].Length;
            }
            foreach (var b in blobs) w.Write(b);
            w.Write(start); w.Write(offset); w.Write(Encoding.ASCII.GetBytes(Payload.Magic));
            return table.ToArray();
        }

        /// <summary>A copy of the setup with the entries appended, as Build writes them.</summary>
        public static string Pack(string dir, (string name, byte[] data)[] entries, long sizeExtra = 0)
        {
            string path = Path.Combine(dir, "HuanSetup-" + Guid.NewGuid().ToString("N") + ".exe");
            byte[] setup = File.ReadAllBytes(SetupExe);
            using (var fs = new FileStream(path, FileMode.Create))
            {
                fs.Write(setup, 0, setup.Length);
                byte[] payload = Build(setup.Length, entries, sizeExtra);
                fs.Write(payload, 0, payload.Length);
            }
            return path;
        }

        /// <summary>
        /// Appends a signature to the file and records it in the PE security entry (HuanSetup.exe
        /// is PE32), with a checksum set as a signing tool would.
        /// </summary>
        public static void Sign(string path, byte[] signature)
        {
            using var fs = new FileStream(path, FileMode.Open, FileAccess.ReadWrite);
            var r = new BinaryReader(fs);
            var w = new BinaryWriter(fs);
            long at = fs.Length;
            fs.Seek(0x3C, SeekOrigin.Begin);
            int pe = r.ReadInt32();
            fs.Seek(pe + 24, SeekOrigin.Begin);
            if (r.ReadUInt16() != 0x10B) throw new InvalidOperationException("Kein PE32.");
            fs.Seek(pe + 24 + 0x40, SeekOrigin.Begin);
            w.Write(0x1234567u);
            fs.Seek(pe + 24 + 0x60 + 4 * 8, SeekOrigin.Begin);
            w.Write((uint)at); w.Write((uint)signature.Length);
            fs.Seek(at, SeekOrigin.Begin);
            w.Write(signature);
        }
    }
}
