using System.Security.Cryptography;
using Ava6627DFU.Models;
using ChipStub;
using Xunit;

namespace Ava6627DFU.Tests;

/// <summary>
/// DUTChip's frame rules, and the program's own WorkOnBoards against the stand-in chip.
/// </summary>
public class ChipTests
{
    // A reply as the chip sends it: 0x10 0x02 cmd status len(2) crc(2) payload, 0x10 doubled.
    static byte[] Reply(FRAME_CMD cmd, ERROR status, byte[] payload, bool badCrc = false)
    {
        var f = new byte[8 + payload.Length];
        f[0] = 0x10; f[1] = 0x02; f[2] = (byte)cmd; f[3] = (byte)status; f[4] = (byte)payload.Length;
        payload.CopyTo(f, 8);
        ushort crc = (ushort)(WorkOnBoards.CRC16_CCITT(f) ^ (badCrc ? 1 : 0));
        f[6] = (byte)crc; f[7] = (byte)(crc >> 8);
        return f.Take(1).Concat(f.Skip(1).SelectMany(b => b == 0x10 ? new byte[] { b, b } : new[] { b })).ToArray();
    }

    [Fact]
    public void FramesDoubleTheEscapeByteAndCarryStatusAndCheck()
    {
        var chip = new DUTChip();
        byte[] cmd = chip.Write(0x00410010, 2, new byte[] { 0x10, 0x10 });
        Assert.Equal(new byte[] { 0x10, 0x02, (byte)FRAME_CMD.WRITE, 0 }, cmd[..4]);
        // Header 8 + address 4 + length 4 + data 2, with each 0x10 after the start sent twice.
        Assert.Equal(WorkOnBoards.REVSTA.OK, WorkOnBoards.CheckRevData(cmd, 18));
        Assert.True(cmd.Length >= 18 + 2);

        Assert.True(chip.Init_Check(Reply(FRAME_CMD.INIT, ERROR.OK, BitConverter.GetBytes(0x10101013u)), out uint id));
        Assert.Equal(0x10101013u, id);
        Assert.Equal(0, chip.errCode);

        Assert.False(chip.Lock_Check(Reply(FRAME_CMD.LOCK, ERROR.STATUS, Array.Empty<byte>())));
        Assert.Equal((int)DfuErrs.PERMISSION_DENIED, chip.errCode);
        Assert.False(chip.Init_Check(Reply(FRAME_CMD.INIT, ERROR.OK, new byte[4], badCrc: true), out _));
        Assert.Equal((int)ERROR.UNSPECIFIC, chip.errCode);
        Assert.False(chip.Reboot_Check(Reply(FRAME_CMD.LOCK, ERROR.OK, Array.Empty<byte>())));
    }

    static (Chip, WorkOnBoards) Open(string name, bool locked = false, bool needRoot = false)
    {
        string link = $"/tmp/ttyUSB-{name}-{Environment.ProcessId}";
        var chip = Chip.Start(link, locked, needRoot);
        var board = new WorkOnBoards();
        Assert.True(board.Open(link, 115200));
        return (chip, board);
    }

    static string HexFile(uint address, byte[] data)
    {
        var lines = new List<byte[]> { new byte[] { 2, 0, 0, 4, (byte)(address >> 24), (byte)(address >> 16) } };
        for (int i = 0; i < data.Length; i += 16)
        {
            int a = (int)(address & 0xFFFF) + i, n = Math.Min(16, data.Length - i);
            lines.Add(new byte[] { (byte)n, (byte)(a >> 8), (byte)a, 0 }.Concat(data.Skip(i).Take(n)).ToArray());
        }
        lines.Add(new byte[] { 0, 0, 0, 1 });
        string path = Path.GetTempFileName() + ".hex";
        File.WriteAllLines(path, lines.Select(l => ":" + Convert.ToHexString(l.Append((byte)-l.Sum(b => b)).ToArray())));
        return path;
    }

    [Fact]
    public void WorkOnBoardsWritesReadsAndVerifiesOnTheStandIn()
    {
        var (chip, board) = Open("mem");
        using var stub = chip;
        try
        {
            Assert.True(board.GetInfo());
            Assert.Equal(0x13u, board.deviceInfo.FlashID);
            Assert.Equal(512 * 1024, board.FlashSize);

            Assert.True(board.SetBaudrate(2000000));
            Assert.Equal(2000000, chip.Baudrate);
            Assert.True(board.GetInfo());

            Assert.True(board.Init(new byte[] { 0, 0, 0, 0, 0, 0 }, out uint flashId));
            Assert.Equal(0x13u, flashId);

            byte[] bin = RandomNumberGenerator.GetBytes(10000);
            bin[5] = bin[6] = 0x10;
            string binPath = Path.GetTempFileName() + ".bin";
            File.WriteAllBytes(binPath, bin);
            chip.Poke(0x00412FF0, new byte[16]);
            Assert.True(board.WriteFile(binPath, 0x00410000u, out string msg), msg);
            Assert.All(chip.Peek(0x00412FF0, 16), b => Assert.Equal(0xFF, b));
            Assert.True(board.Read(0x00410000, bin.Length, out byte[] back));
            Assert.Equal(bin, back);

            // An APP .hex whose records start at 0x404000 lands there, not a segment offset later.
            byte[] app = RandomNumberGenerator.GetBytes(300);
            Assert.True(board.WriteFile(HexFile(0x00404000, app), 0x00404000u, out msg), msg);
            Assert.True(board.Read(0x00404000, app.Length, out back));
            Assert.Equal(app, back);

            Assert.False(board.Read(0x00480000 - 16, 32, out _));
            Assert.Equal((int)ERROR.OUT_OF_RANGE, board.errCode);

            byte[] frame = board.chip.Write(0x00410000, 4, new byte[] { 1, 2, 3, 4 });
            frame[^1] ^= 0xFF;
            Assert.True(board.SPort_TxRx(frame, out byte[] reply, 8 + 4));
            Assert.False(board.chip.Write_Check(reply, out _));
            Assert.Equal((int)ERROR.FAIL, board.chip.errCode);
            Assert.Equal(bin[..4], chip.Peek(0x00410000, 4));
        }
        finally { board.Close(); }
    }

    [Fact]
    public void LockAndRootChangeWhatTheChipReports()
    {
        var (locked, board) = Open("lock", locked: true);
        using (locked)
        {
            Assert.False(board.AuthResponse(new byte[64], new byte[64]));
            Assert.Equal((int)DfuErrs.PERMISSION_DENIED, board.errCode);
            Assert.True(board.Lock(false));
            Assert.True(board.GetInfo());
            Assert.Equal(0u, board.deviceInfo.Feature);
            Assert.True(board.Lock(true));
            Assert.True(board.GetInfo());
            Assert.Equal(1u, board.deviceInfo.Feature);
            board.Close();
        }

        var (rooted, board2) = Open("root", needRoot: true);
        using (rooted)
        {
            Assert.False(board2.AuthResponse(new byte[64], new byte[64]));
            Assert.Equal((int)DfuErrs.SIG_CHECK_FAIL, board2.errCode);

            byte[] key = RandomNumberGenerator.GetBytes(32);
            byte[] hash = board2.GetHash(board2.GetPublickey(key));
            Assert.True(board2.Write(0x4000201E, 32, hash));

            Assert.False(board2.GetRoot(RandomNumberGenerator.GetBytes(32)));
            Assert.Equal((int)DfuErrs.SIG_CHECK_FAIL, board2.errCode);
            Assert.True(board2.GetRoot(key));
            Assert.True(board2.GetInfo());
            Assert.Equal(1, board2.deviceInfo.RootStatus);
            board2.Close();
        }
    }
}
