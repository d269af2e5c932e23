namespace UpdateEntity
{
    /// <summary>
    /// 要从压缩包拷贝到程序目录的文件
    /// </summary>
    public class CopyFileInfo
    {
        #region 属性
        /// <summary>
        /// 所在压缩包的路径
        /// </summary>
        public string ZipClientPath { get; set; }

        /// <summary>
        /// 相对程序目录的路径
        /// </summary>
        public string ClientPath { get; set; }

        public string MD5 { get; set; }

        /// <summary>
        /// 是否已拷贝
        /// </summary>
        public bool IsCopyRight { get; set; }
        #endregion
    }
}
