// A stand-in for the 6627 chip, for trying and testing the program without hardware.
// Usage: dotnet run --project stubs/ChipStub -- [--locked] [--need-root] LINK [LINK ...]
// Runs one stand-in chip per LINK (a pseudo-terminal whose slave is linked at LINK, e.g.
// /dev/ttyUSB90), prints "ready LINK" for each and runs until killed.
using System.Runtime.InteropServices;

namespace ChipStub;

public static class Program
{
    public static void Main(string[] args)
    {
        bool locked = args.Contains("--locked");
        bool needRoot = args.Contains("--need-root");
        var links = args.Where(a => !a.StartsWith("--")).ToList();
        if (links.Count == 0)
        {
            Console.Error.WriteLine("usage: ChipStub [--locked] [--need-root] LINK [LINK ...]");
            Environment.Exit(2);
        }

        var chips = new List<Chip>();
        void StopAll() { lock (chips) { chips.ForEach(c => c.Dispose()); chips.Clear(); } }
        // Killed or stopped with Ctrl+C: the links are removed before the process ends.
        using var term = PosixSignalRegistration.Create(PosixSignal.SIGTERM, _ => StopAll());
        using var intr = PosixSignalRegistration.Create(PosixSignal.SIGINT, _ => StopAll());

        foreach (var link in links)
        {
            lock (chips) chips.Add(Chip.Start(link, locked, needRoot));
            Console.WriteLine("ready " + link);
        }
        Thread.Sleep(Timeout.Infinite);
    }
}
