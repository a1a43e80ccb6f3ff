/*
 * Polls once a second on a thread of its own for USB devices and serial port names, and raises an
 * event only when a list differs from the one last reported. Start launches TimerDetector, which
 * calls GetUsbDevs in a loop until Stop or the finalizer sets IsQuit. GetUsbDevs calls the Windows
 * or Linux readers, compares their results with lsHids and lsPorts, stores any new list and
 * invokes OnHidChanged or OnSPortChanged. On Linux, devices come from parsing lsusb -tv output and
 * ports from listing /dev. On Windows, devices come from registry DeviceClasses keys matched
 * against WMI USB entities, and ports come from SerialPort.GetPortNames. A reader that returns
 * null leaves the stored list and its event untouched.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO.Ports;
using System.Linq;
using System.Management;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Win32;

namespace Ava6627DFU.Models;

public class USB_Detector
{
    public delegate void HidChanged(object sender, List<USB_DeviceInfo> hids);

    public delegate void SPortChanged(object sender, List<string> ports);

    public HashSet<USB_DeviceInfo> HidDevs { get; set; } = new();

    public HashSet<string> SerialPorts { get; set; } = new();

    /// <summary>
    /// Holds the device list last reported through OnHidChanged. It starts empty, so a first poll
    /// that finds no devices raises no event.
    /// </summary>
    public List<USB_DeviceInfo> lsHids = new();

    /// <summary>
    /// Holds the port list last reported through OnSPortChanged. GetUsbDevs adds an empty entry
    /// before comparing, so the first non-null poll always differs from this empty initial list and
    /// raises the event.
    /// </summary>
    public List<string> lsPorts = new();

    /// <summary>
    /// Subscribers receive the same list object that lsHids then holds.
    /// </summary>
    public event HidChanged OnHidChanged;

    public event SPortChanged OnSPortChanged;

    /// <summary>
    /// Stop or the finalizer sets this to end the polling loop. The loop clears it again on exit,
    /// so a later Start can poll.
    /// </summary>
    private bool IsQuit = false;

    public USB_Detector()
    {
    }

    ~USB_Detector()
    {
        IsQuit = true;
    }

    

    /// <summary>
    /// Each call starts another polling thread. A thread created this way is a foreground thread,
    /// so it keeps the process alive until Stop ends the loop.
    /// </summary>
    public void Start()
    {
        Thread thread = new Thread(TimerDetector);
        thread.Start();
    }

    public void Stop()
    {
        IsQuit = true;
    }

    /// <summary>
    /// The signature matches ParameterizedThreadStart; state is unused. The first poll runs one
    /// second after Start, and Stop takes effect only after the current sleep and poll finish.
    /// </summary>
    private void TimerDetector(object state)
    {
        while (IsQuit == false)
        {
            Thread.Sleep(1000);
            GetUsbDevs();
        }

        IsQuit = false;
    }

    /// <summary>
    /// This is async void so the Linux readers can be awaited, but the calling loop does not wait
    /// for those awaited parts to finish.
    /// </summary>
    private async void GetUsbDevs()
    {
        List<USB_DeviceInfo> hids = null;
        List<string> ports = null;
        // On any other operating system both lists stay null and nothing is reported.
        if (OperatingSystem.IsWindows())
        {
            hids = GetWindows_UsbDevs();
            ports = GetWindows_SerialPorts();
        }
        else if (OperatingSystem.IsLinux())
        {
            hids = await GetLinux_UsbDevs();
            ports = await GetLinux_SerialPorts();
        }

        if (hids != null)
        {
            bool isChanged = false;
            // Different counts mean a change. Equal counts are compared pairwise with IsEquals, so
            // the same devices in another order also count as a change.
            if (this.lsHids == null || hids.Count != this.lsHids.Count)
            {
                isChanged = true;
            }
            else
            {
                if (hids.Count == this.lsHids.Count)
                {
                    for (int i = 0; i < hids.Count; i++)
                    {
                        if (hids[i].IsEquals(lsHids[i]) == false) isChanged = true;
                    }
                }
                else
                {
                    isChanged = true;
                }
            }

            if (isChanged)
            {
                lsHids = hids;
                OnHidChanged?.Invoke(this, lsHids);
            }
        }

        if (ports != null)
        {
            // Every non-null port list gets an empty entry before it is compared and reported, so
            // Windows names such as COM3 arrive as [COM3, ""].
            if (ports.Contains("") == false) ports.Add("");
            // SequenceEqual is order-sensitive, so a reordered port list is reported as a change.
            if (lsPorts == null || ports.SequenceEqual(lsPorts) == false)
            {
                lsPorts = ports;
                OnSPortChanged?.Invoke(this, lsPorts);
            }
        }
    }

    /// <summary>
    /// Walks the lsusb -tv tree, carrying bus, port, device number, interface and driver from
    /// header lines down to the next ID line. An ID line becomes a device only when the carried
    /// driver contains usbhid, cdc_ or ftdi_. Returns null when the process cannot start, prints
    /// nothing, or throws.
    /// </summary>
    public static async Task<List<USB_DeviceInfo>> GetLinux_UsbDevs()
    {
        var dat = """
         /:  Bus 04.Port 1: Dev 1, Class=root_hub, Driver=xhci-hcd/1p, 5000M
             ID 1d6b:0003 Linux Foundation 3.0 root hub
             |__ Port 1: Dev 2, If 0, Class=Hub, Driver=hub/4p, 5000M
                 ID 05e3:0626 Genesys Logic, Inc. Hub
                 |__ Port 2: Dev 3, If 0, Class=Vendor Specific Class, Driver=r8152, 5000M
                     ID 0bda:8153 Realtek Semiconductor Corp. RTL8153 Gigabit Ethernet Adapter
         /:  Bus 03.Port 1: Dev 1, Class=root_hub, Driver=xhci-hcd/2p, 480M
             ID 1d6b:0002 Linux Foundation 2.0 root hub
             |__ Port 1: Dev 9, If 0, Class=Hub, Driver=hub/4p, 480M
                 ID 05e3:0610 Genesys Logic, Inc. Hub
                 |__ Port 3: Dev 11, If 0, Class=Vendor Specific Class, Driver=ftdi_sio, 12M            ID 0403:6015 Future Technology Devices International, Ltd Bridge(I2C/SPI/UART/FIFO)
                 |__ Port 1: Dev 10, If 6, Class=Communications, Driver=cdc_acm, 480M
                     ID 359f:3101
                 |__ Port 1: Dev 10, If 4, Class=Communications, Driver=cdc_acm, 480M
                     ID 359f:3101
                 |__ Port 1: Dev 10, If 2, Class=Communications, Driver=cdc_acm, 480M
                     ID 359f:3101
                 |__ Port 1: Dev 10, If 0, Class=Communications, Driver=cdc_acm, 480M
                     ID 359f:3101
                 |__ Port 1: Dev 10, If 7, Class=CDC Data, Driver=cdc_acm, 480M
                     ID 359f:3101
                 |__ Port 1: Dev 10, If 5, Class=CDC Data, Driver=cdc_acm, 480M
                     ID 359f:3101
                 |__ Port 1: Dev 10, If 3, Class=CDC Data, Driver=cdc_acm, 480M
                     ID 359f:3101
                 |__ Port 1: Dev 10, If 1, Class=CDC Data, Driver=cdc_acm, 480M
                     ID 359f:3101
             |__ Port 2: Dev 8, If 0, Class=Human Interface Device, Driver=usbhid, 12M
                 ID 0483:572b STMicroelectronics
         /:  Bus 02.Port 1: Dev 1, Class=root_hub, Driver=xhci-hcd/1p, 5000M
             ID 1d6b:0003 Linux Foundation 3.0 root hub
         /:  Bus 01.Port 1: Dev 1, Class=root_hub, Driver=xhci-hcd/2p, 480M
             ID 1d6b:0002 Linux Foundation 2.0 root hub

         """;
        try
        {
            using var p = Process.Start(new ProcessStartInfo("lsusb", "-tv")
            {
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true
            });
            if (p == null) return null;
            dat = p.StandardOutput.ReadToEnd();
            // Stderr is drained as well, so the process cannot block on a full error pipe before
            // it exits.
            p.StandardError.ReadToEnd();
            await p.WaitForExitAsync();

            if (string.IsNullOrWhiteSpace(dat)) return null;
            var lines = dat.Split("\n", StringSplitOptions.RemoveEmptyEntries);
            int bus = 0;
            int port = 0;
            int num = 0;
            int ifn = 0;
            int v = 0;
            string vid = "";
            string pid = "";
            string name = "";
            string driver = "";
            var lsDev = new List<USB_DeviceInfo>();
            foreach (var tmp in lines)
            {
                if (string.IsNullOrWhiteSpace(tmp)) continue;
                var line = tmp.Trim().TrimEnd('\r');
                // For "/:  Bus 04.Port 1: Dev 1, ...", characters 8 and 9 give bus 4 and character
                // 16 gives port 1, read as one digit only. Clearing driver here means the root
                // hub's own ID line never matches.
                if (line.StartsWith("/:  Bus"))
                {
                    vid = "";
                    pid = "";
                    driver = "";
                    if (int.TryParse(line.Substring(8, 2), out v)) bus = v;
                    if (int.TryParse(line.Substring(16, 1), out v)) port = v;
                }
                else if (line.StartsWith("|__ Port "))
                {
                    var vals = line.Split(",", StringSplitOptions.RemoveEmptyEntries);
                    // "|__ Port 1: Dev 10, If 6" gives port 1, device 10 and interface 6, each of
                    // any number of digits. A line not of that form keeps the earlier values.
                    var m = Regex.Match(line, @"^\|__ Port (\d+): Dev (\d+), If (\d+)");
                    if (int.TryParse(m.Groups[1].Value, out v)) port = v;
                    if (int.TryParse(m.Groups[2].Value, out v)) num = v;
                    if (int.TryParse(m.Groups[3].Value, out v)) ifn = v;
                    driver = "";
                    // Split on commas, "|__ Port 1: Dev 10, If 6, Class=Communications,
                    // Driver=cdc_acm, 480M" has " Driver=cdc_acm" as its fourth field.
                    // Substring(8) skips the leading space and "Driver=", leaving "cdc_acm".
                    if (vals.Length > 3)
                    {
                        driver = vals[3].Substring(8);
                    }
                }
                else if (line.StartsWith("ID "))
                {
                    // Fixed offsets on "ID 0403:6015 Future Technology..." give vid 0403, pid
                    // 6015, and the text from index 13 as the name. An ID line with no vendor text
                    // gives an empty name.
                    vid = line.Substring(3, 4);
                    pid = line.Substring(8, 4);
                    if (line.Length > 13)
                        name = line.Substring(13);
                    else
                        name = "";

                    // The driver is reset on every Bus and Port line, so each ID line is judged
                    // only by the header line just above it.
                    bool match = false;
                    if (driver.Contains("usbhid")) match = true;
                    if (driver.Contains("cdc_")) match = true;
                    if (driver.Contains("ftdi_")) match = true;
                    if (match)
                    {
                        var dev = new USB_DeviceInfo
                        {
                            Bus = bus,
                            Port = port,
                            Num = num,
                            Interface = ifn,
                            Vid = vid,
                            Pid = pid,
                            Driver = driver,
                            Name = name
                        };
                        lsDev.Add(dev);
                    }
                }
            }

            return lsDev;
        }
        catch (Exception e)
        {
            Console.ForegroundColor = ConsoleColor.Red;
            Console.WriteLine(e.Message);
        }

        return null;
    }


    /// <summary>
    /// Collects HID interface key names from the registry DeviceClasses tree, then keeps only those
    /// whose VID and PID text appears in a USB entity returned by WMI.
    /// </summary>
    static List<USB_DeviceInfo> GetWindows_UsbDevs()
    {
        if (OperatingSystem.IsWindows() == false) return new List<USB_DeviceInfo>();
        var deviceLst = new List<USB_DeviceInfo>();
        using RegistryKey root = Registry.LocalMachine.OpenSubKey("System\\CurrentControlSet\\Control\\DeviceClasses");
        if (root != null)
        {
            var d = root.GetSubKeyNames();
            foreach (string s in d)
            {
                using var classNode = root.OpenSubKey(s);
                if (classNode != null)
                {
                    foreach (var item in classNode.GetSubKeyNames())
                    {
                        if (item.Contains("HID#VID"))
                        {
                            // A key name must split on '#' into exactly seven parts. The fifth
                            // part, such as "VID_0483&PID_572B", splits into vid "0483" and pid
                            // "572B". Any extra &-part makes vals longer than two, and the key is
                            // skipped.
                            var strs = item.Split(new[] { "#", }, StringSplitOptions.None);
                            if (strs.Length != 7)
                            {
                                continue;
                            }

                            var vals = strs[4].Split(new[] { "VID_", "PID_", "&" },
                                StringSplitOptions.RemoveEmptyEntries);
                            if (vals.Length == 2)
                            {
                                deviceLst.Add(new USB_DeviceInfo()
                                {
                                    Name = item,
                                    Vid = vals[0],
                                    Pid = vals[1]
                                });
                            }
                        }
                        else if (item.ToUpper().Contains("HID#VID"))
                        {
                        }
                    }
                }
            }
        }

        // This HashSet compares by reference, so a registry entry matched by several WMI entities
        // is added only once.
        var devs = new HashSet<USB_DeviceInfo>();

        using (ManagementObjectSearcher searcher =
               new ManagementObjectSearcher("Select * From Win32_PnPEntity where DeviceID Like 'USB%'"))
        {
            ManagementObjectCollection allDevice = searcher.Get();
            if (allDevice?.Count > 0)
            {
                foreach (ManagementBaseObject item in allDevice)
                {
                    var id = (string)item.GetPropertyValue("DeviceID");
                    // A DeviceID such as USB\VID_0483&PID_572B\serial splits into USB, VID_0483,
                    // PID_572B and so on. More than three parts are needed before the VID and PID
                    // parts are read.
                    var ids = id.Split(new[] { "\\", "&" }, StringSplitOptions.None);
                    if (ids.Length > 3)
                    {
                        // Find returns only the first registry entry that contains both parts, and
                        // Contains is case-sensitive.
                        var dev = deviceLst.Find(x => x.Name != null && x.Name.Contains(ids[1]) && x.Name.Contains(ids[2]));
                        if (dev != null)
                        {
                            devs.Add(dev);
                        }
                    }
                }

                allDevice.Dispose();
            }
        }

        if (devs.Count > 0) return devs.ToList();
        return new List<USB_DeviceInfo>();
    }

    /// <summary>
    /// Returns null off Windows, which GetUsbDevs treats as nothing to report.
    /// </summary>
    public static List<string> GetWindows_SerialPorts()
    {
        if (OperatingSystem.IsWindows() == false) return null;
        return SerialPort.GetPortNames().ToList();
    }


    /// <summary>
    /// Lists /dev and keeps names containing any of the serial tty patterns, prefixed with /dev/,
    /// so ttyACM0 becomes /dev/ttyACM0. Returns null if ls cannot start or anything throws.
    /// </summary>
    public static async Task<List<string>> GetLinux_SerialPorts()
    {
        if (OperatingSystem.IsLinux() == false) return null;
        try
        {
            using var p = Process.Start(new ProcessStartInfo("ls", "/dev")
            {
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true
            });
            if (p == null) return null;
            var dat = p.StandardOutput.ReadToEnd();
            p.StandardError.ReadToEnd();
            await p.WaitForExitAsync();
            // ls writes one name per line when its output goes to a pipe, so each line is one
            // device name.
            var lines = dat.Split('\n');
            var lsPort = new List<string>();
            foreach (var s in lines)
            {
                bool match = false;
                if (s.Contains("ttyS0")) match = true;
                if (s.Contains("ttyAMA")) match = true;
                if (s.Contains("ttyACM")) match = true;
                if (s.Contains("ttyUSB")) match = true;
                if (s.Contains("ttyXRUSB")) match = true;
                if (match) lsPort.Add("/dev/" + s);
            }

            return lsPort;
        }
        catch (Exception e)
        {
            Console.ForegroundColor = ConsoleColor.Red;
            Console.WriteLine(e.Message);
        }

        return null;
    }

}
