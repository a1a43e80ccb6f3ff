namespace Ava6627DFU.Models
{
    /// <summary>
    /// 文件详细信息模型
    /// </summary>
    public class FileDetail
    {
        /// <summary>
        /// 是否选中
        /// </summary>
        public bool IsSelected { get; set; } = false;
        /// <summary>
        /// 文件类型
        /// </summary>
        public FileDetailType Type { get; set; }
        /// <summary>
        /// 文件路径
        /// </summary>
        public string Path { get; set; } = string.Empty;
        /// <summary>
        /// 文件长度
        /// </summary>
        public long Length { get; set; } = 0;
        /// <summary>
        /// 文件地址
        /// </summary>
        public uint Address { get; set; } = 0x00000000;
        /// <summary>
        /// 文件CRC32校验值
        /// </summary>
        public uint CRC32 { get; set; } = 0x00000000;
        /// <summary>
        /// 文件SHA256校验值
        /// </summary>
        public byte[] SHA256 { get; set; } = [];
        /// <summary>
        /// 文件数据缓冲区
        /// </summary>
        public byte[] Buff { get; set; } = [];
    }
}
