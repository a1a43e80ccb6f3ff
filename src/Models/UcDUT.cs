/*
 * Drives one device-under-test slot through a firmware download over a serial port and mirrors its
 * progress into a per-slot DownLoadViewModel. StartDownload runs on the caller's thread. It opens
 * the port at 115200, checks the MAC setting, then starts a foreground thread running
 * ThreadDownload, which calls Run and turns its result into OnDownLoadEnd, OnSaveLog and OnShowLog
 * events. Run walks a fixed sequence of Board commands: handshake, unlock or root, option and
 * EFUSE reads, hook files, internal and external flash writes, chip lock, EFUSE programming and
 * baud restore. It returns an empty string on success or the first failing step's message. The
 * file list, language flag and progress brushes are static and shared by every slot, while baud
 * rate, keys and EFUSE options come from UcMultiDFU.ViewModel.
 */
using Avalonia.Media;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Ava6627DFU.Models
{
    /// <summary>
    /// One instance per slot: Board, ViewModel, bluetoothAddress, downLoadSta and portname belong
    /// to that slot, while the static members are shared by all slots.
    /// </summary>
    public class UcDUT
    {
        /// <summary>
        /// Raised once per finished run, including a port that failed to open. It carries the slot
        /// Id and a new DownLoadViewModel holding the MAC, status and result text, not the slot's
        /// own ViewModel.
        /// </summary>
        public delegate void DownLoadEnd(int Num, Ava6627DFU.ViewModels.DownLoadViewModel info);
        public delegate void SaveLog(string info);
        public delegate void ShowLog(string info);
        public delegate void SingleStatusChanged();
        public event DownLoadEnd OnDownLoadEnd;
        /// <summary>
        /// OnSaveLog receives the summary lines of a run; OnShowLog, fed through Log, receives
        /// display messages, which include those summaries plus step-level detail.
        /// </summary>
        public event SaveLog OnSaveLog;
        public event ShowLog OnShowLog;
        /// <summary>
        /// Raised after every change to isSingleDownloading, from the UI side in StartDownload and
        /// from the download thread in ThreadDownload.
        /// </summary>
        public event SingleStatusChanged OnSingleStatusChanged;

        public ViewModels.DownLoadViewModel ViewModel { get; set; } = new ViewModels.DownLoadViewModel();

        /// <summary>
        /// Looked up by the constructor with ??=, so the first instance that finds
        /// Application.Current fills them for all slots; while it is null they stay null and later
        /// constructors retry.
        /// </summary>
        public static LinearGradientBrush brushRed;
        public static LinearGradientBrush brushGreen;
        public static LinearGradientBrush brushBlue;
        public static LinearGradientBrush brushGray;

        /// <summary>
        /// Chooses between the Chinese and English text of every message built here; being static,
        /// one switch covers all slots.
        /// </summary>
        public static bool isChinese = true;
        /// <summary>
        /// Every slot flashes this same list. CalcPages and Run skip entries that are not selected
        /// or have zero length.
        /// </summary>
        public static List<FileDetail> lsFileDetail = new List<FileDetail>();
        /// <summary>
        /// The slot's board connection; its OnFlashProc event is wired to Board_OnFlashProc in the
        /// constructor.
        /// </summary>
        public WorkOnBoards Board = new WorkOnBoards();

        /// <summary>
        /// MAC for the current run; six zero bytes mean none. StartDownload copies it from
        /// ViewModel.ArrBlueTooth, or zeroes it when MAC writing is off, so the config-writing
        /// steps in Run then fall back to plain file writes.
        /// </summary>
        public byte[] bluetoothAddress = new byte[6];
        /// <summary>
        /// Set to RUN when the thread starts, then OK or FAIL in ThreadDownload; StartDownload also
        /// sets FAIL when the port cannot be opened.
        /// </summary>
        public OPSTA downLoadSta = OPSTA.INIT;
        public string portname = string.Empty;

        /// <summary>
        /// True from a successful port open until the download thread finishes or the MAC check
        /// fails.
        /// </summary>
        public bool isSingleDownloading = false;

        public UcDUT()
        {
            // Progress that Board reports on its own, during long writes, lands in the same
            // ViewModel fields as the progress reported by the steps in Run.
            Board.OnFlashProc += Board_OnFlashProc;
            brushRed ??= Avalonia.Application.Current?.Resources["ProgBarRed"] as LinearGradientBrush;
            brushGreen ??= Avalonia.Application.Current?.Resources["ProgBarGreen"] as LinearGradientBrush;
            brushBlue ??= Avalonia.Application.Current?.Resources["ProgBarBlue"] as LinearGradientBrush;
            brushGray ??= Avalonia.Application.Current?.Resources["ProgBarGray"] as LinearGradientBrush;
            // A fresh slot shows a gray bar until its first progress report.
            ViewModel.PrgColor = brushGray;
        }

        /// <summary>
        /// Maps a state and a value/max pair onto the slot's bar: OK paints it green, FAIL red and
        /// every other state blue. Except on FAIL, the shown text gets a one-decimal percentage.
        /// For example, value 30 and max 120 give "info  25.0%". Value and maximum are truncated to
        /// int for the bar position.
        /// </summary>
        public void Board_OnFlashProc(OPSTA sta, string info, double value, double max)
        {
            ViewModel.Status = (int)sta;
            if (OPSTA.OK == sta) ViewModel.PrgColor = brushGreen;
            else if (OPSTA.FAIL == sta) ViewModel.PrgColor = brushRed;
            else ViewModel.PrgColor = brushBlue;
            ViewModel.PrgText = info;
            // A failure shows only its message, without the percentage.
            if (OPSTA.FAIL == sta) ViewModel.PrgShowText = info;
            else ViewModel.PrgShowText = info + $"  {value / max * 100:f1}%";
            ViewModel.PrgValue = (int)value;
            ViewModel.PrgMinimum = 0;
            ViewModel.PrgMaximum = (int)max;
        }

        /// <summary>
        /// Reports a run's result on a full bar, as the other end-of-run reports do.
        /// </summary>
        public void Board_OnFlashProc(OPSTA sta, string info) => Board_OnFlashProc(sta, info, 100, 100);
        /// <summary>
        /// Only display listeners hear this; callers that also want the line persisted raise
        /// OnSaveLog themselves.
        /// </summary>
        private void Log(string info)
        {
            OnShowLog?.Invoke(info);
        }

        public bool StartFreqCal(byte[] data, out byte[] DUTData)
        {
            DUTData = null;
            return DUTData != null;
        }
        /// <summary>
        /// Starts or stops a download for this slot. Port and MAC are re-read from ViewModel on
        /// each call. The port is always opened at 115200; any other configured baud rate is
        /// switched to later by Run.
        /// </summary>
        public void StartDownload()
        {
            portname = ViewModel.CurrPort ?? string.Empty;
            if(ViewModel.ArrBlueTooth != null)
                bluetoothAddress = ViewModel.ArrBlueTooth;
            string Msg = "";
            // With no port name or a non-positive configured baud rate, the UI is unlocked and the
            // method returns without raising any event.
            if (portname.Length <= 0 || UcMultiDFU.ViewModel.Baudrate <= 0)
            {
                ViewModel.LockUI = false;
                return;
            }
            else if (Board.sPort.IsOpen) Board.Close();
            else
            {
                bool isOpened = Board.Open(portname, 115200);
                // LockUI follows the open result, so a successful open locks the slot's controls
                // for the run.
                ViewModel.LockUI = isOpened;
                if (!isOpened)
                {
                    Msg = isChinese ? $"{ViewModel.Id}#:{portname} 串口打开失败！" : $"{ViewModel.Id}#:{portname} Serial port opening failed!";
                    Log(Msg);
                    Msg = isChinese ? "串口打开失败!" : "Serial port opening failed!";
                    Board_OnFlashProc(OPSTA.FAIL, Msg, 100, 100);
                    downLoadSta = OPSTA.FAIL;
                    ViewModel.LockUI = false;
                    // Ended like a failed run, so it is counted and reported to the control board.
                    OnDownLoadEnd?.Invoke(ViewModel.Id, new ViewModels.DownLoadViewModel { ArrBlueTooth = bluetoothAddress, Status = (int)downLoadSta, PrgText = Msg });
                    return;
                }
            }
            // Marks the slot busy when the port is open or the UI is still locked, and tells
            // listeners before the run starts.
            isSingleDownloading = Board.sPort.IsOpen || ViewModel.LockUI;
            OnSingleStatusChanged?.Invoke();

            // Nothing further happens unless the port is open at this point, so the close branch
            // above ends here.
            if (!Board.sPort.IsOpen) return;
            if (UcMultiDFU.ViewModel.IsMacAddr)
            {
                // With MAC writing on, an all-zero address means no MAC was handed out. The slot
                // fails before any thread starts, closes the port and clears its busy state;
                // unlike a failed open, no OnDownLoadEnd is raised.
                if (bluetoothAddress.SequenceEqual(new byte[6]))
                {
                    Msg = isChinese ? "已无可用mac地址" : "No available MAC address";

                    Board_OnFlashProc(OPSTA.FAIL, Msg, 100, 100);
                    if (Board.sPort.IsOpen) Board.Close();
                    ViewModel.LockUI = false;
                    isSingleDownloading = false;
                    OnSingleStatusChanged?.Invoke();

                    Log($"{ViewModel.Id}#:{portname} MAC:{FirmwareFile.BytesToHexStr(bluetoothAddress, ":")} {Msg}");
                    // The saved line always carries the Chinese text, whatever isChinese says.
                    OnSaveLog?.Invoke($"{ViewModel.Id}#:{portname} MAC:{FirmwareFile.BytesToHexStr(bluetoothAddress, ":")} 已无可用mac地址！");
                    return;
                }
                
            }
            else
            {
                // Zeroing the MAC makes the MAC checks in Run fail, so the CFG step writes the
                // plain file and no MAC-only config write happens.
                bluetoothAddress = new byte[] { 0, 0, 0, 0, 0, 0 };
            }
            Msg = isChinese ? "开始下载！" : "Start downloading!";
            // Resets the bar to 0 of 100 in blue; the steps in Run later rescale it to
            // Board.CurStep of Board.MaxStep.
            Board_OnFlashProc(OPSTA.RUN, Msg, 0, 100);
            Msg = $"{ViewModel.Id}#:{portname} " + (UcMultiDFU.ViewModel.IsMacAddr ? "MAC:" + FirmwareFile.BytesToHexStr(bluetoothAddress, ":") : "") + Msg;
            Log(Msg);
            OnSaveLog?.Invoke(Msg);
            // IsBackground false makes this a foreground thread, so the process does not end while
            // a download is still writing to the device.
            var threadDownload = new System.Threading.Thread(ThreadDownload)
            {
                IsBackground = false,
            };

            // The port name is passed as the thread argument; ThreadDownload uses it only in its
            // messages.
            threadDownload.Start(portname);
        }
        /// <summary>
        /// Runs on the download thread. OnSingleStatusChanged, OnDownLoadEnd and OnSaveLog are
        /// raised from here, not from the UI thread.
        /// </summary>
        private void ThreadDownload(object? obj)
        {
            string port = obj as string;
            string Msg = string.Empty,runError= string.Empty;
            // Times the whole Run for the success text. For example, 12345 ms becomes "12.3sec".
            System.Diagnostics.Stopwatch stopwatch = System.Diagnostics.Stopwatch.StartNew();
            downLoadSta = OPSTA.RUN;
            // Run returns an empty string on success and the failing step's message otherwise;
            // that string alone decides which branch below is taken.
            runError = Run();
            stopwatch.Stop();
            // The port is closed after every outcome, before any result event is raised.
            Board.Close();
            
            // The busy flag is cleared and announced before OnDownLoadEnd, so listeners see the
            // slot as idle when they handle the result.
            isSingleDownloading = false;
            OnSingleStatusChanged?.Invoke();
            ViewModels.DownLoadViewModel modelinfo = new ViewModels.DownLoadViewModel
            {
                ArrBlueTooth = bluetoothAddress,
            };
            if (runError == string.Empty)
            {
                string okText = isChinese ? "下载成功！" : "Download successfully! ";
                Msg = $"{ViewModel.Id}#:{port} " + (UcMultiDFU.ViewModel.IsMacAddr ? "MAC:" + FirmwareFile.BytesToHexStr(bluetoothAddress, ":") : "") + okText;
                // The result is flagged as having written the slot's preset MAC when the
                // colon-separated hex form of the address used equals ViewModel.SBlueTooth.
                if (FirmwareFile.BytesToHexStr(bluetoothAddress, ":") == ViewModel.SBlueTooth)
                {
                    modelinfo.IsSettedMacAddr = true;
                }
                downLoadSta = OPSTA.OK;
                modelinfo.Status = (int)downLoadSta;
                modelinfo.PrgText = okText + $"{(stopwatch.ElapsedMilliseconds) / 1000.0:f1}sec";
                OnDownLoadEnd?.Invoke(ViewModel.Id, modelinfo);
                OnSaveLog?.Invoke(Msg);
            }
            else
            {
                string failText = isChinese ? "下载失败！" : "Download failed!";
                Msg = $"{ViewModel.Id}#:{port} " + (UcMultiDFU.ViewModel.IsMacAddr ? "MAC:" + FirmwareFile.BytesToHexStr(bluetoothAddress, ":") : "") + failText + runError;
                // The board error code is appended only to the logged line, in at least two hex
                // digits. For example, errCode 5 adds "Code :0x05".
                Msg += Board.errCode != 0 ? $"Code :0x{Board.errCode:X2}" : "";
                // The result model gets only the bare error text, without the slot, port, MAC or
                // code prefix.
                modelinfo.PrgText = runError ?? "";
                downLoadSta = OPSTA.FAIL;
                modelinfo.Status = (int)downLoadSta;
                OnDownLoadEnd?.Invoke(ViewModel.Id, modelinfo);
                OnSaveLog?.Invoke(Msg);
            }
            Log(Msg);
        }
        /// <summary>
        /// Estimates progress steps from the selected files: one per started 4096-byte page, plus 1
        /// for MBR, 5 for NOR and 2 for CFG. For example, a 10000-byte NOR file gives 2 full pages
        /// plus 1 partial page plus 5, which is 8.
        /// </summary>
        private int CalcPages()
        {
            int pages = 0;
            int filePages = 0;
            int PageSize = 4096;

            for (int i = 0; i < UcDUT.lsFileDetail.Count; i++)
            {
                if (!UcDUT.lsFileDetail[i].IsSelected) continue;
                if (UcDUT.lsFileDetail[i].Length == 0) continue;
                filePages = (int)(UcDUT.lsFileDetail[i].Length / PageSize) + ((UcDUT.lsFileDetail[i].Length % PageSize) > 0 ? 1 : 0);
                pages += filePages;
                if (UcDUT.lsFileDetail[i].Type == FileDetailType.MBR)
                {
                    pages++;
                }
                else if (UcDUT.lsFileDetail[i].Type == FileDetailType.NOR)
                {
                    pages += 5;
                }
                else if (UcDUT.lsFileDetail[i].Type == FileDetailType.CFG)
                {
                    pages += 2;
                }
            }
            return pages;
        }
        /// <summary>
        /// Performs the device-side download. Each step that fails returns its message at once, so
        /// no later step runs. An empty return means every step succeeded, and any non-empty return
        /// is treated as a failure by ThreadDownload. Board.CurStep advances at some steps to move
        /// the bar toward Board.MaxStep.
        /// </summary>
        private string Run()
        {
            bool ret = false;
            string Msg = string.Empty;
            // Tried in this order, reopening the port at each rate, only when the first GetInfo at
            // the opening rate gets no answer.
            int[] fallbackBaudrates = new int[] { 921600, 2000000, 9600, 38400, 57600, 128000, 256000, 460800, 1000000, 1500000, 3000000, 4000000 };

            // Adds 20 to the page estimate for the non-write steps. For example, a 3-page APP plus
            // that 8-step NOR gives a MaxStep of 31.
            Board.MaxStep = CalcPages() + 20;
            Board.CurStep = 0;
            if (!Board.sPort.IsOpen)
            {
                Msg = isChinese ? "串口打开失败！" : "Serial port opening failed!！";
                return Msg;
            }

            // Records, per file type, whether a usable file exists and its index. A later entry of
            // the same type overwrites the index, so the last selected non-empty file of each type
            // is the one written.
            FileCheck fileCheck = new FileCheck();
            ViewModels.EFUSE efuse = null;

            for (int i = 0; i < UcDUT.lsFileDetail.Count; i++)
            {
                if (!UcDUT.lsFileDetail[i].IsSelected) continue;
                if (UcDUT.lsFileDetail[i].Length == 0) continue;
                switch (UcDUT.lsFileDetail[i].Type)
                {
                    case FileDetailType.MBR:
                        {
                            fileCheck.MBR.Flag = true;
                            fileCheck.MBR.Index = i;
                            break;
                        }
                    case FileDetailType.APP:
                        {
                            fileCheck.APP.Flag = true;
                            fileCheck.APP.Index = i;
                            break;
                        }
                    case FileDetailType.NOR:
                        {
                            fileCheck.NOR.Flag = true;
                            fileCheck.NOR.Index = i;
                            break;
                        }
                    case FileDetailType.CFG:
                        {
                            fileCheck.CFG.Flag = true;
                            fileCheck.CFG.Index = i;
                            break;
                        }
                    case FileDetailType.USER:
                        {
                            fileCheck.USER.Flag = true;
                            fileCheck.USER.Index = i;
                            break;
                        }
                }
            }

            if (!Board.GetInfo())
            {
                // Each attempt closes the port and reopens the same port name at the next rate; if
                // the reopen fails, the run stops immediately with the open-failure text.
                foreach (int rate in fallbackBaudrates)
                {
                    Board.Close();
                    ret = Board.Open(Board.sPort.PortName, rate);
                    if (!Board.sPort.IsOpen)
                    {
                        Msg = isChinese ? "串口打开失败！" : "Serial port opening failed!！";
                        return Msg;
                    }

                    ret = Board.GetInfo();
                    if (ret)
                    {
                        break;
                    }
                }
                // ret is still false here only if every listed rate was tried without a GetInfo
                // answer.
                if (ret == false)
                {
                    Msg = isChinese ? "串口打开失败！" : "Serial port opening failed!！";
                    Board_OnFlashProc(OPSTA.RUN, Msg, Board.CurStep, Board.MaxStep);
                    return Msg;
                }
            }

            // A zero FlashID sets Msg and skips the whole download branch, so the method returns
            // that text and the run fails.
            if (0 == Board.deviceInfo.FlashID)
            {
                Msg = "FlashID = 0x" + Board.deviceInfo.FlashID.ToString("X8") + "!";
            }
            else
            {
                Board.CurStep++;
                // The result of this call is not used directly; Board.errCode decides the path.
                // PERMISSION_DENIED or SIG_CHECK_FAIL combined with a RootStatus of 0 leads to an
                // unlock or root step, and any other error code goes straight on to ReadConfig.
                ret = Board.AuthResponse(new byte[64], new byte[64]);
                if (Board.errCode == (int)DfuErrs.PERMISSION_DENIED)
                {
                    if (Board.deviceInfo.RootStatus == 0)
                    {
                        Board.CurStep++;
                        // On a permission-denied answer, Lock(false) is sent to unlock the chip
                        // before continuing.
                        ret = Board.Lock(false);
                        if (ret)
                        {
                            Msg = isChinese ? "解锁成功!" : "Unlocked successfully!";
                            Board_OnFlashProc(OPSTA.RUN, Msg, Board.CurStep, Board.MaxStep);
                        }
                        else
                        {
                            Msg = isChinese ? "解锁失败!" : "Unlock failed!";
                            Log($"{ViewModel.Id}#: " + Msg);
                            return Msg;
                        }
                    }
                }
                else if (Board.errCode == (int)DfuErrs.SIG_CHECK_FAIL)
                {
                    if (Board.deviceInfo.RootStatus == 0)
                    {
                        // Getting root requires a 32-byte private key from the shared settings; a
                        // missing key or one of any other length fails the run.
                        if (UcMultiDFU.ViewModel.BPrivateKey?.Length != 32)
                        {
                            Msg = isChinese ? "密钥无效！" : "Invalid privateKey!";
                            Log($"{ViewModel.Id}#: " + Msg);
                            return Msg;
                        }

                        ret = Board.GetRoot(UcMultiDFU.ViewModel.BPrivateKey);
                        if (ret)
                        {
                            Msg = isChinese ? $"获取root权限成功！" : "Signature verification successful!";
                            Board_OnFlashProc(OPSTA.RUN, Msg, Board.CurStep, Board.MaxStep);
                        }
                        else
                        {
                            Msg = isChinese ? $"获取root权限失败！" : "Signature verification failed!";
                            return Msg;
                        }
                        // Chip information is read again after GetRoot so RootStatus reflects the
                        // new state; if it is still 0, the run fails.
                        ret = Board.GetInfo();
                        if (ret)
                        {
                            Msg = isChinese ? $"获取芯片信息成功！" : "Successfully obtained chip information!";
                            Board_OnFlashProc(OPSTA.RUN, Msg, Board.CurStep, Board.MaxStep);
                        }
                        else
                        {
                            Msg = isChinese ? $"获取芯片信息失败！" : "Failed to obtain chip information!";
                            return Msg;
                        }

                        if (Board.deviceInfo.RootStatus == 0)
                        {
                            Msg = $"RootStatus = 0x{Board.deviceInfo.RootStatus}!";
                            Log($"{ViewModel.Id}#: " + Msg);
                            return Msg;
                        }
                    }
                }

                Board.CurStep++;
                // ReadConfig leaves efuse filled from the device; later steps compare the
                // requested settings with it.
                ret = ReadConfig(out efuse);
                if (ret)
                {
                    Msg = isChinese ? "读取Option和EFUSE成功！" : "Successfully read Option and EFUSE!";
                }
                else
                {
                    Msg = isChinese ? "读取Option和EFUSE失败！" : "Failed to read Option and EFUSE!";
                }
                Board_OnFlashProc(OPSTA.RUN, Msg, Board.CurStep, Board.MaxStep);
                if (!ret) return Msg;

                // Encryption that is on in the device or requested in the settings needs a
                // non-zero UID. If the UID is all zeros, the message is shown and every remaining
                // step is skipped, and the run returns that message as a failure.
                if ((efuse.IsEncryptFlash || UcMultiDFU.ViewModel.IsEncryptFlash) && efuse.UID.SequenceEqual(new byte[6]))
                {
                    Msg = isChinese ? "当前Flash加密已经开启，但UID为空!" : "Flash encryption is currently enabled, but UID is empty!";
                    Board_OnFlashProc(OPSTA.RUN, Msg, Board.CurStep, Board.MaxStep);
                }
                else
                {
                    // Flash encryption is switched only when the device state differs from the
                    // requested one.
                    if (efuse.IsEncryptFlash != UcMultiDFU.ViewModel.IsEncryptFlash)
                    {
                        ret = Board.FlashEncrypt(UcMultiDFU.ViewModel.IsEncryptFlash, false);
                        if (!ret)
                        {
                            Msg = WorkOnBoards.isChinese ? (UcMultiDFU.ViewModel.IsEncryptFlash ? "加密" : "解密") + "Flash失败！" : (UcMultiDFU.ViewModel.IsEncryptFlash ? "Encryption" : "Decryption") + " of Flash failed!";
                        }
                        else
                        {
                            Msg = WorkOnBoards.isChinese ? (UcMultiDFU.ViewModel.IsEncryptFlash ? "加密" : "解密") + "Flash成功！" : (UcMultiDFU.ViewModel.IsEncryptFlash ? "Encryption" : "Decryption") + " of Flash successfully!";
                        }
                        Board_OnFlashProc(OPSTA.RUN, Msg, Board.CurStep, Board.MaxStep);
                        if (!ret) return Msg;
                    }


                    // The device is moved to the configured rate for the writes, then set back to
                    // 115200 near the end of the run.
                    if (UcMultiDFU.ViewModel.Baudrate != 115200)
                    {
                        Board.CurStep++;

                        ret = Board.SetBaudrate(UcMultiDFU.ViewModel.Baudrate);
                        if (ret)
                        {
                            Msg = isChinese ? "设置波特率成功！" : "Successfully set baud rate!";
                        }
                        else
                        {
                            Msg = isChinese ? "设置波特率失败！" : "Failed to set baud rate!";
                        }
                        Board_OnFlashProc(OPSTA.RUN, Msg, Board.CurStep, Board.MaxStep);
                        Log($"{ViewModel.Id}#: " + Msg);
                        if (!ret) return Msg;
                    }
                    //加载特殊文件


                    string[] arrFile = System.IO.Directory.GetFiles(App.BaseDirectory, "*.hex", System.IO.SearchOption.AllDirectories);
                    // Every .hex file under App.BaseDirectory, subfolders included, whose name
                    // starts with HOOK in any letter case is written. The device is then rebooted
                    // at the address the write reports. An address of 0 counts as a failure, the
                    // same as a failed write. Directory.GetFiles guarantees no order, so several
                    // hook files may be handled in any order.
                    foreach (var s in arrFile)
                    {
                        string fileName = System.IO.Path.GetFileName(s);
                        if (!fileName.ToUpper().StartsWith("HOOK"))
                        {
                            continue;
                        }
                        uint Addr = 0;

                        ret = Board.WriteHexFile(s, ref Addr, out Msg);
                        if (ret && Addr != 0)
                        {
                            Log(isChinese ? "烧录hook成功！" : "Successfully burned hook!");
                            ret = Board.Reboot(Addr);
                            if (ret)
                            {
                                Msg = isChinese ? $"Reboot成功！Address:0x{Addr:X8}" : $"Reboot successful! Address:0x{Addr:X8}";
                                Log($"{ViewModel.Id}#: " + Msg);
                                Board_OnFlashProc(OPSTA.RUN, Msg, Board.CurStep, Board.MaxStep);
                            }
                            else
                            {
                                Msg = isChinese ? $"Reboot失败！Address:0x{Addr:X8}" : $"Reboot failed! Address:0x{Addr:X8}";
                                Log($"{ViewModel.Id}#: " + Msg);
                                return Msg;
                            }
                        }
                        else
                        {
                            Msg = isChinese ? "烧录hook失败！" : "Failed to download hook!";
                            Log($"{ViewModel.Id}#: " + Msg);
                            return Msg;
                        }
                    }

                    // Prepares the internal flash with parameters derived from the FlashConfig
                    // setting. On failure the message is returned without a bar update;
                    // ThreadDownload then reports it.
                    ret = Board.Init(ViewModels.ModelFun.GetInitParam(false, UcMultiDFU.ViewModel.FlashConfig), out _);
                    if (ret)
                    {
                        Msg = isChinese ? "初始化内部Flash成功！" : "Initialize internal Flash successfully!";
                    }
                    else
                    {
                        Msg = isChinese ? $"初始化内部Flash失败！errCode:{Board.errCode}" : $"Failed to initialize internal Flash!errCode:{Board.errCode}";
                        return Msg;
                    }

                    Board.CurStep++;

                    // cfgAreaStart marks the last 16384 bytes of internal flash. For example, with
                    // a FlashSize of 0x80000 it lies 0x7C000 above INFLASH_BASE. APP and USER
                    // files must end at or below it, and CFG files must start at or above it.
                    uint cfgAreaStart = (uint)((int)GLOBAL_ADDR.INFLASH_BASE + (Board.FlashSize - 16384));
                    int fileIndex = 0;

                    // A whole internal erase runs only when the setting is on and at least one
                    // internal-flash file (APP, CFG, USER or MBR) is selected.
                    if (UcMultiDFU.ViewModel.IsEraseInnerFlash && (fileCheck.APP.Flag || fileCheck.CFG.Flag || fileCheck.USER.Flag || fileCheck.MBR.Flag))
                    {
                        ret = Board.InnerErase(out Msg);
                        Board_OnFlashProc(OPSTA.RUN, Msg, Board.CurStep, Board.MaxStep);
                        if (!ret) return Msg;
                    }

                    if (fileCheck.APP.Flag)
                    {
                        fileIndex = fileCheck.APP.Index;
                        // APP must start at or above INFLASH_APP (0x404000) and end at or below
                        // cfgAreaStart. Otherwise it is refused before anything is written.
                        if (UcDUT.lsFileDetail[fileIndex].Address < (uint)GLOBAL_ADDR.INFLASH_APP ||
                            (UcDUT.lsFileDetail[fileIndex].Address + UcDUT.lsFileDetail[fileIndex].Length) > cfgAreaStart)
                        {
                            string str = isChinese ? "APP文件起始地址错误！" : "The starting address of the APP file is incorrect!";
                            Msg = str + $"appAddr:0x{UcDUT.lsFileDetail[fileIndex].Address:X8}, fileLength:0x{UcDUT.lsFileDetail[fileIndex].Length:X8}, FlashSize:0x{Board.FlashSize:X8}";
                            Board_OnFlashProc(OPSTA.RUN, Msg, Board.CurStep, Board.MaxStep);
                            return Msg;
                        }
                        // The last argument is true when no whole internal erase ran before this
                        // write; CFG, USER and MBR writes pass the same value.
                        ret = Board.WriteFile(UcDUT.lsFileDetail[fileIndex].Path, UcDUT.lsFileDetail[fileIndex].Address, out Msg, !UcMultiDFU.ViewModel.IsEraseInnerFlash);
                        Board_OnFlashProc(OPSTA.RUN, Msg, Board.CurStep, Board.MaxStep);
                        if (!ret) return Msg;
                    }


                    if (fileCheck.CFG.Flag)
                    {
                        fileIndex = fileCheck.CFG.Index;
                        // CFG must start at or above cfgAreaStart, and end within the internal flash,
                        // 0x400000 + FlashSize.
                        if (UcDUT.lsFileDetail[fileIndex].Address < cfgAreaStart ||
                            (UcDUT.lsFileDetail[fileIndex].Address + UcDUT.lsFileDetail[fileIndex].Length) > ((long)GLOBAL_ADDR.INFLASH_BASE + Board.FlashSize))
                        {
                            string str = isChinese ? "CFG文件起始地址错误！" : "The starting address of the CFG file is incorrect!";
                            Msg = str + $"cfgAddr:0x{UcDUT.lsFileDetail[fileIndex].Address:X8}, fileLength:0x{UcDUT.lsFileDetail[fileIndex].Length:X8}, FlashSize:0x{Board.FlashSize:X8}";
                            Board_OnFlashProc(OPSTA.RUN, Msg, Board.CurStep, Board.MaxStep);
                            return Msg;
                        }
                        // With MAC writing on and a non-zero six-byte MAC, WriteConfigFile writes
                        // the config file together with the address; otherwise the file is written
                        // unchanged.
                        if (UcMultiDFU.ViewModel.IsMacAddr && bluetoothAddress.Length == 6 && !bluetoothAddress.SequenceEqual(new byte[6]))
                        {
                            ret = Board.WriteConfigFile(UcDUT.lsFileDetail[fileIndex].Path, UcDUT.lsFileDetail[fileIndex].Address, bluetoothAddress, out Msg, !UcMultiDFU.ViewModel.IsEraseInnerFlash);
                        }
                        else
                        {
                            ret = Board.WriteFile(UcDUT.lsFileDetail[fileIndex].Path, UcDUT.lsFileDetail[fileIndex].Address, out Msg, !UcMultiDFU.ViewModel.IsEraseInnerFlash);
                        }
                        Board_OnFlashProc(OPSTA.RUN, Msg, Board.CurStep, Board.MaxStep);
                        if (!ret) return Msg;
                    }
                    else
                    {
                        // With no CFG file selected, a usable MAC is still written through the
                        // WriteConfigFile overload that takes no file.
                        if (UcMultiDFU.ViewModel.IsMacAddr && bluetoothAddress.Length == 6 && !bluetoothAddress.SequenceEqual(new byte[6]))
                        {
                            ret = Board.WriteConfigFile(bluetoothAddress, out Msg, !UcMultiDFU.ViewModel.IsEraseInnerFlash);
                            Board_OnFlashProc(OPSTA.RUN, Msg, Board.CurStep, Board.MaxStep);
                            if (!ret) return Msg;
                        }
                    }

                    if (fileCheck.USER.Flag)
                    {
                        fileIndex = fileCheck.USER.Index;
                        // USER files must fit the same window as APP: from INFLASH_APP up to
                        // cfgAreaStart.
                        if (UcDUT.lsFileDetail[fileIndex].Address < (uint)GLOBAL_ADDR.INFLASH_APP ||
                            (UcDUT.lsFileDetail[fileIndex].Address + UcDUT.lsFileDetail[fileIndex].Length) > cfgAreaStart)
                        {
                            string str = isChinese ? "USER文件起始地址错误！" : "The starting address of the USER file is incorrect!";
                            Msg = str + $"userAddr:0x{UcDUT.lsFileDetail[fileIndex].Address:X8}, fileLength:0x{UcDUT.lsFileDetail[fileIndex].Length:X8}, FlashSize:0x{Board.FlashSize:X8}";
                            Board_OnFlashProc(OPSTA.RUN, Msg, Board.CurStep, Board.MaxStep);
                            return Msg;
                        }

                        ret = Board.WriteFile(UcDUT.lsFileDetail[fileIndex].Path, UcDUT.lsFileDetail[fileIndex].Address, out Msg, !UcMultiDFU.ViewModel.IsEraseInnerFlash);
                        Board_OnFlashProc(OPSTA.RUN, Msg, Board.CurStep, Board.MaxStep);
                        if (!ret) return Msg;
                    }

                    if (fileCheck.MBR.Flag)
                    {
                        fileIndex = fileCheck.MBR.Index;
                        // MBR files are written at their own address with no range check.
                        ret = Board.WriteFile(UcDUT.lsFileDetail[fileIndex].Path, UcDUT.lsFileDetail[fileIndex].Address, out Msg, !UcMultiDFU.ViewModel.IsEraseInnerFlash);
                        Board_OnFlashProc(OPSTA.RUN, Msg, Board.CurStep, Board.MaxStep);
                        if (!ret) return Msg;
                    }



                    if (fileCheck.NOR.Flag)
                    {
                        // The true argument makes GetInitParam build parameters for the external
                        // flash; the returned outerFlashType sets the size used below.
                        ret = Board.Init(ViewModels.ModelFun.GetInitParam(true, UcMultiDFU.ViewModel.FlashConfig), out uint outerFlashType);
                        if (ret)
                        {
                            Msg = isChinese ? "初始化外部Flash成功！" : "Initialize internal Flash successfully!";
                        }
                        else
                        {
                            Msg = isChinese ? $"初始化外部Flash失败！errCode:{Board.errCode}" : $"Failed to initialize internal Flash!errCode:{Board.errCode}";
                        }
                        Board_OnFlashProc(OPSTA.RUN, Msg, Board.CurStep, Board.MaxStep);
                        if (!ret) return Msg;
                        // The flash size is 2 raised to the low byte of the type. For example, a
                        // type of 0x17 (23) gives 0x800000 bytes.
                        uint uiOuterFlash = 1u << ((int)outerFlashType & 0xFF);
                        if (UcMultiDFU.ViewModel.IsEraseOuterFlash)
                        {
                            ret = Board.OuterErase(uiOuterFlash, out Msg);
                            Board_OnFlashProc(OPSTA.RUN, Msg, Board.CurStep, Board.MaxStep);
                            if (!ret) return Msg;
                        }

                        // The range check needs uiOuterFlash, so it comes after Init; it also
                        // follows the optional outer erase.
                        fileIndex = fileCheck.NOR.Index;
                        // NOR must fit in the window from EXFLASH_BASE (0x8000000) to 0x8000000 plus
                        // the outer flash size.
                        if (UcDUT.lsFileDetail[fileIndex].Address < (uint)GLOBAL_ADDR.EXFLASH_BASE ||
                            (UcDUT.lsFileDetail[fileIndex].Address + UcDUT.lsFileDetail[fileIndex].Length) > ((uint)GLOBAL_ADDR.EXFLASH_BASE + uiOuterFlash))
                        {
                            string str = isChinese ? "NOR文件起始地址错误！" : "The starting address of the NOR file is incorrect!";
                            Msg = str + $"norAddr:0x{UcDUT.lsFileDetail[fileIndex].Address:X8}, fileLength:0x{UcDUT.lsFileDetail[fileIndex].Length:X8}, FlashSize:0x{uiOuterFlash:X8}";
                            Board_OnFlashProc(OPSTA.RUN, Msg, Board.CurStep, Board.MaxStep);
                            return Msg;
                        }
                        // The last argument is true when the outer flash was not erased above.
                        ret = Board.WriteFile(UcDUT.lsFileDetail[fileIndex].Path, UcDUT.lsFileDetail[fileIndex].Address, out Msg, !UcMultiDFU.ViewModel.IsEraseOuterFlash);
                        Board_OnFlashProc(OPSTA.RUN, Msg, Board.CurStep, Board.MaxStep);
                        if (!ret) return Msg;
                    }

                    if (UcMultiDFU.ViewModel.IsChipLock)
                    {
                        // Only runs when locking is requested, so the argument is always true
                        // here.
                        ret = Board.Lock(UcMultiDFU.ViewModel.IsChipLock);
                        if (ret)
                        {
                            Msg = isChinese ? "芯片加锁成功！" : "Chip locked successfully!";
                        }
                        else
                        {
                            Msg = isChinese ? "芯片加锁失败！" : "Chip locking failed!";
                        }
                        Board_OnFlashProc(OPSTA.RUN, Msg, Board.CurStep, Board.MaxStep);
                        if (!ret) return Msg;
                    }

                    // Runs after every flash write. It re-reads the EFUSE area and programs it
                    // only if the settings require a change; see the three-argument CheckEFUSE.
                    ret = CheckEFUSE(efuse, out Msg, out _);
                    Board_OnFlashProc(OPSTA.RUN, Msg, Board.CurStep, Board.MaxStep);
                    if (!ret) return Msg;

                    // Returns the device to 115200 when it was moved to another rate earlier in
                    // the run.
                    if (UcMultiDFU.ViewModel.Baudrate != 115200)
                    {
                        Board.CurStep++;

                        ret = Board.SetBaudrate(115200);
                        if (ret)
                        {
                            Msg = isChinese ? "设置波特率成功！" : "Successfully set baud rate!";
                        }
                        else
                        {
                            Msg = isChinese ? "设置波特率失败！" : "Failed to set baud rate!";
                        }
                        Board_OnFlashProc(OPSTA.RUN, Msg, Board.CurStep, Board.MaxStep);
                        Log($"{ViewModel.Id}#: " + Msg);
                        if (!ret) return Msg;
                    }


                    // Clearing Msg marks the run as successful; without this, the last step's
                    // success text would be returned and treated as a failure.
                    Msg = string.Empty;
                }
            }
            return Msg;
        }

        /// <summary>
        /// Builds an EFUSE snapshot from two device reads. Any failed command or a read of the
        /// wrong length returns false. On every path efuse is a new object, so it is never null,
        /// although it may be only partly filled.
        /// </summary>
        private bool ReadConfig(out ViewModels.EFUSE efuse)
        {
            bool ret = false;
            byte[] bytes = null;
            efuse = new ViewModels.EFUSE();
            // Encryption is switched off before the option bytes are read, and switched back on
            // below only if those bytes show it enabled.
            ret = Board.FlashEncrypt(false, true);
            if (!ret) return ret;

            // Reads two option bytes; a value of 0xFF means unset, so any other value marks the
            // chip as locked (first byte) or the flash as encrypted (second byte).
            ret = Board.Read(0x401000, 2, out bytes);
            if (!ret || bytes == null || bytes.Length != 2) return false;
            efuse.IsChipLock = bytes[0] != 0xff;
            efuse.IsEncryptFlash = bytes[1] != 0xff;

            if (efuse.IsEncryptFlash)
            {
                ret = Board.FlashEncrypt(true, false);
                if (!ret) return false;
            }

            // The 64-byte EFUSE area is split in order into UserData, UID, Analog and PublicHash,
            // each taking its array's length, followed by two flag bytes.
            ret = Board.Read((uint)GLOBAL_ADDR.EFUSE_RANGE, 64, out bytes);
            if (!ret || bytes == null || bytes.Length != 64) return false;

            int offset = 0;
            Array.Copy(bytes, offset, efuse.UserData, 0, efuse.UserData.Length);
            offset += efuse.UserData.Length;
            Array.Copy(bytes, offset, efuse.UID, 0, efuse.UID.Length);
            offset += efuse.UID.Length;
            Array.Copy(bytes, offset, efuse.Analog, 0, efuse.Analog.Length);
            offset += efuse.Analog.Length;
            Array.Copy(bytes, offset, efuse.PublicHash, 0, efuse.PublicHash.Length);
            offset += efuse.PublicHash.Length;
            // First flag byte: bit 0 is the safety enable, bit 1 SWD closed, bit 2 secure boot,
            // and bits 3–4 the flash delay index from 0 to 3; bits 5–7 start CustomID.
            efuse.IsEnableSafe = (bytes[offset] & 0b0000_0001) == 0b0000_0001;
            efuse.IsCloseSWD = (bytes[offset] & 0b0000_0010) == 0b0000_0010;
            efuse.IsOpenSecureboot = (bytes[offset] & 0b0000_0100) == 0b0000_0100;
            efuse.FlashDelayTimeIndex = (bytes[offset] & 0b0001_1000) >> 3;
            // CustomID takes three bits from this byte and two from the next, giving a value from
            // 0 to 31. For example, 0xE0 followed by 0x03 gives 7 | (3 << 3) = 31.
            efuse.CustomID = (byte)(
                ((bytes[offset] & 0b1110_0000) >> 5) | ((bytes[offset + 1] & 0b0000_0011) << 3));
            offset++;
            // In the second flag byte the sense is inverted: a set bit means disabled. For
            // example, 0x04 set makes IsBleEnable false.
            efuse.IsBleEnable = (bytes[offset] & 0b0000_0100) != 0b0000_0100;
            efuse.IsRamEnable = (bytes[offset] & 0b0000_1000) != 0b0000_1000;
            efuse.IsUserDataEnable = (bytes[offset] & 0b0001_0000) != 0b0001_0000;
            efuse.IsUidAnalogEnable = (bytes[offset] & 0b0010_0000) != 0b0010_0000;
            efuse.IsBit240To500Enable = (bytes[offset] & 0b0100_0000) != 0b0100_0000;
            efuse.IsBit501To507Enable = (bytes[offset] & 0b1000_0000) != 0b1000_0000;
            return true;
        }

        /// <summary>
        /// Checks the requested EFUSE settings against a snapshot, with no device reads or writes;
        /// it keeps the same one-way and pairing rules as the three-argument overload. Returns
        /// false with a message at the first broken rule.
        /// </summary>
        public bool CheckEFUSE(ViewModels.EFUSE efuse, out string msg)
        {
            msg = string.Empty;
            bool ret = true;
            // The stored hash is compared only when it is non-zero and a 32-byte private key is
            // configured. The hash is rebuilt as Board.GetHash of the 64-byte public key derived
            // from that key, and must match the stored 32 bytes.
            if (!efuse.PublicHash.SequenceEqual(new byte[32]) && UcMultiDFU.ViewModel.BPrivateKey != null && UcMultiDFU.ViewModel.BPrivateKey?.Length == 32)
            {
                byte[] publickey = Board.GetPublicKey(UcMultiDFU.ViewModel.BPrivateKey ?? new byte[32]);
                if (publickey.Length == 64)
                {
                    byte[] hash = Board.GetHash(publickey);
                    if (hash.Length != 32)
                    {
                        msg = isChinese ? "hash无效！" : "Invalid hash!";
                        return false;
                    }
                    if (!efuse.PublicHash.SequenceEqual(hash))
                    {
                        msg = isChinese ? "芯片已经存在不同的hash！" : "The chip already has different hashes!";
                        return false;
                    }
                }
                else
                {
                    msg = isChinese ? "publickey无效！" : "Invalid publickey!";
                    return false;
                }
            }

            // Safety enable, SWD close and secure boot can be turned on but never back off; a
            // request to clear one that is already set is refused.
            if (efuse.IsEnableSafe && !UcMultiDFU.ViewModel.IsEnableSafe)
            {
                msg = isChinese ? "Efuse区域的安全使能已经开启，不支持修改!" : "The security enable for Efuse area has been enabled and cannot be modified!";
                return false;
            }
            else if (efuse.IsCloseSWD && !UcMultiDFU.ViewModel.IsCloseSWD)
            {
                msg = isChinese ? "Efuse区域的SWD已经关闭，不支持修改!" : "The SWD for Efuse area has been closed and cannot be modified!";
                return false;
            }
            else if (efuse.IsOpenSecureboot && !UcMultiDFU.ViewModel.IsOpenSecureboot)
            {
                msg = isChinese ? "Efuse区域的Secureboot已经开启，不支持修改!" : "The Secureboot for Efuse area has been opened and cannot be modified!";
                return false;
            }
            else if (efuse.FlashDelayTimeIndex > UcMultiDFU.ViewModel.FlashDelayTimeIndex ||
                     (efuse.FlashDelayTimeIndex == 1 && UcMultiDFU.ViewModel.FlashDelayTimeIndex == 2))
            {
                msg = isChinese ? $"Efuse区域不支持将{efuse.FlashDelayTimeIndex}改写为{UcMultiDFU.ViewModel.FlashDelayTimeIndex}!" : $"The Efuse area does not support rewriting {efuse.FlashDelayTimeIndex} to {UcMultiDFU.ViewModel.FlashDelayTimeIndex}!";
                return false;
            }

            // Safety enable needs a 32-byte, non-zero private key. Without safety enable,
            // requesting SWD close or secure boot fails.
            if (UcMultiDFU.ViewModel.IsEnableSafe)
            {
                if (UcMultiDFU.ViewModel.BPrivateKey == null || (UcMultiDFU.ViewModel.BPrivateKey.Length != 32 || UcMultiDFU.ViewModel.BPrivateKey.SequenceEqual(new byte[32])))
                    ret = false;
                if (!ret)
                    msg = isChinese ? "EFUSE区域的安全使能必须要与公钥hash搭配使用，当前的私钥错误！" : "The security enablement of the EFUSE area must be used in conjunction with the public key hash, the current private key is incorrect!";
                return ret;
            }
            else
            {
                if (UcMultiDFU.ViewModel.IsCloseSWD)
                {
                    msg = isChinese ? "EFUSE区域的SWD关闭必须要与安全使能搭配使用！" : "The closure of the SWD in the EFUSE area must be used in conjunction with a safety enable!";
                    return false;
                }
                else if (UcMultiDFU.ViewModel.IsOpenSecureboot)
                {
                    msg = isChinese ? "EFUSE区域的Secureboot开启必须要与安全使能搭配使用！" : "The activation of Secureboot in the EFUSE area must be used in conjunction with security enablement!";
                    return false;
                }

                return true;
            }
        }

        /// <summary>
        /// Reads the current 64 EFUSE bytes into data, edits them in place from the settings, and
        /// writes them back only if something changed. Every rule is checked before the write, so a
        /// refusal leaves the device untouched. data returns the edited bytes, or null if the first
        /// read failed.
        /// </summary>
        public bool CheckEFUSE(ViewModels.EFUSE efuse, out string msg, out byte[] data)
        {
            bool ret = false;
            msg = string.Empty;
            data = null;
            bool isChanged = false;
            ret = Board.Read((uint)GLOBAL_ADDR.EFUSE_RANGE, 64, out data);
            if (!ret || data == null || data.Length != 64)
                return false;

            // UserData must be exactly 8 bytes. It can be set only while the stored UserData is
            // all zeros, and an all-zero request changes nothing; a non-zero one fills the first 8
            // bytes of data.
            if (UcMultiDFU.ViewModel.BUserData != null)
            {
                if (UcMultiDFU.ViewModel.BUserData.Length != 8)
                {
                    msg = isChinese ? "UserData无效！" : "Invalid UserData!";
                    return false;
                }
                if (!efuse.UserData.SequenceEqual(new byte[8]))
                {
                    msg = isChinese ? "Efuse区域的UserData为非零数据，不支持修改!" : "The UserData in the Efuse area is non-zero and cannot be modified!";
                    return false;
                }
                if (!UcMultiDFU.ViewModel.BUserData.SequenceEqual(new byte[8]))
                {
                    Array.Copy(UcMultiDFU.ViewModel.BUserData, data, UcMultiDFU.ViewModel.BUserData.Length);
                    isChanged = true;
                }
            }

            // A 32-byte key yields a public key and hash. The hash is placed at offset 30 of data
            // only when no hash is stored; the same hash is accepted unchanged, and a different
            // one is refused.
            if (UcMultiDFU.ViewModel.BPrivateKey != null && UcMultiDFU.ViewModel.BPrivateKey.Length == 32)
            {
                byte[] publickey = Board.GetPublicKey(UcMultiDFU.ViewModel.BPrivateKey ?? new byte[32]);
                if (publickey.Length == 64)
                {
                    byte[] hash = Board.GetHash(publickey);
                    if (hash.Length != 32)
                    {
                        msg = WorkOnBoards.isChinese ? "hash无效！" : "Invalid hash!";
                        return false;
                    }
                    if (efuse.PublicHash.SequenceEqual(new byte[32]))
                    {
                        Array.Copy(hash, 0, data, 30, hash.Length);
                        isChanged = true;
                    }
                    else if (!efuse.PublicHash.SequenceEqual(hash))
                    {
                        msg = isChinese ? "芯片已经存在不同的hash，是否继续修改！" : "The chip already has different hashes. Do you want to continue modifying it!";
                        return false;
                    }
                }
                else
                {
                    msg = isChinese ? "publickey无效！" : "Invalid publickey!";
                    return false;
                }
            }
            else if (UcMultiDFU.ViewModel.BPrivateKey != null)
            {
                msg = isChinese ? "密钥无效！" : "Invalid privateKey!";
                return false;
            }

            // The test for setting a bit uses the freshly read data[62], and the refusal uses the
            // ReadConfig snapshot; each bit is set with OR, so no bit is ever cleared.
            if ((data[62] & 0b0000_0001) == 0b0000_0000 && UcMultiDFU.ViewModel.IsEnableSafe)
            {
                data[62] |= 0b0000_0001;
                isChanged = true;
            }
            else if (efuse.IsEnableSafe && !UcMultiDFU.ViewModel.IsEnableSafe)
            {
                msg = isChinese ? "Efuse区域的安全使能已经开启，不支持修改!" : "The security enable for Efuse area has been enabled and cannot be modified!";
                return false;
            }


            if ((data[62] & 0b0000_0010) == 0b0000_0000 && UcMultiDFU.ViewModel.IsCloseSWD)
            {
                data[62] |= 0b0000_0010;
                isChanged = true;
            }
            else if (efuse.IsCloseSWD && !UcMultiDFU.ViewModel.IsCloseSWD)
            {
                msg = isChinese ? "Efuse区域的SWD已经关闭，不支持修改!" : "The SWD for Efuse area has been closed and cannot be modified!";
                return false;
            }


            if ((data[62] & 0b0000_0100) == 0b0000_0000 && UcMultiDFU.ViewModel.IsOpenSecureboot)
            {
                data[62] |= 0b0000_0100;
                isChanged = true;
            }
            else if (efuse.IsOpenSecureboot && !UcMultiDFU.ViewModel.IsOpenSecureboot)
            {
                msg = isChinese ? "Efuse区域的Secureboot已经开启，不支持修改!" : "The Secureboot for Efuse area has been opened and cannot be modified!";
                return false;
            }


            // Bits are only ever added with OR, so the stored delay index can only grow. 1 to 2
            // would give 0b01 | 0b10 = 3, not 2, which is why that pair is refused.
            if (efuse.FlashDelayTimeIndex > UcMultiDFU.ViewModel.FlashDelayTimeIndex ||
                (efuse.FlashDelayTimeIndex == 1 && UcMultiDFU.ViewModel.FlashDelayTimeIndex == 2))
            {
                msg = isChinese ? $"Efuse区域不支持将{efuse.FlashDelayTimeIndex}改写为{UcMultiDFU.ViewModel.FlashDelayTimeIndex}!" : $"The Efuse area does not support rewriting {efuse.FlashDelayTimeIndex} to {UcMultiDFU.ViewModel.FlashDelayTimeIndex}!";
                return false;
            }
            else if (efuse.FlashDelayTimeIndex != UcMultiDFU.ViewModel.FlashDelayTimeIndex)
            {
                // ORs the requested index into bits 3–4. For example, stored 1 with requested 3
                // gives 0b01 | 0b11 = 3.
                data[62] = (byte)(data[62] | (byte)(UcMultiDFU.ViewModel.FlashDelayTimeIndex << 3));
                isChanged = true;
            }

            // Pairing rules checked last, before any write. Safety enable needs a valid non-zero
            // key. Without safety enable, a 32-byte key, SWD close or secure boot is each refused.
            if (UcMultiDFU.ViewModel.IsEnableSafe)
            {
                if (UcMultiDFU.ViewModel.BPrivateKey == null || (UcMultiDFU.ViewModel.BPrivateKey.Length != 32 || UcMultiDFU.ViewModel.BPrivateKey.SequenceEqual(new byte[32])))
                {
                    msg = isChinese ? "EFUSE区域的安全使能必须要与公钥hash搭配使用，当前的私钥错误！" : "The security enablement of the EFUSE area must be used in conjunction with the public key hash, the current private key is incorrect!";
                    return false;
                }
            }
            else
            {
                if (UcMultiDFU.ViewModel.BPrivateKey != null && UcMultiDFU.ViewModel.BPrivateKey.Length == 32)
                {
                    msg = isChinese ? "EFUSE区域的公钥hash必须要与安全使能搭配使用！" : "The public key hash of the EFUSE area must be used in conjunction with security enablement!";
                    return false;
                }
                if (UcMultiDFU.ViewModel.IsCloseSWD)
                {
                    msg = isChinese ? "EFUSE区域的SWD关闭必须要与安全使能搭配使用！" : "The closure of the SWD in the EFUSE area must be used in conjunction with a safety enable!";
                    return false;
                }
                if (UcMultiDFU.ViewModel.IsOpenSecureboot)
                {
                    msg = isChinese ? "EFUSE区域的Secureboot开启必须要与安全使能搭配使用！" : "The activation of Secureboot in the EFUSE area must be used in conjunction with security enablement!";
                    return false;
                }
            }

            if (isChanged)
            {
                // One 64-byte write commits every change; the message reports the write result,
                // and with no change the method returns true with an empty message.
                ret = Board.Write((uint)GLOBAL_ADDR.EFUSE_RANGE, 64, data, "");
                if (ret)
                {
                    msg = isChinese ? "EFUSE区域设置成功！" : "EFUSE area setting successful!";
                }
                else
                {
                    msg = isChinese ? "EFUSE区域设置失败！" : "EFUSE region setting failed!";
                }
                return ret;
            }
            return true;
        }
    }
}
