/*
 * Provides the size arithmetic FatImageCreator uses to plan an image: the FAT type for a disk
 * size, sectors per cluster from per-type tables, the sectors an image needs for given content,
 * and the content size including directory entries. Sizes are in 512-byte sectors or bytes unless
 * the name says Kb; callers double KB to get sectors.
 */
using System;
using System.IO;

namespace ImageCreator
{
    /// <summary>
    /// Fat信息类，该类的方法用于计算磁盘镜像、簇大小、文件夹空间等属性
    /// </summary>
    public class FatInfo
    {
        /// <summary>
        /// One table row: disks with fewer sectors than DiskSectors, and not fewer than the
        /// previous row's count, use SectorPerCluster; 0 marks a range with no usable cluster size.
        /// </summary>
        private struct DskSecsPerClstr
        {
            private uint diskSectors;
            private Byte sectorPerCluster;
            public uint DiskSectors
            {
                get { return diskSectors; }
                set { diskSectors = value; }
            }
            public Byte SectorPerCluster
            {
                get { return sectorPerCluster; }
                set { sectorPerCluster = value; }
            }
            public DskSecsPerClstr(uint dskSectors, Byte sectorPerCluster)
            {
                diskSectors = dskSectors;
                this.sectorPerCluster = sectorPerCluster;
            }
        }
        /// <summary>
        /// Sector的大小为512Bytes
        /// Cluster的大小=Sectors/cluster*SectorSize
        /// </summary>
        private const int sectorSize = 512;
        /// <summary>
        /// Rows rise in DiskSectors and end at 0xFFFFFFFF so every lookup finds a row; dskTblFat
        /// holds the three tables in FatType order.
        /// </summary>
        private DskSecsPerClstr[] dskTblFat12;
        private DskSecsPerClstr[] dskTblFat16;
        private DskSecsPerClstr[] dskTblFat32;
        private DskSecsPerClstr[][] dskTblFat;

        public FatInfo()
        {
            dskTblFat12 = new DskSecsPerClstr[]
			{
				new DskSecsPerClstr(4085, 1),
				new DskSecsPerClstr(8170, 2),
				new DskSecsPerClstr(16340, 4),
				new DskSecsPerClstr(32680, 8),
				new DskSecsPerClstr(65360, 16),
				new DskSecsPerClstr(130720, 32),
				new DskSecsPerClstr(261440, 64),
				new DskSecsPerClstr(0xFFFFFFFF, 0), 
			};

            dskTblFat16 = new DskSecsPerClstr[]
			{
				new DskSecsPerClstr(4085, 0),
				new DskSecsPerClstr(8400, 1),
				new DskSecsPerClstr(32680, 2),
				new DskSecsPerClstr(262144, 4),
				new DskSecsPerClstr(524288, 8),
				new DskSecsPerClstr(1048576, 16),
				new DskSecsPerClstr(2097152, 32),
				new DskSecsPerClstr(4194304, 64),
				new DskSecsPerClstr(0xFFFFFFFF, 0),
			};

            dskTblFat32 = new DskSecsPerClstr[]
			{
				new DskSecsPerClstr(66600, 0),
				new DskSecsPerClstr(133200, 1),
				new DskSecsPerClstr(266400, 2),
				new DskSecsPerClstr(532480, 4),
				new DskSecsPerClstr(16777216, 8),
				new DskSecsPerClstr(33554432, 16),
				new DskSecsPerClstr(67108864, 32),
				new DskSecsPerClstr(0xFFFFFFFF, 64),
			};
            dskTblFat = new DskSecsPerClstr[][]
			{
				dskTblFat12,
				dskTblFat16,
				dskTblFat32,
			};
        }

        /// <summary>
        /// 计算磁盘内部的所有块占用的空间，不拥括MBR、MBR分区表、boot sector等的占用空间
        /// </summary>
        /// <param name="dataSzKb">除去上述信息的大小</param>
        /// <param name="sectorsPerCluster">一个簇内包含几个块</param>
        public int calImgSize(int dataSzKb, int sectorsPerCluster, FatType fatType)
        {
            // Result is in sectors: 32 fixed sectors, two FAT copies, the root directory, then
            // whole data clusters. Example for 1000 KB, 4 sectors per cluster, FAT16: 500
            // clusters, a 1000-byte FAT in 2 sectors, 512 root entries in 32 sectors, so 32 + 4 +
            // 32 + 2000 = 2068 sectors, which callers turn into (2068 + 1) / 2 = 1034 KB.
            int dataClusters = (dataSzKb * 2 + sectorsPerCluster - 1) / sectorsPerCluster;
            int fatTableSectors = (calFatTblSz(dataClusters, fatType) + sectorSize - 1) / sectorSize;
            int rootEntryCnt = getRootEntryCnt(fatType);
            int rootDirSectors = (rootEntryCnt * 32 + sectorSize - 1) / sectorSize;

            int sectorOfData = 32 + fatTableSectors * 2 + rootDirSectors;
            return sectorOfData + dataClusters * sectorsPerCluster;
        }

        /// <summary>
        /// 取得根目录包含的项数
        /// </summary>
        private int getRootEntryCnt(FatType fatType)
        {
            // FAT12 and FAT16 get 512 entries, reusing the sectorSize value; FAT32 and DEFAULT get
            // 0, so calImgSize adds no root sectors for them.
            int rootEntryCnt = 0;
            switch (fatType)
            {
                case FatType.FAT12:
                case FatType.FAT16:
                    rootEntryCnt = sectorSize;
                    break;
                case FatType.FAT32:
                    rootEntryCnt = 0;
                    break;
            }
            return rootEntryCnt;
        }


        /// <summary>
        /// 计算FAT表占用空间，这里计算并未考虑bigger than cluster情况
        /// </summary>
        /// <param name="dataClusters">FAT表对应的数据簇数目</param>
        private int calFatTblSz(int dataClusters, FatType fatType)
        {
            // Returns bytes: FAT12 counts clusters in pairs of 3 bytes, so 5 clusters need 9
            // bytes; FAT16 uses 2 per cluster, FAT32 4, DEFAULT 0.
            int fatTblSz;
            switch (fatType)
            {
                case FatType.FAT12:
                    fatTblSz = ((dataClusters + 1) / 2) * 3;
                    break;
                case FatType.FAT16:
                    fatTblSz = dataClusters * 2;
                    break;
                case FatType.FAT32:
                    fatTblSz = dataClusters * 4;
                    break;
                default:
                    fatTblSz = 0;
                    break;
            }
            return fatTblSz;
        }

        /// <summary>
        /// 计算FAT类型:FAT12/FAT16/FAT32
        /// </summary>
        public FatType getFatType(int dskSizeKb)
        {
            // Thresholds are in KB: up to 2 MB is FAT12, up to 256 MB FAT16, anything larger
            // FAT32.
            if (dskSizeKb <= 2048)
            {
                return FatType.FAT12;
            }
            else if (dskSizeKb <= 262144)
            {
                return FatType.FAT16;
            }
            else
            {
                return FatType.FAT32;
            }
        }

        /// <summary>
        /// 格式化相关的字符串定义
        /// </summary>
        public static string getFatString(int clusterSz, FatType fatType)
        {
            // Passed to FatWrapper.Format, e.g. FAT16 with 4 sectors per cluster gives "FAT16:4".
            return string.Format("{0}:{1}", fatType.ToString(), clusterSz);
        }

        /// <summary>
        /// 计算簇大小
        /// </summary>
        public int getClusterSize(int dskSzKb, FatType fatType)
        {
            // Returns the cluster size of the first row whose DiskSectors exceeds the disk's
            // sectors, or 0 when that row has none. Example: 10000 KB is 20000 sectors; in the
            // FAT16 table the first larger count is 32680, giving 2.
            int sectors = dskSzKb * 2;
            DskSecsPerClstr[] dskTbl = dskTblFat[(int)fatType];
            for (int i = 0; i < dskTbl.Length; i++)
            {
                if (dskTbl[i].DiskSectors > sectors)
                {
                    return dskTbl[i].SectorPerCluster;
                }
            }
            return 0;
        }

        /// <summary>
        /// 计算FAT支持的最大扇区数
        /// </summary>
        public uint getSectorLimitSize(FatType fatType, int clusterSz)
        {
            // Returns DiskSectors of the row before the one using clusterSz, the smallest disk
            // that uses that size; FAT16 with 4 gives 32680. A match in the first two rows, or
            // none, gives 0, which stops the callers' halving loops.
            DskSecsPerClstr[] dskTbl = dskTblFat[(int)fatType];
            for (int i = 0; i < dskTbl.Length; i++)
            {
                if (dskTbl[i].SectorPerCluster == clusterSz)
                {
                    if (i > 1)
                    {
                        return dskTbl[i - 1].DiskSectors;
                    }
                }
            }
            return 0;
        }

        /// <summary>
        /// 取得一个文件夹的大小，该方法将计算该文件夹中的文件总大小以及对齐部分的大小
        /// </summary>
        public long getSize(string dirPath, int alignSize)
        {
            // Returns bytes, recursing into subdirectories. Each entry adds 32 bytes per 13 name
            // characters plus 32, so a 10-character name costs 64; a directory's entries are
            // rounded to alignSize, and one with no entries still adds one alignSize. A missing
            // directory counts 0.
            long size = 0;
            long dirSize = 0;
            if (!Directory.Exists(dirPath))
            {
                return 0;
            }

            DirectoryInfo dirInfo = new DirectoryInfo(dirPath);
            foreach (FileInfo file in dirInfo.GetFiles())
            {
                dirSize += (file.Name.Length + 13 - 1) / 13 * 32 + 32;
                if (alignSize != 0)
                {
                    size += (file.Length + alignSize - 1) / alignSize * alignSize;
                }
                else
                {
                    size += file.Length;
                }
            }

            foreach (DirectoryInfo dir in dirInfo.GetDirectories())
            {
                dirSize += (dir.Name.Length + 13 - 1) / 13 * 32 + 32;
                size += getSize(dir.FullName, alignSize);
            }
            if (dirSize != 0)
            {
                size += alignSize != 0 ? (dirSize + alignSize - 1) / alignSize * alignSize : dirSize;
            }
            else
            {
                size += alignSize;
            }
            return size;
        }
    }
}
