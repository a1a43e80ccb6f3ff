/*
 * Tracks one send/receive exchange for a single frame type and channel, keeping the raw buffers,
 * timestamps, hex logs and a display text. Update takes a buffer only if its marker, type and
 * channel match, then rebuilds Info, which ToString returns. A received buffer marks the exchange
 * done, and CBFrameList then starts a new entry for that pair.
 */
using System;
using System.Text;

namespace Ava6627DFU.Models;

public class CBFrameInfo : ViewModeBase
{
    /// <summary>
    /// Counter shared by every instance. Each exchange takes the next value on its first accepted
    /// buffer, so numbers run 1, 2, 3 in acceptance order.
    /// </summary>
    static int lastNumber = 0;
    private int _Number = 0;
    public int Number
    {
        get => _Number;
        set => SetValue(ref _Number, value);
    }
    private DateTime? _TimeSend = null;
    public DateTime? TimeSend
    {
        get => _TimeSend;
        set => SetValue(ref _TimeSend, value);
    }
    private string? _LogSend = null;
    public string? LogSend
    {
        get => _LogSend;
        set => SetValue(ref _LogSend, value);
    }
    private DateTime? _TimeRecv = null;
    public DateTime? TimeRecv
    {
        get => _TimeRecv;
        set => SetValue(ref _TimeRecv, value);
    }

    private string? _LogRecv = null;
    public string? LogRecv
    {
        get => _LogRecv;
        set => SetValue(ref _LogRecv, value);
    }

    public byte Channel, FrameType;

    private bool _IsDone = false;
    public bool IsDone
    {
        get => _IsDone;
        set => SetValue(ref _IsDone, value);
    }
    
    private string _Info = string.Empty;
    public string Info
    {
        get => _Info;
        set => SetValue(ref _Info, value);
    }

    private byte[]? Send, Recv;
    /// <summary>
    /// Both arguments are cast to byte, so a value above 255 keeps only its low byte; for example,
    /// 258 becomes 2.
    /// </summary>
    public CBFrameInfo(int type, int channel)
    {
        FrameType = (byte)type;
        Channel = (byte)channel;
    }

    public override string ToString()
    {
        return Info;
    }

    public bool Update(bool send, byte[] buff)
    {
        if (buff == null || buff.Length < 7) return false;

        // Offsets are one past the CtrlBoard frame layout, because index 0 is the leading report
        // byte. An 0xFF frame has its channel at 5, and an 0xEE reply has it at 6, after its
        // status byte.
        int ch = buff[1] == 0xFF ? buff[5] : buff[6];
        if (buff[1] != 0xFF && buff[1] != 0xEE) return false;
        if (buff[2] != FrameType) return false;
        if (ch != Channel) return false;

        if (Number == 0) Number = ++lastNumber;
        if (send)
        {
            Send = buff;
            TimeSend = DateTime.Now;
            LogSend = BitConverter.ToString(buff).Replace('-', ' ');
        }
        else
        {
            Recv = buff;
            TimeRecv = DateTime.Now;
            LogRecv = BitConverter.ToString(buff).Replace('-', ' ');
            IsDone = true;
        }

        // Info is rebuilt from both sides on every call. For example, it reads "[3] CH2 Tx:65,
        // Rx:0" and then a ">>" line after a 65-byte send.
        StringBuilder info = new StringBuilder();
        info.AppendLine($"[{Number}] CH{Channel} Tx:{Send?.Length ?? 0}, Rx:{Recv?.Length ?? 0}");
        if(TimeSend != null)
            info.AppendLine($" {TimeSend?.ToString("HH:mm:ss.fff")} >> {LogSend}");
        if (TimeRecv != null)
            info.AppendLine($" {TimeRecv?.ToString("HH:mm:ss.fff")} << {LogRecv}");
        Info = info.ToString();
        return true;
    }
}
