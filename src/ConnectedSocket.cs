/*
 * Bundles a socket with an IP address and a millisecond value.
 */
using System.Net;
using System.Net.Sockets;

namespace VelleTia;

internal sealed record ConnectedSocket(Socket Socket, IPAddress Address, double Milliseconds);
