/*
 * Decides whether two files have the same contents by hashing each with MD5 and comparing the
 * hashes; the streams and the hash provider are released in finally even if opening or reading
 * fails.
 */
namespace Tallavel.Agent.Common
{
    using System;
    using System.IO;
    using System.Security.Cryptography;

    public static class FileUtil
    {
        public static bool Md5Compare(string firstPath, string secondPath)
        {
            return Md5Compare(new FileInfo(firstPath), new FileInfo(secondPath));
        }

        public static bool Md5Compare(FileInfo first, FileInfo second)
        {
            var md5 = new MD5CryptoServiceProvider();
            FileStream fs1 = null;
            FileStream fs2 = null;
            try
            {
                fs1 = first.OpenRead();
                fs2 = second.OpenRead();
                var md1 = BitConverter.ToString(md5.ComputeHash(fs1));
                var md2 = BitConverter.ToString(md5.ComputeHash(fs2));
                return md1 == md2;
            }
            finally
            {
                // fs2 can still be null here when opening the second file threw after the first
                // was opened.
                if (fs1 != null) fs1.Close();
                if (fs2 != null) fs2.Close();
                md5.Dispose();
            }
        }
    }
}
