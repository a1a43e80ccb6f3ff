namespace Ava6627DFU.Models;

// Placeholder signatures so the build proceeds; the real frame logic replaces this file.
public class DUTChip
{
    public int errCode;
    public byte[] cfg_data_buff = new byte[12 * 1024];
    public byte[] ReadID() => throw new System.NotImplementedException();
    public bool ReadID_Check(byte[] buf, out DeviceInfo info) => throw new System.NotImplementedException();
    public byte[] Baudrate(int baudrate) => throw new System.NotImplementedException();
    public bool Baudrate_Check(byte[] buf) => throw new System.NotImplementedException();
    public byte[] Init(bool isInitExflash) => throw new System.NotImplementedException();
    public byte[] Init(byte[] data) => throw new System.NotImplementedException();
    public bool Init_Check(byte[] buf, out uint flashID) => throw new System.NotImplementedException();
    public byte[] EraseFlash(ERASE_TYPE type, uint addr, uint size) => throw new System.NotImplementedException();
    public bool EraseFlash_Check(byte[] buf) => throw new System.NotImplementedException();
    public byte[] Read(uint addr, int len) => throw new System.NotImplementedException();
    public bool Read_Check(byte[] buf, out byte[] data) => throw new System.NotImplementedException();
    public byte[] Write(uint addr, int len, byte[] data) => throw new System.NotImplementedException();
    public bool Write_Check(byte[] buf, out int blockStatus) => throw new System.NotImplementedException();
    public byte[] Verify(VERIFY_TYPE type, uint addr, int len) => throw new System.NotImplementedException();
    public bool Verify_Check(byte[] buf, out byte[] digest) => throw new System.NotImplementedException();
    public byte[] Reboot(uint addr) => throw new System.NotImplementedException();
    public bool Reboot_Check(byte[] buf) => throw new System.NotImplementedException();
    public byte[] AuthChallenge() => throw new System.NotImplementedException();
    public bool AuthChallenge_Check(byte[] buf, out byte[] data) => throw new System.NotImplementedException();
    public byte[] AuthResponse(byte[] signature, byte[] publickey) => throw new System.NotImplementedException();
    public bool AuthResponse_Check(byte[] buf) => throw new System.NotImplementedException();
    public byte[] Lock(bool isLock) => throw new System.NotImplementedException();
    public bool Lock_Check(byte[] buf) => throw new System.NotImplementedException();
}
