/*
 * Each BinaryInfo holds one byte of a memory image as a bindable cell with its address, value and
 * two flags, and every setter goes through SetValue from ViewModeBase. ToList splits a flat buffer
 * into rows of colsize cells whose addresses count up from addroffset. ToBytes walks those rows
 * back into one array. GetBit and SetBit read and write a single bit of a byte by its index.
 */
using System.Collections.Generic;

namespace Ava6627DFU.Models
{
	public class BinaryInfo:ViewModeBase
	{
		int _Address = 0;
		public int Address
        {
			get => _Address;
			set => SetValue<int>(ref _Address, value);
		}

		int _Value = 0;
		public int Value
		{
			get => _Value;
			set => SetValue<int>(ref _Value, value);
		}

		bool _IsChange = false;
		public bool IsChange
		{
			get => _IsChange;
			set => SetValue<bool>(ref _IsChange, value);
		}

		bool _IsDiff = false;
		public bool IsDiff
		{
			get => _IsDiff;
			set => SetValue<bool>(ref _IsDiff, value);
		}
		public static List<List<BinaryInfo>>? ToList(byte[] buff, int addroffset, int colsize = 16)
		{
			// Null stands for nothing to show: a null or empty buffer, or a column count outside
			// 1..128.
			if (buff == null || buff.Length == 0 || colsize <= 0 || colsize > 128)
				return null;
			List<BinaryInfo> rowbuff = new List<BinaryInfo>();
			List<List<BinaryInfo>> buffinfo = new List<List<BinaryInfo>>();
			for (int i = 0; i < buff.Length; i++)
			{
				BinaryInfo info = new BinaryInfo();
				info.Address = addroffset + i;
				info.Value = buff[i];

				// A row starts at every multiple of colsize, and the previous row is stored first
				// except at i = 0. For example, 40 bytes with colsize 16 give rows of 16, 16 and 8
				// cells.
				if (i % colsize == 0)// 换行
				{
					if (i != 0)
						buffinfo.Add(rowbuff);
					rowbuff = new List<BinaryInfo>();
				}
				rowbuff.Add(info);
			}

			// The last, possibly short, row is only added here.
			if (rowbuff.Count > 0)
				buffinfo.Add(rowbuff);
			return buffinfo;
		}

		public static byte[] ToBytes(List<List<BinaryInfo>> buffinfo)
		{
			if (buffinfo == null)
				return null;
			List<byte> datas = new List<byte>();
			foreach (List<BinaryInfo> rowinfo in buffinfo)
			{
				foreach (BinaryInfo info in rowinfo)
				{
					// Only the low 8 bits of Value survive, so a Value of 0x1FF is written as
					// 0xFF.
					datas.Add((byte)(info.Value & 0xFF));
				}
			}
			return datas.ToArray();
		}

		/// <summary>
		/// Returns 1 when bit index is set and 0 otherwise, including for any index outside 0..7.
		/// </summary>
		public static int GetBit(byte data, short index)
		{
			byte bits = 0x01;
			switch (index)
			{

				case 0: bits = 0x01; break;
				case 1: bits = 0x02; break;
				case 2: bits = 0x04; break;
				case 3: bits = 0x08; break;
				case 4: bits = 0x10; break;
				case 5: bits = 0x20; break;
				case 6: bits = 0x40; break;
				case 7: bits = 0x80; break;
				default: return 0;
			}

			return (data & bits) == bits ? 1 : 0;
		}

		/// <summary>
		/// A bitvalue of 1 sets the bit and any other value clears it; an index outside 0..7
		/// returns data unchanged. For example, SetBit(0x0F, 2, 0) gives 0x0B.
		/// </summary>
		public static byte SetBit(byte data, int index, int bitvalue)
		{
			byte bits = data;
			if (bitvalue == 1)
			{
				switch (index)
				{
					case 0: return bits |= 0x01;
					case 1: return bits |= 0x02;
					case 2: return bits |= 0x04;
					case 3: return bits |= 0x08;
					case 4: return bits |= 0x10;
					case 5: return bits |= 0x20;
					case 6: return bits |= 0x40;
					case 7: return bits |= 0x80;
					default: return bits;
				}
			}
			else
			{
				switch (index)
				{
					case 0: return bits &= 0xfe;
					case 1: return bits &= 0xfd;
					case 2: return bits &= 0xfb;
					case 3: return bits &= 0xf7;
					case 4: return bits &= 0xef;
					case 5: return bits &= 0xdf;
					case 6: return bits &= 0xbf;
					case 7: return bits &= 0x7f;
					default: return bits;
				}
			}
		}
	}
}
