namespace VelleTia;

// Why we could not get as far as the server answering.
internal sealed class ConnectFailure(NetStage stage, string host, int port, string reason, Exception? inner = null)
    : IOException(reason, inner)
{
    /// <summary>
    /// The stage reached before the connection gave up.
    /// </summary>
    public NetStage Stage { get; } = stage;
    public string Host { get; } = host;
    public int Port { get; } = port;
    public string Reason { get; } = reason;
}
