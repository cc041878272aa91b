/*
 * Lists the processes that match a fixed set of names and returns their name and id pairs. The
 * result is cached under a lock, so any call within two seconds of the last scan gets the same
 * list instance back.
 */
using System.Diagnostics;

namespace Obrenix.Fifo;

// The obrenix programs running on this computer. A scan is reused for two seconds.
internal sealed class ProcessScanner
{
    private static readonly string[] Names = { "obrenix", "obrenix-gui", "obrenix-copy", "obrenix-netsvc", "obrenix-mcp" };
    private readonly object _lock = new();
    private long? _lastScan;
    private List<(string Name, int Id)> _last = new();

    public List<(string Name, int Id)> Scan()
    {
        lock (_lock)
        {
            // The cached list is returned itself, not a copy, so callers share it.
            if (_lastScan is { } last && Environment.TickCount64 - last < 2000)
                return _last;
            _lastScan = Environment.TickCount64;
            var found = new List<(string Name, int Id)>();
            foreach (var name in Names)
            {
                Process[] list;
                // If one name cannot be listed, the scan skips it and moves on.
                try { list = Process.GetProcessesByName(name); }
                catch (InvalidOperationException) { continue; }
                foreach (var p in list)
                {
                    found.Add((name, p.Id));
                    // Only the id is kept, so each Process handle is disposed right away.
                    p.Dispose();
                }
            }
            _last = found;
            return found;
        }
    }
}
