namespace Obrenix.Fifo;

// Server settings.
internal sealed class ServerOptions
{
    public required string DataFolder;  // root data folder (set by the host)
    /// <summary>
    /// Null turns the premium check off, and queuing stays on.
    /// </summary>
    public string? ObrenixPath;   // engine path for the premium check
    public int WebPort = Program.WebPort;
}
