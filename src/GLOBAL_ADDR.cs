/*
 * Base addresses of the chip's memory regions as sums of offsets.
 */
namespace Ava6627DFU;

enum GLOBAL_ADDR
{
    INFLASH_BASE    = 0x00000000 + 4*1024*1024,
    /// <summary>
    /// Application start is 16 KiB past INFLASH_BASE, giving 0x00404000.
    /// </summary>
    INFLASH_APP     = 0x00000000 + 16*1024 + 4*1024*1024, 
    EXFLASH_BASE    = 0x08000000,
    RAM_BASE        = 0x20000000,
    EFUSE_RANGE     = 0x40000000 + 8*1024,
}
