/*
 * Connects to one HID device with 65-byte reports through HidSharp and moves control-board frames
 * both ways through two queues. ReturnData and the frame Send overload build a frame with
 * CtrlBoard, place it after a zero leading byte in a report-sized buffer, and enqueue it;
 * Rec_Received enqueues each input report it reads. Two 1 ms timers, started in the constructor,
 * each take at most one buffer per tick. One writes the buffer to the device. The other checks it
 * with CheckRecvData, which records the download status or raises OnFromHidCmd. Nothing is written
 * or parsed until Connect succeeds.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;

using HidSharp;
using HidSharp.Reports.Input;

using static Ava6627DFU.Models.CtrlBoard;

namespace Ava6627DFU.Models;

public class USBHID
{
    public HidDevice? hidDevice;
    public HidStream? hidStream;
    public HidDeviceInputReceiver? hidRecv;
    public delegate void ConnectChanged(bool status);
    public event ConnectChanged? OnConnectChanged;
    public delegate void ShowLog(string info);
    public event ShowLog? OnShowLog;
    public delegate void FromHidCmd(FRAME_TYPE type, byte Channel);
    public event FromHidCmd? OnFromHidCmd;

    /// <summary>
    /// Type, channel and status of the last frame that passed ChkFrame. Each valid frame overwrites
    /// type and channel, but status only on DOWNLOADINFO frames.
    /// </summary>
    public FRAME_TYPE currType;
    public FRAME_STATUS currStatus;
    public byte currChannel;
    public CtrlBoard ctrlBoard = new CtrlBoard();
    public Queue<byte[]> queueSend = new Queue<byte[]>();
    public Queue<byte[]> queueRecv = new Queue<byte[]>();
    System.Timers.Timer timerSend = new System.Timers.Timer(1);
    System.Timers.Timer timerRecv = new System.Timers.Timer(1);
    public USBHID()
    {
        timerSend.Elapsed += TimerSend_Elapsed;
        timerRecv.Elapsed += TimerRecv_Elapsed;
        timerSend.Start();
        timerRecv.Start();
    }

    ~USBHID()
    {
        timerSend.Stop();
        timerRecv.Stop();
    }
    private void TimerSend_Elapsed(object? sender, System.Timers.ElapsedEventArgs e)
    {
        if (hidDevice != null && hidStream != null)
        {
            // Elapsed runs on thread-pool threads and can overlap, so the unlocked count test only
            // skips empty ticks cheaply. The count is checked again under the lock before
            // dequeuing.
            if (queueSend.Count > 0)
            {
                lock (queueSend)
                {
                    if (queueSend.Count > 0)
                        Send(queueSend.Dequeue());
                }
            }
        }
    }
    private void TimerRecv_Elapsed(object? sender, System.Timers.ElapsedEventArgs e)
    {
        if (hidDevice != null && hidRecv != null)
        {
            // Parsing happens inside the lock, so Rec_Received waits to enqueue while a frame is
            // being checked.
            if (queueRecv.Count > 0)
            {
                lock (queueRecv)
                {
                    if (queueRecv.Count > 0)
                        CheckRecvData(queueRecv.Dequeue());
                }
            }
        }
    }

    public void Connect(int vid, int pid)
    {
        if (hidDevice != null || hidStream != null) return; // 已经存在设备连接中
        try
        {
            IEnumerable<HidDevice> devices = DeviceList.Local.GetHidDevices(vid, pid);
            foreach (HidDevice device in devices)
            {
                // Only a device with 65-byte reports in both directions is accepted, which matches
                // the length CheckRecvData requires.
                if (device.GetMaxOutputReportLength() == 65 &&
                        device.GetMaxInputReportLength() == 65 &&
                        device.TryOpen(out hidStream))
                {
                    hidDevice = device;
                    Log($"设备连接成功！Vid:0x{vid:X4}, Pid:0x{pid:X4}");
                    hidStream.ReadTimeout = 1000;
                    hidRecv = new HidDeviceInputReceiver(hidDevice.GetReportDescriptor());
                    hidRecv.Received += Rec_Received;
                    hidRecv.Start(hidStream);
                    OnConnectChanged?.Invoke(true);
                    break;
                }
            }

            // This test also runs after a match, so failure is logged only when no device passed
            // the checks. An exception is only logged and raises no OnConnectChanged.
            if (hidStream == null || hidDevice == null)
            {
                Log($"设备连接失败！Vid:0x{vid:X4}, Pid:0x{pid:X4}");
                OnConnectChanged?.Invoke(false);
            }
        }
        catch (Exception ex)
        {
            Log("Exception: " + ex.Message);
        }
    }

    public void DisConnect(int vid, int pid)
    {
        // vid and pid are used only in the log message. Clearing the references turns timer ticks
        // and Rec_Received into no-ops. Queued buffers are kept and are handled after a later
        // Connect.
        if (hidDevice != null || hidStream != null)
        {
            hidStream?.Close();
            hidStream?.Dispose();
            hidDevice = null;
            hidStream = null;
            hidRecv = null;
            Log($"USB HID设备断开！Vid:0x{vid:X4}, Pid:0x{pid:X4}");
            OnConnectChanged?.Invoke(false);
        }
    }

    public void Send(byte[] data)
    {
        try
        {
            // data must already be a whole output report, including its leading byte. Failures are
            // written only to the debug output.
            if (hidStream != null && hidDevice != null && data != null)
            {
                hidStream.Write(data);
                Debug.WriteLine(">>" + BitConverter.ToString(data).Replace('-',' '));
            }
        }
        catch (Exception ex)
        { 
            Debug.WriteLine("HID:" + ex.Message);
        }
    }

    public void ReturnData(FRAME_TYPE type, FRAME_STATUS status, byte channel)
    {
        if (hidDevice == null || hidStream == null)
            return;

        byte[] data = ctrlBoard.GenFrameReturnData(type, status, channel);
        if (data == null) 
        {
            Log("生成返回数据错误！");
            return;
        }

        // Index 0 of the report stays 0, and the frame fills from index 1. For example, a
        // seven-byte reply occupies indexes 1 to 7 of a 65-byte report, with zeros after it.
        // CheckRecvData reads incoming reports with the same offset.
        byte[] send = new byte[hidDevice.GetMaxOutputReportLength()];
        Array.Copy(data, 0, send, 1, data.Length);

        if (hidStream != null && hidDevice != null)
        {
            lock (queueSend)
            {
                // The report is only enqueued here. The send timer writes it on a later tick, so
                // the debug lines below come before the actual write.
                queueSend.Enqueue(send);
            }
            Debug.WriteLine(">>" + BitConverter.ToString(send).Replace('-', ' '));
            Debug.WriteLine($"返回{type}, 通道{channel}响应数据...");
        }
    }

    public void Send(FRAME_TYPE type, byte channel, FRAME_DOWNLOAD_STATUS status)
    {
        if (hidDevice == null || hidStream == null)
            return;

        byte[] data = ctrlBoard.GenFrameSendData(type, channel, status);
        if (data == null)
        {
            Log("生成发送数据错误！");
            return;
        }

        byte[] send = new byte[hidDevice.GetMaxOutputReportLength()];
        Array.Copy(data, 0, send, 1, data.Length);

        if (hidStream != null && hidDevice != null)
        {
            lock (queueSend)
            {
                queueSend.Enqueue(send);
            }
            Debug.WriteLine(">>" + BitConverter.ToString(send).Replace('-', ' '));
            Debug.WriteLine($"发送通道{channel}烧录状态...");
        }
    }

    public void Rec_Received(object? sender, EventArgs e)
    {
        if (hidDevice == null || hidRecv == null) return;

        byte[] buff = new byte[hidDevice.GetMaxInputReportLength()];
        if (hidRecv.TryRead(buff, 0, out _))
        {
            lock (queueRecv)
            {
                queueRecv.Enqueue(buff);
            }
            Debug.WriteLine("<< " + BitConverter.ToString(buff).Replace('-', ' '));
        }
    }
    private void CheckRecvData(byte[] buff)
    {
        string info = string.Empty;

        // Reports must be 65 bytes, the size Connect requires. The frame starts after the leading
        // byte at index 0 and is six bytes for 0xFF and seven for 0xEE.
        if (buff.Length != 65)
        {
            info = $"返回数据长度错误! len:{buff.Length}";
            Debug.WriteLine(info);
            return;
        }

        byte[]? data = null;
        if (buff[1] == 0xFF)
            data = buff.Skip(1).Take(6).ToArray();
        else if (buff[1] == 0xEE)
            data = buff.Skip(1).Take(7).ToArray();

        if (data == null)
        {
            info = "标识符错误! data:" + BitConverter.ToString(buff).Replace('-', ' ');
            Debug.WriteLine(info);
            return;
        }

        // For example, the report 00 FF 80 01 00 03 83 gives the frame FF 80 01 00 03 83. Its
        // first five bytes sum to 387, whose low byte 0x83 matches the last byte, so the frame
        // passes as START on channel 3 and raises OnFromHidCmd.
        int retCode = ctrlBoard.ChkFrame(data, out FRAME_TYPE type, out byte channel, out FRAME_STATUS status);
        if (retCode != 0)
        {
            info = $"校验错误 errCode = {retCode}";
            Debug.WriteLine(info);
            return;
        }

        currType = type;
        currChannel = channel;

        // DOWNLOADINFO frames only record their status, which for 0xFF frames stays at the SUCCESS
        // that ChkFrame preset. Other types go to OnFromHidCmd, raised on the timer thread.
        if (currType == FRAME_TYPE.DOWNLOADINFO)
        {
            currStatus = status;
            info = $"CmdType:{currType}, Channel:{currChannel}, Status:{currStatus}";
        }
        else
        {
            info = $"CmdType:{currType}, Channel:{currChannel}";
            OnFromHidCmd?.Invoke(currType, currChannel);
        }

        Debug.WriteLine(info);
    }

    public void Log(string info)
    {
        // Empty messages are dropped. Others go to the debug output and to OnShowLog subscribers.
        if (info != string.Empty)
        {
            Debug.WriteLine(info);
            OnShowLog?.Invoke(info);
        }
    }
}
