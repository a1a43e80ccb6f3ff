/*
 * Holds the settings and runtime state behind a multi-port download view. The constructor seeds
 * seven fixed download slots, and the remaining observable properties cover security options,
 * erase flags, a Bluetooth address range, serial number, baud rate and logs. Properties marked
 * JsonIgnore are runtime or display state and are left out of JSON serialization, while the rest
 * are serialized. Init rebuilds the per-port DownLoadModels list, so it must run after any restore
 * of DownLoadModels if previously chosen ports should carry over.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Text.Json.Serialization;
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using System.Linq;

namespace Ava6627DFU.ViewModels
{
    [Serializable]
    public partial class UcMultiViewModel : ObservableObject
    {
        /// <summary>
        /// The property: target puts JsonIgnore on the generated LockUI property rather than on the
        /// field, which is what the JSON serializer reads.
        /// </summary>
        [ObservableProperty]
        [property: JsonIgnore]
        public bool _LockUI = false;
        [ObservableProperty]
        [property: JsonIgnore]
        public bool _IsConnectUSB = false;
        [ObservableProperty] [property: JsonIgnore]
        public bool _IsContinueDownload = false;
        
        /// <summary>
        /// Runtime counter, not persisted.
        /// </summary>
        [ObservableProperty] [property: JsonIgnore]
        public int _DownloadCount = 0;
        
        // 波特率下拉框列表
        [ObservableProperty] [property: JsonIgnore]
        private ObservableCollection<int> _Baudrates = new ObservableCollection<int>
        {
            9600,
            38400,
            57600,
            115200,
            128000,
            256000,
            460800,
            921600,
            1000000,
            1500000,
            2000000,
            3000000,
            4000000,
        };

        // 延时下拉框列表
        [ObservableProperty] [property: JsonIgnore]
        private Dictionary<byte, string> _FlashDelayTimes = new Dictionary<byte, string>
        {
            {0, "500ms"},
            {1, "200ms"},
            {2, "50ms"},
            {3, "0ms"},
        };

        /// <summary>
        /// Seven fixed slots in this order. CFG and USER get no address here, so theirs stays 0.
        /// </summary>
        public UcMultiViewModel()
        {
            // Order here sets display order; Type ties each slot to its FileDetailType
            // independently of Name.
            var dlFiles = new List<DownloadFile>
            {
                new DownloadFile { Name = "MBR" ,Address=0x402000u,Type=Models.FileDetailType.MBR},
                new DownloadFile { Name = "APP" ,Address=(uint)GLOBAL_ADDR.INFLASH_APP,Type=Models.FileDetailType.APP},
                new DownloadFile { Name = "CFG" ,Type=Models.FileDetailType.CFG},
                new DownloadFile { Name = "USER" ,Type=Models.FileDetailType.USER},
                new DownloadFile { Name = "NOR Flash" ,Address = (uint)GLOBAL_ADDR.EXFLASH_BASE,Type=Models.FileDetailType.NOR},
                new DownloadFile { Name = "EFUSE" ,Address = (uint)GLOBAL_ADDR.EFUSE_RANGE,Type=Models.FileDetailType.EFUSE},
                new DownloadFile { Name = "RAM" ,Address = (uint)GLOBAL_ADDR.RAM_BASE,Type=Models.FileDetailType.RAM},
            };

            // Field initializers run before the constructor body, so this replaces the empty
            // collection created at the field below.
            this.DownloadFiles = new ObservableCollection<DownloadFile>(dlFiles);
        }

        /// <summary>
        /// Serialized, so a deserialized instance can replace the constructor's seven slots with
        /// whatever the JSON holds.
        /// </summary>
        [ObservableProperty]
        private ObservableCollection<DownloadFile> _DownloadFiles = new ObservableCollection<DownloadFile>();

        [ObservableProperty] private FlashConfig _FlashConfig = new FlashConfig();
        [ObservableProperty] private string? _PrivateKeyPath = null;
        /// <summary>
        /// Key bytes are excluded from JSON; only PrivateKeyPath is persisted.
        /// </summary>
        [ObservableProperty] [property: JsonIgnore] private byte[] _BPrivateKey = null;
        
        [ObservableProperty] [property: JsonIgnore] private SolidColorBrush _UserDataColor = new SolidColorBrush(Colors.Gray);
        [ObservableProperty] private string? _UserData = null;
        /// <summary>
        /// Unlike the private key, the raw user data bytes are serialized along with the UserData
        /// string.
        /// </summary>
        [ObservableProperty] private byte[] _BUserData = null;
        
        [ObservableProperty] private bool _IsEnableSafe = false;
        [ObservableProperty] private bool _IsCloseSWD = false;
        [ObservableProperty] private bool _IsOpenSecureboot = false;
        [ObservableProperty] private bool _IsEncryptFlash = false;
        [ObservableProperty] private bool _IsChipLock  = false;
        
        /// <summary>
        /// Default 0 lines up with key 0 of FlashDelayTimes, the 500ms entry.
        /// </summary>
        [ObservableProperty] private int _FlashDelayTimeIndex = 0;
        
        [ObservableProperty] private bool _IsMacAddr = false;
        
        [ObservableProperty] private bool _IsEraseInnerFlash = false;
        [ObservableProperty] private bool _IsEraseOuterFlash = false;
        
        /// <summary>
        /// Each address range is kept as text plus a ulong copy; only the colour brushes are
        /// excluded from JSON.
        /// </summary>
        [ObservableProperty] [property: JsonIgnore] private SolidColorBrush _BluetoothAddressStartColor = new SolidColorBrush(Colors.Gray);
        [ObservableProperty] private string _BluetoothAddressStart=null;
        [ObservableProperty] [property: JsonIgnore] private SolidColorBrush _BluetoothAddressEndColor = new SolidColorBrush(Colors.Gray);
        [ObservableProperty] private string _BluetoothAddressEnd=null;
        [ObservableProperty] private string _BluetoothAddressCurrent=null;
        [ObservableProperty] private ulong _UBluetoothAddressStart =0;
        [ObservableProperty] private ulong _UBluetoothAddressEnd=0;
        [ObservableProperty] private ulong _UBluetoothAddressCurrent=0;
        
        [ObservableProperty] [property: JsonIgnore] private SolidColorBrush _SNStartColor = new SolidColorBrush(Colors.Gray);
        [ObservableProperty] private string? _SNStart = null;

        /// <summary>
        /// Default port count of 4 before Init is called.
        /// </summary>
        [ObservableProperty]
        private int _PortNum = 4;

        [ObservableProperty]
        private int _Baudrate = 115200;
        
        /// <summary>
        /// Serialized, including CurrPort, which lets Init restore each port's selection by
        /// position.
        /// </summary>
        [ObservableProperty]
        private ObservableCollection<DownLoadViewModel> _DownLoadModels = new ObservableCollection<DownLoadViewModel>();

        [ObservableProperty] [property: JsonIgnore]
        private ObservableCollection<string> _Logs = new ObservableCollection<string>();
        
        [ObservableProperty] [property: JsonIgnore]
        private int  _LogLast = 0;

        /// <summary>
        /// Builds a fresh list of count models rather than editing the old one, keeping CurrPort by
        /// index and sharing Ports from the first old model. Example: with 4 old models, Init(2)
        /// keeps ports 1–2, while Init(6) keeps all 4 and leaves models 5–6 with an empty CurrPort.
        /// </summary>
        public void Init(int count)
        {
            this.PortNum = count;

            // Captured before the loop because DownLoadModels is replaced only at the end, so the
            // old list stays readable throughout.
            var firstModel = DownLoadModels.FirstOrDefault();
            var downLoadModels = new ObservableCollection<DownLoadViewModel>();
            for (int i = 0; i < PortNum; i++)
            {
                // Ids are 1-based, so the model for index 0 shows as 1.
                DownLoadViewModel newModel = new DownLoadViewModel()
                {
                    Id = i+1,
                    PrgValue = 0,
                    PrgMinimum = 0,
                    PrgMaximum = 100,
                    PrgShowText = "0%",
                    PrgColor = new SolidColorBrush(Colors.DarkGreen),
                    CurrPort = string.Empty
                };

                if (i < DownLoadModels.Count)
                {
                    newModel.CurrPort = DownLoadModels[i].CurrPort;
                }
                
                if (firstModel != null)
                {
                    // All new models reference the same Ports collection object rather than a
                    // copy.
                    newModel.Ports = firstModel.Ports;
                }

                downLoadModels.Add(newModel);
            }

            // Assigning a new collection through the generated setter raises one PropertyChanged
            // for DownLoadModels instead of per-item collection events.
            DownLoadModels = downLoadModels;
        }
    }
}
