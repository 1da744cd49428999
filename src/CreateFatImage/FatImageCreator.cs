/*
 * Builds a FAT disk image file from a source folder and writes a listing of that folder for later
 * checking. The public create overloads work out the disk and cluster size through FatInfo. The
 * private create then runs three steps in order: createImgFile fills and formats the image through
 * FatWrapper, importFiles mounts it and copies the tree in, and saveFilesInfo writes the listing.
 * cFsOpen keeps the image open from formatting until importFiles unmounts and closes it, and
 * srcRootDir maps local paths to image paths. compareFilesInfo later rescans the folder and
 * compares the new listing with the saved one.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;
using System.Windows.Forms;

/// <summary>
/// Result codes passed back along the create chain; each step returns Success or its own code, and
/// callers stop at the first value that is not Success.
/// </summary>
public enum Err
{
    Success = 0,
    CreateFile,
    CreateImage,
    Initialize,
    Mount,
    Format,
    MakeDir,
    ImportFile,
    Unmount,
    ResNotExist,
    FatInfoIllegal,     //无法为该磁盘选择合适的格式化参数
    DecryptFailed,
    DecryptNoNeed,
    SaveFilesInfoFailed,
    FilesInfoDiff
}

/// <summary>
/// FatInfo indexes its cluster tables with (int)FatType, so FAT12, FAT16 and FAT32 must stay the
/// first three values in this order; DEFAULT has no table and is replaced through getFatType before
/// any lookup.
/// </summary>
public enum FatType
{
    FAT12,
    FAT16,
    FAT32,
    DEFAULT
}

namespace ImageCreator
{
    /// <summary>
    /// 在Windows下操作FATFS，创建FAT镜像文件
    /// </summary>
    public class FatImageCreator
    {
        /// <summary>
        /// Prefix that getFatPath puts before the root-relative path of every directory and file
        /// handed to FatWrapper.
        /// </summary>
        private const string fatPathRoot = @"A:/";
        /// <summary>
        /// _sw, _fileCnt and _dirCnt are used only inside saveFilesInfo, which resets them at its
        /// start and end.
        /// </summary>
        private StreamWriter _sw;
        private int _fileCnt;
        private int _dirCnt;
        private bool _decrypt = false;
        public bool Decrypt
        {
            set { _decrypt = value; }
            get { return _decrypt; }
        }
        /// <summary>
        /// Opened read-write by createImgFile and left open; importFiles mounts through its Handle
        /// and closes it after unmounting, so both must run in that order on the same instance.
        /// </summary>
        private CFsOpen cFsOpen;
        /// <summary>
        /// Source root without a trailing separator, set by importFiles and saveFilesInfo; the two
        /// path mappers cut it off the front of local paths.
        /// </summary>
        private string srcRootDir;
        public FatImageCreator()
        {
        }

        /// <summary>
        /// 计算文件夹文件等所占用的内存空间
        /// </summary>
        static public long querySize(string srcPath, FatType fatType, int alignSize)
        {
            // Sizes the image in KB the same way create does, without writing anything, and
            // returns -1 when no cluster size fits. The first estimate is the raw content rounded
            // up to KB plus 512 KB, used only to choose the FAT type and a starting cluster size.
            if(!Path.IsPathRooted(srcPath))
            {
                srcPath = Path.Combine(Application.StartupPath, srcPath);
            }
            FatInfo fat = new FatInfo();
            // Example: 3,000,000 bytes of content gives (3000000 + 1023) / 1024 = 2930 KB, plus
            // 512 is 3442 KB; DEFAULT then becomes FAT16, and 6884 sectors give 1 sector per
            // cluster.
            int dataSzKb = (int)((fat.getSize(srcPath, 0) + 1024 - 1) / 1024 + 512);
            if (alignSize > 0)
            {
                // Rounds up to a multiple of alignSize KB, e.g. 3442 with alignSize 1024 becomes
                // 4096.
                dataSzKb = (dataSzKb + alignSize - 1) / alignSize * alignSize;
            }
            if (fatType == FatType.DEFAULT)
            {
                fatType = fat.getFatType(dataSzKb);
            }

            int sectorsPerCluster = fat.getClusterSize(dataSzKb, fatType);
            if (sectorsPerCluster == 0)
            {
                return -1;
            }
            // Each pass re-measures the content with files rounded to whole clusters, adds FAT and
            // root sectors through calImgSize and converts sectors to KB. It stops once the image
            // reaches the smallest sector count getSectorLimitSize gives for this cluster size, or
            // when that limit is 0; otherwise it halves the cluster size and tries again.
            while (true)
            {
                dataSzKb = (int)((fat.getSize(srcPath, sectorsPerCluster * 512) + 1024 - 1) / 1024);
                dataSzKb = (fat.calImgSize(dataSzKb, sectorsPerCluster, fatType) + 1) / 2;
                if (alignSize > 0)
                {
                    dataSzKb = (dataSzKb + alignSize - 1) / alignSize * alignSize;
                }
                // A FAT16 image is never smaller than 2048 KB, the largest size getFatType still
                // maps to FAT12.
                if (fatType == FatType.FAT16 && dataSzKb < 2048)
                {
                    dataSzKb = 2048;
                }
                if (dataSzKb * 2 >= fat.getSectorLimitSize(fatType, sectorsPerCluster))
                {
                    break;
                }
                sectorsPerCluster /= 2;
            }
            return dataSzKb;
        }
        public Err create(string srcPath, string destPath,FatType fatType, int alignSize,int maxSize)
        {
            if (!Path.IsPathRooted(srcPath))
            {
                srcPath = Path.Combine(Application.StartupPath, srcPath);
            }
            // With both alignSize and maxSize zero, only an empty file is made at destPath as
            // given; nothing is formatted or imported.
            if (alignSize == 0 && maxSize == 0)
            {
                createFile(destPath,0);
                return Err.Success;
            }
            if(!Path.IsPathRooted(destPath))
            {
                destPath = Path.Combine(Application.StartupPath, destPath);
            }
            FatInfo fat = new FatInfo();
            int dataSzKb = (int)((fat.getSize(srcPath, 0) + 1024 - 1) / 1024+512);
            if(alignSize>0)
            {
                dataSzKb = (dataSzKb + alignSize - 1) / alignSize * alignSize;
            }
            // Raising to maxSize before choosing type and cluster size makes them fit the final
            // disk, e.g. a 3442 KB estimate with maxSize 300000 gives FAT32 instead of FAT16.
            if (maxSize > 0 && dataSzKb < maxSize)
            {
                dataSzKb = alignSize > 0 ? (maxSize + alignSize - 1) / alignSize * alignSize : maxSize;
            }
            if (fatType == FatType.DEFAULT)
            {
                fatType = fat.getFatType(dataSzKb);
            }

            int sectorsPerCluster = fat.getClusterSize(dataSzKb, fatType);
            if (sectorsPerCluster == 0)
            {
                Console.WriteLine("Can't create image with {0} in size {1}KB",
                    fatType.ToString(), dataSzKb);
                return Err.FatInfoIllegal;
            }
            string fatString;
            while (true)
            {
                // Rebuilt each pass so it matches the final cluster size, e.g. "FAT16:2".
                fatString = FatInfo.getFatString(sectorsPerCluster, fatType);
                dataSzKb = (int)((fat.getSize(srcPath, sectorsPerCluster * 512) + 1024 - 1) / 1024);
                dataSzKb = (fat.calImgSize(dataSzKb, sectorsPerCluster, fatType) + 1) / 2;
                if (alignSize > 0)
                {
                    dataSzKb = (dataSzKb + alignSize - 1) / alignSize * alignSize;
                }
                if (maxSize > 0)
                {
                    if(dataSzKb <= maxSize)
                    {
                        dataSzKb = alignSize > 0 ? (maxSize + alignSize - 1) / alignSize * alignSize : maxSize;
                    }
                    else
                    {
                        string info = string.Format("Calculated size({0}KB) is bigger than set maxSize({1}KB), you'll lose some files.",
                        dataSzKb, maxSize);
                        Console.WriteLine(info);
                        MessageBox.Show(info);
                    }
                }
                if (fatType == FatType.FAT16 && dataSzKb < 2048)
                {
                    dataSzKb = 2048;
                }
                if (dataSzKb * 2 >= fat.getSectorLimitSize(fatType, sectorsPerCluster))
                {
                    break;
                }
                sectorsPerCluster /= 2;
            }
            // The same size is used for the image file and for the formatted disk.
            return create(srcPath, destPath, dataSzKb, dataSzKb,fatString);
        }
        /// <summary>
        /// Formats the disk at fatDskSzKb but sizes the image file from the content, so the two
        /// sizes can differ. Relative paths resolve against the current directory here, not the
        /// startup folder the other overload uses.
        /// </summary>
        public Err create(string srcPath, string destPath, int fatDskSzKb)
        {
            if (!Path.IsPathRooted(srcPath))
            {
                srcPath = Path.GetFullPath(srcPath);
            }
            if (!Path.IsPathRooted(destPath))
            {
                destPath = Path.GetFullPath(destPath);
            }
            FatInfo fat = new FatInfo();
            FatType fatType = fat.getFatType(fatDskSzKb);
            int sectorsPerCluster = fat.getClusterSize(fatDskSzKb, fatType);
            string fatString = FatInfo.getFatString(sectorsPerCluster, fatType);
            int dataSzKb = (int)((fat.getSize(srcPath, sectorsPerCluster * 512) + 1024 - 1) / 1024);
            dataSzKb = (fat.calImgSize(dataSzKb, sectorsPerCluster, fatType) + 1) / 2;
            return create(srcPath, destPath, dataSzKb, fatDskSzKb, fatString);
        }


        /// <summary>
        /// Stops at the first failing step; the listing goes to destPath plus "_ImgLog.txt", the
        /// file compareFilesInfo reads back.
        /// </summary>
        private Err create(string srcPath, string destPath,int imgSzKb, int fatDskSzKb,string fatString)
        {
            Err err = createImgFile(destPath, imgSzKb, fatDskSzKb, fatString);
            if (err != Err.Success)
            {
                return err;
            }
            err = importFiles(srcPath, fatDskSzKb);
            if (err != Err.Success)
            {
                return err;
            }
            string filename = destPath + "_ImgLog.txt";
            err = saveFilesInfo(srcPath, filename);
            return err;
        }
        /// <summary>
        /// Fills imgFile with imgSzKb KB, then initializes FatWrapper and formats through a
        /// read-write handle kept in cFsOpen for importFiles.
        /// </summary>
        private Err createImgFile(string imgFile, int imgSzKb, int fatDskSzKb, string fatstring)
        {

            Err err = createFile(imgFile, imgSzKb);
            if (err != Err.Success)
            {
                return err;
            }
            FatWrapper.Init();
            cFsOpen = new CFsOpen(imgFile);
            int fHdl = cFsOpen.open();
            bool ret = FatWrapper.Format(fHdl, fatDskSzKb, fatstring);
            if (!ret)
            {
                return Err.Format;
            }
            return Err.Success;
        }

        //////////////////////////////////////////////////////////////////////////
        //Import files
        private Err importFiles(string srcDir, int fatDskSzKb)
        {
            // A missing source folder returns Success, leaving the formatted image without
            // content.
            if (!Directory.Exists(srcDir))
            {
                Console.WriteLine(srcDir + " Not Exist!");
                return Err.Success;
            }
            bool ret = FatWrapper.Mount(cFsOpen.Handle, fatDskSzKb);
            if (!ret)
            {
                return Err.Mount;
            }
            srcRootDir = srcDir.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            Err err;
            // Two passes over the same tree: import creates every directory, then importSecondTime
            // copies every file.
            err = import(srcDir);
            if (err != Err.Success)
            {
                return err;
            }
            err = importSecondTime(srcDir);
            if(err != Err.Success)
            {
                return err;
            }
            ret = FatWrapper.Unmount();
            if (!ret)
            {
                return Err.Unmount;
            }
            cFsOpen.close();
            return Err.Success;
        }

        /// <summary>
        /// Makes each subdirectory in the image before recursing into it, so a parent always exists
        /// before its children; files are skipped in this pass.
        /// </summary>
        private Err import(string srcDir)
        {
            DirectoryInfo dirInfo = new DirectoryInfo(srcDir);
            foreach (DirectoryInfo dir in dirInfo.GetDirectories())
            {
                if (!FatWrapper.Mkdir(getFatPath(dir.FullName)))
                {
                    return Err.MakeDir;
                }
                Err err = import(dir.FullName);
                if (err != Err.Success)
                {
                    return err;
                }
            }
            return Err.Success;
        }
        /// <summary>
        /// 源源不断的向一堆文件中有序写入数据，可能会导致剩下的磁盘块不够连续，使FatWrapper.import调用无法成功。
        /// 该方法保证在写入大量数据之前，先创建所有的文件夹，成功的相关的簇分配成功，然后再次遍历父文件夹的
        /// 所有子文件和子文件夹，将文件数据写入
        /// </summary>
        private Err importSecondTime(string srcDir)
        {
            // A directory's files are imported before its subdirectories are visited; the first
            // failing file ends the whole walk with ImportFile.
            DirectoryInfo dirInfo = new DirectoryInfo(srcDir);
            foreach (FileInfo file in dirInfo.GetFiles())
            {
                if (Err.Success != importFile(file.FullName))
                {
                    Console.WriteLine("import {0} failed.", file.FullName);
                    return Err.ImportFile;
                }
            }
            foreach (DirectoryInfo dir in dirInfo.GetDirectories())
            {
                Err err = importSecondTime(dir.FullName);
                if (err != Err.Success)
                {
                    return err;
                }
            }
            return Err.Success;
        }

        /// <summary>
        /// The source is opened read-only through CFsOpen because FatWrapper.Import reads from that
        /// native handle.
        /// </summary>
        private Err importFile(string srcFile)
        {
            CFsOpen cf = new CFsOpen(srcFile);
            int fHdl = cf.open(true);
            if (fHdl == -1)
            {
                return Err.ImportFile;
            }
            string fatPath = getFatPath(srcFile);
            if (fatPath == string.Empty)
            {
                cf.close();
                return Err.ImportFile;
            }
            // For an encrypted file the source handle is closed and the decrypted copy is imported
            // instead; every decryption writes the same temporary file, so files are handled one
            // at a time. DecryptNoNeed reopens the original, and any other result is returned as
            // the error.
            if (Decrypt && FileDecryptor.Encrypted(srcFile))
            {
                cf.close();
                FileDecryptor dec = new FileDecryptor();
                Err ret = dec.decrypt(srcFile);
                switch (ret)
                {
                    case Err.Success:
                        cf = new CFsOpen(dec.DecryptedFile);
                        fHdl = cf.open(true);
                        if (fHdl == -1)
                        {
                            return Err.ImportFile;
                        }
                        break;
                    case Err.DecryptNoNeed:
                        fHdl = cf.open(true);
                        break;
                    default:
                        return ret;
                }
            }
            bool ok = FatWrapper.Import(fHdl, fatPath);
            if (!ok)
            {
                cf.close();
                return Err.ImportFile;
            }
            cf.close();
            return Err.Success;
        }

        /// <summary>
        /// Example: with srcRootDir C:\res, C:\res\sub\a.bin becomes A:/sub/a.bin; the +1 drops the
        /// separator after the root. A path without srcRootDir in it gives an empty string.
        /// </summary>
        private string getFatPath(string srcPath)
        {
            if (!srcPath.Contains(srcRootDir))
            {
                return string.Empty;
            }
            string fatPath = srcPath.Substring(srcRootDir.Length + 1);
            fatPath = fatPathRoot + fatPath;
            return fatPath.Replace(@"\", @"/");
        }
        /// <summary>
        /// Like getFatPath but keeps the leading separator and adds no prefix, e.g. /sub/a.bin;
        /// these are the paths written to the listing.
        /// </summary>
        private string getFatRelatedPath(string srcPath)
        {
            if (!srcPath.Contains(srcRootDir))
            {
                return string.Empty;
            }

            string fatPath = srcPath.Substring(srcRootDir.Length);
            return fatPath.Replace(@"\", @"/");
        }
        /// <summary>
        /// Writes imgSzKb * 128 eight-byte values with all bits set, so the file is exactly imgSzKb
        /// KB of 0xFF bytes; imgSzKb 0 leaves an empty file, and any exception gives CreateFile.
        /// </summary>
        private Err createFile(string imgFile, int imgSzKb)
        {
            try
            {
                FileStream fs = new FileStream(imgFile, FileMode.Create);
                BinaryWriter bw = new BinaryWriter(fs);
                for (int j = 0; j < imgSzKb * 128; j++)
                {
                    bw.Write(UInt64.MaxValue);
                }
                bw.Flush();
                bw.Close();
                fs.Close();
                
            }
            catch (Exception)
            {
                return Err.CreateFile;
            }
            return Err.Success;
        }

        /// <summary>
        /// Adds one line per file: relative path, length in bytes, last write time. A directory
        /// with no files gets its own line with count 0, written as / for the first directory
        /// scanned, and that line also counts in _fileCnt. Every directory visited, the root
        /// included, adds one to _dirCnt.
        /// </summary>
        private void scanDir(string srcDir, List<string> fileList)
        {
            DirectoryInfo dirInfo = new DirectoryInfo(srcDir);
            int fileCnt = 0;
            foreach (FileInfo file in dirInfo.GetFiles())
            {

                string str = string.Format("{0} {1} {2}", getFatRelatedPath(file.FullName), file.Length, file.LastWriteTime);
                fileList.Add(str);
                fileCnt++;
            }

            _fileCnt += fileCnt;
            if (fileCnt == 0)
            {
                string str;
                string rootPath = @"/";
                if (_dirCnt == 0)
                {
                    str = string.Format("{0} {1}", rootPath, fileCnt);
                }
                else
                {
                    str = string.Format("{0} {1}", getFatRelatedPath(dirInfo.FullName), fileCnt);
                }
                fileList.Add(str);
                _fileCnt++;
            }
            _dirCnt++;
            foreach (DirectoryInfo dir in dirInfo.GetDirectories())
            {
                scanDir(dir.FullName, fileList);
            }
        }

        /// <summary>
        /// Rescans srcDir, sorts the lines with fileSorter and overwrites filename with them plus a
        /// closing count line, in ASCII, so non-ASCII characters in names are written as '?'. For
        /// an empty tree the file holds "/ 0" and "dirCnt=1, fileCnt=1". It also replaces
        /// srcRootDir.
        /// </summary>
        public Err saveFilesInfo(string srcDir, string filename)
        {
            Err err = Err.Success;
            if (!Directory.Exists(srcDir))
            {
                Console.WriteLine(srcDir + " Not Exist!");
                return Err.ResNotExist;
            }
            srcRootDir = srcDir.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            List<string> fileList = new List<string>();
            _fileCnt = 0;
            _dirCnt = 0;
            scanDir(srcDir, fileList);
            string[] files = fileList.ToArray();
            Array.Sort(files, new fileSorter());
            _sw = new StreamWriter(filename, false, System.Text.Encoding.ASCII);
            if (_sw != null)
            {
                foreach (string file in files)
                {
                    _sw.WriteLine(file);
                }
                _sw.WriteLine("dirCnt={0}, fileCnt={1}", _dirCnt, _fileCnt);
                _sw.Close();
            }
            else
            {
                err = Err.SaveFilesInfoFailed;
            }
            _sw = null;
            _fileCnt = 0;
            _dirCnt = 0;
            return err;
        }
        /// <summary>
        /// Writes a fresh listing to destPath plus "_ResLog.txt" and compares it line by line with
        /// "_ImgLog.txt", which an earlier create must have written. The result goes to
        /// "_CmpLog.txt".
        /// </summary>
        public int compareFilesInfo(string srcDir, string destPath)
        {
            if (!Directory.Exists(srcDir))
            {
                Console.WriteLine(srcDir + " Not Exist!");
                return -1;
            }
            Err err;

            string resFile = destPath + "_ResLog.txt";
            err = saveFilesInfo(srcDir, resFile);
            if (err != Err.Success)
            {
                return -1;
            }
            string imgFile = destPath + "_ImgLog.txt";
            string cmpFile = destPath + "_CmpLog.txt";
            
            StreamReader srReader = new StreamReader(resFile, System.Text.Encoding.ASCII);
            StreamReader imReader = new StreamReader(imgFile, System.Text.Encoding.ASCII);
            StreamWriter cmpWriter = new StreamWriter(cmpFile, false, System.Text.Encoding.ASCII);
            if (srReader == null || imReader == null || cmpWriter == null)
            {
                if (srReader != null)
                {
                    srReader.Close();
                }
                if (imReader != null)
                {
                    imReader.Close();
                }
                if (cmpWriter != null)
                {
                    cmpWriter.Close();
                }
                return -1;
            }
            cmpWriter.WriteLine("[Compare]");
            int cnt = 0;
            String resLine, fatLine;
            // Equal pairs are consumed, so reading stops at the first differing pair or the end of
            // either file; the log thus shows at most that one pair, and dif is 0, 1 or 2.
            do
            {
                
                resLine = srReader.ReadLine();
                fatLine = imReader.ReadLine();
            } while (resLine != null && fatLine != null && string.Compare(resLine, fatLine) == 0);
            if (resLine != null)
            {
                cmpWriter.WriteLine("Res:{0}", resLine);
                cnt++;
            }
            if (fatLine != null)
            {
                cmpWriter.WriteLine("Img:{0}", fatLine);
                cnt++;
            }
            cmpWriter.WriteLine("[Count]");
            cmpWriter.WriteLine("dif={0}", cnt);
            srReader.Close();
            imReader.Close();
            cmpWriter.Close();
            // Returns 0 whether or not differences were found; -1 only means a missing folder or a
            // failed listing.
            return 0;
        }
    }
}
