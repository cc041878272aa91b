namespace Obrenix.Fifo;

sealed record Device(string Key, string Label)
{
    /// <summary>A disk's whole-device number is shown beside its description.</summary>
    public string Display => Key.StartsWith("disk:", StringComparison.Ordinal)
        ? Label + " (disk " + Key[5..] + ")"
        : Label;
}
