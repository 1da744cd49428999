/*
 * Declares the cdecl routine Des_Go from DESLib.dll, which FileDecryptor calls on each buffered
 * batch.
 */
using System.Runtime.InteropServices;

namespace ImageCreator
{
    public class DESWrapper
    {
        [DllImport("DESLib.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
        public static extern void Des_Go(byte[] buf, byte[] inBuf, int dataLen, byte[] key, int keyLen, int type);
    }
}
