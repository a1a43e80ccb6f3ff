/*
 * Checks DUTChip's command frames and reply checks byte by byte, then runs WorkOnBoards over a
 * serial link to a ChipStub Chip. The serial part covers info, init, binary and HEX writes,
 * read-back, the range refusal and a damaged frame. Reply builds chip-side frames with the same
 * CRC the program uses, so the check methods see well-formed, escaped input unless badCrc is set.
 */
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
        // The header is 8 bytes, and byte 5, the high length byte, stays 0, so payloads must be
        // under 256 bytes.
        var f = new byte[8 + payload.Length];
        f[0] = 0x10; f[1] = 0x02; f[2] = (byte)cmd; f[3] = (byte)status; f[4] = (byte)payload.Length;
        payload.CopyTo(f, 8);
        // The CRC is taken while bytes 6 and 7 are still zero, then stored low byte first; badCrc
        // flips its lowest bit.
        ushort crc = (ushort)(WorkOnBoards.CRC16_CCITT(f) ^ (badCrc ? 1 : 0));
        f[6] = (byte)crc; f[7] = (byte)(crc >> 8);
        // Only the first 0x10 stays single; every later 0x10, in the header, CRC or payload, is
        // sent twice.
        return f.Take(1).Concat(f.Skip(1).SelectMany(b => b == 0x10 ? new byte[] { b, b } : new[] { b })).ToArray();
    }

    [Fact]
    public void FramesDoubleTheEscapeByteAndCarryStatusAndCheck()
    {
        var chip = new DUTChip();
        byte[] cmd = chip.Write(0x00410010, 2, new byte[] { 0x10, 0x10 });
        Assert.Equal(new byte[] { 0x10, 0x02, (byte)FRAME_CMD.WRITE, 0 }, cmd[..4]);
        // Header 8 + address 4 + length 4 + data 2, with each 0x10 after the start sent twice.
        Assert.Equal(WorkOnBoards.REVSTA.OK, WorkOnBoards.CheckRecvData(cmd, 18));
        // The sent frame is longer than 18 because the address and both data bytes contain 0x10s,
        // which are doubled.
        Assert.True(cmd.Length >= 18 + 2);

        // The payload is made of 0x10 bytes and still comes back as the same id, so the doubled
        // bytes are undone when the reply is read.
        Assert.True(chip.Init_Check(Reply(FRAME_CMD.INIT, ERROR.OK, BitConverter.GetBytes(0x10101013u)), out uint id));
        Assert.Equal(0x10101013u, id);
        Assert.Equal(0, chip.errCode);

        Assert.False(chip.Lock_Check(Reply(FRAME_CMD.LOCK, ERROR.STATUS, Array.Empty<byte>())));
        Assert.Equal((int)DfuErrs.PERMISSION_DENIED, chip.errCode);
        // A CRC one bit off makes even an OK reply fail, with the UNSPECIFIC code.
        Assert.False(chip.Init_Check(Reply(FRAME_CMD.INIT, ERROR.OK, new byte[4], badCrc: true), out _));
        Assert.Equal((int)ERROR.UNSPECIFIC, chip.errCode);
        // Reboot_Check refuses a reply whose command byte is LOCK, despite its OK status.
        Assert.False(chip.Reboot_Check(Reply(FRAME_CMD.LOCK, ERROR.OK, Array.Empty<byte>())));
    }

    static (Chip, WorkOnBoards) Open(string name)
    {
        // The process id keeps link paths apart between test runs on one machine.
        string link = $"/tmp/ttyUSB-{name}-{Environment.ProcessId}";
        var chip = Chip.Start(link);
        var board = new WorkOnBoards();
        Assert.True(board.Open(link, 115200));
        return (chip, board);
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

            Assert.True(board.Init(new byte[] { 0, 0, 0, 0, 0, 0 }, out uint flashId));
            Assert.Equal(0x13u, flashId);

            byte[] bin = RandomNumberGenerator.GetBytes(10000);
            // Two adjacent 0x10 bytes make escaped data travel through a real write.
            bin[5] = bin[6] = 0x10;
            string binPath = Path.GetTempFileName() + ".bin";
            File.WriteAllBytes(binPath, bin);
            // These zeroed bytes lie past the file's end (0x410000 + 10000 = 0x412710). Reading
            // them back as 0xFF shows the write erased beyond the bytes it wrote, up to at least
            // 0x412FFF.
            chip.Poke(0x00412FF0, new byte[16]);
            Assert.True(board.WriteFile(binPath, 0x00410000u, out string msg), msg);
            Assert.All(chip.Peek(0x00412FF0, 16), b => Assert.Equal(0xFF, b));
            Assert.True(board.Read(0x00410000, bin.Length, out byte[] back));
            Assert.Equal(bin, back);

            // A HEX file's data records are placed by its own extended address records only.
            string hexA = Path.GetTempFileName(), hexB = Path.GetTempFileName();
            File.WriteAllText(hexA, ":020000040042B8\n:0420000001020304D2\n:00000001FF\n");
            File.WriteAllText(hexB, ":0420000005060708C2\n:00000001FF\n");
            uint at = 0;
            Assert.True(board.WriteHexFile(hexA, ref at, out msg), msg);
            Assert.Equal(0x00420000u, at);
            // hexB has no extended address record. The next assert shows its data did not land at
            // 0x00422000, although at still holds 0x00420000.
            board.WriteHexFile(hexB, ref at, out _);
            Assert.Equal(new byte[] { 1, 2, 3, 4 }, chip.Peek(0x00422000, 4));

            // Flash spans 0x400000 plus 512 KiB, ending before 0x480000, and a 32-byte read that
            // starts 16 bytes short of that crosses the end.
            Assert.False(board.Read(0x00480000 - 16, 32, out _));
            Assert.Equal((int)ERROR.OUT_OF_RANGE, board.errCode);

            byte[] frame = board.chip.Write(0x00410000, 4, new byte[] { 1, 2, 3, 4 });
            // Flipping the last byte damages the frame after it is built, so the chip must reject
            // it even though the serial exchange itself succeeds.
            frame[^1] ^= 0xFF;
            Assert.True(board.SPort_TxRx(frame, out byte[] reply, 8 + 4));
            Assert.False(board.chip.Write_Check(reply, out _));
            Assert.Equal((int)ERROR.FAIL, board.chip.errCode);
            // The first four bytes still match the earlier file, so the rejected write changed
            // nothing.
            Assert.Equal(bin[..4], chip.Peek(0x00410000, 4));
        }
        finally { board.Close(); }
    }
}
