/*
 * Holds one subtitle payload in memory and starts a loopback TCP listener on a free port as soon
 * as it is constructed. A background accept loop hands each connection to a worker, which reads
 * the request head, answers GET or HEAD for the random path and then closes the connection.
 * Disposal cancels the shared token, stops the listener, closes open clients, waits briefly for
 * workers and zeroes the payload.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;

namespace Norrevel.Windows.Dev;

/// Serves subtitle bytes from memory over HTTP on a loopback port, at a random unguessable path.
/// At most four connections are handled at once; Requests counts successful GET and HEAD answers.
internal sealed class SubtitleMemory : IAsyncDisposable
{
  internal long Id { get; }
  internal string Url { get; }
  /// <summary>
  /// Workers on different connections update this count through Interlocked.
  /// </summary>
  internal int Requests;

  internal const int Maximum = 4 * 1024 * 1024;

  private readonly byte[] bytes;
  private readonly string path;
  private readonly TcpListener listener = new(IPAddress.Loopback, 0);
  private readonly CancellationTokenSource stop = new();
  private readonly ConcurrentDictionary<TcpClient, byte> clients = new();
  private readonly Task accept;
  private readonly List<Task> workers = new();
  private Task? ending;

  internal SubtitleMemory(long id, byte[] bytes, string format)
  {
    if (bytes.Length is > Maximum or 0 || format is not ("srt" or "ass" or "vtt"))
      throw new InvalidDataException();
    Id = id;
    this.bytes = bytes;
    // The 24 random bytes become 48 hex characters in the path, and requests for any other path
    // get no content.
    path = "/" + Convert.ToHexString(RandomNumberGenerator.GetBytes(24)) + "/subtitle." + format;
    listener.Start();
    Url = $"http://127.0.0.1:{((IPEndPoint)listener.LocalEndpoint).Port}{path}";
    accept = Task.Run(Accept);
  }

  private async Task Accept()
  {
    try
    {
      while (!stop.IsCancellationRequested)
      {
        var client = await listener.AcceptTcpClientAsync(stop.Token);
        // When four connections are already open, a new one is closed at once without a reply.
        if (clients.Count >= 4)
        {
          client.Dispose();
          continue;
        }
        clients.TryAdd(client, 0);
        var worker = Handle(client);
        lock (workers)
        {
          // Finished workers are removed here so that the list does not grow with every
          // connection.
          workers.RemoveAll(x => x.IsCompleted);
          workers.Add(worker);
        }
      }
    }
    catch (OperationCanceledException) { }
    catch (SocketException) when (stop.IsCancellationRequested) { }
  }

  private async Task Handle(TcpClient client)
  {
    try
    {
      using var stream = client.GetStream();
      using var timeout = CancellationTokenSource.CreateLinkedTokenSource(stop.Token);
      // The whole exchange, reading and writing, ends after three seconds or as soon as disposal
      // cancels.
      timeout.CancelAfter(TimeSpan.FromSeconds(3));
      var raw = new List<byte>();
      var one = new byte[1];
      // Reads the request head byte by byte until the blank line CRLF CRLF or 8192 bytes. A closed
      // connection ends the worker without an answer.
      while (raw.Count < 8192)
      {
        if (await stream.ReadAsync(one, timeout.Token) == 0) return;
        raw.Add(one[0]);
        if (raw.Count >= 4 && raw.TakeLast(4).SequenceEqual(new byte[] { 13, 10, 13, 10 })) break;
      }
      var first = Encoding.ASCII.GetString(raw.ToArray()).Split("\r\n")[0].Split(' ');
      var ok = first.Length == 3 && first[1] == path && first[0] is "GET" or "HEAD";
      var status = ok ? 200 : 404;
      var length = ok ? this.bytes.Length : 0;
      await stream.WriteAsync(Encoding.ASCII.GetBytes(
        $"HTTP/1.1 {status} OK\r\nContent-Length: {length}\r\nContent-Type: text/plain\r\nConnection: close\r\nCache-Control: no-store\r\n\r\n"), timeout.Token);
      if (ok)
      {
        Interlocked.Increment(ref Requests);
        if (first[0] == "GET") await stream.WriteAsync(this.bytes, timeout.Token);
      }
    }
    catch (OperationCanceledException) { }
    catch (IOException) { }
    catch (SocketException) { }
    finally
    {
      clients.TryRemove(client, out _);
      client.Dispose();
    }
  }

  /// <summary>
  /// Repeated disposal returns the same End task.
  /// </summary>
  public ValueTask DisposeAsync() => new(ending ?? (ending = End()));

  private async Task End()
  {
    stop.Cancel();
    listener.Stop();
    foreach (var client in clients.Keys) client.Dispose();
    await accept;
    Task[] pending;
    lock (workers) pending = workers.ToArray();
    // Workers get one second to finish, and both timeouts and worker failures are ignored.
    try { await Task.WhenAll(pending).WaitAsync(TimeSpan.FromSeconds(1)); }
    catch { }
    CryptographicOperations.ZeroMemory(bytes);
    stop.Dispose();
  }
}
