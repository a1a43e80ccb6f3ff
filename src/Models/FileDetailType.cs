/*
 * Kinds of file detail, with NA as the final value.
 */
namespace Ava6627DFU.Models;

public enum FileDetailType
{
    MBR,
    APP,
    NOR,
    CFG,
    USER,
    EFUSE,
    RAM,
    NA,
}
