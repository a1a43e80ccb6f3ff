using System.Xml.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Ava6627DFU.Models;
using Ava6627DFU.ViewModels;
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
        return w;
    }

    static void Click(Window w, string menuName) =>
        w.FindControl<MenuItem>(menuName)!.RaiseEvent(new RoutedEventArgs(MenuItem.ClickEvent));

    [AvaloniaFact]
    public void MenuSwitchesViewsAndLanguage()
    {
        var w = Open();
        var tabs = w.FindControl<TabControl>("TabMain")!;
        Assert.NotNull(w.FindControl<UcDebug>("UiDebug"));

        Click(w, "MenuDownloadMode");
        Assert.Equal(1, tabs.SelectedIndex);
        Click(w, "MenuDebugMode");
        Assert.Equal(0, tabs.SelectedIndex);

        bool wasChinese = MainWindow.ViewModel.IsChinese;
        Click(w, "MenuLanguage");
        Assert.Equal(!wasChinese, MainWindow.ViewModel.IsChinese);
        Assert.Equal(wasChinese ? "Config" : "配置", Application.Current!.FindResource("MenuConfig"));
        Assert.Equal(!wasChinese, WorkOnBoards.isChinese);
        Click(w, "MenuLanguage");
        Assert.Equal(wasChinese ? "配置" : "Config", Application.Current!.FindResource("MenuConfig"));
    }

    [Fact]
    public void BothLanguagesHoldTheSameKeys()
    {
        static string[] Keys(string lang)
        {
            string dir = AppContext.BaseDirectory;
            while (!File.Exists(Path.Combine(dir, "Ava6627DFU.csproj"))) dir = Path.GetDirectoryName(dir)!;
            XNamespace x = "http://schemas.microsoft.com/winfx/2006/xaml";
            return XDocument.Load(Path.Combine(dir, "Assets/Languages", lang + ".axaml")).Root!.Elements()
                .Select(e => (string)e.Attribute(x + "Key")!).Order().ToArray();
        }
        Assert.Equal(Keys("zh-CN"), Keys("en-US"));
    }

    [AvaloniaFact]
    public void KeyDialogTakesOnly32ByteKeysAndSavesThem()
    {
        var win = new WinKey();
        win.Show();
        var box = win.FindControl<TextBox>("TxbPrivatekey")!;
        var create = win.FindControl<Button>("BtnCreate")!;

        bool Enabled(string text)
        {
            box.Text = text;
            Dispatcher.UIThread.RunJobs();
            return create.IsEnabled;
        }
        string hex = string.Concat(Enumerable.Range(1, 32).Select(i => i.ToString("X2")));
        Assert.True(Enabled(hex));
        Assert.False(Enabled(hex[..62]));
        Assert.False(Enabled(new string('0', 64)));
        Assert.True(Enabled(hex.ToLower()));

        // What BtnCreate_Click saves once the picker returns a path.
        string file = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".key");
        Assert.True(AppSettings.Save(file, HexConverter.HexStrToBytes(hex), true));
        Assert.Equal(Enumerable.Range(1, 32).Select(i => (byte)i), AppSettings.Read<byte[]>(file, true));
        File.Delete(file);
    }

    [AvaloniaFact]
    public void SettingsComeBackFromTheSettingsFile()
    {
        var vm = new MainWindowViewModel { IsChinese = false, TabIndex = 1 };
        vm.DebugConfig.Baudrate = 921600;
        vm.MultiDFU.Baudrate = 460800;
        string file = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".cfg");

        Assert.True(AppSettings.Save(file, vm, true));
        Assert.DoesNotContain("921600", File.ReadAllText(file));
        var back = AppSettings.Read<MainWindowViewModel>(file, true)!;
        File.Delete(file);

        Assert.False(back.IsChinese);
        Assert.Equal(1, back.TabIndex);
        Assert.Equal(921600, back.DebugConfig.Baudrate);
        Assert.Equal(460800, back.MultiDFU.Baudrate);
        Assert.Equal(vm.DebugConfig.DownloadFiles.Count, back.DebugConfig.DownloadFiles.Count);
    }
}
