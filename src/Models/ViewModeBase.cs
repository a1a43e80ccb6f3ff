/*
 * Base class for bindable models. SetValue stores a new property value and raises PropertyChanged
 * with the calling property's name only when the value differs under the default equality
 * comparer. It returns whether the value changed.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.Serialization;
using System.Runtime.CompilerServices;

namespace Ava6627DFU.Models;

[Serializable]
[DataContract]
public class ViewModeBase : INotifyPropertyChanged
{
    /// <summary>
    /// The field target puts NonSerialized on the event's delegate field, so handlers are left out
    /// of binary serialization.
    /// </summary>
    [field: NonSerialized]
    public event PropertyChangedEventHandler? PropertyChanged;

    protected void OnPropertyChanged([CallerMemberName] string? name = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }

    protected virtual bool SetValue<T>(ref T storage, T value, [CallerMemberName] string name = "")
    {
        if (EqualityComparer<T>.Default.Equals(storage, value)) return false;

        storage = value;
        OnPropertyChanged(name);
        return true;
    }
}
