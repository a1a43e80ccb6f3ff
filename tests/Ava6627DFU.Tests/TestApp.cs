using Avalonia;
using Avalonia.Headless;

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
}
