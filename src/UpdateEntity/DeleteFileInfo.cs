namespace UpdateEntity
{
    /// <summary>
    /// 要删除的文件
    /// </summary>
    public class DeleteFileInfo
    {
        /// <summary>
        /// 相对程序目录的路径
        /// </summary>
        public string ClientPath { get; set; }
    }
}
