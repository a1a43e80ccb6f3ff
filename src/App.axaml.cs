using System;
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using Ava6627DFU.Views;

namespace Ava6627DFU;

public partial class App : Application
{
    /// <summary>
    /// The program's folder with '/' separators and a trailing '/', so callers append file names to it.
    /// </summary>
    public static string BaseDirectory { get; } = AppContext.BaseDirectory.Replace('\\', '/').TrimEnd('/') + "/";

    public override void Initialize() => AvaloniaXamlLoader.Load(this);

    public override void OnFrameworkInitializationCompleted()
    {
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
            desktop.MainWindow = new MainWindow();
        base.OnFrameworkInitializationCompleted();
    }
}
