/*
 * Opens a TCP connection for an HTTP handler in three steps: resolve the host name under a time
 * limit, put the addresses in alternating-family order, then race staggered connection attempts
 * until one connects. ConnectCallback drives the flow, moving the optional NetOperation through
 * its Lookup, Connect and Secure stages and wrapping the winning socket in a stream. The static
 * delays, budgets and overrides are process-wide and apply to every caller that does not pass its
 * own values.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
namespace VelleTia;

internal static class HappyEyeballs
{
  /// <summary>
  /// Gap before the next address is tried while earlier attempts are still pending; used when
  /// ConnectAsync gets no attemptDelay.
  /// </summary>
  public static TimeSpan AttemptDelay{get;set;}=TimeSpan.FromMilliseconds(250);

  /// <summary>
  /// Total time for all connection attempts together, not for each one.
  /// </summary>
  public static TimeSpan ConnectBudget{get;set;}=TimeSpan.FromSeconds(15);

  public static TimeSpan DnsBudget{get;set;}=TimeSpan.FromSeconds(10);

  /// <summary>
  /// Removes duplicates, drops IPv6 when not allowed and any non-IP family, then interleaves the
  /// two families starting with the family of the first address. For example, [v6a, v6b, v4a]
  /// becomes [v6a, v4a, v6b].
  /// </summary>
  public static List<IPAddress>Order(IEnumerable<IPAddress>addresses,bool allowIPv6)
  {
  List<IPAddress>unique=new List<IPAddress>();
  foreach(IPAddress a in addresses)
  {
  IPAddress address=a.IsIPv4MappedToIPv6?a.MapToIPv4():a;
  if(address.AddressFamily==AddressFamily.InterNetworkV6&&!allowIPv6)
  continue;
  if((address.AddressFamily!=AddressFamily.InterNetwork)&&(address.AddressFamily!=AddressFamily.InterNetworkV6))
  continue;
  // Keeps the first occurrence, so resolver order is preserved within each family.
  if(!unique.Contains(address))
  unique.Add(address);
  }
  if(unique.Count==0)
  return unique;
  AddressFamily firstFamily=unique[0].AddressFamily;
  List<IPAddress>sameFamily=unique.Where(a=>a.AddressFamily==firstFamily).ToList();
  List<IPAddress>otherFamily=unique.Where(a=>a.AddressFamily!=firstFamily).ToList();
  List<IPAddress>ordered=new List<IPAddress>(unique.Count);
  // With 3 same-family and 1 other-family address, i=0 adds two entries and i=1..2 add one each.
  for(int i=0;i<Math.Max(sameFamily.Count,otherFamily.Count);i++)
  {
  if(i<sameFamily.Count)
  ordered.Add(sameFamily[i]);
  if(i<otherFamily.Count)
  ordered.Add(otherFamily[i]);
  }
  return ordered;
  }

  public static string Describe(IPAddress address)
  =>address+" ("+(address.AddressFamily==AddressFamily.InterNetworkV6?"IPv6":"IPv4")+")";

  /// <summary>
  /// Default connector; on failure or cancellation the socket is disposed before the exception is
  /// rethrown. NoDelay turns off Nagle batching.
  /// </summary>
  private static async Task<Socket>ConnectSocketAsync(IPAddress address,int port,CancellationToken ct)
  {
  Socket socket=new Socket(address.AddressFamily,SocketType.Stream,ProtocolType.Tcp){NoDelay=true};
  try
  {
  await socket.ConnectAsync(new IPEndPoint(address,port),ct).ConfigureAwait(false);
  return socket;
  }
  catch
  {
  socket.Dispose();
  throw;
  }
  }

  /// <summary>
  /// Turns a failure into short log text; a cancellation is reported against the budget, e.g. 2.5 s
  /// formats as "2.5" and 15 s as "15".
  /// </summary>
  private static string Why(Exception ex,TimeSpan budget)
  => ex is SocketException s
    ? s.SocketErrorCode switch
      {
      SocketError.ConnectionRefused=>"refused",
      SocketError.TimedOut=>"timed out",
      SocketError.NetworkUnreachable=>"network unreachable",
      SocketError.HostUnreachable=>"host unreachable",
      SocketError.AddressFamilyNotSupported=>"not supported",
      _=>s.SocketErrorCode+" ("+s.NativeErrorCode+")",
      }
    : ex is OperationCanceledException
      ?"no answer in "+budget.TotalSeconds.ToString("0.#")+" s"
      :ex.Message;

  private sealed class Attempt
  {
  /// <summary>
  /// StartedMs is stopwatch time, used to report how long each attempt took.
  /// </summary>
  public Attempt(IPAddress address,Task<Socket>task,long startedMs){Address=address;Task=task;StartedMs=startedMs;}
  public IPAddress Address{get;}
  public Task<Socket>Task{get;}
  public long StartedMs{get;}
  }

  public static async Task<ConnectedSocket>ConnectAsync(string host,IReadOnlyList<IPAddress>addresses,int port,CancellationToken ct,NetOperation?op=null,TimeSpan?attemptDelay=null,TimeSpan?budget=null,ConnectOne?connect=null,bool?allowIPv6=null)
  {
  ConnectOne connectOne=connect??ConnectSocketAsync;
  TimeSpan delay=attemptDelay??AttemptDelay;
  TimeSpan limit=budget??ConnectBudget;
  List<IPAddress>order=Order(addresses,allowIPv6??Socket.OSSupportsIPv6);
  if(order.Count==0)
  throw new ConnectFailure(NetStage.Connect,host,port,"the name has no address this PC can use");
  op?.Log("connect "+host+":"+port+": "+order.Count+" address"+(order.Count==1?"":"es")+" in this order: "+string.Join(", ",order.Select(Describe))+"; the next one starts after "+delay.TotalMilliseconds.ToString("0")+" ms if nothing has connected");
  using CancellationTokenSource work=CancellationTokenSource.CreateLinkedTokenSource(ct);
  work.CancelAfter(limit);
  Stopwatch stopwatch=Stopwatch.StartNew();
  List<Attempt>attempts=new List<Attempt>();
  List<string>failures=new List<string>();
  int next=0;
  bool retry=false;
  Task?timer=null;
  ConnectedSocket?winner=null;
  try
  {
  while(winner==null&&!work.IsCancellationRequested)
  {
  // A new attempt starts when none is running, when the last one to finish failed, or when the
  // stagger timer has fired.
  if(next<order.Count&&(attempts.Count==0||retry||(timer!=null&&timer.IsCompleted)))
  {
  IPAddress address=order[next++];
  retry=false;
  long started=stopwatch.ElapsedMilliseconds;
  op?.Log("connect "+Describe(address)+" port "+port+": started at "+started+" ms");
  CancellationToken token=work.Token;
  attempts.Add(new Attempt(address,Task.Run(()=>connectOne(address,port,token)),started));
  // No timer is set after the last address, so the wait below covers only the running attempts.
  timer=next<order.Count?Task.Delay(delay,work.Token):null;
  }
  // Reached only when every address has been tried and every attempt has finished without success.
  if(attempts.Count==0)
  break;
  List<Task>watched=new List<Task>(attempts.Select(a=>a.Task));
  if(timer!=null)
  watched.Add(timer);
  Task done=await Task.WhenAny(watched).ConfigureAwait(false);
  // If the timer wins, nothing is removed; the loop goes round and starts the next address.
  if(done!=timer)
  {
  Attempt a=attempts.First(x=>x.Task==done);
  attempts.Remove(a);
  long took=stopwatch.ElapsedMilliseconds-a.StartedMs;
  if(done.IsCompletedSuccessfully)
  {
  winner=new ConnectedSocket(a.Task.Result,a.Address,took);
  op?.Log("connect "+Describe(a.Address)+" port "+port+": connected in "+took+" ms");
  }
  else
  {
  // A cancelled task has no Exception, so a cancellation is substituted and reported as no answer
  // within the budget.
  string why=Why(a.Task.Exception?.GetBaseException()??new OperationCanceledException(),limit);
  failures.Add(Describe(a.Address)+": "+why);
  op?.Log("connect "+Describe(a.Address)+" port "+port+": failed after "+took+" ms: "+why);
  retry=true;
  }
  }
  }
  }
  finally
  {
  // Stops the attempts still running; the continuation disposes any socket that connects late and
  // reads failed exceptions so they are observed.
  work.Cancel();
  foreach(Attempt a in attempts)
  {
  op?.Log("connect "+Describe(a.Address)+" port "+port+": "+(winner!=null?"not needed, dropped":"no answer, given up"));
  a.Task.ContinueWith(t=>{if(t.IsCompletedSuccessfully)t.Result.Dispose();else{_=t.Exception;}},TaskScheduler.Default);
  }
  }
  if(winner!=null)
  return winner;
  // A cancellation by the caller surfaces as OperationCanceledException rather than
  // ConnectFailure.
  ct.ThrowIfCancellationRequested();
  // Lists real failures first, then attempts still pending when the budget ran out, then addresses
  // never started.
  IEnumerable<string>all=failures.Concat(attempts.Select(attempt=>Describe(attempt.Address)+": no answer in "+limit.TotalSeconds.ToString("0.#")+" s"))
  .Concat(order.Skip(next).Select(a=>Describe(a)+": not tried"));
  throw new ConnectFailure(NetStage.Connect,host,port,string.Join("; ",all));
  }

  public static async Task<IPAddress[]>ResolveAsync(string host,int port,NetOperation? op,CancellationToken ct,TimeSpan?budget=null,Func<string,CancellationToken,Task<IPAddress[]>>?resolver=null)
  {
  // A literal address skips DNS and the budget entirely.
  if(IPAddress.TryParse(host,out IPAddress? literal))
  {
  op?.Log(host+" is an address, no lookup");
  return new IPAddress[]{literal};
  }
  TimeSpan limit=budget??DnsBudget;
  using CancellationTokenSource work=CancellationTokenSource.CreateLinkedTokenSource(ct);
  work.CancelAfter(limit);
  Stopwatch stopwatch=Stopwatch.StartNew();
  try
  {
  IPAddress[] addresses=await(resolver?.Invoke(host,work.Token)??Dns.GetHostAddressesAsync(host,work.Token)).ConfigureAwait(false);
  op?.Log("DNS "+host+": "+addresses.Length+" address"+(addresses.Length==1?"":"es")+" in "+stopwatch.ElapsedMilliseconds+" ms: "+string.Join(", ",addresses.Select(Describe)));
  if(addresses.Length==0)
  throw new ConnectFailure(NetStage.Lookup,host,port,"the name has no addresses");
  return addresses;
  }
  catch(SocketException ex)
  {
  string why=ex.SocketErrorCode switch
    {
    SocketError.HostNotFound=>"no such name",
    SocketError.TryAgain=>"the DNS server didn't answer",
    SocketError.NoData=>"the name has no addresses",
    _=>ex.SocketErrorCode.ToString()
    };
  op?.Log("DNS "+host+": failed after "+stopwatch.ElapsedMilliseconds+" ms: "+why+" ("+ex.SocketErrorCode+", "+ex.NativeErrorCode+")");
  throw new ConnectFailure(NetStage.Lookup,host,port,why,ex);
  }
  catch(OperationCanceledException)when(!ct.IsCancellationRequested)
  {
  op?.Log("DNS "+host+": no answer in "+limit.TotalSeconds.ToString("0.#")+" s");
  throw new ConnectFailure(NetStage.Lookup,host,port,"the DNS server didn't answer in "+limit.TotalSeconds.ToString("0.#")+" s");
  }
  }

  internal static Func<string,CancellationToken,Task<IPAddress[]>>? ResolverOverride{get;set;}

  /// <summary>
  /// When set, ConnectCallback also allows IPv6 whatever the OS reports, so attempts through the
  /// override can cover both families.
  /// </summary>
  internal static ConnectOne? ConnectorOverride{get;set;}

  /// <summary>
  /// Matches the SocketsHttpHandler.ConnectCallback shape; each new connection goes through lookup
  /// and the attempt race.
  /// </summary>
  internal static async ValueTask<System.IO.Stream> ConnectCallback(SocketsHttpConnectionContext context,CancellationToken ct)
  {
  NetOperation? op=null;
  // The operation is optional; without it, stages and logging are skipped.
  context.InitialRequestMessage?.Options.TryGetValue(NetClient.OperationKey,out op);
  string host=context.DnsEndPoint.Host;
  int port=context.DnsEndPoint.Port;
  if(op!=null)op.Stage=NetStage.Lookup;
  IPAddress[] addresses=await ResolveAsync(host,port,op,ct,resolver:ResolverOverride).ConfigureAwait(false);
  if(op!=null)op.Stage=NetStage.Connect;
  ConnectedSocket connected=await ConnectAsync(host,addresses,port,ct,op,connect:ConnectorOverride,allowIPv6:ConnectorOverride!=null?true:null).ConfigureAwait(false);
  if(op!=null)op.Stage=NetStage.Secure;
  // The stream owns the socket, so disposing it closes the connection.
  return new NetworkStream(connected.Socket,ownsSocket:true);
  }
}
