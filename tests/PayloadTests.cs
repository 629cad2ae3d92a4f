/*
 * Unit tests for finding and reading the payload appended to a setup executable. Each payload is
 * built with TestPayload.Build after a copy of the real setup's bytes. The tests check that the
 * footer is found behind trailing zero bytes and behind a signature recorded in the PE security
 * entry, and that a bad footer or entry count gives null. They also cover how release info is
 * parsed, that WriteStub gives back the unsigned setup bytes, and how CompareVersions treats
 * unparsable input. Each instance works in its own temporary folder, which Dispose deletes.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;

namespace EmberSetup.Tests
{
    public sealed class PayloadTests : IDisposable
    {
        private readonly string _work = TestPayload.TempDir();
        private readonly byte[] _setup = File.ReadAllBytes(TestPayload.SetupExe);

        public void Dispose() => Directory.Delete(_work, true);

        private static readonly (string, byte[])[] OneFile = { ("Huan.exe", TestPayload.Text("MZ")) };

        private string Write(string name, params byte[][] parts)
        {
            string path = Path.Combine(_work, name);
            // The parts are concatenated in order into one file.
            File.WriteAllBytes(path, parts.SelectMany(p => p).ToArray());
            return path;
        }

        private Payload Read(string name, params byte[][] parts) => Payload.TryRead(Write(name, parts));

        [Fact]
        public void TryReadFindsFooterBehindPaddingAndBeforeSignature()
        {
            // The start is the setup's length, so the footer's recorded start matches where the
            // payload really begins.
            byte[] payload = TestPayload.Build(_setup.Length, OneFile);

            // Seven trailing zero bytes are tolerated here, while eight, as below, make TryRead
            // give null.
            var padded = Read("gepolstert.exe", _setup, payload, new byte[7]);
            Assert.Equal(_setup.Length, padded.Start);
            Assert.Equal("Huan.exe", padded.Entries.Single().Name);

            string signed = Write("signiert.exe", _setup, payload, new byte[3]);
            // Three padding bytes and a 40-byte signature follow the payload, and Sign records the
            // signature in the PE header.
            TestPayload.Sign(signed, Enumerable.Repeat((byte)0x30, 40).ToArray());
            var p = Payload.TryRead(signed);
            Assert.Equal(_setup.Length, p.Start);
            string target = Path.Combine(_work, "Huan.exe");
            p.Extract(p.Entries[0], target, null);
            Assert.Equal("MZ", File.ReadAllText(target));
        }

        [Fact]
        public void TryReadGivesNullForWhatIsNoPayload()
        {
            byte[] payload = TestPayload.Build(_setup.Length, OneFile);
            // The bare setup has no appended payload.
            Assert.Null(Payload.TryRead(TestPayload.SetupExe));
            Assert.Null(Read("acht.exe", _setup, payload, new byte[8]));

            // A footer whose recorded length does not end where it starts.
            byte[] stray = (byte[])payload.Clone();
            BitConverter.GetBytes(8L).CopyTo(stray, stray.Length - 16);
            Assert.Null(Read("irrlaeufer.exe", _setup, stray));

            // Entry counts 0 and 1001 are written over the count field, which Build writes first.
            // Both must make TryRead give null.
            foreach (int count in new[] { 0, 1001 })
            {
                byte[] bad = (byte[])payload.Clone();
                BitConverter.GetBytes(count).CopyTo(bad, 0);
                Assert.Null(Read("anzahl" + count + ".exe", _setup, bad));
            }
        }

        [Fact]
        public void TryReadReleaseInfoFillsValuesEvenForABadVersion()
        {
            var p = Read("release.exe", _setup, TestPayload.Build(_setup.Length,
                new[] { (Payload.ReleaseInfo, TestPayload.Text("Version eins\nNeu")) }));
            // The call returns false for a version that does not parse, yet it still fills both
            // out values.
            Assert.False(p.TryReadReleaseInfo(out var version, out var changes));
            Assert.Equal("Version eins", version);
            Assert.Equal(new[] { "Neu" }, changes);
        }

        [Fact]
        public void WriteStubClearsTheSignatureOfASignedSetupOnly()
        {
            byte[] payload = TestPayload.Build(_setup.Length, OneFile);
            string signedSetup = Write("signiert.exe", _setup, payload);
            TestPayload.Sign(signedSetup, new byte[16]);
            string stub = Path.Combine(_work, "stub.exe");
            Payload.TryRead(signedSetup).WriteStub(stub);
            // The stub equals the original setup, so besides dropping the appended data, WriteStub
            // also undoes the checksum and the security entry that Sign wrote.
            Assert.Equal(_setup, File.ReadAllBytes(stub));

            // A checksum alone, without a signature, is copied as it is.
            byte[] unsigned = File.ReadAllBytes(signedSetup).Take(_setup.Length).ToArray();
            // Offset 0x3C holds the PE header's position. The security entry sits 0x60 + 32 bytes
            // into the optional header, as Sign uses it, and clearing its 8 bytes leaves only the
            // checksum.
            int pe = BitConverter.ToInt32(unsigned, 0x3C);
            Array.Clear(unsigned, pe + 24 + 0x60 + 32, 8);
            // The bytes still differ from the setup because the checksum remains set.
            Assert.NotEqual(_setup, unsigned);
            Payload.TryRead(Write("unsigniert.exe", unsigned, payload)).WriteStub(stub);
            Assert.Equal(unsigned, File.ReadAllBytes(stub));
        }

        [Fact]
        public void CompareVersionsCountsAnUnparsableVersionAsZero()
        {
            // An unparsable version and null both count as 0.0 and compare equal to it.
            Assert.Equal(0, Setup.CompareVersions("kaputt", "0.0"));
            Assert.Equal(0, Setup.CompareVersions("0.0", null));
            Assert.Equal(-1, Setup.CompareVersions("1.15.0", "1.16.0"));
        }
    }
}
