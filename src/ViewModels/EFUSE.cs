/*
 * Holds editable eFuse settings as notifying properties generated from each field: fixed-size byte
 * buffers plus option flags and values. Assigning a new buffer raises change notification, but
 * editing its bytes in place does not.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using System.Diagnostics.CodeAnalysis;

namespace Ava6627DFU.ViewModels;

public partial class EFUSE : ObservableObject
{
    /// <summary>
    /// Buffers start zero-filled at fixed lengths, and NotNull lets nullable analysis treat each
    /// generated property as non-null.
    /// </summary>
    [ObservableProperty]
    [NotNull]
    private byte[] _UserData=new byte[8];
    [ObservableProperty]
    [NotNull]
    private byte[] _UID=new byte[6];
    [ObservableProperty]
    [NotNull]
    private byte[] _Analog=new byte[16];
    [ObservableProperty]
    [NotNull]
    private byte[] _PublicHash=new byte[32];
    [ObservableProperty]
    private bool _IsEnableSafe = false;
    [ObservableProperty]
    private bool _IsCloseSWD = false;
    [ObservableProperty]
    private bool _IsOpenSecureboot = false;
    [ObservableProperty]
    private int _FlashDelayTimeIndex = 0;
    [ObservableProperty]
    private byte _CustomID = 0;
    /// <summary>
    /// The enable flags from here on start true, while the options above start false.
    /// </summary>
    [ObservableProperty]
    private bool _IsBleEnable = true;
    [ObservableProperty]
    private bool _IsRamEnable = true;
    [ObservableProperty]
    private bool _IsUserDataEnable = true;
    [ObservableProperty]
    private bool _IsUidAnalogEnable = true;
    [ObservableProperty]
    private bool _IsBit240To500Enable = true;
    [ObservableProperty]
    private bool _IsBit501To507Enable = true;
    [ObservableProperty]
    private bool _IsEncryptFlash = false;
    [ObservableProperty]
    private bool _IsChipLock = false;

}
