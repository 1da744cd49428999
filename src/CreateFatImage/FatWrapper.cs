/*
 * Formats a FAT volume by hand and then delegates directory creation and file import to one static
 * DiscUtils FatFileSystem. Format lays out the boot sector, FSInfo and FAT heads on a stream taken
 * from CFsWrapper. Mount then opens that same stream, and Mkdir and Import work on the mounted
 * volume until Unmount disposes it. Every public operation goes through call, which turns
 * exceptions into a printed message and a false result.
 */
using System;
using System.IO;
using System.Text;
using DiscUtils.Fat;

namespace ImageCreator
{
    /// <summary>
    /// FAT文件系统操作的封装：自行格式化卷，其余操作交给DiscUtils.Fat。路径形如"A:/dir/file"
    /// </summary>
    public class FatWrapper
    {
        private const int sectorSize = 512;
        private static FatFileSystem _fs;

        public static void Init()
        {
            _fs = null;
        }

        /// <summary>
        /// 按"FAT16:4"(FAT类型:每簇扇区数)在句柄对应的文件上从偏移0处格式化fatDskSzKb大小的卷。
        /// 与FatFs的f_mkfs一样，FAT12/FAT16由得出的簇数决定
        /// </summary>
        public static bool Format(int fHdl, int fatDskSzKb, string fatString)
        {
            string[] parts = fatString.Split(':');
            int sectorsPerCluster;
            // A string without exactly one colon, with a non-numeric or zero cluster size, or with
            // an unknown type name is rejected before any I/O.
            if (parts.Length != 2 || !int.TryParse(parts[1], out sectorsPerCluster) || sectorsPerCluster == 0 ||
                (parts[0] != "FAT12" && parts[0] != "FAT16" && parts[0] != "FAT32"))
            {
                return false;
            }
            bool fat32 = parts[0] == "FAT32";
            // Each KB is two 512-byte sectors.
            long sectors = fatDskSzKb * 2L;
            int reservedSectors = fat32 ? 32 : 1;
            // FAT12/16 keep 512 fixed 32-byte root entries, which is 32 sectors. FAT32 keeps its
            // root directory in a cluster.
            int rootEntryCnt = fat32 ? 0 : 512;
            int bits = fat32 ? 32 : 12;
            int fatSectors = 1;
            long clusters;
            // The FAT size and the cluster count depend on each other. The loop grows fatSectors
            // until it covers clusters+2 entries, and switches from 12 to 16 bits once the count
            // reaches 4085. Example, 2048 KB and "FAT16:1": 4096 sectors give 4061 clusters and 12
            // FAT sectors. That gives 4039 clusters, which still fit in 12 sectors, so the loop
            // stops with a FAT12 count.
            while (true)
            {
                clusters = (sectors - reservedSectors - rootEntryCnt * 32 / sectorSize - 2 * fatSectors) / sectorsPerCluster;
                int needed = (int)(((clusters + 2) * bits + sectorSize * 8 - 1) / (sectorSize * 8));
                if (needed > fatSectors)
                {
                    fatSectors = needed;
                }
                else if (bits == 12 && clusters >= 4085)
                {
                    bits = 16;
                }
                else
                {
                    break;
                }
            }
            // FAT32 needs at least 65525 clusters and FAT12/16 at most 65524. For 2048 KB and
            // "FAT32:1", the loop settles on 4000 clusters and the format fails.
            if (fat32 ? clusters < 65525 : clusters > 65524)
            {
                return false;
            }
            // The FAT12/FAT16 choice comes from the final cluster count, so a "FAT16" request can
            // produce a FAT12 volume.
            string fatType = fat32 ? "FAT32" : clusters < 4085 ? "FAT12" : "FAT16";
            // The 16-bit total-sector field is used only when the count fits. Otherwise the 32-bit
            // field at offset 32 holds it.
            bool smallVolume = !fat32 && sectors < 0x10000;

            byte[] boot = new byte[sectorSize];
            boot[0] = 0xEB;
            // The jump skips the BPB, which is longer on FAT32.
            boot[1] = (byte)(fat32 ? 0x58 : 0x3C);
            boot[2] = 0x90;
            Encoding.ASCII.GetBytes("MSWIN4.1").CopyTo(boot, 3);
            put(boot, 11, sectorSize, 2);
            boot[13] = (byte)sectorsPerCluster;
            put(boot, 14, reservedSectors, 2);
            // Two FAT copies, media byte 0xF8, and 63 sectors per track with 255 heads as the
            // geometry.
            boot[16] = 2;
            put(boot, 17, rootEntryCnt, 2);
            put(boot, 19, smallVolume ? sectors : 0, 2);
            boot[21] = 0xF8;
            put(boot, 22, fat32 ? 0 : fatSectors, 2);
            put(boot, 24, 63, 2);
            put(boot, 26, 255, 2);
            put(boot, 32, smallVolume ? 0 : sectors, 4);
            int ext = 36;
            if (fat32)
            {
                put(boot, 36, fatSectors, 4);
                put(boot, 44, 2, 4);    //根目录所在簇
                put(boot, 48, 1, 2);    //FSInfo扇区
                put(boot, 50, 6, 2);    //备份引导扇区
                ext = 64;
            }
            // The extended block holds drive number 0x80 and signature 0x29, then the 11-byte
            // label and the 8-byte type string at ext+7.
            boot[ext] = 0x80;
            boot[ext + 2] = 0x29;
            Encoding.ASCII.GetBytes("NO NAME    " + fatType + "   ").CopyTo(boot, ext + 7);
            put(boot, 510, 0xAA55, 2);

            byte[] fatHead = new byte[fat32 ? 12 : 4];
            // Entries 0 and 1 are reserved. FAT32 also ends the root directory chain in entry 2.
            put(fatHead, 0, fat32 ? 0x0FFFFFF8 : 0xFFFFFFF8, 4);
            if (fat32)
            {
                put(fatHead, 4, 0x0FFFFFFF, 4);
                put(fatHead, 8, 0x0FFFFFFF, 4);     //根目录簇的结束标记
            }
            // Two 12-bit entries fill 3 bytes.
            int fatHeadLen = fatType == "FAT12" ? 3 : fatHead.Length;
            // 簇数之后多出的FAT表项标为已用：DiscUtils按FAT表的长度分配簇，否则卷满后会把数据写到卷外
            int usedLen = (int)(((clusters + 2) * (fatType == "FAT12" ? 12 : bits) + 7) / 8);
            // usedLen counts 12-bit entries for FAT12 even if the loop left bits at 16. In the
            // 2048 KB FAT12 case it is 6062 bytes, so 82 bytes of each 6144-byte FAT become 0xFF.
            byte[] slack = new byte[fatSectors * sectorSize - usedLen];
            for (int i = 0; i < slack.Length; i++)
            {
                slack[i] = 0xFF;
            }

            return call(() =>
            {
                Stream fs = CFsWrapper.getStream(fHdl);
                // 先将整个卷清零：DiscUtils不清空新建文件夹的簇，createFile填充的0xFF会成为无效目录项；
                // 且create(src, dest, diskKb)创建的镜像文件可能比卷小，DiscUtils读到文件末尾之后会失败
                byte[] zero = new byte[1024];
                fs.Position = 0;
                for (int i = 0; i < fatDskSzKb; i++)
                {
                    fs.Write(zero, 0, zero.Length);
                }
                // The boot sector is written after the zero fill so the fill cannot overwrite it.
                write(fs, 0, boot, boot.Length);
                if (fat32)
                {
                    byte[] fsInfo = new byte[sectorSize];
                    put(fsInfo, 0, 0x41615252, 4);
                    put(fsInfo, 484, 0x61417272, 4);
                    put(fsInfo, 488, 0xFFFFFFFF, 4);    //空闲簇数未知
                    put(fsInfo, 492, 0xFFFFFFFF, 4);    //下一空闲簇未知
                    put(fsInfo, 508, 0xAA550000, 4);
                    write(fs, 1, fsInfo, fsInfo.Length);
                    // Sector 6 matches the backup-boot field set at offset 50.
                    write(fs, 6, boot, boot.Length);
                }
                write(fs, reservedSectors, fatHead, fatHeadLen);
                write(fs, reservedSectors + fatSectors, fatHead, fatHeadLen);
                for (int i = 0; i < 2; i++)
                {
                    // The slack follows usedLen inside each of the two FAT copies.
                    fs.Position = (reservedSectors + i * fatSectors) * (long)sectorSize + usedLen;
                    fs.Write(slack, 0, slack.Length);
                }
                fs.Flush();
            });
        }

        public static bool Mount(int fHdl, int fatDskSzKb)
        {
            return call(() => _fs = new FatFileSystem(CFsWrapper.getStream(fHdl)));
        }

        public static bool Unmount()
        {
            return call(() =>
            {
                // Calling this when nothing is mounted throws on the null _fs, so it returns
                // false.
                _fs.Dispose();
                _fs = null;
            });
        }

        public static bool Mkdir(string fatPath)
        {
            return call(() => _fs.CreateDirectory(getPath(fatPath)));
        }

        /// <summary>
        /// 将句柄对应的整个文件写入FAT文件，已有的同名文件先删除(OpenFile以FileMode.Create覆盖时会泄漏其第一个簇)
        /// </summary>
        public static bool Import(int fHdl, string fatPath)
        {
            return call(() =>
            {
                string path = getPath(fatPath);
                if (_fs.FileExists(path))
                {
                    _fs.DeleteFile(path);
                }
                Stream src = CFsWrapper.getStream(fHdl);
                // The whole source is copied from its start, regardless of earlier reads.
                src.Position = 0;
                using (Stream dest = _fs.OpenFile(path, FileMode.Create, FileAccess.ReadWrite))
                {
                    src.CopyTo(dest);
                }
            });
        }

        private static bool call(Action action)
        {
            try
            {
                action();
            }
            catch (Exception e)
            {
                // The message goes to the console, and the caller only sees false.
                Console.WriteLine(e.Message);
                return false;
            }
            return true;
        }

        private static string getPath(string fatPath)
        {
            // "A:/dir/file" becomes "\dir\file". A path without a colon keeps its full text,
            // because IndexOf returns -1.
            return fatPath.Substring(fatPath.IndexOf(':') + 1).Replace('/', '\\');
        }

        private static void put(byte[] buf, int offset, long value, int len)
        {
            for (int i = 0; i < len; i++)
            {
                // Little-endian: 0xAA55 at offset 510 stores 0x55 and then 0xAA.
                buf[offset + i] = (byte)(value >> (8 * i));
            }
        }

        private static void write(Stream fs, long sector, byte[] buf, int len)
        {
            fs.Position = sector * sectorSize;
            fs.Write(buf, 0, len);
        }
    }
}
