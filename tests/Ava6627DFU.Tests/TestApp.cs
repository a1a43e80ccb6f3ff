using System.Reflection;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Headless;
using Avalonia.Platform.Storage;

[assembly: AvaloniaTestApplication(typeof(Ava6627DFU.Tests.TestApp))]
// The program keeps its view models and views in static members (MainWindow.ViewModel, UcMultiDFU.ViewModel),
// so test classes that open views take turns.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace Ava6627DFU.Tests;

/// <summary>
/// Runs the program's own App (its resources and themes) on Avalonia's headless platform.
/// </summary>
public static class TestApp
{
    // WorkOnBoards blocks its thread while the port's DataReceived runs on the thread pool; with the
    // tests on few cores the pool would otherwise grow too slowly.
    [System.Runtime.CompilerServices.ModuleInitializer]
    internal static void GrowThreadPool() => ThreadPool.SetMinThreads(16, 16);

    public static AppBuilder BuildAvaloniaApp() => AppBuilder.Configure<App>().UseHeadless(new AvaloniaHeadlessPlatformOptions());

    /// <summary>
    /// The program's unowned message boxes need the desktop lifetime it runs in (the headless session has none);
    /// they open and are left unclicked.
    /// </summary>
    public static void Desktop()
    {
        if (Application.Current!.ApplicationLifetime == null)
            typeof(Application).GetFields(BindingFlags.NonPublic | BindingFlags.Instance)
                .First(f => f.FieldType == typeof(IApplicationLifetime))
                .SetValue(Application.Current, new ClassicDesktopStyleApplicationLifetime());
    }
}

/// <summary>
/// Stands in for the user's choice in the open and save pickers: the file at Path. Avalonia's
/// storage interfaces are not implementable in code, so these are runtime proxies.
/// </summary>
public class Picker : DispatchProxy
{
    public string Path;

    /// <summary>The window's pickers answer with Path from now on.</summary>
    public static Picker For(TopLevel window)
    {
        var picker = DispatchProxy.Create<IStorageProvider, Picker>();
        typeof(TopLevel).GetField("_storageProvider", BindingFlags.NonPublic | BindingFlags.Instance)!.SetValue(window, picker);
        return (Picker)(object)picker;
    }

    protected override object Invoke(MethodInfo m, object[] a) => m.Name switch
    {
        "OpenFilePickerAsync" => Task.FromResult<IReadOnlyList<IStorageFile>>([Picked(Path)]),
        "SaveFilePickerAsync" => Task.FromResult(Picked(Path)),
        _ => throw new NotSupportedException(m.Name),
    };

    static IStorageFile Picked(string path)
    {
        var f = DispatchProxy.Create<IStorageFile, PickedFile>();
        ((PickedFile)(object)f).Path = path;
        return f;
    }
}

public class PickedFile : DispatchProxy
{
    public string Path;
    protected override object Invoke(MethodInfo m, object[] a) => m.Name switch
    {
        "get_Path" => new Uri(Path),
        "get_Name" => System.IO.Path.GetFileName(Path),
        "OpenWriteAsync" => Task.FromResult<Stream>(System.IO.File.Create(Path)),
        "Dispose" => null,
        _ => throw new NotSupportedException(m.Name),
    };
}
