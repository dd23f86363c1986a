namespace VelleTia;

// Why we could not get as far as the server answering.
internal sealed class ConnectFailure : IOException
{
    /// <summary>
    /// The stage reached before the connection gave up.
    /// </summary>
    public NetStage Stage { get; }
    public string Host { get; }
    public int Port { get; }
    public string Reason { get; }
}
