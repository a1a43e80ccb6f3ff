/*
 * Builds and checks the control board's two frame formats. 0xFF frames carry a type, a two-byte
 * little-endian length, a channel and a status; 0xEE replies carry a type, a status, the length
 * and a channel. Each frame ends in a checksum byte: the low eight bits of the sum of all bytes
 * before it, which the generators append and ChkFrame verifies.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Ava6627DFU.Models;

[Serializable]
[DataContract]
public class CtrlBoard : ViewModeBase
{
    public enum FRAME_TYPE : byte
    {
        START = 0x80,
        RESET = 0x81,
        DOWNLOADINFO = 0x82
    }

    /// <summary>
    /// Type byte of the 0xEE reply that answers a START with its download result.
    /// </summary>
    public enum FRAME_RETURN_MASK : byte
    {
        DATA = FRAME_TYPE.START,
    }

    /// <summary>
    /// Type byte of the 0xFF report of a channel's download status.
    /// </summary>
    public enum FRAME_REPORT_STA : byte
    {
        DOWNLOAD = FRAME_TYPE.DOWNLOADINFO,
    }

    /// <summary>
    /// FRAME_STATUS is the status byte of 0xEE replies, where success is 0. FRAME_DOWNLOAD_STATUS
    /// below is the status byte of outgoing 0xFF frames, where success is 1.
    /// </summary>
    public enum FRAME_STATUS: byte
    {
        SUCCESS = 0x00,
        FAIL = 0x01,
    }

    public enum FRAME_DOWNLOAD_STATUS: byte
    {
        SUCCESS = 0x01,
        FAIL = 0x02,
        BUSY = 0x03,
    }

    public byte[] GenFrameReturnData(FRAME_TYPE type, FRAME_STATUS status, byte channel)
    {
        // 238 +  SerCode  +  status  +  len  +  channelNo
        // 1 byte  1 byte    1 byte    2 byte   1 byte
        List<byte> buff = new List<byte>();
        buff.Add(0xEE);
        buff.Add((byte)type);
        buff.Add((byte)status);
        buff.AddRange([0x01, 0x00]); // len
        buff.Add(channel);

        // For START, SUCCESS and channel 1, the bytes EE 80 00 01 00 01 sum to 368, so the
        // checksum is 0x70.
        int sum = 0;
        foreach (byte item in buff)
            sum += item;

        if (sum == 0) return null;
        buff.Add((byte)sum);
        return buff.ToArray();
    }

    public byte[] GenFrameSendData(FRAME_TYPE type, byte channel, FRAME_DOWNLOAD_STATUS status)
    {
        // 255 + SerCode + len + channelNo + status
        // 1 byte  1 byte    2 byte   1 byte    1 byte
        List<byte> buff = new List<byte>();
        buff.Add(0xFF);
        buff.Add((byte)type);
        // The length field is 2 here. The six-byte 0xFF frames that ChkFrame accepts carry no
        // status byte and a length field of 1.
        buff.AddRange([0x02, 0x00]); // len
        buff.Add(channel);
        buff.Add((byte)status);

        int sum = 0;
        foreach (byte item in buff)
            sum += item;

        if (sum == 0) return null;
        buff.Add((byte)sum);
        return buff.ToArray();
    }

    /// <summary>
    /// Returns 0 when the frame is valid, 1 for a null or short buffer, 2 for a checksum mismatch,
    /// 3 for a length wrong for the marker, 4 when the little-endian length field is not 1, and
    /// 0xFF for an unknown marker. For 0xFF frames, status stays at the preset SUCCESS.
    /// </summary>
    public int ChkFrame(byte[] buff, 
        out FRAME_TYPE type, out byte channel, out FRAME_STATUS status)
    {
        int retCode = 0;
        type = FRAME_TYPE.START;
        channel = 0;
        status = FRAME_STATUS.SUCCESS;

        if (buff == null || buff.Length < 6)
        {
            retCode = 1;
            return retCode;
        }

        // Checksum:SER,LEN,DATA
        int sum = 0;
        int len = buff.Length;
        for (int i = 0; i < len - 1; i++)
        {
            sum += buff[i];
        }
        // The checksum is tested before the marker, so a bad checksum reports 2 even when the
        // marker is unknown.
        if ((byte)sum != buff[len - 1])
        {
            retCode = 2;
            return retCode;
        }

        if (buff[0] == 0xFF)
        {
            if (len != 6)
            {
                retCode = 3;
                return retCode;
            }
            // The type byte is cast as it is, without checking it against the enum members.
            type = (FRAME_TYPE)buff[1];
            if (1 != buff[2] + buff[3] * 0x100)
            {
                retCode = 4;
                return retCode;
            }
            channel = buff[4];
        }
        else if (buff[0] == 0xEE)
        {
            if (len != 7)
            {
                retCode = 3;
                return retCode;
            }
            type = (FRAME_TYPE)buff[1];
            status = (FRAME_STATUS)buff[2];
            if (1 != buff[3] + buff[4] * 0x100)
            {
                retCode = 4;
                return retCode;
            }
            channel = buff[5];
        }
        else
        {
            retCode = 0xFF;
            return retCode;
        }

        return retCode;
    }
}
