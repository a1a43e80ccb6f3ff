/*
 * Code-behind for a debug panel that drives a board over a serial port. It opens and closes the
 * port, reads and writes efuse configuration, reads, writes and erases internal or external flash,
 * and loads a 32-byte key file. Most button handlers disable their button, run the board work in a
 * Task.Run task, then re-enable it; the flash read and write handlers also hold ViewModel.LockUI
 * for the whole run. Results reach the user through ViewModel properties and two shared outlets,
 * Log and Board_OnFlashProc. Board raises its OnLog and OnFlashProc events into these same
 * outlets, so board progress and button results share one log and one progress bar.
 */
using Avalonia;
using Avalonia.Controls;
using System;
using MsBox.Avalonia;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Controls.Templates;
using Avalonia.Interactivity;
using Avalonia.Media;
using MsBox.Avalonia.Dto;
using Ava6627DFU.Models;
using Ava6627DFU.ViewModels;

namespace Ava6627DFU
{
    public partial class UcDebug : UserControl
    {
        /// <summary>
        /// Shared state for every handler: port choice, key source, efuse fields, download regions,
        /// progress-bar values and the log list.
        /// </summary>
        public UcDebugViewModel ViewModel {  get; set; }= new UcDebugViewModel();
        /// <summary>
        /// One board object per control, shared by every handler, including the serial port whose
        /// IsOpen state drives the Open/Close button.
        /// </summary>
        public WorkOnBoards Board = new WorkOnBoards();

        /// <summary>
        /// Static, so every instance of the control shares them; a brush stays null if its resource
        /// is missing or is not a LinearGradientBrush, and the progress colour is then set to null.
        /// </summary>
        public static LinearGradientBrush brushRed, brushGreen, brushBlue, brushGray;
        
        public UcDebug()
        {
            // Must run first, because the next line reaches into DgFiles, which exists only after
            // the markup is loaded.
            InitializeComponent(true); 
            // Each region row gets its own Select and Read buttons, in the grid's last column.
            ((DataGridTemplateColumn)DgFiles.Columns.Last()).CellTemplate = new FuncDataTemplate<object>((_, _) => CreateActionCell());
            // After these subscriptions, log lines and progress raised inside the board land in
            // the same log and progress bar as the button results.
            Board.OnLog += Log;
            Board.OnFlashProc += Board_OnFlashProc;
            
            // The null checks let later instances reuse brushes already loaded, while a brush that
            // came back null is looked up again by the next constructor.
            if (brushRed == null)   brushRed = Application.Current?.Resources["ProgBarRed"] as LinearGradientBrush;
            if (brushGreen == null) brushGreen = Application.Current?.Resources["ProgBarGreen"] as LinearGradientBrush;
            if (brushBlue == null)  brushBlue = Application.Current?.Resources["ProgBarBlue"] as LinearGradientBrush;
            if (brushGray == null)  brushGray = Application.Current?.Resources["ProgBarGray"] as LinearGradientBrush;
        }

        /// <summary>
        /// Picks a *.key file and hands its path to ReadKeyFile; a cancelled picker falls through
        /// to the failure path below.
        /// </summary>
        private async void BtnSelectPrivateKeyFile_Click(object? sender, RoutedEventArgs e)
        {
            if (sender is not Button btn) return;
            var topLevel = TopLevel.GetTopLevel(this);
            if (topLevel == null) return;

            var provider = topLevel.StorageProvider;
            var ops = new Avalonia.Platform.Storage.FilePickerOpenOptions
            {
                Title = WorkOnBoards.isChinese?"选择固件文件":"Select firmware file",
                FileTypeFilter =
                [
                    new Avalonia.Platform.Storage.FilePickerFileType("Firmware Files")
                    {
                        Patterns = ["*.key"]
                    }
                ]
            };
            // A cancelled dialog gives an empty list, so FirstOrDefault yields null and the code
            // drops to the failure branch.
            var files = await provider.OpenFilePickerAsync(ops);
            if(files !=null)
            {
                var file = files.FirstOrDefault();
                if (file != null)
                {
                  // Backslashes become forward slashes before the path is stored or compared with
                  // App.BaseDirectory.
                  var path = file.Path.LocalPath.Replace("\\", "/");
                  ReadKeyFile(path);
                  return;
                }
            }
            // The loaded key is dropped only in path mode; in either mode the remembered path is
            // cleared.
            if(ViewModel.IsUsePrivateKeyPath)
            {
                ViewModel.BPrivateKey = null;
                Log(WorkOnBoards.isChinese?"密钥文件加载失败！":"Key file loading failed!");
            }
                
            ViewModel.PrivateKeyPath = null;
        }

        /// <summary>
        /// Returns true only when the file exists and AppSettings.Read yields exactly 32 bytes; on
        /// success PrivateKeyPath is set, and BPrivateKey too if path mode is on.
        /// </summary>
        private bool ReadKeyFile(string path)
        {
            // A stored path without a root is relative to the application folder, as it was saved.
            if (!string.IsNullOrEmpty(path) && string.IsNullOrEmpty(Path.GetPathRoot(path)))
                path = App.BaseDirectory + path;
            if (!string.IsNullOrEmpty(path))
            {
                var fileInfo = new FileInfo(path);
                if (fileInfo.Exists)
                {
                    var key = AppSettings.Read<byte[]>(path, true);
                    // A 31- or 33-byte result is rejected in the same way as a missing file.
                    if (key!=null && key.Length == 32)
                    {
                        // In text-key mode a good file only updates the remembered path, leaving
                        // BPrivateKey as it is.
                        if (ViewModel.IsUsePrivateKeyPath)
                        {
                            ViewModel.BPrivateKey = key;
                            Log(WorkOnBoards.isChinese ? "密钥文件加载成功！" : "Key file loaded successfully!");
                        }
                        // Stored relative to the application folder: BaseDirectory + "keys/a.key"
                        // is saved as "keys/a.key", which the root check above turns back into a
                        // full path on the next load.
                        ViewModel.PrivateKeyPath = path.Replace(App.BaseDirectory, "");
                        return true;
                    }
                }
            }

            // Reached for an empty path, a missing file or a key of the wrong size.
            if (ViewModel.IsUsePrivateKeyPath)
            {
                ViewModel.BPrivateKey = null;
                Log(WorkOnBoards.isChinese ? "密钥文件加载失败！" : "Key file loading failed!");
            }
            ViewModel.PrivateKeyPath = null;
            return false;
        }
        /// <summary>
        /// Copies the list selection into PrePort, writing it only when it differs from the current
        /// value.
        /// </summary>
        private void Ports_SelectionChanged(object? sender, SelectionChangedEventArgs e)
        {
            if (sender is ListBox && sender is ListBox list && list.SelectedItem is string selected)
            {
                if (selected != ViewModel.PrePort)
                {
                    ViewModel.PrePort = selected;
                }
            }
        }
        /// <summary>
        /// Switching between the two key sources reloads the key from the newly chosen one.
        /// </summary>
        private void RadioButton_Click(object sender, RoutedEventArgs e)
        {
            if (sender is not RadioButton btn) return;

            switch(btn.Name)
            {
                case "CkPrivateKey":
                case "CkPrivateKeyPath":
                    if (ViewModel.IsUsePrivateKeyPath)
                    {
                        // Path mode: the file at the remembered path is read again, so a missing
                        // or bad file clears the key.
                        ReadKeyFile(ViewModel.PrivateKeyPath);
                    }
                    else
                    {
                        // Text mode: the text box's change handler is replayed with null event
                        // arguments, so the key follows what is typed there.
                        TextBox_TextChanged(TxbPrivateKey, null);
                    }
                    break;
            }
        }
        /// <summary>
        /// Toggles the port: closes it if open, otherwise connects with the chosen port and baud
        /// rate.
        /// </summary>
        private async void ButtonOpen_Click(object? sender, RoutedEventArgs? e)
        {
            if (sender is not Button btn) return;
            btn.IsEnabled = false;
            await Task.Run(async () =>
            {
                if (Board.sPort.IsOpen)
                {
                    Board.Close();
                    Log(WorkOnBoards.isChinese ? "串口关闭成功!" : "Serial port closed successfully!");
                }
                else
                {
                    // This return ends only the task; the lines after the await still run and set
                    // the button from the real port state.
                    if (ViewModel.CurrPort == null) return;
                    if (ViewModel.CurrPort != ViewModel.PrePort) ViewModel.PrePort = ViewModel.CurrPort;
                    await ConnectInit(ViewModel.CurrPort,ViewModel.Baudrate);   
                }
            });
            // Button caption and UiOperEnable follow IsOpen after the attempt, so a failed open
            // leaves the caption at "Open" and operations disabled.
            ViewModel.UiOperEnable = Board.sPort.IsOpen;
            if(WorkOnBoards.isChinese) btn.Content = Board.sPort.IsOpen ? "关闭" : "打开";
            else btn.Content = Board.sPort.IsOpen ? "Close" : "Open";
            btn.IsEnabled = true;
        }
        /// <summary>
        /// Reads the efuse and copies its fields into the view model, then warns if flash
        /// encryption is on while the UID is all zero.
        /// </summary>
        private async void ButtonReadConfig_Click(object? sender, RoutedEventArgs e)
        {
            if (sender is not Button btn) return;
            btn.IsEnabled = false;
            string msg = "";
            bool ok = false;
            await Task.Run(() =>
            {
                // A fresh EFUSE object is in place before the read, so a failed read does not
                // leave the previous board's values on screen.
                ViewModel.EFUSE = new EFUSE();
                ok = ReadConfig(out byte[] _);
                if (ok)
                {
                    // UID bytes are reversed for display: stored bytes 01 02 03 appear as "03 02
                    // 01" here and as "03:02:01" in the UID field, while UserData keeps stored
                    // order with no separators.
                    msg = (WorkOnBoards.isChinese ? "读取Efuse成功!" : "Read Efuse successfully!") +" UID: "+BitConverter.ToString(ViewModel.EFUSE.UID.Reverse().ToArray()).Replace("-", " ");
                    ViewModel.IsEnableSafe = ViewModel.EFUSE.IsEnableSafe;
                    ViewModel.IsOpenSecureboot = ViewModel.EFUSE.IsOpenSecureboot;
                    ViewModel.FlashDelayTimeIndex = ViewModel.EFUSE.FlashDelayTimeIndex;
                    ViewModel.UID = BitConverter.ToString(ViewModel.EFUSE.UID.Reverse().ToArray()).Replace("-", ":");
                    ViewModel.UserData = BitConverter.ToString(ViewModel.EFUSE.UserData).Replace("-", "");
                    ViewModel.IsEncryptFlash = ViewModel.EFUSE.IsEncryptFlash;
                    ViewModel.IsCloseSWD = ViewModel.EFUSE.IsCloseSWD;
                    ViewModel.IsChipLock = ViewModel.EFUSE.IsChipLock;
                }
                else  msg = WorkOnBoards.isChinese ? "读取Efuse失败!" : "Read Efuse failed!";
                Log(msg);
                // Count 1 of 1 fills the bar and shows 100.0% after the message, in green or red.
                Board_OnFlashProc(ok?OPSTA.OK:OPSTA.FAIL, msg, 1, 1);
            });
            btn.IsEnabled = true;
            
            // Runs after the task, on the caller's context; it passes only when UID is exactly six
            // zero bytes, and after a failed read it depends on the fresh EFUSE defaults.
            if (ViewModel.EFUSE.IsEncryptFlash && Enumerable.SequenceEqual(ViewModel.EFUSE.UID, new byte[6]))
            {
                msg = WorkOnBoards.isChinese ?
                    "当前Flash加密已经开启，但UID为空，请检查原因!" :
                    "Flash encryption is currently enabled, but UID is empty. Please check the reason!";
                Log(msg);

                var msgBox = MessageBoxManager.GetMessageBoxStandard(new MessageBoxStandardParams()
                {
                    ButtonDefinitions = MsBox.Avalonia.Enums.ButtonEnum.Ok,
                    ContentTitle = WorkOnBoards.isChinese ? "提示" : "Prompt",
                    ContentMessage = msg,
                    Icon = MsBox.Avalonia.Enums.Icon.Warning,
                    WindowStartupLocation = WindowStartupLocation.CenterOwner,
                    CanResize = false,
                    SizeToContent = SizeToContent.WidthAndHeight,
                    ShowInCenter = true,
                    Topmost = false
                });
                // The warning dialog is modal to the main window and blocks only this handler
                // until it is closed.
                await msgBox.ShowWindowDialogAsync(Views.MainWindow.window);
            }
        }
        /// <summary>
        /// Writes the configuration and reports the outcome to both the log and the progress bar.
        /// </summary>
        private async void ButtonWriteConfig_Click(object? sender, RoutedEventArgs e)
        {
            if (sender is not Button btn) return;
            btn.IsEnabled = false;

            var msg=string.Empty ;
            await Task.Run(async () =>
            {
                bool ok = await WriteConfigAsync();
                if (!ok)
                {
                    msg = WorkOnBoards.isChinese ? "写配置失败！" : "Failed to write configuration!";
                }
                else
                {
                    msg = WorkOnBoards.isChinese ? "写配置成功！" : "Configuration successfully written!";
                }
                Log(msg);
                Board_OnFlashProc(ok?OPSTA.OK:OPSTA.FAIL, msg, 1, 1);
            });
            btn.IsEnabled = true;
        }
        /// <summary>
        /// Passing true to ReadFiles selects internal flash; the external handler below passes
        /// false.
        /// </summary>
        private async void ButtonReadInFlash_Click(object? sender, RoutedEventArgs e)
        {
            if (sender is not Button btn) return;
            btn.IsEnabled = false;
            ViewModel.LockUI = true;
            
            await Task.Run(() => ReadFiles(true));

            ViewModel.LockUI = false;
            btn.IsEnabled = true;
        }
        private async void ButtonReadExFlash_Click(object? sender, RoutedEventArgs e)
        {
            if (sender is not Button btn) return;
            btn.IsEnabled = false;
            ViewModel.LockUI = true;

            await Task.Run(() => ReadFiles(false));

            ViewModel.LockUI = false;
            btn.IsEnabled = true;
        }
        /// <summary>
        /// Writes the download regions; LockUI stays set for the whole write and is cleared after
        /// the task finishes.
        /// </summary>
        private async void ButtonWriteFlash_Click(object? sender, RoutedEventArgs e)
        {
            if (sender is not Button btn) return;

            btn.IsEnabled = false;
            ViewModel.LockUI = true;
            await Task.Run(() => { WriteFiles(); });
            ViewModel.LockUI = false;
            btn.IsEnabled = true;
        }
        /// <summary>
        /// Initialises the board for internal flash, stores the returned flash ID, then erases
        /// internal flash.
        /// </summary>
        private async void ButtonInnerErase_Click(object? sender, RoutedEventArgs e)
        {
            if (sender is not Button btn) return;
            btn.IsEnabled = false;
            await Task.Run(() =>
            {
                var msg = string.Empty;
                // Passing false to GetInitParam selects the internal-flash parameters built from
                // the current FlashConfig.
                var ok = Board.Init(ModelFun.GetInitParam(false,ViewModel.FlashConfig), out var flashID);
                if (ok)
                {
                    ViewModel.FlashIDEx = flashID;
                    msg = WorkOnBoards.isChinese ? "Init内部Flash成功！" : "Init internal Flash successful!";
                    Log(msg);
                }
                else
                {
                    msg = WorkOnBoards.isChinese ? $"Init内部Flash失败！errCode:{Board.errCode}" : $"Init internal Flash failed! errCode:{Board.errCode}";
                    Log(msg);
                    Board_OnFlashProc(OPSTA.FAIL, msg, 1, 1);
                    // On a failed init the erase is never attempted, and the error code is shown
                    // in red on the bar.
                    return;
                }
                // ResetStep(0) is called only after a successful init and before the erase starts.
                Board.ResetStep(0);
                Log(WorkOnBoards.isChinese ? $"开始擦除内部Flash..." : $"Start erasing internal Flash...");
                ok = Board.InnerErase(out msg);
                Board_OnFlashProc(ok ? OPSTA.OK : OPSTA.FAIL, msg, 1, 1);
                Log(msg);
            });
            btn.IsEnabled = true;
        }
        private async void ButtonOuterErase_Click(object? sender, RoutedEventArgs e)
        {
            if (sender is not Button btn) return;
            btn.IsEnabled = false;
            await Task.Run(() =>
            {
                var msg = string.Empty;
                // This is the same sequence as the internal erase, but with the external init
                // parameters and an erase size built from the flash ID.
                var ok = Board.Init(ModelFun.GetInitParam(true, ViewModel.FlashConfig), out var flashID);
                if (ok)
                {
                    ViewModel.FlashIDEx = flashID;
                    msg = WorkOnBoards.isChinese ? "Init外部Flash成功！" : "Init external Flash successful!";
                    Log(msg);
                }
                else
                {
                    msg = WorkOnBoards.isChinese ? $"Init外部Flash失败！errCode:{Board.errCode}" : $"Init external Flash failed! errCode:{Board.errCode}";
                    Log(msg);
                    Board_OnFlashProc(OPSTA.FAIL, msg, 1, 1);
                    return;
                }
                Board.ResetStep(0);
                Log(WorkOnBoards.isChinese ? $"开始擦除外部Flash..." : $"Start erasing external Flash...");
                // The erase size is 2 raised to the low byte of the flash ID: a low byte of 0x16
                // (22) gives 1 << 22 = 4194304 bytes, and a low byte of 31 gives int.MinValue,
                // which the uint cast turns into 2147483648.
                int size = 1 << ((int)flashID &0xFF);
                ok = Board.OuterErase((uint)size, out msg);
                Board_OnFlashProc(ok ? OPSTA.OK : OPSTA.FAIL, msg, 1, 1);
                Log(msg);
            });
            btn.IsEnabled = true;
        }
        private async void ButtonExport_Click(object? sender, RoutedEventArgs e)
        {
            if (sender is not Button btn) return;
            btn.IsEnabled = false;
            // Runs on the UI thread, where its save picker must run.
            await ExportLog();
            btn.IsEnabled = true;
        }
        private void ButtonClear_Click(object? sender, RoutedEventArgs e)
        {
            ViewModel.Logs.Clear();
        }
        /// <summary>
        /// Opens a firmware picker for the download region whose Name equals this button's Tag
        /// text, then records the chosen file's path and size.
        /// </summary>
        private async void ButtonSelect_Click(object? sender, RoutedEventArgs e)
        {
            if (sender is not Button button) return;
            // The loop does not stop at a match, so several regions sharing a Name each open their
            // own picker in turn.
            for (int i = 0; i < ViewModel.DownloadFiles.Count; i++)
            {
                if (ViewModel.DownloadFiles[i].Name != null && button.Tag !=null&&
                    ViewModel.DownloadFiles[i].Name == button.Tag.ToString())
                {
                    var topLevel = TopLevel.GetTopLevel(this);
                    if (topLevel == null) return;

                    var provider = topLevel.StorageProvider;
                    var ops = new Avalonia.Platform.Storage.FilePickerOpenOptions
                    {
                        Title = WorkOnBoards.isChinese?"选择固件文件":"Select firmware file",
                        FileTypeFilter = [new Avalonia.Platform.Storage.FilePickerFileType("Firmware Files") { Patterns = ["*.bin","*.hex"] }]
                    };
                    var files = await provider.OpenFilePickerAsync(ops);
                    if(files !=null)
                    {
                        var file = files.FirstOrDefault();
                        if (file != null)
                        {
                            // The absolute path is stored first and is replaced by the
                            // app-relative form below only if the file exists.
                            ViewModel.DownloadFiles[i].Path = file.Path.LocalPath.Replace("\\","/");
                            var path = file.Path.LocalPath.Replace("\\", "/");
                            if (!string.IsNullOrEmpty(path))
                            {
                                var fileInfo = new FileInfo(path);
                                if (fileInfo.Exists)
                                {
                                    // Length keeps the raw byte count; Size holds the formatted
                                    // text for display.
                                    ViewModel.DownloadFiles[i].Length = fileInfo.Length;
                                    ViewModel.DownloadFiles[i].Size = CFunction.FormatFileSize(fileInfo.Length);
                                    ViewModel.DownloadFiles[i].Path= path.Replace(App.BaseDirectory,"");
                                }
                            }
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Runs GetInfo on the UI thread with no Task.Run, so the window waits until the board
        /// answers.
        /// </summary>
        private void ButtonReadInfo_Click(object? sender, RoutedEventArgs e)
        {
            if (sender is not Button btn) return;
            var msg = string.Empty;
            var ok = Board.GetInfo();
            if (ok)
            {
                msg = WorkOnBoards.isChinese ? "获取芯片信息成功！" : "Successfully obtained chip information!";
                // DevVer and FlashID are printed as eight hex digits; the other fields use their
                // default ToString.
                msg+=$" InfoVer:{Board.deviceInfo.InfoVer}, RomVer:{Board.deviceInfo.RomVer}, RootStatus:{Board.deviceInfo.RootStatus}, "+
                    $"SwdStatus:{Board.deviceInfo.SwdStatus}, DevVer:{Board.deviceInfo.DevVer:X8}, FlashId:{Board.deviceInfo.FlashID:X8}, Feature:{Board.deviceInfo.Feature}";
                Board_OnFlashProc(OPSTA.OK, msg, 1, 1);
            }
            else
            {
                msg = WorkOnBoards.isChinese ? "获取芯片信息失败！" : "Failed to obtain chip information!";
                Board_OnFlashProc(OPSTA.FAIL, msg, 1, 1);
            }
            Log(msg);
        }
        
        /// <summary>
        /// Draws a progress state: green for OK, red for FAIL, blue for any other status. FAIL
        /// shows only the message; other states append a percentage, so value 3 with max 4 shows
        /// "75.0%". Value and max are truncated to int for the bar, and a max of 0 yields a NaN or
        /// infinite percentage in the text. Any exception while setting the view model is written
        /// to the console and not rethrown.
        /// </summary>
        private void Board_OnFlashProc(OPSTA sta, string info, double value, double max)
        {
            try
            {
                if (sta == OPSTA.OK) ViewModel.PrgColor = brushGreen;
                else if (sta == OPSTA.FAIL) ViewModel.PrgColor = brushRed;
                else ViewModel.PrgColor = brushBlue;

                if (sta == OPSTA.FAIL) ViewModel.PrgShowText = info;
                else ViewModel.PrgShowText = info + $"  {value / max * 100.0:f1}%";
                ViewModel.PrgValue = (int)value;
                ViewModel.PrgMinimum = 0;
                ViewModel.PrgMaximum = (int)max;
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
            }
        }
       
    }
}
