/*
 * Code-behind for a multi-channel download panel. It checks the user's inputs (a .bin/.hex file
 * per grid row, a 32-byte key file, 8 bytes of user data and a Bluetooth address range) and starts
 * downloads on one channel or on all. Each channel's result comes back through Uc_OnDownLoadEnd.
 * That method saves the MAC, writes statistics, reports the status to the control board over USB
 * HID and unlocks that channel's UcDUT. A 1 ms timer then sees every channel unlocked and releases
 * the panel lock. Control-board commands arrive as USBHID events and run on the UI thread.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using Ava6627DFU.Models;
using Ava6627DFU.ViewModels;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;
using Timer = System.Timers.Timer;

namespace Ava6627DFU;

public partial class UcMultiDFU : UserControl
{
    /// <summary>
    /// Shared by every instance and filled from application resources only while still null, so the
    /// first constructed panel loads them.
    /// </summary>
    public static LinearGradientBrush? brushRed;
    public static LinearGradientBrush? brushGreen;
    public static LinearGradientBrush? brushBlue;
    public static LinearGradientBrush? brushGray;
    private readonly string regConfigKey = "Ava6627DFU";
    private readonly SQLiteHelper sqliteHelper = new("6627.db");

    private readonly DownLoadInformation dlInfo = new();
    private Timer? timer;
    public ObservableCollection<UcDUT> UcDUTs { get; set; } = new();
    private bool isAllDownloading = false;
    private bool isSingleDownloading = false;
    private bool isFromCtrlBoard = false;
    private bool isLogSave = false;
    public USBHID UsbHID = new();
    public string[] ports = new string[0];
    
    /// <summary>
    /// MAC values held by channels that are still downloading. Uc_OnDownLoadEnd removes a channel's
    /// value whether its download passed or failed.
    /// </summary>
    private HashSet<ulong> reservedMacs = new HashSet<ulong>();

    public UcMultiDFU()
    {
        // Grid columns 0 and 4 get code-built cells: a selection check box and a panel holding
        // this control's select button.
        InitializeComponent();
        ((DataGridTemplateColumn)GridFiles.Columns[0]).CellTemplate = new FuncDataTemplate<ViewModels.DownloadFile>((_, _) => RowCellTemplates.BuildSelectCheckBox());
        ((DataGridTemplateColumn)GridFiles.Columns[4]).CellTemplate = new FuncDataTemplate<ViewModels.DownloadFile>((_, _) => RowCellTemplates.BuildSelectButtonPanel(this));

        brushRed ??= Application.Current?.Resources["ProgBarRed"] as LinearGradientBrush;
        brushGreen ??= Application.Current?.Resources["ProgBarGreen"] as LinearGradientBrush;
        brushBlue ??= Application.Current?.Resources["ProgBarBlue"] as LinearGradientBrush;
        brushGray ??= Application.Current?.Resources["ProgBarGray"] as LinearGradientBrush;

        // USBHID can raise these events off the UI thread, so the handlers marshal their work
        // through the Dispatcher.
        UsbHID.OnShowLog += Uc_OnShowLog;
        UsbHID.OnFromHidCmd += Uc_OnFromHidCmd;
        UsbHID.OnConnectChanged += Uc_OnConnectChanged;

        // The timer is only created and wired here, not started. Its 1 ms interval makes
        // Timer_Elapsed poll the channel locks almost continuously.
        if (timer == null)
        {
            timer = new()
            {
                Interval = 1
            };
            timer.Elapsed += Timer_Elapsed;
        }
    }

    /// <summary>
    /// Any path that does not load a valid key clears both the key and its path and logs a failure.
    /// This includes cancelling the picker, which drops a key that was loaded before.
    /// </summary>
    private async void BtnSelectPrivateKeyFile_Click(object? sender, RoutedEventArgs e)
    {
        if (sender is not Button) return;

        var topLevel = TopLevel.GetTopLevel(this);
        if (topLevel == null) return;

        var storageProvider = topLevel.StorageProvider;

        var files = await storageProvider.OpenFilePickerAsync(new FilePickerOpenOptions()
        {
            Title = WorkOnBoards.isChinese ? "选择固件文件" : "Select firmware file",
            FileTypeFilter =
            [
                new FilePickerFileType("Firmware Files")
                {
                    Patterns = new[] { "*.key" }
                }
            ],
        });

        var file = files?.FirstOrDefault();
        if (file != null)
        {
            // Backslashes become forward slashes so the later App.BaseDirectory prefix removal
            // works on a uniform form.
            var path = file.Path.LocalPath.Replace("\\", "/");

            if (!string.IsNullOrEmpty(path))
            {
                var fileInfo = new FileInfo(path);
                if (fileInfo.Exists)
                {
                    var key = AppSettings.Read<byte[]>(path, true);
                    // Only a 32-byte key is accepted. A file that reads as any other length, or as
                    // nothing, counts as a failure.
                    if (key != null && key.Length == 32)
                    {
                        ViewModel.BPrivateKey = key;
                        // The path is kept relative by cutting out the application base directory.
                        // A file outside that directory keeps its full path.
                        ViewModel.PrivateKeyPath = path.Replace(App.BaseDirectory, "");

                        Uc_OnShowLog(UcDUT.isChinese ? "密钥文件加载成功！" : "Key file loaded successfully!");
                        return;
                    }
                }
            }
        }

        ViewModel.BPrivateKey = null;
        ViewModel.PrivateKeyPath = null;
        Uc_OnShowLog(UcDUT.isChinese ? "密钥文件加载失败！" : "Key file loading failed!");
    }

    /// <summary>
    /// The grid row is found by comparing its Name with the button's Tag. The chosen file's length,
    /// formatted size and base-relative path are written back to that row.
    /// </summary>
    private async void ButtonSelect_Click(object? sender, RoutedEventArgs e)
    {
        if (sender is not Button button) return;

        for (int i = 0; i < ViewModel.DownloadFiles.Count; i++)
        {
            if (ViewModel.DownloadFiles[i].Name != null && button.Tag != null &&
                ViewModel.DownloadFiles[i].Name == button.Tag.ToString())
            {
                var topLevel = TopLevel.GetTopLevel(this);
                if (topLevel == null) return;

                var storageProvider = topLevel.StorageProvider;

                var files = await storageProvider.OpenFilePickerAsync(new FilePickerOpenOptions()
                {
                    Title = WorkOnBoards.isChinese ? "选择固件文件" : "Select firmware file",
                    FileTypeFilter =
                    [
                        new FilePickerFileType("Firmware Files")
                        {
                            Patterns = ["*.bin", "*.hex"]
                        }
                    ],
                });

                var file = files?.FirstOrDefault();
                if (file != null)
                {
                    ViewModel.DownloadFiles[i].Path = file.Path.LocalPath.Replace("\\", "/");

                    var path = file.Path.LocalPath.Replace("\\", "/");
                    if (!string.IsNullOrEmpty(path))
                    {
                        var fileInfo = new FileInfo(path);
                        if (fileInfo.Exists)
                        {
                            // Size and length are only updated when the file exists. Otherwise the
                            // row keeps the absolute path set above.
                            ViewModel.DownloadFiles[i].Length = fileInfo.Length;
                            ViewModel.DownloadFiles[i].Size = CFunction.FormatFileSize(fileInfo.Length);
                            ViewModel.DownloadFiles[i].Path = path.Replace(App.BaseDirectory, "");
                        }
                    }
                }
            }
        }
    }

    private void TextBox_TextChanged(object? sender, TextChangedEventArgs e)
    {
        if (sender is not TextBox textBox) return;

        byte[]? bytes = null;
        switch (textBox.Name)
        {
            case "TxbUserData":
                // Three outcomes: blank input sets BUserData to null and leaves the colour alone.
                // Valid input turns green and stores the bytes. Anything else turns red and stores
                // an empty array, which is not the same as null.
                if (!string.IsNullOrEmpty(ViewModel.UserData?.Replace(" ", "")))
                {
                    bytes = HexConverter.HexStrToBytes(ViewModel.UserData);
                    // Input must be hex digits and whitespace only and decode to exactly 8 bytes.
                    // For example, "01 02 03 04 05 06 07 08" passes, while seven pairs or a "G"
                    // fail.
                    if (ViewModel.UserData != null && Regex.IsMatch(ViewModel.UserData, @"^[a-fA-F0-9\s]+$") &&
                        bytes != null && bytes.Length == 8)
                    {
                        ViewModel.UserDataColor = new SolidColorBrush(Colors.Green, 1);
                        ViewModel.BUserData = bytes;
                    }
                    else
                    {
                        ViewModel.UserDataColor = new SolidColorBrush(Colors.Red, 1);
                        ViewModel.BUserData = [];
                    }
                }
                else
                {
                    ViewModel.BUserData = null;
                }

                break;
        }
    }

    private void CheckBox_IsCheckedChanged(object? sender, RoutedEventArgs e)
    {
        if ((sender as CheckBox)?.IsChecked == true) CheckBox_Checked(sender, e);
        else CheckBox_Unchecked(sender, e);
    }

    /// <summary>
    /// The MAC and safe-mode check boxes switch the tab between MAC range (0) and private key (1).
    /// Enabling safe mode also clears IsChipLock.
    /// </summary>
    private void CheckBox_Checked(object? sender, RoutedEventArgs e)
    {
        if (sender is not CheckBox checkBox) return;

        switch (checkBox.Name)
        {
            case "CkMacAddr":
                TabMACPrivateKey.SelectedIndex = 0;
                break;
            case "CkEnableSafe":
                TabMACPrivateKey.SelectedIndex = 1;
                ViewModel.IsChipLock = false;
                break;
            case "CkCloseSWD":
                break;
            case "CkOpenSecureboot":
                break;
            case "CkEncryptFlash":
                break;
        }
    }

    private void CheckBox_Unchecked(object? sender, RoutedEventArgs e)
    {
        if (sender is not CheckBox checkBox) return;

        switch (checkBox.Name)
        {
            case "CkMacAddr":
                TabMACPrivateKey.SelectedIndex = 1;
                break;
            // Turning safe mode off drops the loaded key and switches off the options that depend
            // on it (SWD close and secure boot).
            case "CkEnableSafe":
                TabMACPrivateKey.SelectedIndex = 0;
                ViewModel.PrivateKeyPath = string.Empty;
                ViewModel.BPrivateKey = null;
                ViewModel.IsCloseSWD = false;
                ViewModel.IsOpenSecureboot = false;
                break;
            case "CkCloseSWD":
                break;
        }
    }

    private void DataGrid_CellPointerPressed(object? sender, DataGridCellPointerPressedEventArgs e)
    {
        if (e.Cell.Content is CheckBox checkBox)
        {
            // Clicking anywhere in a check-box cell toggles the box, not only clicking the box
            // itself.
            checkBox.IsChecked = !checkBox.IsChecked;
        }
    }

    private void ButtonSet_Click(object? sender, RoutedEventArgs e)
    {
        InitDUT();
        UpdatePortList(ports);
    }

    /// <summary>
    /// A button's Tag is a 1-based channel, so Tag 3 calls StartDownload(2). A button with no int
    /// Tag passes 255.
    /// </summary>
    private void ButtonDownload_Click(object? sender, RoutedEventArgs e)
    {
        if (sender is not Button button) return;

        if (button.Tag is int num)
        {
            StartDownload(num - 1);
        }
        else
        {
            StartDownload(255); //全部下载
        }
    }

    private void ButtonClear_Click(object? sender, RoutedEventArgs e)
    {
        ViewModel.Logs.Clear();
    }

    /// <summary>
    /// The list's Tag is its 1-based channel. The selected port becomes that channel's PrePort, and
    /// the port lists are rebuilt only when the choice really changed.
    /// </summary>
    private void Ports_SelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        string? port = String.Empty;
        int num = 0;
        if (sender is ListBox listBox)
        {
            port = listBox.SelectedItem as string;
            if (listBox.Tag is int tagNum)
            {
                num = tagNum;
            }
            else return;

            if (port == null) return;
        }
        else return;

        // Only channels up to the model count are handled. With 4 models, a Tag of 5 returns here.
        if (ViewModel.DownLoadModels.Count < num) return;

        if (port != ViewModel.DownLoadModels[num - 1].PrePort)
        {
            ViewModel.DownLoadModels[num - 1].PrePort = port;
            UpdatePortList(ports);
        }
    }

    private void BluetoothAddressMaskedTextBox_TextChanged(object? sender, TextChangedEventArgs e)
    {
        if (sender is not MaskedTextBox textBox) return;
        if (textBox is not MaskedTextBox) return;

        // Both addresses must be six colon-separated hex pairs once spaces are removed. The
        // colours set in the checks below are overwritten by the single combined result at the
        // end.
        string regexPattern = @"^([0-9A-Fa-f]{2}:[0-9A-Fa-f]{2}:[0-9A-Fa-f]{2}:[0-9A-Fa-f]{2}:[0-9A-Fa-f]{2}:[0-9A-Fa-f]{2})$";
        Regex regex = new Regex(regexPattern, RegexOptions.IgnoreCase);

        bool isValid = true;
        if (ViewModel.BluetoothAddressStart == null || !regex.IsMatch(ViewModel.BluetoothAddressStart.Replace(" ", "")))
        {
            ViewModel.BluetoothAddressStartColor = new SolidColorBrush(Colors.Red, 1);
            isValid = false;
        }

        if (ViewModel.BluetoothAddressEnd == null || !regex.IsMatch(ViewModel.BluetoothAddressEnd.Replace(" ", "")))
        {
            ViewModel.BluetoothAddressEndColor = new SolidColorBrush(Colors.Red, 1);
            isValid = false;
        }

        if (isValid)
        {
            // The addresses are compared as numbers. For example, start equal to end fails the
            // start >= end test, so both boxes turn red.
            ulong start = HexConverter.ToValue(HexConverter.HexStrToBytes(ViewModel.BluetoothAddressStart));
            ulong end = HexConverter.ToValue(HexConverter.HexStrToBytes(ViewModel.BluetoothAddressEnd));
            ulong current = HexConverter.ToValue(HexConverter.HexStrToBytes(ViewModel.BluetoothAddressCurrent));
            // The range must be non-empty, start must be non-zero and end must not be FF:FF:FF:FF:FF:FF.
            if (start >= end || start == 0 || end == 0xFFFFFFFFFFFF) isValid = false;
            bool isStartChanged = false;
            bool isEndChanged = false;
            
            if (start != ViewModel.UBluetoothAddressStart)
            {
                ViewModel.UBluetoothAddressStart = start;
                isStartChanged = true;
            }

            if (end != ViewModel.UBluetoothAddressEnd)
            {
                ViewModel.UBluetoothAddressEnd = end;
                isEndChanged = true;
            }

            // A new start or end restarts allocation: the current address goes back to start, and
            // each UcDUT returns to INIT with a zeroed address.
            if (isStartChanged || isEndChanged)
            {
                ViewModel.UBluetoothAddressCurrent = start;
                ViewModel.BluetoothAddressCurrent = ViewModel.BluetoothAddressStart;
                current = HexConverter.ToValue(HexConverter.HexStrToBytes(ViewModel.BluetoothAddressCurrent));
                
                for(int i = 0; i < UcDUTs.Count; i++)
                {
                    UcDUTs[i].downLoadSta = OPSTA.INIT;
                    UcDUTs[i].bluetoothAddress = [0,0,0,0,0,0];
                }
            }
            
            // Once the current address has moved past the end, the range is used up and both boxes
            // stay red.
            if (current > end) isValid = false;
        }

        ViewModel.BluetoothAddressEndColor = isValid ? new SolidColorBrush(Colors.Green, 1) : new SolidColorBrush(Colors.Red, 1);
        ViewModel.BluetoothAddressStartColor = isValid ? new SolidColorBrush(Colors.Green, 1) : new SolidColorBrush(Colors.Red, 1);
    }

    /// <summary>
    /// Runs on a timer thread, so all checks happen inside a UI-thread dispatch. A channel counts
    /// as finished when its UcDUT view model is no longer locked.
    /// </summary>
    private void Timer_Elapsed(object? sender, ElapsedEventArgs e)
    {
        Dispatcher.UIThread.InvokeAsync(() =>
        {
            if (UcDUTs == null)
            {
                ViewModel.LockUI = false;
                timer?.Stop();
            }
            else
            {
                int unlockedCount = 0;
                foreach (var dut in UcDUTs)
                {
                    if (dut.ViewModel.LockUI == false)
                    {
                        unlockedCount++;
                    }
                }

                // Only when every channel is unlocked does the panel unlock, the timer stop and
                // the all-download flag clear. In continuous mode, the count then goes up and a
                // new all-channel download starts.
                if (unlockedCount == UcDUTs.Count)
                {
                    ViewModel.LockUI = false;
                    timer?.Stop();
                    isAllDownloading = false;

                    if (ViewModel.IsContinueDownload)
                    {
                        ViewModel.DownloadCount++;
                        StartDownload(255);
                    }
                }
            }

            return Task.CompletedTask;
        });
    }

    /// <summary>
    /// channelNo is the 1-based channel. Status OK is success and FAIL is failure here.
    /// </summary>
    private void Uc_OnDownLoadEnd(int channelNo, DownLoadViewModel info)
    {
        // Download threads hand their results to the UI thread, so channels that end together
        // do not use the database at once.
        if (!Dispatcher.UIThread.CheckAccess()) { Dispatcher.UIThread.Invoke(() => Uc_OnDownLoadEnd(channelNo, info)); return; }
        // The MAC save, statistics write, HID report and unlock happen in this order. The unlock
        // comes last, so Timer_Elapsed cannot see the channel as finished before its result is
        // stored and reported.
        bool isSuc = false;

        // A channel number above the UcDUT count is ignored, and nothing is unlocked for it.
        if (channelNo > UcDUTs.Count) return;

        if (info.Status == (int)OPSTA.OK)
        {
            if (ViewModel.IsMacAddr)
            {
                // A MAC save is tried only for a successful download. If the save fails, the
                // result becomes FAIL and PrgText is cleared, so the message shown on the next
                // line is the only one displayed.
                isSuc = SaveMacToDB(info.ArrBlueTooth);
                if (!isSuc)
                {
                    UcDUTs[channelNo - 1].Board_OnFlashProc(OPSTA.FAIL,
                        UcDUT.isChinese ? "保存maC地址失败!" : "Failed to save MAC address!");
                    info.Status = (int)OPSTA.FAIL;
                    info.PrgText = null;
                }
            }
        }

        if (ViewModel.IsMacAddr)
        {
            ulong macAddr = HexConverter.ToValue(info.ArrBlueTooth);
            // The reservation is released for both outcomes, so an address whose save failed is no
            // longer held.
            if (reservedMacs.Contains(macAddr)) reservedMacs.Remove(macAddr);
        }
        
        // The HID report sends the zero-based channel index and depends on the statistics write:
        // if that write fails, the control board is told FAIL even after a good download.
        isSuc = WriteQty(info); //记录统计信息
        if (isSuc)
        {
            if(!string.IsNullOrEmpty(info.PrgText)) UcDUTs[channelNo - 1].Board_OnFlashProc((OPSTA)info.Status, info.PrgText);
            UsbHidSendData((byte)(channelNo - 1), info.Status == (int)OPSTA.OK ? CtrlBoard.FRAME_DOWNLOAD_STATUS.SUCCESS : CtrlBoard.FRAME_DOWNLOAD_STATUS.FAIL);
        }
        else
        {
            UcDUTs[channelNo - 1].Board_OnFlashProc(OPSTA.FAIL, UcDUT.isChinese ? "写统计数据失败!" : "Failed to write statistical data!");
            UsbHidSendData((byte)(channelNo - 1), CtrlBoard.FRAME_DOWNLOAD_STATUS.FAIL);
        }

        // Unlocking this channel is what Timer_Elapsed waits for before it ends an all-channel
        // run.
        UcDUTs[channelNo - 1].ViewModel.LockUI = false;
    }

    /// <summary>
    /// Invoke blocks the calling thread until the entry is added. LogLast is set to the index of
    /// the newest entry.
    /// </summary>
    private void Uc_OnShowLog(string info)
    {
        Dispatcher.UIThread.Invoke(() =>
        {
            // The list is emptied when it holds more than 50 entries. At 51 entries, the next
            // message clears it and becomes the only entry, so at most 51 entries are kept.
            if (ViewModel.Logs.Count > 50) ViewModel.Logs.Clear();
            ViewModel.Logs.Add($"{DateTime.Now:yyyy-MM-dd HH:mm:ss}: {info} {(isFromCtrlBoard?"[CtrlBoard]":"[UI]")}");
            ViewModel.LogLast = ViewModel.Logs.Count == 0 ? 0 : ViewModel.Logs.Count - 1;
        });
    }

    private void Uc_OnSaveLog(string info)
    {
        if (string.IsNullOrEmpty(info)) return;

        // The wait uses the monotonic TickCount64, so clock changes do not affect the 1 s limit.
        var startTime = Environment.TickCount64;
        // Waits at most about 1 s for a previous write to drop the flag, then writes anyway. The
        // flag is tested and taken in one step, so two channels never both pass at once.
        while (Interlocked.Exchange(ref isLogSave, true))
        {
            Thread.Sleep(1);
            if (Environment.TickCount64 - startTime > 1000)
            {
                break;
            }
        }

        info += isFromCtrlBoard ? "[CtrlBoard]" : "[UI]";
        // Logs are split into folders by MAC mode, with one file per day named yyyyMMdd.txt that
        // is always appended to.
        string basePath = App.BaseDirectory + (ViewModel.IsMacAddr ? "/Log/MACAddr/" : "/Log/NoMacAddr/");
        if (!Directory.Exists(basePath)) Directory.CreateDirectory(basePath);
        var logPath = basePath + DateTime.Now.ToString("yyyyMMdd") + ".txt";
        try
        {
            using StreamWriter sw = new(logPath, true);
            sw.WriteLine($"{DateTime.Now:yyyy-MM-dd HH:mm:ss}: {info}");
            sw.Close();
        }
        catch (Exception ex)
        {
            Debug.WriteLine(ex.Message);
        }

        // The flag is released even when the write throws, because the exception is caught above.
        // A timed-out waiter also releases it here.
        isLogSave = false;
    }

    /// <summary>
    /// The single-download state is rebuilt from all UcDUTs each time, so one channel finishing
    /// does not unlock the panel while another is still running.
    /// </summary>
    public void Uc_OnSingleStatusChanged()
    {
        bool isDownload = false;
        for (int i = 0; i < UcDUTs.Count; i++)
        {
            if (UcDUTs[i].isSingleDownloading) isDownload = true;
        }

        isSingleDownloading = isDownload;
        ViewModel.LockUI = isDownload || isAllDownloading;
    }

    /// <summary>
    /// Runs on a HID thread and moves the command to the UI thread. START passes the channel byte
    /// to StartDownload unchanged and marks the request as coming from the control board.
    /// </summary>
    public void Uc_OnFromHidCmd(CtrlBoard.FRAME_TYPE type, byte channel)
    {
        //执行命令
        Dispatcher.UIThread.InvokeAsync(() =>
        {
            switch (type)
            {
                case CtrlBoard.FRAME_TYPE.START:
                    StartDownload(channel, true);
                    break;
                case CtrlBoard.FRAME_TYPE.RESET:
                    break;
                case CtrlBoard.FRAME_TYPE.DOWNLOADINFO:
                    break;
            }
        });
    }

    /// <summary>
    /// The flag is set directly, without dispatching, from whatever thread USBHID raises the event
    /// on.
    /// </summary>
    public void Uc_OnConnectChanged(bool status)
    {
        ViewModel.IsConnectUSB = status;
    }
}
