/*
 * Computes a table-driven CRC-32 with the reflected polynomial 0xEDB88320, starting from
 * 0xFFFFFFFF and returning the register with no final XOR.
 */
using System;

namespace Ava6627DFU.Models
{
	public static class CRC32
	{
		private const uint poly = 0xEDB88320;
		private const uint init = 0xFFFFFFFF;

		private static UInt32[] crc_table;
		/// <summary>
		/// Runs once, storing for each byte value the result of eight shift-and-XOR rounds.
		/// </summary>
		static CRC32()
		{
			crc_table = new uint[256];
			uint nCrcValue;
			uint c;
			for (c = 0; c < 256; c++)
			{
				nCrcValue = c;
				for (int i = 0; i < 8; i++)
				{
					if ((nCrcValue & 1) == 1)
						nCrcValue = poly ^ ((nCrcValue >> 1));
					else
						nCrcValue = nCrcValue >> 1;
				}
				crc_table[c] = nCrcValue;
			}
		}

		public static uint Calc(byte[] buff, int offset = 0, int size = 0)
		{
			uint crc = init;
			// A null buffer or a range past its end returns the initial value unchanged.
			if (buff == null || buff.Length < offset + size)
			{
				return crc;
			}
			// A size of zero or less means the rest of the buffer from offset.
			if (size <= 0)
				size = buff.Length - offset;
			for (int i = offset; i < offset + size; i++)
			{
				// The low byte of the register XOR the data byte selects the table entry.
				byte index = (byte)((crc ^ (buff[i])) & 0xff);
				crc = (crc_table[index] ^ (crc >> 8));
			}

			return crc;
		}
	}
}
