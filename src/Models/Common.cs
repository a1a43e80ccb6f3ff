/*
 * Enumerations for the DFU protocol: verification and erase kinds, frame command codes, and status
 * codes, some of which DfuErrs re-exposes under other names.
 */
namespace Ava6627DFU.Models;

public enum VERIFY_TYPE 
{
    SHA256,
    CRC32
}
public enum ERASE_TYPE 
{
    SECTOR_4K,
    BLOCK_32K,
    BLOCK_64K,
    CHIP
}
public enum FRAME_CMD
{
    GET_INFO,
    SET_BAUDRATE,
    INIT,
    ERASE,
    READ,
    WRITE,
    VERIFY,
    REBOOT,
    AUTH_CHALLENGE,
    AUTH_RESPONSE,
    LOCK,
}

public enum ERROR
{
    /// <summary>
    /// Values count up from zero in declaration order, so OK is 0 and HARDWARE is 13.
    /// </summary>
    OK,
    UNSPECIFIC,
    BUSY,
    TIMEOUT,
    UNSUPPORTED,
    PARAMETER,
    RESOURCES,
    PERMISSION,
    OUT_OF_RANGE,
    ALIGN,
    STATUS,
    VERIFY,
    FAIL,
    HARDWARE,
}

/// <summary>
/// The chip's status codes that the connect sequence branches on.
/// </summary>
public enum DfuErrs
{
    /// <summary>
    /// These take their values from ERROR, so PERMISSION_DENIED is 10 and SIG_CHECK_FAIL is 11.
    /// </summary>
    PERMISSION_DENIED = ERROR.STATUS,
    SIG_CHECK_FAIL = ERROR.VERIFY,
}
