/*
 * Reads Intel HEX text into HexRecord objects and joins records that follow each other in memory.
 * Parse hands each line beginning with ':' to ParseHexRecord, which splits out length, address,
 * type, data and checksum. The 16-bit address of each data record is widened with the upper half
 * set by the latest type-4 record, kept in the static extendedAddress that Parse resets.
 * MergeContinuousBlocks can then fold the returned list into larger blocks.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Ava6627DFU.Models
{
    public class HexFileParser
    {
        public static List<HexRecord> Parse(string filePath)
        {
            var records = new List<HexRecord>();
            var lines = File.ReadAllLines(filePath);
            // Without this reset, a type-4 address from a previous file would shift this file's
            // data records.
            extendedAddress = 0;

            foreach (var line in lines)
            {
                // Lines without a leading ':' are skipped silently.
                if (line.StartsWith(":"))
                {
                    var record = ParseHexRecord(line);
                    if (record != null)
                    {
                        records.Add(record);
                    }
                }
            }

            return records;
        }

        private static HexRecord? ParseHexRecord(string line)
        {
            try
            {
                string str = line.Substring(1); // 去掉 ':'

                // 解析数据长度
                uint dataLength = Convert.ToUInt32(str.Substring(0, 2), 16);

                // 解析地址
                uint address = Convert.ToUInt32(str.Substring(2, 4), 16);

                // 解析记录类型
                uint recordType = Convert.ToUInt32(str.Substring(6, 2), 16);

                // 解析数据
                string hexData = str.Substring(8, (int)dataLength * 2);
                // Hex digits are converted in pairs at even offsets, so "0A1B" becomes {0x0A,
                // 0x1B}.
                byte[] data = Enumerable.Range(0, hexData.Length).Where(x => x % 2 == 0).Select(x => Convert.ToByte(hexData.Substring(x, 2), 16)).ToArray();
                // A type-4 record sets bits 31..16 from its two data bytes: {0x08, 0x00} gives
                // 0x08000000. If this leaves the field at zero, the record is dropped and not
                // returned.
                if (recordType == 4)
                {
                    if (2 == data.Length)
                        extendedAddress = (uint)data[0] << 24 | (uint)data[1] << 16;
                    if (0 == extendedAddress)
                    {
                        System.Diagnostics.Debug.WriteLine("Invalid HEX record: " + line);
                        return null;
                    }
                }
                else if (recordType == 0)
                {
                    // Only data records get the offset. A data record at 0x0100 after the record
                    // above ends up at 0x08000100; other types keep their 16-bit address.
                    address = address + extendedAddress;
                }
                // 解析校验和
                uint checksum = Convert.ToUInt32(str.Substring(8 + (int)dataLength * 2, 2), 16);

                // 创建 HexRecord 对象
                return new HexRecord
                {
                    DataLength = dataLength,
                    Address = address,
                    RecordType = recordType,
                    Data = data,
                    Checksum = checksum
                };
            }
            catch
            {
                // Any parse exception, such as a short line or a bad hex digit, drops only that
                // line.
                System.Diagnostics.Debug.WriteLine("Invalid HEX record: " + line);
                return null;
            }
           
        }

        /// <summary>
        /// 合并连续的hexrecord块
        /// </summary>
        /// <param name="blocks"></param>
        /// <returns></returns>
        public static List<HexRecord> MergeContinuousBlocks(List<HexRecord> blocks)
        {
            // An empty or null list gives an empty list, not null.
            if (blocks == null || blocks.Count == 0)
                return new List<HexRecord>();

            var merged = new List<HexRecord>();

            // 取第一个块作为初始块
            HexRecord current = blocks[0];

            for (int i = 1; i < blocks.Count; i++)
            {
                // Only neighbours are compared: two records join when they have the same type and
                // the next starts exactly where the current one ends. For example, 16 bytes at
                // 0x08000000 and 16 at 0x08000010 become one 32-byte block. Unsorted input is not
                // joined.
                HexRecord next = blocks[i];

                // 判断当前块和下一个块的地址是否连续
                if (current.RecordType == next.RecordType && current.Address + current.DataLength == next.Address)
                {
                    // 合并块的数据
                    byte[] mergedData = new byte[current.DataLength + next.DataLength];
                    // Copies use DataLength, so each Data must hold at least that many bytes.
                    Buffer.BlockCopy(current.Data, 0, mergedData, 0, (int)current.DataLength);
                    // The joined record gets a new object whose Checksum is left at 0.
                    Buffer.BlockCopy(next.Data, 0, mergedData, (int)current.DataLength, (int)next.DataLength);

                    // 更新当前块的数据
                    current = new HexRecord
                    {
                        Address = current.Address, // 起始地址不变
                        Data = mergedData,
                        DataLength = (uint)mergedData.Length,
                        RecordType = current.RecordType
                    };
                }
                else
                {
                    // 不连续时，将当前块加入结果，并从下一个块开始新的合并
                    merged.Add(current);
                    // On a gap, the finished block is stored and the next record itself becomes
                    // the start of a new block.
                    current = next;
                }
            }

            // 添加最后一个块
            merged.Add(current);

            return merged;
        }



        /// <summary>
        /// Reset at the start of each Parse call, so an extended address from one file does not
        /// apply to the next.
        /// </summary>
        private static uint extendedAddress = 0;
    }

    /// <summary>
    /// One HEX line after decoding, with Address already widened for data records; Data defaults to
    /// an empty array.
    /// </summary>
    public class HexRecord
    {
        public uint DataLength { get; set; }
        public uint Address { get; set; }
        public uint RecordType { get; set; }
        public byte[] Data { get; set; } = new byte[0];
        public uint Checksum { get; set; }

    }
}
