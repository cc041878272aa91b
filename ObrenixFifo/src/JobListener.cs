/*
 * Serves newline-delimited JSON over a loopback TCP port and passes each parsed message to the
 * JobQueue or answers it directly. The accept loop counts live clients and starts Serve for each
 * one without awaiting it. Serve splits the incoming characters into lines and handles each line
 * in order, while a separate WriteLoop drains the session's outgoing channel onto the same stream.
 * A token linked to shutdown is cancelled when the session overflows or Serve ends. Cancelling it
 * stops both directions, and cleanup then runs Disconnected and frees the client slot.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json.Nodes;

namespace Obrenix.Fifo;

/// <summary>Loopback TCP accept loop: newline-delimited JSON, one reader plus one writer task per
/// client, 64 Ki characters limit per incoming message, bounded clients.</summary>
sealed class JobListener(JobQueue queue, PremiumGate premium, ILogger<JobListener> log) : BackgroundService
{
    public const int Port = 48629;
    const int MaxClients = 256;
    const int MaxLineChars = 65536;
    int _clients;

    protected override async Task ExecuteAsync(CancellationToken stop)
    {
        // Exclusive use stops another socket from binding the same port, so a second copy fails at
        // Start.
        var listener = new TcpListener(IPAddress.Loopback, Port) { ExclusiveAddressUse = true };
        try { listener.Start(); }
        catch (SocketException ex)
        {
            log.LogError("OBRENIX FIFO Server cannot listen on 127.0.0.1:{Port} ({Error}); is another copy running?",
                Port, ex.SocketErrorCode);
            // Rethrowing makes the background service fail instead of running without a listener.
            throw;
        }
        // Stopping the listener on shutdown makes the pending accept throw, and the check below
        // then returns.
        using (stop.Register(listener.Stop))
        {
            while (!stop.IsCancellationRequested)
            {
                TcpClient tcp;
                try { tcp = await listener.AcceptTcpClientAsync(stop); }
                catch (Exception ex) when (ex is OperationCanceledException or ObjectDisposedException or SocketException)
                {
                    if (stop.IsCancellationRequested) return;
                    // Accept errors that happen while not shutting down are skipped, and the loop
                    // keeps accepting.
                    continue;
                }
                // The counter is incremented before the check, so concurrent accepts can't both
                // slip through. With 256 clients connected, the next one raises it to 257, is
                // counted back down and is closed.
                if (Interlocked.Increment(ref _clients) > MaxClients)
                {
                    Interlocked.Decrement(ref _clients);
                    tcp.Dispose(); // over capacity: accept and drop
                    continue;
                }
                // Not awaited; Serve catches its own I/O and cancellation exceptions and always
                // gives back its slot.
                _ = Serve(tcp, stop);
            }
        }
    }

    async Task Serve(TcpClient tcp, CancellationToken stop)
    {
        var client = new ClientSession();
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(stop);
        // Cancel runs registered callbacks synchronously, so it is moved to the pool instead of
        // running inside Send. It can run after Serve has disposed the source, hence the
        // ObjectDisposedException catch.
        client.Overflow = () => Task.Run(() => { try { linked.Cancel(); } catch (ObjectDisposedException) { } });
        Task? writer = null;
        try
        {
            using (tcp)
            {
                tcp.NoDelay = true;
                var stream = tcp.GetStream();
                writer = WriteLoop(client, stream, linked.Token);
                using var reader = new StreamReader(stream, new UTF8Encoding(false));
                var line = new StringBuilder();
                var buf = new char[4096];
                while (!linked.IsCancellationRequested)
                {
                    var n = await reader.ReadAsync(buf.AsMemory(), linked.Token);
                    if (n == 0) break; // EOF: the client is gone
                    for (int i = 0; i < n; i++)
                    {
                        // A line longer than 65536 characters ends the connection through the
                        // finally block. A partial line left at EOF is discarded.
                        if (buf[i] != '\n') { line.Append(buf[i]); if (line.Length > MaxLineChars) return; continue; }
                        // Handle runs on this read loop, so one client's messages are processed
                        // strictly in order.
                        Handle(client, line.ToString());
                        line.Clear();
                    }
                }
            }
        }
        catch (Exception ex) when (ex is IOException or SocketException or OperationCanceledException or ObjectDisposedException)
        {
        }
        finally
        {
            client.Close();
            // Cancelling also stops WriteLoop, so replies still queued are not sent.
            linked.Cancel();
            queue.Disconnected(client);
            Interlocked.Decrement(ref _clients);
            // The writer is awaited last, after the queue has been told and the slot released.
            if (writer is not null) { try { await writer; } catch { /* socket gone */ } }
        }
    }

    static async Task WriteLoop(ClientSession client, NetworkStream stream, CancellationToken stop)
    {
        try
        {
            await foreach (var msg in client.Outgoing.ReadAllAsync(stop))
            {
                var buf = Encoding.UTF8.GetBytes(msg + "\n");
                await stream.WriteAsync(buf, stop);
            }
        }
        catch (Exception ex) when (ex is IOException or SocketException or OperationCanceledException or ObjectDisposedException)
        {
        }
    }

    void Handle(ClientSession client, string line)
    {
        JsonObject obj;
        // Malformed lines and non-object JSON are ignored without closing the connection; unknown
        // types fall through the switch.
        try { if (JsonNode.Parse(line) is not JsonObject o) return; obj = o; }
        catch (System.Text.Json.JsonException) { return; }
        switch (JobQueue.Str(obj, "type"))
        {
            case "hello":
                client.Pid = (int)JobQueue.Num(obj, "pid");
                // An empty or missing app name falls back to "obrenix".
                client.App = JobQueue.Str(obj, "app") is { Length: > 0 } a ? a : "obrenix";
                client.User = JobQueue.Str(obj, "user");
                client.Version = JobQueue.Str(obj, "version");
                client.Queue = JobQueue.Num(obj, "queue") > 0;
                var welcome = new JsonObject { ["type"] = "welcome", ["queue"] = queue.QueueEnabled };
                // The reason is sent only when queueing is disabled.
                if (!queue.QueueEnabled) welcome["reason"] = premium.Message;
                client.Send(welcome);
                break;
            case "request":
                queue.Request(client, obj);
                break;
            case "op":
                queue.Progress(client, obj);
                break;
            case "end":
                queue.End(client, obj);
                break;
        }
    }
}
