/*
 * Holds the state of a debug page as observable properties: the CommunityToolkit source generator
 * turns each underscored field into a public property that raises change notifications for bound
 * controls. Fields marked with a property-targeted JsonIgnore stay out of JSON, so only the baud
 * rate, current and previous port, download list, flash config, private key settings and progress
 * range and value are serialized. The constructor sets a default for every property and then seeds
 * the download list with seven fixed entries.
 */
using Ava6627DFU.Models;
using Avalonia;
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Text.Json.Serialization;

namespace Ava6627DFU.ViewModels;


[Serializable]
public partial class UcDebugViewModel : ObservableObject
{
    /// <summary>
    /// The property: target puts JsonIgnore on the generated public property, which is what
    /// System.Text.Json serializes, rather than on the private backing field.
    /// </summary>
    [ObservableProperty]
    [property: JsonIgnore]
    private bool _UiOperEnable;

    [ObservableProperty]
    [property: JsonIgnore]
    private bool _LockUI;

    [ObservableProperty]
    [property: JsonIgnore]
    private ObservableCollection<int> _Baudrates;

    [ObservableProperty]
    private int _Baudrate;

    [ObservableProperty]
    [property: JsonIgnore]
    private ObservableCollection<string> _Ports;

    [ObservableProperty]
    private string _CurrPort;

    [ObservableProperty]
    private string _PrePort;

    [ObservableProperty]
    private ObservableCollection<DownloadFile> _DownloadFiles;

    [ObservableProperty]
    private FlashConfig _FlashConfig;

    [ObservableProperty]
    private bool _IsUsePrivateKeyPath;

    [ObservableProperty]
    [property: JsonIgnore]
    private SolidColorBrush _PrivateKeyColor;

    [ObservableProperty]
    private string _PrivateKey;

    /// <summary>
    /// Unlike the user data bytes, this array is serialized; System.Text.Json writes a byte array
    /// as a Base64 string and a null one as null.
    /// </summary>
    [ObservableProperty]
    private byte[]? _BPrivateKey;

    [ObservableProperty]
    private string _PrivateKeyPath;

    [ObservableProperty]
    [property: JsonIgnore]
    private SolidColorBrush _UIDColor;

    [ObservableProperty]
    [property: JsonIgnore]
    private string _UID;

    [ObservableProperty]
    [property: JsonIgnore]
    private ulong _UUID;

    [ObservableProperty]
    [property: JsonIgnore]
    private SolidColorBrush _UserDataColor;

    [ObservableProperty]
    [property: JsonIgnore]
    private string _UserData;

    [ObservableProperty]
    [property: JsonIgnore]
    private byte[]? _BUserData;

    [ObservableProperty]
    [property: JsonIgnore]
    private EFUSE _EFUSE;

    [ObservableProperty]
    [property: JsonIgnore]
    private bool _IsEnableSafe;

    [ObservableProperty]
    [property: JsonIgnore]
    private bool _IsCloseSWD;

    [ObservableProperty]
    [property: JsonIgnore]
    private bool _IsOpenSecureboot;

    [ObservableProperty]
    [property: JsonIgnore]
    private bool _IsEncryptFlash;

    [ObservableProperty]
    [property: JsonIgnore]
    private bool _IsChipLock;

    /// <summary>
    /// The keys 0 to 3 equal the positions of the entries, so an index such as FlashDelayTimeIndex
    /// can select a label directly.
    /// </summary>
    [ObservableProperty]
    [property: JsonIgnore]
    private Dictionary<byte, string> _FlashDelayTimes;

    [ObservableProperty]
    [property: JsonIgnore]
    private int _FlashDelayTimeIndex;

    [ObservableProperty]
    [property: JsonIgnore]
    private string _PrgShowText;

    [ObservableProperty]
    private int _PrgMinimum;

    [ObservableProperty]
    private int _PrgMaximum;

    [ObservableProperty]
    private int _PrgValue;

    [ObservableProperty]
    [property: JsonIgnore]
    private Brush _PrgColor;

    [ObservableProperty]
    [property: JsonIgnore]
    private uint _FlashID;

    [ObservableProperty]
    [property: JsonIgnore]
    private uint _FlashIDEx;

    [ObservableProperty]
    [property: JsonIgnore]
    private ObservableCollection<string> _Logs;

    [ObservableProperty]
    [property: JsonIgnore]
    private int _LogLast;

    public UcDebugViewModel()
    {
        LockUI = false;
        // Collection expression builds the list of selectable rates, ordered from 9600 up to
        // 4000000.
        Baudrates = [9600, 38400, 57600, 115200, 128000, 256000, 460800, 921600, 1000000, 1500000, 2000000, 3000000, 4000000];
        // Last with a predicate returns the last matching element and throws if none matches;
        // since 115200 appears once, the default rate is 115200.
        Baudrate = Baudrates.Last(p => p == 115200);
        Ports = [];
        DownloadFiles = [];
        FlashConfig = new FlashConfig();
        IsUsePrivateKeyPath = false;
        PrivateKeyColor = new SolidColorBrush(Colors.Gray, 1.0);
        PrivateKey = null;
        BPrivateKey = null;
        PrivateKeyPath = null;
        UIDColor = new SolidColorBrush(Colors.Gray, 1.0);
        UID = null;
        UUID = 0;
        UserDataColor = new SolidColorBrush(Colors.Gray, 1.0);
        UserData = null;
        BUserData = null;
        EFUSE = new EFUSE();
        IsEnableSafe = false;
        IsCloseSWD = false;
        IsOpenSecureboot = false;
        IsEncryptFlash = false;
        IsChipLock = false;
        FlashDelayTimes = new()
        {
            { 0, "500ms" },
            { 1, "200ms" },
            { 2, "50ms" },
            { 3, "0ms"},
        };
        // Index 0 selects the key-0 entry, so the default label is "500ms".
        FlashDelayTimeIndex = 0;
        PrgShowText = null;
        PrgMinimum = 0;
        PrgMaximum = 100;
        PrgValue = 0;
        // Reads the "ProgBarBlue" brush from application resources; the result is null when there
        // is no current application or the resource is not a LinearGradientBrush, and the
        // null-forgiving operator only silences the compiler warning.
        PrgColor = (Application.Current?.Resources["ProgBarBlue"] as LinearGradientBrush)!;
        FlashID = 0;
        FlashIDEx = 0;
        Logs = [];
        LogLast = 0;
        // CFG and USER set no Address, so theirs keep the DownloadFile default; the others take a
        // fixed address or a GLOBAL_ADDR value cast to uint.
        List<DownloadFile> files =
        [
            new(){ Name = "MBR", Address = 0x402000, Type = FileDetailType.MBR },
            new(){ Name = "APP", Address = (uint)GLOBAL_ADDR.INFLASH_APP, Type = FileDetailType.APP},
            new(){ Name = "CFG", Type = FileDetailType.CFG },
            new(){ Name = "USER", Type = FileDetailType.USER },
            new(){ Name = "NOR Flash", Address = (uint)GLOBAL_ADDR.EXFLASH_BASE, Type = FileDetailType.NOR },
            new(){ Name = "EFUSE", Address = (uint)GLOBAL_ADDR.EFUSE_RANGE, Type = FileDetailType.EFUSE},
            new(){ Name = "RAM", Address = (uint)GLOBAL_ADDR.RAM_BASE, Type = FileDetailType.RAM},
        ];
        // Replaces the empty collection assigned earlier, so the generated setter raises a change
        // notification for DownloadFiles with the seven entries in this order.
        DownloadFiles = new ObservableCollection<DownloadFile>(files);
    }
}
