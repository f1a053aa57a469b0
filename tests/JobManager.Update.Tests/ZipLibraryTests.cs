using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Text;
using Xceed.FileSystem;
using Xceed.Zip;
using Xunit;

namespace JobManager.Update.Tests
{
    /// <summary>
    /// Each test gets its own temp folder, and Dispose removes it with everything in it.
    /// </summary>
    public class ZipLibraryTests : IDisposable
    {
        private readonly string dir = Path.Combine(Path.GetTempPath(), "ziptest-" + Guid.NewGuid());
        /// <summary>
        /// Even seconds, because DOS times in zip headers store seconds in steps of two; an odd
        /// value would not compare equal after a round trip.
        /// </summary>
        private static readonly DateTime stamp = new DateTime(2024, 5, 17, 13, 45, 30);

        public ZipLibraryTests()
        {
            Directory.CreateDirectory(dir);
        }

        public void Dispose()
        {
            Directory.Delete(dir, true);
        }

        // The calls that ZipFile_cls.PerformeExtract makes, less its licence key line.
        private static void Extract(string zip, string target)
        {
            DiskFile diskFile = new DiskFile(zip);
            AbstractFolder zipArchive = new Xceed.Zip.ZipArchive(diskFile);
            DiskFolder rootFolder = new DiskFolder(target);
            zipArchive.CopyFilesTo(rootFolder, true, true);
        }

        // Debian's zip, run in <dir>/in on the files written there.
        private string RunZip(string options, string file, string text)
        {
            // The file name can hold a subfolder, such as "sub/z64.txt".
            Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(dir, "in", file)));
            File.WriteAllText(Path.Combine(dir, "in", file), text);
            File.SetLastWriteTime(Path.Combine(dir, "in", file), stamp);
            string zip = Path.Combine(dir, Guid.NewGuid() + ".zip");
            // The name is given relative to the working folder, so the entry names carry no temp
            // path.
            Process zipper = Process.Start(new ProcessStartInfo("zip", "-q -r " + options + " " + zip + " " + file) { WorkingDirectory = Path.Combine(dir, "in"), UseShellExecute = false });
            zipper.WaitForExit();
            Assert.Equal(0, zipper.ExitCode);
            return zip;
        }

        // Deflated entries with UTF-8 names, made by System.IO.Compression.
        private string MakeZip(params string[] nameAndText)
        {
            string zip = Path.Combine(dir, Guid.NewGuid() + ".zip");
            using (System.IO.Compression.ZipArchive archive = System.IO.Compression.ZipFile.Open(zip, ZipArchiveMode.Create))
            {
                // Arguments come in pairs: a name at each even index, its text right after it.
                for (int i = 0; i < nameAndText.Length; i += 2)
                {
                    ZipArchiveEntry entry = archive.CreateEntry(nameAndText[i], System.IO.Compression.CompressionLevel.Optimal);
                    entry.LastWriteTime = stamp;
                    using (StreamWriter writer = new StreamWriter(entry.Open()))
                    {
                        writer.Write(nameAndText[i + 1]);
                    }
                }
            }
            return zip;
        }

        [Fact]
        public void ExtractsNestedDeflatedEntriesWithTheirNamesAndTimes()
        {
            // Repeated text makes deflate actually compress; the tail checks that the data's end
            // survives.
            string big = new string('a', 20000) + "end";
            string zip = MakeZip("top.txt", "at the top", "bin/app/Ärger.txt", big, "bin/readme.txt", "hello");
            string target = Path.Combine(dir, "out");

            Extract(zip, target);

            Assert.Equal("at the top", File.ReadAllText(Path.Combine(target, "top.txt")));
            Assert.Equal(big, File.ReadAllText(Path.Combine(target, "bin", "app", "Ärger.txt")));
            Assert.Equal("hello", File.ReadAllText(Path.Combine(target, "bin", "readme.txt")));
            Assert.Equal(stamp, File.GetLastWriteTime(Path.Combine(target, "bin", "app", "Ärger.txt")));
        }

        [Fact]
        public void ADamagedCentralDirectoryIsAnInvalidZipStructure()
        {
            string zip = MakeZip("a.txt", "text");
            byte[] bytes = File.ReadAllBytes(zip);
            // With no archive comment, the end record is the last 22 bytes, so its signature
            // starts 22 from the end.
            bytes[bytes.Length - 22] = 0;   // the end header's signature
            File.WriteAllBytes(zip, bytes);

            Assert.ThrowsAny<InvalidZipStructureException>(() => Extract(zip, Path.Combine(dir, "out")));
        }

        [Fact]
        public void ADamagedEntryFailsItsCrcAndIsNotCopied()
        {
            // Stored with -0, so the text lies in the file as it is and can be found and changed.
            string zip = RunZip("-0", "a.txt", "some stored text");
            byte[] bytes = File.ReadAllBytes(zip);
            // ASCII decoding maps each byte to one character, so the string index is the byte
            // offset.
            int data = Encoding.ASCII.GetString(bytes).IndexOf("some stored text", StringComparison.Ordinal);
            // One changed data byte leaves every header valid, so only the CRC check can catch it.
            bytes[data] = (byte)'S';
            File.WriteAllBytes(zip, bytes);
            string target = Path.Combine(dir, "out");

            Exception error = Assert.ThrowsAny<FileSystemIOException>(() => Extract(zip, target));

            Assert.Contains("CRC", error.InnerException.Message);
            // A failed CRC leaves no partial file behind.
            Assert.False(File.Exists(Path.Combine(target, "a.txt")));
        }

        [Fact]
        public void ANonEmptyLicenceKeyIsRefusedAndNoKeyStillExtracts()
        {
            // Setting any non-empty key throws, and the key still reads as empty afterwards.
            Assert.Throws<LicenseException>(() => Xceed.Zip.Licenser.LicenseKey = "YOUR-XCEED-ZIP-LICENSE-KEY");
            Assert.Throws<LicenseException>(() => Xceed.FileSystem.Licenser.LicenseKey = "ANY-KEY");
            Assert.Throws<LicenseException>(() => Xceed.Compression.Licenser.LicenseKey = "ANY-KEY");
            Assert.Equal("", Xceed.Zip.Licenser.LicenseKey);

            string zip = MakeZip("a.txt", "text");
            Extract(zip, Path.Combine(dir, "out"));

            Assert.Equal("text", File.ReadAllText(Path.Combine(dir, "out", "a.txt")));
        }

        [Fact]
        public void AStoredZip64ArchiveMadeByZipReads()
        {
            // -fz forces Zip64 records even for a small file; -0 stores it.
            string zip = RunZip("-0 -fz", "sub/z64.txt", "zip64 text");

            Extract(zip, Path.Combine(dir, "out"));

            string file = Path.Combine(dir, "out", "sub", "z64.txt");
            Assert.Equal("zip64 text", File.ReadAllText(file));
            Assert.Equal(stamp, File.GetLastWriteTime(file));
        }

        // Names without the UTF-8 flag are in code page 437.
        private static System.IO.Compression.ZipArchive OpenWithDotNet(string zip)
        {
            return System.IO.Compression.ZipFile.Open(zip, ZipArchiveMode.Read, Encoding.GetEncoding(437));
        }

        private static string ReadBack(string zip, string name)
        {
            using (System.IO.Compression.ZipArchive archive = OpenWithDotNet(zip))
            using (StreamReader reader = new StreamReader(archive.GetEntry(name).Open()))
            {
                return reader.ReadToEnd();
            }
        }

        [Fact]
        public void AFolderCopiedIntoANewZipReadsBack()
        {
            string source = Path.Combine(dir, "in");
            Directory.CreateDirectory(Path.Combine(source, "sub"));
            File.WriteAllText(Path.Combine(source, "a.txt"), "first file");
            File.WriteAllText(Path.Combine(source, "sub", "Ärger.txt"), new string('b', 5000));
            File.SetLastWriteTime(Path.Combine(source, "sub", "Ärger.txt"), stamp);
            File.WriteAllText(Path.Combine(source, "empty.txt"), "");
            File.WriteAllText(Path.Combine(source, "Größe.txt"), "size");
            string zip = Path.Combine(dir, "new.zip");

            new DiskFolder(source).CopyFilesTo(new Xceed.Zip.ZipArchive(new DiskFile(zip)), true, true);

            // unzip -t tests the CRC of every entry. Its output is read before waiting, so a full
            // pipe cannot stall the process.
            Process unzip = Process.Start(new ProcessStartInfo("unzip", "-t " + zip) { UseShellExecute = false, RedirectStandardOutput = true });
            unzip.StandardOutput.ReadToEnd();
            unzip.WaitForExit();
            Assert.Equal(0, unzip.ExitCode);
            Assert.Equal("first file", ReadBack(zip, "a.txt"));
            Assert.Equal(new string('b', 5000), ReadBack(zip, "sub/Ärger.txt"));
            Assert.Equal("", ReadBack(zip, "empty.txt"));
            // These names match whether they are stored as flagged UTF-8 or in code page 437,
            // since Ä, ö and ß all exist there.
            Assert.Equal("size", ReadBack(zip, "Größe.txt"));
            using (System.IO.Compression.ZipArchive archive = OpenWithDotNet(zip))
            {
                Assert.Equal(stamp, archive.GetEntry("sub/Ärger.txt").LastWriteTime.DateTime);
                // 5000 repeated bytes ending up smaller shows the entry was compressed, not
                // stored.
                Assert.True(archive.GetEntry("sub/Ärger.txt").CompressedLength < 5000);
            }
        }

        // Descends every folder but the one named "skip".
        private class SkipFolder : Filter
        {
            public SkipFolder() : base(FilterScope.Recurse) { }

            public override bool IsItemMatching(FileSystemItem item)
            {
                return item.Name != "skip";
            }
        }

        [Fact]
        public void AFolderMovedIntoAZipLeavesTheSubfoldersItsFiltersSkip()
        {
            string source = Path.Combine(dir, "in");
            Directory.CreateDirectory(Path.Combine(source, "keep"));
            Directory.CreateDirectory(Path.Combine(source, "skip"));
            File.WriteAllText(Path.Combine(source, "keep", "a.txt"), "moved");
            File.WriteAllText(Path.Combine(source, "skip", "b.txt"), "stays");
            string zip = Path.Combine(dir, "moved.zip");

            // A move deletes each source file it zips; the filter keeps "skip" out of both sides.
            new DiskFolder(source).MoveFilesTo(new Xceed.Zip.ZipArchive(new DiskFile(zip)), true, true, new SkipFolder());

            Assert.Equal("moved", ReadBack(zip, "keep/a.txt"));
            Assert.False(File.Exists(Path.Combine(source, "keep", "a.txt")));
            Assert.Equal("stays", File.ReadAllText(Path.Combine(source, "skip", "b.txt")));
            // A fresh archive object reads what is on disk.
            Assert.False(new Xceed.Zip.ZipArchive(new DiskFile(zip)).GetFile("skip/b.txt").Exists);
        }

        [Fact]
        public void DeflateLevelsReadAsTheyAreWritten()
        {
            string zip = RunZip("", "a.txt", new string('a', 1000));
            Xceed.Zip.ZipArchive archive = new Xceed.Zip.ZipArchive(new DiskFile(zip));
            // zip's default level reads back as Normal.
            Assert.Equal(Xceed.Compression.CompressionLevel.Normal, ((ZippedFile)archive.GetFile("a.txt")).CompressionLevel);

            ZippedFile high = (ZippedFile)archive.GetFile("high.txt");
            high.Create();
            using (Stream stream = high.OpenWrite(Xceed.Compression.CompressionMethod.Deflated, Xceed.Compression.CompressionLevel.Highest, "", EncryptionMethod.Compatible, 0))
                stream.Write(new byte[1000], 0, 1000);

            Assert.Equal(Xceed.Compression.CompressionLevel.Highest, ((ZippedFile)new Xceed.Zip.ZipArchive(new DiskFile(zip)).GetFile("high.txt")).CompressionLevel);
            // Keeps the item alive until the archive has been read again, as in the split-zip
            // test.
            GC.KeepAlive(high);
        }

        [Fact]
        public void AnEntryWithALargeExtraFieldExtracts()
        {
            // A 40000-byte extra field of an unknown kind is put in the entry's central header.
            byte[] bytes = File.ReadAllBytes(MakeZip("a.txt", "text"));
            // The end record is the last 22 bytes; the central directory offset sits at byte 16 of
            // it, which is 6 from the end.
            int central = BitConverter.ToInt32(bytes, bytes.Length - 6);
            // A central header is 46 fixed bytes followed by the name, whose length is at offset
            // 28; the extra field starts right after the name.
            int nameEnd = central + 46 + BitConverter.ToUInt16(bytes, central + 28);
            byte[] extra = new byte[4 + 40000];
            // The header id and data size are two bytes each, so the field is 40004 bytes long.
            BitConverter.GetBytes((ushort)0xCAFE).CopyTo(extra, 0);
            BitConverter.GetBytes((ushort)40000).CopyTo(extra, 2);
            // The extra-field length at offset 30 grows by 40004; it must stay within 65535.
            BitConverter.GetBytes((ushort)(BitConverter.ToUInt16(bytes, central + 30) + extra.Length)).CopyTo(bytes, central + 30);
            // The central directory size sits 12 bytes into the end record, 10 from the end. Its
            // offset stays right because the insert comes after the directory's start.
            BitConverter.GetBytes(BitConverter.ToInt32(bytes, bytes.Length - 10) + extra.Length).CopyTo(bytes, bytes.Length - 10);
            string zip = Path.Combine(dir, "extra.zip");
            using (FileStream stream = File.Create(zip))
            {
                // The entry is copied up to the end of its name, then the new field, then
                // everything after.
                stream.Write(bytes, 0, nameEnd);
                stream.Write(extra, 0, extra.Length);
                stream.Write(bytes, nameEnd, bytes.Length - nameEnd);
            }

            Extract(zip, Path.Combine(dir, "out"));

            Assert.Equal("text", File.ReadAllText(Path.Combine(dir, "out", "a.txt")));
        }

        // CommitFile writes a zip in a zip through a temporary file, and is the same as its file.
        [Fact]
        public void ACommitFileOnAZipInAZipWritesThroughItsHost()
        {
            string outer = Path.Combine(dir, "outer.zip");
            using (System.IO.Compression.ZipArchive outerArchive = System.IO.Compression.ZipFile.Open(outer, ZipArchiveMode.Create))
                outerArchive.CreateEntryFromFile(MakeZip("a.txt", "old"), "in.zip");
            AbstractFile entry = new Xceed.Zip.ZipArchive(new DiskFile(outer)).GetFile("in.zip");
            Xceed.Utils.Storage.CommitFile commit = new Xceed.Utils.Storage.CommitFile(entry);

            Assert.True(commit.IsSameAs(entry));
            using (Stream stream = commit.OpenWrite(true))
                stream.Write(Encoding.ASCII.GetBytes("new"), 0, 3);
            // Keeps the entry alive until the write through the commit file has finished.
            GC.KeepAlive(entry);

            Assert.Equal("new", ReadBack(outer, "in.zip"));
        }

        [Fact]
        public void AnUpdateAddsReplacesDeletesRenamesAndSetsComments()
        {
            string zip = MakeZip("keep.txt", "kept", "old.txt", "old text", "gone.txt", "gone", "name.txt", "renamed");
            Xceed.Zip.ZipArchive archive = new Xceed.Zip.ZipArchive(new DiskFile(zip));

            using (Stream stream = archive.GetFile("added.txt").CreateWrite())
                stream.Write(Encoding.ASCII.GetBytes("added"), 0, 5);
            using (Stream stream = archive.GetFile("old.txt").OpenWrite(true))
                stream.Write(Encoding.ASCII.GetBytes("new text"), 0, 8);
            archive.GetFile("gone.txt").Delete();
            archive.GetFile("name.txt").Name = "other.txt";
            ((ZippedFile)archive.GetFile("keep.txt")).Comment = "file comment";
            archive.Comment = "zip comment";

            // No save step is called, so each change must already be on disk when read back.
            Xceed.Zip.ZipArchive reread = new Xceed.Zip.ZipArchive(new DiskFile(zip));
            Assert.Equal("zip comment", reread.Comment);
            Assert.Equal("file comment", ((ZippedFile)reread.GetFile("keep.txt")).Comment);
            Assert.False(reread.GetFile("gone.txt").Exists);
            Assert.Equal("kept", ReadBack(zip, "keep.txt"));
            Assert.Equal("new text", ReadBack(zip, "old.txt"));
            Assert.Equal("added", ReadBack(zip, "added.txt"));
            Assert.Equal("renamed", ReadBack(zip, "other.txt"));
        }

        private static string ReadEntry(AbstractFolder archive, string name, string password)
        {
            using (StreamReader reader = new StreamReader(((ZippedFile)archive.GetFile(name)).OpenRead(password)))
            {
                return reader.ReadToEnd();
            }
        }

        [Fact]
        public void ZipCryptoAndAesEntriesReadBackWithTheirPasswordOnly()
        {
            string zip = Path.Combine(dir, "secret.zip");
            Xceed.Zip.ZipArchive archive = new Xceed.Zip.ZipArchive(new DiskFile(zip));
            byte[] text = Encoding.ASCII.GetBytes(new string('s', 3000));
            archive.GetFile("crypto.txt").Create();
            archive.GetFile("aes.txt").Create();

            // One entry is stored with the traditional encryption, the other deflated with 256-bit
            // AES.
            using (Stream stream = ((ZippedFile)archive.GetFile("crypto.txt")).OpenWrite(Xceed.Compression.CompressionMethod.Stored, Xceed.Compression.CompressionLevel.None, "pass", EncryptionMethod.Compatible, 0))
                stream.Write(text, 0, text.Length);
            using (Stream stream = ((ZippedFile)archive.GetFile("aes.txt")).OpenWrite(Xceed.Compression.CompressionMethod.Deflated, Xceed.Compression.CompressionLevel.Highest, "pass", EncryptionMethod.WinZipAes, 256))
                stream.Write(text, 0, text.Length);

            Xceed.Zip.ZipArchive reread = new Xceed.Zip.ZipArchive(new DiskFile(zip));
            Assert.Equal(new string('s', 3000), ReadEntry(reread, "crypto.txt", "pass"));
            Assert.Equal(new string('s', 3000), ReadEntry(reread, "aes.txt", "pass"));
            Assert.Equal(256, ((ZippedFile)reread.GetFile("aes.txt")).EncryptionStrength);
            // The check byte refuses 255 wrong passwords in 256; the CRC refuses the others.
            Exception wrong = Record.Exception(() => ReadEntry(reread, "crypto.txt", "wrong"));
            Assert.True(wrong is InvalidDecryptionPasswordException || wrong is IOException);
            Assert.Throws<InvalidDecryptionPasswordException>(() => ReadEntry(reread, "aes.txt", "wrong"));
            // An empty password is refused as well.
            Assert.Throws<InvalidDecryptionPasswordException>(() => ReadEntry(reread, "aes.txt", ""));
        }

        [Fact]
        public void AZipEncryptedByZipReads()
        {
            // zip -P encrypts with the traditional zip scheme.
            string zip = RunZip("-P pass", "a.txt", "encrypted text");

            Assert.Equal("encrypted text", ReadEntry(new Xceed.Zip.ZipArchive(new DiskFile(zip)), "a.txt", "pass"));
        }

        [Fact]
        public void AZipInsideAZipReads()
        {
            string inner = MakeZip("sub/inner.txt", "inner text");
            string outer = Path.Combine(dir, "outer.zip");
            using (System.IO.Compression.ZipArchive outerArchive = System.IO.Compression.ZipFile.Open(outer, ZipArchiveMode.Create))
                outerArchive.CreateEntryFromFile(inner, "in.zip");

            // The inner archive is opened straight over the outer entry, with no extraction to
            // disk.
            Xceed.Zip.ZipArchive archive = new Xceed.Zip.ZipArchive(new Xceed.Zip.ZipArchive(new DiskFile(outer)).GetFile("in.zip"));

            Assert.Equal("inner text", ReadEntry(archive, "sub/inner.txt", ""));
        }

        [Fact]
        public void ASplitZipMadeByZipReadsAcrossItsParts()
        {
            string text = new string('p', 150000) + "end";
            // About 150 KB in 64 KiB parts gives .z01, .z02 and the last part as .zip.
            string zip = RunZip("-0 -s 64k", "big.txt", text);
            Assert.True(File.Exists(Path.ChangeExtension(zip, ".z02")));

            Extract(zip, Path.Combine(dir, "out"));

            Assert.Equal(text, File.ReadAllText(Path.Combine(dir, "out", "big.txt")));
        }

        [Fact]
        public void AChangedSplitZipIsWrittenWholeInOneFile()
        {
            string text = new string('p', 150000) + "end";
            string zip = RunZip("-0 -s 64k", "big.txt", text);

            // The items give their handler back when collected, so they are kept while written.
            AbstractFile added = new Xceed.Zip.ZipArchive(new DiskFile(zip)).GetFile("added.txt");
            using (Stream stream = added.CreateWrite())
                stream.Write(Encoding.ASCII.GetBytes("added"), 0, 5);
            GC.KeepAlive(added);

            // System.IO.Compression reads only single-file archives, so reading both entries shows
            // the rewrite went into one file.
            Assert.Equal(text, ReadBack(zip, "big.txt"));
            Assert.Equal("added", ReadBack(zip, "added.txt"));
        }

        [Theory]
        [InlineData(Xceed.Compression.CompressionMethod.Deflated64)]
        [InlineData(Xceed.Compression.CompressionMethod.BZip2)]
        [InlineData(Xceed.Compression.CompressionMethod.LZMA)]
        [InlineData(Xceed.Compression.CompressionMethod.PPMd)]
        [InlineData(Xceed.Compression.CompressionMethod.BWT)]
        public void AnEntryWrittenWithAMethodReadsBack(Xceed.Compression.CompressionMethod method)
        {
            // More than 64 KiB of input, so the data runs past the largest Deflate64 window.
            string text = new string('m', 70000) + "some text to code";
            string zip = Path.Combine(dir, "methods.zip");
            ZippedFile file = (ZippedFile)new Xceed.Zip.ZipArchive(new DiskFile(zip)).GetFile("entry.txt");
            file.Create();

            using (Stream stream = file.OpenWrite(method, Xceed.Compression.CompressionLevel.Normal, "", EncryptionMethod.Compatible, 0))
                stream.Write(Encoding.ASCII.GetBytes(text), 0, text.Length);
            ZippedFile empty = (ZippedFile)file.ParentFolder.GetFile("empty.txt");
            empty.Create();
            // A zero-length entry is opened and closed without any data for each method.
            empty.OpenWrite(method, Xceed.Compression.CompressionLevel.Normal, "", EncryptionMethod.Compatible, 0).Close();
            GC.KeepAlive(file);

            ZippedFile reread = (ZippedFile)new Xceed.Zip.ZipArchive(new DiskFile(zip)).GetFile("entry.txt");
            Assert.Equal(method, reread.CompressionMethod);
            Assert.Equal(text, ReadEntry(reread.ParentFolder, "entry.txt", ""));
            Assert.Equal("", ReadEntry(reread.ParentFolder, "empty.txt", ""));
        }

        [Theory]
        [InlineData("Deflate64")]
        [InlineData("BZip2")]
        [InlineData("LZMA")]
        [InlineData("PPMd")]
        public void AZipMadeBy7zWithAMethodExtracts(string method)
        {
            string text = new string('7', 70000) + "seven";
            Directory.CreateDirectory(Path.Combine(dir, "in"));
            File.WriteAllText(Path.Combine(dir, "in", "a.txt"), text);
            string zip = Path.Combine(dir, method + ".zip");
            Process sevenZip = Process.Start(new ProcessStartInfo("7z", "a -tzip -mm=" + method + " " + zip + " a.txt") { WorkingDirectory = Path.Combine(dir, "in"), UseShellExecute = false, RedirectStandardOutput = true });
            // Output is read before waiting, so a full pipe cannot stall 7z.
            sevenZip.StandardOutput.ReadToEnd();
            sevenZip.WaitForExit();
            Assert.Equal(0, sevenZip.ExitCode);

            Extract(zip, Path.Combine(dir, "out"));

            Assert.Equal(text, File.ReadAllText(Path.Combine(dir, "out", "a.txt")));
        }

        [Fact]
        public void AZipWrittenByZipWriterReadsBack()
        {
            string zip = Path.Combine(dir, "writer.zip");
            using (FileStream stream = File.Create(zip))
            using (Xceed.Zip.ReaderWriter.ZipWriter writer = new Xceed.Zip.ReaderWriter.ZipWriter(stream))
            {
                byte[] text = Encoding.ASCII.GetBytes(new string('w', 4000));
                writer.WriteItemLocalHeader(new Xceed.Zip.ReaderWriter.ZipItemLocalHeader("deflated.txt"));
                writer.WriteItemData(text, 0, text.Length);
                // Stored with the traditional encryption; only 10 bytes are written, to check that
                // the sizes come out right.
                writer.WriteItemLocalHeader(new Xceed.Zip.ReaderWriter.ZipItemLocalHeader("stored.txt", Xceed.Compression.CompressionMethod.Stored, Xceed.Compression.CompressionLevel.None, EncryptionMethod.Compatible, "pass"));
                writer.WriteItemData(text, 0, 10);
                // Writes the central directory and the end record, with the archive comment.
                writer.CloseZipFile(new Xceed.Zip.ReaderWriter.ZipEndHeader("written"));
            }

            Xceed.Zip.ZipArchive archive = new Xceed.Zip.ZipArchive(new DiskFile(zip));
            Assert.Equal("written", archive.Comment);
            Assert.Equal(new string('w', 4000), ReadEntry(archive, "deflated.txt", ""));
            Assert.Equal(new string('w', 10), ReadEntry(archive, "stored.txt", "pass"));
        }

        [Fact]
        public void GZipDataIsReadBothWaysAndADamagedCrcIsRefused()
        {
            byte[] text = Encoding.ASCII.GetBytes(new string('g', 3000) + "zip");
            byte[] ours = Xceed.Compression.Formats.GZipCompressedStream.Compress(text);
            MemoryStream theirs = new MemoryStream();
            using (GZipStream gzip = new GZipStream(theirs, CompressionMode.Compress, true))
                gzip.Write(text, 0, text.Length);

            MemoryStream read = new MemoryStream();
            using (GZipStream gzip = new GZipStream(new MemoryStream(ours), CompressionMode.Decompress))
                gzip.CopyTo(read);
            Assert.Equal(text, read.ToArray());
            Assert.Equal(text, Xceed.Compression.Formats.GZipCompressedStream.Decompress(theirs.ToArray()));
            // Empty input still gives a valid gzip stream, which reads as end of data at once.
            using (GZipStream gzip = new GZipStream(new MemoryStream(Xceed.Compression.Formats.GZipCompressedStream.Compress(new byte[0])), CompressionMode.Decompress))
                Assert.Equal(-1, gzip.ReadByte());

            // A gzip footer is the CRC-32 and then the size, 4 bytes each, so the CRC starts 8
            // bytes from the end.
            ours[ours.Length - 8] ^= 1;   // the CRC-32 of the footer
            Assert.Throws<IOException>(() => Xceed.Compression.Formats.GZipCompressedStream.Decompress(ours));
        }

        [Fact]
        public void LzmaDataRoundTripsAndXzOutputReads()
        {
            byte[] text = Encoding.ASCII.GetBytes(new string('l', 3000) + "zma");
            Assert.Equal(text, Xceed.Compression.Formats.LZMACompressedStream.Decompress(Xceed.Compression.Formats.LZMACompressedStream.Compress(text)));

            File.WriteAllBytes(Path.Combine(dir, "a.txt"), text);
            // --format=lzma writes the older .lzma container; -k keeps a.txt and writes a.txt.lzma
            // next to it.
            Process xz = Process.Start(new ProcessStartInfo("xz", "--format=lzma -k a.txt") { WorkingDirectory = dir, UseShellExecute = false });
            xz.WaitForExit();
            Assert.Equal(0, xz.ExitCode);

            Assert.Equal(text, Xceed.Compression.Formats.LZMACompressedStream.Decompress(File.ReadAllBytes(Path.Combine(dir, "a.txt.lzma"))));
        }
    }
}
