/*
 * Runs the multi-channel download flow. StartDownload checks a request from the UI or from the
 * control board (tag 255 means every channel), loads the selected files through OpenFile, applies
 * the configuration, gives each channel a Bluetooth address from GetNewMac and starts each ready
 * UcDUT. It then reports status over USB HID through ReportDownloadStatus, UsbHidSendData or
 * UsbHidReturnData. UpdatePortList splits the scanned serial ports so a port one channel holds is
 * not offered to another. Addresses given out wait in the shared reservedMacs set until
 * SaveMacToDB stores them in MacAddrTable. Success and failure counts are kept per MAC mode in a
 * SQLite table, with an older count path through RegConfig.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using Avalonia.Controls;
using Avalonia.Media;
using Microsoft.Data.Sqlite;
using MsBox.Avalonia;
using MsBox.Avalonia.Enums;
using Ava6627DFU.Models;
using Ava6627DFU.ViewModels;
using Ava6627DFU.Views;
namespace Ava6627DFU;

public partial class UcMultiDFU : UserControl
{
    #region === 业务相关方法 ===

    #region =>下载
    /// <summary>
    /// 开始执行下载
    /// </summary>
    private void StartDownload(int tag = 255, bool isCtrlBoard = false)
    {
        // isStarted becomes true only when a single-channel start succeeds; ReportDownloadStatus
        // uses it to choose between BUSY/SUCCESS and FAIL.
        bool isStarted = false;
        string msg = string.Empty;
        // The source of the request goes into the shared isFromCtrlBoard field before any early
        // return.
        isFromCtrlBoard = isCtrlBoard;

        if (isCtrlBoard)
        {
            // Any tag other than 255 is a zero-based channel index.
            if (tag != 255)
            {
                // Example: with 4 channels, tag 4 gives Count - 1 = 3 < 4, so board channel 5 is
                // reported as beyond the 4 channels.
                if (UcDUTs.Count - 1 < tag)
                {
                    msg += UcDUT.isChinese ? $"控制板序号（{tag + 1}） > 总通道数({UcDUTs.Count}) " : $"CtrlBoard Channel（{tag + 1}） > Channels({UcDUTs.Count}) ";
                }
                else if (string.IsNullOrEmpty(ViewModel.DownLoadModels[tag].CurrPort))
                {
                    // An empty port also marks that channel's own view as failed at 100/100 before
                    // the message gets its channel number.
                    msg = UcDUT.isChinese ? "串口号为空！" : "Port is empty！";
                    UcDUTs[tag].Board_OnFlashProc(OPSTA.FAIL, msg, 100, 100);
                    msg = $"#{tag + 1} " + msg;
                }

                // Either check failing ends the request here and answers the board with a START
                // frame holding FAIL for that channel.
                if (msg != string.Empty)
                {
                    msg = (UcDUT.isChinese ? "下载失败！" : "Download failed! ") + msg;
                    Uc_OnSaveLog(msg);
                    Uc_OnShowLog(msg);

                    UsbHidReturnData(CtrlBoard.FRAME_TYPE.START, tag, CtrlBoard.FRAME_STATUS.FAIL);
                    return;
                }
            }
        }

        // The shared flag is raised if any channel reports a single download in progress; this
        // loop only sets it.
        for (int i = 0; i < UcDUTs.Count; i++)
        {
            if (UcDUTs[i].isSingleDownloading) isSingleDownloading = true;
        }

        // A request for all channels is refused while any download runs; isStarted is still false, so
        // FAIL is reported.
        if (tag == 255 && (isSingleDownloading || isAllDownloading))
        {
            ReportDownloadStatus(tag, isCtrlBoard, isStarted);
            return;
        }

        // Files are reloaded only when nothing is downloading, because OpenFile clears the shared
        // file list that running channels use.
        if (!isSingleDownloading && !isAllDownloading)
        {
            // Board requests pass false, so errors are only logged; UI requests also show them in
            // a message box.
            msg = OpenFile(isCtrlBoard ? false : true);
            if (msg != string.Empty)
            {
                msg = (UcDUT.isChinese ? "下载失败！" : "Download failed! ") + msg;
                Uc_OnSaveLog(msg);
                Uc_OnShowLog(msg);

                ReportDownloadStatus(tag, isCtrlBoard, isStarted);
                return;
            }
        }

        // SetConfigInfo returns an empty string on success. It runs even when the files were not
        // reloaded because a download was running.
        msg = SetConfigInfo(isCtrlBoard);
        if (msg != string.Empty)
        {
            msg = (UcDUT.isChinese ? "下载失败！" : "Download failed! ") + msg;
            Uc_OnSaveLog(msg);
            Uc_OnShowLog(msg);
        }
        else
        {
            // Settings are saved only after the configuration has been applied.
            AppSettings.Save(MainWindow.ViewModel.cfgfile, MainWindow.ViewModel, true);
            // mac is shared by every channel; with MAC mode off it stays null, so each channel's
            // address is cleared.
            byte[]? mac = null;
            // Counts the channels that pass the port and MAC checks in all-channel mode; nothing
            // starts when it stays 0.
            int readyCount = 0;

            //==== 开始 ========
            if (tag != 255 && tag >= 0)
            {
                int pos = tag;
                msg = string.Empty;

                if (!string.IsNullOrEmpty(ViewModel.DownLoadModels[pos].CurrPort))
                {
                    if (ViewModel.IsMacAddr)
                    {
                        // A FAIL status is the one WriteQty counts as failed; only then is the
                        // previous address offered for reuse.
                        mac = GetNewMac(ViewModel.DownLoadModels[pos].Status == (int)OPSTA.FAIL ? ViewModel.DownLoadModels[pos].ArrBlueTooth : null);
                        // A null from GetNewMac, whether from an empty range, an exhausted range
                        // or a database error, becomes the no-MAC failure for this channel.
                        if (mac == null) msg = UcDUT.isChinese ? "无可用MAC！" : "No available MAC! ";
                    }

                    // The channel's address is overwritten even when mac is null, so a failed
                    // lookup clears its old address.
                    ViewModel.DownLoadModels[pos].ArrBlueTooth = mac;
                    ViewModel.DownLoadModels[pos].SBlueTooth = HexConverter.BytesToHexStr(mac, ":", 16);
                }
                else
                {
                    msg = UcDUT.isChinese ? "串口号为空！" : "Port is empty！";
                }

                // A non-empty msg means the port or MAC check failed; the channel is shown as
                // failed and is not started.
                if (!string.IsNullOrEmpty(msg))
                {
                    UcDUTs[pos].Board_OnFlashProc(OPSTA.FAIL, msg, 100, 100);

                    msg = UcDUT.isChinese ? $"下载失败！#{pos + 1}、{msg}" : $"Download failed! #{pos + 1}.{msg}";
                    Uc_OnSaveLog(msg);
                    Uc_OnShowLog(msg);
                    isStarted = false;
                }
                else
                {
                    // The UI is locked and the progress view reset to a gray, empty bar with a
                    // 0..0 range before the channel runs its own download.
                    ViewModel.DownLoadModels[pos].LockUI = true;
                    UcDUTs[pos].ViewModel.PrgColor = UcDUT.brushGray;
                    UcDUTs[pos].ViewModel.PrgShowText = string.Empty;
                    UcDUTs[pos].ViewModel.PrgMinimum = 0;
                    UcDUTs[pos].ViewModel.PrgMaximum = 0;

                    UcDUTs[pos].StartDownload();

                    isStarted = true;
                }
            }
            else //手动模式
            {
                // Each channel is checked on its own pass; a failing channel is reported and the
                // loop goes on to the rest.
                for (int i = 0; i < UcDUTs.Count; i++)
                {
                    msg = string.Empty;

                    if (!string.IsNullOrEmpty(ViewModel.DownLoadModels[i].CurrPort))
                    {
                        if (ViewModel.IsMacAddr)
                        {
                            mac = GetNewMac(ViewModel.DownLoadModels[i].Status == (int)OPSTA.FAIL ? ViewModel.DownLoadModels[i].ArrBlueTooth : null);
                            if (mac == null) msg = UcDUT.isChinese ? "无可用MAC！" : "No available MAC! ";
                        }

                        ViewModel.DownLoadModels[i].ArrBlueTooth = mac;
                        ViewModel.DownLoadModels[i].SBlueTooth = HexConverter.BytesToHexStr(mac, ":", 16);
                    }
                    else
                    {
                        msg = UcDUT.isChinese ? "串口号为空！" : "Port is empty！";
                    }

                    if (!string.IsNullOrEmpty(msg))
                    {
                        UcDUTs[i].Board_OnFlashProc(OPSTA.FAIL, msg, 100, 100);

                        msg = UcDUT.isChinese ? $"下载失败！#{i + 1}、{msg}" : $"Download failed! #{i + 1}.{msg}";
                        Uc_OnSaveLog(msg);
                        Uc_OnShowLog(msg);

                        // Only board requests get a START FAIL frame for each failing channel; UI
                        // requests only log.
                        if (isCtrlBoard)
                            UsbHidReturnData(CtrlBoard.FRAME_TYPE.START, i, CtrlBoard.FRAME_STATUS.FAIL);
                    }
                    else
                    {
                        readyCount++;
                    }
                }


                // When no channel is ready, isAllDownloading stays false and the timer is not
                // started.
                if (readyCount != 0)
                {
                    // The all-downloading flag and the timer are set before any channel starts.
                    isAllDownloading = true;

                    timer?.Start();

                    for (int i = 0; i < UcDUTs.Count; i++)
                    {
                        // The second pass repeats the port check and, in MAC mode, skips channels
                        // left without an address. So only the channels counted in readyCount
                        // start.
                        if (!string.IsNullOrEmpty(ViewModel.DownLoadModels[i].CurrPort))
                        {
                            //ctrl模式 通道为空就跳过
                            if (ViewModel.IsMacAddr && ViewModel.DownLoadModels[i].ArrBlueTooth == null)
                                continue;

                            ViewModel.DownLoadModels[i].LockUI = true;
                            UcDUTs[i].ViewModel.PrgColor = UcDUT.brushGray;
                            UcDUTs[i].ViewModel.PrgShowText = string.Empty;
                            UcDUTs[i].ViewModel.PrgMinimum = 0;
                            UcDUTs[i].ViewModel.PrgMaximum = 0;

                            UcDUTs[i].StartDownload();

                            // UI starts announce BUSY per channel in a report frame; board starts
                            // answer with START SUCCESS.
                            if (!isCtrlBoard)
                                UsbHidSendData(i, CtrlBoard.FRAME_DOWNLOAD_STATUS.BUSY);
                            else
                                UsbHidReturnData(CtrlBoard.FRAME_TYPE.START, i, CtrlBoard.FRAME_STATUS.SUCCESS);
                        }
                    }
                }

                // The all-channel branch returns here, so the final ReportDownloadStatus call is
                // not made for it.
                return;
            }
            //==== 结束 ========
        }

        // Reached for a single-channel start or after a configuration error; isStarted is true only
        // when that channel started.
        ReportDownloadStatus(tag, isCtrlBoard, isStarted);
    }

    /// <summary>
    /// 报告下载结果状态
    /// </summary>
    /// <param name="tag"></param>
    /// <param name="isCtrlBoard"></param>
    /// <param name="isStarted"></param>
    private void ReportDownloadStatus(int tag, bool isCtrlBoard, bool isStarted)
    {
        // For one channel, a UI request sends a DOWNLOAD report frame with BUSY or FAIL. A board
        // request sends a reply whose type is the DATA return mask, with SUCCESS or FAIL.
        if (tag != 255)
        {
            if (!isCtrlBoard)
                UsbHidSendData(tag, isStarted ? CtrlBoard.FRAME_DOWNLOAD_STATUS.BUSY : CtrlBoard.FRAME_DOWNLOAD_STATUS.FAIL);
            else
                UsbHidReturnData((CtrlBoard.FRAME_TYPE)CtrlBoard.FRAME_RETURN_MASK.DATA, tag, isStarted ? CtrlBoard.FRAME_STATUS.SUCCESS : CtrlBoard.FRAME_STATUS.FAIL);

        }
        else
        {
            // For all channels, the same status goes to every channel that has a port; channels
            // without a port get no frame.
            for (int i = 0; i < UcDUTs.Count; i++)
            {
                if (string.IsNullOrEmpty(ViewModel.DownLoadModels[i].CurrPort))
                {
                    //ctrl模式 通道为空就跳过
                    continue;
                }

                if (!isCtrlBoard)
                    UsbHidSendData(i, isStarted ? CtrlBoard.FRAME_DOWNLOAD_STATUS.BUSY : CtrlBoard.FRAME_DOWNLOAD_STATUS.FAIL);
                else
                    UsbHidReturnData((CtrlBoard.FRAME_TYPE)CtrlBoard.FRAME_RETURN_MASK.DATA, i, isStarted ? CtrlBoard.FRAME_STATUS.SUCCESS : CtrlBoard.FRAME_STATUS.FAIL);
            }
        }
    }

    /// <summary>
    /// Usb通信报告下载状态
    /// </summary>
    /// <param name="channel"></param>
    /// <param name="status"></param>
    private void UsbHidSendData(int channel, CtrlBoard.FRAME_DOWNLOAD_STATUS status)
    {
        // Does nothing while USB is not connected. The channel index is cast to a byte, so indexes
        // must stay below 256.
        if (!ViewModel.IsConnectUSB) return;

        UsbHID.Send((CtrlBoard.FRAME_TYPE)CtrlBoard.FRAME_REPORT_STA.DOWNLOAD,
            (byte)channel, status);
    }

    /// <summary>
    /// Usb通信开启下载
    /// </summary>
    /// <param name="type"></param>
    /// <param name="channel"></param>
    /// <param name="status"></param>
    private void UsbHidReturnData(CtrlBoard.FRAME_TYPE type, int channel, CtrlBoard.FRAME_STATUS status)
    {
        // Same connection check as UsbHidSendData; only the board's replies go through this path.
        if (!ViewModel.IsConnectUSB) return;

        UsbHID.ReturnData(type, status, (byte)channel);
    }
    #endregion =>下载

    #region =>导入串口
    /// <summary>
    /// 将已扫描串口更新入列表
    /// </summary>
    /// <param name="ports"></param>
    public void UpdatePortList(string[] ports)
    {
        // Collects every port a channel uses now (CurrPort) or used last (PrePort); these are held
        // for their owners.
        HashSet<string> claimedPortSet = new HashSet<string>();

        foreach (var m in ViewModel.DownLoadModels)
        {
            // Names made only of whitespace are not claimed.
            if(!string.IsNullOrEmpty(m.CurrPort)&& m.CurrPort.Trim().Length > 0) claimedPortSet.Add(m.CurrPort);
            if(!string.IsNullOrEmpty(m.PrePort)&& m.PrePort.Trim().Length > 0) claimedPortSet.Add(m.PrePort);
        }

        string[] claimedPorts = claimedPortSet.ToArray();

        foreach (var m in ViewModel.DownLoadModels)
        {
            // Each channel starts from the full scanned list and then loses the ports held by
            // others.
            List<string> channelPorts = new(ports);
            string sel = string.Empty;

            // An empty current port is restored from the remembered one, and a set current port is
            // remembered when nothing was stored yet.
            if (string.IsNullOrEmpty(m.CurrPort) && !string.IsNullOrEmpty(m.PrePort))
            {
                m.CurrPort = m.PrePort;
            }

            if (!string.IsNullOrEmpty(m.CurrPort) && string.IsNullOrEmpty(m.PrePort))
            {
                m.PrePort = m.CurrPort;
            }

            // A port missing from this scan is cleared from CurrPort, but PrePort keeps it. A
            // later scan that finds it again restores it through the step above.
            if (!string.IsNullOrEmpty(m.CurrPort) && !ports.Contains(m.CurrPort))
            {
                m.CurrPort = string.Empty;
            }

            sel = m.CurrPort;

            // Removes claimed ports other than this channel's current one, including its own
            // PrePort when that differs. Example: ports {COM3, COM4}, A holds COM3, B holds COM4:
            // A's list becomes {COM3} and B's {COM4}.
            for (int i = 0; i < claimedPorts.Length; i++)
            {
                if (m.CurrPort != claimedPorts[i])
                {
                    if (ports.Contains(claimedPorts[i])) channelPorts.Remove(claimedPorts[i]);
                }
            }

            // CurrPort is written again after Ports is replaced, using the value saved in sel
            // before the list changed.
            m.Ports = new ObservableCollection<string>(channelPorts.ToArray());
            m.CurrPort = sel;
        }
    }

    #endregion =>导入串口

    #region =>烧录统计
    /// <summary>
    /// 计入完成数量次数
    /// </summary>
    private bool WriteQty(DownLoadViewModel info)
    {
        string dbTableName = "StatisticQtyTable";
        string name = "NoMacSN";
        bool flag = false;

        string sql = string.Empty;
        ulong succeed, failed;

        // The current counts are read first; a failed read stops the update. If ReadQty had to
        // create the table, both counts start at 0.
        flag = ReadQty(out succeed, out failed);
        if (!flag) return false;

        //建表
        if (!sqliteHelper.TableExists(dbTableName))
        {
            // Name is the primary key, so the table holds one row per mode name.
            sql = "CREATE TABLE IF NOT EXISTS " + dbTableName + " (Name String PRIMARY KEY NOT NULL, Succeed INTEGER, Failed INTEGER, Time String);";
            flag = sqliteHelper.ExecuteNonQuery(sql);
            if (!flag)
            {
                Uc_OnShowLog("Error: " + sql);
                Uc_OnSaveLog("Error: " + sql);
                return false;
            }
        }

        // Counts are kept apart per mode: one row "Mac", one row "NoMac".
        name = ViewModel.IsMacAddr ? "Mac" : "NoMac";

        // FAIL counts as failed and OK as succeeded; any other status rewrites the same counts
        // and only refreshes Time.
        if (info.Status == (int)OPSTA.FAIL) failed++;
        else if (info.Status == (int)OPSTA.OK) succeed++;

        //更新
        sql = $"replace into {dbTableName} (Name, Succeed, Failed, Time) VALUES ('{name}', {succeed}, {failed}, '{DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss")}');";
        // REPLACE INTO overwrites the row with this Name with the new totals. Example: Mac row 10
        // succeeded and 2 failed, status FAIL, gives 10 and 3.
        flag = sqliteHelper.ExecuteNonQuery(sql);
        //验证
        if (!flag)
        {
            Uc_OnShowLog("Error: " + sql);
            Uc_OnSaveLog("Error: " + sql);
            return false;
        }
        else
        {
            // The row is read back and compared with the values just written; any difference
            // counts as a failed write.
            ulong savedSucceed, savedFailed;
            flag = ReadQty(out savedSucceed, out savedFailed);
            if (!flag || savedSucceed != succeed || savedFailed != failed)
            {
                Uc_OnShowLog("Error: " + sql);
                Uc_OnSaveLog("Error: " + sql);
                return false;
            }

            return true;
        }

    }

    /// <summary>
    /// 获取成功数量&失败数量
    /// </summary>
    /// <param name="succeed"></param>
    /// <param name="failed"></param>
    /// <returns></returns>
    private bool ReadQty(out ulong succeed, out ulong failed)
    {
        // Uses the same table layout and row names as WriteQty.
        string dbTableName = "StatisticQtyTable";
        string name = "NoMacSN";
        // The defaults of 0 stand when the table is new or the mode's row does not exist yet.
        succeed = 0;
        failed = 0;
        bool flag = false;

        string sql = string.Empty;
        //建表
        if (!sqliteHelper.TableExists(dbTableName))
        {
            // A missing table is created and the method returns true with both counts at 0,
            // without querying.
            sql = "CREATE TABLE IF NOT EXISTS " + dbTableName + " (Name String PRIMARY KEY NOT NULL, Succeed INTEGER, Failed INTEGER, Time String);";
            flag = sqliteHelper.ExecuteNonQuery(sql);
            if (!flag)
            {
                Uc_OnShowLog("Error: " + sql);
                Uc_OnSaveLog("Error: " + sql);
                return false;
            }

            return true;
        }

        // Picks the row for the current mode, as WriteQty does.
        name = ViewModel.IsMacAddr ? "Mac" : "NoMac";



        //加载
        sql = $"select * from {dbTableName} where Name = '{name}' ;";
        // Columns are read by position following the CREATE statement: 1 is Succeed and 2 is
        // Failed. Name is the primary key, so at most one row matches.
        SqliteDataReader reader = sqliteHelper.ExecuteReader(sql);
        while (reader.Read())
        {
            // The stored signed values are cast to ulong.
            succeed = (ulong)(reader.GetInt64(1));
            failed = (ulong)(reader.GetInt64(2));
        }

        reader.Close();

        return true;

    }

    #region => v2.13.25及以下
    /// <summary>
    /// 读取下载数量
    /// </summary>
    private void ReadQty(bool isSetMacAddr = false)
    {
        // The key name depends on MAC mode and is left in dlInfo.FileName for WriteQty.
        dlInfo.FileName = "DownloadQty" + (isSetMacAddr ? "-MAC" : "");

        // The stored value has the form "total,failed,succeeded" and defaults to "0,0,0".
        string? val = RegConfig.Read<string>(regConfigKey, dlInfo.FileName ?? string.Empty, "0,0,0");
        if (val != null)
        {
            List<string> fields = val.Split(',').ToList();
            // Only a value with exactly three fields is used; a field that does not parse leaves
            // the previous count in dlInfo.
            if (fields.Count == 3)
            {
                int value;
                if (int.TryParse(fields[0], out value)) dlInfo.TotalQty = value;
                if (int.TryParse(fields[1], out value)) dlInfo.FailedQty = value;
                if (int.TryParse(fields[2], out value)) dlInfo.SuccessedQty = value;
            }
        }
    }

    /// <summary>
    /// 写入下载数量
    /// </summary>
    /// <param name="totalAdd">总数量</param>
    /// <param name="failedAdd">失败数量</param>
    /// <param name="successedAdd">成功数量</param>
    private void WriteQty(int totalAdd, int failedAdd, int successedAdd, bool isSetMacAddr = false)
    {
        string dFileName = "DownloadQty" + (isSetMacAddr ? "-MAC" : "");

        // All-zero increments mean a reset: the counts are set to 0 and written as "0,0,0".
        if (totalAdd == 0 && failedAdd == 0 && successedAdd == 0)
        {
            dlInfo.FileName = dFileName;
            dlInfo.TotalQty = totalAdd;
            dlInfo.FailedQty = failedAdd;
            dlInfo.SuccessedQty = successedAdd;
        }
        else
        {
            // Otherwise the stored counts are reloaded and the increments added. Example: stored
            // "5,1,4" with WriteQty(1, 0, 1) writes "6,1,5".
            ReadQty(isSetMacAddr);

            dlInfo.FileName = dFileName;
            dlInfo.TotalQty += totalAdd;
            dlInfo.FailedQty += failedAdd;
            dlInfo.SuccessedQty += successedAdd;
        }

        // dlInfo.FileName is the key here, so the value goes back under the mode-specific name.
        RegConfig.Write(regConfigKey, dlInfo.FileName, dlInfo.TotalQty + "," + dlInfo.FailedQty + "," + dlInfo.SuccessedQty);
    }
    #endregion => v2.13.25及以下
    #endregion =>烧录统计

    #region =>其他
    /// <summary>
    /// 辅助函数，定义相等比较
    /// </summary>
    /// <param name="brush1"></param>
    /// <param name="brush2"></param>
    /// <returns></returns>
    public static bool SolidColorBrushesEqual(SolidColorBrush brush1, SolidColorBrush brush2)
    {
        // Two nulls compare equal; a single null compares unequal.
        if (brush1 == null || brush2 == null)
        {
            return brush1 == brush2; // 如果其中一个为null，则它们相等当且仅当另一个也为null  
        }

        // 比较颜色和不透明度  
        return brush1.Color == brush2.Color && brush1.Opacity == brush2.Opacity;

        // 注意：这个方法不比较画刷的任何变换或其他属性  
    }

    /// <summary>
    /// 获取新的蓝牙地址值
    /// </summary>
    /// <param name="oldArr"></param>
    /// <returns></returns>
    public byte[]? GetNewMac(byte[]? oldArr = null)
    {
        //使用config中的值作为起点
        bool isInDB = false;
        string errorInfo = string.Empty;
        // The range and the scan pointer come from the view model, and the pointer moves as
        // addresses are used.
        ulong startAddr = ViewModel.UBluetoothAddressStart;
        ulong curAddr = ViewModel.UBluetoothAddressCurrent;
        ulong endAddr = ViewModel.UBluetoothAddressEnd;

        // An inverted or single-address range (start >= end) gives no address.
        if (startAddr >= endAddr) return null;

        // A previous address is reused only if it has 6 bytes, lies in the range, is not in
        // MacAddrTable and is not already reserved. It is then reserved and the same array
        // returned.
        if (oldArr != null && oldArr.Length == 6)
        {
            //把旧值导入字典，只赋值一次
            ulong oldAddr = HexConverter.ToValue(oldArr);

            if (oldAddr >= startAddr && oldAddr <= endAddr)
            {
                // A database error aborts the lookup with null; callers treat this as no address
                // available.
                isInDB = IsMacInDB(oldAddr, out errorInfo);
                if (!string.IsNullOrEmpty(errorInfo)) return null;

                if (!isInDB && !reservedMacs.Contains(oldAddr))
                {
                    reservedMacs.Add(oldAddr);
                    return oldArr;
                }
            }
        }

        // Scans from the current pointer up to the end address, inclusive; startAddr is used only
        // in the checks above.
        for (ulong i = curAddr; i <= endAddr; i++)
        {
            // On a little-endian machine the low 6 bytes are taken and reversed into big-endian
            // order. Example: 0x112233445566 gives 66 55 44 33 22 11, reversed to 11 22 33 44 55
            // 66.
            byte[] bytes = BitConverter.GetBytes(i);
            byte[] arr = bytes.Take(sizeof(byte) * 6).Reverse().ToArray();

            // A database error stops the scan and leaves the pointer on the last address moved
            // past.
            isInDB = IsMacInDB(i, out errorInfo);
            if (!string.IsNullOrEmpty(errorInfo)) return null;

            // An address already stored in MacAddrTable or reserved in reservedMacs is skipped, but the
            // pointer still moves past it.
            if (isInDB || reservedMacs.Contains(i))
            {
                ViewModel.UBluetoothAddressCurrent = i;
                ViewModel.BluetoothAddressCurrent = FirmwareFile.BytesToHexStr(arr, ":", 16);
            }
            else
            {
                reservedMacs.Add(i);
                // The pointer is left on the address handed out, so the next call checks it again
                // and skips it through reservedMacs.
                ViewModel.UBluetoothAddressCurrent = i;
                ViewModel.BluetoothAddressCurrent = FirmwareFile.BytesToHexStr(arr, ":", 16);
                return arr;
            }
        }

        // An exhausted range returns null, with the pointer left on the end address if the scan
        // reached it.
        return null;
    }

    /// <summary>
    /// 判断蓝牙地址是否已经导入数据库
    /// </summary>
    /// <param name="curAddr"></param>
    /// <returns></returns>
    public bool IsMacInDB(ulong curAddr, out string msg)
    {
        string sql;
        bool flag = false;
        msg = string.Empty;

        //建表
        if (!sqliteHelper.TableExists("MacAddrTable"))
        {
            // The table is created when missing. On failure msg is filled, which callers check
            // before trusting the false result.
            sql = "CREATE TABLE IF NOT EXISTS MacAddrTable (Addr INTEGER PRIMARY KEY NOT NULL, Time String);";
            flag = sqliteHelper.ExecuteNonQuery(sql);
            if (!flag)
            {
                msg = "Error: " + sql;
                Uc_OnShowLog(msg);
                Uc_OnSaveLog(msg);
                return false;
            }
        }

        // Addr is the primary key, so at most one row matches.
        sql = $"select Addr from MacAddrTable where Addr = {curAddr} ;";

        long foundAddr = 0;
        SqliteDataReader reader = sqliteHelper.ExecuteReader(sql);
        while (reader.Read())
        {
            foundAddr = reader.GetInt64(0);
        }

        reader.Close();

        // The result depends on a nonzero Addr being read, so address 0 always reads as not
        // stored.
        return foundAddr != 0;

    }

    /// <summary>
    /// 存储蓝牙地址至数据库
    /// </summary>
    /// <param name="addr"></param>
    /// <returns></returns>
    public bool SaveMacToDB(byte[] addr)
    {
        string sql;
        bool flag = false;

        // Only 6-byte addresses are accepted.
        if (addr == null || addr.Length != 6) return false;

        ulong newAddr = HexConverter.ToValue(addr);

        // The reservation is released before any later check, so the address leaves reservedMacs
        // even when the save fails.
        if (reservedMacs.Contains(newAddr)) reservedMacs.Remove(newAddr);

        // Address 0 is refused; IsMacInDB could not find it again anyway.
        if (newAddr == 0) return false;

        //建表
        if (!sqliteHelper.TableExists("MacAddrTable"))
        {
            sql = "CREATE TABLE IF NOT EXISTS MacAddrTable (Addr INTEGER PRIMARY KEY NOT NULL, Time String);";
            flag = sqliteHelper.ExecuteNonQuery(sql);
            if (!flag)
            {
                Uc_OnShowLog("Error: " + sql);
                Uc_OnSaveLog("Error: " + sql);
                return false;
            }
        }

        //写入
        sql = $"insert into MacAddrTable(Addr, Time) values({newAddr}, '{DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss")}');";
        // Any error from the insert is logged with the full statement and makes the method return
        // false.
        flag = sqliteHelper.ExecuteNonQuery(sql);
        if (!flag)
        {
            Uc_OnShowLog("Error: " + sql);
            Uc_OnSaveLog("Error: " + sql);
            return false;
        }
        else
        {
            // Success is confirmed by reading the address back; sql is reused only to receive the
            // error text.
            flag = IsMacInDB(newAddr, out sql);
            return flag;
        }

    }

    /// <summary>
    /// 打开选中的密钥文件
    /// </summary>
    // <returns>密钥文件读取成功与否</returns>
    private bool OpenPrivateKeyFile(bool isShowMsg = false)
    {
        // With security off, both the key and its path are cleared.
        if (ViewModel.IsEnableSafe)
        {
            string path = ViewModel.PrivateKeyPath;

            // A path without a root is taken as relative to App.BaseDirectory.
            if (!string.IsNullOrEmpty(path) && string.IsNullOrEmpty(Path.GetPathRoot(path)))
            {
                path = App.BaseDirectory + path;
            }

            if (!string.IsNullOrEmpty(path))
            {
                FileInfo fileInfo = new(path);
                if (fileInfo.Exists)
                {
                    byte[] key = AppSettings.Read<byte[]>(path, true);
                    // Only a key of exactly 32 bytes is accepted.
                    if (key != null && key.Length == 32)
                    {
                        ViewModel.BPrivateKey = key;
                        // The stored path is made relative again by removing the base-directory
                        // prefix.
                        ViewModel.PrivateKeyPath = path.Replace(App.BaseDirectory, "");
                        Uc_OnShowLog(UcDUT.isChinese ? "密钥文件加载成功！" : "Key file loaded successfully!");
                        return true;
                    }
                }
            }

            // Any failure clears the key and the path but still returns true; the outcome shows in
            // BPrivateKey and the log message.
            ViewModel.BPrivateKey = null;
            ViewModel.PrivateKeyPath = null;
            Uc_OnShowLog(UcDUT.isChinese ? "密钥文件加载失败！" : "Key file loading failed!");
            return true;
        }
        else
        {
            ViewModel.PrivateKeyPath = null;
            ViewModel.BPrivateKey = null;
            return true;
        }
    }

    /// <summary>
    /// 打开选中的文件
    /// </summary>
    // <returns>文件读取成功与否</returns>
    private string OpenFile(bool isShowMsg = false)
    {
        string result = string.Empty;
        // The list is cleared first, so afterwards it holds only the files loaded by this call.
        // With no files configured it stays empty, which is reported below.
        UcDUT.lsFileDetail.Clear();

        GC.Collect();
        // fileCheck records which file types loaded, with their index and, for NOR/CFG/USER, their
        // address.
        FileCheck fileCheck = new();

        for (int i = 0; i < ViewModel.DownloadFiles.Count; i++)
        {
            // Unselected entries are skipped and left unchanged.
            if (!ViewModel.DownloadFiles[i].IsSelected) continue;

            string path = ViewModel.DownloadFiles[i].Path;

            // A relative path is resolved against App.BaseDirectory for reading only.
            if (!string.IsNullOrEmpty(path) && string.IsNullOrEmpty(Path.GetPathRoot(path)))
            {
                path = App.BaseDirectory + path;
            }

            // A missing file is deselected and its path cleared, so later calls skip it.
            if (string.IsNullOrEmpty(path) || !File.Exists(path))
            {
                ViewModel.DownloadFiles[i].Path = string.Empty;
                ViewModel.DownloadFiles[i].IsSelected = false;
                continue;
            }

            byte[]? file = null;
            uint fileSize = 0;
            string strInfo = string.Empty;

            file = FirmwareFile.ReadFile(path, ref fileSize, ref strInfo);

            // A result of null, or of length 0 or 1, counts as a failed load.
            if (file != null && file.Length > 1)
            {
                // The entry keeps the path as configured, which may be relative, not the resolved
                // one.
                UcDUT.lsFileDetail.Add(new FileDetail() { Path = ViewModel.DownloadFiles[i].Path ?? string.Empty, Length = file.Length, IsSelected = ViewModel.DownloadFiles[i].IsSelected, Address = ViewModel.DownloadFiles[i].Address, Type = ViewModel.DownloadFiles[i].Type });

                string msg = UcDUT.isChinese ? $"加载{ViewModel.DownloadFiles[i].Name}文件成功。len:{file.Length}" : $"Successfully loaded {ViewModel.DownloadFiles[i].Name} file.len:{file.Length}";
                Uc_OnShowLog(msg);


                // If two loaded entries share a type, the later one's index and address are kept.
                switch (ViewModel.DownloadFiles[i].Type)
                {
                    case FileDetailType.MBR: { fileCheck.MBR.Flag = true; fileCheck.MBR.Index = i; break; }
                    case FileDetailType.APP: { fileCheck.APP.Flag = true; fileCheck.APP.Index = i; break; }
                    case FileDetailType.NOR: { fileCheck.NOR.Flag = true; fileCheck.NOR.Index = i; fileCheck.NOR.Address = ViewModel.DownloadFiles[i].Address; break; }
                    case FileDetailType.CFG: { fileCheck.CFG.Flag = true; fileCheck.CFG.Index = i; fileCheck.CFG.Address = ViewModel.DownloadFiles[i].Address; break; }
                    case FileDetailType.USER: { fileCheck.USER.Flag = true; fileCheck.USER.Index = i; fileCheck.USER.Address = ViewModel.DownloadFiles[i].Address; break; }
                }
            }
            else
            {
                ViewModel.DownloadFiles[i].Path = string.Empty;
                ViewModel.DownloadFiles[i].IsSelected = false;
                ViewModel.DownloadFiles[i].Size = string.Empty;
                ViewModel.DownloadFiles[i].Length = 0;

                string msg = UcDUT.isChinese ? "加载" + ViewModel.DownloadFiles[i].Name + "文件失败。" : "Failed to load " + ViewModel.DownloadFiles[i].Name + " file.";
                Uc_OnShowLog(msg);
            }
        }

        // Rules are checked in order and only the first broken one is reported: APP needs MBR, and
        // CFG, USER and NOR need a nonzero address.
        if (UcDUT.lsFileDetail.Count == 0)
        {
            result = UcDUT.isChinese ? "请选择待烧录文件！" : "Please select files to be downloaded!";
        }
        else
        {
            if (!fileCheck.MBR.Flag && fileCheck.APP.Flag)
            {
                result = UcDUT.isChinese ? "App需要与MBR同时烧录！" : "App needs to be downloaded together with MBR!";
            }
            else if (fileCheck.CFG.Flag && fileCheck.CFG.Address == 0)
            {
                result = UcDUT.isChinese ? "CFG烧录地址不能为0！" : "CFG download address cannot be 0!";
            }
            else if (fileCheck.USER.Flag && fileCheck.USER.Address == 0)
            {
                result = UcDUT.isChinese ? "USER烧录地址不能为0！" : "USER download address cannot be 0!";
            }
            else if (fileCheck.NOR.Flag && fileCheck.NOR.Address == 0)
            {
                result = UcDUT.isChinese ? "NOR Flash烧录地址不能为0！" : "NOR Flashdownload address cannot be 0!";
            }
        }

        // The message box is not awaited, so the message is returned at once while the box stays
        // open.
        if (result != string.Empty & isShowMsg)
            MessageBoxManager.GetMessageBoxStandard(
                UcDUT.isChinese ? "操作提示" : "Operation prompt", result,
                ButtonEnum.Ok, MsBox.Avalonia.Enums.Icon.None, windowStartupLocation: WindowStartupLocation.CenterScreen).ShowAsync();

        // An empty string means all selected files loaded and passed the type checks.
        return result;
    }
    #endregion =>其他
    #endregion === 业务相关方法 ===
}
