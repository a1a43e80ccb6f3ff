/*
 * Connects to a board over a serial port and readies it for flashing. Chip info is read at 115200,
 * or at the first rate in a fallback list that answers, before switching to the requested rate.
 * The error code of an authentication call picks the next step, which unlocks the chip or gains
 * root with the configured private key. Then every HOOK*.hex under the app directory is written
 * and the board rebooted to its address, and the internal flash is initialised. Progress goes
 * through Board_OnFlashProc and Log, and Log keeps a bounded list on the UI thread.
 */
using Avalonia.Controls;
using Avalonia.Threading;
using Ava6627DFU.Models;
using Ava6627DFU.ViewModels;
using System;
using System.IO;
using System.Threading.Tasks;

namespace Ava6627DFU;

public partial class UcDebug : UserControl
{
    /// <summary>
    /// Connects at 115200, falls back to scanning baudrateArray, then switches to the requested
    /// rate. Every failure sets msg and jumps to Finish, and reaching Finish with an empty msg is the only
    /// success path.
    /// </summary>
    public async Task ConnectInit(string portname, int baudrate)
    {
        Board.deviceInfo = new DeviceInfo();
        string msg = string.Empty;
        bool ok = false;
        // Tried in order only when the first GetInfo at 115200 fails, which is why 115200 is not
        // listed.
        int[] baudrateArray = [9600,38400, 57600, 128000, 256000, 460800, 921600, 1000000, 2000000, 3000000, 4000000];
        // MaxStep is the denominator of every RUN progress report, and CurStep counts the stages
        // reached so far.
        int MaxStep = 10;
        int CurStep = 0;

        Board.Open(portname, 115200);
        if (!Board.sPort.IsOpen)
        {
            msg = WorkOnBoards.isChinese ? "串口打开失败！" : "Serial port opening failed!！";
            goto Finish;
        }

        ok = Board.GetInfo();
        if (!ok)
        {
            // Each pass closes the previous port before reopening, and the first rate whose
            // GetInfo succeeds ends the loop. A failed open at any rate aborts at once instead of
            // trying the next one.
            foreach (var tempBaudrate in baudrateArray)
            {
                Board.Close();

                ok = Board.Open(portname, tempBaudrate);
                if (!Board.sPort.IsOpen)
                {
                    msg = WorkOnBoards.isChinese ? "串口打开失败！" : "Serial port opening failed!";
                    goto Finish;
                }

                ok = Board.GetInfo();
                if (ok)
                {
                    break;
                }
            }
        }

        // Reached with ok false only when every listed rate opened but none answered GetInfo.
        if (!ok)
        {
            msg = WorkOnBoards.isChinese ? "串口打开失败！" : "Serial port opening failed!";
            goto Finish;
        }
        
        CurStep++;
        // For example, a board that answered at 115200 with 921600 requested triggers SetBaudrate.
        // If the two are equal, this stage is skipped.
        if (baudrate != Board.sPort.BaudRate)
        {
            CurStep++;
            ok = Board.SetBaudrate(baudrate);
            if (ok)
            {
                msg = WorkOnBoards.isChinese ? "设置波特率成功！" : "Successfully set baud rate!";
            }
            else
            {
                msg = WorkOnBoards.isChinese ? "设置波特率失败！" : "Failed to set baud rate!";
            }
            Board_OnFlashProc(OPSTA.RUN, $"{msg} baud rate:{baudrate}", CurStep, MaxStep);
            Log($"{msg} baud rate:{baudrate}");
            if (!ok) goto Finish;
        }

        // Info is read again so that the link is confirmed at the rate now in use.
        ok = Board.GetInfo();
        if (ok)
        {
            msg = WorkOnBoards.isChinese ? "获取芯片信息成功！" : "Successfully obtained chip information!";
            msg+= $" InfoVer:{Board.deviceInfo.InfoVer}, RomVer:{Board.deviceInfo.RomVer}, RootStatus:{Board.deviceInfo.RootStatus}, " +
                $"SwdStatus:{Board.deviceInfo.SwdStatus}, DevVer:{Board.deviceInfo.DevVer:X8}, FlashId:{Board.deviceInfo.FlashID:X8}, Feature:{Board.deviceInfo.Feature}";
        }
        else
        {
            msg = WorkOnBoards.isChinese ? "获取芯片信息失败！" : "Failed to obtain chip information!";
        }
        Board_OnFlashProc(OPSTA.RUN, msg, CurStep, MaxStep);
        Log(msg);
        if (!ok) goto Finish;

        CurStep++;
        // A FlashID of zero ends with the message FlashID = 0x00000000!.
        if (Board.deviceInfo.FlashID == 0)
        {
            msg = "FlashID = 0x" + Board.deviceInfo.FlashID.ToString("X8") + "!";
            goto Finish;
        }

        //获取root权限
        CurStep++;
        // Only the errCode left by this call is used next, since ok is overwritten before it is
        // read. Any other code falls through to the hook stage unchanged.
        ok = Board.AuthResponse(new byte[64], new byte[64]);

        // Chip unlocking runs only for PERMISSION_DENIED with RootStatus 0. With a non-zero
        // RootStatus nothing is done here.
        if (Board.errCode == (int)DfuErrs.PERMISSION_DENIED)
        {
            if (Board.deviceInfo.RootStatus == 0)
            {
                CurStep++;
                // The async lambda makes Invoke return a Task, and awaiting it waits until
                // SwdClose has finished on the UI thread.
                await Dispatcher.UIThread.Invoke(async () =>
                {
                    ok = await Board.SwdClose();
                });
                if (!ok) goto Finish;

                ok = Board.Lock(false);//芯片门禁开
                if (ok)
                {
                    msg = WorkOnBoards.isChinese ? "解锁成功!" : "Unlocked successfully!";
                    Board_OnFlashProc(OPSTA.RUN, msg, CurStep, MaxStep);
                }
                else
                {
                    msg = WorkOnBoards.isChinese ? "解锁失败!" : "Unlock failed!";
                    Log(msg);
                    goto Finish;
                }
            }
        }
        else if (Board.errCode == (int)DfuErrs.SIG_CHECK_FAIL)
        {
            if (Board.deviceInfo.RootStatus == 0)
            {
                // A null key also fails here, because null?.Length is null and so differs from 32.
                if (ViewModel.BPrivateKey?.Length != 32)
                {
                    msg = WorkOnBoards.isChinese ? "密钥无效！" : "Invalid privateKey!";
                    Log(msg);
                    goto Finish;
                }
                ok = Board.GetRoot(ViewModel.BPrivateKey);
                if (ok)
                {
                    msg = WorkOnBoards.isChinese ? "获取root权限成功！" : "Signature verification successful!";
                    Board_OnFlashProc(OPSTA.RUN, msg, CurStep, MaxStep);
                }
                else
                {
                    msg = WorkOnBoards.isChinese ? "获取root权限失败！" : "Signature verification failed!";
                    Log(msg);
                    goto Finish;
                }
                // Info is re-read to see whether RootStatus changed. If it is still 0 after
                // GetRoot reported success, the connection fails.
                ok = Board.GetInfo();
                if (ok)
                {
                    msg = WorkOnBoards.isChinese ? "获取芯片信息成功！" : "Successfully obtained chip information!";
                    Board_OnFlashProc(OPSTA.RUN, msg, CurStep, MaxStep);
                }
                else
                {
                    msg = WorkOnBoards.isChinese ? "获取芯片信息失败！" : "Failed to obtain chip information!";
                    Log(msg);
                    goto Finish;
                }
                if (Board.deviceInfo.RootStatus == 0)
                {
                    msg = $"RootStatus = 0x{Board.deviceInfo.RootStatus}!";
                    Log(msg);
                    goto Finish;
                }
            }
        }

        // The search is recursive, and only names starting with HOOK in any letter case are used.
        // With no such file the loop does nothing.
        string[] hexFiles = Directory.GetFiles(App.BaseDirectory, "*.hex", SearchOption.AllDirectories);
        foreach (string file in hexFiles)
        {
            string name = Path.GetFileName(file);
            if (!name.ToUpper().StartsWith("HOOK"))
            {
                continue;
            }
            // WriteHexFile fills this through ref, and a result of 0 counts as a failed write even
            // if ok is true.
            UInt32 address=0;
            ok = Board.WriteHexFile(file, ref address, out msg);
            if (ok && address != 0x00)
            {
                Log(WorkOnBoards.isChinese ? "烧录hook成功！" : "Successfully burned hook!");
                ok = Board.Reboot(address);
                if (ok)
                {
                    msg = WorkOnBoards.isChinese ? $"Reboot成功！Address:0x{address:X8}" : $"Reboot successful! Address:0x{address:X8}";
                    Log(msg);
                    Board_OnFlashProc(OPSTA.RUN, msg, CurStep, MaxStep);
                }
                else
                {
                    msg = WorkOnBoards.isChinese ? $"Reboot失败！Address:0x{address:X8}" : $"Reboot failed! Address:0x{address:X8}";
                    Log(msg);
                    goto Finish;
                }
            }
            else
            {
                msg = WorkOnBoards.isChinese ? "烧录hook失败！" : "Failed to download hook!";
                Log(msg);
                goto Finish;
            }
        }
        // The flash configuration from the view model is turned into init parameters, and the
        // second output is discarded.
        ok = Board.Init(ModelFun.GetInitParam(false, ViewModel.FlashConfig), out _);//初始化内部FLASH
        if (ok)
        {
            msg = WorkOnBoards.isChinese ? "初始化内部Flash成功！" : "Initialize internal Flash successfully!";
        }
        else
        {
            msg = WorkOnBoards.isChinese ? $"初始化内部Flash失败！errCode:{Board.errCode}" : $"Failed to initialize internal Flash!errCode:{Board.errCode}";
            goto Finish;
        }
        CurStep++;
        // An empty msg tells Finish that every step succeeded.
        msg = string.Empty;

    // On success the FlashID is copied to the view model and progress is set to 100 of 100. On
    // failure the message is reported as FAIL and the port is closed.
    Finish:
        if (string.IsNullOrEmpty(msg))
        {
            ViewModel.FlashID = Board.deviceInfo.FlashID;
            msg = WorkOnBoards.isChinese ? "串口打开成功!" : "Serial port successfully opened!";
            Log(msg);
            Board_OnFlashProc(OPSTA.OK, msg, 100, 100);
            Dispatcher.UIThread.Invoke(() =>
            {
            });
        }
        else
        {
            Board_OnFlashProc(OPSTA.FAIL, msg, 100, 100);
            Log(WorkOnBoards.isChinese ? "串口打开失败!" : "Serial port opening failed!");
            Board.Close();
        }
    }

    public void Log(string msg)
    {
        // Runs on the UI thread because Logs is presumably bound to the view.
        Dispatcher.UIThread.Invoke(() =>
        {
            // The list is cleared once it holds 51 entries, before the new line is added, so it
            // never exceeds 51 entries.
            if (ViewModel.Logs.Count > 50)
                ViewModel.Logs.Clear();

            ViewModel.Logs.Add($"{DateTime.Now:HH:mm:ss fff}: {msg}");
            // Add has just run, so Count is at least 1 and LogLast always becomes the index of the
            // newest line.
            ViewModel.LogLast = ViewModel.Logs.Count == 0 ? 0 : ViewModel.Logs.Count - 1;
        });
    }

    public void Init()
    {
        // The key is read from the file only when the path option is enabled.
        if (ViewModel.IsUsePrivateKeyPath)
        {
            ReadKeyFile(ViewModel.PrivateKeyPath);
        }
    }
}
