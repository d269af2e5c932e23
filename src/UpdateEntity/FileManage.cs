/*
 * Static file helpers: copy with overwrite after creating the target's folder, delete, and the MD5
 * digest of a file as text.
 */
using System.IO;
using System.Text;

namespace UpdateEntity
{
    /// <summary>
    /// 文件操作
    /// </summary>
    public static class FileManage
    {
        /// <summary>
        /// 拷贝文件,覆盖已有文件
        /// </summary>
        /// <param name="target">目标文件</param>
        /// <param name="source">源文件</param>
        public static void CopyFile(string target, string source)
        {
            // For a bare file name GetDirectoryName returns an empty string, which CreateDirectory
            // rejects, so target needs a folder part.
            Directory.CreateDirectory(Path.GetDirectoryName(target));
            File.Copy(source, target, true);
        }

        /// <summary>
        /// 删除文件
        /// </summary>
        public static void DeleteFile(string path)
        {
            File.Delete(path);
        }

        /// <summary>
        /// 计算文件的MD5,32位小写十六进制
        /// </summary>
        public static string MD5File(string path)
        {
            using (FileStream stream = File.OpenRead(path))
            using (System.Security.Cryptography.MD5 md5 = System.Security.Cryptography.MD5.Create())
            {
                StringBuilder builder = new StringBuilder();
                foreach (byte b in md5.ComputeHash(stream))
                {
                    // Each byte becomes two lowercase hex digits, 0x0A giving "0a", so the 16
                    // digest bytes give 32 characters.
                    builder.Append(b.ToString("x2"));
                }
                return builder.ToString();
            }
        }
    }
}
