/*
 * Wraps a native file opened through CFsWrapper: open takes a descriptor, then a binary stream on
 * it, read-only or read-write, and returns the stream pointer as an int, or -1 if the descriptor
 * fails; close releases the stream, then the descriptor.
 */
using System;

namespace ImageCreator
{
    /// <summary>
    /// 对一般文件流操作的封装
    /// </summary>
    public class CFsOpen
    {
        private int _fhdl;
        private IntPtr _fp;
        private string _file;
        public int Handle
        {
            get { return _fp.ToInt32(); }
        }
        public CFsOpen(string file)
        {
            _file = file;
        }

        public int open(bool readOnly = false)
        {
            _fhdl = CFsWrapper.CFsOpen(_file, readOnly ? 0x8000 : 0x8102, 0x1d8);
            if (_fhdl == -1)
            {
                return -1;
            }
            _fp = CFsWrapper.CFsfdopen(_fhdl, readOnly ? "rb" : "rb+");
            return _fp.ToInt32();
        }

        public void close()
        {
            CFsWrapper.CFsfclose(_fp);
            CFsWrapper.CFsClose(_fhdl);
        }
    }


}
