using Avalonia;
using Avalonia.Headless;

[assembly: AvaloniaTestApplication(typeof(Ava6627DFU.Tests.TestApp))]

namespace Ava6627DFU.Tests;

/// <summary>
/// Runs the program's own App (its resources and themes) on Avalonia's headless platform.
/// </summary>
public static class TestApp
{
    public static AppBuilder BuildAvaloniaApp() => AppBuilder.Configure<App>().UseHeadless(new AvaloniaHeadlessPlatformOptions());
}
