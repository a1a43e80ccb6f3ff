/*
 * Records a check result for each of seven image kinds as a nested Detail, and every Detail starts
 * out with Flag false, Index -1 and address zero.
 */
namespace Ava6627DFU.Models
{
    /// <summary>
    /// 文件检查结果模型
    /// </summary>
    public class FileCheck
    {
        /// <summary>
        /// Each property gets its own Detail instance at construction, so a new FileCheck never
        /// holds a null Detail.
        /// </summary>
        public Detail MBR { get; set; } = new Detail();
        public Detail APP { get; set; } = new Detail();
        public Detail BOOT { get; set; } = new Detail();
        public Detail NAND { get; set; } = new Detail();
        public Detail NOR { get; set; } = new Detail();
        public Detail CFG { get; set; } = new Detail();
        public Detail USER { get; set; } = new Detail();

        /// <summary>
        /// 文件详细信息
        /// </summary>
        public class Detail
        {
            /// <summary>
            /// 是否有文件
            /// </summary>
            public bool Flag { get; set; } = false;

            /// <summary>
            /// The default of -1 lies outside any zero-based position, so it can mark that no index
            /// has been assigned yet.
            /// </summary>
            public int Index { get; set; } = -1;

            /// <summary>
            /// 文件地址
            /// </summary>
            public uint Address { get; set; } = 0x00000000;
        }
    }
}
