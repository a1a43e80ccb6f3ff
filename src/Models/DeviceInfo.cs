/*
 * Plain holder for device version, status, flash ID and feature values, with no logic.
 */
namespace Ava6627DFU.Models;

public class DeviceInfo
{
    public byte InfoVer { get; set; }
    public byte RomVer { get; set; }
    public byte RootStatus { get; set; }
    public byte SwdStatus { get; set; }

    public uint DevVer { get; set; }
    public uint FlashID { get; set; }
    public uint Feature { get; set; }
}
