/*
 * Parses the command line and calls FatImageCreator in four modes: create from a folder with a FAT
 * type, create on a fixed disk size, print the size an image would need, or compare a folder with
 * an image. The exit code is the Err value or -1.
 */
using System;
using System.IO;

namespace ImageCreator
{
    public class Program
    {
        private const string usage = "usage: CreateFatImage <srcDir> <image> <FAT12|FAT16|FAT32|DEFAULT> <alignKb> <maxKb> [-decrypt]"
            + " | -disk <srcDir> <image> <diskKb> [-decrypt] | -size <srcDir> <FAT12|FAT16|FAT32|DEFAULT> <alignKb> | -compare <srcDir> <image>";

        public static int Main(string[] args)
        {
            FatImageCreator creator = new FatImageCreator();
            // A trailing "-decrypt" is removed from argCnt, so the other modes see their usual
            // counts.
            creator.Decrypt = args.Length > 0 && args[args.Length - 1] == "-decrypt";
            int argCnt = creator.Decrypt ? args.Length - 1 : args.Length;
            string cmd = argCnt > 0 ? args[0] : string.Empty;
            FatType fatType;
            int kb, maxKb;
            if (cmd == "-disk" && argCnt == 4 && int.TryParse(args[3], out kb))
            {
                return (int)creator.create(args[1], args[2], kb);
            }
            if (cmd == "-size" && args.Length == 4 && parseFatType(args[2], out fatType) && int.TryParse(args[3], out kb))
            {
                long size = FatImageCreator.querySize(args[1], fatType, kb);
                Console.WriteLine(size);
                return size < 0 ? -1 : 0;
            }
            if (cmd == "-compare" && args.Length == 3)
            {
                int ret = creator.compareFilesInfo(args[1], args[2]);
                if (ret == 0)
                {
                    // On success, the comparison log is echoed to the console.
                    Console.Write(File.ReadAllText(args[2] + "_CmpLog.txt"));
                }
                return ret;
            }
            // The plain create form has no leading dash, for example "src out.img DEFAULT 64 0".
            if (argCnt == 5 && !cmd.StartsWith("-") && parseFatType(args[2], out fatType) &&
                int.TryParse(args[3], out kb) && int.TryParse(args[4], out maxKb))
            {
                return (int)creator.create(args[0], args[1], fatType, kb, maxKb);
            }
            Console.WriteLine(usage);
            return -1;
        }

        private static bool parseFatType(string name, out FatType fatType)
        {
            // Enum.TryParse also accepts numeric strings, so IsDefined rejects numbers outside
            // FatType.
            return Enum.TryParse(name, out fatType) && Enum.IsDefined(typeof(FatType), fatType);
        }
    }
}
