/*
 * Turns an encrypted .sfn or .sst file into a plain copy that FatImageCreator imports instead of
 * the original. Encrypted decides by extension and the first four bytes; decrypt reads an 8-byte
 * key from the header and runs everything after the 128-byte header through DESWrapper.Des_Go in
 * 512-byte batches, writing one fixed temporary file. Any exception gives DecryptFailed.
 */
using System;
using System.Text;
using System.IO;

using System.Windows.Forms;
namespace ImageCreator
{
    public class FileDecryptor
    {
        private const int _decryptHeaderSize = 0x80;
        /// <summary>
        /// Every decrypt call overwrites this one file in the startup folder, so its content holds
        /// only until the next encrypted file is processed.
        /// </summary>
        private string _decryptedFile = Path.Combine(Application.StartupPath,"decrypted.tmp");
        public string DecryptedFile
        {
            get { return _decryptedFile; }
        }
        /// <summary>
        /// 对加密的SFN/SST文件进行解密
        /// </summary>
        public Err decrypt(string file)
        {
            try
            {
                if (!Encrypted(file))
                {
                    return Err.DecryptNoNeed;
                }
                FileStream srcFs = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                BinaryReader br = new BinaryReader(srcFs);
                byte[] key;
                getDecryptKey(br, out key);
                FileStream decryptedFs = new FileStream(_decryptedFile, FileMode.Create);
                BinaryWriter bw = new BinaryWriter(decryptedFs);
                decryptFile(br, _decryptHeaderSize, key, bw);
                bw.Close();
                decryptedFs.Close();
                br.Close();
                srcFs.Close();
            }
            catch (Exception e)
            {
                Console.WriteLine(e.Message);
                return Err.DecryptFailed;
            }
            return Err.Success;
        }

        /// <summary>
        /// 检查文件是否加密
        /// </summary>
        public static bool Encrypted(string file)
        {
            // A .sfn or .sst file not starting with ASCII RIFF counts as encrypted; any other
            // extension never does.
            if (file.EndsWith(".sfn",StringComparison.OrdinalIgnoreCase) ||
                file.EndsWith(".sst", StringComparison.OrdinalIgnoreCase))
            {
                FileStream fs = new FileStream(file, FileMode.Open, FileAccess.Read,FileShare.ReadWrite);
                BinaryReader br = new BinaryReader(fs);
                int len = 4;
                byte[] data = new byte[len];
                br.Read(data, 0, len);
                br.Close();
                fs.Close();
                String fourCC = Encoding.ASCII.GetString(data);
                if (fourCC.Equals("RIFF"))
                {
                    return false;
                }
                return true;
            }
            return false;
        }
        /// <summary>
        /// Reads 8 key bytes at byte offset 26; decryptFile seeks again, so the reader's position
        /// here does not matter.
        /// </summary>
        private Err getDecryptKey(BinaryReader br,out byte[] key)
        {
            key = new byte[8];
            br.BaseStream.Seek(26, SeekOrigin.Begin);
            br.Read(key, 0, 8);
            return Err.Success;
        }

        /// <summary>
        /// Only whole 8-byte blocks after the header are processed: with 1003 bytes, 875 remain
        /// after 128 and 872 are written, dropping the last 3. Each batch goes through Des_Go into
        /// outBuf, and exactly readLen bytes are written.
        /// </summary>
        private Err decryptFile(BinaryReader br,int offset,byte[] key, BinaryWriter decryptedWr)
        {
            int fileSz = (int)(br.BaseStream.Length - offset);
            int dataLen = fileSz - (fileSz % 8);
            br.BaseStream.Seek(offset, SeekOrigin.Begin);
            
            int bufSz = 64*8;
            byte[] inBuf = new byte[bufSz];
            byte[] outBuf = new byte[bufSz];
            int readLen;
            int pos = 0;
            while (pos < dataLen)
            {
                int restDataSz = dataLen - pos;
                int batchSz = restDataSz > bufSz ? bufSz : restDataSz;
                readLen = br.Read(inBuf, 0, batchSz);
                DESWrapper.Des_Go(outBuf, inBuf, readLen, key, key.Length, 1);
                decryptedWr.Write(outBuf,0, readLen);
                pos += readLen;
            }
            return Err.Success;
        }
    }
}
