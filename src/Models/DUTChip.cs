using System;
using System.Collections.Generic;
using System.Linq;

namespace Ava6627DFU.Models;

/// <summary>
/// Builds the command frames for the chip and checks its replies. One format both ways:
///   0x10 0x02 | cmd (FRAME_CMD) | status (ERROR, 0 in a command) | payload length (2 bytes)
///   | CRC16_CCITT (2 bytes) | payload
/// Numbers are little-endian. The CRC covers the whole frame with its own two bytes taken as 0.
/// The leading 0x10 marks a frame's start; every later 0x10 byte is sent twice (CheckRecvData
/// counts such a pair once). A reply carries its payload only with status OK.
/// Command payloads: SET_BAUDRATE rate(4); INIT flag (0 internal, 1 external flash) and its
/// settings; ERASE type(1) address(4) size(4); READ address(4) length(4); WRITE address(4)
/// length(4) data; VERIFY type(1) address(4) length(4); REBOOT address(4); AUTH_RESPONSE
/// signature(64) public key(64); LOCK 1 or 0; the rest none.
/// Reply payloads: GET_INFO the DeviceInfo fields in order (4 bytes, then 3 words); INIT the
/// flash ID; READ the data; WRITE the block status (3: the block is in flash); VERIFY the CRC32
/// or SHA-256 of the range; AUTH_CHALLENGE 32 random bytes; the rest none.
/// errCode is the reply's status, or UNSPECIFIC when the reply itself does not check out.
/// </summary>
public class DUTChip
{
    public int errCode;

    /// <summary>
    /// The default CFG image: the whole 12 KiB CFG region blank.
    /// </summary>
    public byte[] cfg_data_buff = Enumerable.Repeat((byte)0xFF, 12 * 1024).ToArray();

    private static byte[] Frame(FRAME_CMD cmd, params byte[][] parts)
    {
        List<byte> f = new List<byte> { 0x10, 0x02, (byte)cmd, 0, 0, 0, 0, 0 };
        foreach (var p in parts) f.AddRange(p);
        byte[] frame = f.ToArray();
        BitConverter.TryWriteBytes(frame.AsSpan(4), (ushort)(frame.Length - 8));
        BitConverter.TryWriteBytes(frame.AsSpan(6), WorkOnBoards.CRC16_CCITT(frame));

        List<byte> tx = new List<byte> { frame[0] };
        for (int i = 1; i < frame.Length; i++)
        {
            tx.Add(frame[i]);
            if (frame[i] == 0x10) tx.Add(0x10);
        }
        return tx.ToArray();
    }

    /// <summary>
    /// Collapses the doubled 0x10 bytes as CheckRecvData counts them, then checks start, command,
    /// length and CRC. Returns the payload only when the status is OK and, for len 0 or more, the
    /// payload has that length.
    /// </summary>
    private bool Check(byte[] buf, FRAME_CMD cmd, int len, out byte[] payload)
    {
        payload = null;
        errCode = (int)ERROR.UNSPECIFIC;
        if (buf == null) return false;

        List<byte> ls = new List<byte>();
        bool isCheck = false;
        foreach (var bt in buf)
        {
            if (bt == 0x10 && isCheck) { isCheck = false; continue; }
            isCheck = bt == 0x10;
            ls.Add(bt);
        }
        byte[] f = ls.ToArray();

        if (f.Length < 8 || f[0] != 0x10 || f[1] != 0x02 || f[2] != (byte)cmd) return false;
        if (BitConverter.ToUInt16(f, 4) != f.Length - 8) return false;
        ushort crc = BitConverter.ToUInt16(f, 6);
        f[6] = f[7] = 0;
        if (WorkOnBoards.CRC16_CCITT(f) != crc) return false;

        errCode = f[3];
        if (errCode != (int)ERROR.OK) return false;
        if (len >= 0 && f.Length - 8 != len)
        {
            errCode = (int)ERROR.UNSPECIFIC;
            return false;
        }
        payload = f[8..];
        return true;
    }

    private static byte[] U32(uint v) => BitConverter.GetBytes(v);

    public byte[] GetInfo() => Frame(FRAME_CMD.GET_INFO);

    /// <summary>
    /// info is an empty DeviceInfo when the reply fails.
    /// </summary>
    public bool GetInfo_Check(byte[] buf, out DeviceInfo info)
    {
        info = new DeviceInfo();
        if (!Check(buf, FRAME_CMD.GET_INFO, 16, out byte[] p)) return false;
        info.InfoVer = p[0];
        info.RomVer = p[1];
        info.RootStatus = p[2];
        info.SwdStatus = p[3];
        info.DevVer = BitConverter.ToUInt32(p, 4);
        info.FlashID = BitConverter.ToUInt32(p, 8);
        info.Feature = BitConverter.ToUInt32(p, 12);
        return true;
    }

    public byte[] Baudrate(int baudrate) => Frame(FRAME_CMD.SET_BAUDRATE, U32((uint)baudrate));
    public bool Baudrate_Check(byte[] buf) => Check(buf, FRAME_CMD.SET_BAUDRATE, 0, out _);

    public byte[] Init(bool isInitExflash) => Frame(FRAME_CMD.INIT, new byte[] { (byte)(isInitExflash ? 1 : 0) });
    public byte[] Init(byte[] data) => Frame(FRAME_CMD.INIT, data);

    public bool Init_Check(byte[] buf, out uint flashID)
    {
        flashID = 0;
        if (!Check(buf, FRAME_CMD.INIT, 4, out byte[] p)) return false;
        flashID = BitConverter.ToUInt32(p, 0);
        return true;
    }

    public byte[] EraseFlash(ERASE_TYPE type, uint addr, uint size) => Frame(FRAME_CMD.ERASE, new byte[] { (byte)type }, U32(addr), U32(size));
    public bool EraseFlash_Check(byte[] buf) => Check(buf, FRAME_CMD.ERASE, 0, out _);

    public byte[] Read(uint addr, int len) => Frame(FRAME_CMD.READ, U32(addr), U32((uint)len));
    public bool Read_Check(byte[] buf, out byte[] data) => Check(buf, FRAME_CMD.READ, -1, out data);

    /// <summary>
    /// data may be null for the empty write that asks for the block status.
    /// </summary>
    public byte[] Write(uint addr, int len, byte[] data) => Frame(FRAME_CMD.WRITE, U32(addr), U32((uint)len), data ?? new byte[0]);

    public bool Write_Check(byte[] buf, out int blockStatus)
    {
        blockStatus = 0;
        if (!Check(buf, FRAME_CMD.WRITE, 4, out byte[] p)) return false;
        blockStatus = BitConverter.ToInt32(p, 0);
        return true;
    }

    public byte[] Verify(VERIFY_TYPE type, uint addr, int len) => Frame(FRAME_CMD.VERIFY, new byte[] { (byte)type }, U32(addr), U32((uint)len));
    public bool Verify_Check(byte[] buf, out byte[] digest) => Check(buf, FRAME_CMD.VERIFY, -1, out digest);

    public byte[] Reboot(uint addr) => Frame(FRAME_CMD.REBOOT, U32(addr));
    public bool Reboot_Check(byte[] buf) => Check(buf, FRAME_CMD.REBOOT, 0, out _);

    public byte[] AuthChallenge() => Frame(FRAME_CMD.AUTH_CHALLENGE);
    public bool AuthChallenge_Check(byte[] buf, out byte[] data) => Check(buf, FRAME_CMD.AUTH_CHALLENGE, 32, out data);

    public byte[] AuthResponse(byte[] signature, byte[] publickey) => Frame(FRAME_CMD.AUTH_RESPONSE, signature, publickey);
    public bool AuthResponse_Check(byte[] buf) => Check(buf, FRAME_CMD.AUTH_RESPONSE, 0, out _);

    public byte[] Lock(bool isLock) => Frame(FRAME_CMD.LOCK, new byte[] { (byte)(isLock ? 1 : 0) });
    public bool Lock_Check(byte[] buf) => Check(buf, FRAME_CMD.LOCK, 0, out _);
}
