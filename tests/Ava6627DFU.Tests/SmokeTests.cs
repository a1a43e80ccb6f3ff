using Avalonia.Headless.XUnit;
using Ava6627DFU.Views;
using Avalonia.Controls;
using Xunit;

namespace Ava6627DFU.Tests;

public class SmokeTests
{
    [AvaloniaFact]
    public void MainWindowOpens()
    {
        var w = new MainWindow();
        w.Show();
        Assert.NotNull(w.FindControl<Avalonia.Controls.TabControl>("TabMain"));
    }
}
