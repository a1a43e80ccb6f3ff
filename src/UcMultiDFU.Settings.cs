/*
 * Checks the multi-device download settings held in one static view model, and builds the
 * per-device controls. SetConfigInfo runs a fixed series of checks on the baud rate, the Bluetooth
 * address range, the inner and outer flash settings, the user data and the security options, and
 * adds one numbered line per failure. It also reloads the private key. It returns the collected
 * text, which is empty when every check passes. InitDUT re-initialises the view model for PortNum
 * and rebuilds UcDUTs with one wired UcDUT per download model, then calls OpenFile and
 * OpenPrivateKeyFile.
 */
using System.IO;
using System.Linq;
using Ava6627DFU.Models;
using Ava6627DFU.ViewModels;
using Avalonia.Controls;
using Avalonia.Media;
using MsBox.Avalonia;
using MsBox.Avalonia.Enums;
using SolidColorBrush = Avalonia.Media.SolidColorBrush;

namespace Ava6627DFU;

public partial class UcMultiDFU : UserControl
{
    /// <summary>
    /// Static, so every UcMultiDFU instance reads and writes the same settings object.
    /// </summary>
    public static UcMultiViewModel ViewModel { get; set; } = new();


    /// <summary>
    /// When isCtrlBoard is true the message box is skipped, but the caller still receives the full
    /// error text and can decide what to do with it.
    /// </summary>
    private string SetConfigInfo(bool isCtrlBoard = false)
    {
        string message = string.Empty;
        // Post-increment numbering starts at 0, so a zero baud rate plus a bad inner read command
        // yields lines "0、…" and "1、…".
        int step = 0;
        if (ViewModel.Baudrate == 0)
        {
            message += $"{step++}、{(UcDUT.isChinese ? "波特率不可等于0!" : "The baud rate cannot be equal to 0!")}\r\n";
        }

        if (ViewModel.IsMacAddr)
        {
            // A red start or end brush is treated as an invalid address entry. The current address
            // must also lie inside the inclusive range: with start 100 and end 200, a current
            // value of 250 fails.
            if (SolidColorBrushesEqual(ViewModel.BluetoothAddressStartColor, new SolidColorBrush(Colors.Red))
                || SolidColorBrushesEqual(ViewModel.BluetoothAddressEndColor, new SolidColorBrush(Colors.Red))
                || ViewModel.UBluetoothAddressCurrent > ViewModel.UBluetoothAddressEnd
                || ViewModel.UBluetoothAddressCurrent < ViewModel.UBluetoothAddressStart)
            {
                message += $"{step++}、{(UcDUT.isChinese ? "蓝牙地址错误!" : "Bluetooth address error!")}\r\n";
            }
        }

        if (!ViewModel.FlashConfig.ClkDivs.Contains(ViewModel.FlashConfig.InnerClkDiv))
        {
            message += $"{step++}、{(UcDUT.isChinese ? "内部时钟分频系数错误!" : "Internal clock frequency division coefficient error!")}\r\n";
        }

        // 0x0f is 15, so both ends of [0, 15] are accepted.
        if (ViewModel.FlashConfig.InnerDlySample < 0x00 || ViewModel.FlashConfig.InnerDlySample > 0x0f)
        {
            message += $"{step++}、{(UcDUT.isChinese ? "内部采样延迟取值范围[0, 15]!" : "The range of internal sampling delay values is [0, 15]!")}\r\n";
        }

        if (!ViewModel.FlashConfig.InnerReadCmds.Contains(ViewModel.FlashConfig.InnerReadCmd))
        {
            message += $"{step++}、{(UcDUT.isChinese ? "内部读命令错误!" : "Internal read command error!")}\r\n";
        }

        if (ViewModel.FlashConfig.InnerWriteCmd != 0)
        {
            message += $"{step++}、{(UcDUT.isChinese ? "内部写命令只能等于0!" : "The internal write command can only be equal to 0!")}\r\n";
        }

        if (ViewModel.FlashConfig.InnerSpiMode != 0)
        {
            message += $"{step++}、{(UcDUT.isChinese ? "内部SpiMode只能等于0!" : "Internal SpiMode can only be equal to 0!")}\r\n";
        }


        if (!ViewModel.FlashConfig.ClkDivs.Contains(ViewModel.FlashConfig.OuterClkDiv))
        {
            message += $"{step++}、{(UcDUT.isChinese ? "外部时钟分频系数错误!" : "External clock frequency division coefficient error!")}\r\n";
        }

        if (ViewModel.FlashConfig.OuterDlySample < 0x00 || ViewModel.FlashConfig.OuterDlySample > 0x0f)
        {
            message += $"{step++}、{(UcDUT.isChinese ? "外部采样延迟取值范围[0, 15]!" : "The range of external sampling delay values is [0, 15]!")}\r\n";
        }

        // Outer read and write commands are looked up as dictionary keys, whereas the inner read
        // command is matched against a list with Contains.
        if (!ViewModel.FlashConfig.OuterReadCmds.ContainsKey(ViewModel.FlashConfig.OuterReadCmd))
        {
            message += $"{step++}、{(UcDUT.isChinese ? "外部读命令错误!" : "External read command error!")}\r\n";
        }

        if (!ViewModel.FlashConfig.OuterWriteCmds.ContainsKey(ViewModel.FlashConfig.OuterWriteCmd))
        {
            message += $"{step++}、{(UcDUT.isChinese ? "外部写命令错误!" : "External write command error!")}\r\n";
        }

        if (ViewModel.FlashConfig.OuterSpiMode != 0)
        {
            message += $"{step++}、{(UcDUT.isChinese ? "外部SpiMode不可等于非0!" : "External SpiMode cannot be equal to non-zero!")}\r\n";
        }

        // The property pattern does not match null, so a null BUserData passes this check; only a
        // non-null array whose length is not 8 is reported.
        if (ViewModel.BUserData is { Length: not 8 })
        {
            message += $"{step++}、{(UcDUT.isChinese ? "UserData无效！" : "Invalid UserData!")}\r\n";
        }

        // The key is re-read on every check, a relative path from the application folder. A
        // missing file, or contents that are not exactly 32 bytes, leaves BPrivateKey null.
        string keyPath = ViewModel.PrivateKeyPath;
        // Path.GetPathRoot returns an empty root for a relative path, so only those paths get the
        // application folder prepended; rooted paths are used as given.
        if (!string.IsNullOrEmpty(keyPath) && string.IsNullOrEmpty(Path.GetPathRoot(keyPath))) keyPath = App.BaseDirectory + keyPath;
        if (File.Exists(keyPath))
        {
            byte[]? privateKey = AppSettings.Read<byte[]>(keyPath, true);
            if (privateKey != null && privateKey.Length == 32)
            {
                ViewModel.BPrivateKey = privateKey;
                Uc_OnShowLog(UcDUT.isChinese ? "密钥文件加载成功！" : "Key file loaded successfully!");
            }
            else
            {
                ViewModel.BPrivateKey = null;
                Uc_OnShowLog(UcDUT.isChinese ? "密钥文件加载失败！" : "Key file loading failed!");
            }
        }
        else
        {
            ViewModel.BPrivateKey = null;
        }

        // Enabling security depends on the key loaded just above, so this check must stay after
        // the reload.
        if (ViewModel.IsEnableSafe && (ViewModel.BPrivateKey == null || ViewModel.BPrivateKey.Length != 32))
        {
            message += $"{step++}、{(UcDUT.isChinese ? "选择开启安全功能时，加密文件不能为空!" : "When selecting to enable security, encrypted files cannot be empty!")}\r\n";
        }

        // Closing SWD and enabling Secureboot are accepted only together with IsEnableSafe.
        if (!ViewModel.IsEnableSafe)
        {
            if (ViewModel.IsCloseSWD)
            {
                message += $"{step++}、{(UcDUT.isChinese ? "EFUSE区域的SWD关闭必须要与安全使能搭配使用！" : "The closure of the SWD in the EFUSE area must be used in conjunction with a safety enable!")}\r\n";
            }

            if (ViewModel.IsOpenSecureboot)
            {
                message += $"{step++}、{(UcDUT.isChinese ? "EFUSE区域的Secureboot开启必须要与安全使能搭配使用！" : "The activation of Secureboot in the EFUSE area must be used in conjunction with security enablement!")}\r\n";
            }
        }

        // ShowAsync is not awaited, so the method returns the message without waiting for the user
        // to close the box.
        if (message != string.Empty && !isCtrlBoard)
            MessageBoxManager
                .GetMessageBoxStandard(
                    UcDUT.isChinese ? "操作提示" : "Operation prompt", message,
                    ButtonEnum.Ok)
                .ShowAsync();

        return message;
    }

    public void InitDUT()
    {
        // Init runs first because the loop below reads ViewModel.DownLoadModels.
        ViewModel.Init(ViewModel.PortNum);
        // Clearing drops the controls from a previous initialisation before one control is added
        // per current download model.
        if (UcDUTs.Count > 0) UcDUTs.Clear();
        for (int i = 0; i < ViewModel.DownLoadModels.Count; i++)
        {
            var ucDUT = new UcDUT() { ViewModel = ViewModel.DownLoadModels[i] };
            ucDUT.OnDownLoadEnd += Uc_OnDownLoadEnd;
            ucDUT.OnSaveLog += Uc_OnSaveLog;
            ucDUT.OnShowLog += Uc_OnShowLog;
            ucDUT.OnSingleStatusChanged += Uc_OnSingleStatusChanged;
            // Replays each model's stored status and progress text into the new control, passing
            // 100 for both numeric arguments.
            ucDUT.Board_OnFlashProc((OPSTA)ViewModel.DownLoadModels[i].Status,
                ViewModel.DownLoadModels[i].PrgText ?? string.Empty, 100d, 100d);
            UcDUTs.Add(ucDUT);
        }

        // These calls run only after the UcDUTs list has been rebuilt.
        OpenFile(false);
        OpenPrivateKeyFile(false);
    }
}
