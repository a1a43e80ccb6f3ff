namespace Ava6627DFU.Models;

/// <summary>
/// The module word of an image slot, kept as it was read.
/// </summary>
public record ModuleInfo(uint Value);

public static class Global
{
    public static ModuleInfo ParseModuleInfo(uint value) => new(value);
}
