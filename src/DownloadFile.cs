/*
 * Holds one downloadable image and its settings as observable properties: name, path, target
 * address, offset, type, CRC and module info, plus UI flags for selecting, checking and binding.
 * Each instance starts with Mod from Global.ParseModuleInfo(0).
 */
using Ava6627DFU.Models;
using CommunityToolkit.Mvvm.ComponentModel;

namespace Ava6627DFU
{
    public partial class DownloadFile : ObservableObject
    {
        /// <summary>
        /// Public underscore-prefixed fields still get generated properties, here
        /// IsFileSelectEnabled, and only changes made through that property raise change
        /// notifications.
        /// </summary>
        [ObservableProperty] public bool _IsFileSelectEnabled=false;
        [ObservableProperty] private string _fileName=string.Empty;
        [ObservableProperty] private string _filePath = string.Empty;
        [ObservableProperty] private uint _address;
        [ObservableProperty] private bool _isBindingEnabled=true;
        [ObservableProperty] private bool _isChecked=false;
        [ObservableProperty] private string _name= string.Empty;
        [ObservableProperty] private uint _offset = 0;
        [ObservableProperty] private FileDetailType _type = FileDetailType.NA;
        [ObservableProperty] private uint _crc = 0;
        [ObservableProperty] private ModuleInfo _mod = Global.ParseModuleInfo(0);
        [ObservableProperty] private bool _isBindAddr;
    }
}
