using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Ava6627DFU.Views;
using MsBox.Avalonia;
using MsBox.Avalonia.Dto;

namespace Ava6627DFU.Models
{
    public class FirmwareFile
    {        
        /// <summary>
        /// Creates missing directories and an empty file; an existing file is left as is. Nothing
        /// is created when GetDirectoryName yields null, as for a root path; a plain file name
        /// (empty directory) is made in the working directory.
        /// </summary>
        public static void CreateFile(string filePath)
        {
            string? dir = Path.GetDirectoryName(filePath);
            if (dir == null)
                return;

            if (dir != string.Empty && !Directory.Exists(dir))
            {
                Directory.CreateDirectory(dir);
            }

            if (!File.Exists(filePath))
            {
                File.WriteAllText(filePath, null, Encoding.Default);// 创建并写入文件
            }
        }

        /// <summary>
        /// 读固件
        /// </summary>
        /// <param name="file"></param>
        /// <returns></returns>
        public static byte[]? ReadFile(string file, ref uint baseaddr, ref string filepath)
        {
            if (!File.Exists(file))
                return null;
            // filepath is set for any existing file, even one whose extension then returns null.
            filepath = file;
            string ext = Path.GetExtension(file).ToLower();

            // Extension match ignores case; a .bin image is returned whole and baseaddr is left
            // untouched.
            if (ext.Equals(".bin"))
            {
                byte[] buff = File.ReadAllBytes(file);
                return buff;
            }
            else if (ext.Equals(".hex"))
            {
                try
                {
                    string[] lines = File.ReadAllLines(file);
                    List<byte> result = new List<byte>();
                    int start = -1;
                    foreach (string item in lines)
                    {
                        // Reading stops at the first line that is not a record, fails to decode or
                        // fails the checksum, returning the bytes gathered so far. An empty line
                        // throws and reaches the message box instead.
                        if (item.Substring(0, 1) != ":")
                            break;
                        byte[]? buff = HexStrToBytes(item.Remove(0, 1));
                        if (buff == null || buff.Length == 0)
                            break;

                        // All bytes of a record, checksum included, must sum to 0 modulo 256.
                        byte sum = 0;
                        foreach (var it in buff)
                            sum += it;
                        if (sum != 0)
                            break;

                        int len = buff[0];
                        ushort addr = (ushort)(buff[1] << 8 | buff[2]);
                        if (buff[3] == 0x01)//表示数据结尾，一般一个 HEX 文件的代码内容在文末部分。
                        break;

                        if (buff[3] == 0x04)// 扩展基地址类型
                        {
                            // Only the last type 4 value is kept; the image itself is not shifted
                            // by it.
                            baseaddr = (uint)(buff[4] << 24 | buff[5] << 16);
                        }
                        else if (buff[3] == 0x00)// 数据类型
                        {
                            // The image starts at the first data record, and baseaddr moves
                            // there at the end. Gaps after it are padded with 0xFF: with 0x10
                            // bytes held from 0x4000, a record at 0x4020 adds 16 pad bytes. A
                            // record below the current end is appended, not written at its address.
                            if (start < 0) start = addr;
                            int padCount = addr - start - result.Count;
                            if (padCount > 0)
                            {
                                for (int i = 0; i < padCount; i++)
                                    result.Add(0xFF);
                            }
                            for (int i = 0; i < len; i++)
                                result.Add(buff[4 + i]);
                        }
                    }
                    if (start > 0) baseaddr += (uint)start;
                    return result.ToArray();
                }
                catch (Exception ex)
                {
                    var msgBox = MessageBoxManager.GetMessageBoxStandard(new MessageBoxStandardParams
                    {
                        ContentMessage = ex.Message,
                    });
                    // The dialog is not awaited; null is returned right away.
                    msgBox.ShowWindowDialogAsync(MainWindow.window);
                }                
            }
            return null;
        }

        /// <summary>
        /// 字符串转byte[]
        /// </summary>
        /// <param name="hex"></param>
        /// <returns></returns>
        public static byte[]? HexStrToBytes(string hex)
        {
            // Spaces, '-', ':' and line breaks are dropped; an odd last character is ignored and a
            // non-hex pair gives null. "0A-1B" gives {0x0A, 0x1B}.
            if (string.IsNullOrEmpty(hex)) return null;

            // 清除可能存在的 "-", ":" 或空格
            hex = hex.Replace(" ", "").Replace("-", "").Replace(":", "").Replace("\n", "").Replace("\r", "");

            int length = hex.Length / 2;

            // 创建字节数组
            byte[] bytes = new byte[length];

            // 按两个字符一组进行转换
            for (int i = 0; i < length; i++)
            {
                string byteValue = hex.Substring(i * 2, 2);
                try
                {
                    bytes[i] = Convert.ToByte(byteValue, 16);
                }
                catch
                {
                    return null;
                }
            }

            return bytes;
        }

        /// <summary>
        /// 字节数组转换字符串
        /// </summary>
        /// <param name="dat"></param>
        /// <returns></returns>
        public static string BytesToHexStr(byte[] dat, string spc = " ", int colsize = 16)
        {
            if (dat == null || dat.Length == 0)
                return null;
			if(colsize <= 0)
				colsize = 1;
			List<string> rows = new List<string>();

			// Each line holds colsize uppercase pairs joined by spc, lines split by CRLF; {0x01,
			// 0xAB} gives "01 AB".
			for (int i = 0; i < dat.Length; i += colsize)
            {
				int count = colsize;
				if (dat.Length - i < colsize)
					count = dat.Length - i;

				var subArray = new byte[count];
				Array.Copy(dat, i, subArray, 0, count);

				string hex = BitConverter.ToString(subArray);
				hex = hex.Replace("-", spc);
				rows.Add(hex);
            }
           
			return string.Join("\r\n", rows);
		}
    }
}
