/*
 * Emulates C runtime file descriptors. CFsOpen opens a FileStream and stores it in a static table
 * under a small integer handle, FatWrapper fetches streams through getStream, and CFsClose closes
 * and removes them. The "FILE*" from CFsfdopen is the same number, so CFsfclose passes it straight
 * back to CFsClose.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace ImageCreator
{
    /// <summary>
    /// C运行库_open/_fdopen/fclose/_close的托管实现：以小整数为键的已打开文件流表
    /// </summary>
    public class CFsWrapper
    {
        private const int _O_CREAT = 0x100;
        private static readonly FileAccess[] _access = { FileAccess.Read, FileAccess.Write, FileAccess.ReadWrite };
        /// <summary>
        /// Shared by all callers. Handles only count upward, so a closed handle is never handed out
        /// again.
        /// </summary>
        private static Dictionary<int, FileStream> _streams = new Dictionary<int, FileStream>();
        private static int _nextHdl = 3;

        public static int CFsOpen(string file, int oflag, int pmode)
        {
            try
            {
                // The low two bits of oflag index _access: 0 reads, 1 writes, 2 reads and writes,
                // and 3 falls outside the array, throws inside the try and yields -1.
                FileMode mode = (oflag & _O_CREAT) != 0 ? FileMode.OpenOrCreate : FileMode.Open;
                _streams[_nextHdl] = new FileStream(file, mode, _access[oflag & 3], FileShare.ReadWrite);
            }
            catch (Exception)
            {
                return -1;
            }
            // The counter advances only after a successful open.
            return _nextHdl++;
        }

        /// <summary>
        /// 返回与句柄相同的小整数作为"FILE*"
        /// </summary>
        public static IntPtr CFsfdopen(int fd, string mode)
        {
            return new IntPtr(fd);
        }

        public static void CFsfclose(IntPtr fp)
        {
            CFsClose(fp.ToInt32());
        }

        public static void CFsClose(int fd)
        {
            FileStream fs;
            // An unknown or already closed handle is ignored.
            if (_streams.TryGetValue(fd, out fs))
            {
                fs.Close();
                _streams.Remove(fd);
            }
        }

        internal static FileStream getStream(int fd)
        {
            // An unopened handle throws KeyNotFoundException from the dictionary indexer.
            return _streams[fd];
        }
    }
}
