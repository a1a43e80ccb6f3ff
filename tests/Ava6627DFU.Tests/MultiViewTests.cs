/*
 * Drives the batch view UcMultiDFU with ChipStub Chips on per-process links and a HidDevice
 * subclass for the control board. It checks channel rows, MAC and user-data rules, downloads into
 * chip memory, logs, statistics in the SQLite database and board frames. Open rebuilds the shared
 * static view model and view from deleted settings for each test. Set, PickPort and Pick then give
 * channels, ports and files as a user would, and Until pumps the dispatcher while waiting. Attach
 * joins a BoardLink through the view's USBHID fields, BoardSends queues board reports, and Frames
 * reads what the program wrote.
 */
using System.Diagnostics;
using System.Reflection;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Ava6627DFU.Models;
using Ava6627DFU.ViewModels;
using Ava6627DFU.Views;
using ChipStub;
using HidSharp;
using Microsoft.Data.Sqlite;
using Xunit;

namespace Ava6627DFU.Tests;

public class MultiViewTests
{
    /// <summary>
    /// The process id keeps links apart from other runs, and each test uses its own number.
    /// </summary>
    static string Link(int n) => $"/tmp/ttyUSB-multi{n}-{Environment.ProcessId}";
    /// <summary>
    /// VM is a property, so it always reads the static view model that Open last installed.
    /// </summary>
    static UcMultiViewModel VM => UcMultiDFU.ViewModel;

    /// <summary>
    /// These static fields hold the current test's view, its window's picker, and one MainWindow
    /// used only for language switches.
    /// </summary>
    static UcMultiDFU view;
    static Picker picker;
    static MainWindow main;

    /// <summary>The batch view in a window, joined as MainWindow joins it, from clean settings, in English.</summary>
    internal static UcMultiDFU Open()
    {
        // Deleting the settings file makes every test start from defaults, whatever an earlier
        // test saved.
        File.Delete(App.BaseDirectory + "SysParam.cfg");
        TestApp.Desktop();
        // A new MainWindowViewModel gives a fresh MultiDFU model, and the static
        // UcMultiDFU.ViewModel is set after Show.
        MainWindow.ViewModel = new MainWindowViewModel();
        view = new UcMultiDFU { DataContext = MainWindow.ViewModel.MultiDFU };
        var window = new Window { Content = view, Width = 1400, Height = 900 };
        picker = Picker.For(window);
        window.Show();
        UcMultiDFU.ViewModel = MainWindow.ViewModel.MultiDFU;
        view.InitDUT();
        Language("en-US");
        // Main windows (earlier tests' and the one switching the language) share one port scan and would refill the batch view's ports from /dev.
        var scan = typeof(MainWindow).GetField("UsbMon", BindingFlags.NonPublic | BindingFlags.Static)!.GetValue(null);
        typeof(USB_Detector).GetField("OnSPortChanged", BindingFlags.NonPublic | BindingFlags.Instance)!.SetValue(scan, null);
        return view;
    }

    /// <summary>The main window's language switch.</summary>
    internal static void Language(string lang)
    {
        (main ??= new MainWindow()).SwitchLanguage(lang == "zh-CN");
        // The MainWindow is created on first use and kept, so every switch, here and in later
        // tests, goes through the same window; Pump then runs the switch's queued UI work.
        Pump();
    }

    internal static void Pump() { Dispatcher.UIThread.RunJobs(); }

    /// <summary>
    /// This wait is synchronous: it runs UI jobs between 5 ms sleeps and fails the test after ms,
    /// 60 s by default.
    /// </summary>
    internal static void Until(Func<bool> done, int ms = 60000)
    {
        var sw = Stopwatch.StartNew();
        while (!done())
        {
            Assert.True(sw.ElapsedMilliseconds < ms, "timed out");
            Dispatcher.UIThread.RunJobs();
            Thread.Sleep(5);
        }
    }

    /// <summary>
    /// Raising ClickEvent and then pumping lets the handler's synchronous part and queued UI work
    /// finish before the caller checks.
    /// </summary>
    internal static void Click(Button b) { b.RaiseEvent(new RoutedEventArgs(Button.ClickEvent)); Pump(); }

    /// <summary>Channel count and ports as a user gives them: the count box, then Set.</summary>
    internal static void Set(UcMultiDFU v, int n, params string[] ports)
    {
        // The first NumericUpDown in the view is the channel count box.
        v.GetVisualDescendants().OfType<NumericUpDown>().First().Value = n;
        // Ports are given directly instead of scanned; Open stopped the scan from refilling them
        // by clearing the port-change handler.
        v.ports = ports;
        Click(v.FindControl<Button>("BtnSet")!);
    }

    /// <summary>A file picked with the row's Select button, then ticked.</summary>
    internal static byte[] Pick(int row, int size, int seed)
    {
        var data = new byte[size];
        // A fixed seed gives the same contents every run, in a file named by the seed.
        new Random(seed).NextBytes(data);
        picker.Path = Path.Combine(Path.GetTempPath(), $"multi-{seed}.bin");
        File.WriteAllBytes(picker.Path, data);
        // CheckBox derives from Button, so excluding it leaves the row's Select button.
        Click(view.FindControl<DataGrid>("GridFiles")!.GetVisualDescendants().OfType<Button>().First(b => b is not CheckBox && b.DataContext == VM.DownloadFiles[row]));
        VM.DownloadFiles[row].IsSelected = true;
        return data;
    }

    internal static void Type(TextBox t, string text) { t.Text = text; Pump(); }

    static bool IsRed(IBrush b) => b is SolidColorBrush s && s.Color == Colors.Red;

    [AvaloniaFact]
    public void Set_GivesOneRowPerChannelWithBothPorts_APortPickedOnRow1LeavesRow2List()
    {
        using var c1 = Chip.Start(Link(10));
        using var c2 = Chip.Start(Link(11));
        var v = Open();
        // The trailing empty string is offered too, and every row lists all three entries.
        Set(v, 2, c1.Link, c2.Link, "");
        Assert.Equal(2, VM.DownLoadModels.Count);
        Assert.All(VM.DownLoadModels, m => Assert.Equal([c1.Link, c2.Link, ""], m.Ports));
        PickPort(v, 0, c1.Link);
        Assert.Equal(c1.Link, VM.DownLoadModels[0].CurrPort);
        Assert.Equal(c1.Link, v.GetVisualDescendants().OfType<SplitButton>().First(b => b.DataContext == VM.DownLoadModels[0]).Content);
        // Row 1's list loses the port that row 0 took but keeps the empty entry.
        Assert.Equal([c2.Link, ""], VM.DownLoadModels[1].Ports);
    }

    static string LastLogs(int n = 8) => string.Join("\n", VM.Logs.TakeLast(n));

    [AvaloniaFact]
    public void MacRange_ColoursAndRefusals_EndChecksAll48Bits()
    {
        var v = Open();
        Pick(0, 4096, 1);
        v.FindControl<CheckBox>("CkMacAddr")!.IsChecked = true;
        Pump();
        Assert.True(VM.IsMacAddr);
        Assert.Equal(0, v.FindControl<TabControl>("TabMACPrivateKey")!.SelectedIndex);
        var start = v.FindControl<MaskedTextBox>("MtbMacStart")!;
        var end = v.FindControl<MaskedTextBox>("MtbMacEnd")!;
        Type(start, "11:22:33:44:55:00");
        // The range 0x112233445500 to 0x11223344550F holds sixteen addresses, and the start is
        // shown as the current one.
        Type(end, "11:22:33:44:55:0F");
        Pump();
        Assert.False(IsRed(VM.BluetoothAddressStartColor) || IsRed(VM.BluetoothAddressEndColor));
        Assert.Equal("11:22:33:44:55:00", VM.BluetoothAddressCurrent);
        Assert.Equal(0x11223344550FUL, VM.UBluetoothAddressEnd);
        // the end check covers all 48 bits
        Type(end, "FF:FF:FF:FF:FF:FF");
        Assert.True(IsRed(VM.BluetoothAddressEndColor));
        // reversed, then malformed: red, and Download refuses with the code's message
        Type(end, "11:22:33:44:54:00");
        // An end below the start turns both boxes red.
        Assert.True(IsRed(VM.BluetoothAddressStartColor) && IsRed(VM.BluetoothAddressEndColor));
        Click(v.FindControl<Button>("BtnDownloadAll")!);
        Assert.Contains("Bluetooth address error!", LastLogs());
        Type(end, "11:22:33:44:55:0F");
        Assert.False(IsRed(VM.BluetoothAddressEndColor));
        // G is not a hex digit, so the start box turns red.
        Type(start, "11:22:33:44:55:0G");
        Assert.True(IsRed(VM.BluetoothAddressStartColor));
        VM.Logs.Clear();
        Click(v.FindControl<Button>("BtnDownloadAll")!);
        Assert.Contains("Bluetooth address error!", LastLogs());
    }

    [AvaloniaFact]
    public void UserDataAndSecurityOptions_RuleTheirFields_KeyInProgramFolderIsKept()
    {
        var v = Open();
        Pick(0, 4096, 1);
        var user = v.FindControl<TextBox>("TxbUserData")!;
        Type(user, "00 11 22 33 44 55 66 77");
        // Eight hex bytes parse in typed order and colour the box green.
        Assert.Equal(new byte[] { 0, 0x11, 0x22, 0x33, 0x44, 0x55, 0x66, 0x77 }, VM.BUserData);
        Assert.Equal(Colors.Green, VM.UserDataColor.Color);
        // Two bytes are too few: BUserData becomes empty rather than null, and the box turns red.
        Type(user, "0011");
        Assert.Empty(VM.BUserData);
        Assert.True(IsRed(VM.UserDataColor));
        Click(v.FindControl<Button>("BtnDownloadAll")!);
        Assert.Contains("Invalid UserData!", LastLogs());
        Type(user, "");
        // An empty box means no user data at all, shown by null.
        Assert.Null(VM.BUserData);

        // security on without a key: tab 1, chip lock cleared, Download refused
        VM.IsChipLock = true;
        v.FindControl<CheckBox>("CkEnableSafe")!.IsChecked = true;
        Pump();
        Assert.Equal(1, v.FindControl<TabControl>("TabMACPrivateKey")!.SelectedIndex);
        Assert.False(VM.IsChipLock);
        VM.Logs.Clear();
        Click(v.FindControl<Button>("BtnDownloadAll")!);
        Assert.Contains("encrypted files cannot be empty", LastLogs());

        // a key picked in the program's folder is kept relative to it and still loads at Download
        var key = Enumerable.Range(1, 32).Select(i => (byte)i).ToArray();
        // The key is saved in the program folder and named relative to it.
        AppSettings.Save(App.BaseDirectory + "multi-test.key", key, true);
        VM.PrivateKeyPath = "multi-test.key";
        VM.Logs.Clear();
        var cwd = Directory.GetCurrentDirectory();
        Directory.SetCurrentDirectory(Path.GetTempPath()); // started from elsewhere, as `dotnet run` does
        try { Click(v.FindControl<Button>("BtnDownloadAll")!); }
        finally { Directory.SetCurrentDirectory(cwd); }
        // The relative path was resolved against the program folder, not the working directory, so
        // the key loaded.
        Assert.DoesNotContain("encrypted files cannot be empty", LastLogs());
        Assert.Equal(key, VM.BPrivateKey);

        // security off drops the key and the options that need it
        VM.IsCloseSWD = VM.IsOpenSecureboot = true;
        v.FindControl<CheckBox>("CkEnableSafe")!.IsChecked = false;
        Pump();
        Assert.Equal(0, v.FindControl<TabControl>("TabMACPrivateKey")!.SelectedIndex);
        Assert.Null(VM.BPrivateKey);
        Assert.False(VM.IsCloseSWD || VM.IsOpenSecureboot);
    }

    [AvaloniaFact]
    public void FilesGrid_CheckCellToggles_SelectButtonNamesItsRow_MissingFileRefused()
    {
        var v = Open();
        var grid = v.FindControl<DataGrid>("GridFiles")!;
        var window = (Window)TopLevel.GetTopLevel(v)!;
        // The default file list has seven rows.
        Assert.Equal(7, grid.GetVisualDescendants().OfType<DataGridRow>().Count());
        var cell = grid.GetVisualDescendants().OfType<DataGridCell>().First(c => c.Content is CheckBox && c.DataContext == VM.DownloadFiles[1]);
        var at = cell.TranslatePoint(new Point(cell.Bounds.Width / 2, cell.Bounds.Height / 2), window)!.Value;
        // A mouse click on the check cell, rather than a property set, toggles the selection.
        window.MouseDown(at, Avalonia.Input.MouseButton.Left);
        window.MouseUp(at, Avalonia.Input.MouseButton.Left);
        Pump();
        Assert.True(VM.DownloadFiles[1].IsSelected);
        var select = grid.GetVisualDescendants().OfType<Button>().First(b => b is not CheckBox && b.DataContext == VM.DownloadFiles[1]);
        // The Select button's Tag names its row, and its label follows the language.
        Assert.Equal("APP", select.Tag);
        Assert.Equal("Select", select.Content);
        Language("zh-CN");
        Assert.Equal("选择", select.Content);
        Language("en-US");

        // a selected file that is gone is dropped, leaving nothing to download
        VM.DownloadFiles[1].Path = "/nonexistent/app.bin";
        Click(v.FindControl<Button>("BtnDownloadAll")!);
        Assert.Contains("Please select files to be downloaded!", LastLogs());
        // The missing file's row is unticked as it is dropped.
        Assert.False(VM.DownloadFiles[1].IsSelected);
        // so is a file list with no rows at all
        VM.DownloadFiles.Clear();
        VM.Logs.Clear();
        Click(v.FindControl<Button>("BtnDownloadAll")!);
        Assert.Contains("Please select files to be downloaded!", LastLogs());
    }

    [AvaloniaFact]
    public void LogList_AndDayFile_ShowARun_ClearEmptiesTheList()
    {
        using var c1 = Chip.Start(Link(12));
        var v = Open();
        // One channel is set, plus the empty port entry.
        Set(v, 1, c1.Link, "");
        PickPort(v, 0, c1.Link);
        Pick(0, 4096, 61);
        // RowButton 0 downloads only row 1's channel.
        Click(RowButton(v, 0));
        AllDone();
        var line = $"1#:{c1.Link} Download successfully!";
        Until(() => VM.Logs.Any(l => l.Contains(line)));
        // Runs without a MAC range log to the Log/NoMacAddr folder, one file per day named
        // yyyyMMdd.txt.
        Assert.Contains(line, File.ReadAllText(App.BaseDirectory + "/Log/NoMacAddr/" + DateTime.Now.ToString("yyyyMMdd") + ".txt"));
        var list = v.GetVisualDescendants().OfType<ListBox>().First(l => l.ItemsSource == VM.Logs);
        // The list keeps its last entry selected.
        Assert.Equal(VM.Logs.Count - 1, list.SelectedIndex);
        Click(v.GetVisualDescendants().OfType<Button>().First(b => Equals(b.Content, "Clear log")));
        Assert.Empty(VM.Logs);
    }

    /// <summary>The board as MainWindow connects it; its reports go through USBHID's receive queue.</summary>
    internal static BoardLink Attach(UcMultiDFU v)
    {
        var board = new BoardLink();
        // The view's USBHID object gets the stream, the device and a receiver built from a fixed
        // report descriptor, the fields that are filled when a board connects.
        v.UsbHID.hidStream = new BoardStream(board);
        v.UsbHID.hidDevice = board;
        v.UsbHID.hidRecv = new HidSharp.Reports.Input.HidDeviceInputReceiver(new HidSharp.Reports.ReportDescriptor(
            [0x06, 0x00, 0xFF, 0x09, 0x01, 0xA1, 0x01, 0x15, 0x00, 0x26, 0xFF, 0x00, 0x75, 0x08, 0x95, 0x40,
             0x09, 0x01, 0x81, 0x02, 0x09, 0x01, 0x91, 0x02, 0xC0]));
        // Uc_OnConnectChanged(true) then marks the board connected, which is checked as
        // IsConnectUSB.
        v.Uc_OnConnectChanged(true);
        return board;
    }

    /// <summary>A board command frame (0xFF, type, length 1, channel, sum) as a 65-byte report.</summary>
    internal static void BoardSends(UcMultiDFU v, byte type, byte channel)
    {
        // Byte 0 is the report id; the frame goes in bytes 1 to 5, and the low byte of its sum in
        // byte 6.
        var report = new byte[65];
        byte[] frame = [0xFF, type, 0x01, 0x00, channel];
        frame.CopyTo(report, 1);
        // For START (0x80) on channel 5 the sum is 0xFF + 0x80 + 0x01 + 0x05 = 0x185, so 0x85 is
        // sent.
        report[6] = (byte)frame.Sum(b => b);
        // Reports are queued as if received, so they pass through the view's own handling.
        lock (v.UsbHID.queueRecv) v.UsbHID.queueRecv.Enqueue(report);
    }

    /// <summary>Frames the program wrote to the board, without the report id and padding.</summary>
    internal static List<string> Frames(BoardLink b)
    {
        // The copy is taken under the same lock that BoardStream.Write adds under, and gives bytes
        // 1 to 7 of each report as hex.
        lock (b.Written) return b.Written.Select(r => Convert.ToHexString(r, 1, 7)).ToList();
    }

    [AvaloniaFact]
    public void ControlBoard_StartFrames_StartDownloads_AndAreAnswered()
    {
        using var c1 = Chip.Start(Link(8));
        var v = Open();
        Set(v, 2, c1.Link, "");
        PickPort(v, 0, c1.Link);
        var mbr = Pick(0, 4096, 41);
        var board = Attach(v);
        Assert.True(VM.IsConnectUSB);
        // START replies are 0xEE, START, status (0 success, 1 fail), length 1, channel, sum
        BoardSends(v, 0x80, 5);
        Until(() => Frames(board).Contains("EE800101000575"));
        Assert.Contains("CtrlBoard Channel", LastLogs());
        // Channel 1 is the second row, whose port is empty, so it is refused with status 1 too.
        BoardSends(v, 0x80, 1);
        Until(() => Frames(board).Contains("EE800101000171"));
        Assert.Contains("Port is empty", VM.DownLoadModels[1].PrgShowText);
        // Channel 0 is the first row, with chip c1: status 0, sum 0x16F giving 6F, and the
        // download starts.
        BoardSends(v, 0x80, 0);
        Until(() => Frames(board).Contains("EE80000100006F"));
        // then the result: 0xFF, DOWNLOADINFO, length 2, channel 0, SUCCESS, sum
        Until(() => Frames(board).Contains("FF820200000184"));
        // the channel is released only after its result is reported; the board's frames are sent from a queue
        AllDone();
        Assert.Equal(mbr, c1.Peek(0x402000, mbr.Length));
        Assert.Contains("[CtrlBoard]", LastLogs());
        // a manual Download all reports BUSY per channel with a port
        Click(v.FindControl<Button>("BtnDownloadAll")!);
        AllDone();
        // The BUSY report differs from the success one only in its status byte, 03 instead of 01,
        // and in its sum, 0x86.
        Until(() => Frames(board).Contains("FF820200000386"));
        // the board's answer to a status report sets its status and starts nothing
        var report = new byte[65];
        // This is an 0xEE answer to DOWNLOADINFO with status 1 for channel 0; its sum goes after
        // the six bytes, at report index 7.
        byte[] answer = [0xEE, 0x82, 0x01, 0x01, 0x00, 0x00];
        answer.CopyTo(report, 1);
        report[7] = (byte)answer.Sum(x => x);
        lock (v.UsbHID.queueRecv) v.UsbHID.queueRecv.Enqueue(report);
        Until(() => v.UsbHID.currStatus == CtrlBoard.FRAME_STATUS.FAIL);
        Pump();
        // Only the board's status changes; row 1 stays unlocked, so no download began.
        Assert.False(VM.DownLoadModels[0].LockUI);
    }

    /// <summary>A row's port picked from its port list, as a user does.</summary>
    internal static void PickPort(UcMultiDFU v, int row, string port)
    {
        // The port list lives in this split button's flyout, which is shown so its ListBox exists
        // before the port is selected.
        var split = v.FindControl<DataGrid>("GridChannels")!.GetVisualDescendants().OfType<SplitButton>().First(b => b.DataContext == VM.DownLoadModels[row]);
        ((Flyout)split.Flyout!).ShowAt(split);
        Pump();
        ((ListBox)((Flyout)split.Flyout).Content!).SelectedItem = port;
        // The flyout is hidden afterwards, as a user's choice would close it.
        split.Flyout.Hide();
        Pump();
    }

    /// <summary>
    /// Row buttons are tagged 1-based, so row 0 carries Tag 1.
    /// </summary>
    internal static Button RowButton(UcMultiDFU v, int row) =>
        v.FindControl<DataGrid>("GridChannels")!.GetVisualDescendants().OfType<Button>().First(b => Equals(b.Tag, row + 1));

    /// <summary>
    /// Done when the view and every channel have released LockUI.
    /// </summary>
    static void AllDone() => Until(() => !VM.LockUI && VM.DownLoadModels.All(m => !m.LockUI));

    /// <summary>
    /// Reads the success and failure counters for a name from the program's SQLite database, giving
    /// (0, 0) if no row exists yet.
    /// </summary>
    static (long Succeed, long Failed) Qty(string name)
    {
        using var db = new SqliteConnection($"Data Source={App.BaseDirectory}Data/6627.db");
        db.Open();
        var cmd = db.CreateCommand();
        cmd.CommandText = "select Succeed, Failed from StatisticQtyTable where Name = $n";
        cmd.Parameters.AddWithValue("$n", name);
        using var r = cmd.ExecuteReader();
        return r.Read() ? (r.GetInt64(0), r.GetInt64(1)) : (0, 0);
    }

    [AvaloniaFact]
    public void Download_Row1FlashesOnlyChip1_AllFlashesBoth_BarsEndGreen()
    {
        using var c1 = Chip.Start(Link(1));
        using var c2 = Chip.Start(Link(2));
        var v = Open();
        Set(v, 2, c1.Link, c2.Link, "");
        PickPort(v, 0, c1.Link);
        PickPort(v, 1, c2.Link);
        var mbr = Pick(0, 4096, 11);
        var app = Pick(1, 10000, 12);
        var steps = new List<int>();
        // Every PrgValue the first row reports is kept, to show that progress advanced in steps.
        VM.DownLoadModels[0].PropertyChanged += (_, e) => { if (e.PropertyName == "PrgValue") lock (steps) steps.Add(VM.DownLoadModels[0].PrgValue); };

        Click(RowButton(v, 0));
        // LockUI is already set when the click returns, before any waiting.
        Assert.True(VM.DownLoadModels[0].LockUI);
        AllDone();
        // Status 2 goes with the green bar and success text on a finished row; status 3 appears on
        // failed rows in later tests.
        Assert.Equal(2, VM.DownLoadModels[0].Status);
        Assert.Same(UcDUT.brushGreen, VM.DownLoadModels[0].PrgColor);
        Assert.StartsWith("Download successfully!", VM.DownLoadModels[0].PrgShowText);
        Assert.Equal(VM.DownLoadModels[0].PrgMaximum, VM.DownLoadModels[0].PrgValue);
        lock (steps) Assert.True(steps.Distinct().Count() > 5, string.Join(",", steps));
        Assert.Equal(mbr, c1.Peek(0x402000, mbr.Length));
        Assert.Equal(app, c1.Peek(0x404000, app.Length));
        // Chip 2's bytes from 0x402000 for 0x4000, which cover the MBR and the start of the APP,
        // stay blank after row 1's download.
        Assert.All(c2.Peek(0x402000, 0x4000), b => Assert.Equal(0xFF, b));
        Assert.NotEqual(2, VM.DownLoadModels[1].Status);

        // The baud box is found by its items source, and Download all applies the chosen rate to
        // the view model.
        v.GetVisualDescendants().OfType<ComboBox>().First(c => c.ItemsSource == VM.Baudrates).SelectedItem = 921600;
        Click(v.FindControl<Button>("BtnDownloadAll")!);
        Assert.Equal(921600, VM.Baudrate);
        Assert.True(VM.DownLoadModels.All(m => m.LockUI));
        AllDone();
        Assert.All(VM.DownLoadModels, m => Assert.True(m.PrgColor == UcDUT.brushGreen, m.PrgShowText));
        // Each channel logs the rate change with its 1-based number, here channel 2.
        Assert.Contains(VM.Logs, l => l.Contains("2#: Successfully set baud rate!"));
        Assert.Equal(mbr, c2.Peek(0x402000, mbr.Length));
        Assert.Equal(app, c2.Peek(0x404000, app.Length));
    }

    [AvaloniaFact]
    public void ContinuousDownload_RunsASecondRound_StatisticsCountSuccessesAndAGonePort()
    {
        using var c1 = Chip.Start(Link(3));
        using var c2 = Chip.Start(Link(4));
        // Not in a using: this chip is disposed below, after its port was picked, to leave a row
        // whose port is gone.
        var c3 = Chip.Start(Link(5));
        var v = Open();
        Set(v, 3, c1.Link, c2.Link, c3.Link, "");
        PickPort(v, 0, c1.Link);
        PickPort(v, 1, c2.Link);
        PickPort(v, 2, c3.Link);
        Pick(0, 4096, 21);
        c3.Dispose(); // the third channel's chip is unplugged
        var before = Qty("NoMac");

        v.FindControl<CheckBox>("CkContinueDownload")!.IsChecked = true;
        Click(v.FindControl<Button>("BtnDownloadAll")!);
        // Unticking after DownloadCount reaches 1 lets the running round finish without starting
        // another.
        Until(() => VM.DownloadCount == 1);
        v.FindControl<CheckBox>("CkContinueDownload")!.IsChecked = false;
        AllDone();
        Assert.Equal(1, VM.DownloadCount);
        var after = Qty("NoMac");
        // Two rounds of two working channels and one gone channel give 2×2 = 4 successes and 2
        // failures, counted under NoMac since no MAC range is used.
        Assert.Equal((before.Succeed + 4, before.Failed + 2), after);
        // Status 3 marks the failed row.
        Assert.Equal(3, VM.DownLoadModels[2].Status);
        Assert.Contains("Serial port opening failed!", VM.DownLoadModels[2].PrgShowText);
    }

    [AvaloniaFact]
    public void MacRange_GivesEachChipItsOwnAddress_InTableAndConfig_NextRunTakesTheNext()
    {
        using var c1 = Chip.Start(Link(6));
        using var c2 = Chip.Start(Link(7));
        var v = Open();
        Set(v, 2, c1.Link, c2.Link, "");
        PickPort(v, 0, c1.Link);
        PickPort(v, 1, c2.Link);
        Pick(0, 4096, 31);
        using (var db = new SqliteConnection($"Data Source={App.BaseDirectory}Data/6627.db"))
        {
            db.Open();
            var cmd = db.CreateCommand();
            // The test's addresses are removed first, so earlier runs do not leave them counted as
            // used.
            cmd.CommandText = "CREATE TABLE IF NOT EXISTS MacAddrTable (Addr INTEGER PRIMARY KEY NOT NULL, Time String); delete from MacAddrTable where Addr between $a and $b;";
            cmd.Parameters.AddWithValue("$a", 0x112233445500L);
            cmd.Parameters.AddWithValue("$b", 0x11223344550FL);
            cmd.ExecuteNonQuery();
        }
        v.FindControl<CheckBox>("CkMacAddr")!.IsChecked = true;
        Type(v.FindControl<MaskedTextBox>("MtbMacStart")!, "11:22:33:44:55:00");
        Type(v.FindControl<MaskedTextBox>("MtbMacEnd")!, "11:22:33:44:55:0F");

        // The round value is the expected last MAC byte of row 0: the first run takes 00 and 01,
        // the next 02 and 03.
        foreach (var round in new[] { 0, 2 })
        {
            Click(v.FindControl<Button>("BtnDownloadAll")!);
            AllDone();
            var chips = new[] { c1, c2 };
            for (int i = 0; i < 2; i++)
            {
                Assert.Equal(2, VM.DownLoadModels[i].Status);
                byte[] mac = [0x11, 0x22, 0x33, 0x44, 0x55, (byte)(round + i)];
                Assert.Equal(mac, VM.DownLoadModels[i].ArrBlueTooth);
                // The config block starts 0x4000 below the flash end, and the address is 8451
                // bytes into it; with 512 KiB, 0x400000 + 0x80000 - 0x4000 + 8451 = 0x47E103.
                uint cfg = (uint)(0x400000 + v.UcDUTs[i].Board.FlashSize - 0x4000) + 8451;
                // The chip holds the address least significant byte first, the reverse of
                // ArrBlueTooth.
                Assert.Equal(mac.Reverse(), chips[i].Peek(cfg, 6));
                // Every address written is recorded in the database as used.
                Assert.True(v.IsMacInDB(HexConverter.ToValue(mac), out _));
            }
        }
    }

    [AvaloniaFact]
    public void Download_EncryptionReachesTheOptionBytes_AFailedMacSaveShowsAsFailure()
    {
        using var c1 = Chip.Start(Link(9));
        var v = Open();
        Set(v, 1, c1.Link, "");
        PickPort(v, 0, c1.Link);
        Pick(0, 4096, 51);
        c1.Poke(0x40002008, [1, 2, 3, 4, 5, 6]); // the chip's UID, which encryption needs
        v.FindControl<CheckBox>("CkEncryptFlash")!.IsChecked = true;
        Click(RowButton(v, 0));
        AllDone();
        Assert.Equal(2, VM.DownLoadModels[0].Status);
        Assert.Equal(0x00, c1.Peek(0x401001, 1)[0]);

        v.FindControl<CheckBox>("CkEncryptFlash")!.IsChecked = false;
        v.FindControl<CheckBox>("CkMacAddr")!.IsChecked = true;
        Type(v.FindControl<MaskedTextBox>("MtbMacStart")!, "11:22:33:44:56:00");
        Type(v.FindControl<MaskedTextBox>("MtbMacEnd")!, "11:22:33:44:56:0F");
        using var db = new SqliteConnection($"Data Source={App.BaseDirectory}Data/6627.db");
        db.Open();
        var cmd = db.CreateCommand();
        // This range is cleared first, then its first address is inserted while the download runs.
        cmd.CommandText = "CREATE TABLE IF NOT EXISTS MacAddrTable (Addr INTEGER PRIMARY KEY NOT NULL, Time String); delete from MacAddrTable where Addr between $a and $b;";
        cmd.Parameters.AddWithValue("$a", 0x112233445600L);
        cmd.Parameters.AddWithValue("$b", 0x11223344560FL);
        cmd.ExecuteNonQuery();
        Click(RowButton(v, 0));
        // another station stores the same address while this one downloads
        cmd.CommandText = "insert into MacAddrTable(Addr, Time) values($a, '')";
        // The insert comes right after the click, before AllDone, so the row's address save then
        // finds 0x112233445600 already taken.
        cmd.ExecuteNonQuery();
        AllDone();
        // The row ends as a failure, with status 3, a red bar and the save message.
        Assert.Equal(3, VM.DownLoadModels[0].Status);
        Assert.Same(UcDUT.brushRed, VM.DownLoadModels[0].PrgColor);
        Assert.Equal("Failed to save MAC address!", VM.DownLoadModels[0].PrgShowText);
    }
}

/// <summary>The control board's end of the HID link: 65-byte reports, what the program writes is kept.</summary>
class BoardLink : HidDevice
{
    /// <summary>
    /// Every report the program writes is kept in order here; readers must lock the list.
    /// </summary>
    public readonly List<byte[]> Written = new();
    public override string DevicePath => "board";
    public override int ProductID => 0x5750;
    public override int VendorID => 0x0483;
    public override int ReleaseNumberBcd => 0;
    public override int GetMaxInputReportLength() => 65;
    public override int GetMaxOutputReportLength() => 65;
    public override int GetMaxFeatureReportLength() => 0;
    public override string GetFileSystemName() => "";
    public override bool HasImplementationDetail(Guid detail) => false;
    /// <summary>
    /// Opening a stream this way is refused, because Attach builds the BoardStream itself.
    /// </summary>
    protected override DeviceStream OpenDeviceDirectly(OpenConfiguration c) => throw new NotSupportedException();
}

class BoardStream(BoardLink board) : HidStream(board)
{
    /// <summary>
    /// Keeps a copy of the written slice under the list's lock, which Frames also takes while
    /// reading.
    /// </summary>
    public override void Write(byte[] buffer, int offset, int count) { lock (board.Written) board.Written.Add(buffer[offset..(offset + count)]); }
    /// <summary>
    /// Reads return no data, so board reports reach the view only through queueRecv.
    /// </summary>
    public override int Read(byte[] buffer, int offset, int count) => 0;
    public override void GetFeature(byte[] buffer, int offset, int count) { }
    public override void SetFeature(byte[] buffer, int offset, int count) { }
    public override int ReadTimeout { get; set; }
    public override int WriteTimeout { get; set; }
}
