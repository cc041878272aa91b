/*
 * Runs the engine's premium check once at startup and then hourly, and stores whether queuing is
 * allowed along with a message. Each result is passed to JobQueue.SetQueueEnabled. A change is
 * also written to the audit log and, when queuing turns off, logged as a warning.
 */
using System.Diagnostics;
using System.Text.Json.Nodes;

namespace Obrenix.Fifo;

// Checks the server's own premium activation with the engine
// ("obrenix premium --check queue"): without it, jobs are no longer queued.
internal sealed class PremiumGate(JobQueue queue, AuditLog audit, ServerOptions options,
    ILogger<PremiumGate> log) : BackgroundService
{
    public const string BuyUrl = "https://premium.example/premium";

    public bool Allowed { get; private set; } = true;
    public string Message { get; private set; } = "";

    protected override async Task ExecuteAsync(CancellationToken stop)
    {
        while (!stop.IsCancellationRequested)
        {
            Check();
            try { await Task.Delay(TimeSpan.FromHours(1), stop); }
            catch (OperationCanceledException) { break; }
        }
    }

    private void Check()
    {
        var obrenix = options.ObrenixPath;
        // With no engine path, queuing is treated as allowed.
        if (obrenix == null) { Set(true, ""); return; }  // no engine found: nothing to check (harmless)
        try
        {
            var psi = new ProcessStartInfo(obrenix)
            {
                RedirectStandardOutput = true, UseShellExecute = false, CreateNoWindow = true,
            };
            psi.ArgumentList.Add("premium");
            psi.ArgumentList.Add("--check");
            psi.ArgumentList.Add("queue");
            using var p = Process.Start(psi)!;
            // Reading starts before the wait, so a full output pipe cannot block the child while
            // it is being waited on.
            var read = p.StandardOutput.ReadToEndAsync();
            if (!p.WaitForExit(30_000)) { try { p.Kill(true); } catch { } return; }  // hung: check later
            var text = read.Wait(5000) ? read.Result.Trim() : "";
            // Exit code 0 allows queuing and 2 forbids it; any other code, a timeout or a caught
            // exception leaves the previous state in place.
            if (p.ExitCode == 0) Set(true, "");
            else if (p.ExitCode == 2) Set(false, text.Length > 0 ? text
                : "The free trial of the premium features has ended: a premium key is needed.");
        }
        catch (Exception e) when (e is System.ComponentModel.Win32Exception or IOException or InvalidOperationException)
        {
            log.LogWarning("OBRENIX FIFO Server cannot check the premium state with {Obrenix}: {Message}", obrenix, e.Message);
        }
    }

    private void Set(bool allowed, string message)
    {
        var changed = allowed != Allowed;
        Allowed = allowed;
        Message = message;
        // This is called on every check; the queue itself cancels jobs only on a switch from on to
        // off.
        queue.SetQueueEnabled(allowed);
        if (changed)
        {
            audit.Write(allowed ? "queue-on" : "queue-off", new JsonObject { ["reason"] = message });
            if (!allowed)
                log.LogWarning("OBRENIX FIFO Server: jobs are no longer queued. {Message}", message);
        }
    }
}
