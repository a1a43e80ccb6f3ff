/*
 * Drives UcDebug in headless Avalonia windows against ChipStub Chips, one serial link per Host,
 * and checks chip memory, logs, message boxes and saved files. Host builds the window, view and
 * view model, gives each a fresh /dev/ttyUSB link and makes its window the dialog owner. Click,
 * Answer and Until then act and wait as a user would. Hex and Dir make input files under the
 * program folder, whose paths the view shows relative to it. Tests poll with Until because the
 * view's work finishes asynchronously on the UI thread.
 */
using System.Diagnostics;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Ava6627DFU.Models;
using Ava6627DFU.ViewModels;
using Ava6627DFU.Views;
using ChipStub;
using Xunit;

namespace Ava6627DFU.Tests;

/// <summary>
/// The debug view (UcDebug) on the stand-in chip, driven as a user drives it: mouse clicks on its
/// buttons and grid cells, text typed into its boxes, menu items clicked, message boxes answered.
/// File pickers answer with a path set by the test, as the user would pick it. The class runs
/// alone: the language flag and the dialog owner are static.
/// </summary>
[CollectionDefinition(nameof(DebugViewTests), DisableParallelization = true)]
[Collection(nameof(DebugViewTests))]
public class DebugViewTests
{
    /// <summary>
    /// Host links start at /dev/ttyUSB61, since the first Increment returns 61, clear of the
    /// /dev/ttyUSB59 that the port-listing test starts itself.
    /// </summary>
    static int next = 60;

    /// <summary>A window holding the view, joined to its view model as MainWindow joins them.</summary>
    sealed class Host : IDisposable
    {
        public readonly Window Win;
        public readonly UcDebug View = new();
        public readonly UcDebugViewModel Vm = new();
        public readonly Chip Chip;
        public readonly Picker Picker;

        public Host(bool locked = false, bool needRoot = false, bool chip = true)
        {
            // English is forced because the asserts compare logged and shown text.
            WorkOnBoards.isChinese = false;
            string link = "/dev/ttyUSB" + Interlocked.Increment(ref next);
            // With chip false no device is made at the link, so opening the port fails.
            if (chip) Chip = Chip.Start(link, locked, needRoot);
            Win = new Window { Content = View, Width = 1400, Height = 900 };
            Picker = Picker.For(Win);
            // Message boxes open as windows owned by this static owner, which Answer and BoxText
            // search through Win.OwnedWindows.
            MainWindow.window = Win;
            View.DataContext = Vm;
            Win.Show();
            View.ViewModel = Vm;
            // Init runs after the window is shown and ViewModel is set, and CurrPort is set last
            // to the link that BtnOpen is expected to open.
            View.Init();
            Vm.CurrPort = link;
        }

        /// <summary>
        /// Lookups use the names in UcDebug's markup, and the null-forgiving operator turns a
        /// missing name into a NullReferenceException at use.
        /// </summary>
        public T Get<T>(string name) where T : Control => View.FindControl<T>(name)!;
        public bool Logged(string s) => Vm.Logs.Any(l => l.Contains(s));
        /// <summary>
        /// Only realised rows are found, so the grid must be laid out (the window is 1400×900) for
        /// the named row to exist.
        /// </summary>
        public DataGridRow Row(string name) => Get<DataGrid>("DgFiles").GetVisualDescendants().OfType<DataGridRow>()
            .First(r => (r.DataContext as ViewModels.DownloadFile)?.Name == name);
        public void Click(string name) => Click(Get<Control>(name));
        /// <summary>
        /// Raising ClickEvent directly needs no layout and works for menu items that are not open.
        /// </summary>
        public void Menu(string name) => Get<MenuItem>(name).RaiseEvent(new RoutedEventArgs(MenuItem.ClickEvent));

        /// <summary>A mouse click in the middle of the control.</summary>
        public void Click(Control c)
        {
            // Pending UI jobs run first, so bounds and enabled state are current before the point
            // is computed.
            Dispatcher.UIThread.RunJobs();
            var top = (Window)TopLevel.GetTopLevel(c)!;
            // The centre is mapped into window coordinates because headless MouseDown takes points
            // on the top level.
            var p = c.TranslatePoint(new Point(c.Bounds.Width / 2, c.Bounds.Height / 2), top)!.Value;
            top.MouseDown(p, MouseButton.Left);
            top.MouseUp(p, MouseButton.Left);
        }

        public async Task Open()
        {
            Click("BtnOpen");
            // An open that fails never sets UiOperEnable, so tests that expect failure click
            // BtnOpen themselves instead of calling this.
            await Until(() => Vm.UiOperEnable && Get<Button>("BtnOpen").IsEnabled);
        }

        /// <summary>Read config, waiting until its values have reached the boxes.</summary>
        public async Task ReadConfig()
        {
            Click("BtnReadConfig");
            // Re-enabled buttons are not enough: TxbUserData must also show Vm.UserData, so later
            // asserts on the boxes see the read values.
            await Until(() => Get<Button>("BtnReadConfig").IsEnabled && Get<TextBox>("TxbUserData").Text == Vm.UserData && Get<Button>("BtnWriteConfig").IsEnabled);
        }

        /// <summary>Waits for a message box on the window and presses its button.</summary>
        public async Task Answer(string button)
        {
            await Until(() => Win.OwnedWindows.Count > 0);
            // The newest owned window is taken, which is the message box just opened.
            var box = Win.OwnedWindows[^1];
            // Only visible buttons whose Content exactly equals the text count, so the label must
            // match the current language.
            Click(box.GetLogicalDescendants().OfType<Button>().First(b => b.IsEffectivelyVisible && b.Content as string == button));
            // Returns only after the box has closed, so the next step follows the answer.
            await Until(() => !Win.OwnedWindows.Contains(box));
        }

        /// <summary>
        /// Joins the text of every TextBox in the newest box, where the message text is found, as
        /// the ReadFilesEx range check uses it.
        /// </summary>
        public string BoxText() => string.Join(" ", Win.OwnedWindows[^1].GetLogicalDescendants().OfType<TextBox>().Select(t => t.Text));

        public void Dispose()
        {
            // The board's port is closed first and the chip is removed last, with the window
            // closed in between.
            View.Board.Close();
            Win.Close();
            Chip?.Dispose();
        }
    }

    /// <summary>
    /// Polls every 20 ms and throws TimeoutException after ms, 30 s by default; awaiting Task.Delay
    /// lets queued UI work run between checks.
    /// </summary>
    static async Task Until(Func<bool> cond, int ms = 30000)
    {
        var sw = Stopwatch.StartNew();
        while (!cond())
        {
            if (sw.ElapsedMilliseconds > ms) throw new TimeoutException();
            await Task.Delay(20);
        }
    }

    static string Dir(string name)
    {
        // The folder sits under App.BaseDirectory, so picked paths show relative to the program
        // folder, for example dbgtest/dl/app.bin.
        var d = Path.Combine(App.BaseDirectory, "dbgtest", name);
        Directory.CreateDirectory(d);
        return d;
    }

    /// <summary>Intel HEX text of data placed at address.</summary>
    static string Hex(byte[] data, uint address)
    {
        // Each record is the byte count, a 16-bit offset high byte first, the type, the data, then
        // a checksum that makes all bytes sum to 0 modulo 256.
        static string Rec(int type, uint at, byte[] b)
        {
            byte[] r = [(byte)b.Length, (byte)(at >> 8), (byte)at, (byte)type, .. b];
            return ":" + Convert.ToHexString(r) + ((byte)-r.Sum(x => x)).ToString("X2") + "\n";
        }
        var sb = new StringBuilder();
        for (int i = 0; i < data.Length; i += 16)
        {
            uint at = address + (uint)i;
            // A type 4 record gives the upper 16 address bits, at the first record and at each 64
            // KiB boundary. For 8192 bytes at 0x402000 one record with 0x00 0x40 covers
            // everything, since 0x402000 to 0x403FFF never reaches 0x410000.
            if (i == 0 || (at & 0xFFFF) == 0) sb.Append(Rec(4, 0, [(byte)(at >> 24), (byte)(at >> 16)]));
            // Data records hold 16 bytes; the last one holds fewer when the length is not a
            // multiple of 16.
            sb.Append(Rec(0, at, data[i..Math.Min(i + 16, data.Length)]));
        }
        // The fixed end-of-file record closes the text.
        return sb.Append(":00000001FF\n").ToString();
    }

    [AvaloniaFact]
    public async Task PortIsListedAndOpenConnectsAtTheChosenBaudShowingTheFlashId()
    {
        // A full MainWindow is used, so the shared port monitor and the batch view both see the
        // new port.
        var w = new MainWindow();
        w.Show();
        Dispatcher.UIThread.RunJobs();
        // Earlier tests may leave the shared view model on the batch tab: the user picks the debug view,
        // then plugs the chip in, so the port monitor that earlier windows started reports a change.
        w.FindControl<MenuItem>("MenuDebugMode")!.RaiseEvent(new RoutedEventArgs(MenuItem.ClickEvent));
        // Port 59 is below every Host link, so no other Host's chip answers here.
        using var chip = Chip.Start("/dev/ttyUSB59");
        var view = w.FindControl<UcDebug>("UiDebug")!;
        var ports = view.FindControl<ComboBox>("CboPort")!;
        await Until(() => ports.Items.Contains("/dev/ttyUSB59"));
        // The refresh that listed the port may have queued closing the debug port; it runs before the click.
        Dispatcher.UIThread.RunJobs();
        // The same scan fills the port list of the batch view's first channel.
        Assert.Contains("/dev/ttyUSB59", UcMultiDFU.ViewModel.DownLoadModels[0].Ports);
        ports.SelectedItem = "/dev/ttyUSB59";
        view.FindControl<ComboBox>("CboBaudrate")!.SelectedItem = 921600;
        view.FindControl<Button>("BtnOpen")!.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        await Until(() => view.ViewModel.UiOperEnable);
        // The chip reports the baud rate the link was opened at, so the combo box choice reached
        // the port.
        Assert.Equal(921600, chip.Baudrate);
        // The flash id 0x13 shown as eight hex digits shows that the open also read chip info.
        await Until(() => view.GetVisualDescendants().OfType<TextBlock>().Any(t => t.Text == "0x00000013"));
        // No visible busy indicator remains once the open is done.
        Assert.DoesNotContain(view.GetVisualDescendants().OfType<ProgressBar>(), p => p.IsIndeterminate && p.IsEffectivelyVisible);

        // The Open button reads Close while the port is open, in either language.
        foreach (var _ in new[] { 1, 2 })
        {
            // Two switches cover both languages and end in the starting one.
            w.FindControl<MenuItem>("MenuLanguage")!.RaiseEvent(new RoutedEventArgs(MenuItem.ClickEvent));
            Dispatcher.UIThread.RunJobs();
            Assert.Equal(MainWindow.ViewModel.IsChinese ? "关闭" : "Close", view.FindControl<Button>("BtnOpen")!.Content);
        }
        // The log scrolls inside its own area: the region rows keep their room.
        var files = view.FindControl<DataGrid>("DgFiles")!;
        double height = files.Bounds.Height;
        for (int i = 0; i < 40; i++) view.Log("line " + i);
        Dispatcher.UIThread.RunJobs();
        Assert.Equal(height, files.Bounds.Height);
        // The port opened through the main window is closed here, since no Host disposes it.
        view.Board.Close();
    }

    [AvaloniaFact]
    public async Task OpenUnlocksALockedChipThenReadInfoRebootLockAndUnlockWork()
    {
        // The chip starts locked, so opening must unlock it before the later steps can work.
        using var h = new Host(locked: true);
        await h.Open();
        Assert.False(h.Chip.Locked);
        // The session's SWD close is written back to the chip's register.
        Assert.Equal(0, h.Chip.Peek(0x400E0027, 1)[0] & 0x20);

        // PrgShowText is checked with no wait, so the read must finish within the click's own
        // handling.
        h.Click("BtnReadInfo");
        Assert.StartsWith("Successfully obtained chip information! InfoVer:1, RomVer:1", h.Vm.PrgShowText);
        // Menu items are raised without waiting, and each reboot log is checked right after.
        h.Menu("MenuReadInfo");
        h.Menu("MenuReboot");
        Assert.True(h.Logged("Reboot ROM successful!"));
        h.Menu("MenuRebootApp");
        Assert.True(h.Logged("Reboot App successful!"));
        h.Menu("MenuLockChip");
        Assert.True(h.Chip.Locked);
        h.Menu("MenuUnlockChip");
        // Unlocking first asks for confirmation, and the chip unlocks only after OK.
        await h.Answer("OK");
        await Until(() => !h.Chip.Locked && h.Logged("Unlocked successfully!"));
        Assert.Equal(UcDebug.brushGreen, h.Vm.PrgColor);
    }

    [AvaloniaFact]
    public async Task TwoRowsPickedFromHexAndBinDownloadVerifyAndTheAppReadsBack()
    {
        using var h = new Host();
        await h.Open();
        var d = Dir("dl");
        // Random contents make a swapped, shifted or partly written region fail the compares.
        byte[] mbr = RandomNumberGenerator.GetBytes(8192), app = RandomNumberGenerator.GetBytes(10000);
        System.IO.File.WriteAllText(Path.Combine(d, "mbr.hex"), Hex(mbr, 0x402000));
        System.IO.File.WriteAllBytes(Path.Combine(d, "app.bin"), app);
        foreach (var (row, file) in new[] { ("MBR", "mbr.hex"), ("APP", "app.bin") })
        {
            h.Picker.Path = Path.Combine(d, file);
            // Each row has two buttons tagged with its name: the first picks the file, and the
            // last, used below, saves a read-back.
            h.Click(h.Row(row).GetVisualDescendants().OfType<Button>().First(b => b.Tag as string == row));
            // The row shows the path relative to the program folder, with forward slashes.
            await Until(() => h.Vm.DownloadFiles.First(f => f.Name == row).Path == "dbgtest/dl/" + file);
            // Clicking the row's first cell ticks the row for download.
            h.Click(h.Row(row).GetVisualDescendants().OfType<DataGridCell>().First());
        }
        Assert.Equal(2, h.Vm.DownloadFiles.Count(f => f.IsSelected));

        // The 8 KiB MBR ends at 0x403FFF, right before the APP: not an overlap.
        h.Click("BtnDownload");
        // Download first opens a message box; answering No still lets both rows download and
        // verify.
        await h.Answer("No");
        // The MBR lands at 0x402000 from its HEX records, and the APP, a raw binary, lands at
        // 0x404000, its row's address.
        Assert.Equal(mbr, h.Chip.Peek(0x402000, mbr.Length));
        Assert.Equal(app, h.Chip.Peek(0x404000, app.Length));
        Assert.True(h.Logged("MBR Verify Flash successful!") && h.Logged("APP Verify Flash successful!"));
        // The expected text ends in a full-width exclamation mark, and the prefix must match
        // exactly.
        Assert.StartsWith("Download successful！", h.Vm.PrgShowText);

        var back = Path.Combine(d, "app_back.bin");
        h.Picker.Path = back;
        h.Click(h.Row("APP").GetVisualDescendants().OfType<Button>().Last(b => b.Tag as string == "APP"));
        // LockUI clearing marks the end of the read, so the file is complete before it is
        // compared.
        await Until(() => h.Logged("File saved successfully! Path: " + back) && !h.Vm.LockUI);
        Assert.Equal(app, System.IO.File.ReadAllBytes(back));
    }

    [AvaloniaFact]
    public async Task EraseThenDumpGivesBlankFlash()
    {
        using var h = new Host();
        // Non-blank bytes in each flash make a skipped erase show up in the dumps.
        h.Chip.Poke(0x404000, [1, 2, 3]);
        h.Chip.Poke(0x08000000, [1, 2, 3]);
        await h.Open();
        var d = Dir("dump");
        // Each pair erases one flash and dumps it whole: 512 KiB internal, 4 MiB (4 << 20)
        // external.
        foreach (var (erase, read, size) in new[] { ("BtnInnerErase", "BtnReadInFlash", 512 * 1024), ("BtnOuterErase", "BtnReadExFlash", 4 << 20) })
        {
            h.Click(erase);
            await Until(() => h.Get<Button>(erase).IsEnabled);
            h.Picker.Path = Path.Combine(d, read + ".bin");
            h.Click(read);
            // The 4 MiB dump over the serial link gets 60 s instead of the default 30.
            await Until(() => h.Logged("File saved successfully! Path: " + h.Picker.Path) && !h.Vm.LockUI, 60000);
            var dump = System.IO.File.ReadAllBytes(h.Picker.Path);
            Assert.Equal(size, dump.Length);
            Assert.All(dump, b => Assert.Equal(0xFF, b));
        }
    }

    [AvaloniaFact]
    public async Task ReadConfigShowsTheEfuseAndWriteConfigBurnsUserDataKeyAndSecurityBits()
    {
        using var h = new Host();
        // The six bytes at efuse offset 8 are the UID, shown below in reverse byte order.
        h.Chip.Poke(0x40002008, [1, 2, 3, 4, 5, 6]);
        // Offset 62 is the byte in which Write config later sets the security bits; 0x08 is the
        // burned value that the delay check below refuses to change.
        h.Chip.Poke(0x40002000 + 62, [0x08]);
        await h.Open();
        // Delay index 2 over a burned 1 is refused by the write that builds the block itself.
        h.Vm.FlashDelayTimeIndex = 2;
        // WriteConfigAsyncEx is private, so it is reached by reflection and awaited as Task<bool>;
        // it runs before Read config has filled the boxes.
        var writeEx = typeof(UcDebug).GetMethod("WriteConfigAsyncEx", BindingFlags.NonPublic | BindingFlags.Instance)!;
        Assert.False(await (Task<bool>)writeEx.Invoke(h.View, [])!);
        // The refused write leaves the byte as poked.
        Assert.Equal(0x08, h.Chip.Peek(0x40002000 + 62, 1)[0]);
        await h.ReadConfig();
        Assert.True(h.Logged("Read Efuse successfully! UID: 06 05 04 03 02 01"));
        Assert.Equal("06:05:04:03:02:01", h.Get<MaskedTextBox>("TxbUID").Text);
        // Picked in the box, it is refused and the box goes back to the burned index.
        h.Get<ComboBox>("CboFlashDelay").SelectedIndex = 2;
        await h.Answer("OK");
        // The box returns to index 1 within 3 s after the refusal message is closed.
        await Until(() => h.Get<ComboBox>("CboFlashDelay").SelectedIndex == 1, 3000);

        var key = RandomNumberGenerator.GetBytes(32);
        h.Get<TextBox>("TxbUserData").Text = "11 22 33 44 55 66 77 88";
        h.Get<TextBox>("TxbPrivateKey").Text = Convert.ToHexString(key);
        // Clicking the three check boxes sets the options that Write config burns into byte 62.
        foreach (var box in new[] { "CkEnableSafe", "CkCloseSWD", "CkOpenSecureboot" }) h.Click(box);
        Assert.True(h.Vm.IsEnableSafe && h.Vm.IsCloseSWD && h.Vm.IsOpenSecureboot);
        h.Click("BtnWriteConfig");
        await Until(() => h.Logged("Configuration successfully written!"));

        var efuse = h.Chip.Peek(0x40002000, 64);
        // The efuse layout as written: user data in bytes 0 to 7 in typed order, the SHA-256 of
        // the public key in bytes 30 to 61, and the three options in the low bits of byte 62.
        Assert.Equal(new byte[] { 0x11, 0x22, 0x33, 0x44, 0x55, 0x66, 0x77, 0x88 }, efuse[..8]);
        Assert.Equal(SHA256.HashData(h.View.Board.GetPublicKey(key)), efuse[30..62]);
        Assert.Equal(7, efuse[62] & 7);

        // Clearing the options and the box first means the read below must restore them from the
        // chip.
        h.Vm.IsEnableSafe = h.Vm.IsCloseSWD = h.Vm.IsOpenSecureboot = false;
        h.Get<TextBox>("TxbUserData").Text = "";
        await h.ReadConfig();
        Assert.Equal("1122334455667788", h.Get<TextBox>("TxbUserData").Text);
        await Until(() => h.Get<CheckBox>("CkEnableSafe").IsChecked == true && h.Get<CheckBox>("CkCloseSWD").IsChecked == true
            && h.Get<CheckBox>("CkOpenSecureboot").IsChecked == true);

        // When the chip's configuration can't be read, Write config fails and the burned user data stays.
        h.Chip.FailRead = 0x00401000;
        h.Get<TextBox>("TxbUserData").Text = "99 99 99 99 99 99 99 99";
        h.Click("BtnWriteConfig");
        await Until(() => h.Get<Button>("BtnWriteConfig").IsEnabled);
        Assert.True(h.Logged("Failed to write configuration!"));
        // Byte 0 still holds 0x11 from the earlier write, not the 0x99 just typed.
        Assert.Equal(0x11, h.Chip.Peek(0x40002000, 1)[0]);
    }

    [AvaloniaFact]
    public async Task ChipNeedingRootIsRefusedWithAnotherKeyFileAndConnectsWithTheRightOne()
    {
        using var h = new Host(needRoot: true);
        byte[] good = RandomNumberGenerator.GetBytes(32), bad = RandomNumberGenerator.GetBytes(32);
        // Only the good key's public-key hash is burned, at offset 30, where Write config stores
        // it.
        h.Chip.Poke(0x40002000 + 30, SHA256.HashData(h.View.Board.GetPublicKey(good)));
        var d = Dir("keys");
        // Both keys are saved with AppSettings.Save and the flag true, the same call and flag with
        // which the key dialog's output is read back.
        AppSettings.Save(Path.Combine(d, "good.key"), good, true);
        AppSettings.Save(Path.Combine(d, "bad.key"), bad, true);
        h.Click("CkPrivateKeyPath");
        Assert.True(h.Vm.IsUsePrivateKeyPath);

        // The bad key is tried first, then the good one, on the same chip.
        foreach (var (file, key) in new[] { ("bad.key", bad), ("good.key", good) })
        {
            h.Picker.Path = Path.Combine(d, file);
            h.Click("BtnSelectPrivateKeyFile");
            await Until(() => h.Vm.PrivateKeyPath == "dbgtest/keys/" + file);
            Assert.Equal(key, h.Vm.BPrivateKey);
            h.Click("BtnOpen");
            // Each open ends with a log line about the serial port, whether it succeeded or
            // failed.
            await Until(() => h.Get<Button>("BtnOpen").IsEnabled && h.Vm.Logs.Count > 0 && h.Vm.Logs[^1].Contains("Serial port"));
        }
        Assert.True(h.Logged("Signature verification failed!"));
        Assert.True(h.Vm.UiOperEnable);
        Assert.Equal(1, h.Chip.RootStatus);

        // The stored key path is relative to the program folder and is read back from there,
        // whatever the working directory is, as at the next start.
        var cwd = Directory.GetCurrentDirectory();
        Directory.SetCurrentDirectory("/");
        try
        {
            var again = new UcDebug { ViewModel = new UcDebugViewModel { IsUsePrivateKeyPath = true, PrivateKeyPath = h.Vm.PrivateKeyPath } };
            again.Init();
            Assert.Equal(good, again.ViewModel.BPrivateKey);
        }
        finally { Directory.SetCurrentDirectory(cwd); }
    }

    [AvaloniaFact]
    public async Task MissingPortEmptyRowOverlapAndBadUserDataGiveTheCodesOwnMessages()
    {
        using (var none = new Host(chip: false))
        {
            // No device exists at this link, so the open fails and the view stays disabled with a
            // red bar.
            none.Click("BtnOpen");
            await Until(() => none.Logged("Serial port opening failed!") && none.Get<Button>("BtnOpen").IsEnabled);
            Assert.False(none.Vm.UiOperEnable);
            Assert.Equal(UcDebug.brushRed, none.Vm.PrgColor);
        }

        using var h = new Host();
        await h.Open();
        var app = h.Vm.DownloadFiles.First(f => f.Name == "APP");
        // APP is ticked with no file, so Download refuses before touching the chip.
        app.IsSelected = true;
        h.Click("BtnDownload");
        await Until(() => h.Vm.PrgShowText == "Please select files to be downloaded!");
        await h.Answer("OK");

        // Inclusive ends: an MBR one byte longer than 8 KiB reaches the APP's first byte.
        var d = Dir("overlap");
        // 8193 bytes from 0x402000 end at 0x404000 inclusive, which is the APP's first byte.
        System.IO.File.WriteAllBytes(Path.Combine(d, "mbr.bin"), new byte[8193]);
        System.IO.File.WriteAllBytes(Path.Combine(d, "app.bin"), new byte[16]);
        var mbr = h.Vm.DownloadFiles.First(f => f.Name == "MBR");
        (mbr.Path, mbr.IsSelected, app.Path, app.IsSelected) = (Path.Combine(d, "mbr.bin"), true, Path.Combine(d, "app.bin"), true);
        h.Click("BtnDownload");
        await Until(() => h.Vm.PrgShowText == "The burning interval between APP and MBR overlaps!");
        await h.Answer("OK");

        await h.ReadConfig();
        // Non-hex text is refused with its own log line as well as the general failure.
        h.Get<TextBox>("TxbUserData").Text = "12zz";
        h.Click("BtnWriteConfig");
        await Until(() => h.Logged("Failed to write configuration!") && h.Get<Button>("BtnWriteConfig").IsEnabled);
        Assert.True(h.Logged("Invalid UserData!"));
        // A blank box counts as no user data: the write succeeds and bytes 0 to 7 read as zeros.
        h.Get<TextBox>("TxbUserData").Text = " ";
        h.Click("BtnWriteConfig");
        await Until(() => h.Logged("Configuration successfully written!"));
        Assert.Equal(new byte[8], h.Chip.Peek(0x40002000, 8));

        // A read type outside the enumeration names its range.
        var readEx = typeof(UcDebug).GetMethod("ReadFilesEx", BindingFlags.NonPublic | BindingFlags.Instance)!;
        // ReadFilesEx is private; given an out-of-range type it shows a message box naming the
        // valid range and the type.
        readEx.Invoke(h.View, [(FileDetailType)99, 0x404000u, 16]);
        await Until(() => h.Win.OwnedWindows.Count > 0);
        Assert.Contains("[0, 7], type:99", h.BoxText());
        await h.Answer("OK");
    }

    [AvaloniaFact]
    public async Task LogShowsEachStepIsExportedAndCleared()
    {
        using var h = new Host();
        await h.Open();
        Assert.True(h.Logged("Successfully obtained chip information!") && h.Logged("Serial port successfully opened!"));
        // The log grid is found by its items source.
        var grid = h.View.GetVisualDescendants().OfType<DataGrid>().First(g => g.ItemsSource == h.Vm.Logs);
        Assert.NotEmpty(grid.GetVisualDescendants().OfType<DataGridRow>());

        var d = Dir("log");
        // The button and the menu item export the same log to different files.
        foreach (var (control, file) in new[] { ("BtnExportLog", "a.txt"), ("MenuExportLog", "b.txt") })
        {
            h.Picker.Path = Path.Combine(d, file);
            if (control.StartsWith("Menu")) h.Menu(control); else h.Click(control);
            await Until(() => h.Logged("File saved successfully! Path: " + h.Picker.Path));
            Assert.Contains("Serial port successfully opened!", System.IO.File.ReadAllText(h.Picker.Path));
        }

        h.Click("BtnClearLog");
        Assert.Empty(h.Vm.Logs);
        h.Click("BtnExportLog");
        await Until(() => h.Win.OwnedWindows.Count > 0);
        Assert.DoesNotContain(h.Win.OwnedWindows[^1].GetVisualDescendants().OfType<TextBlock>(), t => t.Text == "CenterScreen");
        await h.Answer("OK");
        // Exporting an empty log saves nothing and logs why.
        Assert.True(h.Logged("File save failed! The read data is empty."));
    }
}
