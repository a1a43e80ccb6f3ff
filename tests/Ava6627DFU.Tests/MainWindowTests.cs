/*
 * Runs MainWindow, WinKey and the settings file in headless Avalonia. Open shows a window and runs
 * queued UI jobs, so its controls and bindings are ready, and Click raises a menu item's click
 * directly. The settings test starts this same test in a child process, which changes settings and
 * closes its window. It then opens a window here to see the settings read back.
 */
using System.Diagnostics;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Ava6627DFU.Models;
using Ava6627DFU.Views;
using Xunit;

namespace Ava6627DFU.Tests;

/// <summary>
/// The main window's jobs: start with the menu, switch views and language, the key-file dialog, the settings file.
/// </summary>
public class MainWindowTests
{
    static MainWindow Open()
    {
        var w = new MainWindow();
        w.Show();
        Dispatcher.UIThread.RunJobs();
        return w;
    }

    /// <summary>
    /// Raising ClickEvent works on items inside closed menus.
    /// </summary>
    static void Click(Window w, string menuName) =>
        w.FindControl<MenuItem>(menuName)!.RaiseEvent(new RoutedEventArgs(MenuItem.ClickEvent));

    [AvaloniaFact]
    public void MenuSwitchesViewsAndLanguage()
    {
        var w = Open();
        var tabs = w.FindControl<TabControl>("TabMain")!;
        Assert.NotNull(w.FindControl<UcDebug>("UiDebug"));

        Click(w, "MenuDownloadMode");
        // Index 1 is the batch tab and 0 the debug tab.
        Assert.Equal(1, tabs.SelectedIndex);
        Click(w, "MenuDebugMode");
        Assert.Equal(0, tabs.SelectedIndex);

        bool wasChinese = MainWindow.ViewModel.IsChinese;
        Click(w, "MenuLanguage");
        Assert.Equal(!wasChinese, MainWindow.ViewModel.IsChinese);
        // FindResource shows that the switch replaced the app's string resources.
        Assert.Equal(wasChinese ? "Config" : "配置", Application.Current!.FindResource("MenuConfig"));
        // WorkOnBoards' static flag follows the switch, so model messages change language too.
        Assert.Equal(!wasChinese, WorkOnBoards.isChinese);
        Click(w, "MenuLanguage");
        Assert.Equal(wasChinese ? "配置" : "Config", Application.Current!.FindResource("MenuConfig"));
    }

    [AvaloniaFact]
    public void KeyDialogTakesOnly32ByteKeysAndSavesThem()
    {
        TestApp.Desktop();
        var win = new WinKey();
        win.Show();
        var box = win.FindControl<TextBox>("TxbPrivatekey")!;
        var create = win.FindControl<Button>("BtnCreate")!;

        // Sets the text, lets bindings and validation run, then reads whether Create can be
        // pressed.
        bool Enabled(string text)
        {
            box.Text = text;
            Dispatcher.UIThread.RunJobs();
            return create.IsEnabled;
        }
        string hex = string.Concat(Enumerable.Range(1, 32).Select(i => i.ToString("X2")));
        Assert.True(Enabled(hex));
        // 62 hex digits are only 31 bytes, so Create stays disabled.
        Assert.False(Enabled(hex[..62]));
        // An all-zero key is refused even at full length.
        Assert.False(Enabled(new string('0', 64)));
        // Lowercase hex is accepted.
        Assert.True(Enabled(hex.ToLower()));

        var picker = Picker.For(win);
        picker.Path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".key");
        // Create saves to the path the picker returns, and reading it with AppSettings and the
        // flag true gives back bytes 1 to 32.
        create.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        Assert.Equal(Enumerable.Range(1, 32).Select(i => (byte)i), AppSettings.Read<byte[]>(picker.Path, true));
        File.Delete(picker.Path);
    }

    /// <summary>
    /// Closing the window writes SysParam.cfg and ends the process, so the first start is a child process: this
    /// test alone, run from the test assembly. The next start, here, reads the file.
    /// </summary>
    [AvaloniaFact]
    public void SettingsAreWrittenOnCloseAndReadAtTheNextStart()
    {
        string cfg = App.BaseDirectory + "SysParam.cfg";
        // The variable is set only in the child process this test starts below.
        if (Environment.GetEnvironmentVariable("AVA6627_FIRST_START") != null)
        {
            var first = Open();
            first.FindControl<UcDebug>("UiDebug")!.FindControl<ComboBox>("CboBaudrate")!.SelectedItem = 921600;
            Click(first, "MenuLanguage");
            Click(first, "MenuDownloadMode");
            first.Close();
            return;
        }
        // Deleting the file first makes the child start from default settings.
        File.Delete(cfg);
        var test = typeof(MainWindowTests).FullName + "." + nameof(SettingsAreWrittenOnCloseAndReadAtTheNextStart);
        // Running the test assembly with -method makes the child run only this test.
        var run = Process.Start(new ProcessStartInfo("dotnet", [typeof(MainWindowTests).Assembly.Location, "-method", test])
        { Environment = { ["AVA6627_FIRST_START"] = "1" }, RedirectStandardOutput = true })!;
        // Output is read to its end before waiting, so a full pipe cannot block the child.
        run.StandardOutput.ReadToEnd();
        run.WaitForExit();
        Assert.Equal(0, run.ExitCode);

        var w = Open();
        // The file is removed once read, so later tests start from defaults again.
        File.Delete(cfg);
        // One language switch from the default start leaves English, and the tab and baud rate
        // come back as the child set them.
        Assert.False(MainWindow.ViewModel.IsChinese);
        Assert.Equal("Config", Application.Current!.FindResource("MenuConfig"));
        Assert.Equal(1, w.FindControl<TabControl>("TabMain")!.SelectedIndex);
        Assert.Equal(921600, w.FindControl<UcDebug>("UiDebug")!.ViewModel.Baudrate);
    }
}
