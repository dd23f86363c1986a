using System.Net;
using System.Net.Sockets;

namespace VelleTia;

/// <summary>
/// How far a request got. Lookup and Connect come first: a stage at or before Connect means the server was never
/// reached.
/// </summary>
internal enum NetStage { Lookup, Connect, Secure, Answer, Status, Read, Redirect }

/// <summary>One connection attempt to one address.</summary>
internal delegate Task<Socket> ConnectOne(IPAddress address, int port, CancellationToken ct);

/// <summary>Which road release.json came down: the direct address, its second try, or GitHub's API.</summary>
internal enum ReleaseRoute { Direct, DirectRetry, Api }
