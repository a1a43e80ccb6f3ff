/*
 * Holds one selectable file entry for a download list; the toolkit generates a notifying property
 * from each underscored field, such as IsSelected from _IsSelected.
 */
using System;
using CommunityToolkit.Mvvm.ComponentModel;
using Ava6627DFU.Models;

namespace Ava6627DFU.ViewModels;

public partial class DownloadFile : ObservableObject
{
    /// <summary>
    /// These fields are public, so writing them directly skips the change notification.
    /// </summary>
    [ObservableProperty]
    public bool _IsSelected;
    [ObservableProperty]
    public string _Name;
    [ObservableProperty]
    public string _Path;
    [ObservableProperty]
    public UInt32 _Address;
    [ObservableProperty]
    public Int64 _Length;
    [ObservableProperty]
    public string _Size;
    [ObservableProperty]
    public FileDetailType _Type;
}
