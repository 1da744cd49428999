/*
 * Orders lines by character code, independent of culture.
 */
using System;
using System.Collections.Generic;

namespace ImageCreator
{
    /// <summary>
    /// 按序数比较对文件信息行排序，使同一文件夹的_ImgLog.txt与_ResLog.txt在任何机器上顺序相同
    /// </summary>
    public class fileSorter : IComparer<string>
    {
        public int Compare(string x, string y)
        {
            return string.CompareOrdinal(x, y);
        }
    }
}
