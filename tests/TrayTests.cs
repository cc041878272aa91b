/*
 * Checks what FifoClient snapshots show in two cases. With no FIFO server, the tray counts running
 * programs itself. With a server, it reports running and queued jobs and their progress.
 */
using System.Diagnostics;
using System.Text.Json.Nodes;
using Obrenix.Tray;

namespace Obrenix.Tests;

[Collection("servers")]
public class TrayTests
{
    /// <summary>
    /// Returns the first snapshot that satisfies until, or the 101st one taken 100 ms apart.
    /// </summary>
    internal static ActivitySnapshot WaitSnapshot(FifoClient client, Func<ActivitySnapshot, bool> until)
    {
        for (var i = 0; ; i++)
        {
            var snapshot = client.Snapshot();
            if (until(snapshot) || i == 100) return snapshot;
            Thread.Sleep(100);
        }
    }

    [Fact]
    public void WithoutTheServerItCountsTheProgramsItself()
    {
        // Starts a live obrenix-mcp process for the tray to find; it is killed in finally.
        using var mcp = Process.Start(new ProcessStartInfo(Built.Mcp) { RedirectStandardInput = true, RedirectStandardOutput = true, UseShellExecute = false })!;
        try
        {
            using var tray = new FifoClient();
            var snapshot = tray.Snapshot();
            // Without the server no row carries an op, and each row is one process, so
            // ProcessCount equals the row count.
            Assert.Contains("not running", snapshot.Problem);
            Assert.All(snapshot.Rows, r => Assert.Null(r.Op));
            Assert.Contains(snapshot.Rows, r => r.App == "obrenix-mcp" && r.Pid == mcp.Id);
            Assert.Equal(snapshot.Rows.Count, snapshot.ProcessCount);
        }
        finally { mcp.Kill(); }
    }

    [Fact]
    public void RunningAndQueuedJobsFromTheServer()
    {
        using var server = new FifoServer();
        using var first = new QueueClient("obrenix-gui", 11);
        // Both clients ask for device disk:1 without CPU, so the second must wait: one job active
        // and one queued at place 1.
        first.Request(1, "Copying", "/usb", ["disk:1"], cpu: false);
        // Done 50 of a total of 100 gives a fraction of 0.5. With a single active job, that is
        // also the overall fraction.
        first.Send(new JsonObject { ["type"] = "op", ["id"] = 1, ["verb"] = "Copying", ["phase"] = "copy", ["done"] = 50, ["total"] = 100 });
        using var second = new QueueClient("obrenix-copy", 22);
        second.Request(1, "Copying", "/usb2", ["disk:1"], cpu: false);

        using var tray = new FifoClient();
        tray.Start();
        var snapshot = WaitSnapshot(tray, s => s.Problem == null && s.ActiveCount == 1 && s.OverallFraction > 0);
        Assert.Null(snapshot.Problem);
        Assert.Equal(1, snapshot.ActiveCount);
        Assert.Equal(1, snapshot.QueuedCount);
        Assert.Equal(0.5, snapshot.OverallFraction);
        var running = snapshot.Rows.Single(r => r.Pid == 11).Op!;
        Assert.Equal((50ul, 100ul, 0.5), (running.Done, running.Total, running.Fraction));
        var queued = snapshot.Rows.Single(r => r.Pid == 22).Op!;
        Assert.Equal(1, queued.Place);
        // WaitingFor names the blocking job's verb, target, app and pid.
        Assert.Equal("Copying /usb (obrenix-gui 11)", queued.WaitingFor);
    }
}
