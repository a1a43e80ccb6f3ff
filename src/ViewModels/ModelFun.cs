/*
 * Builds the parameter bytes for flash initialization from a FlashConfig, and supplies a converter
 * that reports whether a bound value differs from its parameter. The empty ViewModelBase only
 * gives view models ObservableObject change notification.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using System;
using System.Collections.Generic;
using System.Globalization;

namespace Ava6627DFU.ViewModels
{
    public class ModelFun
    {
        public ModelFun()
        {
        }

        public static byte[] GetInitParam(bool isInitExflash, FlashConfig flashConfig)
        {
            List<byte> paramList = new List<byte>();
            // Byte 0 selects the flash: 1 external, 0 internal; the next five bytes are clock
            // divider, sample delay, read command, write command and SPI mode.
            paramList.Add((byte)(isInitExflash ? 1 : 0));
            if (isInitExflash)
            {
                paramList.Add(flashConfig.OuterClkDiv.Key);
                paramList.Add(flashConfig.OuterDlySample);
                paramList.Add(flashConfig.OuterReadCmd);
                paramList.Add(flashConfig.OuterWriteCmd);
                paramList.Add(flashConfig.OuterSpiMode);
            }
            else
            {
                paramList.Add(flashConfig.InnerClkDiv.Key);
                paramList.Add(flashConfig.InnerDlySample);
                // The internal read command is a key/value pair, so its Key is taken; the external
                // one is a plain byte.
                paramList.Add(flashConfig.InnerReadCmd.Key);
                paramList.Add(flashConfig.InnerWriteCmd);
                paramList.Add(flashConfig.InnerSpiMode);
            }
            // With the default settings for the internal flash, the result is {0, 32, 0, 0, 0, 0}.
            return paramList.ToArray();
        }
    }

    public class NotEqualConverter : Avalonia.Data.Converters.IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Compares text forms, so an int 1 and a string "1" count as equal, and null against a
            // missing parameter gives false.
            var valueStr = value?.ToString();
            var paramStr = parameter?.ToString();
            return valueStr != paramStr; // 比较是否不相等
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }

    public class ViewModelBase: ObservableObject
    { 
    }
}
