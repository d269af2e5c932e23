/*
 * Copies each source file over its target, reading the arguments as target/source pairs and
 * trimming the spaces around each path. When a copy throws IOException it sleeps half a second and
 * retries, and after 120 retries the error escapes.
 */
using System.IO;
using System.Threading;

namespace ReliveApp
{
    /// <summary>
    /// 替换更新程序自身占用的文件
    /// </summary>
    static class Program
    {
        /// <summary>
        /// 参数成对出现: 目标文件 源文件,每个路径写作" 路径 "
        /// </summary>
        static void Main(string[] args)
        {
            // A trailing argument without a partner is ignored, because i + 1 must stay in range.
            for (int i = 0; i + 1 < args.Length; i += 2)
            {
                string target = args[i].Trim();
                string source = args[i + 1].Trim();
                //更新程序退出后目标文件才可写,最多等待一分钟
                for (int retry = 0; ; retry++)
                {
                    try
                    {
                        File.Copy(source, target, true);
                        break;
                    }
                    catch (IOException) when (retry < 120)
                    {
                        Thread.Sleep(500);
                    }
                }
            }
        }
    }
}
