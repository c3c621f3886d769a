/*
 * Tests file-analysis parsing on inputs built in the test. OleMacroAnalyzer must read a VBA
 * module's source from a hand-built compound file and report a path through a symbolic link as
 * incomplete. FileTypeIdentifier must recognize an ISO image by its content despite a .pdf name.
 * Record, Compress and BuildOle assemble the compound file, with Entry and Put writing its
 * directory entries and integers.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Quarivio.Core.FileAnalysis;
using Xunit;

namespace Quarivio.Tests.Scanning
{
    public class FileAnalysisParsingTests
    {
        private const string Source = "Sub AutoOpen()\r\nMsgBox \"Hello\"\r\nEnd Sub";

        /// <summary>
        /// A dir stream as Office writes it (PROJECTVERSION carrying six bytes after a size of
        /// four), and a module whose source follows a performance cache at its MODULEOFFSET.
        /// </summary>
        [Theory]
        [InlineData(0)]
        [InlineData(300)]
        public void VbaModuleSourceIsReadAtItsDirStreamOffset(int cacheLength)
        {
            // With 300, the compressed source starts at byte 300 of the module stream, so it is
            // found only by following the 0x0031 record, which holds that offset.
            byte[] cache = Enumerable.Range(0, cacheLength).Select(i => (byte)(i % 7)).ToArray();
            byte[] module = cache.Concat(Compress(Encoding.ASCII.GetBytes(Source))).ToArray();
            var dir = new List<byte>();
            Record(dir, 0x0001, new byte[] { 3, 0, 0, 0 });
            Record(dir, 0x0009, new byte[] { 0x57, 0x02, 0xBE, 0x65, 0x11, 0x00 });
            Record(dir, 0x000F, new byte[] { 1, 0 });
            Record(dir, 0x0013, new byte[] { 0xFF, 0xFF });
            Record(dir, 0x0019, Encoding.ASCII.GetBytes("Module1"));
            Record(dir, 0x001A, Encoding.ASCII.GetBytes("Module1"));
            Record(dir, 0x0031, BitConverter.GetBytes(cacheLength));
            Record(dir, 0x0021, new byte[0]);
            Record(dir, 0x002B, new byte[0]);
            Record(dir, 0x0010, new byte[0]);

            MacroInfo macro = Assert.Single(new OleMacroAnalyzer().ExtractMacros(BuildOle(Compress(dir.ToArray()), module)));

            Assert.False(macro.IsIncomplete, macro.IncompleteReason);
            Assert.Equal(Source, macro.Code);
            Assert.True(macro.HasAutoExec);
        }

        [Fact]
        public void OlePathThroughSymbolicLinkIsReportedIncomplete()
        {
            string root = Path.Combine(Path.GetTempPath(), "quarivio-ole-" + Guid.NewGuid().ToString("N"));
            try
            {
                Directory.CreateDirectory(Path.Combine(root, "real"));
                File.WriteAllBytes(Path.Combine(root, "real", "file.doc"), new byte[512]);
                Directory.CreateSymbolicLink(Path.Combine(root, "link"), Path.Combine(root, "real"));

                MacroInfo macro = new OleMacroAnalyzer().AnalyzeFile(Path.Combine(root, "link", "file.doc"));

                Assert.True(macro.IsIncomplete);
                Assert.Equal(0, macro.ModulesAnalyzed);
            }
            finally
            {
                Directory.Delete(root, true);
            }
        }

        [Fact]
        public void RenamedIsoImageIsIdentifiedByItsSignatureAt0x8001()
        {
            string path = Path.Combine(Path.GetTempPath(), "quarivio-iso-" + Guid.NewGuid().ToString("N") + ".pdf");
            byte[] image = new byte[0x8800];
            // ISO 9660 volume descriptors start at 0x8000 (sector 16 of 2048 bytes) with a type
            // byte, then CD001; the .pdf name shows that content, not extension, decides.
            image[0x8000] = 1;
            Encoding.ASCII.GetBytes("CD001").CopyTo(image, 0x8001);
            File.WriteAllBytes(path, image);
            try
            {
                FileTypeInfo info = new FileTypeIdentifier().Identify(path);

                Assert.Equal(".iso", info.Extension);
                Assert.True(info.IsDangerous);
            }
            finally
            {
                File.Delete(path);
            }
        }

        private static void Record(List<byte> dir, ushort type, byte[] data)
        {
            dir.AddRange(BitConverter.GetBytes(type));
            // Record 0x0009 gets a size field of 4 while six data bytes follow; every other record
            // states its real length.
            dir.AddRange(BitConverter.GetBytes(type == 0x0009 ? 4 : data.Length));
            dir.AddRange(data);
        }

        /// <summary>An MS-OVBA container holding one compressed chunk of literal tokens only.</summary>
        private static byte[] Compress(byte[] raw)
        {
            var chunk = new List<byte>();
            for (int i = 0; i < raw.Length; i += 8)
            {
                chunk.Add(0);
                chunk.AddRange(raw.Skip(i).Take(8));
            }

            // Each zero flag byte marks up to eight following literal bytes. 0xB000 sets the
            // compressed flag and signature bits, and the low 12 bits hold the chunk size with its
            // 2-byte header, minus 3. For Source's 39 bytes: 5 flags + 39 = 44, so the header is
            // 0xB000 | 43 = 0xB02B and the container is 47 bytes.
            int header = 0xB000 | (chunk.Count + 2 - 3);
            return new byte[] { 1, (byte)header, (byte)(header >> 8) }.Concat(chunk).ToArray();
        }

        /// <summary>
        /// A version-3 compound file: FAT in sector 0, directory in 1, mini-FAT in 2 and the mini
        /// stream from sector 3, holding the VBA storage's dir and Module1 streams.
        /// </summary>
        private static byte[] BuildOle(byte[] dirStream, byte[] moduleStream)
        {
            // With a 300-byte cache, the dir stream compresses to 107 bytes (2 mini sectors) and
            // the module stream is 347 bytes (6), so the mini stream is 512 bytes, one sector, and
            // the file is 2560 bytes.
            int dirMini = (dirStream.Length + 63) / 64, moduleMini = (moduleStream.Length + 63) / 64;
            var mini = new byte[(dirMini + moduleMini) * 64];
            dirStream.CopyTo(mini, 0);
            moduleStream.CopyTo(mini, dirMini * 64);
            int miniSectors = (mini.Length + 511) / 512;
            // The 512-byte header precedes sector 0, so sector n starts at 512 * (n + 1): the FAT
            // at 512, the directory at 1024, the mini-FAT at 1536 and the mini stream at 2048.
            var file = new byte[512 * (4 + miniSectors)];

            new byte[] { 0xD0, 0xCF, 0x11, 0xE0, 0xA1, 0xB1, 0x1A, 0xE1 }.CopyTo(file, 0);
            // Version 3, byte order FFFE, sector shifts 9/6, one FAT sector, directory at sector 1,
            // cutoff 4096, one mini-FAT sector at 2, no DIFAT sectors, DIFAT[0] = FAT sector 0.
            int[] header = { 0x0003003E, 0x0009FFFE, 6, 0, 0, 1, 1, 0, 4096, 2, 1, -2, 0, 0 };
            for (int i = 0; i < header.Length; i++) Put(file, 24 + (i * 4), header[i]);
            for (int i = 1; i < 109; i++) Put(file, 76 + (i * 4), -1);

            // FAT: sector 0 is the FAT, 1 and 2 end their chains, the mini stream runs from 3.
            for (int i = 0; i < 128; i++) Put(file, 512 + (i * 4), i > 2 + miniSectors ? -1 : i == 0 ? -3 : i < 3 || i == 2 + miniSectors ? -2 : i + 1);
            // Root Entry (type 5) starts the mini stream at sector 3; its child is the VBA storage
            // (type 1), whose child is dir, whose right sibling is Module1 (both streams, type 2).
            Entry(file, 0, "Root Entry", 5, -1, 1, 3, mini.Length);
            Entry(file, 1, "VBA", 1, -1, 2, 0, 0);
            Entry(file, 2, "dir", 2, 3, -1, 0, dirStream.Length);
            Entry(file, 3, "Module1", 2, -1, -1, dirMini, moduleStream.Length);
            int miniCount = dirMini + moduleMini;
            // Mini-FAT chains: dir spans mini sectors 0 to dirMini - 1 and Module1 takes the rest,
            // each chain ending with -2.
            for (int i = 0; i < 128; i++) Put(file, 1536 + (i * 4), i >= miniCount ? -1 : i == dirMini - 1 || i == miniCount - 1 ? -2 : i + 1);
            mini.CopyTo(file, 2048);
            return file;
        }

        private static void Entry(byte[] file, int index, string name, byte type, int right, int child, int start, int size)
        {
            int offset = 1024 + (index * 128);
            Encoding.Unicode.GetBytes(name).CopyTo(file, offset);
            // Put writes four bytes here, so the type byte must be set afterwards or Put would
            // overwrite it with zero.
            Put(file, offset + 64, (name.Length + 1) * 2);
            file[offset + 66] = type;
            Put(file, offset + 68, -1);
            Put(file, offset + 72, right);
            Put(file, offset + 76, child);
            Put(file, offset + 116, start);
            Put(file, offset + 120, size);
        }

        /// <summary>
        /// BitConverter uses the host byte order, which matches the file's little-endian fields
        /// only on little-endian machines.
        /// </summary>
        private static void Put(byte[] file, int offset, int value) => BitConverter.GetBytes(value).CopyTo(file, offset);
    }
}
