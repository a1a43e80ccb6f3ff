/*
 * Holds the flash setup options for an internal and an external flash as observable properties for
 * binding, together with the lookup tables the view offers as choices. The CommunityToolkit
 * generator turns each underscored field into a public property with change notification, e.g.
 * _InnerClkDiv becomes InnerClkDiv. Only the selected values are serialized; the lookup tables
 * carry JsonIgnore, so saved settings hold choices, not lists. ModelFun.GetInitParam reads the
 * selections back out as bytes.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Ava6627DFU.ViewModels
{
    public partial class FlashConfig : ObservableObject
    {
        /// <summary>
        /// Stored as a whole pair so a selected dictionary entry can bind straight to it; only its
        /// Key is sent onward.
        /// </summary>
        [ObservableProperty]
        private KeyValuePair<byte, string> _InnerClkDiv = new KeyValuePair<byte, string>(32, "1MHz");
        [ObservableProperty]
        private byte _InnerDlySample = 0;
        [ObservableProperty]
        private KeyValuePair<byte, string> _InnerReadCmd = new KeyValuePair<byte, string>(0, "0: FLASH_READ");
        [ObservableProperty]
        private byte _InnerWriteCmd = 0;
        [ObservableProperty]
        private byte _InnerSpiMode = 0;
        [ObservableProperty]
        private KeyValuePair<byte, string> _OuterClkDiv = new KeyValuePair<byte, string>(32, "1MHz");
        [ObservableProperty]
        private byte _OuterDlySample = 0;
        [ObservableProperty]
        private byte _OuterReadCmd = 0;
        [ObservableProperty]
        private byte _OuterWriteCmd = 0;
        [ObservableProperty]
        private byte _OuterSpiMode = 0;
        [ObservableProperty][property: JsonIgnore]
        private Dictionary<byte, string> _ClkDivs = new Dictionary<byte, string>() { { 1, "32MHz" }, { 2, "16MHz" }, { 4, "8MHz" }, { 8, "4MHz" }, { 16, "2MHz" }, { 32, "1MHz" } };
        [ObservableProperty][property: JsonIgnore]
        private Dictionary<byte, string> _InnerReadCmds = new Dictionary<byte, string>() { { 0x0, "0: FLASH_READ" }, { 0x1, "1: FLASH_FAST_READ" }, { 0x2, "2: FLASH_FAST_READ_DO" }, { 0x4, "4: FLASH_FAST_READ_QO" } };
        [ObservableProperty][property: JsonIgnore]
        private Dictionary<byte, string> _InnerWriteCmds = new Dictionary<byte, string>() { { 0x0, "0: FLASH_PAGE_PROGRAM" } };
        [ObservableProperty][property: JsonIgnore]
        private Dictionary<byte, string> _OuterReadCmds = new Dictionary<byte, string>() { { 0x0, "0: FLASH_READ" }, { 0x1, "1: FLASH_FAST_READ" }, { 0x2, "2: FLASH_FAST_READ_DO" }, { 0x3, "3: FLASH_FAST_READ_DIO" }, { 0x4, "4: FLASH_FAST_READ_QO" }, { 0x5, "5: FLASH_FAST_READ_QIO" } };
        [ObservableProperty][property: JsonIgnore]
        private Dictionary<byte, string> _OuterWriteCmds = new Dictionary<byte, string>() { { 0x0, "0: FLASH_PAGE_PROGRAM" }, { 0x1, "1: FLASH_PAGE_PROGRAM_QI" } };
        /// <summary>
        /// Keyed by int, while the SPI mode fields are bytes.
        /// </summary>
        [ObservableProperty][property: JsonIgnore]
        private Dictionary<int, string> _SpiModes = new Dictionary<int, string>() { { 0, "FLASH SPI MODE_0" }, { 1, "FLASH SPI MODE_1" }, { 2, "FLASH SPI MODE_2" }, { 3, "FLASH SPI MODE_3" } };
    }
}
