/*
 * Converters for the view that turn byte arrays and numbers into hex text and back, plus helpers
 * that pack 6- or 8-byte big-endian arrays into a ulong and unpack a value into 6 bytes. Hex text
 * parsing and formatting are handed to FirmwareFile. ToValue and To6Bytes are inverses for values
 * that fit in 48 bits.
 */
using Ava6627DFU.Models;
using Avalonia.Data.Converters;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Ava6627DFU.ViewModels
{
    public class HexConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value is byte[] dat)
            {
                // BitConverter joins bytes with dashes; removing them gives continuous uppercase
                // hex, e.g. {0x01, 0xAB} becomes "01AB".
                return BitConverter.ToString(dat).Replace("-", "");
            }
            return string.Empty;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value is string hex)
                return HexStrToBytes(hex);
            // Non-string input converts back to an empty array rather than null.
            return Array.Empty<byte>();
        }

        public static byte[] HexStrToBytes(string hex) => FirmwareFile.HexStrToBytes(hex);

        public static string BytesToHexStr(byte[] dat, string spc = " ", int colsize = 16) => FirmwareFile.BytesToHexStr(dat, spc, colsize);

        public static ulong ToValue(byte[] addr)
        {
            if (addr == null) return 0;
            List<byte> data = new List<byte>();
            // The array is read big-endian: reversing it and adding two zero high bytes gives the
            // value on a little-endian machine, e.g. {00,11,22,33,44,55} becomes 0x001122334455.
            if (addr.Length == 6)
            {
                data.AddRange(addr.Reverse());
                data.Add(0);
                data.Add(0);
                return BitConverter.ToUInt64(data.ToArray());
            }
            else if (addr.Length == 8)
            {
                data.AddRange(addr.Reverse());
                return BitConverter.ToUInt64(data.ToArray());
            }
            // Any length other than 6 or 8 yields 0, as does null, so 0 cannot tell bad input from
            // a zero address.
            return 0;
        }

        public static ulong ToValueEx(byte[] addr)
        {
            if (addr == null) return 0;
            if (!(addr.Length == 6))
                return 0;
            List<byte> data = new List<byte>();
            data.AddRange(addr.Reverse());
            data.Add(0);
            data.Add(0);
            return BitConverter.ToUInt64(data.ToArray());
        }

        public static byte[] To6Bytes(ulong value)
        {
            var tmp = BitConverter.GetBytes(value);
            // Keeps the low 6 bytes and puts them in big-endian order; the top two bytes of value
            // are dropped, e.g. 0x001122334455 gives {00,11,22,33,44,55}.
            return tmp.Take(6).Reverse().ToArray();
        }
    }

    /// <summary>
    /// Shows a number in the format given as the parameter, e.g. '0x{0:X8}', and reads a hex text
    /// ("0x402000" or "402000") back into a uint, as the address column is edited.
    /// </summary>
    public class NumToHexConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Without a parameter the value is shown through plain "{0}" formatting.
            return value == null ? string.Empty : string.Format(parameter?.ToString() ?? "{0}", value);
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            var hex = (value as string)?.Trim();
            // Strips an optional 0x prefix, since the hex parser does not accept it.
            if (hex != null && hex.StartsWith("0x", StringComparison.OrdinalIgnoreCase)) hex = hex.Substring(2);
            if (uint.TryParse(hex, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var num))
                return num;
            // Unparsable text leaves the bound number unchanged instead of writing a value.
            return Avalonia.Data.BindingOperations.DoNothing;
        }
    }
}
