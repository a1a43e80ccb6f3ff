/*
 * Groups raw frame buffers into CBFrameInfo exchanges listed in the observable Items collection.
 * It raises OnShowLog with the entry each buffer went to.
 */
using System.Collections.ObjectModel;

namespace Ava6627DFU.Models;

public class CBFrameList : ViewModeBase
{
    public delegate void ShowLog(CBFrameInfo info);
    public event ShowLog? OnShowLog;

    public ObservableCollection<CBFrameInfo> Items { get; set; } = new ObservableCollection<CBFrameInfo>();
    
    public void Push(bool send, byte[] buff)
    {
        if (buff == null || buff.Length < 7) return;

        int type = buff[2];
        int channel = buff[1] == 0xFF ? buff[5] : buff[6];
        
        CBFrameInfo? frame = null;
        // The first entry that has the same type and channel and is not done takes the buffer.
        // Once a receive marks it done, the next buffer for that pair starts a new entry.
        foreach (var item in Items)
        {
            if (item.FrameType != type) continue;
            if (item.Channel != channel) continue;
            if (item.IsDone) continue;
            frame = item;
            break;
        }

        if (frame == null)
        {
            frame = new CBFrameInfo(type, channel);
            frame.Update(send, buff);
            Items.Add(frame);
        }
        else
        {
            frame.Update(send, buff);
        }

        OnShowLog?.Invoke(frame);
    }
}
