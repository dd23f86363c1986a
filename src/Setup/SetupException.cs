namespace VelleTia.Setup;

/// <summary>A setup or update failure: <see cref="Plain"/> is shown to the player, <see cref="Detail"/> goes into the log.</summary>
internal class SetupException(string message, string? technical = null, Exception? inner = null) : Exception(message, inner)
{
    public string Plain => Message;
    public string? Detail { get; } = technical;
}
