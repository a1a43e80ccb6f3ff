// A stand-in for the 6627 chip, for trying and testing the program without hardware. It serves
// the chip's frames (see DUTChip in src/Models) on a pseudo-terminal and answers from its own
// memory: internal flash at 0x00400000 (512 KiB, flash ID 0x13), NOR flash at 0x08000000
// (4 MiB, ID 0x16), RAM at 0x20000000 (256 KiB), the 64 EFUSE bytes at 0x40002000 and the
// registers 0x40002F14, 0x400E0024 and 0x51000054. The chip is locked while the option byte at
// 0x00401000 is not 0xFF (GET_INFO's Feature bit 0); root is needed while EFUSE byte 62 bit 0
// (safe enable) is set, and then AUTH_RESPONSE must carry the key whose SHA-256 is in EFUSE
// bytes 30..61 and its signature of the last challenge. SwdStatus is bit 5 of 0x400E0027.
// FailRead makes the next read at that address fail, as a chip that does not answer it.
using System.Runtime.InteropServices;
using System.Security.Cryptography;

namespace ChipStub;

public sealed class Chip : IDisposable
{
    enum Cmd : byte { GetInfo, SetBaudrate, Init, Erase, Read, Write, Verify, Reboot, AuthChallenge, AuthResponse, Lock }
    enum Status : byte { Ok = 0, Unsupported = 4, Parameter = 5, OutOfRange = 8, PermissionDenied = 10, SigCheckFail = 11, Fail = 12 }

    const uint FlashBase = 0x00400000, NorBase = 0x08000000, EfuseBase = 0x40002000;
    const uint FlashId = 0x13, NorId = 0x16;

    sealed record Region(uint Base, byte[] Mem, bool IsFlash);
    readonly Region[] regions =
    {
        new(FlashBase, Blank(1 << (int)FlashId), true),
        new(NorBase, Blank(1 << (int)NorId), true),
        new(0x20000000, new byte[256 * 1024], false),
        new(EfuseBase, new byte[64], false),
        new(0x40002F14, new byte[4], false),
        new(0x400E0024, new byte[] { 0, 0, 0, 0x20 }, false),
        new(0x51000054, new byte[4], false),
    };

    public string Link { get; }
    public byte RootStatus { get; set; }
    public int Baudrate { get; private set; } = 115200;
    public uint? FailRead { get; set; }
    public bool Locked
    {
        get => Peek(FlashBase + 0x1000, 1)[0] != 0xFF;
        set => Poke(FlashBase + 0x1000, new[] { value ? (byte)0x00 : (byte)0xFF });
    }

    byte[] challenge = RandomNumberGenerator.GetBytes(32);
    readonly int master, slave;
    readonly Thread thread;
    volatile bool stop;

    Chip(string link, bool locked, bool needRoot)
    {
        Link = link;
        Locked = locked;
        if (needRoot) regions[3].Mem[62] |= 0x01;

        master = posix_openpt(O_RDWR | O_NOCTTY);
        if (master < 0 || grantpt(master) != 0 || unlockpt(master) != 0) throw new IOException("no pseudo-terminal");
        var name = new byte[256];
        ptsname_r(master, name, name.Length);
        string slavePath = System.Text.Encoding.ASCII.GetString(name).TrimEnd('\0');
        // Kept open so the master never reads EIO while the program has the port closed.
        slave = open(slavePath, O_RDWR | O_NOCTTY);
        var tio = new byte[256];
        tcgetattr(slave, tio);
        cfmakeraw(tio);
        tcsetattr(slave, 0, tio);

        if (new FileInfo(link).LinkTarget != null) File.Delete(link);
        File.CreateSymbolicLink(link, slavePath);

        thread = new Thread(Serve) { IsBackground = true, Name = "chip " + link };
        thread.Start();
    }

    public static Chip Start(string link, bool locked = false, bool needRoot = false) => new(link, locked, needRoot);

    public byte[] Peek(uint addr, int len)
    {
        lock (regions) { var r = Find(addr, len); return r.Mem.AsSpan((int)(addr - r.Base), len).ToArray(); }
    }

    public void Poke(uint addr, byte[] data)
    {
        lock (regions) { var r = Find(addr, data.Length); data.CopyTo(r.Mem, (int)(addr - r.Base)); }
    }

    public void Dispose()
    {
        if (stop) return;
        stop = true;
        thread.Join();
        close(slave);
        close(master);
        if (new FileInfo(Link).LinkTarget != null) File.Delete(Link);
    }

    static byte[] Blank(int len) { var b = new byte[len]; Array.Fill(b, (byte)0xFF); return b; }

    Region Find(uint addr, long len) =>
        regions.FirstOrDefault(r => addr >= r.Base && addr + len <= r.Base + r.Mem.Length) ?? throw new ArgumentOutOfRangeException(nameof(addr));

    // Reads the master side, takes frames apart (0x10 0x02 starts one; a doubled 0x10 is one
    // byte) and answers each whole frame.
    void Serve()
    {
        var buf = new byte[4096];
        var frame = new List<byte>();
        bool inFrame = false, dle = false;
        int need = 0;
        var pfd = new PollFd { fd = master, events = POLLIN };
        while (!stop)
        {
            if (poll(ref pfd, 1, 50) <= 0) continue;
            int n = (int)read(master, buf, buf.Length);
            if (n <= 0) { Thread.Sleep(10); continue; }
            for (int i = 0; i < n; i++)
            {
                byte b = buf[i];
                if (!dle && b == 0x10) { dle = true; continue; }
                if (dle)
                {
                    dle = false;
                    if (b == 0x02) { frame.Clear(); frame.Add(0x10); frame.Add(0x02); inFrame = true; continue; }
                    if (b != 0x10) { inFrame = false; continue; }
                }
                if (!inFrame) continue;
                frame.Add(b);
                if (frame.Count == 8) need = 8 + (frame[4] | frame[5] << 8);
                if (frame.Count == need)
                {
                    inFrame = false;
                    Answer(frame.ToArray());
                }
            }
        }
    }

    void Answer(byte[] f)
    {
        var cmd = (Cmd)f[2];
        ushort crc = BitConverter.ToUInt16(f, 6);
        f[6] = f[7] = 0;
        byte[] p = f[8..];
        Status st;
        byte[] reply = Array.Empty<byte>();
        int newBaud = 0;
        if (Crc16(f) != crc) st = Status.Fail;
        else lock (regions) st = Handle(cmd, p, ref reply, ref newBaud);
        Send(Frame(cmd, st, st == Status.Ok ? reply : Array.Empty<byte>()));
        // The answer goes out at the old rate; the new rate holds from the next frame on.
        if (newBaud != 0) Baudrate = newBaud;
    }

    Status Handle(Cmd cmd, byte[] p, ref byte[] reply, ref int newBaud)
    {
        uint U(int at) => BitConverter.ToUInt32(p, at);
        bool In(uint addr, long len, bool flashOnly = false) =>
            regions.Any(r => addr >= r.Base && addr + len <= r.Base + r.Mem.Length && (r.IsFlash || !flashOnly));

        switch (cmd)
        {
            case Cmd.GetInfo:
                if (p.Length != 0) return Status.Parameter;
                reply = new byte[16];
                reply[0] = 1; reply[1] = 1;
                reply[2] = RootStatus;
                reply[3] = (byte)((Peek(0x400E0024, 4)[3] >> 5) & 1);
                BitConverter.TryWriteBytes(reply.AsSpan(4), 0x00006627u);
                BitConverter.TryWriteBytes(reply.AsSpan(8), FlashId);
                BitConverter.TryWriteBytes(reply.AsSpan(12), Locked ? 1u : 0u);
                return Status.Ok;
            case Cmd.SetBaudrate:
                if (p.Length != 4 || (int)U(0) <= 0) return Status.Parameter;
                newBaud = (int)U(0);
                return Status.Ok;
            case Cmd.Init:
                if (p.Length < 1 || p[0] > 1) return Status.Parameter;
                reply = BitConverter.GetBytes(p[0] == 0 ? FlashId : NorId);
                return Status.Ok;
            case Cmd.Erase:
            {
                if (p.Length != 9 || p[0] > 3) return Status.Parameter;
                uint addr = U(1), size = U(5);
                if (!In(addr, size, true)) return Status.OutOfRange;
                var r = Find(addr, size);
                long unit = p[0] switch { 0 => 4096, 1 => 32768, 2 => 65536, _ => r.Mem.Length };
                long start = (addr - r.Base) / unit * unit, end = size == 0 ? start : (addr - r.Base + size + unit - 1) / unit * unit;
                Array.Fill(r.Mem, (byte)0xFF, (int)start, (int)(Math.Min(end, r.Mem.Length) - start));
                return Status.Ok;
            }
            case Cmd.Read:
                if (p.Length != 8 || U(4) > 0xFFFF) return Status.Parameter;
                if (!In(U(0), U(4))) return Status.OutOfRange;
                if (U(0) == FailRead) { FailRead = null; return Status.Fail; }
                reply = Peek(U(0), (int)U(4));
                return Status.Ok;
            case Cmd.Write:
                if (p.Length < 8 || U(4) != p.Length - 8) return Status.Parameter;
                if (!In(U(0), U(4))) return Status.OutOfRange;
                Poke(U(0), p[8..]);
                // Block status 3: the block is in memory (nothing is left pending).
                reply = BitConverter.GetBytes(3);
                return Status.Ok;
            case Cmd.Verify:
                if (p.Length != 9 || p[0] > 1) return Status.Parameter;
                if (!In(U(1), U(5))) return Status.OutOfRange;
                byte[] data = Peek(U(1), (int)U(5));
                reply = p[0] == 0 ? SHA256.HashData(data) : BitConverter.GetBytes(Crc32(data));
                return Status.Ok;
            case Cmd.Reboot:
                return p.Length == 4 ? Status.Ok : Status.Parameter;
            case Cmd.AuthChallenge:
                if (p.Length != 0) return Status.Parameter;
                challenge = RandomNumberGenerator.GetBytes(32);
                reply = challenge;
                return Status.Ok;
            case Cmd.AuthResponse:
                if (p.Length != 128) return Status.Parameter;
                if (Locked) return Status.PermissionDenied;
                if ((regions[3].Mem[62] & 0x01) == 0) return Status.Ok;
                if (!CheckSignature(p[..64], p[64..])) return Status.SigCheckFail;
                RootStatus = 1;
                return Status.Ok;
            case Cmd.Lock:
                if (p.Length != 1) return Status.Parameter;
                Locked = p[0] != 0;
                return Status.Ok;
        }
        return Status.Unsupported;
    }

    // Key and signature come as WorkOnBoards.GetPublicKey/GetSignData send them: X, Y, r and s,
    // each 32 bytes little-endian. The key's SHA-256 is taken over those 64 bytes as sent.
    bool CheckSignature(byte[] sig, byte[] pub)
    {
        if (!SHA256.HashData(pub).AsSpan().SequenceEqual(regions[3].Mem.AsSpan(30, 32))) return false;
        static byte[] Rev(byte[] a, int at) { var b = a[at..(at + 32)]; Array.Reverse(b); return b; }
        try
        {
            using var ec = ECDsa.Create(new ECParameters { Curve = ECCurve.NamedCurves.nistP256, Q = new ECPoint { X = Rev(pub, 0), Y = Rev(pub, 32) } });
            return ec.VerifyData(challenge, Rev(sig, 0).Concat(Rev(sig, 32)).ToArray(), HashAlgorithmName.SHA256);
        }
        catch (CryptographicException) { return false; }
    }

    void Send(byte[] data)
    {
        for (int off = 0; off < data.Length;)
        {
            int n = (int)write(master, data[off..], data.Length - off);
            if (n <= 0) { if (stop) return; Thread.Sleep(1); continue; }
            off += n;
        }
    }

    // Same layout as DUTChip: 0x10 0x02 cmd status len(2) crc(2) payload, 0x10 doubled after the start.
    static byte[] Frame(Cmd cmd, Status st, byte[] payload)
    {
        var f = new byte[8 + payload.Length];
        f[0] = 0x10; f[1] = 0x02; f[2] = (byte)cmd; f[3] = (byte)st;
        BitConverter.TryWriteBytes(f.AsSpan(4), (ushort)payload.Length);
        payload.CopyTo(f, 8);
        BitConverter.TryWriteBytes(f.AsSpan(6), Crc16(f));
        var tx = new List<byte> { 0x10 };
        foreach (var b in f[1..]) { tx.Add(b); if (b == 0x10) tx.Add(0x10); }
        return tx.ToArray();
    }

    static ushort Crc16(byte[] data)
    {
        ushort crc = 0;
        foreach (byte v in data)
        {
            crc ^= (ushort)(v << 8);
            for (int i = 0; i < 8; i++) crc = (crc & 0x8000) != 0 ? (ushort)((crc << 1) ^ 0x1021) : (ushort)(crc << 1);
        }
        return crc;
    }

    // Reflected CRC-32 (0xEDB88320), start 0xFFFFFFFF, no final inversion, as Models/CRC32.cs.
    static uint Crc32(byte[] data)
    {
        uint crc = 0xFFFFFFFF;
        foreach (byte v in data)
        {
            crc ^= v;
            for (int i = 0; i < 8; i++) crc = (crc & 1) != 0 ? (crc >> 1) ^ 0xEDB88320 : crc >> 1;
        }
        return crc;
    }

    const int O_RDWR = 2, O_NOCTTY = 0x100;
    const short POLLIN = 1;
    [StructLayout(LayoutKind.Sequential)] struct PollFd { public int fd; public short events, revents; }
    [DllImport("libc", SetLastError = true)] static extern int posix_openpt(int flags);
    [DllImport("libc", SetLastError = true)] static extern int grantpt(int fd);
    [DllImport("libc", SetLastError = true)] static extern int unlockpt(int fd);
    [DllImport("libc", SetLastError = true)] static extern int ptsname_r(int fd, byte[] buf, nint len);
    [DllImport("libc", SetLastError = true)] static extern int open(string path, int flags);
    [DllImport("libc", SetLastError = true)] static extern int close(int fd);
    [DllImport("libc", SetLastError = true)] static extern int tcgetattr(int fd, byte[] termios);
    [DllImport("libc", SetLastError = true)] static extern int tcsetattr(int fd, int action, byte[] termios);
    [DllImport("libc")] static extern void cfmakeraw(byte[] termios);
    [DllImport("libc", SetLastError = true)] static extern int poll(ref PollFd fds, nuint n, int timeout);
    [DllImport("libc", SetLastError = true)] static extern nint read(int fd, byte[] buf, nint n);
    [DllImport("libc", SetLastError = true)] static extern nint write(int fd, byte[] buf, nint n);
}
