using System.Text.Json.Nodes;
using System.Threading.Channels;

namespace Obrenix.Fifo;

/// <summary>One accepted socket. The socket's writer is a single loop draining Outgoing,
/// so Send may run on any pool thread.</summary>
sealed class ClientSession
{
    public string App = "obrenix";
    public bool Queue;
    public string User = "";
    public Action? Overflow;
    public int Pid;
    public string Version = "";
    /// <summary>
    /// A full queue is not awaited: Send uses TryWrite, so a client that reads too slowly triggers
    /// Overflow instead of blocking the sender.
    /// </summary>
    readonly Channel<string> _out = Channel.CreateBounded<string>(new BoundedChannelOptions(1024)
        { FullMode = BoundedChannelFullMode.Wait });
    public readonly Dictionary<long, Job> Jobs = [];

    public ClientSession() { }

    public void Send(JsonObject msg)
    {
        if (!_out.Writer.TryWrite(msg.ToJsonString())) Overflow?.Invoke();
    }

    public ChannelReader<string> Outgoing => _out.Reader;
    /// <summary>
    /// Completing the channel lets the writer loop finish once the queued messages are sent.
    /// </summary>
    public void Close() => _out.Writer.TryComplete();
}
