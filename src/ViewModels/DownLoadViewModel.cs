/*
 * Holds the bindable state of one download slot: serial port and baud rate, a Bluetooth value in
 * string and byte form, status flags, and progress-bar display values. CommunityToolkit generates
 * a change-notifying property for each underscored field, and JsonIgnore keeps the UI-only ones
 * out of System.Text.Json output.
 */
using Avalonia;
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using System.Collections.ObjectModel;
using System.Text.Json.Serialization;

namespace Ava6627DFU.ViewModels
{
    public partial class DownLoadViewModel : ObservableObject
    {
        [ObservableProperty][property: JsonIgnore] public bool _LockUI;

        [ObservableProperty] private int _Id;
        /// <summary>
        /// The constructor gives this UI-only port list an empty collection, so bindings start with
        /// a list rather than null.
        /// </summary>
        [ObservableProperty][property: JsonIgnore] private ObservableCollection<string> _Ports;
        [ObservableProperty] private int _Baudrate;
        [ObservableProperty] private string _CurrPort;
        [ObservableProperty] private string _PrePort;
        [ObservableProperty] private string _SBlueTooth;
        [ObservableProperty] private byte[] _ArrBlueTooth;
        [ObservableProperty] private int _Status;
        [ObservableProperty] private bool _IsSettedMacAddr;
        [ObservableProperty] private bool _IsRemoved;

        [ObservableProperty][property: JsonIgnore] private Brush _PrgColor;
        [ObservableProperty][property: JsonIgnore] private string _PrgText;
        [ObservableProperty][property: JsonIgnore] private string _PrgShowText;
        [ObservableProperty][property: JsonIgnore] private int _PrgValue;
        [ObservableProperty][property: JsonIgnore] private int _PrgMinimum;
        [ObservableProperty][property: JsonIgnore] private int _PrgMaximum;

        public DownLoadViewModel()
        {
            LockUI = false;
            Ports = new ObservableCollection<string>();
            Baudrate = 2000000;
            SBlueTooth = null;
            IsSettedMacAddr = false;
            IsRemoved = false;
            // PrgColor is left null when no application is running or the resource is not a
            // LinearGradientBrush.
            PrgColor = Application.Current?.Resources["ProgBarBlue"] as LinearGradientBrush;
        }
    }
}
