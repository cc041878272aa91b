using System.Diagnostics;
using System.Text.Json.Nodes;

namespace Obrenix.Tests;

[Collection("servers")]
public class FifoTests
{
    [Fact]
    public void QueueGivesTurnsOverTcp()
    {
        using var server = new FifoServer();
        using var first = new QueueClient();
        Assert.True(first.Welcome["queue"]!.GetValue<bool>());
        Assert.Equal("go", (string?)first.Request(1, "/a")["type"]);

        using var second = new QueueClient("obrenix-gui", 456);
        var queued = second.Request(7, "/b");
        Assert.Equal("queued", (string?)queued["type"]);
        Assert.Equal(1, (int)queued["place"]!);
        Assert.Equal("Compressing /a (obrenix 123)", (string?)queued["waitingFor"]);

        first.End(1);
        var go = second.Read();
        Assert.Equal("go", (string?)go["type"]);
        Assert.Equal(7, (long)go["id"]!);
    }

    [Fact]
    public void StatusListsRunningSuitePrograms()
    {
        using var server = new FifoServer();
        using var mcp = Process.Start(new ProcessStartInfo(Built.Mcp) { RedirectStandardInput = true, RedirectStandardOutput = true, UseShellExecute = false })!;
        try
        {
            var status = FifoServer.WaitStatus(s => s["processes"]!.AsArray().Any(p => (int)p!["pid"]! == mcp.Id));
            var row = status["processes"]!.AsArray().Single(p => (int)p!["pid"]! == mcp.Id)!;
            Assert.Equal("obrenix-mcp", (string?)row["app"]);
        }
        finally { mcp.Kill(); }
    }

    [Fact]
    public void PageIconAndRequestChecks()
    {
        using var server = new FifoServer();
        var page = FifoServer.Http.GetAsync("/").Result;
        Assert.Equal("text/html", page.Content.Headers.ContentType!.MediaType);
        Assert.Contains("/api/status", page.Content.ReadAsStringAsync().Result);
        var icon = FifoServer.Http.GetByteArrayAsync("/favicon.ico").Result;
        Assert.Equal(new byte[] { 0, 0, 1, 0 }, icon[..4]);

        Assert.Equal(403, (int)FifoServer.Http.PostAsync("api/jobs/1/cancel", null).Result.StatusCode);
        var foreign = new HttpRequestMessage(HttpMethod.Get, "api/status");
        foreign.Headers.Host = "example.org";
        Assert.Equal(400, (int)FifoServer.Http.SendAsync(foreign).Result.StatusCode);
    }

    static int Post(string path)
    {
        var request = new HttpRequestMessage(HttpMethod.Post, path);
        request.Headers.Add("X-OBRENIX", "1");
        return (int)FifoServer.Http.SendAsync(request).Result.StatusCode;
    }

    static long QueuedId(string target) =>
        (long)FifoServer.Status()["queued"]!.AsArray().Single(j => (string?)j!["target"] == target)!["id"]!;

    [Fact]
    public void PromotedJobStartsFirst()
    {
        using var server = new FifoServer();
        using var running = new QueueClient();
        running.Request(1, "/a");
        using var one = new QueueClient("obrenix", 2);
        using var two = new QueueClient("obrenix", 3);
        Assert.Equal(1, (int)one.Request(1, "/b")["place"]!);
        Assert.Equal(2, (int)two.Request(1, "/c")["place"]!);

        Assert.Equal(204, Post($"api/jobs/{QueuedId("/c")}/promote"));
        var moved = two.Read();
        Assert.Equal("queued", (string?)moved["type"]);
        Assert.Equal(1, (int)moved["place"]!);

        running.End(1);
        Assert.Equal("go", (string?)two.Read()["type"]);
        Assert.Equal(404, Post("api/jobs/999/promote"));
    }

    [Fact]
    public void CancelledQueuedJobIsFinishedAsCancelled()
    {
        var data = Built.TempDir();
        using (var server = new FifoServer(data))
        {
            using var running = new QueueClient();
            running.Request(1, "/a");
            var waiting = new QueueClient("obrenix", 2);
            waiting.Request(5, "/cancel-me");
            Assert.Equal(204, Post($"api/jobs/{QueuedId("/cancel-me")}/cancel"));
            var cancel = waiting.Read();
            Assert.Equal("cancel", (string?)cancel["type"]);
            Assert.Equal(5, (long)cancel["id"]!);
            Assert.Empty(FifoServer.Status()["queued"]!.AsArray());

            waiting.Dispose();
            var recent = FifoServer.WaitStatus(s => s["recent"]!.AsArray().Count > 0)["recent"]!.AsArray();
            Assert.Equal("cancelled", (string?)recent.Single()!["result"]);
            running.End(1);
            running.Request(2, @"C:\Users\Jürgen\R&D docs");
            running.End(2);
            FifoServer.WaitStatus(s => s["recent"]!.AsArray().Count == 3);

            var month = DateTime.UtcNow.ToString("yyyy-MM");
            Assert.Equal(month, (string?)JsonNode.Parse(FifoServer.Http.GetStringAsync("api/months").Result)!.AsArray()[0]);
            JsonArray History(string q)
            {
                for (var i = 0; ; i++)
                {
                    var rows = JsonNode.Parse(FifoServer.Http.GetStringAsync($"api/history?month={month}&q={Uri.EscapeDataString(q)}").Result)!.AsArray();
                    if (rows.Count > 0 || i == 50) return rows;
                    Thread.Sleep(100);
                }
            }
            var found = History("cancel-me cancelled");
            Assert.Equal("cancelled", (string?)found.Single()!["result"]);
            Assert.Empty(History("cancel-me ok"));
            Assert.Equal("ok", (string?)History(@"Users\Jürgen R&D").Single()!["result"]);
            Assert.Equal(400, (int)FifoServer.Http.GetAsync("api/history?month=bad").Result.StatusCode);
        }
        using (var again = new FifoServer(data))
            Assert.Equal(3, FifoServer.Status()["recent"]!.AsArray().Count);
    }

    [Fact]
    public void QueueRules()
    {
        using var server = new FifoServer();
        using var client = new QueueClient();
        // Different devices run at once; a second job on the same device waits.
        Assert.Equal("go", (string?)client.Request(1, "Copying", "/usb1", ["disk:1"], cpu: false)!["type"]);
        Assert.Equal("go", (string?)client.Request(2, "Copying", "/usb2", ["disk:2"], cpu: false)!["type"]);
        Assert.Equal("queued", (string?)client.Request(3, "Copying", "/usb1b", ["disk:1"], cpu: false)!["type"]);
        // A job that says it already runs is registered without waiting.
        client.Request(4, "Copying", "/usb1c", ["disk:1"], cpu: false, running: true);
        var status = FifoServer.WaitStatus(s => s["runningCount"]!.GetValue<int>() == 3);
        Assert.Contains(status["running"]!.AsArray(), j => (string?)j!["target"] == "/usb1c");

        // Past 64 ops a client gets go at once, and no job is kept for it.
        using var busy = new QueueClient("obrenix", 77);
        for (var i = 1; i <= 64; i++) busy.Request(i, "Sending", "/n" + i, [], cpu: false, running: true);
        Assert.Equal("go", (string?)busy.Request(65, "Compressing", "/over", ["disk:1"])!["type"]);
        Assert.DoesNotContain(FifoServer.WaitStatus(s => s["runningCount"]!.GetValue<int>() == 67)["running"]!.AsArray(),
            j => (string?)j!["target"] == "/over");

        // A client that disconnects has its jobs finished as ended.
        client.Dispose();
        var recent = FifoServer.WaitStatus(s => s["recent"]!.AsArray().Count == 4)["recent"]!.AsArray();
        Assert.All(recent, j => Assert.Equal("ended", (string?)j!["result"]));
    }
}
