/*
 * xUnit tests that build images from a temporary source folder and check the results. Each image
 * is mounted with DiscUtils from an in-memory copy, and its files are read back and compared byte
 * for byte with the sources. Further tests cover the command line, size queries, log comparison,
 * decryption of encrypted fonts, FAT type selection, and Format's argument checks.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using DiscUtils.Fat;
using ImageCreator;
using Xunit;

namespace ImageCreator.Tests
{
    public class FatImageCreatorTests : IDisposable
    {
        /// <summary>
        /// xUnit makes a new instance per test, so each test gets its own folder, and Dispose
        /// deletes it.
        /// </summary>
        private readonly string _dir = Path.Combine(Path.GetTempPath(), "CreateFatImageTests_" + Guid.NewGuid().ToString("N"));
        private readonly string _src;
        private readonly string _img;

        public FatImageCreatorTests()
        {
            _src = Path.Combine(_dir, "src");
            _img = Path.Combine(_dir, "out.img");
            Directory.CreateDirectory(_src);
        }

        public void Dispose()
        {
            Directory.Delete(_dir, true);
        }

        private byte[] addFile(string relPath, int size)
        {
            byte[] data = new byte[size];
            // Seeding with the size gives the same bytes on every run.
            new Random(size).NextBytes(data);
            addFile(relPath, data);
            return data;
        }

        private void addFile(string relPath, byte[] data)
        {
            string path = Path.Combine(_src, relPath);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllBytes(path, data);
        }

        private static byte[] readBack(FatFileSystem fs, string path)
        {
            using (Stream s = fs.OpenFile(path, FileMode.Open, FileAccess.Read))
            using (MemoryStream ms = new MemoryStream())
            {
                s.CopyTo(ms);
                return ms.ToArray();
            }
        }

        private static FatFileSystem mount(string img)
        {
            // Loading the image into memory avoids holding the file open while the test rewrites
            // it.
            return new FatFileSystem(new MemoryStream(File.ReadAllBytes(img)));
        }

        private string compare()
        {
            // A nonzero result fails the test before the log is read.
            Assert.Equal(0, new FatImageCreator().compareFilesInfo(_src, _img));
            return File.ReadAllText(_img + "_CmpLog.txt");
        }

        [Fact]
        public void CreateDefaultHoldsNestedFilesWithLongNames()
        {
            byte[] big = addFile("big.bin", 300000);
            byte[] longName = addFile(@"sub/This is a long file name.txt", 100);
            byte[] deep = addFile(@"sub/deeper/d.dat", 10);
            Directory.CreateDirectory(Path.Combine(_src, "empty"));

            Assert.Equal(Err.Success, new FatImageCreator().create(_src, _img, FatType.DEFAULT, 64, 0));

            using (FatFileSystem fs = mount(_img))
            {
                Assert.Equal(big, readBack(fs, "big.bin"));
                Assert.Equal(longName, readBack(fs, @"sub\This is a long file name.txt"));
                Assert.Equal(deep, readBack(fs, @"sub\deeper\d.dat"));
                Assert.True(fs.DirectoryExists("empty"));
            }
            Assert.True(File.Exists(_img + "_ImgLog.txt"));
            // Latin-1 maps each byte to one char, so string indexes are byte offsets. The check is
            // that the DEEPER directory entry lies before big.bin's data.
            Encoding latin1 = Encoding.GetEncoding(28591);
            string raw = latin1.GetString(File.ReadAllBytes(_img));
            Assert.True(raw.IndexOf("DEEPER     ", StringComparison.Ordinal) < raw.IndexOf(latin1.GetString(big, 0, 64), StringComparison.Ordinal));

            Directory.CreateDirectory(Path.Combine(_src, @"sub/deeper/what?"));
            // A '?' in a folder name makes directory creation fail with MakeDir.
            Assert.Equal(Err.MakeDir, new FatImageCreator().create(_src, _img, FatType.DEFAULT, 64, 0));
        }

        [Fact]
        public void CreateOnDiskSizeFormatsTheWholeDisk()
        {
            byte[] data = addFile(@"sub/a.txt", 5000);

            Assert.Equal(Err.Success, new FatImageCreator().create(_src, _img, 4000));

            Assert.True(new FileInfo(_img).Length >= 4000 * 1024);
            using (FatFileSystem fs = mount(_img))
            {
                // 4000 KB at two sectors per KB.
                Assert.Equal(8000, fs.TotalSectors);
                Assert.Equal(data, readBack(fs, @"sub\a.txt"));
            }

            addFile(@"sub/big.bin", 300000);
            // A 300000-byte file cannot fit in a 200 KB disk, so the import step fails.
            Assert.Equal(Err.ImportFile, new FatImageCreator().create(_src, _img, 200));
        }

        [Fact]
        public void QuerySizeEqualsTheSizeOfTheCreatedImage()
        {
            addFile("a.bin", 200000);
            addFile(@"sub/b.bin", 3000);

            long kb = FatImageCreator.querySize(_src, FatType.DEFAULT, 64);
            new FatImageCreator().create(_src, _img, FatType.DEFAULT, 64, 0);

            // querySize reports KB, so it must equal the image length divided by 1024.
            Assert.Equal(new FileInfo(_img).Length / 1024, kb);
        }

        [Fact]
        public void CompareFindsNoDifferenceUntilAFileChanges()
        {
            addFile("a.txt", 10);
            addFile(@"sub/b.txt", 20);
            new FatImageCreator().create(_src, _img, FatType.DEFAULT, 64, 0);

            Assert.Contains("dif=0", compare());

            addFile(@"sub/b.txt", 21);
            string cmp = compare();
            // A one-byte size change is reported as differences, with the source line showing the
            // new size.
            Assert.Contains("dif=2", cmp);
            Assert.Contains("Res:/sub/b.txt 21", cmp);

            // A trailing separator on the source path must not change where files land in the
            // image.
            new FatImageCreator().create(_src + Path.DirectorySeparatorChar, _img, FatType.DEFAULT, 64, 0);
            using (FatFileSystem fs = mount(_img))
            {
                Assert.True(fs.FileExists(@"sub\b.txt"));
            }
            Assert.Contains("dif=0", compare());
        }

        [Fact]
        public void MainCreatesTheImageAndRejectsWrongArguments()
        {
            addFile("a.txt", 10);

            Assert.Equal(0, Program.Main(new[] { _src, _img, "DEFAULT", "64", "0" }));
            Assert.True(File.Exists(_img));

            // "FAT64" is not a FatType, so Main prints usage and returns -1.
            Assert.NotEqual(0, Program.Main(new[] { _src, _img, "FAT64", "64", "0" }));
        }

        [Fact]
        public void DecryptImportsEncryptedFontsPlainAndRiffResourcesAsTheyAre()
        {
            byte[] key = { 0x66, 0x20, 0x11, 0x6B, 0xAC, 0x86, 0xA0, 0xBC };
            byte[] plain = new byte[1000];
            new Random(1).NextBytes(plain);
            // The font is a 0x80-byte header, with "SFNT" at offset 0 and the DES key at offset
            // 26, followed by 1000 bytes of ECB ciphertext. 1000 is a multiple of 8, so no padding
            // is needed.
            byte[] header = new byte[0x80];
            Encoding.ASCII.GetBytes("SFNT").CopyTo(header, 0);
            key.CopyTo(header, 26);
            byte[] cipher;
            using (DES des = DES.Create())
            {
                des.Mode = CipherMode.ECB;
                des.Padding = PaddingMode.None;
                cipher = des.CreateEncryptor(key, null).TransformFinalBlock(plain, 0, plain.Length);
            }
            byte[] font = new byte[header.Length + cipher.Length];
            header.CopyTo(font, 0);
            cipher.CopyTo(font, header.Length);
            addFile("font.sfn", font);
            byte[] riff = Encoding.ASCII.GetBytes("RIFF plain sound data");
            addFile("s.sst", riff);

            FatImageCreator creator = new FatImageCreator();
            creator.Decrypt = true;
            Assert.Equal(Err.Success, creator.create(_src, _img, FatType.DEFAULT, 64, 0));
            using (FatFileSystem fs = mount(_img))
            {
                // With Decrypt set, the image holds only the plaintext without the header, while
                // the RIFF file is copied unchanged.
                Assert.Equal(plain, readBack(fs, "font.sfn"));
                Assert.Equal(riff, readBack(fs, "s.sst"));
            }

            Assert.Equal(Err.Success, new FatImageCreator().create(_src, _img, FatType.DEFAULT, 64, 0));
            using (FatFileSystem fs = mount(_img))
            {
                // Without Decrypt, the font is copied as stored.
                Assert.Equal(font, readBack(fs, "font.sfn"));
            }
        }

        [Fact]
        public void Fat16OnASmallFolderIsIllegal()
        {
            addFile("a.txt", 3000);

            // A 3000-byte folder is too small for a legal FAT16 cluster count.
            Assert.Equal(Err.FatInfoIllegal, new FatImageCreator().create(_src, _img, FatType.FAT16, 64, 0));
        }

        [Fact]
        public void DefaultOnAFolderNear2MbMakesAFat12Volume()
        {
            byte[] data = addFile("x.bin", 1800000);

            Assert.Equal(Err.Success, new FatImageCreator().create(_src, _img, FatType.DEFAULT, 64, 0));

            using (FatFileSystem fs = mount(_img))
            {
                // About 1.8 MB stays under 4085 clusters, so DEFAULT yields FAT12.
                Assert.Equal(DiscUtils.Fat.FatType.Fat12, fs.FatVariant);
                Assert.Equal(data, readBack(fs, "x.bin"));
            }
        }

        [Fact]
        public void SaveFilesInfoOnAMissingFolderIsResNotExist()
        {
            Assert.Equal(Err.ResNotExist, new FatImageCreator().saveFilesInfo(Path.Combine(_dir, "missing"), _img + "_ImgLog.txt"));
        }

        [Fact]
        public void FormatRejectsBadFatStringsAndCountsThatDoNotFit()
        {
            File.WriteAllBytes(_img, new byte[0]);
            // 0x8102 has the 0x100 create bit, and its low bits equal 2, so the file opens for
            // reading and writing.
            int hdl = CFsWrapper.CFsOpen(_img, 0x8102, 0x1d8);
            try
            {
                // No colon, zero sectors per cluster, and a 4000-cluster FAT32 all fail. "FAT16:1"
                // succeeds with 4039 clusters, formatted as FAT12.
                Assert.False(FatWrapper.Format(hdl, 2048, "FAT16"));
                Assert.False(FatWrapper.Format(hdl, 2048, "FAT16:0"));
                Assert.False(FatWrapper.Format(hdl, 2048, "FAT32:1"));
                Assert.True(FatWrapper.Format(hdl, 2048, "FAT16:1"));
            }
            finally
            {
                CFsWrapper.CFsClose(hdl);
            }
        }
    }
}
