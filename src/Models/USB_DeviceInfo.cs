/*
 * Holds one detected USB device or interface as plain fields filled by USB_Detector, with a
 * display string and a field-by-field comparison that drives change detection.
 */
namespace Ava6627DFU.Models;

public class USB_DeviceInfo
{
    public int Bus;
    public int Port;
    public int Num;
    public int Interface;
    public string Driver;
    public string Name;
    public string Vid;
    public string Pid;
    public bool Exist;

    public override string ToString()
    {
        return $"VID:{Vid} PID:{Pid} Driver:{Driver} {Name}";
    }

    /// <summary>
    /// Compares all nine fields, with strings compared by value. obj must not be null, since its
    /// fields are read directly.
    /// </summary>
    public bool IsEquals(USB_DeviceInfo obj)
    {
        if (this.Bus != obj.Bus) return false;
        else if (this.Port != obj.Port) return false;
        else if (this.Num != obj.Num) return false;
        else if (this.Interface != obj.Interface) return false;
        else if (this.Driver != obj.Driver) return false;
        else if (this.Name != obj.Name) return false;
        else if (this.Vid != obj.Vid) return false;
        else if (this.Pid != obj.Pid) return false;
        else if (this.Exist != obj.Exist) return false;
        else return true;
    }

}
